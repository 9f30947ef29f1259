/*
 * Builds the About window's user guide: a painted green header with logo, title, version pill and
 * a PDF export button, above an owner-drawn tab control with one page per guide section. Section
 * titles and HTML bodies live in two static arrays, TabTitles and TabBodies, matched by index. A
 * page stays empty until it is first selected (or until load, for page 0), when EnsureTabContent
 * gives it a WebBrowser showing the body wrapped by WrapHtml. The export button parses every body
 * on the UI thread, runs GuidePdfExporter on a separate STA thread, and reports through
 * ShowExportResult, which moves back to the UI thread. PerformFullLayout sizes header and tabs on
 * load and on every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PasscodeGen.Services;

namespace PasscodeGen
{
    /// <summary>
    /// User guide shown in the About window: a header with logo, title and version,
    /// and below it one tab per section of the guide.
    /// </summary>
    public class AboutTab : UserControl
    {
        /// <summary>
        /// Fixed-height strip at the top, painted by HeaderPanel_Paint; its width is set only by
        /// PerformFullLayout, so it has no size until that runs.
        /// </summary>
        private Panel headerPanel;
        /// <summary>
        /// Holds one TabPage per entry of TabTitles, in the same order; its SelectedIndex drives
        /// the lazy filling done by EnsureTabContent.
        /// </summary>
        private TabControl guideTabs;
        /// <summary>
        /// Kept as a field because PerformFullLayout moves it, and the export path disables it and
        /// changes its text until ShowExportResult restores both.
        /// </summary>
        private Button exportPdfButton;
        /// <summary>
        /// Also the y offset of guideTabs in both InitializeComponent and PerformFullLayout, so the
        /// tabs always begin exactly where the header ends.
        /// </summary>
        private const int HeaderH = 150;               // height of the header above the tabs
        /// <summary>
        /// Used for the header fill and gradient start, the selected tab background and the version
        /// pill's text and outline colour.
        /// </summary>
        private readonly Color PrimaryColor = Color.FromArgb(76, 175, 80);
        /// <summary>
        /// Background of every tab header that is not selected, drawn in GuideTabs_DrawItem.
        /// </summary>
        private readonly Color TabIdleBg = Color.FromArgb(238, 244, 238);
        /// <summary>
        /// One-pixel border drawn round each tab header, selected or not.
        /// </summary>
        private readonly Color DividerColor = Color.FromArgb(224, 224, 224);
        /// <summary>
        /// Caption colour for unselected tabs; the selected tab draws its caption in white on
        /// PrimaryColor.
        /// </summary>
        private readonly Color TextPrimary = Color.FromArgb(33, 33, 33);

        public AboutTab()
        {
            // All child controls and event handlers are created here; nothing is fitted to the
            // window's real size until OnLoad calls PerformFullLayout.
            InitializeComponent();
        }

        /// <summary>
        /// Layout is done here, when the control has been placed and has a real client size.
        /// EnsureTabContent returns early for a page that already has content, so filling page 0
        /// here does no harm even if a selection event has already filled it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            PerformFullLayout();
            EnsureTabContent(0);
        }

        /// <summary>
        /// Creates the header children at fixed positions and the tab control with one empty page
        /// per title. Layout is suspended while they are added, and the Resize handler attached at
        /// the end keeps header and tabs fitted to later size changes.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.BackColor = Color.White;
            this.Dock = DockStyle.Fill;

            // Gradient header across the top. The tabs start below it.
            headerPanel = new Panel
            {
                BackColor = PrimaryColor,
                Location = new Point(0, 0)
            };
            headerPanel.Paint += HeaderPanel_Paint;
            this.Controls.Add(headerPanel);

            // Custom pro icon
            var logoBox = new PictureBox
            {
                Size = new Size(115, 115),
                Location = new Point(20, 18),
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            try
            {
                string icoFullPath = Path.Combine(Application.StartupPath, "images", "icon.png");
                if (File.Exists(icoFullPath))
                {
                    // A copy, since an image read from a stream needs that stream for as long as it
                    // is drawn.
                    using (FileStream fs = new FileStream(icoFullPath, FileMode.Open, FileAccess.Read))
                    using (Image loaded = Image.FromStream(fs))
                    {
                        logoBox.Image = new Bitmap(loaded);
                    }
                }
            }
            catch { }
            headerPanel.Controls.Add(logoBox);

            var titleLabel = new Label
            {
                Text = "BRIMEVIA ONE Studio",
                Font = new Font("Segoe UI", 26F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(155, 22)
            };
            headerPanel.Controls.Add(titleLabel);

            var subLabel = new Label
            {
                Text = "Set up your BRIMEVIA ONE from the computer screen",
                Font = new Font("Segoe UI", 14F, FontStyle.Regular),
                ForeColor = Color.FromArgb(230, 255, 255, 255),
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(160, 68)
            };
            headerPanel.Controls.Add(subLabel);

            // Version shown on a rounded white pill, so it reads clearly against the gradient.
            var versionLabel = new Label
            {
                Text = "  v1.0.1 (2026)  ",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = PrimaryColor,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(160, 104),
                Padding = new Padding(8, 4, 8, 4)
            };
            versionLabel.Paint += (s, ev) =>
            {
                var rect = new Rectangle(0, 0, versionLabel.Width - 1, versionLabel.Height - 1);
                using var path = new GraphicsPath();
                int r = 20;
                path.AddArc(rect.X, rect.Y, r, r, 180, 90);
                path.AddArc(rect.Right - r, rect.Y, r, r, 270, 90);
                path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90);
                path.AddArc(rect.X, rect.Bottom - r, r, r, 90, 90);
                path.CloseFigure();
                using (SolidBrush b = new SolidBrush(Color.White), textBrush = new SolidBrush(PrimaryColor))
                {
                    ev.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    ev.Graphics.FillPath(b, path);
                    ev.Graphics.DrawString(versionLabel.Text, versionLabel.Font,
                        textBrush, new PointF(2, 2));
                }
            };
            headerPanel.Controls.Add(versionLabel);

            // PDF export of the whole guide, so it can be read and printed away from the screen.
            exportPdfButton = new Button
            {
                Text = "Save this guide as PDF",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Size = new Size(230, 46),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(46, 125, 50),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            exportPdfButton.FlatAppearance.BorderSize = 0;
            exportPdfButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 245, 233);
            exportPdfButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 230, 201);
            exportPdfButton.Click += ExportPdfButton_Click;
            headerPanel.Controls.Add(exportPdfButton);

            var guideTip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 400, ReshowDelay = 200 };
            guideTip.SetToolTip(exportPdfButton,
                "Makes a PDF booklet of this whole guide - every tab, in order - so you can read it away from the computer or print it out.");

            // Each section of the guide sits on its own full-size tab page.
            guideTabs = new TabControl
            {
                Alignment = TabAlignment.Top,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(155, 38),
                DrawMode = TabDrawMode.OwnerDrawFixed,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Location = new Point(0, HeaderH)
            };
            guideTabs.DrawItem += GuideTabs_DrawItem;
            // Fill a tab's web page the first time it is shown.
            guideTabs.SelectedIndexChanged += (s, ev) => EnsureTabContent(guideTabs.SelectedIndex);

            for (int i = 0; i < TabTitles.Length; i++)
            {
                // Pages start empty on purpose - EnsureTabContent fills them when first viewed.
                guideTabs.TabPages.Add(new TabPage(TabTitles[i]) { BackColor = Color.White, Padding = new Padding(6) });
            }
            this.Controls.Add(guideTabs);

            this.Resize += (s, e) => PerformFullLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Fits the header and the tab control to the client area and pins the export button to the
        /// header's right side. With a width of 1000 the button's x is 1000 - 230 - 34 = 736; below
        /// a width of 624 the x stays at 360. Its y is (150 - 46) / 2 = 52.
        /// </summary>
        private void PerformFullLayout()
        {
            int cw = this.ClientSize.Width;
            int ch = this.ClientSize.Height;
            // Skips layout while the control is smaller than 100 px either way, such as before it
            // has been sized, so no child is given a zero or negative size.
            if (cw < 100 || ch < 100) return;

            // Header spans the full width at the fixed HeaderH height.
            headerPanel.Size = new Size(cw, HeaderH);
            guideTabs.Location = new Point(0, HeaderH);
            // The tabs get the height left under the header, with a floor of 60 px: a 500 px-high
            // client gives 500 - 150 = 350.
            guideTabs.Size = new Size(cw, Math.Max(ch - HeaderH, 60));

            // Keep the PDF button at the right of the header, vertically centred.
            if (exportPdfButton != null)
                exportPdfButton.Location = new Point(Math.Max(360, cw - exportPdfButton.Width - 34), (HeaderH - exportPdfButton.Height) / 2);
        }

        /// <summary>
        /// Paints the header background: a horizontal gradient from PrimaryColor to a darker green,
        /// then two faint white circles near the right edge.
        /// </summary>
        private void HeaderPanel_Paint(object sender, PaintEventArgs e)
        {
            // The only control this handler is attached to is headerPanel, so the cast matches it.
            var panel = (Panel)sender;
            // The gradient is built from the panel's client rectangle at each paint, so it always
            // spans the panel's current width.
            using (LinearGradientBrush brush = new LinearGradientBrush(
                panel.ClientRectangle, PrimaryColor, Color.FromArgb(56, 142, 60),
                LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(brush, panel.ClientRectangle);
            }
            // An alpha of 18 out of 255 leaves the circles as a faint light tint over the
            // gradient.
            using (SolidBrush dotBrush = new SolidBrush(Color.FromArgb(18, 255, 255, 255)))
            {
                // Anti-aliasing smooths the circle edges against the gradient.
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // X is measured from the panel width so the circles stay at the right edge
                // whatever the width; y = -60 leaves the top of the larger circle outside the
                // panel.
                e.Graphics.FillEllipse(dotBrush, panel.Width - 160, -60, 220, 220);
                e.Graphics.FillEllipse(dotBrush, panel.Width - 90, 25, 130, 130);
            }
        }

        /// <summary>
        /// Parallel to TabBodies: index i in both arrays belongs to the same section, for the
        /// on-screen tabs and for the PDF export alike.
        /// </summary>
        private static readonly string[] TabTitles = { "Welcome", "Connecting", "Settings & Bands", "Memories", "Tuner & Audio", "Saving & Printing" };

        // Each tab's page is created the first time it is shown instead of all six at startup.
        private void EnsureTabContent(int index)
        {
            // Ignores any index outside the pages, including -1, which SelectedIndex reports when
            // no page is selected.
            if (guideTabs == null || index < 0 || index >= guideTabs.TabPages.Count) return;
            var tab = guideTabs.TabPages[index];
            // A page that already holds a control was filled before; this check keeps one browser
            // per page and makes reselecting a page cost nothing.
            if (tab.Controls.Count > 0) return;

            // Script errors are suppressed so no error dialogs appear, and the browser's context
            // menu and file drop are disabled so the page keeps showing the guide.
            var browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                WebBrowserShortcutsEnabled = true,
                ScrollBarsEnabled = true,
                IsWebBrowserContextMenuEnabled = false,
                AllowWebBrowserDrop = false
            };
            tab.Controls.Add(browser);
            // The index is valid for TabBodies too because the pages were created from TabTitles
            // in order. DocumentText loads the HTML string directly, with no file or URL.
            browser.DocumentText = WrapHtml(TabBodies[index]);
        }

        // ----- PDF export of the whole guide -----

        private void ExportPdfButton_Click(object sender, EventArgs e)
        {
            // Asks for the target path first; cancelling returns before the button or cursor
            // change, so nothing has to be restored.
            string fileName;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Save the user guide as a PDF file";
                sfd.Filter = "PDF files (*.pdf)|*.pdf";
                sfd.DefaultExt = "pdf";
                sfd.FileName = "TallaVel_User_Guide.pdf";
                // The dialog is modal and owned by this control.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // The chosen path is copied out before the dialog is disposed, for the worker
                // thread to use.
                fileName = sfd.FileName;
            }

            // Parsing runs here on the UI thread; only the finished list of sections is handed to
            // the background work.
            var sections = new System.Collections.Generic.List<GuideSection>();
            // The double bound stops at the shorter array, so a title without a body, or the
            // reverse, is left out rather than causing an out-of-range error.
            for (int i = 0; i < TabTitles.Length && i < TabBodies.Length; i++)
                sections.Add(new GuideSection { Title = TabTitles[i], Blocks = GuideHtmlParser.Parse(TabBodies[i]) });

            // Disabling the button stops a second export from starting while this one runs;
            // ShowExportResult enables it again.
            exportPdfButton.Enabled = false;
            exportPdfButton.Text = "Making the PDF...";
            // ShowExportResult sets the cursor back to Default when the result arrives.
            Cursor.Current = Cursors.WaitCursor;

            // The export runs off the UI thread so the window keeps responding; the lambda
            // captures sections and fileName, which this method does not touch again.
            var thread = new Thread(() =>
            {
                string error;
                // Export returns whether it succeeded and passes any message out through error;
                // the result handler is then called on this worker thread.
                bool success = new GuidePdfExporter(sections, "V1.0.1").Export(fileName, out error);
                ShowExportResult(success, fileName, error);
            });
            // The apartment state has to be set before Start, or the call throws.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process running after the window closes while
            // an export is still going.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reached first on the worker thread. It shows the outcome and, while the control is still
        /// alive, restores the button and cursor on the UI thread.
        /// </summary>
        private void ShowExportResult(bool success, string fileName, string error)
        {
            // With the control disposed or lacking a window handle, nothing can be posted to the
            // UI thread, so the message box is shown directly without an owner and the button is
            // left as it is.
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                MessageBox.Show(success
                    ? "The user guide has been saved as a PDF file:\r\n\r\n" + fileName
                    : "The guide could not be saved.\r\n\r\n" + (error ?? "Unknown reason."),
                    success ? "Guide saved" : "Could not save the guide",
                    MessageBoxButtons.OK,
                    success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                return;
            }

            // From the worker thread this posts the same call to the UI thread and returns at
            // once; on that second run InvokeRequired is false and the code below runs.
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => ShowExportResult(success, fileName, error)));
                return;
            }

            // Only reached on the UI thread, where the button may be changed.
            exportPdfButton.Enabled = true;
            exportPdfButton.Text = "Save this guide as PDF";
            Cursor.Current = Cursors.Default;

            // The box is owned by this control; a null error text is shown as "Unknown reason."
            if (success)
                MessageBox.Show(this,
                    "The user guide has been saved as a PDF file:\r\n\r\n" + fileName,
                    "Guide saved",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(this,
                    "The guide could not be saved.\r\n\r\n" + (error ?? "Unknown reason."),
                    "Could not save the guide",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Draws one tab header at a time, as DrawMode OwnerDrawFixed requires: the selected tab in
        /// PrimaryColor with white text, the others in TabIdleBg with TextPrimary, all with a
        /// DividerColor border.
        /// </summary>
        private void GuideTabs_DrawItem(object sender, DrawItemEventArgs e)
        {
            var tc = (TabControl)sender;
            // Selection is checked at draw time, against the control's current SelectedIndex.
            bool selected = (e.Index == tc.SelectedIndex);
            var bounds = e.Bounds;

            using (var bg = new SolidBrush(selected ? PrimaryColor : TabIdleBg))
                e.Graphics.FillRectangle(bg, bounds);
            // Width and height minus one keep the right and bottom border lines inside the tab's
            // bounds.
            using (var border = new Pen(DividerColor))
                e.Graphics.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);

            // NoPrefix draws the "&" in "Settings & Bands" as a character instead of a mnemonic
            // underline; EndEllipsis trims any caption wider than the fixed 155 px item width.
            TextRenderer.DrawText(e.Graphics, tc.TabPages[e.Index].Text, tc.Font, bounds,
                selected ? Color.White : TextPrimary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        // Wraps a tab's body in a full page with the guide's large-print stylesheet.
        private static string WrapHtml(string body)
        {
            // Puts the body between a fixed head and the closing tags, inserted as given. The
            // X-UA-Compatible meta asks the WebBrowser engine for IE11 mode, which the
            // :first-of-type and :nth-child rules need. The class names styled here (intro,
            // info-box, tip-box, warning-box, sign and their titles) are the ones the bodies use.
            return @"<!DOCTYPE html>
<html>
<head>
    <meta http-equiv='X-UA-Compatible' content='IE=11' />
    <style>
        body { font-family: 'Segoe UI', Tahoma, Arial, sans-serif; font-size: 15pt; color: #111; line-height: 1.65; margin: 0; padding: 26px 34px 40px 34px; background-color: #ffffff; }
        h1 { color: #2E7D32; font-size: 22pt; margin-top: 34px; border-bottom: 3px solid #4CAF50; padding-bottom: 8px; font-weight: bold; }
        h1:first-of-type { margin-top: 12px; }
        p { margin-bottom: 18px; }
        ul, ol { margin-bottom: 22px; padding-left: 28px; }
        li { margin-bottom: 12px; }
        table { border-collapse: collapse; width: 100%; margin-bottom: 26px; font-size: 14pt; box-shadow: 0 0 0 1px #bdbdbd; }
        th { background-color: #2E7D32; color: white; text-align: left; padding: 12px; font-size: 15pt; }
        td { padding: 11px 13px; border-bottom: 1px solid #e0e0e0; vertical-align: top; }
        tr:nth-child(even) { background-color: #f1f8e9; }
        .intro { font-size: 17pt; font-weight: bold; color: #333; margin-bottom: 26px; }
        .info-box { background-color: #e3f2fd; border-left: 8px solid #1976d2; padding: 18px; margin-bottom: 24px; }
        .info-title { font-weight: bold; color: #0d47a1; margin-bottom: 8px; font-size: 16pt; }
        .tip-box { background-color: #fff8e1; border-left: 8px solid #ffa000; padding: 18px; margin-bottom: 24px; }
        .tip-title { font-weight: bold; color: #ff6f00; margin-bottom: 8px; font-size: 16pt; }
        .warning-box { background-color: #ffebee; border-left: 8px solid #d32f2f; padding: 18px; margin-bottom: 24px; }
        .warning-title { font-weight: bold; color: #c62828; margin-bottom: 8px; font-size: 16pt; }
        .sign { text-align: center; margin-top: 36px; color: #555; font-style: italic; }
        b { color: #000; }
    </style>
</head>
<body>
" + body + @"
</body>
</html>";
        }

        /// <summary>
        /// HTML fragments, one per TabTitles entry at the same index. EnsureTabContent shows them
        /// through WrapHtml, and the export passes them to GuideHtmlParser. Each uses only the tags
        /// and classes that WrapHtml's stylesheet styles.
        /// </summary>
        private static readonly string[] TabBodies =
        {
            // Tab 1: Welcome
            @"
    <div class='intro'>Welcome to BRIMEVIA ONE Studio &mdash; a simple way to set up your BRIMEVIA ONE transceiver from the computer, on a screen you can actually read.</div>

    <p>Everything that lives in your radio's menus can be shown here as a plain table. You can look at it, change it, keep a copy on the computer, and print it on paper.</p>

    <h1>What you can do</h1>
    <ul>
        <li><b>See all the radio's settings at once</b> &mdash; instead of stepping through menus on the small display.</li>
        <li><b>Choose your bands</b> and where each one begins and ends.</li>
        <li><b>Fill the 100 memory channels</b> by typing on the keyboard.</li>
        <li><b>Store four CW messages</b> &mdash; your call, a CQ call, a contest exchange.</li>
        <li><b>Work the antenna tuner</b> from the screen while you watch the SWR.</li>
        <li><b>Check the USB sound card</b>, if that option is fitted in your radio.</li>
        <li><b>Keep a copy</b> of the lot in a file, and print it out.</li>
    </ul>

    <h1>How the window is arranged</h1>
    <table>
        <tr><th>Menu</th><th>What is inside</th></tr>
        <tr><td><b>File</b></td><td>Open a copy you saved before, or save the one you have now.</td></tr>
        <tr><td><b>Tools</b></td><td>All the radio windows: service settings, bands, memory channels, antenna tuner, USB audio test.</td></tr>
        <tr><td><b>About</b></td><td>This help.</td></tr>
    </table>

    <p>The main window behind is where you connect to the radio. Start with the <b>Connecting</b> tab above.</p>

    <div class='info-box'>
        <div class='info-title'>&#8505;&#65039; Nothing reaches the radio until you say so</div>
        Opening a window, or changing a number on the screen, does <b>not</b> touch the radio. What you see is only a working copy on the computer. It is sent to the set when &mdash; and only when &mdash; you press the red <b>Write</b> button.
    </div>

    <div class='warning-box'>
        <div class='warning-title'>&#9888;&#65039; Nothing is saved by itself either</div>
        Closing a window does not write anything to your computer. When you want to keep what you have, use <b>File &gt; Save</b>. There is a whole tab about this: <b>Saving &amp; Printing</b>.
    </div>

    <p class='sign'>Thank you for using BRIMEVIA ONE Studio. We hope it makes your time at the desk a little easier. 73!</p>
",
            // Tab 2: Connecting
            @"
    <div class='intro'>First job: get the computer talking to the radio.</div>

    <h1>Step by step</h1>
    <ol>
        <li>Plug the cable from the radio into the computer and switch the radio on.</li>
        <li>In the <b>Connection Settings</b> box, open the <b>COM Port</b> list and pick your radio's port.</li>
        <li>Leave <b>Baud Rate</b> at <b>19200</b>. That is the speed the BRIMEVIA ONE uses from the factory.</li>
        <li>Press the green <b>Connect</b> button.</li>
        <li>The red word <b>Disconnected</b> changes to <b>Connected</b>.</li>
    </ol>

    <p>As soon as the radio answers, the <b>Device Information</b> box fills itself in with your set's <b>version</b> and <b>serial number</b>. That is your sign that all is well.</p>

    <div class='tip-box'>
        <div class='tip-title'>&#128161; Which port is my radio?</div>
        If you are not sure, look at the list, unplug the radio's cable, open the list again, and see which entry has gone. That one was your radio. Plug it back in and choose it. The list refreshes by itself when you plug or unplug the cable.
    </div>

    <h1>The black terminal window</h1>
    <p>Under <b>Communication Terminal</b> there is a black box with green writing. It is simply a running record of what the computer and the radio say to each other: <b>TX</b> is what went out, <b>RX</b> is what came back.</p>
    <p>You do <b>not</b> need to use it. It is there if you enjoy watching, or if you want to type a command by hand &mdash; click the line above the black box, type, and press Enter.</p>

    <h1>DTR and RTS</h1>
    <p>These two small switches control two spare wires in the cable. Some stations use them for keying the transmitter. <b>If you do not already know that you need them, leave them off.</b></p>

    <h1>When you have finished</h1>
    <p>Press <b>Disconnect</b> before you unplug the cable or switch the radio off.</p>

    <div class='warning-box'>
        <div class='warning-title'>&#9888;&#65039; If nothing happens</div>
        <ul>
            <li>Is the radio switched on?</li>
            <li>Check the baud rate to match menu 22 in the radio.</li>
            <li>Is another program &mdash; a logbook, or a digital modes program &mdash; already holding the same port? Only one program can use a port at a time, so close the other one first.</li>
            <li>Try another USB socket, and make sure the lead is a proper data cable and not a charging-only one.</li>
        </ul>
    </div>
",
            // Tab 3: Settings & Bands
            @"
    <div class='intro'>The heart of the program: your radio's own settings, laid out as a table you can read from across the shack.</div>

    <h1>Service settings</h1>
    <p>Open it with <b>Tools &gt; Service settings</b>. There is one row for every setting:</p>
    <table>
        <tr><th>Column</th><th>What it means</th></tr>
        <tr><td><b>No</b></td><td>The menu number on the radio.</td></tr>
        <tr><td><b>Parameter</b></td><td>The short name the radio itself uses.</td></tr>
        <tr><td><b>Description</b></td><td>In plain words, what that setting does.</td></tr>
        <tr><td><b>Initial Value</b></td><td>What is in the radio now, as of the last time you read it.</td></tr>
        <tr><td><b>New Value</b></td><td>The empty column. This is the only one you type in.</td></tr>
    </table>

    <h1>Reading and writing</h1>
    <ul>
        <li><b>Read</b> (green) &mdash; asks the radio for everything and fills the table in.</li>
        <li><b>New Value</b> &mdash; click a box in that column and type the figure you want.</li>
        <li><b>Write</b> (red) &mdash; sends your changes to the radio. Only the boxes you actually filled in are sent; everything else is left exactly as it was.</li>
        <li><b>Print</b> (grey) &mdash; lays the table out as a large-print sheet. See the <b>Saving &amp; Printing</b> tab.</li>
    </ul>

    <div class='warning-box'>
        <div class='warning-title'>&#9888;&#65039; Please read this one first</div>
        Several of these figures were set up for <b>your</b> radio on the test bench and are not the same in any other set. Before you change anything &mdash; and certainly before you do a full reset (menu 40) &mdash; press <b>Read</b>, then <b>File &gt; Save</b>, so your own numbers are safe on the computer. If a reset ever clears them, you can put them back.
    </div>

    <h1>Installed options</h1>
    <p>Near the top of the window there is a line listing what is fitted in your set &mdash; tuner, filters, noise blanker, USB audio and so on. You can edit that line so your saved copy matches the radio in front of you.</p>

    <h1>Bands</h1>
    <p>Open <b>Tools &gt; Bands</b>. This is where you decide which bands the radio steps through, and where each one starts and stops.</p>
    <ul>
        <li>Each row is one band, with a <b>LOW LIMIT</b> and a <b>HIGH LIMIT</b> given in kHz.</li>
        <li>Type <b>OFF</b> in a band you do not use and the radio will step straight past it. Setting one limit to OFF sets the other to OFF as well.</li>
        <li>The 20 m band cannot be switched off &mdash; the radio always needs one band it can fall back to.</li>
        <li>Every row needs both boxes filled in &mdash; a figure or OFF. A blank box will not be sent; <b>Write</b> stops and tells you which row to fix.</li>
        <li>If a radio is connected and you open this window before pressing <b>Read</b>, the table stays locked so you cannot type over figures you have not seen yet. Press <b>Read</b> first, then edit.</li>
        <li><b>Read</b> and <b>Write</b> work just as they do in the settings window.</li>
    </ul>
    <p>This is how you set the radio to the band edges used in your own country.</p>
",
            // Tab 4: Memories
            @"
    <div class='intro'>Your radio holds 100 memory channels. Here they are, all on one page.</div>

    <h1>Memory Channels</h1>
    <p>Open <b>Tools &gt; Memory Channels</b>. You get a long table with channels <b>0 to 99</b>. Click any box and type into it.</p>

    <table>
        <tr><th>Column</th><th>What it means</th></tr>
        <tr><td><b>RX Freq</b></td><td>The frequency you listen on, in hertz. 14.200.000 is 14.200 MHz.</td></tr>
        <tr><td><b>TX Freq</b></td><td>The frequency you transmit on. For ordinary working, put the same figure in both.</td></tr>
        <tr><td><b>Split/Simplex</b></td><td>Fills itself in: <b>simplex</b> when both frequencies match, <b>split</b> when they differ.</td></tr>
        <tr><td><b>Mode</b></td><td>CW, CW-R, LSB or USB.</td></tr>
        <tr><td><b>Step</b></td><td>How far the tuning knob moves per click: 1 Hz, 10 Hz, 100 Hz or 1 kHz.</td></tr>
        <tr><td><b>NB, PRE, ATT, FIL</b></td><td>Noise blanker, preamplifier, attenuator and filter &mdash; ON or OFF for that one channel.</td></tr>
        <tr><td><b>AGC</b></td><td><b>S</b> for slow, <b>F</b> for fast.</td></tr>
    </table>

    <div class='tip-box'>
        <div class='tip-title'>&#128161; About the figures</div>
        Frequencies are typed in <b>hertz</b> and the program puts the dots in for you. Anything from 1.500.000 (1.5 MHz) up to just below 30.000.000 (30 MHz) is accepted. Leave a channel at <b>0</b> to mean &quot;empty&quot;.
    </div>

    <p><b>Read</b> fetches every channel from the radio and <b>Write</b> sends them back. A hundred channels take a little while &mdash; let it run to the end.</p>

    <h1>CW Memory</h1>
    <p>Press the blue <b>CW Memory</b> button in the memory window. You get four message slots, <b>CWM1</b> to <b>CWM4</b>, each up to <b>48 characters</b> long. A counter keeps track of how many you have used.</p>
    <p>These are the messages the radio sends at the touch of a button: your call sign, a CQ call, a contest report, a &quot;73 TU&quot; to finish with.</p>
    <p>The green <b>Play</b> button beside each line asks the radio to send that message so you can hear it before you keep it. The radio must be connected for Play to work. <b>Read</b> and <b>Write</b> behave as they do everywhere else.</p>
",
            // Tab 5: Tuner & Audio
            @"
    <div class='intro'>Two extra tools, for sets that have the antenna tuner and the USB sound card fitted.</div>

    <h1>Antenna tuner</h1>
    <p>Open <b>Tools &gt; Antenna tuner</b>. This lets you set the tuner's coils and capacitors by hand and watch the SWR while you do it.</p>

    <div class='warning-box'>
        <div class='warning-title'>&#9888;&#65039; Two things must be set on the radio first</div>
        <ol>
            <li>The service menus (70 to 83) must be unlocked: hold <b>ENC 1</b> and <b>ENC 2</b> pressed in while you switch the radio on.</li>
            <li>The tuner must be turned on in <b>menu 34</b>.</li>
        </ol>
    </div>

    <ul>
        <li><b>L</b> is the coils and <b>C</b> is the capacitors. Turn either dial by dragging the pointer, by rolling the mouse wheel over it, or by clicking the middle and typing a figure.</li>
        <li><b>HiZ / LoZ</b> switches the tuner between a low-impedance antenna (around 50 ohm) and a high-impedance one (up towards 600 ohm).</li>
        <li><b>Tune</b> puts a carrier out so there is something to measure; the meter shows the SWR as you adjust. Press <b>Stop</b> when you have finished.</li>
        <li><b>Tuner Elements</b> opens a smaller window showing each coil and capacitor on its own.</li>
    </ul>

    <div class='tip-box'>
        <div class='tip-title'>&#128161; Go gently</div>
        Turn the power down before you tune, and do not leave the carrier running any longer than you need. Work L and C for the lowest SWR you can find, then press Stop.
    </div>

    <h1>USB audio test</h1>
    <p>Open <b>Tools &gt; USB audio test</b>. This is only of use if your radio has the <b>USB audio</b> option built in &mdash; that is the sound card the radio presents to the computer for digital modes.</p>
    <ul>
        <li><b>Speaker</b> &mdash; choose the playback device and press <b>Test</b> to hear a tone. The bar beside it shows the level.</li>
        <li><b>Microphone</b> &mdash; choose the capture device, then speak or whistle; the bar should move with your voice.</li>
        <li>The sliders set the volume of each one.</li>
    </ul>
    <p>If the window says <b>No usb_aud card installed</b>, that option is simply not fitted in your radio, and there is nothing to test.</p>
",
            // Tab 6: Saving & Printing
            @"
    <div class='intro'>How to keep a copy of your settings &mdash; on the computer, and on paper.</div>

    <h1>Saving to a file</h1>
    <p>Everything the windows hold &mdash; settings, bands, memory channels and CW messages &mdash; is kept together as one set. The <b>File</b> menu looks after it.</p>
    <table>
        <tr><th>Menu item</th><th>What it does</th></tr>
        <tr><td><b>Save As</b></td><td>Asks where to put the file and what to call it. The program offers your radio's serial number as a name, which makes it easy to find again.</td></tr>
        <tr><td><b>Save</b> (Ctrl+S)</td><td>Writes to the file you already chose, without asking again.</td></tr>
        <tr><td><b>Open</b> (Ctrl+O)</td><td>Loads a copy you saved earlier back into the program.</td></tr>
    </table>

    <p>The files are ordinary <b>.txt</b> or <b>.csv</b> ones. You can e-mail them, put them on a memory stick, or open the .csv sort in a spreadsheet to look through at leisure.</p>

    <div class='tip-box'>
        <div class='tip-title'>&#128161; One file, one radio</div>
        Every saved file remembers which radio it belongs to. If you open a file for one radio while a <b>different</b> radio is connected, the program disconnects it straight away &mdash; that stops the wrong figures ever landing on the wrong set. Close the file first if you want to work with the radio you actually have connected.
    </div>

    <div class='warning-box'>
        <div class='warning-title'>&#9888;&#65039; Nothing is saved automatically</div>
        The program will not write to your file on its own &mdash; not when you close a window, and not when you close the program. If you have made changes worth keeping, use <b>File &gt; Save</b> before you finish.
    </div>

    <div class='info-box'>
        <div class='info-title'>&#8505;&#65039; A file you have opened stays as you left it</div>
        If you open a saved file and then connect a radio, what you opened is left alone &mdash; connecting will not blank it or write over it. Your file changes only when you choose Save or Save As.
    </div>

    <h1>Printing on paper</h1>
    <p>In the <b>Service settings</b> window, press the grey <b>Print</b> button. A layout window opens with your settings set out as a sheet of A4.</p>
    <ul>
        <li>You can change the heading, and make text larger or smaller, bold, underlined, or a different colour.</li>
        <li><b>Print Preview</b> shows exactly what will come out of the printer, and you can print from there.</li>
        <li><b>Save as PDF</b> makes a PDF file instead, if you would sooner keep it on the computer or send it to somebody.</li>
    </ul>

    <div class='tip-box'>
        <div class='tip-title'>&#128161; Worth doing once</div>
        Read the settings from your radio, save them to a file, and print one copy for the folder beside the rig. If anything is ever lost, you will have your own figures to put back.
    </div>
"
        };
    }
}
