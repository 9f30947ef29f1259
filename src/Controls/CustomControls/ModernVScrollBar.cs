using System.Windows.Forms;

namespace PasscodeGen.Controls.CustomControls
{
    /// <summary>
    /// The vertical scroll bar that ComPortTab places beside its scrolling content.
    /// </summary>
    public class ModernVScrollBar : VScrollBar
    {
    }
}
