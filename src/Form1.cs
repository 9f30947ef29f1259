using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using PasscodeGen.Forms;
using PasscodeGen.Forms.BandSettings;
using PasscodeGen.Forms.MemoryCells;
using PasscodeGen.Forms.CWMemory;

using PasscodeGen.Models;
using PasscodeGen.Services;

namespace PasscodeGen
{
    /// <summary>
    /// The main window. It holds the workspace being edited and decides whether that workspace
    /// comes from the database record of the connected radio or from an opened file.
    /// </summary>
    public class Form1 : Form
    {
        // Track current transceiver's USB Serial Number (Primary Key)
        private string? currentUpSerialNumber = null;
        // Set by FileOpen_Click: when true the open transceiver is NOT the one
        // currently connected, so it must not be persisted to the database.
        private bool isFileViewMode = false;

        // Tracks whether the workspace has settings that differ from what's saved on disk.
        // Set by child forms (via SettingsChanged); cleared on save/load.
        private bool workspaceDirty;
        // Guard so the closing dialog doesn't re-trigger after the user already chose Save/Close.
        private bool isClosingConfirmed;


        public ComPortTab comPortTab;
        private Panel comPortPanel;
        private Panel headerPanel;
        private Image? headerImage = null;

        private void EnforceSize()
        {
            AutoSize = false;
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
        }

        private readonly WorkspaceFileManager fileManager = new WorkspaceFileManager();
        private readonly WorkspaceDatabaseManager dbManager = new WorkspaceDatabaseManager();
        public WorkspaceDataModel currentWorkspaceData = new WorkspaceDataModel();

        public Form1()
        {
            InitializeComponent();
            EnforceSize();
            LoadHeaderImageAsync();
            FormClosing += Form1_FormClosing;

            // Subscribe to transceiver identification
            comPortTab.TransceiverIdentified += OnTransceiverIdentified;
            
            // Subscribe to connection events
            if (comPortTab is not null && comPortTab.ComPortManager is not null)
            {
                comPortTab.ComPortManager.ConnectionStatusChanged += OnConnectionStatusChanged;
            }
        }

