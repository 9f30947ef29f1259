using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PasscodeGen.Services;
using PasscodeGen.Models;

namespace PasscodeGen.Forms.BandSettings
{
    public class BandSettingsForm : Form
    {
        // Band data structure
        public class BandData
        {
            public int BandNumber { get; set; }
            public string LowLimit { get; set; } = "OFF";
            public string HighLimit { get; set; } = "OFF";
            public bool CanBeOff { get; set; } = true;
        }
        
        private DataGridView bandsGrid;
        private Panel gridPanel;
        private Button btnRead;
        private Button btnWrite;
        private Label titleLabel;
        private Label subtitleLabel;
        private readonly ComPortManager comPortManager;
        private List<BandData> bandDataList = new List<BandData>(); // List of band data objects
        private bool isEndingEdit;
        private bool isLoadingFromTransceiver = false; // Flag to prevent editing clearing during transceiver read
        private CancellationTokenSource cancellationTokenSource;

        // Last-known transceiver values per band, used to detect unsent changes
        private readonly Dictionary<int, (string Low, string High)> originalBandValues = new Dictionary<int, (string Low, string High)>();

        private const string DefaultSubtitleText = "Configure frequency limits for each band.";
        private const string LockedForReadSubtitleText = "Connected - press Read to load the radio's real band limits before editing.";
        private const string SendingSubtitleText = "Sending to the radio - please wait, do not close this window...";
        private const string SavedSuccessSubtitleText = "Settings saved successfully.";
        
        private bool isClosingInProgress = false;
        private bool readyToClose = false;
        
        // Event that fires when settings change - parent form subscribes to mark dirty
        public event Action SettingsChanged;

        public BandSettingsForm(ComPortManager comPortMgr = null, WorkspaceDataModel workspaceData = null, bool isFileLoaded = false)
        {
            comPortManager = comPortMgr;

            // Mark as loading BEFORE InitializeComponent to prevent spurious edits
            if (comPortManager != null && comPortManager.IsConnected)
            {
                // Set before the grid exists so that value-changed events raised while loading are
                // not reported as user edits.
                isLoadingFromTransceiver = true;;
            }
            
            InitializeComponent();
            // Size (600x680) is fixed in InitializeComponent; clamp it to fit a smaller screen.
            ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);

            // If opening from a file, initialize from file data BEFORE readings start
            if (isFileLoaded)
            {
                // Initialize defaults first
                InitializeBandData();
                
                // Then overlay with file data if available
                if (workspaceData != null && workspaceData.BandLimits != null && workspaceData.BandLimits.Count > 0)
                {
                    // LoadFromWorkspace replaces the defaults just created, so bands missing from
                    // the workspace are dropped, not kept blank.
                    LoadFromWorkspace(workspaceData);
                }
                else
                {
                    PopulateGrid();
                }
                // CRITICAL: Capture originals AFTER the file data is applied, not before -
                // otherwise unreadable bands keep the stale InitializeBandData placeholder
                // and a file auto-load would later write that placeholder back to the radio.
                CaptureOriginalBandValues();
            }
            else if (workspaceData != null && workspaceData.BandLimits != null && workspaceData.BandLimits.Count > 0)
            {
                // Load from workspace if available (instead of defaults)
                LoadFromWorkspace(workspaceData);
            }
            else
            {
                // Initialize default values only if not loading from file
                InitializeBandData();

                PopulateGrid();
            }
            // NOTE: capture skipped here for the file-loaded path so it happens after
            // LoadFromWorkspace (see above). All other paths capture here.
            if (!isFileLoaded)
            {
                CaptureOriginalBandValues();
            }
            
            // Set "loading complete" AFTER everything is set up - this prevents startup events from firing
            isLoadingFromTransceiver = false;
            
            // Lock "Low Limit" and "High Limit" columns only if connected to transceiver
            // AND some band has not been read yet
            bool hasUnreadValues = comPortManager != null && comPortManager.IsConnected && AnyBandBlank();
            // While connected with any blank limit, editing stays locked until a Read fills every
            // band.
            SetGridEditable(!hasUnreadValues);
            subtitleLabel.Text = hasUnreadValues ? LockedForReadSubtitleText : DefaultSubtitleText;
            
            // Subscribe to connection state changes so Read/Write buttons follow the live connection
            if (comPortManager != null)
            {
                // The button states follow the live connection for as long as the form is open.
                // The handler is removed in FormClosing.
                comPortManager.ConnectionStatusChanged += ComPortManager_ConnectionStatusChanged;
            }

            // Handle form closing to clean up event subscriptions
            this.FormClosing += BandSettingsForm_FormClosing;

            // Reflect current connection state on Read/Write
            UpdateReadWriteButtonStates(comPortManager != null && comPortManager.IsConnected);
        }

        // Load settings from WorkspaceDataModel (for synchronization)
        public void LoadFromWorkspace(WorkspaceDataModel workspaceData)
        {
            if (workspaceData == null || workspaceData.BandLimits == null || workspaceData.BandLimits.Count == 0)
            {
                return;
            }

            // Clear existing data
            bandDataList.Clear();

            // Load band limits from workspace - convert Band 6 "OFF" values back to empty
            foreach (var band in workspaceData.BandLimits)
            {
                // Rows are appended in workspace order, and the grid rows later map to this list
                // by index. A band 6 "OFF" becomes empty because band 6 may never be OFF, and an
                // empty cell is treated as "not set".
                bandDataList.Add(new BandData
                {
                    BandNumber = band.BandNumber,
                    LowLimit = (band.BandNumber == 6 && band.LowLimit?.ToUpper() == "OFF") ? "" : band.LowLimit,  // Convert Band 6 OFF back to empty
                    HighLimit = (band.BandNumber == 6 && band.HighLimit?.ToUpper() == "OFF") ? "" : band.HighLimit,  // Convert Band 6 OFF back to empty
                    CanBeOff = band.CanBeOff
                });
            }
            
            // Filling the grid is not an edit, so its cells must not raise SettingsChanged.
            bool wasLoading = isLoadingFromTransceiver;
            isLoadingFromTransceiver = true;
            PopulateGrid();
            isLoadingFromTransceiver = wasLoading;
            
            // IMPORTANT: Update originalBandValues after loading from workspace so we compare correctly
            CaptureOriginalBandValues();
        }

