using System;
using System.Drawing;
using System.Windows.Forms;

namespace PasscodeGen.Controls.AntennaTuner
{
    /// <summary>
    /// Toggles the tuner's impedance range: LoZ (value 0, 50 ohm) or HiZ (value 128, 600 ohm).
    /// A click flips it; the button shows the current range.
    /// </summary>
    public class ImpedanceToggleButton : Button
    {
        private bool isHiZ;

        /// <summary>
        /// Raised whenever the range changes, by a click or by setting IsHiZ.
        /// </summary>
        public event EventHandler ValueChanged;

        public ImpedanceToggleButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ForeColor = Color.White;
            UseVisualStyleBackColor = false;
            Text = "LoZ";
        }

        public bool IsHiZ
        {
            get => isHiZ;
            set
            {
                if (isHiZ == value) return;
                isHiZ = value;
                Text = value ? "HiZ" : "LoZ";
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The tuner parameter's bit 7: 0 for LoZ, 128 for HiZ.
        /// </summary>
        public int Value => isHiZ ? 128 : 0;

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            IsHiZ = !IsHiZ;
        }
    }
}
