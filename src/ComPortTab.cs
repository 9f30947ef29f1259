/*
 * Serial-port console tab for a radio: the user picks a port and baud rate and connects through a
 * ComPortManager. The tab shows RX and TX traffic in a terminal and sends typed commands, with
 * history recall. It switches DTR and RTS, and shows the serial number and firmware version the
 * radio reports, writing both into a settings file. Manager events are marshalled onto the UI
 * thread, and the status handler, a 150 ms polling timer and
 * OnSerialPortArrived/OnSerialPortRemoved share the auto-reconnect fields that decide when a
 * dropped port is reopened. RecalculateLayout computes the rounded background boxes and OnPaint
 * draws them, shifted by the inner panel's scroll position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PasscodeGen
{
    /// <summary>
    /// Every visible child lives inside scrollablePanel, which vScrollBar moves vertically; the
    /// control itself paints only the background and the glass boxes behind the group boxes.
    /// </summary>
    public class ComPortTab : UserControl
    {
        private Panel scrollablePanel = null!;
        private ComboBox comPortComboBox = null!;
        private ComboBox baudRateComboBox = null!;
        private Button connectButton = null!;
        private Button disconnectButton = null!;
        private RichTextBox terminalTextBox = null!;
        private TextBox sendTextBox = null!;
        private Label comPortLabel = null!;
        private Label baudRateLabel = null!;
        private Label connectionStatusLabel = null!;
        private Label versionLabel = null!;
        private Label serialNumberLabel = null!;
        private TextBox versionTextBox = null!;
        private TextBox serialNumberTextBox = null!;
        private ToggleSwitchButton dtrToggleButton = null!;
        private ToggleSwitchButton rtsToggleButton = null!;
        private bool userRequestedDisconnect = false; // Track if user explicitly requested disconnect
        private bool isAutoReconnectAttempt = false;  // True only while an auto-reconnect attempt is running
        private int autoReconnectFailures = 0;       // Total failures (short-circuit after MaxAutoReconnectFailures)
        /// <summary>
        /// Attempts are at least one second apart, so a port that stays present but won't open is
        /// tried five times, about five seconds, before the tick gives up; OnSerialPortRemoved sets
        /// the counter to this value to pause attempts until the port is seen absent or arrives
        /// again.
        /// </summary>
        private const int MaxAutoReconnectFailures = 5;
        private bool autoReconnectAnnounced = false;  // Has the reconnect message been shown this run?
        private bool autoReconnectPortWasAbsent = false; // True after the port has been seen unavailable at least once
        private bool transceiverAlreadyIdentified = false; // TransceiverIdentified fired for this connection
        /// <summary>
        /// Owned by this tab: Dispose unhooks its four events, disconnects it and disposes it.
        /// </summary>
        private readonly ComPortManager comPortManager;
        /// <summary>
        /// Last successfully applied DTR and RTS line states; both are forced to false on every
        /// connect and disconnect, and the toggle buttons are redrawn from them.
        /// </summary>
        private bool dtrState = false;
        private bool rtsState = false;
        
        // Track the original MENU value for restoration
        private int? originalDtrMenuValue = null;
        /// <summary>
        /// Set when the line is switched on and cleared to null after each switch-off; only a
        /// stored 0 makes the toggle set the menu to 1 and later back to 0.
        /// </summary>
        private int? originalRtsMenuValue = null;

        // Terminal history for command recall
        private List<string> commandHistory = new List<string>();
        /// <summary>
        /// Index into commandHistory, from -1 up to Count, where Count means past the newest entry.
        /// With history [a, b] after a send the index is 2; Up gives 1 (b), Up gives 0 (a), and a
        /// further Up stays on a.
        /// </summary>
        private int historyIndex = -1;
        
        // Background image
        private Image? textureImage = null;
        /// <summary>
        /// Used as the alpha scale of the color matrix in ApplyTextureOverlay, so the tiled texture
        /// is drawn at 45% of its own opacity.
        /// </summary>
        private readonly float textureOpacity = 0.45f;
        
        // Cached device info
        private string cachedSerialNumber = "";
        /// <summary>
        /// Filled from SN and FW replies, from text typed into the boxes while disconnected, or
        /// from UpdateDeviceInfoFields; emptied on disconnect.
        /// </summary>
        private string cachedVersion = "";

        public string CachedSerialNumber => cachedSerialNumber;
        public string CachedVersion => cachedVersion;

        // Raised once per connection with (serial number, firmware version)
        public event Action<string, string>? TransceiverIdentified;
        
        // Flag to prevent re-entrance into audio diagnostic
        private bool isDiagnosticRunning = false;

        // Logical coordinates for glass boxes
        private Rectangle rectConnection, rectControl, rectTerminal, rectTerminalBlackBackground, rectDevice;
        /// <summary>
        /// Their Bounds are reassigned from the matching rect fields on each layout pass, so the
        /// painted glass boxes and the group boxes line up.
        /// </summary>
        private GroupBox connectionGroup = null!;
        private GroupBox controlGroup = null!;
        private GroupBox communicationGroup = null!;
        private GroupBox deviceGroup = null!;
        
        // Auto-detect USB COM port availability
        private System.Windows.Forms.Timer usbConnectionCheckTimer = null!;

        // Scrolling is driven by code: the content panel is moved by this scroll bar.
        private PasscodeGen.Controls.CustomControls.ModernVScrollBar vScrollBar = null!;
        /// <summary>
        /// Client height from the last layout pass made while the form was not minimized; 0 until
        /// the first such pass.
        /// </summary>
        private int _lastGoodClientH = 0;

        /// <summary>
        /// The manager is created before InitializeComponent because the TextChanged handlers wired
        /// there read it, and the timer starts last because its tick reads controls that
        /// InitializeComponent creates.
        /// </summary>
        public ComPortTab()
        {
            // UserPaint with double buffering lets OnPaint draw the whole background without
            // flicker, and ResizeRedraw repaints on every resize because the box positions depend
            // on the size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            this.BackColor = Color.FromArgb(60, 40, 25); // Dark matte brown
            
            comPortManager = new ComPortManager();
            
            InitializeComponent();
            LoadImages();
            SetupEventHandlers();
            
            // Start USB connection monitoring timer
            usbConnectionCheckTimer = new System.Windows.Forms.Timer();
            // Each tick enumerates the serial ports, so this interval is also how often that
            // enumeration runs while the tab is visible.
            usbConnectionCheckTimer.Interval = 150; // 150 ms - ultra-responsive USB cable connection detection
            usbConnectionCheckTimer.Tick += UsbConnectionCheckTimer_Tick;
            usbConnectionCheckTimer.Start();
        }

        /// <summary>
        /// A missing file or any load error leaves textureImage null, and ApplyTextureOverlay then
        /// draws nothing.
        /// </summary>
        private void LoadImages()
        {
            try
            {
                string texturePath = System.IO.Path.Combine(Application.StartupPath, "images", "texture.png");
                if (System.IO.File.Exists(texturePath))
                {
                    textureImage = Image.FromFile(texturePath);
                }
            }
            catch { }
        }

        /// <summary>
        /// The rect fields are in scrollablePanel coordinates, so each is shifted by the panel's
        /// Top, which is minus the scroll value: a box at Y 10 with the bar at 45 is drawn at Y
        /// -35. A rect with zero width has not been laid out yet and is skipped.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Point scrollOffset = scrollablePanel != null ? new Point(0, scrollablePanel.Top) : Point.Empty;

            using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(60, 40, 25)))
            {
                g.FillRectangle(bgBrush, this.ClientRectangle);
            }

            // Near-opaque white fill (alpha 210 of 255) with a fainter border gives the frosted
            // boxes behind the four group boxes.
            using (SolidBrush glassFill = new SolidBrush(Color.FromArgb(210, 255, 255, 255)))
            using (Pen glassBorder = new Pen(Color.FromArgb(100, 255, 255, 255), 1))
            {
                if (rectConnection.Width > 0) DrawGlassBox(g, AdjustRectForScroll(rectConnection, scrollOffset), glassFill, glassBorder);
                if (rectControl.Width > 0) DrawGlassBox(g, AdjustRectForScroll(rectControl, scrollOffset), glassFill, glassBorder);
                if (rectTerminal.Width > 0) DrawGlassBox(g, AdjustRectForScroll(rectTerminal, scrollOffset), glassFill, glassBorder);
                if (rectDevice.Width > 0) DrawGlassBox(g, AdjustRectForScroll(rectDevice, scrollOffset), glassFill, glassBorder);
            }

            // Draw black area for terminal (inside group padding)
            using (SolidBrush blackBrush = new SolidBrush(Color.Black))
            using (Pen borderPen = new Pen(Color.FromArgb(50, 255, 255, 255), 1))
            {
                // The black terminal well sits inside the terminal box with a smaller corner
                // radius; RecalculateLayout places terminalTextBox 2 px inside it.
                if (rectTerminalBlackBackground.Width > 0)
                {
                    Rectangle r = AdjustRectForScroll(rectTerminalBlackBackground, scrollOffset);
                    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        // Each corner arc spans a square twice the radius, here 8 px; the four
                        // quarter arcs joined by CloseFigure form the rounded outline.
                        int radius = 4;
                        path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
                        path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
                        path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                        path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                        path.CloseFigure();
                        g.FillPath(blackBrush, path);
                        g.DrawPath(borderPen, path);
                    }
                }
            }
        }

        private Rectangle AdjustRectForScroll(Rectangle rect, Point scrollOffset)
        {
            return new Rectangle(rect.X + scrollOffset.X, rect.Y + scrollOffset.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Invoke runs the body on the UI thread and makes the raising thread wait for it, since
        /// the terminal and text boxes may only be touched from the UI thread.
        /// </summary>
        private void ComPortManager_DataReceived(object? sender, string data)
        {
            this.Invoke(new Action(() =>
            {
                // Log all received data to terminal
                if (!data.EndsWith("\r\n") && !data.EndsWith("\n"))
                {
                    // A chunk without a trailing newline gets CRLF so the next RX or TX line
                    // starts on its own line; chunks already ending in LF are appended as they
                    // are.
                    AppendToTerminal("RX: " + data + "\r\n");
                }
                else
                {
                    AppendToTerminal("RX: " + data);
                }

                // Parse FW and SN responses
                ParseDeviceInformation(data);
            }));
        }

        /// <summary>
        /// Each DataSent payload is logged with a TX prefix, marshalled onto the UI thread the same
        /// way as received data.
        /// </summary>
        private void ComPortManager_DataSent(object? sender, string data)
        {
            this.Invoke(new Action(() =>
            {
                // Log the actual data sent
                AppendToTerminal("TX: " + data + "\r\n");
            }));
        }

        /// <summary>
        /// Each chunk is read as one reply and only its start is checked, so a chunk holding
        /// several replies is parsed by its first one. Results go to the text boxes, the caches,
        /// the settings file and the SWR meter; any exception is written to the terminal instead of
        /// propagating out of the Invoke.
        /// </summary>
        private void ParseDeviceInformation(string data)
        {
            try
            {
                // Remove leading whitespace/prompts
                data = data.TrimStart();

                if (data.StartsWith("FW"))
                {
                    // Parse FW response: "FW <version>;"
                    string fwContent = data.TrimEnd(';', '\r', '\n', ' ');
                    // "FW 1.23;\r\n" trims to "FW 1.23", and Substring(2).Trim() yields "1.23"; a
                    // bare "FW;" trims to "FW", length 2, and is ignored.
                    if (fwContent.Length > 2)
                    {
                        string version = fwContent.Substring(2).Trim();
                        versionTextBox.Text = version;
                        cachedVersion = version;

                        // Whichever of SN and FW arrives second fires the event, with both.
                        if (GetValueFromSettings("3") != version)
                            UpdateSettingsFile(version, null);
                        // The settings row is rewritten only when it differs, so repeated replies
                        // leave the file alone. The flag makes the event fire once per connection;
                        // it needs both caches, and since cachedVersion is cleared on connect it
                        // waits for this connection's FW reply.
                        if (!string.IsNullOrEmpty(cachedSerialNumber) && !transceiverAlreadyIdentified)
                        {
                            transceiverAlreadyIdentified = true;
                            TransceiverIdentified?.Invoke(cachedSerialNumber, cachedVersion);
                        }
                    }
                }
                else if (data.StartsWith("SN"))
                {
                    // Parse SN response: "SN <serial>;"
                    string snContent = data.TrimEnd(';', '\r', '\n', ' ');
                    // The value starts after the first space found at index 2 or later: "SN
                    // ABC123;" gives "ABC123", while "SN;" has no space and is ignored.
                    int spaceIdx = snContent.IndexOf(' ');
                    if (spaceIdx >= 2)
                    {
                        string upSerialNumber = snContent.Substring(spaceIdx + 1).Trim();
                        serialNumberTextBox.Text = upSerialNumber;
                        cachedSerialNumber = upSerialNumber;

                        // Save serial number only when it differs from the stored one
                        if (GetValueFromSettings("2") != upSerialNumber)
                        {
                            // Row "3" is written with the version when FW replies.
                            UpdateSettingsFile(null, upSerialNumber);
                        }

                        // Mirror of the FW branch, firing here when the version arrived first.
                        if (!transceiverAlreadyIdentified && !string.IsNullOrEmpty(cachedVersion))
                        {
                            transceiverAlreadyIdentified = true;
                            TransceiverIdentified?.Invoke(upSerialNumber, cachedVersion);
                        }
                    }
                }
                else if (data.StartsWith("RM"))
                {
                    // Parse RM response for SWR state: "RM 3 N;" or "RM 4 N;" or "RM 6 N;"
                    string swrContent = data.TrimEnd(';', '\r', '\n', ' ');
                    // "RM 3 N;" splits into RM, 3 and N, and the second token is the value;
                    // RemoveEmptyEntries keeps repeated spaces from producing empty tokens.
                    string[] parts = swrContent.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 &&
                        int.TryParse(parts[1], out int swrValue))
                    {
                        // Clamped to 0..15, so "RM 20;" gives 15 and "RM -2;" gives 0; the
                        // terminal logs the clamped value even when no meter is attached.
                        int clampedValue = Math.Max(0, Math.Min(15, swrValue));
                        if (SwrMeter != null)
                        {
                            SwrMeter.Value = clampedValue;
                        }
                        AppendToTerminal($"SWR updated to square {clampedValue}\r\n");
                    }
                }
            }
            catch (Exception ex)
            {
                AppendToTerminal("Parse error: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Rewrites configs/settings.txt, looked up relative to the working directory and then
        /// under the startup folder; if neither exists nothing is written. Lines are tab-separated
        /// with a row number first; only the fourth column of row 2 (serial) and row 3 (version)
        /// changes, each only when its argument is non-null and the row has at least four columns.
        /// Every other line, blank or unparsable ones included, is written back unchanged.
        /// </summary>
        private void UpdateSettingsFile(string? version, string? upSerialNumber)
        {
            try
            {
                string settingsPath = System.IO.Path.Combine("configs", "settings.txt");
                if (!System.IO.File.Exists(settingsPath))
                {
                    string fallbackPath = System.IO.Path.Combine(Application.StartupPath, "configs", "settings.txt");
                    if (System.IO.File.Exists(fallbackPath))
                    {
                        settingsPath = fallbackPath;
                    }
                    else
                    {
                        return;
                    }
                }

                string[] lines = System.IO.File.ReadAllLines(settingsPath);
                var updatedLines = new List<string>();
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        updatedLines.Add(line);
                        continue;
                    }
                    var columns = line.Split('\t');
                    if (columns.Length >= 2)
                    {
                        string rowNum = columns[0].Trim();
                        if (int.TryParse(rowNum, out int rowNumber))
                        {
                            if (rowNum == "1")
                            {
                                updatedLines.Add(line);
                            }
                            else if (rowNum == "2" && columns.Length >= 4 && upSerialNumber != null)
                            {
                                // "2\ta\tb\told" becomes "2\ta\tb\tnew"; the row is rebuilt with
                                // the same tab separators.
                                columns[3] = upSerialNumber;
                                updatedLines.Add(string.Join("\t", columns));
                            }
                            else if (rowNum == "3" && columns.Length >= 4 && version != null)
                            {
                                columns[3] = version;
                                updatedLines.Add(string.Join("\t", columns));
                            }
                            else
                            {
                                updatedLines.Add(line);
                            }
                        }
                        else
                        {
                            updatedLines.Add(line);
                        }
                    }
                    else
                    {
                        updatedLines.Add(line);
                    }
                }
                // The whole file is replaced in one write; a failure while reading or writing is
                // reported in the terminal.
                System.IO.File.WriteAllLines(settingsPath, updatedLines);
            }
            catch (Exception ex)
            {
                AppendToTerminal("Error saving settings: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Returns the trimmed fourth column of the first non-blank line whose trimmed first column
        /// equals rowNum, searching the same two locations as UpdateSettingsFile; a missing file,
        /// missing row, short row or read error all give an empty string.
        /// </summary>
        private string GetValueFromSettings(string rowNum)
        {
            try
            {
                string settingsPath = System.IO.Path.Combine("configs", "settings.txt");
                if (!System.IO.File.Exists(settingsPath))
                {
                    string fallbackPath = System.IO.Path.Combine(Application.StartupPath, "configs", "settings.txt");
                    if (System.IO.File.Exists(fallbackPath))
                    {
                        settingsPath = fallbackPath;
                    }
                    else
                    {
                        return "";
                    }
                }

                string[] lines = System.IO.File.ReadAllLines(settingsPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var cols = line.Split('\t');
                        if (cols.Length >= 4 && cols[0].Trim() == rowNum)
                        {
                            return cols[3].Trim();
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// The flag is true only while the timer tick's own Connect call runs, so only errors
        /// raised during that call are dropped; errors raised at any other time reach the terminal.
        /// </summary>
        private void ComPortManager_ErrorOccurred(object? sender, string errorMessage)
        {
            // Don't surface reconnect-in-progress connection errors; the UI
            // only sees the final state (Connected or Disconnected).
            if (isAutoReconnectAttempt) return;
            this.Invoke(new Action(() =>
            {
                AppendToTerminal("ERROR: " + errorMessage + "\r\n");
            }));
        }

        /// <summary>
        /// The connected branch records the port and baud rate as the auto-reconnect target, clears
        /// all reconnect state and the stale-port guard, then queries the radio. The disconnected
        /// branch decides whether to hide the port, unlocks and empties the device fields and
        /// refreshes the port list.
        /// </summary>
        private void ComPortManager_ConnectionStatusChanged(object? sender, bool isConnected)
        {
            this.Invoke(new Action(() =>
            {
                connectButton.Enabled = !isConnected;
                disconnectButton.Enabled = isConnected;
                
                if (isConnected)
                {
                    // lastConnectedPort is read later for the disconnect message and to decide
                    // which port to hide.
                    string connectedPort = comPortManager.PortName;
                    lastConnectedPort = connectedPort;
                    autoReconnectPort = connectedPort;
                    autoReconnectBaudRate = comPortManager.BaudRate;
                    userRequestedDisconnect = false;
                    autoReconnectFailures = 0;
                    autoReconnectAnnounced = false;
                    autoReconnectPortWasAbsent = false;
                    staleDisconnectedPort = "";
                    connectionStatusLabel.Text = "Connected";
                    connectionStatusLabel.ForeColor = Color.Green;
                    AppendToTerminal($"Connected to {connectedPort} at {comPortManager.BaudRate} baud\r\n");

                    // Reset DTR and RTS buttons when connected
                    dtrState = false;
                    rtsState = false;
                    UpdateDtrButtonAppearance();
                    UpdateRtsButtonAppearance();

                    // Cleared on each connect so TransceiverIdentified can fire once for the new
                    // connection, with the version this radio reports.
                    transceiverAlreadyIdentified = false;
                    cachedVersion = "";

                    // Lock the device info fields while connected
                    versionTextBox.ReadOnly = true;
                    serialNumberTextBox.ReadOnly = true;

                    // Query SN (250 ms gives the boot banner time to land first)
                    _ = Task.Delay(250).ContinueWith(async _ =>
                    {
                        // The continuation is not bound to the UI thread, so each send is posted
                        // back with Invoke; sn; goes out 250 ms after connect and fw; about 100 ms
                        // later, and the replies come back through DataReceived into
                        // ParseDeviceInformation.
                        this.Invoke(new Action(() =>
                        {
                            comPortManager.SendData("sn;");
                        }));
                        await Task.Delay(100);
                        this.Invoke(new Action(() =>
                        {
                            comPortManager.SendData("fw;");
                        }));
                    });
                }
                else
                {
                    // Falls back to "unknown port" when no connection succeeded earlier in this
                    // run.
                    string disconnectedPort = !string.IsNullOrEmpty(lastConnectedPort) ? lastConnectedPort : "unknown port";
                    
                    connectionStatusLabel.Text = "Disconnected";
                    connectionStatusLabel.ForeColor = Color.Red;
                    AppendToTerminal($"Disconnected from {disconnectedPort}\r\n");

                    // Hide a port that dropped unexpectedly until Windows re-announces it
                    if (!userRequestedDisconnect && !string.IsNullOrEmpty(lastConnectedPort))
                    {
                        // A drop the user did not ask for hides the port from the list until the
                        // tick sees it leave the enumeration or OnSerialPortArrived reports it; a
                        // user disconnect leaves the port listed.
                        staleDisconnectedPort = lastConnectedPort;
                    }

                    // Reset DTR and RTS states when disconnected
                    dtrState = false;
                    rtsState = false;
                    UpdateDtrButtonAppearance();
                    UpdateRtsButtonAppearance();

                    // Allow manual input of Version and Serial Number while disconnected
                    versionTextBox.ReadOnly = false;
                    serialNumberTextBox.ReadOnly = false;
                    // Clearing raises TextChanged, whose handlers copy the now empty text into the
                    // caches when the manager reports not connected; the caches are then cleared
                    // explicitly as well.
                    versionTextBox.Clear();
                    serialNumberTextBox.Clear();

                    // Clear cached device info on disconnect
                    cachedSerialNumber = "";
                    cachedVersion = "";

                    // Refresh COM ports to keep list synchronized across connect/disconnect events
                    RefreshComPorts();
                }
            }));
        }

        /// <summary>
        /// Handles the arrival of a serial port: shows it again if it was hidden and
        /// arms an auto-reconnect attempt when it is the port to reconnect to.
        /// </summary>
        public void OnSerialPortArrived(string portName)
        {
            // Names are compared ignoring case. An arrival of the hidden port puts it back into
            // the list. An arrival of the reconnect target, while disconnected and without a user
            // disconnect, resets the failure count so the timer can try again.
            if (string.Equals(portName, staleDisconnectedPort, StringComparison.OrdinalIgnoreCase))
            {
                staleDisconnectedPort = "";
                RefreshComPorts();
            }

            if (!comPortManager.IsConnected
                && !userRequestedDisconnect
                && string.Equals(portName, autoReconnectPort, StringComparison.OrdinalIgnoreCase))
            {
                autoReconnectPortWasAbsent = true;
                autoReconnectFailures = 0;
                autoReconnectAnnounced = false;
            }
        }

        /// <summary>
        /// Marks the target port as unplugged so the next arrival triggers a reconnect cycle.
        /// </summary>
        public void OnSerialPortRemoved(string portName)
        {
            // Setting failures to the maximum stops the tick from connecting while the port may
            // still linger in the enumeration; once the tick sees it absent, or it arrives again,
            // the count goes back to 0.
            if (string.Equals(portName, autoReconnectPort, StringComparison.OrdinalIgnoreCase))
            {
                autoReconnectPortWasAbsent = true;
                autoReconnectFailures = MaxAutoReconnectFailures; // Short-circuit until the next arrival
                autoReconnectAnnounced = false;
            }
        }

        /// <summary>
        /// Rebuilds the combo box only when the filtered, sorted list differs item by item from
        /// what is shown, so a call with no change leaves an open drop-down and the selection
        /// alone. Sorting is by string, so COM10 comes before COM2.
        /// </summary>
        public void RefreshComPorts()
        {
            var selectedPort = comPortComboBox.SelectedItem?.ToString();
            int selectedIndex = comPortComboBox.SelectedIndex;

            // Duplicates are dropped and the hidden stale port is left out before sorting; the
            // comparison with staleDisconnectedPort is exact and case-sensitive.
            var ports = ComPortManager.GetAvailablePorts()
                .Distinct()
                .Where(p => p != staleDisconnectedPort)
                .OrderBy(p => p)
                .ToArray();

            // Leave the list alone when nothing changed
            bool changed = false;
            if (ports.Length != comPortComboBox.Items.Count)
            {
                changed = true;
            }
            else
            {
                for (int i = 0; i < ports.Length; i++)
                {
                    if (comPortComboBox.Items[i]?.ToString() != ports[i])
                    {
                        changed = true;
                        break;
                    }
                }
            }

            if (!changed)
            {
                return;
            }

            comPortComboBox.Items.Clear();
            if (ports.Length != 0)
            {
                comPortComboBox.Items.AddRange(ports);
            }

            // Selection is restored by name first: with COM3 selected and a new list of COM1 and
            // COM4, COM3 is gone and the first item is picked. Without an earlier selected item
            // the old index is reused if still in range, else index 0 on a non-empty list.
            if (!string.IsNullOrEmpty(selectedPort))
            {
                if (comPortComboBox.Items.Contains(selectedPort))
                {
                    comPortComboBox.SelectedItem = selectedPort;
                }
                else if (comPortComboBox.Items.Count > 0)
                {
                    comPortComboBox.SelectedIndex = 0;
                }
            }
            else if (selectedIndex >= 0 && selectedIndex < comPortComboBox.Items.Count)
            {
                comPortComboBox.SelectedIndex = selectedIndex;
            }
            else if (comPortComboBox.Items.Count > 0)
            {
                comPortComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A successful Connect comes back through ConnectionStatusChanged, which updates the
        /// buttons, the status and the reconnect target; this handler only logs failures.
        /// </summary>
        private void Connect_Click(object? sender, EventArgs e)
        {
            if (comPortComboBox.SelectedItem == null)
            {
                AppendToTerminal("Error: Please select a COM port\r\n");
                return;
            }

            string port = comPortComboBox.SelectedItem?.ToString() ?? "";
            // The baud list holds only numeric strings, and 9600 is used when nothing is selected.
            int baudRate = int.Parse(baudRateComboBox.SelectedItem?.ToString() ?? "9600");

            if (!comPortManager.Connect(port, baudRate))
            {
                AppendToTerminal("Error: Failed to connect to COM port\r\n");
            }
        }

        private void Disconnect_Click(object? sender, EventArgs e)
        {
            DisconnectFromPort();
        }

        /// <summary>
        /// Enter sends the trimmed text unless the box is empty or shows the grey placeholder. A
        /// command equal to the newest history entry is not stored again, and the history index
        /// moves past the end so Up recalls the newest entry. "cl;" in any letter case clears the
        /// terminal locally and is not sent.
        /// </summary>
        private void SendTextBox_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Handle Enter key
            if (e.KeyChar == (char)Keys.Return)
            {
                e.Handled = true;

                if (!string.IsNullOrEmpty(sendTextBox.Text) && sendTextBox.Text != " Please input a CAT command and press \"Enter\". ")
                {
                    string command = sendTextBox.Text.Trim();
                    
                    // Add to history if non-empty
                    if (commandHistory.Count == 0 || commandHistory[commandHistory.Count - 1] != command)
                    {
                        commandHistory.Add(command);
                    }
                    historyIndex = commandHistory.Count;

                    // Check if CL command (clear terminal)
                    if (command.ToLower() == "cl;")
                    {
                        ClearTerminal();
                        sendTextBox.SelectAll();
                        return;
                    }

                    comPortManager.SendData(command);
                    // Selecting the sent text lets the next typing replace it while Enter can
                    // resend it unchanged.
                    sendTextBox.SelectAll();
                }
            }
        }

        /// <summary>
        /// Up and Down walk commandHistory, put the caret at the end and switch the text to white
        /// in case the placeholder was showing. Down from the newest entry moves to Count and
        /// empties the box; with an empty history both keys do nothing.
        /// </summary>
        private void SendTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                e.Handled = true;
                e.SuppressKeyPress = true; // Prevents double processing inside TextBox

                if (commandHistory.Count > 0)
                {
                    if (historyIndex > 0)
                    {
                        historyIndex--;
                        sendTextBox.Text = commandHistory[historyIndex];
                        sendTextBox.SelectionStart = sendTextBox.Text.Length;
                        sendTextBox.SelectionLength = 0;
                        sendTextBox.ForeColor = Color.White;
                    }
                    else if (historyIndex == 0)
                    {
                        sendTextBox.Text = commandHistory[0];
                        sendTextBox.SelectionStart = sendTextBox.Text.Length;
                        sendTextBox.SelectionLength = 0;
                        sendTextBox.ForeColor = Color.White;
                    }
                }
            }
            else if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                e.SuppressKeyPress = true; // Prevents double processing inside TextBox

                if (commandHistory.Count > 0)
                {
                    if (historyIndex < commandHistory.Count - 1)
                    {
                        historyIndex++;
                        sendTextBox.Text = commandHistory[historyIndex];
                        sendTextBox.SelectionStart = sendTextBox.Text.Length;
                        sendTextBox.SelectionLength = 0;
                        sendTextBox.ForeColor = Color.White;
                    }
                    else if (historyIndex == commandHistory.Count - 1)
                    {
                        historyIndex = commandHistory.Count;
                        sendTextBox.Text = "";
                        sendTextBox.ForeColor = Color.White;
                    }
                }
            }
        }

        private void Clear_Click(object? sender, EventArgs e)
        {
            terminalTextBox.Clear();
        }

        /// <summary>
        /// Must run on the UI thread; code on other threads goes through AppendToTerminalPublic or
        /// Invoke. Moving the caret to the end before ScrollToCaret keeps the newest line in view.
        /// </summary>
        private void AppendToTerminal(string text)
        {
            terminalTextBox.AppendText(text);
            terminalTextBox.SelectionStart = terminalTextBox.Text.Length;
            terminalTextBox.ScrollToCaret();
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it marshals with Invoke and waits until the
        /// text is appended.
        /// </summary>
        public void AppendToTerminalPublic(string text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => AppendToTerminal(text)));
            }
            else
            {
                AppendToTerminal(text);
            }
        }

        /// <summary>
        /// The timer is stopped and disposed first, so no further tick enumerates ports or calls
        /// the manager during teardown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose USB check timer
                if (usbConnectionCheckTimer != null)
                {
                    usbConnectionCheckTimer.Stop();
                    usbConnectionCheckTimer.Dispose();
                    usbConnectionCheckTimer = null!;
                }
                
                if (comPortManager != null)
                {
                    // The handlers update this tab's controls, whose handles Mono has already
                    // destroyed here; Invoke would throw out of Dispose and keep the program
                    // running after its window closed.
                    comPortManager.DataReceived -= ComPortManager_DataReceived;
                    comPortManager.ErrorOccurred -= ComPortManager_ErrorOccurred;
                    comPortManager.ConnectionStatusChanged -= ComPortManager_ConnectionStatusChanged;
                    comPortManager.DataSent -= ComPortManager_DataSent;
                    // Disconnect runs after the handlers are removed, so any status change it
                    // raises no longer reaches this tab.
                    comPortManager.Disconnect();
                    comPortManager.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public void ClearTerminal()
        {
            terminalTextBox.Clear();
        }

        public string GetTerminalContent()
        {
            return terminalTextBox.Text;
        }
        
        // Public methods for MainForm to call
        public bool IsConnected => comPortManager.IsConnected;
        
        /// <summary>
        /// Same steps as Connect_Click for callers outside the tab, returning whether Connect
        /// succeeded; state updates still come through ConnectionStatusChanged.
        /// </summary>
        public bool ConnectToPort()
        {
            if (comPortComboBox.SelectedItem == null)
            {
                AppendToTerminal("Error: Please select a COM port\r\n");
                return false;
            }

            string port = comPortComboBox.SelectedItem?.ToString() ?? "";
            int baudRate = int.Parse(baudRateComboBox.SelectedItem?.ToString() ?? "9600");

            bool connected = comPortManager.Connect(port, baudRate);
            if (!connected)
            {
                AppendToTerminal("Error: Failed to connect to COM port\r\n");
            }
            return connected;
        }

        /// <summary>
        /// Closes the connection at the user's request; auto-reconnect stays off
        /// until the next successful connect.
        /// </summary>
        public void DisconnectFromPort()
        {
            // Explicit user-requested disconnect - do NOT auto-reconnect
            userRequestedDisconnect = true;
            // The flag is set before Disconnect so the status handler leaves the port listed and
            // the tick makes no auto-reconnect; only the next successful connect clears it.
            comPortManager.Disconnect();
        }


        /// <summary>
        /// Toggles DTR, enabling MENU 32 while DTR is on if it was off.
        /// Guarded by connection state.
        /// </summary>
        public async void ToggleDTR()
        {
            // Async void, started by the toggle click. Menu reads and writes run on the thread
            // pool, and when started on the UI thread the awaits resume there, so the terminal and
            // button updates after them run on the UI thread. Switching on: read MENU 32, set it
            // to 1 if it was 0, raise DTR, and put 0 back if raising fails. Switching off: lower
            // DTR, reset MENU 32 to 0 only if it was read as 0, and forget the stored value either
            // way.
            if (!comPortManager.IsConnected)
            {
                AppendToTerminal("DTR control failed: Not connected\r\n");
                return;
            }

            if (!dtrState)
            {
                // Read original value of MENU 32
                originalDtrMenuValue = await Task.Run(() => comPortManager.ReadMenuValue(32));
                
                // If value is 0, change it to 1 and wait for confirmation
                if (originalDtrMenuValue == 0)
                {
                    await Task.Run(() => comPortManager.SetMenuValue(32, 1));
                }

                if (comPortManager.SetDtrEnable(true))
                {
                    dtrState = true;
                    UpdateDtrButtonAppearance();
                    AppendToTerminal("DTR: ON\r\n");
                }
                else
                {
                    AppendToTerminal("DTR signal control failed\r\n");
                    // MENU 32 goes back to the 0 it was read as.
                    if (originalDtrMenuValue == 0)
                        await Task.Run(() => comPortManager.SetMenuValue(32, 0));
                }
            }
            else
            {
                // A failed switch-off leaves dtrState true, so the next click again tries to lower
                // the line.
                if (comPortManager.SetDtrEnable(false))
                {
                    dtrState = false;
                    UpdateDtrButtonAppearance();
                    AppendToTerminal("DTR: OFF\r\n");

                    // Revert MENU 32 to its original value if it was 0
                    if (originalDtrMenuValue == 0)
                    {
                        await Task.Run(() => comPortManager.SetMenuValue(32, 0));
                    }
                }
                else
                {
                    AppendToTerminal("DTR signal control failed\r\n");
                }

                originalDtrMenuValue = null;
            }
        }

        /// <summary>
        /// Toggles RTS, enabling MENU 33 while RTS is on if it was off.
        /// Guarded by connection state.
        /// </summary>
        public async void ToggleRTS()
        {
            // Follows ToggleDTR's order of steps with MENU 33 and the RTS line: read, set to 1 if
            // it was 0, raise; then lower, and set back to 0 if it was read as 0.
            if (!comPortManager.IsConnected)
            {
                AppendToTerminal("RTS control failed: Not connected\r\n");
                return;
            }

            if (!rtsState)
            {
                // Read original value of MENU 33
                originalRtsMenuValue = await Task.Run(() => comPortManager.ReadMenuValue(33));
                
                // If value is 0, change it to 1 and wait for confirmation
                if (originalRtsMenuValue == 0)
                {
                    await Task.Run(() => comPortManager.SetMenuValue(33, 1));
                }

                if (comPortManager.SetRtsEnable(true))
                {
                    rtsState = true;
                    UpdateRtsButtonAppearance();
                    AppendToTerminal("RTS: ON\r\n");
                }
                else
                {
                    AppendToTerminal("RTS signal control failed\r\n");
                }
            }
            else
            {
                if (comPortManager.SetRtsEnable(false))
                {
                    rtsState = false;
                    UpdateRtsButtonAppearance();
                    AppendToTerminal("RTS: OFF\r\n");

                    // Revert MENU 33 to its original value if it was 0
                    if (originalRtsMenuValue == 0)
                    {
                        await Task.Run(() => comPortManager.SetMenuValue(33, 0));
                    }
                }
                else
                {
                    AppendToTerminal("RTS signal control failed\r\n");
                }

                originalRtsMenuValue = null;
            }
        }
        
        /// <summary>
        /// Disable all control buttons (for AutoTune)
        /// </summary>
        public void DisableControlButtons()
        {
            // The click handlers return early while IsRadioConnected is false, so this blocks both
            // toggles until EnableControlButtons or the next connect status update turns them on.
            if (dtrToggleButton != null) dtrToggleButton.IsRadioConnected = false;
            if (rtsToggleButton != null) rtsToggleButton.IsRadioConnected = false;
        }
        
        /// <summary>
        /// Enable control buttons based on connection status (for AutoTune)
        /// </summary>
        public void EnableControlButtons()
        {
            // While disconnected the buttons are left as they are; UpdateDtrButtonAppearance and
            // UpdateRtsButtonAppearance set them again on the next connect.
            if (comPortManager.IsConnected)
            {
                if (dtrToggleButton != null) dtrToggleButton.IsRadioConnected = true;
                if (rtsToggleButton != null) rtsToggleButton.IsRadioConnected = true;
            }
        }
        
        /// <summary>
        /// Get the ComPortManager instance for external access
        /// </summary>
        public ComPortManager ComPortManager => comPortManager;

        /// <summary>
        /// Get the selected COM port name
        /// </summary>
        public string GetSelectedPort()
        {
            return comPortComboBox.SelectedItem?.ToString() ?? "";
        }

        /// <summary>
        /// Get the selected baud rate
        /// </summary>
        public int GetSelectedBaudRate()
        {
            // The combo box is a drop-down list of numeric rates, so the parse succeeds; 9600 is
            // returned when nothing is selected.
            return int.Parse(baudRateComboBox.SelectedItem?.ToString() ?? "9600");
        }

        /// <summary>
        /// Set from outside; when null, RM replies are still logged but not shown on a meter.
        /// </summary>
        public PasscodeGen.Controls.AntennaTuner.SwrMeterControl? SwrMeter { get; set; }

        /// <summary>
        /// Opens the Audio Card Diagnostic. When the radio is connected, its current
        /// settings are read and saved, the test configuration is applied, and the
        /// original settings are restored after the diagnostic window closes.
        /// </summary>
        public async Task StartAudioDiagnosticAsync()
        {
            // The flag drops clicks while a run is in progress; it is reset in finally, so an
            // exception does not lock the diagnostic out. The form's bounds are saved first and
            // put back at the end if they changed during the run.
            if (isDiagnosticRunning) return;   // ignore re-entrant clicks

            var parentForm = this.FindForm();
            if (parentForm != null)
            {
                parentForm.AutoScaleMode = AutoScaleMode.None;
            }

            isDiagnosticRunning = true;

            // Connection state is read once; the whole run follows the branch chosen here even if
            // the link drops midway.
            bool isRadioActuallyConnected = comPortManager.IsConnected;
            System.Drawing.Rectangle savedBounds = System.Drawing.Rectangle.Empty;
            if (this.ParentForm != null)
            {
                savedBounds = this.ParentForm.Bounds;
            }


            try
            {
                // Block input on the parent form & suppress layouts
                if (parentForm != null)
                {
                    parentForm.Enabled = false; // Block all window input (tabs, radios, buttons)
                    parentForm.UseWaitCursor = true;
                }

                this.SuspendLayout();
                this.ParentForm?.SuspendLayout();

                // With a radio: query each setting, change only those that differ from the test
                // values, open the diagnostic window, wait until it closes, then send back what
                // was changed.
                if (isRadioActuallyConnected)
                {
                    AppendToTerminal(">>> Starting Audio Card Diagnostic (Radio Connected) <<<\r\n");
                    AppendToTerminal("[1/3] Reading and saving current radio settings...\r\n");

                    var savedSettings = new Dictionary<string, string>();
                    var changedSettings = new Dictionary<string, string>();

                    var testTargetValues = new Dictionary<string, string>
                    {
                        { "EX0020000;", "EX00200001" },
                        { "EX0100000;", "EX010000008" },
                        { "MD;", "MD2" },
                        { "ML;", "ML010" },
                        { "MG;", "MG010" }
                    };

                    // Short settle delay before querying the radio
                    await Task.Delay(100);

                    // Each query is tried up to three times with 100 ms between attempts. A reply
                    // is trimmed of whitespace and the trailing ';' before comparing, so "MD2;"
                    // matches its target and is left alone, while "MD3;" puts MD; into
                    // changedSettings with target MD2. A query that never answers is treated as
                    // changed too.
                    foreach (var cmd in testTargetValues.Keys)
                    {
                        string resp = null!;
                        int retries = 3;
                        for (int attempt = 0; attempt < retries; attempt++)
                        {
                            resp = await comPortManager.SendCommandWithResponseAsync(cmd, 1000);
                            if (!string.IsNullOrEmpty(resp)) break;
                            await Task.Delay(100);
                        }

                        if (!string.IsNullOrEmpty(resp))
                        {
                            string cleanResp = resp.Trim().TrimEnd(';');
                            savedSettings[cmd] = cleanResp;

                            if (cleanResp != testTargetValues[cmd])
                            {
                                changedSettings[cmd] = testTargetValues[cmd];
                            }
                        }
                        else
                        {
                            changedSettings[cmd] = testTargetValues[cmd];
                        }
                        await Task.Delay(100);
                    }

                    if (changedSettings.Count > 0)
                    {
                        AppendToTerminal("[2/3] Applying test configuration to Radio...\r\n");
                        foreach (var kvp in changedSettings)
                        {
                            // Each target gets its ';' back on sending, 20 ms apart.
                            comPortManager.SendData(kvp.Value + ";");
                            await Task.Delay(20);
                        }
                    }

                    // Open the audio card diagnostic window on 3rd step
                    AppendToTerminal("[3/3] Opening Internal Audio Card Diagnostic...\r\n");
                    var audioForm = new PasscodeGen.Forms.AudioDiagnostic.AudioDiagnosticForm();
                    var tcs = new TaskCompletionSource<bool>();

                    // FormClosed completes the task awaited below and disposes the window;
                    // TrySetResult does not throw if the task is already complete.
                    audioForm.FormClosed += (s, ev) =>
                    {
                        tcs.TrySetResult(true);
                        audioForm.Dispose();
                    };

                    // Show is modeless and returns at once, so the parent is re-enabled and layout
                    // resumed for as long as the window is open; both are blocked again after it
                    // closes, while settings are restored.
                    if (parentForm != null)
                    {
                        parentForm.Enabled = true;
                        parentForm.UseWaitCursor = false;
                    }

                    this.ResumeLayout(true);
                    this.ParentForm?.ResumeLayout(true);

                    audioForm.Show(this.ParentForm);

                    await tcs.Task;

                    if (parentForm != null)
                    {
                        parentForm.Enabled = false;
                        parentForm.UseWaitCursor = true;
                    }

                    this.SuspendLayout();
                    this.ParentForm?.SuspendLayout();

                    AppendToTerminal("Audio diagnostic session completed.\r\n");
                    AppendToTerminal("Automatically restoring radio settings to their original state...\r\n");

                    if (changedSettings.Count > 0)
                    {
                        AppendToTerminal("Restoring original radio settings...\r\n");
                        foreach (var kvp in changedSettings)
                        {
                            string originalVal = null!;
                            // The value read before the test is restored when there was one. For a
                            // query that never answered, three keys have a fixed fallback and the
                            // other two are not sent, because originalVal stays null.
                            if (savedSettings.ContainsKey(kvp.Key))
                            {
                                originalVal = savedSettings[kvp.Key];
                            }
                            else
                            {
                                if (kvp.Key == "EX0020000;") originalVal = "EX00200000";
                                else if (kvp.Key == "EX0100000;") originalVal = "EX010000000";
                                else if (kvp.Key == "MD;") originalVal = "MD3";
                            }

                            if (originalVal != null)
                            {
                                comPortManager.SendData(originalVal + ";");
                                await Task.Delay(20);
                            }
                        }
                    }

                    if (parentForm != null)
                    {
                        parentForm.Enabled = true;
                        parentForm.UseWaitCursor = false;
                    }

                    this.ResumeLayout(true);
                    this.ParentForm?.ResumeLayout(true);

                    // The message box appears after the restore commands are sent; it is modal,
                    // and the finally block runs only after it is dismissed.
                    System.Windows.Forms.MessageBox.Show(
                        "Radio settings have been successfully restored.",
                        "Settings Restored",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);

                    AppendToTerminal(">>> Diagnostic Complete & Settings Restored <<<\r\n");
                }
                else
                {
                    AppendToTerminal(">>> Audio Card Test (Radio Disconnected) <<<\r\n");
                    AppendToTerminal("Opening Audio Card Diagnostic...\r\n");

                    // Without a radio only the window is shown and awaited; no settings are read
                    // or sent.
                    var audioForm = new PasscodeGen.Forms.AudioDiagnostic.AudioDiagnosticForm();
                    var tcs = new TaskCompletionSource<bool>();

                    audioForm.FormClosed += (s, ev) =>
                    {
                        tcs.TrySetResult(true);
                        audioForm.Dispose();
                    };

                    if (parentForm != null)
                    {
                        parentForm.Enabled = true;
                        parentForm.UseWaitCursor = false;
                    }

                    this.ResumeLayout(true);
                    this.ParentForm?.ResumeLayout(true);

                    audioForm.Show(this.ParentForm);

                    await tcs.Task;
                }
            }
            catch (Exception ex)
            {
                // Errors end up in the terminal; the finally block still re-enables the form and
                // clears the running flag.
                AppendToTerminal("!!! Error: " + ex.Message + "\r\n");
            }
            finally
            {
                // Ensure proper UI restoration
                if (parentForm != null)
                {
                    parentForm.Enabled = true;
                    parentForm.UseWaitCursor = false;
                }

                this.ResumeLayout(false);
                this.ParentForm?.ResumeLayout(false);
                
                // Bounds are put back only when they were captured, meaning a parent form existed,
                // and now differ.
                if (this.ParentForm != null && !savedBounds.IsEmpty && this.ParentForm.Bounds != savedBounds)
                {
                    this.ParentForm.Bounds = savedBounds;
                }

                isDiagnosticRunning = false;
            }
        }

        /// <summary>
        /// Updates the Serial Number and Firmware Version text boxes with parsed or restored values.
        /// </summary>
        public void UpdateDeviceInfoFields(string? serialNumber, string? firmwareVersion)
        {
            // Callable from any thread: off the UI thread the call is queued with BeginInvoke and
            // returns without waiting. Null arguments become empty strings. Setting Text raises
            // TextChanged, which while disconnected stores the trimmed text, but the cache is then
            // overwritten with the argument as given.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateDeviceInfoFields(serialNumber, firmwareVersion)));
                return;
            }

            if (serialNumberTextBox != null && !serialNumberTextBox.IsDisposed)
            {
                serialNumberTextBox.Text = serialNumber ?? "";
                cachedSerialNumber = serialNumber ?? "";
            }
            if (versionTextBox != null && !versionTextBox.IsDisposed)
            {
                versionTextBox.Text = firmwareVersion ?? "";
                cachedVersion = firmwareVersion ?? "";
            }
        }

        /// <summary>
        /// Corner radius 8, so each arc spans a 16 px square at one corner of rect; the same brush
        /// and pen are shared by all four boxes.
        /// </summary>
        private void DrawGlassBox(Graphics g, Rectangle rect, Brush fillBrush, Pen borderPen)
        {
            int radius = 8;
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
                path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
                path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();
                g.FillPath(fillBrush, path);
                g.DrawPath(borderPen, path);
            }
        }

        /// <summary>
        /// Fills the control with baseColor, then tiles the texture from the top-left corner in
        /// steps of its own size, scaling its alpha by textureOpacity through a color matrix; tiles
        /// at the edges extend past the control and are clipped. With no texture it draws nothing,
        /// base fill included.
        /// </summary>
        private void ApplyTextureOverlay(System.Windows.Forms.Control control, PaintEventArgs e, Color baseColor)
        {
            if (textureImage == null) return;
            using (SolidBrush baseBrush = new SolidBrush(baseColor))
            {
                e.Graphics.FillRectangle(baseBrush, control.ClientRectangle);
            }
            using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes())
            {
                System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
                cm.Matrix33 = textureOpacity;
                ia.SetColorMatrix(cm);
                for (int x = 0; x < control.Width; x += textureImage.Width)
                {
                    for (int y = 0; y < control.Height; y += textureImage.Height)
                    {
                        Rectangle destRect = new Rectangle(x, y, textureImage.Width, textureImage.Height);
                        e.Graphics.DrawImage(textureImage, destRect, 0, 0, textureImage.Width, textureImage.Height, GraphicsUnit.Pixel, ia);
                    }
                }
            }
        }

        /// <summary>
        /// These four subscriptions match the four removed in Dispose.
        /// </summary>
        private void SetupEventHandlers()
        {
            comPortManager.DataReceived += ComPortManager_DataReceived;
            comPortManager.ErrorOccurred += ComPortManager_ErrorOccurred;
            comPortManager.ConnectionStatusChanged += ComPortManager_ConnectionStatusChanged;
            comPortManager.DataSent += ComPortManager_DataSent;
        }

        // Remember the last successful port + baud rate so auto-reconnect can
        // reuse them when the COM port re-enumerates after a USB cable plug/unplug.
        private string lastConnectedPort = "";
        /// <summary>
        /// autoReconnectPort and autoReconnectBaudRate are what the tick reopens; they stay set
        /// after a disconnect, so a replugged cable reopens the same port at the same speed.
        /// </summary>
        private string autoReconnectPort = "";
        private int autoReconnectBaudRate = 9600;
        /// <summary>
        /// MinValue lets the first attempt run at once; later attempts wait at least a second after
        /// the previous one.
        /// </summary>
        private DateTime lastAutoReconnectAttempt = DateTime.MinValue;
        /// <summary>
        /// Port hidden from the list after an unexpected drop; empty when nothing is hidden.
        /// </summary>
        private string staleDisconnectedPort = "";

        /// <summary>
        /// Per tick: clear the stale guard, detect a vanished connected port, refresh the list if
        /// the set of ports changed, then maybe auto-reconnect. If the COM5 cable is pulled, this
        /// tick sees COM5 missing and disconnects. The next tick clears the guard, marks COM5
        /// absent and zeroes the failures. When COM5 returns, Connect is tried at most once a
        /// second until it succeeds or five tries fail. Exceptions are swallowed so the timer keeps
        /// running.
        /// </summary>
        private void UsbConnectionCheckTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Skip work when the control is gone or hidden - the timer keeps firing
                // across tabs, otherwise re-enumerating COM ports for nothing.
                if (this.IsDisposed || !this.Visible) return;

                string[] currentPorts = ComPortManager.GetAvailablePorts();

                // Clear the "recently pulled" guard as soon as Windows has removed
                // the port from its enumeration.
                if (!string.IsNullOrEmpty(staleDisconnectedPort)
                    && !currentPorts.Contains(staleDisconnectedPort))
                {
                    staleDisconnectedPort = "";
                }

                // Hide the just-unplugged port from the list.
                string[] comItems = currentPorts
                    .Where(p => p != staleDisconnectedPort)
                    .ToArray();

                // Detect USB cable unplugged: mark disconnected when the connected
                // port disappears from enumeration or the adapter is removed.
                if (disconnectButton.Enabled)
                {
                    // disconnectButton is enabled only while the status handler shows a
                    // connection, so this check runs only then.
                    string connectedPortName = comPortManager.PortName;

                    // Fall back to the status-label text if the property is
                    // momentarily empty (race between open/close).
                    if (string.IsNullOrEmpty(connectedPortName)
                        && connectionStatusLabel.Text.StartsWith("Connected to "))
                    {
                        connectedPortName = connectionStatusLabel.Text.Substring("Connected to ".Length);
                    }

                    bool portStillExists = false;
                    if (!string.IsNullOrEmpty(connectedPortName))
                    {
                        foreach (string port in currentPorts)
                        {
                            if (port == connectedPortName)
                            {
                                portStillExists = true;
                                break;
                            }
                        }
                    }

                    // Any of: the specific port is gone, the adapter is gone entirely,
                    // or the port's SerialPort object thinks itself closed - treat each
                    // as an unplug.
                    if (!portStillExists
                        || currentPorts.Length == 0
                        || !comPortManager.IsConnected)
                    {
                        // The label is set here directly as well, without waiting on the manager's
                        // status event.
                        comPortManager.Disconnect();

                        connectionStatusLabel.Text = "Disconnected";
                        connectionStatusLabel.ForeColor = Color.Red;
                    }
                }

                // Only repopulate when the set of ports actually changed, otherwise the user
                // can't open the drop-down without it closing on the next tick.
                bool portsListChanged = comItems.Length != comPortComboBox.Items.Count;
                if (!portsListChanged)
                {
                    foreach (var item in comItems)
                    {
                        if (!comPortComboBox.Items.Contains(item))
                        {
                            portsListChanged = true;
                            break;
                        }
                    }
                    // Also check if an item was removed by looking at all current items
                    if (!portsListChanged)
                    {
                        foreach (object? item in comPortComboBox.Items)
                        {
                            if (!comItems.Contains(item?.ToString() ?? string.Empty))
                            {
                                portsListChanged = true;
                                break;
                            }
                        }
                    }
                }

                if (portsListChanged)
                {
                    RefreshComPorts();
                }

                // Auto-reconnect: requires the port to have been seen absent at least
                // once, so app startup or a stale restored port never triggers it.
                if (!comPortManager.IsConnected
                    && !userRequestedDisconnect
                    && !string.IsNullOrEmpty(autoReconnectPort))
                {
                    // A missing target port arms the reconnect: it marks the port absent and
                    // resets the failure count and the announcement, so only a port that went away
                    // and came back is reopened.
                    if (!currentPorts.Contains(autoReconnectPort))
                    {
                        autoReconnectPortWasAbsent = true;
                        autoReconnectFailures = 0;
                        autoReconnectAnnounced = false;
                    }
                    else if (autoReconnectPortWasAbsent && autoReconnectFailures < MaxAutoReconnectFailures)
                    {
                        // Throttles attempts to one per second even though the tick runs every 150
                        // ms.
                        if ((DateTime.Now - lastAutoReconnectAttempt).TotalSeconds >= 1)
                        {
                            lastAutoReconnectAttempt = DateTime.Now;
                            if (!autoReconnectAnnounced)
                            {
                                AppendToTerminal("Port " + autoReconnectPort + " detected - reconnecting automatically...\r\n");
                                autoReconnectAnnounced = true;
                            }

                            // try/finally resets the flag even if Connect throws; the outer catch
                            // then swallows the exception, which counts as neither a success nor a
                            // failure.
                            isAutoReconnectAttempt = true;
                            bool reconnected;
                            try
                            {
                                reconnected = comPortManager.Connect(autoReconnectPort, autoReconnectBaudRate);
                            }
                            finally
                            {
                                isAutoReconnectAttempt = false;
                            }

                            // Success needs no handling here: the status handler resets the
                            // counters and records the target.
                            if (!reconnected)
                            {
                                autoReconnectFailures++;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silent catch for USB monitoring
            }
        }

        // Reveal newly plugged or unplugged COM ports without restarting the app.
        private void ComPortComboBox_DropDown(object? sender, EventArgs e)
        {
            // Disconnect if the connected port has vanished.
            if (comPortManager.IsConnected)
            {
                // Opening the drop-down re-checks that the connected port still exists and
                // disconnects if it is gone, then refreshes the list so the user sees the current
                // ports.
                string connectedPort = comPortManager.PortName;

                var ports = ComPortManager.GetAvailablePorts();
                bool portExists = false;
                foreach (string port in ports)
                {
                    if (port == connectedPort)
                    {
                        portExists = true;
                        break;
                    }
                }

                if (!portExists)
                {
                    comPortManager.Disconnect();
                }
            }

            // Repopulate the list.
            RefreshComPorts();
        }

        private void ComPortComboBox_SelectedIndexChanged(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Ignored while the toggle is disabled by connection state or by DisableControlButtons;
        /// ToggleDTR is async void and is not awaited.
        /// </summary>
        private void DtrToggle_Click(object? sender, EventArgs e)
        {
            if (dtrToggleButton == null || !dtrToggleButton.IsRadioConnected)
                return;

            ToggleDTR();
        }

        private void RtsToggle_Click(object? sender, EventArgs e)
        {
            if (rtsToggleButton == null || !rtsToggleButton.IsRadioConnected)
                return;

            ToggleRTS();
        }

        /// <summary>
        /// Re-lays every control in the panel. Called whenever the control's
        /// width or height changes.
        /// </summary>
        private void RecalculateLayout()
        {
            // Returns early on a zero size, a disposed control or no handle. At 800×600 with no
            // scroll bar: boxW 700, gx 50; connection box at Y 10, control box at 100, terminal at
            // 188 with termH = max(120, 600 - 418 + 105) = 287, black well 670×217 at (65, 248),
            // device box 400 wide at (200, 485). gy ends at 590, so contentH is 600 and no
            // scrolling is needed.
            if (this.ClientSize.Width <= 0 || this.ClientSize.Height <= 0) return;
            if (this.IsDisposed || !this.IsHandleCreated) return;

            const int LogicalW = 700;       // glass-box target width
            const int Spacing = 10;
            const int ScrollTrackSize = 16;

            int w = this.ClientSize.Width;
            int h = this.ClientSize.Height;

            // Preserve the last good value so the small ClientSize read while the window is
            // minimized can't shrink scrollablePanel.
            if (FindForm()?.WindowState != FormWindowState.Minimized) _lastGoodClientH = h;
            else if (_lastGoodClientH > 0 && h < _lastGoodClientH - 50) h = _lastGoodClientH;

            // First guess at scroll-bar visibility from the 420 px threshold, used only to narrow
            // the width; visibility is set again from the real content height below.
            if (vScrollBar != null)
                vScrollBar.Visible = (420 > h);

            if (vScrollBar != null && vScrollBar.Visible)
            {
                w -= vScrollBar.Width;
            }

            // Boxes are at most 700 wide with at least a 20 px margin; for w 500, boxW is 460 and
            // gx is 20.
            int boxW = Math.Min(LogicalW, w - 40);
            int gx = Math.Max(20, (w - boxW) / 2);   // horizontal glass-box origin
            int gy = 10;                             // vertical glass-box cursor

            // Always use the wider connection box dimensions
            rectConnection = new Rectangle(gx, gy, boxW, 80);
            gy += 80 + Spacing;
            rectControl = new Rectangle(gx, gy, boxW, 78);
            gy += 78 + Spacing;

            // Only the terminal box grows with the height, and it never drops below 120 px.
            int termH = Math.Max(120, h - 418 + 105);
            rectTerminal = new Rectangle(gx, gy, boxW, termH);
            int tbW = Math.Max(100, boxW - 30);
            int tbH = Math.Max(50, termH - 70);
            rectTerminalBlackBackground = new Rectangle(gx + 15, gy + 60, tbW, tbH);

            gy += termH + Spacing;
            // The device box is 70% of boxW, capped at 400, and centred in the column: boxW 460
            // gives 322 wide at gx + 69.
            int devBoxW = Math.Min(400, boxW * 7 / 10);
            int devGx = gx + (boxW - devBoxW) / 2;
            
            rectDevice = new Rectangle(devGx, gy, devBoxW, 95);
            gy += 95 + Spacing;

            // Inner controls: widen the Communication Terminal elements too.
            if (sendTextBox != null)
            {
                sendTextBox.Width = tbW;
            }
            if (terminalTextBox != null)
            {
                // Coordinates are inside communicationGroup, whose origin is the terminal rect;
                // the black well is at (15, 60) there, so the text box sits 2 px inside it on each
                // side.
                terminalTextBox.Location = new Point(17, 62);
                terminalTextBox.Width = tbW - 4;
                terminalTextBox.Height = tbH - 4;
            }

            // Sync group bounds - pin DTR/RTS to the right of the connection badge so
            // the badge can grow without overlapping the toggles.
            if (connectionGroup != null) connectionGroup.Bounds = rectConnection;
            if (controlGroup != null)
            {
                controlGroup.Bounds = rectControl;
                if (dtrToggleButton != null && rtsToggleButton != null)
                {
                    // Fixed positions inside controlGroup, whatever the box width.
                    dtrToggleButton.Left = 400;
                    rtsToggleButton.Left = 505;
                }
            }
            if (communicationGroup != null) communicationGroup.Bounds = rectTerminal;
            if (deviceGroup != null) deviceGroup.Bounds = rectDevice;
            
            if (deviceGroup != null && serialNumberTextBox != null)
            {
                int snWidth = deviceGroup.ClientSize.Width - 150 - 15; // (left x of textbox) - (right padding)
                if (snWidth < 50) snWidth = 50;
                serialNumberTextBox.Width = snWidth;
            }

            if (scrollablePanel != null)
            {
                scrollablePanel.SuspendLayout();
                // contentH is the bottom of the last box plus 10, raised to at least the client
                // height and 420. At 800×380 the bar is shown and w loses 16; gy ends at 423 and
                // contentH is 433 > 380, so the bar scrolls with Maximum 433 and LargeChange 380.
                int contentH = gy + 10;
                if (contentH < h) contentH = h;
                if (contentH < 420) contentH = 420;

                scrollablePanel.Size = new Size(w, contentH);
                scrollablePanel.ResumeLayout(false);

                if (vScrollBar != null)
                {
                    bool needsScroll = contentH > h;
                    vScrollBar.Visible = needsScroll;
                    vScrollBar.Dock = DockStyle.None;
                    // Placed against the full client width, in the 16 px strip that was taken off
                    // w above.
                    vScrollBar.Bounds = new Rectangle(this.ClientSize.Width - ScrollTrackSize, 0, ScrollTrackSize, h);

                    if (needsScroll)
                    {
                        vScrollBar.Maximum = contentH;
                        vScrollBar.LargeChange = h;
                        vScrollBar.SmallChange = 45;
                        // The highest reachable value is Maximum - LargeChange + 1; with 433 and
                        // 380 that is 54, and a value left from a taller layout is clamped to it.
                        int maxVal = vScrollBar.Maximum - vScrollBar.LargeChange + 1;
                        if (vScrollBar.Value > maxVal) vScrollBar.Value = maxVal;
                    }
                    else
                    {
                        vScrollBar.Value = 0;
                    }

                    // Moving the panel scrolls every child at once, and OnPaint reads the same Top
                    // for the glass boxes.
                    scrollablePanel.Top = -vScrollBar.Value;
                }
            }

            // Single deferred invalidate; the next WM_PAINT repaints.
            if (this.Created) this.Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // connectionGroup is null until InitializeComponent has built the controls, so earlier
            // resizes are ignored.
            if (this.Created && connectionGroup != null)
            {
                RecalculateLayout();
            }
        }

        /// <summary>
        /// The handle exists by now, so this pass computes the real rects.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RecalculateLayout();
        }

        /// <summary>
        /// Builds the tree: vScrollBar and scrollablePanel on the control, four group boxes in the
        /// panel, inputs in the groups. RecalculateLayout returns early while no handle exists, so
        /// the rects stay empty until OnLoad or a resize. ValueChanged moves the panel and
        /// invalidates this control, which paints the glass boxes; wheel events from control and
        /// panel go to ComPortTab_MouseWheel. Device box TextChanged handlers copy typed text into
        /// the caches only while disconnected; baud rate starts at 9600.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.MinimumSize = new Size(680, 400);

            // Initial rectangle placeholders
            RecalculateLayout();

            // Manual ModernVScrollBar
            vScrollBar = new PasscodeGen.Controls.CustomControls.ModernVScrollBar
            {
                Dock = DockStyle.None,
                Width = 16,
                Visible = false
            };
            vScrollBar.ValueChanged += (s, e) =>
            {
                if (scrollablePanel != null)
                {
                    scrollablePanel.Top = -vScrollBar.Value;
                    this.Invalidate();
                }
            };

            // Ensure mouse wheel directs correctly
            this.MouseWheel += ComPortTab_MouseWheel;
            this.Controls.Add(vScrollBar);

            scrollablePanel = new Panel
            {
                BackColor = Color.Transparent
            };
            scrollablePanel.MouseWheel += ComPortTab_MouseWheel;
            this.Controls.Add(scrollablePanel);

            // Glass-box Panels overlaying GroupBoxes
            connectionGroup = new GroupBox
            {
                Text = "Connection Settings",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Bounds = rectConnection,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(80, 60, 40)
            };
            scrollablePanel.Controls.Add(connectionGroup);

            comPortLabel = new Label
            {
                Text = "COM Port:",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Size = new Size(100, 30),
                Location = new Point(50, 30),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(80, 60, 40)
            };
            connectionGroup.Controls.Add(comPortLabel);

            comPortComboBox = new ComboBox
            {
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                Size = new Size(160, 35),
                Location = new Point(155, 27),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = SystemColors.Window
            };
            comPortComboBox.DropDown += ComPortComboBox_DropDown;
            connectionGroup.Controls.Add(comPortComboBox);

            baudRateLabel = new Label
            {
                Text = "Baud Rate:",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Size = new Size(100, 30),
                Location = new Point(340, 30),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(80, 60, 40)
            };
            connectionGroup.Controls.Add(baudRateLabel);

            baudRateComboBox = new ComboBox
            {
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                Size = new Size(140, 35),
                Location = new Point(445, 27),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = SystemColors.Window
            };
            baudRateComboBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            baudRateComboBox.SelectedIndex = 0;
            connectionGroup.Controls.Add(baudRateComboBox);

            // Row 2: Control Group
            controlGroup = new GroupBox
            {
                Text = "Connection Control",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Bounds = rectControl,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(80, 60, 40)
            };
            scrollablePanel.Controls.Add(controlGroup);

            connectButton = new Button
            {
                Text = "Connect",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Size = new Size(100, 36),
                Location = new Point(15, 30),
                BackColor = Color.FromArgb(15, 190, 124),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            connectButton.FlatAppearance.BorderSize = 0;
            connectButton.Click += Connect_Click;
            controlGroup.Controls.Add(connectButton);

            disconnectButton = new Button
            {
                Text = "Disconnect",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Size = new Size(105, 36),
                Location = new Point(125, 30),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            disconnectButton.FlatAppearance.BorderSize = 0;
            disconnectButton.Click += Disconnect_Click;
            controlGroup.Controls.Add(disconnectButton);

            connectionStatusLabel = new Label
            {
                Text = "Disconnected",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Size = new Size(110, 22),
                Location = new Point(245, 37),
                ForeColor = Color.Red
            };
            controlGroup.Controls.Add(connectionStatusLabel);

            // DTR and RTS Pill Toggle Buttons
            dtrToggleButton = new ToggleSwitchButton
            {
                LabelText = "DTR",
                Size = new Size(90, 30),
                Location = new Point(400, 33),
                IsRadioConnected = false,
                IsOn = false
            };
            dtrToggleButton.Click += DtrToggle_Click;
            controlGroup.Controls.Add(dtrToggleButton);

            rtsToggleButton = new ToggleSwitchButton
            {
                LabelText = "RTS",
                Size = new Size(90, 30),
                Location = new Point(505, 33),
                IsRadioConnected = false,
                IsOn = false
            };
            rtsToggleButton.Click += RtsToggle_Click;
            controlGroup.Controls.Add(rtsToggleButton);

            // Row 3: Terminal Group
            communicationGroup = new GroupBox
            {
                Text = "Communication Terminal",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Bounds = rectTerminal,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(80, 60, 40)
            };
            scrollablePanel.Controls.Add(communicationGroup);

            sendTextBox = new TextBox
            {
                Font = new Font("Consolas", 12F, FontStyle.Regular),
                Size = new Size(570, 28),
                Location = new Point(15, 25),
                Text = " Please input a CAT command and press \"Enter\". ",
                ForeColor = Color.Gray,
                BackColor = Color.Black,
                Enabled = true,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.IBeam
            };
            sendTextBox.Enter += SendTextBox_Enter;
            sendTextBox.Leave += SendTextBox_Leave;
            sendTextBox.KeyPress += SendTextBox_KeyPress;
            sendTextBox.KeyDown += SendTextBox_KeyDown;
            communicationGroup.Controls.Add(sendTextBox);

            terminalTextBox = new RichTextBox
            {
                Font = new Font("Consolas", 12F, FontStyle.Bold),
                Size = new Size(566, 326),
                Location = new Point(17, 62),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                ReadOnly = true,
                BackColor = Color.Black,
                ForeColor = Color.Lime,
                BorderStyle = BorderStyle.None,
                HideSelection = false
            };
            communicationGroup.Controls.Add(terminalTextBox);

            // Row 4: Device Info Group
            deviceGroup = new GroupBox
            {
                Text = "Device Information",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Bounds = rectDevice,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(80, 60, 40)
            };
            scrollablePanel.Controls.Add(deviceGroup);

            versionLabel = new Label
            {
                Text = "BRIMEVIA ONE Version:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Size = new Size(130, 25),
                Location = new Point(15, 20),
                TextAlign = ContentAlignment.MiddleLeft
            };
            deviceGroup.Controls.Add(versionLabel);

            versionTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Size = new Size(120, 30),
                Location = new Point(150, 17),
                ReadOnly = false,
                BackColor = Color.White
            };
            deviceGroup.Controls.Add(versionTextBox);
            versionTextBox.TextChanged += (s, ev) =>
            {
                if (comPortManager == null || !comPortManager.IsConnected)
                {
                    cachedVersion = versionTextBox.Text.Trim();
                }
            };

            serialNumberLabel = new Label
            {
                Text = "Serial Number:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Size = new Size(130, 25),
                Location = new Point(15, 55),
                TextAlign = ContentAlignment.MiddleLeft
            };
            deviceGroup.Controls.Add(serialNumberLabel);

            serialNumberTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Size = new Size(250, 30),
                Location = new Point(150, 52),
                ReadOnly = false,
                BackColor = Color.White
            };
            deviceGroup.Controls.Add(serialNumberTextBox);
            serialNumberTextBox.TextChanged += (s, ev) =>
            {
                if (comPortManager == null || !comPortManager.IsConnected)
                {
                    cachedSerialNumber = serialNumberTextBox.Text.Trim();
                }
            };

            // Tooltips
            var tt = new ToolTip
            {
                AutoPopDelay = 15000,
                InitialDelay = 400,
                ReshowDelay = 200,
            };
            tt.SetToolTip(comPortComboBox, "Choose the COM port your radio is plugged into. Refreshes automatically when you plug in the USB cable.");
            tt.SetToolTip(baudRateComboBox, "Communication speed. The BRIMEVIA ONE factory default is 9600.");
            tt.SetToolTip(connectButton, "Open the connection to the radio.");
            tt.SetToolTip(disconnectButton, "Close the connection to the radio.");
            tt.SetToolTip(dtrToggleButton, "DTR line on the serial port. Leave OFF unless your setup needs it.");
            tt.SetToolTip(rtsToggleButton, "RTS line on the serial port. Leave OFF unless your setup needs it.");

            RefreshComPorts();
            this.ResumeLayout(false);
            RecalculateLayout();
        }

        /// <summary>
        /// Focus removes the grey placeholder only when both its text and colour show;
        /// SendTextBox_Leave puts it back when the box is left blank or whitespace.
        /// </summary>
        private void SendTextBox_Enter(object? sender, EventArgs e)
        {
            if (sendTextBox.Text == " Please input a CAT command and press \"Enter\". " && sendTextBox.ForeColor == Color.Gray)
            {
                sendTextBox.Text = "";
                sendTextBox.ForeColor = Color.White;
            }
        }

        private void SendTextBox_Leave(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(sendTextBox.Text))
            {
                sendTextBox.Text = " Please input a CAT command and press \"Enter\". ";
                sendTextBox.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Each button takes its enabled look from the live connection state and its on/off look
        /// from the stored line state.
        /// </summary>
        private void UpdateDtrButtonAppearance()
        {
            if (dtrToggleButton != null)
            {
                dtrToggleButton.IsRadioConnected = comPortManager.IsConnected;
                dtrToggleButton.IsOn = dtrState;
            }
        }

        private void UpdateRtsButtonAppearance()
        {
            if (rtsToggleButton != null)
            {
                rtsToggleButton.IsRadioConnected = comPortManager.IsConnected;
                rtsToggleButton.IsOn = rtsState;
            }
        }

        /// <summary>
        /// Each wheel event moves one SmallChange (45 px) whatever the delta size, up for a
        /// positive delta, clamped between Minimum and Maximum - LargeChange + 1; the ValueChanged
        /// handler then moves the panel. With Maximum 433 and LargeChange 380, two notches down go
        /// to 45 and then 54.
        /// </summary>
        private void ComPortTab_MouseWheel(object? sender, MouseEventArgs e)
        {
            if (vScrollBar != null && vScrollBar.Visible)
            {
                int delta = e.Delta > 0 ? -1 : 1;
                int nextVal = vScrollBar.Value + (delta * vScrollBar.SmallChange);
                int maxVal = vScrollBar.Maximum - vScrollBar.LargeChange + 1;
                if (maxVal < 0) maxVal = 0;

                if (nextVal < vScrollBar.Minimum) nextVal = vScrollBar.Minimum;
                if (nextVal > maxVal) nextVal = maxVal;

                vScrollBar.Value = nextVal;
            }
        }
    }
}
