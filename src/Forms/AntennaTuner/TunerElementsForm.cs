using System;
using System.Drawing;
using System.Windows.Forms;

namespace PasscodeGen.Forms.AntennaTuner
{
    /// <summary>
    /// Shows the tuner's switched elements as LEDs: coils L1-L7, capacitors C1-C8 and the
    /// HiZ/LoZ range. A click on an element asks the tuner form to toggle it; the tuner form owns
    /// the values and calls UpdateElements back.
    /// </summary>
    public class TunerElementsForm : Form
    {
        private static readonly string[] CoilNames = { "0.05 uH", "0.1 uH", "0.22 uH", "0.45 uH", "1 uH", "2.2 uH", "4.4 uH" };
        private static readonly string[] CapacitorNames = { "10 pF", "20 pF", "39 pF", "78 pF", "164 pF", "320 pF", "660 pF", "1240 pF" };
        private static readonly Color LitColor = Color.FromArgb(76, 175, 80);
        private static readonly Color DarkColor = Color.FromArgb(90, 70, 50);

        private readonly Label[] coilLeds = new Label[CoilNames.Length];
        private readonly Label[] capacitorLeds = new Label[CapacitorNames.Length];
        private readonly Label hiZLoZLed;

        /// <summary>Bit 0-6 of L.</summary>
        public event EventHandler<int> CoilClicked;
        /// <summary>Bit 0-7 of C / 256.</summary>
        public event EventHandler<int> CapacitorClicked;
        public event EventHandler HiZLoZClicked;

        public TunerElementsForm()
        {
            Text = "Tuner Elements";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(139, 115, 85);
            ClientSize = new Size(8 * 80 + 20, 240);

            for (int i = 0; i < coilLeds.Length; i++)
            {
                int bit = i;
                coilLeds[i] = AddLed($"L{i + 1}\n{CoilNames[i]}", 10 + i * 80, 10, (s, e) => CoilClicked?.Invoke(this, bit));
            }
            for (int i = 0; i < capacitorLeds.Length; i++)
            {
                int bit = i;
                capacitorLeds[i] = AddLed($"C{i + 1}\n{CapacitorNames[i]}", 10 + i * 80, 90, (s, e) => CapacitorClicked?.Invoke(this, bit));
            }
            hiZLoZLed = AddLed("LoZ", 10, 170, (s, e) => HiZLoZClicked?.Invoke(this, EventArgs.Empty));
        }

        private Label AddLed(string text, int x, int y, EventHandler click)
        {
            var led = new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(72, 60),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = DarkColor,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand
            };
            led.Click += click;
            Controls.Add(led);
            return led;
        }

        /// <summary>
        /// Lights the coils for the set bits of lValue, the capacitors for the set bits of
        /// cValue / 256, and HiZ when loZHiZValue is not 0.
        /// </summary>
        public void UpdateElements(int lValue, int cValue, int loZHiZValue)
        {
            for (int i = 0; i < coilLeds.Length; i++)
                coilLeds[i].BackColor = (lValue & (1 << i)) != 0 ? LitColor : DarkColor;
            int cBits = cValue / 256;
            for (int i = 0; i < capacitorLeds.Length; i++)
                capacitorLeds[i].BackColor = (cBits & (1 << i)) != 0 ? LitColor : DarkColor;
            hiZLoZLed.Text = loZHiZValue != 0 ? "HiZ" : "LoZ";
            hiZLoZLed.BackColor = loZHiZValue != 0 ? LitColor : DarkColor;
        }

        /// <summary>
        /// The tuner form keeps this window and updates it while hidden, so the user's close only
        /// hides it; the tuner form disposes it when it closes itself.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
