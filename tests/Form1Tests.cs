/*
 * Drives Form1 through its named controls: each test writes prefs.prop, sets the width and height
 * boxes, clicks a button and checks the info box text and the file's bytes. The prefs helper
 * builds these files, with each video mode stored as a width and height float pair, either as is
 * or bit-inverted.
 */
namespace TTres.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Xunit;

    // Each test runs the form in a new empty folder, as the program is started from the game's folder.
    public class Form1Tests
    {
        private readonly Form1 form = new Form1();

        public Form1Tests()
        {
            // A random name gives each test its own folder; making it current puts the relative
            // prefs.prop paths there.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            // Shown so the buttons are visible, which PerformClick needs before it raises Click.
            this.form.Show();
        }

        // 48 bytes counting up, with the plain floats from offset 8 and the complemented ones from 28.
        private static byte[] prefs(float[] plain, params float[] complemented)
        {
            // Counting filler makes every byte distinct, so a write at the wrong offset changes
            // the compared array.
            byte[] data = Enumerable.Range(0, 48).Select(i => (byte) i).ToArray();
            for (int i = 0; i < plain.Length; i++)
            {
                BitConverter.GetBytes(plain[i]).CopyTo(data, 8 + (4 * i));
            }
            for (int i = 0; i < complemented.Length; i++)
            {
                // Each float byte is inverted, so 640 at index 0 fills offsets 28 to 31, reported
                // as 0x1C.
                BitConverter.GetBytes(complemented[i]).Select(b => (byte) ~b).ToArray().CopyTo(data, 28 + (4 * i));
            }
            return data;
        }

        private string click(string button)
        {
            ((Button) this.form.Controls[button]).PerformClick();
            // The info box text is read after the click, so it is the message that click left.
            return this.form.Controls["infoBox"].Text;
        }

        private NumericUpDown box(string name)
        {
            return (NumericUpDown) this.form.Controls[name];
        }

        [Fact]
        public void StartShowsTheUsage()
        {
            Assert.Equal("TT prefs.prop VidRes Patcher", this.form.Text);
            Assert.StartsWith("Put this program in the folder that holds prefs.prop", this.form.Controls["infoBox"].Text);
        }

        [Fact]
        public void ReadListsEveryModeAndFillsTheBoxesWithTheFirst()
        {
            byte[] data = prefs(new float[] { 1024, 768 }, 640, 480);
            File.WriteAllBytes("prefs.prop", data);
            Assert.Equal("0x8: 1024 x 768 (plain)\r\n0x1C: 640 x 480 (complemented)\r\n", this.click("readIt"));
            Assert.Equal(1024, this.box("hValBox").Value);
            Assert.Equal(768, this.box("vValBox").Value);
            Assert.Equal(data, File.ReadAllBytes("prefs.prop"));
        }

        // Between them the values reach each band of resToBytes, with a remainder in byte 1.
        [Theory]
        [InlineData(4095, 511)]
        [InlineData(1366, 1023)]
        public void PatchWritesTheBoxesIntoEveryMode(int h, int v)
        {
            File.WriteAllBytes("prefs.prop", prefs(new float[] { 1024, 768 }, 640, 480));
            this.box("hValBox").Value = h;
            this.box("vValBox").Value = v;
            Assert.EndsWith("Patched to " + h + " x " + v + ".", this.click("patchIt"));
            // Expected bytes come from the same helper, so each mode keeps its storage form and
            // all other bytes stay as they were.
            Assert.Equal(prefs(new float[] { h, v }, h, v), File.ReadAllBytes("prefs.prop"));
        }

        [Fact]
        public void MistakesAreReportedAndNothingIsWritten()
        {
            Assert.StartsWith("Cannot use prefs.prop: ", this.click("patchIt"));
            Assert.False(File.Exists("prefs.prop"));
            // Neighbours of a mode: too narrow, too high, not whole, and a height under 480.
            byte[] data = prefs(new float[] { 639, 768, 4096, 1024.5f, 768 }, 4095, 479);
            File.WriteAllBytes("prefs.prop", data);
            Assert.Equal("No video mode found in prefs.prop.", this.click("patchIt"));
            // The rejected file is left byte for byte as written.
            Assert.Equal(data, File.ReadAllBytes("prefs.prop"));
        }
    }
}