        /// <summary>
        /// Always creates bands 1-11 with empty limits. It appends without clearing first, so it
        /// must only run on an empty list.
        /// </summary>
        private void InitializeBandData()
        {
            // Default band values (blank until read from the transceiver)
            var defaultValues = new Dictionary<int, (string low, string high)>
            {
                {1, ("",     "")},
                {2, ("",     "")},
                {3, ("",     "")},
                {4, ("",     "")},
                {5, ("",     "")},
                {6, ("",     "")},
                {7, ("",     "")},
                {8, ("",     "")},
                {9, ("",     "")},
                {10, ("",    "")},
                {11, ("",    "")}
            };

            // Initialize bandDataList with default values
            for (int bandNum = 1; bandNum <= 11; bandNum++)
            {
                var defaults = defaultValues[bandNum];
                bandDataList.Add(new BandData
                {
                    BandNumber = bandNum,
                    CanBeOff = bandNum != 6, // Band 6 cannot be OFF (always required for automation)
                    LowLimit = defaults.low,
                    HighLimit = defaults.high
                });
            }
        }
        
        // Ensure bandDataList is initialized (defensive coding)
        private void EnsureBandDataListInitialized()
        {
            // Only fills the list when it is empty. Existing bands are never reset.
            if (bandDataList.Count == 0)
            {
                InitializeBandData();
            }
        }

        // Check whether any band still has a blank limit (never successfully read)
        private bool AnyBandBlank()
        {
            foreach (var band in bandDataList)
            {
                // Blank means empty or whitespace. "OFF" counts as read.
                if (string.IsNullOrWhiteSpace(band.LowLimit) || string.IsNullOrWhiteSpace(band.HighLimit))
                {
                    return true;
                }
            }
            return false;
        }

        private async void BtnRead_Click(object sender, EventArgs e)
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                // Manual Mode (Not Connected) - Unlock Grid for typing
                EnsureBandDataListInitialized();
                // Rebuilding the grid from the data clears any "..." placeholders left by an
                // earlier read.
                PopulateGrid();
                SetGridEditable(true);     // Allow typing
                subtitleLabel.Text = DefaultSubtitleText;
                btnWrite.ForeColor = Color.White;
                MessageBox.Show("Not connected to transceiver. Grid is unlocked for manual testing.", "Manual Mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Connected Mode - Disable Read button during read to ensure dedicated read mode
            btnRead.Enabled = false;
            
            try
            {
                // Set flag to prevent editing clearing
                isLoadingFromTransceiver = true;
                
                // The placeholders are shown before the read starts, so a band that fails to read
                // is visibly pending until the rollback repopulates the grid.
                ClearGridForReading(); // Show "..." in the limit cells
                EnsureBandDataListInitialized(); // Defensive: ensure bandDataList is populated
                
                await ReadBandSettingsFromTransceiver();
                
                // Post-Read State Management - Re-enable grid editing after read
                SetGridEditable(true);

                subtitleLabel.Text = DefaultSubtitleText;
                btnWrite.ForeColor = Color.White;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reading from transceiver: {UserErrorMessages.Friendly(ex)}", "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enable Read button after read completes or fails
                btnRead.Enabled = true;
            }
        }

