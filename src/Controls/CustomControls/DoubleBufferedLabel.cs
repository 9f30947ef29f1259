using System.Windows.Forms;

namespace PasscodeGen.Controls.CustomControls
{
    /// <summary>
    /// A label painted through a back buffer, so it does not flicker while its form resizes.
    /// </summary>
    public class DoubleBufferedLabel : Label
    {
        public DoubleBufferedLabel()
        {
            DoubleBuffered = true;
        }
    }
}
