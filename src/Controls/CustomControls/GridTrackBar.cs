using System.Windows.Forms;

namespace PasscodeGen.Controls.CustomControls
{
    /// <summary>
    /// A track bar hosted over a settings grid cell.
    /// </summary>
    public class GridTrackBar : TrackBar
    {
    }
}
