/*
 * Supplies custom-drawn WinForms pieces: extension methods that fill or outline a rounded
 * rectangle, a button that cannot take focus, a fully painted toggle switch, and a panel that
 * paints without a separate background erase. The toggle switch's OnPaint uses the
 * rounded-rectangle extensions to draw its track. Each of its property setters invalidates the
 * control, so any change is shown on the next paint. The panel pairs double buffering with
 * swallowing the native erase message and forces a repaint after scroll messages.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PasscodeGen
{
    public static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics g, Brush brush, float x, float y, float width, float height, float radius)
        {
            // The path is disposed as soon as the fill finishes, so each call builds a new path
            // from its current arguments.
            using (GraphicsPath path = GetRoundedRectanglePath(x, y, width, height, radius))
            {
                g.FillPath(brush, path);
            }
        }

        public static void DrawRoundedRectangle(this Graphics g, Pen pen, float x, float y, float width, float height, float radius)
        {
            using (GraphicsPath path = GetRoundedRectanglePath(x, y, width, height, radius))
            {
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Builds a closed outline from four quarter arcs, clockwise from the top-left corner;
        /// AddArc joins consecutive arcs with straight lines, which form the flat edges. Example:
        /// x=0, y=0, width=38, height=20, radius=10 gives a diameter of 20, equal to the height, so
        /// the side arcs meet and the shape becomes a pill.
        /// </summary>
        private static GraphicsPath GetRoundedRectanglePath(float x, float y, float width, float height, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // Each corner arc is drawn inside a square of this size, so the radius is half of it.
            float diameter = radius * 2;
            path.AddArc(x, y, diameter, diameter, 180, 90);
            path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
            path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
            path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// A button that cannot receive focus and never shows focus cues.
    /// </summary>
    public class ActiveFlatButton : Button
    {
        public ActiveFlatButton()
        {
            // Turning off Selectable keeps clicks from giving focus, and TabStop false removes the
            // button from keyboard tab order.
            this.SetStyle(ControlStyles.Selectable, false);
            this.TabStop = false;
        }

        protected override bool ShowFocusCues => false;
    }

    /// <summary>
    /// A custom flat button with a label and a sliding knob,
    /// used as a toggle switch (On/Off).
    /// </summary>
    public class ToggleSwitchButton : Button
    {
        private bool isOn = false;
        private bool isRadioConnected = false;
        private string labelText = "";

        public ToggleSwitchButton()
        {
            // Transparent support has to be enabled before BackColor is set to Transparent;
            // WinForms throws an ArgumentException otherwise.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.SetStyle(ControlStyles.Selectable, false);
            this.TabStop = false;
        }

        protected override bool ShowFocusCues => false;

        public bool IsOn
        {
            get => isOn;
            set
            {
                // There is no equality check, so every assignment repaints, even when the value is
                // unchanged.
                isOn = value;
                this.Invalidate();
            }
        }

        public string LabelText
        {
            get => labelText;
            set
            {
                labelText = value;
                this.Invalidate();
            }
        }

        public bool IsRadioConnected
        {
            get => isRadioConnected;
            set
            {
                isRadioConnected = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// base.OnPaint is not called, so the Button's own text and face are never drawn; LabelText
        /// is the only text shown.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int w = this.Width;
            int h = this.Height;

            // 1. Paint background - dark gray
            using (SolidBrush bg = new SolidBrush(isRadioConnected ? Color.FromArgb(120, 120, 120) : Color.FromArgb(135, 135, 135)))
            {
                g.FillRectangle(bg, ClientRectangle);
            }

            // Draw border
            using (Pen border = new Pen(isRadioConnected ? Color.FromArgb(90, 90, 90) : Color.FromArgb(110, 110, 110), 1))
            {
                // Width and height minus one keep the 1-pixel border inside the client area.
                g.DrawRectangle(border, 0, 0, w - 1, h - 1);
            }

            // 2. Draw label text on the left
            using (SolidBrush textBrush = new SolidBrush(isRadioConnected ? Color.White : Color.FromArgb(210, 210, 210)))
            {
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                using (Font font = new Font("Segoe UI", 10f, FontStyle.Bold))
                {
                    // The label is laid out in a 40-pixel box starting 6 pixels from the left, so
                    // longer text does not run into the track.
                    RectangleF textRect = new RectangleF(6, 0, 40, h);
                    g.DrawString(labelText, font, textBrush, textRect, sf);
                }
            }

            // 3. Draw toggle indicator on the right
            int toggleHeight = h - 10;
            int toggleWidth = 38;
            // The track is 38 pixels wide, sits 6 pixels from the right edge and is inset 5 pixels
            // top and bottom. Example: a 100x30 control gives toggleHeight 20 and toggleX 56.
            int toggleX = w - toggleWidth - 6;
            int toggleY = 5;

            Color toggleBgColor, toggleBorderColor, knobColor, knobBorderColor;

            // When not radio-connected, the gray off look is used whatever isOn holds.
            if (isRadioConnected)
            {
                if (isOn)
                {
                    toggleBgColor = Color.FromArgb(76, 175, 80); // Green
                    toggleBorderColor = Color.FromArgb(56, 142, 60);
                    knobColor = Color.White;
                    knobBorderColor = Color.FromArgb(150, 150, 150);
                }
                else
                {
                    toggleBgColor = Color.FromArgb(210, 210, 210); // Light Gray
                    toggleBorderColor = Color.FromArgb(160, 160, 160);
                    knobColor = Color.White;
                    knobBorderColor = Color.FromArgb(150, 150, 150);
                }
            }
            else
            {
                toggleBgColor = Color.FromArgb(210, 210, 210); // Light Gray
                toggleBorderColor = Color.FromArgb(160, 160, 160);
                knobColor = Color.White;
                knobBorderColor = Color.FromArgb(160, 160, 160);
            }

            // Draw track
            using (SolidBrush togglebgBrush = new SolidBrush(toggleBgColor))
            {
                // A radius of half the track height makes the ends fully round; integer division
                // rounds odd heights down.
                g.FillRoundedRectangle(togglebgBrush, toggleX, toggleY, toggleWidth, toggleHeight, toggleHeight / 2);
            }

            // Draw track border
            using (Pen toggleBorder = new Pen(toggleBorderColor, 1))
            {
                g.DrawRoundedRectangle(toggleBorder, toggleX, toggleY, toggleWidth, toggleHeight, toggleHeight / 2);
            }

            // Draw knob
            int knobDiameter = toggleHeight - 4;
            // The knob sits 2 pixels inside the track and moves right only when both flags are
            // true. Example: with toggleX 56 and a knob diameter of 16, on gives 56+38-16-2=76 and
            // off gives 58.
            int knobX = (isOn && isRadioConnected) ? toggleX + toggleWidth - knobDiameter - 2 : toggleX + 2;
            int knobY = toggleY + 2;

            using (SolidBrush knobBrush = new SolidBrush(knobColor))
            {
                g.FillEllipse(knobBrush, knobX, knobY, knobDiameter, knobDiameter);
            }

            // Draw knob border
            using (Pen knobBorder = new Pen(knobBorderColor, 1))
            {
                g.DrawEllipse(knobBorder, knobX, knobY, knobDiameter, knobDiameter);
            }
        }
    }

    /// <summary>
    /// A visually seamless double-buffered panel for eliminating redraw flickering during resize.
    /// </summary>
    public class DoubleBufferedPanel : Panel
    {
        private const int WM_ERASEBKGND = 0x0014;
        private const int WM_HSCROLL = 0x114;
        private const int WM_VSCROLL = 0x115;

        public DoubleBufferedPanel()
        {
            // UserPaint and AllPaintingInWmPaint move all drawing into WM_PAINT,
            // OptimizedDoubleBuffer draws off-screen first, and ResizeRedraw repaints the whole
            // control on resize.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
        }

        protected override void WndProc(ref Message m)
        {
            // Handle native windows background erase message (fixes the white flashing during redraw)
            if (m.Msg == WM_ERASEBKGND)
            {
                // A nonzero result tells Windows the background is already erased, so no separate
                // fill runs before the buffered paint.
                m.Result = (IntPtr)1;
                return;
            }

            // Force solid repaint when the user scrolls the panel (scrolling only triggers this message, not WM_PAINT)
            if (m.Msg == WM_VSCROLL || m.Msg == WM_HSCROLL)
            {
                // The base handler performs the scroll first, then the whole client area is
                // invalidated so the moved content is fully redrawn.
                base.WndProc(ref m);
                this.Invalidate(this.ClientRectangle);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Because this is empty, the panel's BackColor is never filled here; the area is covered
        /// only by paint handlers and child controls.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Suppress default background erase paints
        }
    }
}
