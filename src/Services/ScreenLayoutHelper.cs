using System;
using System.Drawing;
using System.Windows.Forms;

namespace PasscodeGen.Services
{
    /// <summary>
    /// Fits a form's design size to the screen it opens on.
    /// </summary>
    internal static class ScreenLayoutHelper
    {
        /// <summary>
        /// A design size may be larger than the usable area of e.g. a 768px-tall laptop screen, so
        /// clamp the form to fit its own monitor's working area and center it there.
        /// </summary>
        public static void ApplyScreenAwareSizeAndPosition(Form form)
        {
            // The size is taken from the monitor under the mouse pointer, which is not necessarily
            // the monitor the form ends up on.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // For example, a 700x800 form on a 1366x728 working area gives 700x728, and
            // MinimumSize is lowered only if needed, so Size is not forced back up.
            int width = Math.Min(form.Width, area.Width);
            int height = Math.Min(form.Height, area.Height);
            // MinimumSize has to be lowered before Size is set, or Windows Forms would raise the
            // new size back to the minimum.
            if (width < form.MinimumSize.Width || height < form.MinimumSize.Height)
            {
                form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, width), Math.Min(form.MinimumSize.Height, height));
            }
            form.StartPosition = FormStartPosition.Manual;
            form.Size = new Size(width, height);
            // Centres the form in the working area. Max(0, …) keeps the offset from going negative
            // when the form already fills that dimension.
            form.Location = new Point(area.X + Math.Max(0, (area.Width - width) / 2),
                                      area.Y + Math.Max(0, (area.Height - height) / 2));
        }
    }
}