        private async void BtnWrite_Click(object sender, EventArgs e)
        {
            // Validate connection
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("Not connected to transceiver. Please connect first.", "Connection Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Validate all values
            if (!ValidateAllBands())
            {
                return;
            }

            // Confirmation dialog
            var result = MessageBox.Show("Send these band settings to the radio?", "Please Confirm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            // Update band data from grid
            UpdateBandDataFromGrid();


            // Disable buttons and show busy state
            btnRead.Enabled = false;
            btnWrite.Enabled = false;
            subtitleLabel.Text = SendingSubtitleText;


            // Send to transceiver
            bool sent = await SendBandSettingsToTransceiver();

            // If the form was closed while the send was running, stop here
            // without touching any controls (they have already been disposed).
            if (IsDisposed || (cancellationTokenSource?.IsCancellationRequested ?? false))
            {
                return;
            }

            // Re-enable buttons
            btnRead.Enabled = true;
            btnWrite.Enabled = true;
            subtitleLabel.Text = DefaultSubtitleText;
            // A failed send has shown its error; nothing is saved or reported as written.
            if (!sent) return;

            // Save settings (silent, no message box)
            SaveBandSettings();

            // Show success message
            MessageBox.Show("Band settings written to transceiver successfully!", "Success",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private bool ValidateAllBands()
        {
            for (int i = 0; i < bandsGrid.Rows.Count; i++)
            {
                var row = bandsGrid.Rows[i];
                // Assumes grid row i is bandDataList[i]. PopulateGrid adds rows in list order and
                // rows cannot be added, deleted or sorted, so the two stay aligned.
                var band = bandDataList[i];
                
                // Get values from the grid
                var lowValue = row.Cells[1].Value?.ToString() ?? "";
                var highValue = row.Cells[2].Value?.ToString() ?? "";
                
                // Check if values are left empty (not allowed)
                if (string.IsNullOrWhiteSpace(lowValue) || string.IsNullOrWhiteSpace(highValue))
                {
                    // Only the wording of the message depends on CanBeOff. "OFF" itself is
                    // accepted for every band except band 6 by the checks below.
                    string requiredType = band.CanBeOff ? "a frequency (1000-99999) or 'OFF'" : "a frequency (1000-99999)";
                    MessageBox.Show($"Band {band.BandNumber}: Low and High limits cannot be left empty. Enter {requiredType} for both.", 
                        "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                
                // Band 6 cannot be OFF (required for automation)
                if (band.BandNumber == 6)
                {
                    if (lowValue.ToUpper() == "OFF" || highValue.ToUpper() == "OFF")
                    {
                        MessageBox.Show("Band 6 limits cannot be set to 'OFF'. Enter a frequency value between 1000 and 99999 for both.", 
                            "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                
                // Strip non-numeric characters from values (allow flexible input like "20m", "17m", etc.)
                string lowShort = lowValue.ToUpper() == "OFF" ? "OFF" : new string(lowValue.Where(c => char.IsDigit(c)).ToArray());
                string highShort = highValue.ToUpper() == "OFF" ? "OFF" : new string(highValue.Where(c => char.IsDigit(c)).ToArray());
                
                // Validate low limit - must be 1000-99999
                if (lowShort != "OFF" && !string.IsNullOrEmpty(lowShort))
                {
                    if (!int.TryParse(lowShort, out int lowFreq) || lowFreq < 1000 || lowFreq > 99999)
                    {
                        MessageBox.Show($"Band {band.BandNumber}: Low limit must be between 1000 and 99999.", 
                            "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                
                // Validate high limit - must be 1000-99999
                if (highShort != "OFF" && !string.IsNullOrEmpty(highShort))
                {
                    if (!int.TryParse(highShort, out int highFreq) || highFreq < 1000 || highFreq > 99999)
                    {
                        MessageBox.Show($"Band {band.BandNumber}: High limit must be between 1000 and 99999.", 
                            "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                
                // Validate high > low only if both are numeric (not "OFF")
                if (lowShort != "OFF" && highShort != "OFF" && 
                    !string.IsNullOrEmpty(lowShort) && !string.IsNullOrEmpty(highShort))
                {
                    // Both values are already known to be digit-only and in range here. TryParse
                    // only guards the comparison, and equal values are rejected.
                    if (int.TryParse(lowShort, out int low) && int.TryParse(highShort, out int high))
                    {
                        if (low >= high)
                        {
                            MessageBox.Show($"Band {band.BandNumber}: High limit must be greater than low limit.", 
                                "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private void UpdateBandDataFromGrid()
        {
            for (int i = 0; i < bandsGrid.Rows.Count; i++)
            {
                var row = bandsGrid.Rows[i];
                var band = bandDataList[i];
                
                // Get values from the grid
                var lowValue = row.Cells[1].Value?.ToString() ?? "";
                var highValue = row.Cells[2].Value?.ToString() ?? "";
                
                // CRITICAL: Don't write back to data if the cell is empty - keeps old value in runtime data
                // This prevents old values from being flushed when grid multi-row edit triggers
                if (string.IsNullOrWhiteSpace(lowValue) || string.IsNullOrWhiteSpace(highValue))
                {
                    // Restore from original data if cell is empty
                    if (originalBandValues.TryGetValue(band.BandNumber, out var original))
                    {
                        band.LowLimit = original.Low;
                        band.HighLimit = original.High;
                    }
                    continue; // Skip updating this band's data from empty cells
                }
                
                // Strip non-numeric characters from values (allow flexible input like "20m", "17m", etc.)
                band.LowLimit = lowValue.ToUpper() == "OFF" ? "OFF" : new string(lowValue.Where(c => char.IsDigit(c)).ToArray());
                
                // Same for the high limit
                band.HighLimit = highValue.ToUpper() == "OFF" ? "OFF" : new string(highValue.Where(c => char.IsDigit(c)).ToArray());
            }
        }

        private void SaveBandSettings()
        {
            try
            {
                // Save to app startup directory
                string configPath = Path.Combine(Application.StartupPath, "configs", "band_settings_cache.txt");
                string configDir = Path.GetDirectoryName(configPath);
                
                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                List<string> saveLines = new List<string>();
                saveLines.Add("# Band Settings Cache File");
                saveLines.Add("# Format: BandNumber\tLowLimit\tHighLimit");
                saveLines.Add("");
                
                foreach (BandData band in bandDataList)
                {
                    saveLines.Add($"{band.BandNumber}\t{band.LowLimit}\t{band.HighLimit}");
                }
                
                // Rewrites the whole file each time, with three header lines followed by one
                // tab-separated line per band.
                File.WriteAllLines(configPath, saveLines);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>Store the current grid values as the last-known transceiver values
        /// (called when the form opens, after reads and after a successful write).</summary>
        private void CaptureOriginalBandValues()
        {
            originalBandValues.Clear();
            foreach (var band in bandDataList)
            {
                // Keyed by band number. A duplicate band number keeps the last entry's values.
                originalBandValues[band.BandNumber] = (band.LowLimit, band.HighLimit);
            }
        }

        /// <summary>Check whether the grid differs from the last-known transceiver values.</summary>
        private bool HasUnsentBandChanges()
        {
            // This rewrites bandDataList from the grid before comparing, so calling it has a side
            // effect on the data as well as answering the question.
            UpdateBandDataFromGrid();
            foreach (var band in bandDataList)
            {
                if (originalBandValues.TryGetValue(band.BandNumber, out var original))
                {
                    if (band.LowLimit != original.Low || band.HighLimit != original.High)
                    {
                        return true;
                    }
                }
                else
                {
                    // A band with no recorded original counts as changed, so its limits are
                    // treated as unsent.
                    return true;
                }
            }
            return false;
        }

        /// <summary>Revert every band back to its last-known transceiver value.</summary>
        private void RevertBandChangesToOriginal()
        {
            foreach (var band in bandDataList)
            {
                if (originalBandValues.TryGetValue(band.BandNumber, out var original))
                {
                    band.LowLimit = original.Low;
                    band.HighLimit = original.High;
                }
            }
            PopulateGrid();
        }

        private async void BandSettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Once we've shown our placeholder and called Close() ourselves, let the close go through
            if (isClosingInProgress)
            {
                // Close() from the finally block below raises FormClosing again. This lets that
                // second pass through only once the send has finished and readyToClose is set.
                e.Cancel = !readyToClose;
                if (readyToClose && comPortManager != null)
                    comPortManager.ConnectionStatusChanged -= ComPortManager_ConnectionStatusChanged;
                return;
            }
            
            // Cancel any in-progress read operation
            cancellationTokenSource?.Cancel();
            
            // Finish editing cells first
            if (bandsGrid.IsCurrentCellInEditMode)
            {
                // Commits a cell still being edited, so the unsent-changes check sees the typed
                // value.
                bandsGrid.EndEdit();
            }

            // If changes aren't sent to the radio yet, ask before closing
            if (comPortManager != null && comPortManager.IsConnected && HasUnsentBandChanges())
            {
                DialogResult result = MessageBox.Show(
                    "You have changes that have not been sent to the radio. Send them now before closing?",
                    "Send Changes To Radio?",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);

                if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

                if (result == DialogResult.Yes)
                {
                    // Validate before sending (same rules as the Write button)
                    if (!ValidateAllBands())
                    {
                        e.Cancel = true;
                        return;
                    }
                    
                    // Show the placeholder while the final send happens, then close cleanly
                    e.Cancel = true;
                    isClosingInProgress = true;
                    if (!IsDisposed)
                    {
                        subtitleLabel.Text = SendingSubtitleText;
                    }

                    try
                    {
                        bool sent = await SendBandSettingsToTransceiver();
                        
                        // Only touch UI/data if the form is still alive and the send went out
                        if (!IsDisposed && sent)
                        {
                            SaveBandSettings();
                            subtitleLabel.Text = SavedSuccessSubtitleText;
                            // Leaves the success text visible for a moment before the window
                            // closes.
                            await Task.Delay(900);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            MessageBox.Show($"Error saving changes before close: {UserErrorMessages.Friendly(ex)}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    finally
                    {
                        // Always allow the close to complete, even if the send failed or the form disposed mid-send
                        readyToClose = true;
                        if (!IsDisposed)
                        {
                            // This second Close() is the one that actually closes the form,
                            // guarded by isClosingInProgress and readyToClose.
                            Close();
                        }
                    }
                    return;
                }

                // DialogResult.No - discard the unsent changes (revert grid and data to last-known values)
                RevertBandChangesToOriginal();
            }

            // Clean up event subscriptions
            if (comPortManager != null)
            {
                // Without this, the manager would keep calling into a closed form on every
                // connection change.
                comPortManager.ConnectionStatusChanged -= ComPortManager_ConnectionStatusChanged;
            }
        }

        /// <summary>
        /// True only when every changed limit reached the radio; a failure has shown its error.
        /// </summary>
        private async Task<bool> SendBandSettingsToTransceiver()
        {
            // Cancel any previous operation
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            
            try
            {
                // Nothing is written and originalBandValues is left alone, so the changes still
                // count as unsent.
                if (comPortManager == null || !comPortManager.IsConnected) return false;

                // Send each band's settings to the transceiver (only changed values)
                int changedCount = 0;
                // The loop runs off the UI thread so the 300 ms gaps do not freeze the window. It
                // reads bandDataList and originalBandValues without locking, so neither must
                // change while it runs.
                await Task.Run(async () =>
                {
                    foreach (var band in bandDataList)
                    {
                        // Check for cancellation
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        
                        // Check if this band changed
                        bool lowChanged = true;
                        bool highChanged = true;
                        
                        // A band with no original entry sends both limits. Otherwise only the
                        // limit that differs is written, so an unchanged band costs no serial
                        // traffic. For example, one changed high limit means one command and a 300
                        // ms wait.
                        if (originalBandValues.TryGetValue(band.BandNumber, out var original))
                        {
                            lowChanged = band.LowLimit != original.Low;
                            highChanged = band.HighLimit != original.High;
                        }

                        // Send low limit if changed
                        if (lowChanged)
                        {
                            if (!comPortManager.WriteBandLimit(band.BandNumber, false, band.LowLimit))
                                throw new System.IO.IOException("The low limit of band " + band.BandNumber + " was not sent.");
                            changedCount++;
                            await Task.Delay(300); // Wait 300ms between commands for radio to process
                        }
                        
                        // Check for cancellation between commands
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        
                        // Send high limit if changed
                        if (highChanged)
                        {
                            if (!comPortManager.WriteBandLimit(band.BandNumber, true, band.HighLimit))
                                throw new System.IO.IOException("The high limit of band " + band.BandNumber + " was not sent.");
                            changedCount++;
                            await Task.Delay(300); // Wait 300ms between commands for radio to process
                        }
                    }
                });

                // Check one final time before updating UI
                if (token.IsCancellationRequested)
                {
                    // When cancelled, the originals are not updated, so any limits not yet written
                    // still compare as changed.
                    return false;
                }

                // Successful write - this grid content is now what the transceiver holds
                foreach (var band in bandDataList)
                {
                    // After this point, HasUnsentBandChanges returns false until the user edits
                    // again.
                    originalBandValues[band.BandNumber] = (band.LowLimit, band.HighLimit);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    MessageBox.Show($"Error sending settings to transceiver: {UserErrorMessages.Friendly(ex)}", "Communication Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
        }

        public async void LoadBandSettings()
        {
            try
            {
                // Check if COM port manager is connected
                if (comPortManager != null && comPortManager.IsConnected)
                {
                    // Load from transceiver
                    isLoadingFromTransceiver = true;
                    
                    // Reset grid display to "..." placeholders
                    if (InvokeRequired)
                        Invoke((MethodInvoker)(() => ClearGridForReading()));
                    else
                        ClearGridForReading();
                    
                    await ReadBandSettingsFromTransceiver();
                }
                else
                {
                    // Load from cache file
                    LoadFromCacheFile();
                }
            }
            catch (Exception)
            {
                // Silent fail - cache file is optional
            }
        }

        /// <summary>
        /// Only updates bands already in bandDataList. Unknown band numbers and lines with fewer
        /// than three tab-separated fields are skipped. The startup directory copy wins over the
        /// working-directory copy.
        /// </summary>
        private void LoadFromCacheFile()
        {
            try
            {
                // Try app startup directory first
                string cachePath = Path.Combine(Application.StartupPath, "configs", "band_settings_cache.txt");
                
                // Fallback to relative path if not found
                string relativePath = Path.Combine("configs", "band_settings_cache.txt");
                
                string actualPath = null;
                if (File.Exists(cachePath))
                {
                    actualPath = cachePath;
                }
                else if (File.Exists(relativePath))
                {
                    actualPath = relativePath;
                }
                
                if (actualPath != null && File.Exists(actualPath))
                {
                    var lines = File.ReadAllLines(actualPath);
                    
                        foreach (var line in lines)
                    {
                        // Skip comments and empty lines
                        if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
                            continue;

                        // Parse tab-delimited: BandNumber\tLowLimit\tHighLimit
                        var parts = line.Split('\t');
                        if (parts.Length >= 3)
                        {
                            if (int.TryParse(parts[0], out int bandNum))
                            {
                                // Find the corresponding band data
                                var bandData = bandDataList.FirstOrDefault(b => b.BandNumber == bandNum);
                                if (bandData != null)
                                {
                                    // Update band data values - convert Band 6 OFF to empty
                                    string lowLimit = (bandData.BandNumber == 6 && parts[1]?.ToUpper() == "OFF") ? "" : parts[1];
                                    string highLimit = (bandData.BandNumber == 6 && parts[2]?.ToUpper() == "OFF") ? "" : parts[2];
                                    
                                    bandData.LowLimit = lowLimit;
                                    bandData.HighLimit = highLimit;
                                    
                                    // Update grid
                                    UpdateGridCell(bandData.BandNumber, "LowLimit", lowLimit);
                                    UpdateGridCell(bandData.BandNumber, "HighLimit", highLimit);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silent fail - cache file is optional
            }
        }

        private async Task ReadBandSettingsFromTransceiver()
        {
            // Cancel any previous operation
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            
            // Snapshot the current band table so a failed/unresponsive radio can be rolled back
            var preReadValues = new Dictionary<int, (string low, string high)>(originalBandValues);
            
            try
            {
                isLoadingFromTransceiver = true;
                bool anyReadFailed = false;

                await Task.Run(async () =>
                {
                    // A short pause before the first request.
                    await Task.Delay(50); // Wait for port to clear
                    
                    foreach (var band in bandDataList)
                    {
                        // Checks IsDisposed as well, because the form can close mid-read without
                        // the token being cancelled.
                        if (token.IsCancellationRequested || IsDisposed)
                        {
                            break;
                        }
                        
                        // Read the band limits - if the radio doesn't reply, DO NOT overwrite
                        // what is already in the grid with an "OFF" fallback
                        var (lowLimit, highLimit, readOk) = comPortManager.ReadBandLimits(band.BandNumber);
                        // The loop stops at the first band that does not answer. Bands already
                        // read keep their new values until the rollback below replaces every band
                        // from the snapshot.
                        if (!readOk)
                        {
                            anyReadFailed = true;
                            break;
                        }

                        if (!IsDisposed)
                        {
                            // ReadBandLimits runs on a thread-pool thread, so band data, grid
                            // cells and originals are updated together on the UI thread.
                            Invoke((MethodInvoker)(() =>
                            {
                                // Update band data
                                band.LowLimit = (band.BandNumber == 6 && lowLimit?.ToUpper() == "OFF") ? "" : lowLimit;
                                band.HighLimit = (band.BandNumber == 6 && highLimit?.ToUpper() == "OFF") ? "" : highLimit;

                                UpdateGridCell(band.BandNumber, "LowLimit", band.LowLimit);
                                UpdateGridCell(band.BandNumber, "HighLimit", band.HighLimit);
                                
                                // Mirror the grid into originalBandValues immediately so a viewer
                                // closing the form right after a (possibly fast) read can save
                                // back exactly what was shown - never a stale snapshot
                                originalBandValues[band.BandNumber] = (band.LowLimit, band.HighLimit);
                            }));
                        }
                        
                        await Task.Delay(50); // Small delay between reads
                    }
                });

                // If any band never answered, put back what we had instead of writing placeholders
                if (anyReadFailed && !IsDisposed && !token.IsCancellationRequested)
                {
                    Invoke((MethodInvoker)(() =>
                    {
                        foreach (var band in bandDataList)
                        {
                            if (preReadValues.TryGetValue(band.BandNumber, out var prev))
                            {
                                // Restores both the data and the originals, so a failed read
                                // leaves neither the grid nor the change tracking altered.
                                band.LowLimit = prev.low;
                                band.HighLimit = prev.high;
                                originalBandValues[band.BandNumber] = prev;
                            }
                        }
                        PopulateGrid();

                        MessageBox.Show(
                            "The radio did not respond to the band settings request. The additional menus (EX079) are only active while the two encoders are held in at power-on - unlock them on the radio, then try Read again.\n\nThe band table has been left unchanged.",
                            "Bands Not Read", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    Invoke((MethodInvoker)(() => MessageBox.Show($"Error reading from transceiver: {UserErrorMessages.Friendly(ex)}", "Read Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            }
            finally
            {
                // Give the radio time to finish responding on the port
                await Task.Delay(50);
                
                // Re-enable change tracking
                if (!IsDisposed)
                {
                    // Compares against the snapshot taken before the read. A read that returns the
                    // same values, or a rolled-back read, does not raise SettingsChanged.
                    void finishRead()
                    {
                        isLoadingFromTransceiver = false;
                        
                        // Check if this read actually changed any values
                        bool readChanged = false;
                        foreach (var band in bandDataList)
                        {
                            if (preReadValues.TryGetValue(band.BandNumber, out var before))
                            {
                                if (before.low != band.LowLimit || before.high != band.HighLimit)
                                {
                                    readChanged = true;
                                    break;
                                }
                            }
                            else
                            {
                                // Band had no value before, now has one
                                readChanged = true;
                                break;
                            }
                        }
                        
                        // Only mark workspace dirty if read actually changed values
                        if (readChanged)
                        {
                            SettingsChanged?.Invoke();
                        }
                    }

                    // Marshal back onto the UI thread - the finally block may run on a thread-pool thread,
                    // and the event handler touches UI controls that require the UI thread.
                    if (InvokeRequired)
                        Invoke((MethodInvoker)finishRead);
                    else
                        finishRead();
                }
            }
        }
        
        // Synchronize data to WorkspaceDataModel
        public void SyncToWorkspace(WorkspaceDataModel workspaceData)
        {
            // BandLimits is assumed to be non-null when workspaceData is given.
            if (workspaceData == null)
            {
                return;
            }
            
            // Finish editing cells before update. Mono raises CellValueChanged, whose handler
            // syncs back here, while EndEdit is still committing; ending it again would recurse.
            if (bandsGrid.IsCurrentCellInEditMode && !isEndingEdit)
            {
                isEndingEdit = true;
                bandsGrid.EndEdit();
                isEndingEdit = false;
            }

            // Ensure memory variables are synced from grid first
            UpdateBandDataFromGrid();
            
            // Sync to workspace data
            workspaceData.BandLimits.Clear();
            foreach (var band in bandDataList)
            {
                // These are the same BandData instances the form keeps editing, so later edits are
                // visible through the workspace list.
                workspaceData.BandLimits.Add(band);
            }
        }
        
        private void ComPortManager_ConnectionStatusChanged(object sender, bool isConnected)
        {
            if (InvokeRequired)
            {
                // BeginInvoke does not block the manager's thread while the UI updates.
                BeginInvoke((Action)(() => UpdateReadWriteButtonStates(isConnected)));
                return;
            }
            UpdateReadWriteButtonStates(isConnected);
        }
        
        // Update Read and Write button enabled states based on connection
        private void UpdateReadWriteButtonStates(bool isConnected)
        {
            if (btnRead != null)
            {
                btnRead.Enabled = isConnected;
            }
            
            if (btnWrite != null)
            {
                btnWrite.Enabled = isConnected;
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Form settings
            this.Text = "Band Settings";
            this.Size = new Size(600, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = true;
            this.MaximizeBox = false;
            this.ShowIcon = false;
            this.BackColor = Color.WhiteSmoke;

            // Title label
            titleLabel = new Label
            {
                Text = "Transceiver Band Configuration",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                Size = new Size(560, 30),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = AnchorStyles.Top
            };
            this.Controls.Add(titleLabel);
            titleLabel.Location = new Point((this.ClientSize.Width - titleLabel.Width) / 2, 10);

            // Subtitle label
            subtitleLabel = new Label
            {
                Text = DefaultSubtitleText,
                Font = new Font("Segoe UI", 10f),
                Size = new Size(560, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = AnchorStyles.Top
            };
            this.Controls.Add(subtitleLabel);
            subtitleLabel.Location = new Point((this.ClientSize.Width - subtitleLabel.Width) / 2, 45);

            // Grid panel with black border
            gridPanel = new Panel
            {
                Size = new Size(564, 440),
                BackColor = Color.Black,
                Padding = new Padding(2),
                Anchor = AnchorStyles.Top
            };

            bandsGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToOrderColumns = false,
                ReadOnly = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = true,
                ColumnHeadersHeight = 40,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter,
            };
            bandsGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 255, 204); // Light yellow selection
            bandsGrid.DefaultCellStyle.SelectionForeColor = Color.Black;
            bandsGrid.DefaultCellStyle.Font = new Font("Segoe UI", 11f);
            bandsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            bandsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            
            // Column header styling
            bandsGrid.EnableHeadersVisualStyles = false;
            bandsGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
            bandsGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            bandsGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            bandsGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            bandsGrid.ColumnHeadersDefaultCellStyle.Padding = new Padding(0);

            // Ensure header shows borders
            bandsGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            // Disable visual styles to ensure selection properties work without override
            bandsGrid.EnableHeadersVisualStyles = false;
            
            // Don't change header colors on selection
            bandsGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.White;
            bandsGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.Black;

            gridPanel.Location = new Point((this.ClientSize.Width - gridPanel.Width) / 2, 105);

            this.Resize += (s, e) =>
            {
                gridPanel.Location = new Point((this.ClientSize.Width - gridPanel.Width) / 2, 105);
                titleLabel.Location = new Point((this.ClientSize.Width - titleLabel.Width) / 2, 10);
                subtitleLabel.Location = new Point((this.ClientSize.Width - subtitleLabel.Width) / 2, 45);
                
                // Center buttons
                int totalButtonsWidth = btnRead.Width + btnWrite.Width + 20;
                int buttonsStartX = (this.ClientSize.Width - totalButtonsWidth) / 2;
                int buttonsY = gridPanel.Bottom + 20;
                
                if (btnRead != null) btnRead.Location = new Point(buttonsStartX, buttonsY);
                if (btnWrite != null) btnWrite.Location = new Point(buttonsStartX + btnRead.Width + 20, buttonsY);
            };

            // Add columns
            bandsGrid.Columns.Add("Band", "BAND");
            bandsGrid.Columns.Add("LowLimit", "LOW LIMIT");
            bandsGrid.Columns.Add("HighLimit", "HIGH LIMIT");

            // Header alignment
            bandsGrid.Columns[0].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            bandsGrid.Columns[1].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            bandsGrid.Columns[2].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // Force header backgrounds to stay white even when selected
            bandsGrid.Columns[0].HeaderCell.Style.BackColor = Color.White;
            bandsGrid.Columns[0].HeaderCell.Style.ForeColor = Color.Black;
            bandsGrid.Columns[1].HeaderCell.Style.BackColor = Color.White;
            bandsGrid.Columns[1].HeaderCell.Style.ForeColor = Color.Black;
            bandsGrid.Columns[2].HeaderCell.Style.BackColor = Color.White;
            bandsGrid.Columns[2].HeaderCell.Style.ForeColor = Color.Black;

            // Set column widths (percentage-based)
            bandsGrid.Columns[0].FillWeight = 20;  // BAND
            bandsGrid.Columns[1].FillWeight = 40;  // LOW LIMIT
            bandsGrid.Columns[2].FillWeight = 40;  // HIGH LIMIT
            
            // Ensure columns are NOT sortable
            bandsGrid.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
            bandsGrid.Columns[1].SortMode = DataGridViewColumnSortMode.NotSortable;
            bandsGrid.Columns[2].SortMode = DataGridViewColumnSortMode.NotSortable;

            // Set column editability (individual column control)
            bandsGrid.Columns[0].ReadOnly = true;   // BAND - always read-only
            bandsGrid.Columns[1].ReadOnly = false;  // LOW LIMIT - editable by default
            bandsGrid.Columns[2].ReadOnly = false;  // HIGH LIMIT - editable by default

            // Cell formatting, parsing, validation and change handlers
            bandsGrid.CellFormatting += BandsGrid_CellFormatting;
            bandsGrid.CellParsing += BandsGrid_CellParsing;
            bandsGrid.CellValidating += BandsGrid_CellValidating;
            bandsGrid.CellValueChanged += BandsGrid_CellValueChanged;

            gridPanel.Controls.Add(bandsGrid);
            this.Controls.Add(gridPanel);

            // Bottom buttons
            btnRead = CreateButton("Read", Color.FromArgb(40, 167, 69), Color.White);
            btnRead.Click += BtnRead_Click;
            this.Controls.Add(btnRead);

            btnWrite = CreateButton("Write", Color.FromArgb(220, 53, 69), Color.White);
            btnWrite.Click += BtnWrite_Click;
            this.Controls.Add(btnWrite);
            
            // Center buttons
            int totalButtonsWidth = btnRead.Width + btnWrite.Width + 20;
            int startButtonX = (this.ClientSize.Width - totalButtonsWidth) / 2;
            int buttonY = gridPanel.Bottom + 20;

            btnRead.Location = new Point(startButtonX, buttonY);
            btnWrite.Location = new Point(startButtonX + btnRead.Width + 20, buttonY);

            this.ResumeLayout(false);
        }

        private Button CreateButton(string text, Color bg, Color fg)
        {
            var btn = new Button
            {
                Text = text,
                BackColor = bg,
                ForeColor = fg,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                Size = new Size(120, 42),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };

            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(bg, 0.15f);
            btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(bg, 0.1f);
            // Disabled buttons switch to black text. The click handlers set white again directly
            // after a successful read.
            btn.EnabledChanged += (s, e) => btn.ForeColor = btn.Enabled ? fg : Color.Black;
            return btn;
        }

        private void PopulateGrid()
        {
            bandsGrid.Rows.Clear();

            foreach (var band in bandDataList)
            {
                int rowIndex = bandsGrid.Rows.Add();
                var row = bandsGrid.Rows[rowIndex];

                // Band column
                row.Cells[0].Value = band.BandNumber.ToString();
                row.Cells[0].Style.BackColor = Color.White; // Keep band column white
                row.Cells[0].Style.Font = new Font("Segoe UI", 11f, FontStyle.Bold);

                    // Low limit - create editable cell with fixed style
                row.Cells[1].Value = band.LowLimit;
                ConfigureCellForBand(row.Cells[1], band);
                    
                    // High limit - create editable cell with fixed style
                row.Cells[2].Value = band.HighLimit;
                ConfigureCellForBand(row.Cells[2], band);
            }

            // Set row height for all rows
            foreach (DataGridViewRow row in bandsGrid.Rows)
            {
                // Row height is fixed because AutoSizeRowsMode is None.
                row.Height = 36;
            }
        }
        
        private void ConfigureCellForBand(DataGridViewCell cell, BandData band)
        {
            // IMPORTANT: Replace cell with new one to guarantee clean editing state
            DataGridViewTextBoxCell newCell = new DataGridViewTextBoxCell();
            newCell.Value = cell.Value;
            // Replacing the cell object drops any per-cell state from an earlier grid.
            bandsGrid[cell.ColumnIndex, cell.RowIndex] = newCell;
        }

        private void BandsGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex >= 0 && e.RowIndex >= 0)
            {
                var column = bandsGrid.Columns[e.ColumnIndex];
                
                // Only apply to Low Limit and High Limit columns
                if (column.Name == "LowLimit" || column.Name == "HighLimit")
                {
                    // Highlight cells holding "OFF"
                    if (e.Value != null && e.Value.ToString() == "OFF")
                    {
                        // Styled OFF cell
                        e.CellStyle.BackColor = Color.LightCoral;
                        e.CellStyle.ForeColor = Color.White;
                        e.CellStyle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
                        
                        // CRITICAL: Keep custom red selection color - don't change when selected
                        e.CellStyle.SelectionBackColor = Color.LightCoral;
                        e.CellStyle.SelectionForeColor = Color.White;
                    }
                    else
                    {
                        // Normal cell
                        e.CellStyle.BackColor = Color.White;
                        e.CellStyle.ForeColor = Color.Black;
                        e.CellStyle.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
                        
                        // CRITICAL: Keep custom white selection color - don't change to Windows blue
                        e.CellStyle.SelectionBackColor = Color.White;
                        e.CellStyle.SelectionForeColor = Color.Black;
                    }
                }
            }
        }

        private void BandsGrid_CellParsing(object sender, DataGridViewCellParsingEventArgs e)
        {
            // NOTE: Only "OFF" and in-range numbers are normalized here; digit cleaning of
            // other input happens in BandsGrid_CellValueChanged
            
            // Nothing to parse while the limit columns are locked
            if (bandsGrid.Columns["LowLimit"].ReadOnly)
            {
                return;
            }
            
            if (e.ColumnIndex >= 0 && e.RowIndex >= 0)
            {
                var column = bandsGrid.Columns[e.ColumnIndex];
                
                // Keep minimal parsing logic - Only applies to limit columns
                if (column.Name == "LowLimit" || column.Name == "HighLimit")
                {
                    if (e.Value != null)
                    {
                        string value = e.Value.ToString().Trim();
                        
                        // Strip spaces, handle OFF vs empty
                        if (value.ToUpper() == "OFF")
                        {
                            e.Value = "OFF";
                            e.ParsingApplied = true;
                        }
                        else if (int.TryParse(value, out int intVal) && intVal >= 1000 && intVal <= 99999)
                        {
                            // Normalises an in-range value such as " 02500 " to "2500". Values out
                            // of range or containing other characters are left as typed for
                            // validation.
                            e.Value = intVal.ToString(); // Store just the number (1000-99999)
                            e.ParsingApplied = true;
                        }
                        // Let validation in CellValidating handle invalid entries
                    }
                }
            }
        }

        private void BandsGrid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Skip validation if loading from transceiver (values are pre-validated)
            if (isLoadingFromTransceiver) return;
            
            // Skip validation while the limit columns are locked
            if (bandsGrid.Columns["LowLimit"].ReadOnly)
            {
                return;
            }
            
            if (e.ColumnIndex >= 0 && e.RowIndex >= 0)
            {
                var column = bandsGrid.Columns[e.ColumnIndex];
                
                // Keep minimal validation - Only applies to limit columns
                if (column.Name == "LowLimit" || column.Name == "HighLimit")
                {
                    string inputValue = e.FormattedValue?.ToString()?.Trim() ?? "";
                    
                    // Get band info from the band data
                    BandData band = bandDataList[e.RowIndex];
                    
                    // Band 6 cannot be OFF (required for automation) - BLOCK this
                    if (band.BandNumber == 6 && inputValue.ToUpper() == "OFF")
                    {
                        e.Cancel = true;
                        // Empty is allowed here but refused by ValidateAllBands on Write.
                        MessageBox.Show("Band 6 limits cannot be set to 'OFF'. You can leave them empty, or enter a frequency value between 1000 and 99999.", 
                            "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    
                    // Validate numeric values if entered (1000-99999 range)
                    if (!string.IsNullOrWhiteSpace(inputValue) && inputValue.ToUpper() != "OFF")
                    {
                        // Extract numbers (allows partial input like "2" for typing "225")
                        string cleanedValue = new string(inputValue.Where(c => char.IsDigit(c)).ToArray());
                        
                        if (cleanedValue.Length == 0 || !int.TryParse(cleanedValue, out _))
                        {
                            // Invalid input - cancel
                            e.Cancel = true;
                            string allowedType = band.CanBeOff ? "a positive number or 'OFF'" : "a positive number";
                            MessageBox.Show($"Please enter {allowedType}.", "Invalid Input", 
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        
                        // Parse the cleaned value
                        int.TryParse(new string(inputValue.Where(c => char.IsDigit(c)).ToArray()), out int parsedValue);
                        
                        if (parsedValue < 1000)
                        {
                            // Below 1000 - invalid
                            e.Cancel = true;
                            MessageBox.Show("Frequency value must be between 1000 and 99999.", "Invalid Range", 
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        
                        if (parsedValue > 99999)
                        {
                            // Above 99999 - invalid
                            e.Cancel = true;
                            MessageBox.Show("Frequency value must be between 1000 and 99999.", "Invalid Range", 
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        
                        // Validate high > low if both are numeric and high is set
                        if (column.Name == "HighLimit")
                        {
                            string lowValue = bandsGrid.Rows[e.RowIndex].Cells["LowLimit"].Value?.ToString() ?? "";
                            // The other cell is parsed raw, without digit stripping, so a value
                            // like "20m" there skips the cross check. ValidateAllBands catches it
                            // on Write.
                            if (lowValue.ToUpper() != "OFF" && int.TryParse(lowValue, out int lowParsed))
                            {
                                if (parsedValue <= lowParsed)
                                {
                                    e.Cancel = true;
                                    MessageBox.Show("High limit must be greater than low limit.", "Validation Error", 
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    return;
                                }
                            }
                        }
                        // Similar validation for LowLimit vs HighLimit
                        else if (column.Name == "LowLimit")
                        {
                            string highValue = bandsGrid.Rows[e.RowIndex].Cells["HighLimit"].Value?.ToString() ?? "";
                            if (highValue.ToUpper() != "OFF" && int.TryParse(highValue, out int highParsed))
                            {
                                if (parsedValue >= highParsed)
                                {
                                    e.Cancel = true;
                                    MessageBox.Show("Low limit must be less than high limit.", "Validation Error", 
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void BandsGrid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Only mark as changed if the value actually changed
            bool markAsChanged = false;
            
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                var column = bandsGrid.Columns[e.ColumnIndex];
                
                // Apply cleaning ONLY to the single cell that just had its value changed
                if (column.Name == "LowLimit" || column.Name == "HighLimit")
                {
                    var row = bandsGrid.Rows[e.RowIndex];
                    BandData band = bandDataList[e.RowIndex];
                    
                    // Clean the single cell value using robust validation logic. We use silence/ignore
                    // parsing instead of e.Value mutations so DataGridView's internal state stays intact.
                    string cellValue = row.Cells[e.ColumnIndex].Value?.ToString()?.Trim() ?? "";
                    
                    if (cellValue.ToUpper() != "OFF" && !string.IsNullOrWhiteSpace(cellValue))
                    {
                        string cleanedValue = new string(cellValue.Where(c => char.IsDigit(c)).ToArray());
                        if (cleanedValue != cellValue)
                        {
                            // Temporarily unsubscribe to avoid infinite loop, update cell, resubscribe
                            bandsGrid.CellValueChanged -= BandsGrid_CellValueChanged;
                            row.Cells[e.ColumnIndex].Value = cleanedValue;
                            bandsGrid.CellValueChanged += BandsGrid_CellValueChanged;
                            cellValue = cleanedValue;
                        }
                    }
                    
                    // Apply "cannot be OFF" logic
                    if (band.CanBeOff && cellValue.ToUpper() == "OFF")
                    {
                        // If this limit is OFF, and band can be off, force the other limit to OFF too.
                        int otherColIndex = (e.ColumnIndex == 1) ? 2 : 1;
                        string otherVal = row.Cells[otherColIndex].Value?.ToString()?.Trim() ?? "";
                        if (otherVal.ToUpper() != "OFF")
                        {
                            row.Cells[otherColIndex].Value = "OFF";
                            if (column.Name == "LowLimit")
                                band.HighLimit = "OFF";
                            else
                                band.LowLimit = "OFF";
                        }
                    }

                    // Evaluate whether any change occurred compared with original loaded state
                    string lowVal = row.Cells["LowLimit"].Value?.ToString()?.Trim() ?? "";
                    string highVal = row.Cells["HighLimit"].Value?.ToString()?.Trim() ?? "";

                    if (originalBandValues.TryGetValue(band.BandNumber, out var original))
                    {
                        // Compares the trimmed cell text with the last-known radio values. Editing
                        // a value back to the original does not mark the workspace dirty.
                        markAsChanged = (lowVal != original.Low || highVal != original.High);
                    }
                    else
                    {
                        markAsChanged = true; // New bands always count as changes
                    }
                }
            }
            
            // Fire change event so parent form can mark as dirty ONLY if not loading and value changed
            if (!isLoadingFromTransceiver && markAsChanged)
            {
                SettingsChanged?.Invoke();
            }
        }

        private void SetGridEditable(bool editable)
        {
            // Individual column control - keep BAND column always read-only
            // LOW LIMIT (column 1) and HIGH LIMIT (column 2) control editability
            bandsGrid.Columns["LowLimit"].ReadOnly = !editable;
            // The BAND column stays read-only in both states.
            bandsGrid.Columns["HighLimit"].ReadOnly = !editable;
        }

        private void ClearGridForReading()
        {
            // Show "..." placeholders while reading
            foreach (DataGridViewRow row in bandsGrid.Rows)
            {
                // Set "..." template values - these will be overwritten by transceiver response
                row.Cells["LowLimit"].Value = "...";
                row.Cells["HighLimit"].Value = "...";
            }
            // Force grid refresh
            bandsGrid.Refresh();
        }

        private void UpdateGridCell(int bandNumber, string columnName, string value)
        {
            // Safety: always run on the UI thread (this is called from async transceiver reads)
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)(() => UpdateGridCell(bandNumber, columnName, value)));
                return;
            }
            
            // Find the row with matching band number
            foreach (DataGridViewRow row in bandsGrid.Rows)
            {
                // Rows are matched by the text in the Band column, so a band number missing from
                // the grid is ignored.
                if (row.Cells["Band"].Value?.ToString() == bandNumber.ToString())
                {
                    // Update the cell
                    row.Cells[columnName].Value = value;
                    
                    bandsGrid.InvalidateRow(row.Index);
                    break;
                }
            }
        }
    }
}