        /// <summary>
        /// This runs after InitializeComponent, so the panel exists by the time the await resumes.
        /// The await returns to the UI thread, which makes it legal to touch the panel here.
        /// </summary>
        private async void LoadHeaderImageAsync()
        {
            try
            {
                string headerPath = Path.Combine(Application.StartupPath, "images", "header.jpg");
                if (File.Exists(headerPath))
                {
                    // Image.FromFile keeps the file locked while the image is alive. The image is
                    // kept until Dispose.
                    headerImage = await Task.Run(() => Image.FromFile(headerPath));
                    
                    if (headerPanel is not null && headerImage is not null)
                    {
                        headerPanel.BackgroundImage = headerImage;
                        headerPanel.BackgroundImageLayout = ImageLayout.Stretch;
                        headerPanel.Invalidate();
                    }
                }
            }
            catch
            {
                // Silently fail
                headerImage = null;
            }
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            this.Text = "BRIMEVIA ONE Studio V1.0.1";
            this.Size = new Size(700, 800);
            this.MinimumSize = new Size(700, 650);
            this.AutoSize = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MinimizeBox = true;
            this.MaximizeBox = false;
            this.BackColor = SystemColors.Control;
            this.TopMost = false;
            // App icon: try several locations so it works from exe and from source runs
            try
            {
                string[] iconSearch = new[]
                {
                    Path.Combine(Application.StartupPath, "radio.ico"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "radio.ico"),
                    Path.Combine(Directory.GetCurrentDirectory(), "radio.ico")
                };
                foreach (string p in iconSearch)
                {
                    string full = Path.GetFullPath(p);
                    if (File.Exists(full))
                    {
                        this.Icon = new System.Drawing.Icon(full);
                        break;
                    }
                }
            }
            catch { }

            // Create menu strip
            MenuStrip menuStrip = new MenuStrip();
            MainMenuStrip = menuStrip;
            menuStrip.BackColor = Color.FromArgb(139, 115, 85);
            menuStrip.ForeColor = Color.White;
            menuStrip.Font = new Font("Segoe UI", 11F);
            menuStrip.AutoSize = false;
            menuStrip.Height = 32;
            menuStrip.Size = new Size(ClientSize.Width, 32);
            menuStrip.Location = new Point(0, 0);
            menuStrip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Menu bar brush highlight
            menuStrip.Renderer = new CustomMenuRenderer();
            this.Controls.Add(menuStrip);

            // File menu
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
            ToolStripMenuItem openMenuItem = new ToolStripMenuItem("Open");
            openMenuItem.ShortcutKeys = Keys.Control | Keys.O;
            openMenuItem.Click += FileOpen_Click;
            ToolStripMenuItem saveMenuItem = new ToolStripMenuItem("Save");
            saveMenuItem.ShortcutKeys = Keys.Control | Keys.S;
            saveMenuItem.Click += FileSave_Click;
            ToolStripMenuItem saveAsMenuItem = new ToolStripMenuItem("Save As");
            saveAsMenuItem.Click += FileSaveAs_Click;
            ToolStripMenuItem exitMenuItem = new ToolStripMenuItem("Exit");
            exitMenuItem.Click += (s, e) => Close();

            fileMenu.DropDownItems.Add(openMenuItem);
            fileMenu.DropDownItems.Add(saveMenuItem);
            fileMenu.DropDownItems.Add(saveAsMenuItem);
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(exitMenuItem);

            menuStrip.Items.Add(fileMenu);

            // Tools menu
            ToolStripMenuItem toolsMenu = new ToolStripMenuItem("Tools");
            ToolStripMenuItem serviceSettingsMenuItem = new ToolStripMenuItem("Service settings");
            serviceSettingsMenuItem.Click += ServiceSettingsMenuItem_Click;
            toolsMenu.DropDownItems.Add(serviceSettingsMenuItem);
            
            ToolStripMenuItem bandsMenuItem = new ToolStripMenuItem("Bands");
            bandsMenuItem.Click += Bands_Click;
            toolsMenu.DropDownItems.Add(bandsMenuItem);

            ToolStripMenuItem memoryCellsMenuItem = new ToolStripMenuItem("Memory Channels");
            memoryCellsMenuItem.Click += MemoryCells_Click;
            toolsMenu.DropDownItems.Add(memoryCellsMenuItem);

            ToolStripMenuItem antennaTunerMenuItem = new ToolStripMenuItem("Antenna tuner");
            antennaTunerMenuItem.Click += AntennaTuner_Click;
            toolsMenu.DropDownItems.Add(antennaTunerMenuItem);

            ToolStripMenuItem usbAudioTestMenuItem = new ToolStripMenuItem("USB audio test");
            usbAudioTestMenuItem.Click += UsbAudioTest_Click;
            toolsMenu.DropDownItems.Add(usbAudioTestMenuItem);

            menuStrip.Items.Add(toolsMenu);

            // Hide the image margin in the dropdowns
            if (fileMenu.DropDown is ToolStripDropDownMenu fileDropDown)
            {
                fileDropDown.ShowImageMargin = false;
            }
            if (toolsMenu.DropDown is ToolStripDropDownMenu toolsDropDown)
            {
                toolsDropDown.ShowImageMargin = false;
            }

            // About menu
            ToolStripMenuItem aboutMenu = new ToolStripMenuItem("About");
            aboutMenu.Click += AboutMenu_Click;
            menuStrip.Items.Add(aboutMenu);

            // ==== Header Image ====
            headerPanel = new Panel();
            headerPanel.BackColor = Color.FromArgb(139, 115, 85);  // Match menu strip color
            headerPanel.Size = new Size(ClientSize.Width, 180);
            headerPanel.Location = new Point(0, menuStrip.Height);
            headerPanel.BorderStyle = BorderStyle.None;
            
            // Set image if loaded
            if (headerImage is not null)
            {
                headerPanel.BackgroundImage = headerImage;
                headerPanel.BackgroundImageLayout = ImageLayout.Stretch;
            }
            
            this.Controls.Add(headerPanel);

            // ==== Brown divider - full width ====
            Panel dividerPanel = new Panel();
            dividerPanel.Location = new Point(0, headerPanel.Bottom);
            dividerPanel.Size = new Size(ClientSize.Width, 15);
            dividerPanel.BackColor = Color.FromArgb(139, 115, 85);
            dividerPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(dividerPanel);

            // ==== Main content panel (fills from below divider to bottom of window) ====
            Panel mainContentPanel = new Panel();
            mainContentPanel.Location = new Point(0, dividerPanel.Bottom + 2);
            mainContentPanel.Size = new Size(ClientSize.Width, ClientSize.Height - dividerPanel.Bottom - 2);
            mainContentPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            mainContentPanel.BackColor = Color.FromArgb(60, 40, 25);
            mainContentPanel.Padding = new Padding(0, 0, 0, 5);
            this.Controls.Add(mainContentPanel);

            // ==== Z-order: menu > header > divider > content ====
            headerPanel.BringToFront();
            dividerPanel.BringToFront();

            // ==== COM Port Panel ====
            comPortPanel = new Panel();
            comPortPanel.Dock = DockStyle.Fill;
            comPortPanel.BackColor = Color.FromArgb(60, 40, 25);
            mainContentPanel.Controls.Add(comPortPanel);

            // Create ComPortTab
            comPortTab = new ComPortTab();
            comPortTab.Dock = DockStyle.Fill;
            comPortPanel.Controls.Add(comPortTab);

            ResumeLayout(false);
        }

        /// <summary>
        /// Device-change and DPI messages are handled before the base handler. Every other message
        /// goes straight to the base.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Ignore DPI change notifications and watch device-change notifications
            // so the COM port list follows serial ports being plugged in or removed.
            const int WM_DPICHANGED = 0x02E0;
            const int WM_DEVICECHANGE = 0x0219;
            const int DBT_DEVICEARRIVAL = 0x8000;
            const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

            // Returning without calling the base handler drops the DPI change, so the fixed
            // 700x800 layout is never rescaled when the window moves to a monitor with different
            // scaling.
            if (m.Msg == WM_DPICHANGED)
            {
                return;
            }

