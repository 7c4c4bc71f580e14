/*
 * Scans prefs.prop in the working directory for pairs of 32-bit floats that read as a video
 * resolution, then reports or rewrites them. Read and Patch both call processFile, which tests
 * every offset plainly and with each byte inverted, and checks both floats with isRes against the
 * two boxes' limits. Patch then encodes the boxes' values over each match with resToBytes and
 * saves the file. Results and errors go to the read-only text box.
 */
namespace TTres
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public partial class Form1 : Form
    {
        private Label hResLabel;
        private Label vResLabel;
        private Button patchIt;
        private TextBox infoBox;
        private NumericUpDown hValBox;
        private NumericUpDown vValBox;
        private Button readIt;
        private System.ComponentModel.Container components = null;

        public Form1()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The boxes' limits (width 640 to 4095, height 480 to 4095) also decide which floats isRes
        /// accepts as a mode, and 4095 is the top value resToBytes encodes.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager manager = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.hResLabel = new Label();
            this.vResLabel = new Label();
            this.patchIt = new Button();
            this.infoBox = new TextBox();
            this.hValBox = new NumericUpDown();
            this.vValBox = new NumericUpDown();
            this.readIt = new Button();
            this.hValBox.BeginInit();
            this.vValBox.BeginInit();
            base.SuspendLayout();
            this.hResLabel.AutoSize = true;
            this.hResLabel.Location = new Point(13, 15);
            this.hResLabel.Name = "hResLabel";
            this.hResLabel.Size = new Size(37, 13);
            this.hResLabel.TabIndex = 0;
            this.hResLabel.Text = "H Res";
            this.vResLabel.AutoSize = true;
            this.vResLabel.Location = new Point(14, 50);
            this.vResLabel.Name = "vResLabel";
            this.vResLabel.Size = new Size(36, 13);
            this.vResLabel.TabIndex = 1;
            this.vResLabel.Text = "V Res";
            this.patchIt.Location = new Point(179, 47);
            this.patchIt.Name = "patchIt";
            this.patchIt.Size = new Size(93, 21);
            this.patchIt.TabIndex = 4;
            this.patchIt.Text = "Patch";
            this.patchIt.UseVisualStyleBackColor = true;
            this.patchIt.Click += new EventHandler(this.patchIt_Click);
            this.infoBox.Location = new Point(13, 81);
            this.infoBox.Multiline = true;
            this.infoBox.Name = "infoBox";
            this.infoBox.ReadOnly = true;
            this.infoBox.Size = new Size(259, 156);
            this.infoBox.TabIndex = 5;
            this.infoBox.Text = manager.GetString("infoBox.Text");
            this.hValBox.Location = new Point(56, 13);
            this.hValBox.Maximum = new decimal(new int[] { 0xfff, 0, 0, 0 });
            this.hValBox.Minimum = new decimal(new int[] { 640, 0, 0, 0 });
            this.hValBox.Name = "hValBox";
            this.hValBox.Size = new Size(100, 20);
            this.hValBox.TabIndex = 6;
            this.hValBox.Value = new decimal(new int[] { 800, 0, 0, 0 });
            this.vValBox.Location = new Point(56, 47);
            this.vValBox.Maximum = new decimal(new int[] { 0xfff, 0, 0, 0 });
            this.vValBox.Minimum = new decimal(new int[] { 480, 0, 0, 0 });
            this.vValBox.Name = "vValBox";
            this.vValBox.Size = new Size(99, 20);
            this.vValBox.TabIndex = 7;
            this.vValBox.Value = new decimal(new int[] { 600, 0, 0, 0 });
            this.readIt.Location = new Point(179, 12);
            this.readIt.Name = "readIt";
            this.readIt.Size = new Size(93, 21);
            this.readIt.TabIndex = 8;
            this.readIt.Text = "Read";
            this.readIt.UseVisualStyleBackColor = true;
            this.readIt.Click += new EventHandler(this.readIt_Click);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(284, 252);
            base.Controls.Add(this.readIt);
            base.Controls.Add(this.vValBox);
            base.Controls.Add(this.hValBox);
            base.Controls.Add(this.infoBox);
            base.Controls.Add(this.patchIt);
            base.Controls.Add(this.vResLabel);
            base.Controls.Add(this.hResLabel);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.MaximizeBox = false;
            base.Name = "Form1";
            this.Text = "TT prefs.prop VidRes Patcher";
            this.hValBox.EndInit();
            this.vValBox.EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// Writes res in place as a little-endian IEEE single. It picks the exponent byte by
        /// power-of-two band and splits the rest between bytes 2 and 1. For example, 600 gives
        /// (600-512)/4 = 0x16 with remainder 0, so bytes 3..0 are 44 16 00 00, which is 600f. Byte
        /// 0 is left alone, since a whole number below 4096 has no mantissa bits there.
        /// </summary>
        private unsafe void resToBytes(int res, byte* @byte, int isCompl)
        {
            if (res < 0x200)
            {
                @byte[2] = (byte) (res / 2);
                @byte[1] = (byte) ((res - (@byte[2] * 2)) * 0x80);
                @byte[3] = 0x43;
            }
            else if (res < 0x400)
            {
                @byte[2] = (byte) ((res - 0x200) / 4);
                @byte[1] = (byte) ((res - (((@byte[2] * 4) + 0x200))) * 0x40);
                @byte[3] = 0x44;
            }
            else if (res < 0x800)
            {
                @byte[2] = (byte) (res / 8);
                @byte[1] = (byte) ((res - (@byte[2] * 8)) * 0x20);
                @byte[3] = 0x44;
            }
            else if (res < 0x1000)
            {
                @byte[2] = (byte) ((res - 0x800) / 0x10);
                @byte[1] = (byte) ((res - (((@byte[2] * 0x10) + 0x800))) * 0x10);
                @byte[3] = 0x45;
            }
            // Complemented matches are written back inverted so they keep the same form; byte 0
            // still holds the 0xFF it had when matched.
            if (isCompl == 1)
            {
                @byte[1] = (byte) (@byte[1] ^ 0xff);
                @byte[2] = (byte) (@byte[2] ^ 0xff);
                @byte[3] = (byte) (@byte[3] ^ 0xff);
            }
        }

        /// <summary>
        /// Finds every mode in prefs.prop: two whole floats, width then height, within the boxes'
        /// ranges, stored plain or complemented. Read lists them and fills the boxes with the first;
        /// Patch (patch 1) writes the boxes' values into each and saves the file.
        /// </summary>
        private unsafe void processFile(int patch)
        {
            string text = "";
            try
            {
                byte[] data = File.ReadAllBytes("prefs.prop");
                byte[] mode = new byte[8];
                fixed (byte* @byte = data)
                {
                    // Tests every offset that still has eight bytes after it, so a file shorter
                    // than 8 bytes finds nothing.
                    for (int i = 0; i <= (data.Length - 8); i++)
                    {
                        for (int isCompl = 0; isCompl < 2; isCompl++)
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                // XOR with 0 or 0xFF reads the bytes plainly on the first pass and
                                // inverted on the second.
                                mode[j] = (byte) (@byte[i + j] ^ (isCompl * 0xff));
                            }
                            float h = BitConverter.ToSingle(mode, 0);
                            float v = BitConverter.ToSingle(mode, 4);
                            // Both halves must be whole and in range, so a single stray in-range
                            // float is not taken as a mode.
                            if (!this.isRes(h, this.hValBox) || !this.isRes(v, this.vValBox))
                            {
                                continue;
                            }
                            if (patch == 1)
                            {
                                this.resToBytes((int) this.hValBox.Value, @byte + i, isCompl);
                                this.resToBytes((int) this.vValBox.Value, (@byte + i) + 4, isCompl);
                            }
                            else if (text.Length == 0)
                            {
                                // Only the first match on Read sets the boxes, because the text
                                // stays empty until that match is logged.
                                this.hValBox.Value = (decimal) h;
                                this.vValBox.Value = (decimal) v;
                            }
                            text += string.Format("0x{0:X}: {1} x {2} ({3})\r\n", i, h, v, (isCompl == 1) ? "complemented" : "plain");
                            // Skips the rest of the matched 8 bytes so matches never overlap, and
                            // break skips the complemented test at this offset.
                            i += 7;
                            break;
                        }
                    }
                }
                if (text.Length == 0)
                {
                    text = "No video mode found in prefs.prop.";
                }
                else if (patch == 1)
                {
                    // The patched bytes went straight into the pinned array, and the file is
                    // written only when something matched.
                    File.WriteAllBytes("prefs.prop", data);
                    text += string.Format("Patched to {0} x {1}.", this.hValBox.Value, this.vValBox.Value);
                }
            }
            catch (Exception exception)
            {
                // Any read, write or conversion failure replaces whatever had been listed.
                text = "Cannot use prefs.prop: " + exception.Message;
            }
            this.infoBox.Text = text;
        }

        private bool isRes(float res, NumericUpDown box)
        {
            // Min and max come from the box limits, not its current value, so filling the boxes on
            // Read does not narrow later searches.
            return (res == Math.Floor(res)) && (res >= (float) box.Minimum) && (res <= (float) box.Maximum);
        }

        private void patchIt_Click(object sender, EventArgs e)
        {
            this.processFile(1);
        }

        private void readIt_Click(object sender, EventArgs e)
        {
            this.processFile(0);
        }
    }
}