            if (m.Msg == WM_DEVICECHANGE)
            {
                int cmd = m.WParam.ToInt32();
                if (cmd == DBT_DEVICEARRIVAL || cmd == DBT_DEVICEREMOVECOMPLETE)
                {
                    if (comPortTab is not null && m.LParam != IntPtr.Zero)
                    {
                        // The broadcast header starts with a 4-byte size, so the device type is
                        // read at offset 4; only port notifications (type 3) carry a port name.
                        int deviceType = System.Runtime.InteropServices.Marshal.ReadInt32(m.LParam, 4);
                        if (deviceType == 3) // DBT_DEVTYP_PORT
                        {
                            // For a port notification the name follows the size, type and reserved
                            // fields, so it starts 12 bytes in (3 fields × 4 bytes).
                            string? portName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(
                                IntPtr.Add(m.LParam, 12));
                            if (!string.IsNullOrEmpty(portName))
                            {
                                if (cmd == DBT_DEVICEARRIVAL) comPortTab.OnSerialPortArrived(portName);
                                else comPortTab.OnSerialPortRemoved(portName);
                            }
                        }
                    }

                    // This refresh runs for every arrival or removal, including non-port devices
                    // and notifications with no payload, so the list is rebuilt even when no name
                    // was read.
                    if (comPortTab is not null)
                    {
                        // The 500 ms delay gives the driver time to register or release the port
                        // before the list is queried. The refresh is marshalled back with
                        // BeginInvoke because the COM port tab is a UI control and this
                        // continuation runs on a pool thread.
                        Task.Run(async () =>
                        {
                            await Task.Delay(500);
                            // The form may close during the delay. BeginInvoke needs a live window
                            // handle, so it is skipped once the handle is gone.
                            if (IsHandleCreated)
                            {
                                BeginInvoke(new Action(() =>
                                {
                                    if (comPortTab is not null && !comPortTab.IsDisposed)
                                        comPortTab.RefreshComPorts();
                                }));
                            }
                        });
                    }
                }
            }

            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+O, Ctrl+0 and Ctrl+NumPad0 all open a file. Returning true marks the key as
            // handled, so the menu shortcut does not fire a second time.
            if (keyData == (Keys.Control | Keys.O) || keyData == (Keys.Control | Keys.D0) || keyData == (Keys.Control | Keys.NumPad0))
            {
                FileOpen_Click(this, EventArgs.Empty);
                return true;
            }
            // Ctrl+S is handled here as well as on the menu item; returning true keeps the save
            // from running twice.
            if (keyData == (Keys.Control | Keys.S))
            {
                FileSave_Click(this, EventArgs.Empty);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs each time the COM port tab reports a radio. It is async void, so any exception not
        /// caught below is raised on the UI thread; the database calls are wrapped for that reason.
        /// </summary>
        private async void OnTransceiverIdentified(string upSerialNumber, string firmwareVersion)
        {
            // A blank serial number cannot key a profile, so it leaves both the tracked serial and
            // the workspace unchanged.
            if (string.IsNullOrWhiteSpace(upSerialNumber)) return;
            
            currentUpSerialNumber = upSerialNumber;

            // File view mode: don't override the opened file's data with the connected
            // transceiver's database record or back-fill the firmware version into it.
            // Safety: verify USN in opened file matches USN connected.
            if (isFileViewMode)
            {
                string? fileUpSerial = currentWorkspaceData?.DeviceInfo?.UpSerialNumber;
                if (!string.IsNullOrWhiteSpace(fileUpSerial) && !IsSameSerialNumber(fileUpSerial, upSerialNumber))
                {
                    // BeginInvoke posts the disconnect and warning to the message loop, so they
                    // run after this handler returns rather than inside the identification
                    // callback.
                    this.BeginInvoke(new Action(() =>
                    {
                        comPortTab.DisconnectFromPort();
                        MessageBox.Show(
                            "The connected radio's uP serial number (" + upSerialNumber + ") does not match the open file (" + fileUpSerial + ").\n\n" +
                            "Disconnected to keep this file's settings from being written to the wrong radio. Close the file first if you want to work with this radio instead.",
                            "Serial Number Mismatch",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }));
                }
                return; // keep the opened file's data
            }
            
            // Check if transceiver exists in database
            try
            {
                // The serial number is the database key. If a profile exists it is loaded into the
                // current workspace; otherwise a default workspace is created.
                bool exists = await dbManager.TransceiverExistsAsync(upSerialNumber);
                if (exists)
                {
                    // Load existing profile from database
                    isFileViewMode = false;
                    // LoadTransceiverAsync fills the existing workspace object in place. When it
                    // returns false, the workspace, file path and open forms are left untouched.
                    var loaded = await dbManager.LoadTransceiverAsync(upSerialNumber, currentWorkspaceData);
                    if (loaded)
                    {
                        // Ensure DeviceInfo has the correct FirmwareVersion from the transceiver
                        bool firmwareChanged = false;
                        if (currentWorkspaceData.DeviceInfo is null)
                            currentWorkspaceData.DeviceInfo = new SettingsDataModel.DeviceInfo();
                        // An empty firmware version from the radio never overwrites a stored one,
                        // so a failed version read does not blank the profile.
                        if (currentWorkspaceData.DeviceInfo.FirmwareVersion != firmwareVersion && !string.IsNullOrEmpty(firmwareVersion))
                        {
                            currentWorkspaceData.DeviceInfo.FirmwareVersion = firmwareVersion;
                            firmwareChanged = true;
                        }
                        
                        // Save back to DB if firmware version changed
                        if (firmwareChanged)
                        {
                            // The profile is written back only when the firmware version changed,
                            // so an ordinary reconnect does not write to the database.
                            await dbManager.SaveTransceiverAsync(
                                upSerialNumber,
                                currentWorkspaceData.DeviceInfo.SerialNumber ?? "",
                                currentWorkspaceData.DeviceInfo.FirmwareVersion ?? "",
                                currentWorkspaceData.DeviceInfo.InstalledOptions ?? "",
                                currentWorkspaceData);
                        }
                        
                        // Update current file path so it can be saved back
                        fileManager.CurrentFilePath = dbManager.SettingsFilePath;
                        
                        // Refresh open forms with the loaded data
                        foreach (Form form in Application.OpenForms)
                        {
                            if (form is SettingsDialog settingsDialog)
                                settingsDialog.LoadFromWorkspace(currentWorkspaceData);
                            else if (form is PasscodeGen.Forms.BandSettings.BandSettingsForm bandForm)
                                bandForm.LoadFromWorkspace(currentWorkspaceData);
                            else if (form is PasscodeGen.Forms.MemoryCells.MemoryCellsForm memoryForm)
                                memoryForm.LoadFromWorkspace(currentWorkspaceData);
                        }

                        // Show message in terminal
                        if (comPortTab is not null && !comPortTab.IsDisposed)
                        {
                            comPortTab.AppendToTerminalPublic($"[File] Settings loaded.\r\n");
                        }
                    }
                }
                else
                {
                    // First time this transceiver is connected - create default profile
                    currentWorkspaceData = CreateDefaultWorkspace(upSerialNumber, firmwareVersion);
                    // New profile — not an opened file. Clear file view flags and
                    // CurrentFilePath so SettingsDialog doesn't treat this as view mode
                    // and FileSaveAs_Click starts from a blank filename.
                    isFileViewMode = false;
                    fileManager.CurrentFilePath = null;
                    // Open editors show the new workspace, so their syncs carry no old values.
                    UpdateOpenFormsAndDeviceInfo();
                    // Don't save yet - wait for "Save As" to be clicked
                }
            }
            catch (Exception)
            {
                // Don't crash the transceiver identification flow on database errors
            }
        }

        /// <summary>
        /// Create a complete default workspace with all Service settings, Band limits, and Memory channels
        /// </summary>
        private WorkspaceDataModel CreateDefaultWorkspace(string upSerialNumber, string firmwareVersion)
        {
            var workspace = new WorkspaceDataModel();
            
            // Initialize DeviceInfo
            workspace.DeviceInfo = new SettingsDataModel.DeviceInfo
            {
                UpSerialNumber = upSerialNumber,
                SerialNumber = "",
                FirmwareVersion = firmwareVersion ?? "",
                InstalledOptions = "ATU; BPF160/60m; 2.8kHz/2.3kHz; NB; AF; USB_AUD; TitaniumFP; EU BANDS/US BANDS"
            };
            
            // Initialize ServiceSettings with all 18 parameters
            workspace.ServiceSettings = new System.Collections.Generic.List<SettingsDataModel.Parameter>
            {
                new SettingsDataModel.Parameter { Id = "4", Name = "Contrast", Description = "LCD contrast adjustment in menu 4", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "5", Name = "LED", Description = "Backlight level adjustment in menu 5", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "6", Name = "COLOR", Description = "Color of backlight in menu 6", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "7", Name = "F1-SET", Description = "Roofing Filter F1 offset from center at IF in menu 23", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "8", Name = "F1-b", Description = "Roofing Filter F1 bandwidth @-20db in menu 24", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "9", Name = "F2-SET", Description = "VBF optional filter pos.10 offset from central IF in menu 25", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "10", Name = "F2-b", Description = "VBF optional filter pos.10 bandwidth @-20db in menu 26", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "11", Name = "FA-SET", Description = "VBF optional filter pos.5 offset from central IF in menu 27", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "12", Name = "FA-b", Description = "VBF optional filter pos.5 bandwidth @-20db in menu 28", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "13", Name = "Fb-SET", Description = "VBF optional filter pos.1 offset from central IF in menu 29", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "14", Name = "Fb-b", Description = "VBF optional filter pos.1 bandwidth @-20db in menu 30", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "15", Name = "F-cAL", Description = "VCO frequency calibration parameter in menu 70", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "16", Name = "bfocAL", Description = "BFO frequency calibration parameter in menu 72", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "17", Name = "S-FuL", Description = "S9+60db S-meter calibration parameter in menu 73", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "18", Name = "S-0", Description = "S0 S-meter calibration parameter in menu 74", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "19", Name = "Po-25", Description = "Output power at 25W calibration parameter in menu 78", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "20", Name = "PA-t", Description = "PA temperature in menu 75", InitialValue = "", NewValue = "" },
                new SettingsDataModel.Parameter { Id = "21", Name = "210U", Description = "210U voltage tripler calibration in menu 80", InitialValue = "", NewValue = "" }
            };
            
            // Initialize ALL 11 BandLimits with empty Low/High fields
            for (int i = 1; i <= 11; i++)
            {
                // Bands are numbered 1 to 11. Band 6 is the only one with CanBeOff false; the
                // range check in the expression is always true inside this loop.
                workspace.BandLimits.Add(new PasscodeGen.Forms.BandSettings.BandSettingsForm.BandData
                {
                    BandNumber = i,
                    CanBeOff = (i != 6) && (i >= 1 && i <= 11),  // All except Band 6 (forced ON)
                    LowLimit = "",      // Empty - user fills in
                    HighLimit = ""      // Empty - user fills in
                });
            }
            
            // Initialize ALL 100 MemoryChannels with defaults
            // Channel 0: 14.000 MHz USB, all flags off, F AGC
            workspace.MemoryChannels.Add(new PasscodeGen.Forms.MemoryCells.MemoryCellsForm.MemoryCellData
            {
                Number = "0",
                RxFrequency = 14000000L,
                TxFrequency = 14000000L,
                Mode = "USB",
                Step = "10 Hz",
                NB = false,
                PRE = false,
                ATT = false,
                AGC = "f",
                FIL = false
            });
            
            // Channels 1-99: 0.000 Hz RX and TX, USB mode, 1 Hz step, all AGC Fast, NB PRE ATT FIL off
            for (int i = 1; i < 100; i++)
            {
                workspace.MemoryChannels.Add(new PasscodeGen.Forms.MemoryCells.MemoryCellsForm.MemoryCellData
                {
                    Number = i.ToString(),
                    RxFrequency = 0L,
                    TxFrequency = 0L,
                    Mode = "USB",
                    Step = "1 Hz",
                    NB = false,
                    PRE = false,
                    ATT = false,
                    AGC = "f",
                    FIL = false
                });
            }
            
            return workspace;
        }

        /// <summary>
        /// Only a disconnect is handled. Connecting does not set the serial number here; that waits
        /// for TransceiverIdentified.
        /// </summary>
        private void OnConnectionStatusChanged(object? sender, bool isConnected)
        {
            // Clear USN on disconnect
            // The USN will be refreshed when TransceiverIdentified fires on next connection
            if (!isConnected)
            {
                currentUpSerialNumber = null;
            }
        }

        /// <summary>
        /// Writes the workspace into the connected radio's existing database record. It returns
        /// without writing when no radio is identified, when a file is open, or when the radio has
        /// no record yet unless createIfMissing is set, so a first-time radio is only saved
        /// through Save As.
        /// </summary>
        private async Task SaveCurrentProfileToDbAsync(bool createIfMissing = false)
        {
            if (currentWorkspaceData is null || string.IsNullOrEmpty(currentUpSerialNumber)) return;
            // Never persist the in-memory settings into a radio's database record when the
            // open workspace is an opened FILE — that file isn't necessarily for this radio,
            // and writing it would corrupt that radio's config the next time it connects.
            if (isFileViewMode) return;
            try
            {
                bool exists = await dbManager.TransceiverExistsAsync(currentUpSerialNumber);
                if (!exists && !createIfMissing) return; // Only update profiles that already exist
                // A file opened while this awaited is not this radio's profile either.
                if (isFileViewMode) return;

                // Ensure DeviceInfo has the correct UpSerialNumber and FirmwareVersion from the cached values
                if (comPortTab is not null)
                {
                    if (currentWorkspaceData.DeviceInfo is null)
                        currentWorkspaceData.DeviceInfo = new SettingsDataModel.DeviceInfo();
                    
                    // The serial number written to the record always comes from the connected
                    // radio, never from the workspace, so the record key and the stored device
                    // info agree.
                    currentWorkspaceData.DeviceInfo.UpSerialNumber = currentUpSerialNumber;
                    // Update FirmwareVersion with cached value
                    if (!string.IsNullOrEmpty(comPortTab.CachedVersion))
                    {
                        currentWorkspaceData.DeviceInfo.FirmwareVersion = comPortTab.CachedVersion;
                    }
                }

                await dbManager.SaveTransceiverAsync(
                    currentUpSerialNumber,
                    currentWorkspaceData.DeviceInfo?.SerialNumber ?? "",
                    currentWorkspaceData.DeviceInfo?.FirmwareVersion ?? "",
                    currentWorkspaceData.DeviceInfo?.InstalledOptions ?? "",
                    currentWorkspaceData);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving the transceiver profile: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Push unsaved edits from any currently open child form (SettingsDialog,
        /// MemoryCellsForm, BandSettingsForm, CWMemoryForm) into the workspace BEFORE any path
        /// that reads workspace state or replaces it. Without this, opening a new
        /// file or switching transceivers would silently drop the operator's
        /// pending values if the forms were still open.
        /// </summary>
        private void SyncOpenFormsToWorkspace()
        {
            // Each editor type copies its fields into the shared workspace; other open forms are
            // ignored.
            foreach (Form form in Application.OpenForms)
            {
                if (form is SettingsDialog settingsDialog)
                    settingsDialog.SyncToWorkspace(currentWorkspaceData);
                else if (form is PasscodeGen.Forms.BandSettings.BandSettingsForm bandForm)
                    bandForm.SyncToWorkspace(currentWorkspaceData);
                else if (form is PasscodeGen.Forms.MemoryCells.MemoryCellsForm memoryForm)
                    memoryForm.SyncToWorkspace(currentWorkspaceData);
                else if (form is PasscodeGen.Forms.CWMemory.CWMemoryForm cwMemoryForm)
                    cwMemoryForm.SyncToWorkspace(currentWorkspaceData);
            }
        }

        /// <summary>
        /// Two nulls do not match. Spaces anywhere are removed and case is ignored, so "ab 12" and
        /// "AB12" compare equal.
        /// </summary>
        private bool IsSameSerialNumber(string? sn1, string? sn2)
        {
            if (sn1 is null || sn2 is null) return false;
            string s1 = sn1.Replace(" ", "").Trim();
            string s2 = sn2.Replace(" ", "").Trim();
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        private void CloseChildDialogs()
        {
            // The forms are gathered first and closed afterwards, because closing a form removes
            // it from Application.OpenForms, which cannot change while it is being enumerated.
            System.Collections.Generic.List<Form> toClose = new System.Collections.Generic.List<Form>();
            foreach (Form form in Application.OpenForms)
            {
                if (form is SettingsDialog || form is PasscodeGen.Forms.BandSettings.BandSettingsForm ||
                    form is PasscodeGen.Forms.MemoryCells.MemoryCellsForm || form is PasscodeGen.Forms.CWMemory.CWMemoryForm)
                {
                    toClose.Add(form);
                }
            }
            foreach (Form form in toClose)
            {
                form.Close();
            }
        }

        /// <summary>
        /// Order matters here. Editor edits are pulled in first, then the dirty prompt runs, then
        /// the current radio's profile is saved to the database, then the editors are closed, and
        /// only after that is the new file loaded.
        /// </summary>
        private async void FileOpen_Click(object? sender, EventArgs e)
        {
            try
            {
                // Capture any unsaved child-form edits before we either prompt to
                // save or replace the workspace under it.
                SyncOpenFormsToWorkspace();
                // Prompt to save any pending changes before replacing the workspace
                if (workspaceDirty)
                {
                    var confirm = MessageBox.Show("You have unsaved changes in the current file. Save them before opening a different file?", "Unsaved Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                    if (confirm == DialogResult.Cancel) return;
                    if (confirm == DialogResult.Yes)
                    {
                        bool saved;
                        // With no file path yet, Save As is used. Cancelling its dialog returns
                        // false and stops the open, so unsaved edits are not dropped.
                        if (string.IsNullOrEmpty(fileManager.CurrentFilePath))
                            saved = await SaveAsAsync();
                        else
                        {
                            // An exception here goes to the outer catch, which shows the load
                            // error message and stops the open.
                            await fileManager.SaveToFileAsync(currentWorkspaceData, fileManager.CurrentFilePath);
                            workspaceDirty = false;
                            saved = true;
                        }
                        if (!saved) return;
                    }
                }
                // Opens either a backup file or a radio profile stored in the database; null
                // profileUpSerial means a file.
                string? profileUpSerial = null;
                var profiles = await dbManager.SearchTransceiversAsync("");
                using (var sourceDialog = new OpenSourceSelectionDialog(profiles, dbManager.SearchTransceiversAsync))
                {
                    if (sourceDialog.ShowDialog(this) != DialogResult.OK) return;
                    if (sourceDialog.SelectedSource == OpenSourceSelection.Database)
                        profileUpSerial = sourceDialog.SelectedUpSerialNumber;
                }
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Filter = "Text files (*.txt)|*.txt|CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                    openFileDialog.FilterIndex = 1;

                    if (profileUpSerial != null || openFileDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // Stash any unsaved edits to the CURRENT transceiver before we replace
                        // currentWorkspaceData with the opened file — otherwise the next
                        // connect to that radio would load from the DB and lose the changes.
                        if (!string.IsNullOrEmpty(currentUpSerialNumber))
                        {
                            // This must run before currentWorkspaceData is replaced and before
                            // isFileViewMode is set, because SaveCurrentProfileToDbAsync does
                            // nothing once file view mode is on.
                            await SaveCurrentProfileToDbAsync();
                        }

                        // Close open child dialogs first so they reload from the new workspace
                        // instead of keeping stale local copies that resubmit on OK.
                        CloseChildDialogs();
                        var loadedData = new WorkspaceDataModel();
                        if (profileUpSerial == null)
                            loadedData = await fileManager.LoadFromFileAsync(openFileDialog.FileName);
                        else if (!await dbManager.LoadTransceiverAsync(profileUpSerial, loadedData))
                            return;
                        bool isConnectedRadioProfile = profileUpSerial != null && IsSameSerialNumber(profileUpSerial, currentUpSerialNumber);

                        string? fileUpSerial = loadedData?.DeviceInfo?.UpSerialNumber;
                        // The check needs a live connection and a serial number on both sides. A
                        // file with no serial number, or no radio identified, opens without a
                        // check. On a mismatch the port is disconnected but the file still loads.
                        if (comPortTab != null && comPortTab.IsConnected && !string.IsNullOrWhiteSpace(fileUpSerial) && !string.IsNullOrWhiteSpace(currentUpSerialNumber) && !IsSameSerialNumber(fileUpSerial, currentUpSerialNumber))
                        {
                            // Disconnecting clears currentUpSerialNumber, so it is kept for the message.
                            string? connectedUpSerial = currentUpSerialNumber;
                            comPortTab.DisconnectFromPort();
                            MessageBox.Show(
                                "The connected radio's uP serial number (" + connectedUpSerial + ") does not match this file (" + fileUpSerial + ").\n\n" +
                                "Disconnected so this file's settings can't be read from or written to the wrong radio. Reconnect the matching radio if you need to talk to hardware.",
                                "Serial Number Mismatch",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        }

                        // The null-forgiving operator assumes LoadFromFileAsync returns a
                        // workspace. If it returns null, later reads of currentWorkspaceData would
                        // fail.
                        currentWorkspaceData = loadedData!;
                        // File-view mode: don't let the next hardware connect overwrite the
                        // loaded data with whatever is in the DB for the connected transceiver.
                        // The connected radio's own profile stays its database record.
                        isFileViewMode = !isConnectedRadioProfile;
                        if (profileUpSerial != null)
                            fileManager.CurrentFilePath = dbManager.SettingsFilePath;

                        // Discard any pending in-memory edits the moment we load
                        // a different file — they were already saved above if the
                        // user opted to, or they're abandoned by their choice.
                        workspaceDirty = false;

                        // Editors were closed above, so this mainly refreshes the device fields on
                        // the COM port tab.
                        UpdateOpenFormsAndDeviceInfo();
                        MessageBox.Show(profileUpSerial == null ? "Settings loaded successfully from file." : "Settings loaded successfully from the database.",
                            "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading settings: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdateOpenFormsAndDeviceInfo()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form is SettingsDialog settingsDialog)
                {
                    settingsDialog.LoadFromWorkspace(currentWorkspaceData);
                }
                else if (form is PasscodeGen.Forms.BandSettings.BandSettingsForm bandForm)
                {
                    bandForm.LoadFromWorkspace(currentWorkspaceData);
                }
                else if (form is PasscodeGen.Forms.MemoryCells.MemoryCellsForm memoryForm)
                {
                    memoryForm.LoadFromWorkspace(currentWorkspaceData);
                }
            }
            
            // Update DeviceInfo fields in ComPortTab (uP SN is read-only here; preserved in file)
            if (comPortTab is not null)
            {
                string? upSn = currentWorkspaceData.DeviceInfo?.UpSerialNumber;
                // When a file has no uP serial number, the device serial number is shown in its
                // place.
                if (string.IsNullOrEmpty(upSn))
                    upSn = currentWorkspaceData.DeviceInfo?.SerialNumber;
                comPortTab.UpdateDeviceInfoFields(upSn ?? "", currentWorkspaceData.DeviceInfo?.FirmwareVersion ?? "");
            }
        }

        /// <summary>
        /// With no file path this behaves exactly like Save As. That path syncs the editors itself,
        /// so it can return before the sync below.
        /// </summary>
        private async void FileSave_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(fileManager.CurrentFilePath))
            {
                await SaveAsAsync();
                return;
            }

            try
            {
                // Pull edits from any open child form into the workspace BEFORE writing
                // the file — otherwise an open Settings/Memory/Bands dialog's unsaved
                // values silently miss the save.
                SyncOpenFormsToWorkspace();

                await fileManager.SaveToFileAsync(currentWorkspaceData, fileManager.CurrentFilePath);
                workspaceDirty = false;
                MessageBox.Show("Settings saved successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving settings: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void FileSaveAs_Click(object? sender, EventArgs e)
        {
            await SaveAsAsync();
        }

        /// <summary>
        /// Returns true only when a file was written. Callers treat a cancelled dialog and a failed
        /// write alike and abort what they were doing. The chosen path is not stored, so a later
        /// Save still needs a path from elsewhere.
        /// </summary>
        private async Task<bool> SaveAsAsync()
        {
            // Capture unsaved edits from open forms before opening the save dialog —
            // otherwise the user stares at the dialog wondering where their changes are.
            SyncOpenFormsToWorkspace();

            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Text files (*.txt)|*.txt|CSV files (*.csv)|*.csv";
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.RestoreDirectory = true;
                // Suggest the radio's serial number as the default filename so the
                // operator doesn't have to look it up before saving — they can still
                // type over it in the dialog.
                string? deviceSerial = currentWorkspaceData?.DeviceInfo?.SerialNumber?.Trim();
                // The device serial number is used for the suggested name, not the uP serial
                // number. If it is blank, the dialog opens with no name.
                if (!string.IsNullOrWhiteSpace(deviceSerial))
                {
                    saveFileDialog.FileName = deviceSerial + ".txt";
                }

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // This is where a first-time radio gets its database profile. It goes
                        // first, as it fills in the radio's firmware version that the file carries.
                        await SaveCurrentProfileToDbAsync(createIfMissing: true);
                        await fileManager.SaveToFileAsync(currentWorkspaceData, saveFileDialog.FileName);
                        workspaceDirty = false;
                        MessageBox.Show("Settings saved successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error saving settings: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The handler is async void, so the close has to be cancelled synchronously before the
        /// first await. After the user chooses, the form is closed again with isClosingConfirmed
        /// set, so this handler lets that second close pass.
        /// </summary>
        private async void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Set only just before the second Close call, so any close after that one skips the
            // prompt.
            if (isClosingConfirmed) return; // user already chose Save or Close
            SyncOpenFormsToWorkspace();
            if (!workspaceDirty) return;
            // With no file path, Yes saves through Save As.
            // Temporarily cancel the close to show the confirmation dialog
            e.Cancel = true;
            var confirm = MessageBox.Show("You have unsaved changes. Save them before closing?", "Unsaved Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // Cancel leaves e.Cancel set, so the window stays open. "No" falls through and closes
            // without saving.
            if (confirm == DialogResult.Cancel) return;
            if (confirm == DialogResult.Yes)
            {
                bool saved;
                if (string.IsNullOrEmpty(fileManager.CurrentFilePath))
                {
                    saved = await SaveAsAsync();
                }
                else
                {
                    try
                    {
                        await fileManager.SaveToFileAsync(currentWorkspaceData, fileManager.CurrentFilePath);
                        workspaceDirty = false;
                        MessageBox.Show("Settings saved successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        saved = true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error saving settings: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        saved = false;
                    }
                }
                if (!saved) return; // user bailed on the save dialog - keep the window open
            }
            isClosingConfirmed = true;
            Close();
        }

        private void ServiceSettingsMenuItem_Click(object? sender, EventArgs e)
        {
            // The dialog receives the shared workspace object, so its syncs write straight into
            // currentWorkspaceData.
            var settingsDialog = new SettingsDialog(comPortTab.ComPortManager, currentWorkspaceData);
            
            // Pass cached device info (UpSerialNumber always comes from the connected radio)
            string? upSerialNumber = comPortTab.CachedSerialNumber;
            string? firmwareVersion = comPortTab.CachedVersion;
            settingsDialog.UpdateDeviceInfo(upSerialNumber, firmwareVersion);
            
            // Send updates progressively to shared workspace data
            settingsDialog.SettingsChanged += () => {
                settingsDialog.SyncToWorkspace(currentWorkspaceData);
                workspaceDirty = true;
            };
            // Closing the editor syncs it one last time and then tries a database save. That save
            // is skipped in file view mode or when the radio has no record.
            settingsDialog.FormClosed += async (s, ev) => 
            {
                settingsDialog.SyncToWorkspace(currentWorkspaceData);
                await SaveCurrentProfileToDbAsync();
            };

            settingsDialog.Show(this);
        }

        private void AboutMenu_Click(object? sender, EventArgs e)
        {
            var about = new PasscodeGen.Forms.AboutForm();
            about.Show(this);
        }

        private void Bands_Click(object? sender, EventArgs e)
        {
            // Only an opened file is viewed; a loaded database profile keeps its path but is the
            // connected radio's.
            bool isInFileViewMode = isFileViewMode;
            var bandSettings = new PasscodeGen.Forms.BandSettings.BandSettingsForm(comPortTab.ComPortManager, currentWorkspaceData, isInFileViewMode);
            bandSettings.SettingsChanged += () => {
                bandSettings.SyncToWorkspace(currentWorkspaceData);
                workspaceDirty = true;
            };
            bandSettings.FormClosed += async (s, ev) => 
            {
                bandSettings.SyncToWorkspace(currentWorkspaceData);
                await SaveCurrentProfileToDbAsync();
            };
            bandSettings.Show(this);
        }

        private void AntennaTuner_Click(object? sender, EventArgs e)
        {
            var atu = new PasscodeGen.Forms.AntennaTuner.AntennaTunerForm(comPortTab.ComPortManager);
            atu.Show(this);
        }

        private void MemoryCells_Click(object? sender, EventArgs e)
        {
            var memoryCells = new PasscodeGen.Forms.MemoryCells.MemoryCellsForm(comPortTab.ComPortManager, currentWorkspaceData);
            memoryCells.SettingsChanged += () => {
                memoryCells.SyncToWorkspace(currentWorkspaceData);
                workspaceDirty = true;
            };
            memoryCells.FormClosed += async (s, ev) => 
            {
                memoryCells.SyncToWorkspace(currentWorkspaceData);
                await SaveCurrentProfileToDbAsync();
            };
            memoryCells.Show(this);
        }

        /// <summary>
        /// Any exception from the diagnostic surfaces on the UI thread, because this is an async
        /// void handler.
        /// </summary>
        private async void UsbAudioTest_Click(object? sender, EventArgs e)
        {
            await comPortTab.StartAudioDiagnosticAsync();
        }

        /// <summary>
        /// The header image is created in code rather than owned by a container, so it is disposed
        /// here. The panel may still reference it, which is why the field is cleared as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && headerImage is not null)
            {
                headerImage.Dispose();
                headerImage = null;
            }
            base.Dispose(disposing);
        }

        // Custom renderer for menu strip - makes dropdown highlight visible
        private class CustomMenuRenderer : ToolStripProfessionalRenderer
        {
            public CustomMenuRenderer() : base(new CustomProfessionalColorTable()) { }

            protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
            {
                // Don't paint image margin
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                if (!e.Item.Enabled)
                {
                    base.OnRenderMenuItemBackground(e);
                    return;
                }

                if (e.Item.Selected)
                {
                    // Items inside a dropdown (owner has dropdown items) get a light grey
                    // highlight. Top-level bar items get a dark brown one, so the highlight stays
                    // visible on both backgrounds.
                    if (e.Item.OwnerItem is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
                    {
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(220, 220, 220)))
                        {
                            e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
                        }
                    }
                    else
                    {
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(100, 80, 60)))
                        {
                            e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
                        }
                    }
                }
                else
                {
                    // Unselected dropdown items are painted white; unselected top-level items fall
                    // back to the base, which uses the brown menu strip background.
                    if (e.Item.OwnerItem is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
                    {
                        using (SolidBrush brush = new SolidBrush(Color.White))
                        {
                            e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
                        }
                    }
                    else
                    {
                        base.OnRenderMenuItemBackground(e);
                    }
                }
            }

            /// <summary>
            /// Black text on the white dropdown and white text on the brown bar. Disabled items are
            /// grey regardless of where they sit.
            /// </summary>
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                if (!e.Item.Enabled)
                {
                    e.TextColor = Color.FromArgb(150, 150, 150);
                }
                else if (e.Item.Selected)
                {
                    if (e.Item.OwnerItem is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
                    {
                        e.TextColor = Color.Black;
                    }
                    else
                    {
                        e.TextColor = Color.White;
                    }
                }
                else
                {
                    if (e.Item.OwnerItem is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
                    {
                        e.TextColor = Color.Black;
                    }
                    else
                    {
                        e.TextColor = Color.White;
                    }
                }
                base.OnRenderItemText(e);
            }
        }

        // Custom color table that completely overrides default colors
        private class CustomProfessionalColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground
            {
                get { return Color.White; }
            }

            public override Color MenuBorder
            {
                get { return Color.LightGray; }
            }

            public override Color MenuItemSelected
            {
                get { return Color.FromArgb(220, 220, 220); }
            }

            public override Color MenuItemSelectedGradientBegin
            {
                get { return Color.FromArgb(220, 220, 220); }
            }

            public override Color MenuItemSelectedGradientEnd
            {
                get { return Color.FromArgb(220, 220, 220); }
            }

            public override Color MenuItemBorder
            {
                get { return Color.FromArgb(220, 220, 220); }
            }

            /// <summary>
            /// The pressed colours match the brown menu strip, so an open top-level menu blends
            /// into the bar.
            /// </summary>
            public override Color MenuItemPressedGradientBegin
            {
                get { return Color.FromArgb(139, 115, 85); }
            }

            public override Color MenuItemPressedGradientMiddle
            {
                get { return Color.FromArgb(139, 115, 85); }
            }

            public override Color MenuItemPressedGradientEnd
            {
                get { return Color.FromArgb(139, 115, 85); }
            }
        }
    }
}
