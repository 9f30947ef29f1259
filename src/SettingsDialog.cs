/*
 * Declares the form's fields and builds the dialog, and bridges the grid to the workspace model
 * and to the radio. Construction subscribes to the port, builds the UI, applies a workspace and
 * loads the controls, which captures the baselines. originalParameterValues, keyed by row number,
 * holds those baselines and drives every "changed" decision. Workspace sync writes rows 1 to 3 to
 * DeviceInfo and the other rows to ServiceSettings. The write helpers encode EX commands with
 * per-menu widths, and two maps convert 210U values between the grid and the radio.
 */
using PasscodeGen.Controls.CustomControls;
using PasscodeGen.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PasscodeGen.Models;
using static PasscodeGen.Models.SettingsDataModel;

namespace PasscodeGen
{
    public partial class SettingsDialog : Form
    {
        /// <summary>
        /// Set by the first StartCommandQueueProcessor call and cleared only when its loop throws.
        /// </summary>
        private bool _isQueueProcessorRunning;
        private DataGridView settingsGrid;
        private FormWindowState lastWindowState;
        private Button btnFormat;
        private Button btnRead;
        private Button btnSendToRadio;
        private Panel writeBar;
        private Label titleLabel;
        private Label subtitleLabel;
        private Label installedOptionsLabel;
        private TextBox installedOptionsTextBox;
        /// <summary>
        /// A relative path, so the file is looked up under the process's current working directory.
        /// </summary>
        private static readonly string SETTINGS_FILE = Path.Combine("configs", "settings.txt");
        private static readonly string INSTALLED_OPTIONS_FILE = Path.Combine("configs", "installed_options.txt");
        /// <summary>
        /// May be null when the dialog opens without a port; every use checks for it.
        /// </summary>
        private readonly ComPortManager comPortManager;
        /// <summary>
        /// Waiter for ReadParameterValueAsync. Only one read of each kind is outstanding, and a new
        /// read replaces the field.
        /// </summary>
        private TaskCompletionSource<int> pendingResponse;
        private bool controlsInitialized;
        /// <summary>
        /// Waiter for ReadTransceiverParameterValueAsync, completed with an int or a double by
        /// ParseParameterResponse.
        /// </summary>
        private TaskCompletionSource<object> pendingResponseObject;
        /// <summary>
        /// True while code sets controls, so their change handlers do not send values back to the
        /// radio.
        /// </summary>
        private bool suppressParameterCommands;
        /// <summary>
        /// Guards SyncToWorkspace's EndEdit against re-entry.
        /// </summary>
        private bool isEndingEdit;
        /// <summary>
        /// True while a number typed into a box is written to its cell. Reading the box's Value
        /// then would rewrite the text being typed, so the cell holds the current value.
        /// </summary>
        private bool isTypingInBox;
        /// <summary>
        /// True during a Read. UpdateParameterControl records baselines only while it is set, and
        /// cell edits then raise no SettingsChanged.
        /// </summary>
        private bool isReadingOperation;
        /// <summary>
        /// Suppresses SettingsChanged while the options box is filled from a workspace.
        /// </summary>
        private bool suppressInstalledOptionsEvent;
        /// <summary>
        /// Replaced on each Read; the read's finally acts only when it still holds its own source.
        /// </summary>
        private CancellationTokenSource readCancellationTokenSource;
        /// <summary>
        /// Together these two flags split closing-with-send into a cancelled first pass and a final
        /// second pass.
        /// </summary>
        private bool isClosingInProgress;
        private bool readyToClose;
        private const string SendingSubtitleText = "Sending to the radio - please wait, do not close this window...";
        private const string SavedSuccessSubtitleText = "Settings saved successfully.";

        public event Action SettingsChanged;
        public string SerialNumber { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        /// <summary>
        /// ReadParameterValue resets it before each request; the generic integer branch of
        /// ParseParameterResponse sets it.
        /// </summary>
        private ManualResetEvent responseReceived = new ManualResetEvent(false);
        /// <summary>
        /// The last signed integer decoded, which ReadParameterValue returns.
        /// </summary>
        private int receivedValue = -1;
        /// <summary>
        /// Latest unsent slider value per name. It is written on the UI thread and drained by the
        /// queue loop, hence concurrent.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _pendingValues = new ConcurrentDictionary<string, int>();
        private readonly Dictionary<string, EditorRowProperties> rowProperties = new Dictionary<string, EditorRowProperties>();
        /// <summary>
        /// Row number to value text, in the form GetCurrentValueFromRow returns, so comparisons
        /// match exactly.
        /// </summary>
        private Dictionary<string, string> originalParameterValues = new Dictionary<string, string>();
        /// <summary>
        /// The unterminated tail of incoming text, kept until its ';' arrives.
        /// </summary>
        private string responseBuffer = "";
        /// <summary>
        /// Digits in the first reply per menu, for example 2 for "05", used to pad writes.
        /// </summary>
        private Dictionary<string, int> menuDigitCounts = new Dictionary<string, int>();
        private List<string> selectedParametersForPrinting = new List<string>();
        private List<string> lastReadParameters = new List<string>();
        /// <summary>
        /// Whether a control should show when its cell is visible. RepositionHostedControls reads
        /// it after scrolling.
        /// </summary>
        private readonly Dictionary<Control, bool> controlIntendedVisibility = new Dictionary<Control, bool>();

        /// <summary>
        /// Radio coefficient to grid value for 210U: -10 is 12, -7 is 13, 5 is 14, 10 is 15. The
        /// map below must stay its exact inverse.
        /// </summary>
        private Dictionary<int, int> coeffTo210VMap = new Dictionary<int, int>
        {
            { -10, 12 }, { -7, 13 }, { 5, 14 }, { 10, 15 }
        };

        /// <summary>
        /// Grid value to radio coefficient for 210U; a value outside 12 to 15 is not sent.
        /// </summary>
        private Dictionary<int, int> valueTo210VCoeffMap = new Dictionary<int, int>
        {
            { 12, -10 }, { 13, -7 }, { 14, 5 }, { 15, 10 }
        };

        /// <summary>
        /// Subscribes to the port and builds the UI. The change handler is attached after the first
        /// fill, so the initial rows raise no SettingsChanged. The workspace loads before
        /// UnlockAndLoadControls, so its values reach the controls and become the baselines.
        /// </summary>
        public SettingsDialog(ComPortManager comPortMgr = null, WorkspaceDataModel workspaceData = null)
        {
            comPortManager = comPortMgr;
            if (comPortManager != null)
            {
                comPortManager.DataReceived += ComPortManager_DataReceived;
                comPortManager.ConnectionStatusChanged += ComPortManager_ConnectionStatusChanged;
            }
            InitializeComponent();
            ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
            if (settingsGrid != null)
            {
                settingsGrid.CellValueChanged += (s, e) => {
                    if (e.RowIndex >= 0)
                    {
                        // An edit to the first two rows' initial value re-runs the
                        // duplicate-serial check.
                        if (e.RowIndex <= 1 && e.ColumnIndex == 3)
                            ValidateSerialNumbers();
                        if (e.ColumnIndex == 1 || e.ColumnIndex == 2 || e.ColumnIndex == 3 || e.ColumnIndex == 4)
                        {
                            if (!isReadingOperation)
                            {
                                var row = settingsGrid.Rows[e.RowIndex];
                                string rowNum = row.Cells["No"].Value?.ToString();
                                string currentValue = GetCurrentValueFromRow(row);
                                // SettingsChanged fires when the row has no number, has no
                                // baseline or differs from it.
                                if (string.IsNullOrEmpty(rowNum) || !originalParameterValues.TryGetValue(rowNum, out string originalValue) || currentValue != originalValue)
                                    SettingsChanged?.Invoke();
                            }
                        }
                    }
                };
            }
            if (workspaceData != null)
                LoadFromWorkspace(workspaceData);
            UnlockAndLoadControls();
            UpdateReadWriteButtonStates(comPortManager != null && comPortManager.IsConnected);
        }

        /// <summary>
        /// The event may arrive off the UI thread, so the button update is posted to it.
        /// </summary>
        private void ComPortManager_ConnectionStatusChanged(object sender, bool isConnected)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateReadWriteButtonStates(isConnected)));
                return;
            }
            UpdateReadWriteButtonStates(isConnected);
        }

        private void UpdateReadWriteButtonStates(bool isConnected)
        {
            if (btnRead != null)
                btnRead.Enabled = isConnected;
            if (btnSendToRadio != null)
                btnSendToRadio.Enabled = isConnected;
        }

        /// <summary>
        /// A workspace with a null DeviceInfo leaves the device rows as they are. Serial goes to
        /// row 0, uP serial to row 1, firmware to row 2.
        /// </summary>
        public void LoadFromWorkspace(WorkspaceDataModel workspaceData)
        {
            if (workspaceData == null) return;
            if (!string.IsNullOrEmpty(workspaceData.DeviceInfo?.SerialNumber))
            {
                if (settingsGrid.Rows.Count > 0)
                    settingsGrid.Rows[0].Cells[3].Value = workspaceData.DeviceInfo.SerialNumber;
                SerialNumber = workspaceData.DeviceInfo.SerialNumber;
            }
            if (!string.IsNullOrEmpty(workspaceData.DeviceInfo?.UpSerialNumber) && settingsGrid.Rows.Count > 1)
                settingsGrid.Rows[1].Cells[3].Value = workspaceData.DeviceInfo.UpSerialNumber;
            if (!string.IsNullOrEmpty(workspaceData.DeviceInfo?.FirmwareVersion))
            {
                if (settingsGrid.Rows.Count > 2)
                    settingsGrid.Rows[2].Cells[3].Value = workspaceData.DeviceInfo.FirmwareVersion;
                FirmwareVersion = workspaceData.DeviceInfo.FirmwareVersion;
            }
            if (workspaceData.DeviceInfo != null && installedOptionsTextBox != null)
            {
                // The flag stops the text assignment from raising SettingsChanged; an empty
                // options value loads the default list.
                suppressInstalledOptionsEvent = true;
                try
                {
                    var opts = workspaceData.DeviceInfo.InstalledOptions;
                    if (string.IsNullOrEmpty(opts))
                        opts = "ATU; BPF160/60m; 2.8kHz/2.3kHz; NB; AF; USB_AUD; TitaniumFP; EU BANDS/US BANDS";
                    installedOptionsTextBox.Text = opts;
                    installedOptionsTextBox.ForeColor = Color.Black;
                }
                finally
                {
                    suppressInstalledOptionsEvent = false;
                }
            }
            if (workspaceData.ServiceSettings != null && workspaceData.ServiceSettings.Count > 0)
            {
                foreach (var param in workspaceData.ServiceSettings)
                {
                    // Each saved parameter goes to its best-matching row, and both its initial and
                    // new values are copied.
                    var row = FindBestMatchingRow(param);
                    if (row != null)
                    {
                        row.Cells["InitialValue"].Value = param.InitialValue;
                        row.Cells["NewValue"].Value = param.NewValue;
                        string paramName = row.Cells["Parameter"].Value?.ToString();
                        if (!string.IsNullOrEmpty(paramName) && !string.IsNullOrWhiteSpace(param.InitialValue))
                            UpdateParameterControlFromFile(paramName, param.InitialValue);
                    }
                }
            }

            // During construction this is skipped; UnlockAndLoadControls captures the baselines
            // afterwards.
            if (controlsInitialized)
                CaptureAllParameterBaselines();
        }

        /// <summary>
        /// Records the current value of every visible numbered row as its baseline; hidden rows
        /// keep their old one.
        /// </summary>
        private void CaptureAllParameterBaselines()
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow && row.Visible)
                {
                    string num = row.Cells["No"].Value?.ToString();
                    if (!string.IsNullOrEmpty(num))
                        originalParameterValues[num] = GetCurrentValueFromRow(row);
                }
            }
        }

        /// <summary>
        /// Finds the row for a saved parameter in five passes, returning the first hit. The passes
        /// are: exact Id against "No"; exact name, ignoring case; exact description; name
        /// containment when the name is longer than 2 characters; description containment when it
        /// is longer than 5. For example, the name "S-FuL cal" contains "S-FuL" and matches in the
        /// fourth pass. Null when nothing matches.
        /// </summary>
        private DataGridViewRow FindBestMatchingRow(SettingsDataModel.Parameter p)
        {
            if (p == null) return null;
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    string rowNo = row.Cells["No"].Value?.ToString();
                    if (!string.IsNullOrEmpty(rowNo) && rowNo == p.Id)
                        return row;
                }
            }

            string pName = p.Name?.Trim();
            if (!string.IsNullOrEmpty(pName))
            {
                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string rowParam = row.Cells["Parameter"].Value?.ToString()?.Trim();
                        if (string.Equals(rowParam, pName, StringComparison.OrdinalIgnoreCase))
                            return row;
                    }
                }
            }

            string pDesc = p.Description?.Trim();
            if (!string.IsNullOrEmpty(pDesc))
            {
                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string rowDesc = row.Cells["Description"].Value?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(rowDesc) && string.Equals(rowDesc, pDesc, StringComparison.OrdinalIgnoreCase))
                            return row;
                    }
                }
            }

            if (!string.IsNullOrEmpty(pName) && pName.Length > 2)
            {
                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string rowParam = row.Cells["Parameter"].Value?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(rowParam) &&
                            (rowParam.IndexOf(pName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                             pName.IndexOf(rowParam, StringComparison.OrdinalIgnoreCase) >= 0))
                            return row;
                    }
                }
            }

            if (!string.IsNullOrEmpty(pDesc) && pDesc.Length > 5)
            {
                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string rowDesc = row.Cells["Description"].Value?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(rowDesc) &&
                            (rowDesc.IndexOf(pDesc, StringComparison.OrdinalIgnoreCase) >= 0 ||
                             pDesc.IndexOf(rowDesc, StringComparison.OrdinalIgnoreCase) >= 0))
                            return row;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The serial goes to the second row (index 1) and the firmware to the third. An empty
        /// value leaves its cell as is but still replaces the property.
        /// </summary>
        public void UpdateDeviceInfo(string serialNumber, string firmwareVersion)
        {
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            
            if (settingsGrid != null)
            {
                if (settingsGrid.Rows.Count > 1 && !string.IsNullOrEmpty(serialNumber))
                    settingsGrid.Rows[1].Cells[3].Value = serialNumber;
                
                if (settingsGrid.Rows.Count > 2 && !string.IsNullOrEmpty(firmwareVersion))
                    settingsGrid.Rows[2].Cells[3].Value = firmwareVersion;
            }
        }

        /// <summary>
        /// Writes the grid into the workspace; DeviceInfo and ServiceSettings must not be null. The
        /// placeholder options text is stored as empty. Rows 1 to 3 set DeviceInfo from their
        /// initial values, and ServiceSettings is rebuilt from the other rows with line breaks
        /// flattened.
        /// </summary>
        public void SyncToWorkspace(WorkspaceDataModel workspaceData)
        {
            if (workspaceData == null) return;
            // Commits a pending cell edit so the value being typed is included. Mono raises
            // CellValueChanged, whose handler syncs back here, while EndEdit is still committing;
            // ending it again would recurse.
            if (settingsGrid.IsCurrentCellInEditMode && !isEndingEdit)
            {
                isEndingEdit = true;
                settingsGrid.EndEdit();
                isEndingEdit = false;
            }
            string opts = "";
            if (installedOptionsTextBox != null && !string.IsNullOrWhiteSpace(installedOptionsTextBox.Text) && installedOptionsTextBox.Text != "Enter installed options details here...")
            {
                opts = installedOptionsTextBox.Text.Trim();
            }
            workspaceData.DeviceInfo.InstalledOptions = opts;
            workspaceData.ServiceSettings.Clear();
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    string num = row.Cells["No"].Value?.ToString() ?? "";
                    string initialVal = row.Cells["InitialValue"].Value?.ToString() ?? "";

                    if (num == "1")
                    {
                        workspaceData.DeviceInfo.SerialNumber = initialVal;
                    }
                    else if (num == "2")
                    {
                        workspaceData.DeviceInfo.UpSerialNumber = initialVal;
                    }
                    else if (num == "3")
                    {
                        workspaceData.DeviceInfo.FirmwareVersion = initialVal;
                    }
                    else
                    {
                        SettingsDataModel.Parameter p = new SettingsDataModel.Parameter
                        {
                            Id = num,
                            Name = row.Cells["Parameter"].Value?.ToString() ?? "",
                            Description = (row.Cells["Description"].Value?.ToString() ?? "").Replace("\r\n", " ").Replace("\n", " "),
                            InitialValue = initialVal,
                            NewValue = row.Cells["NewValue"].Value?.ToString() ?? ""
                        };
                        workspaceData.ServiceSettings.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Makes a fixed 120×42 flat button that paints its own background and centered text. When
        /// disabled its text turns black. EnabledChanged forces a repaint so that color change
        /// appears at once.
        /// </summary>
        private Button CreateButton(string text, Color bg, Color fg)
        {
            var btn = new Button
            {
                Text = text,
                BackColor = bg,
                ForeColor = fg,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Size = new Size(120, 42),
                MinimumSize = new Size(120, 42),
                MaximumSize = new Size(120, 42),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(bg, 0.15f);
            btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(bg, 0.1f);
            btn.Paint += (s, e) => {
                var button = (Button)s;
                using (var b = new System.Drawing.SolidBrush(button.BackColor))
                    e.Graphics.FillRectangle(b, button.ClientRectangle);
                TextRenderer.DrawText(
                    e.Graphics,
                    button.Text,
                    button.Font,
                    button.ClientRectangle,
                    button.Enabled ? fg : Color.Black,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.NoPadding
                );
            };
            btn.EnabledChanged += (s, e) => { btn.Invalidate(); };
            return btn;
        }

        /// <summary>
        /// Encodes and sends one value from its grid text, then pauses 150 ms. True only when
        /// SendData reports success. Floating-point text parses in the current culture, so "1.50"
        /// in a dot culture sends "0150".
        /// </summary>
        private bool SendParameterToRadio(string parameterName, string value)
        {
            if (string.IsNullOrEmpty(parameterName) || string.IsNullOrEmpty(value)) return false;
            string menuNumber = GetMenuNumberForParameter(parameterName);
            if (string.IsNullOrEmpty(menuNumber)) return false;
            string commandToSend = "";
            if (IsFloatingPointParameter(parameterName))
            {
                if (double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double dVal))
                {
                    string encodedValue = EncodeFloatingPointValue(dVal);
                    commandToSend = "EX" + menuNumber + "0000" + encodedValue + ";";
                }
            }
            else
            {
                if (int.TryParse(value, out int intVal))
                {
                    // The 210U row's grid value is mapped to the radio value, e.g. 13 -> -7.
                    if (menuNumber == "080" && parameterName == "210U")
                    {
                        // 13 becomes -7, which then encodes as "0-7" in the 080 branch.
                        if (valueTo210VCoeffMap.TryGetValue(intVal, out int mappedCoeff))
                            intVal = mappedCoeff;
                        else
                            return false;
                    }

                    if (menuNumber == "070" || menuNumber == "072" || menuNumber == "073" || menuNumber == "074" || menuNumber == "078" || menuNumber == "030" || menuNumber == "028" || menuNumber == "026" || menuNumber == "024")
                    {
                        if (intVal < 0)
                        {
                            string valueDigits = System.Math.Abs(intVal).ToString("D3");
                            string signedStr = "-" + valueDigits;
                            commandToSend = "EX" + menuNumber + "0000" + signedStr + ";";
                        }
                        else
                        {
                            commandToSend = $"EX{menuNumber}0000{intVal:D4};";
                        }
                    }
                    else if (menuNumber == "075" || menuNumber == "080")
                    {
                        string valueStr;
                        if (intVal >= 0)
                            valueStr = intVal.ToString("D3");
                        else
                        {
                            int abs = System.Math.Abs(intVal);
                            valueStr = abs < 10 ? $"0-{abs}" : $"-{abs}";
                        }
                        commandToSend = "EX" + menuNumber + "0000" + valueStr + ";";
                    }
                    else
                    {
                        int totalDigits = menuDigitCounts.ContainsKey(menuNumber) ? menuDigitCounts[menuNumber] : 2;
                        if (intVal < 0)
                        {
                            string valueDigits = System.Math.Abs(intVal).ToString("D3");
                            // Three digits put the dash at index 0, so -5 sends "-005".
                            string signedStr = valueDigits.Insert(3 - valueDigits.Length, "-");
                            commandToSend = "EX" + menuNumber + "0000" + signedStr + ";";
                        }
                        else
                        {
                            commandToSend = "EX" + menuNumber + "0000" + intVal.ToString("D" + totalDigits) + ";";
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(commandToSend))
            {
                try
                {
                    if (comPortManager.SendData(commandToSend))
                    {
                        System.Threading.Thread.Sleep(150);
                        return true;
                    }
                }            
                catch 
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a fixed list of thirteen calibration and filter values, without PA-t and 210U.
        /// Values equal to their baseline are skipped.
        /// </summary>
        private void SaveParametersToTransceiver()
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("COM port not connected. Cannot save parameters to transceiver.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                SaveParameterToTransceiver("F1-SET",    GetParameterControlDoubleValue("F1-SET"), FindRowNumForParameter("F1-SET"));
                SaveParameterToTransceiver("F1-b",      GetParameterControlValue("F1-b"),       FindRowNumForParameter("F1-b"));
                SaveParameterToTransceiver("F2-SET",    GetParameterControlDoubleValue("F2-SET"), FindRowNumForParameter("F2-SET"));
                SaveParameterToTransceiver("F2-b",      GetParameterControlValue("F2-b"),       FindRowNumForParameter("F2-b"));
                SaveParameterToTransceiver("FA-SET",    GetParameterControlDoubleValue("FA-SET"), FindRowNumForParameter("FA-SET"));
                SaveParameterToTransceiver("FA-b",      GetParameterControlValue("FA-b"),       FindRowNumForParameter("FA-b"));
                SaveParameterToTransceiver("Fb-SET",    GetParameterControlDoubleValue("Fb-SET"), FindRowNumForParameter("Fb-SET"));
                SaveParameterToTransceiver("Fb-b",      GetParameterControlValue("Fb-b"),       FindRowNumForParameter("Fb-b"));
                SaveParameterToTransceiver("F-cAL",     GetParameterControlValue("F-cAL"),      FindRowNumForParameter("F-cAL"));
                SaveParameterToTransceiver("bfocAL",    GetParameterControlValue("bfocAL"),     FindRowNumForParameter("bfocAL"));
                SaveParameterToTransceiver("S-FuL",     GetParameterControlValue("S-FuL"),      FindRowNumForParameter("S-FuL"));
                SaveParameterToTransceiver("S-0",       GetParameterControlValue("S-0"),        FindRowNumForParameter("S-0"));
                SaveParameterToTransceiver("Po-25",     GetParameterControlValue("Po-25"),      FindRowNumForParameter("Po-25"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving parameters to transceiver: " + UserErrorMessages.Friendly(ex), "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Null when no row has the name, which makes SaveParameterToTransceiver skip its baseline
        /// test.
        /// </summary>
        private string FindRowNumForParameter(string parameterName)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
                if (row.Cells["Parameter"].Value?.ToString() == parameterName)
                    return row.Cells["No"].Value?.ToString();
            return null;
        }

        /// <summary>
        /// Sends one value unless it is null or equal to its baseline. PA-t integers are never
        /// sent. Non-negative integers use four digits for the bandwidth and calibration menus,
        /// otherwise the learned width or 2. Negatives send a dash plus three digits, and doubles
        /// are sent in hundredths. Each send blocks the caller for 150 ms.
        /// </summary>
        private void SaveParameterToTransceiver(string parameterName, object value, string rowNum = null)
        {
            if (value == null) return;
            if (!string.IsNullOrEmpty(rowNum) && originalParameterValues.ContainsKey(rowNum))
            {
                string originalValue = originalParameterValues[rowNum];
                if (value.ToString() == originalValue)
                    return;
            }
            string commandToSend = "";
            string menuNumber = GetMenuNumberForParameter(parameterName);
            if (!string.IsNullOrEmpty(menuNumber))
            {
                if (value is int intVal)
                {
                    if (parameterName == "PA-t") return;
                    if (intVal >= 0)
                    {
                        int totalDigits = menuNumber == "070" || menuNumber == "072" || menuNumber == "073" ||
                                          menuNumber == "074" || menuNumber == "078" || menuNumber == "030" ||
                                          menuNumber == "028" || menuNumber == "026" || menuNumber == "024"
                                          ? 4 : (menuDigitCounts.ContainsKey(menuNumber) ? menuDigitCounts[menuNumber] : 2);
                        commandToSend = "EX" + menuNumber + "0000" + intVal.ToString($"D{totalDigits}") + ";";
                    }
                    else
                    {
                        string valueDigits = System.Math.Abs(intVal).ToString("D3");
                        string signedStr = valueDigits.Insert(3 - valueDigits.Length, "-");
                        commandToSend = "EX" + menuNumber + "0000" + signedStr + ";";
                    }
                }
                else if (value is double dVal)
                {
                    string encodedValue = EncodeFloatingPointValue(dVal);
                    commandToSend = "EX" + menuNumber + "0000" + encodedValue + ";";
                }
                if (!string.IsNullOrEmpty(commandToSend))
                {
                    comPortManager.SendData(commandToSend);
                    System.Threading.Thread.Sleep(150);
                }
            }
        }

        /// <summary>
        /// The value of the first row's control with this name. A NumericUpDown is truncated, so
        /// 1.75 gives 1. Returns -1 when there is no row or no control.
        /// </summary>
        private int GetParameterControlValue(string parameterName)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.Cells[1].Value?.ToString() == parameterName)
                {
                    var sliderEditor = row.Cells[3].Tag as SliderEditor;
                    if (sliderEditor != null)
                        return sliderEditor.Value;

                    var trackBar = row.Cells[3].Tag as GridTrackBar;
                    if (trackBar != null)
                        return trackBar.Value;

                    var numericControl = row.Cells[3].Tag as NumericUpDown;
                    if (numericControl != null)
                        return (int)numericControl.Value;
                }
            }
            return -1;
        }

        /// <summary>
        /// -1 when no row has a NumericUpDown under this name.
        /// </summary>
        private double GetParameterControlDoubleValue(string parameterName)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
                if (row.Cells[1].Value?.ToString() == parameterName)
                {
                    var ctrl = row.Cells[3].Tag as NumericUpDown;
                    if (ctrl != null)
                        return (double)ctrl.Value;
                }
            return -1;
        }

        /// <summary>
        /// Reads one row's menu and shows the result. Returns -99999 when the row or its menu
        /// number is missing.
        /// </summary>
        private async Task<object> ReadSingleTransceiverParameterAsync(string rowNum)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.Cells["No"].Value?.ToString() == rowNum)
                {
                    string description = row.Cells["Description"].Value?.ToString() ?? "";
                    string menuNumber = ExtractMenuNumberFromDescription(description);
                    if (string.IsNullOrEmpty(menuNumber)) break;

                    string parameterName = row.Cells["Parameter"].Value?.ToString() ?? "";
                    object value = await ReadTransceiverParameterValueAsync(menuNumber);
                    // Suppression is set again because the read's finally has just cleared it.
                    suppressParameterCommands = true;
                    try
                    {
                        if (this.InvokeRequired)
                            this.Invoke(new Action(() => UpdateParameterControl(parameterName, value)));
                        else
                            UpdateParameterControl(parameterName, value);
                    }
                    finally
                    {
                        suppressParameterCommands = false;
                    }
                    await Task.Delay(20);
                    return value;
                }
            }
            return -99999;
        }

        private async Task ReadSelectedTransceiverParametersAsync(List<string> parameterNumbers)
        {
            if (parameterNumbers.Count == 0) return;
            // Sorts the caller's list in place by menu number before reading.
            parameterNumbers.Sort((a, b) =>
            {
                string descA = GetDescriptionForRow(a);
                string descB = GetDescriptionForRow(b);
                int menuA = ExtractMenuNumberFromDescriptionInt(descA);
                int menuB = ExtractMenuNumberFromDescriptionInt(descB);
                return menuA.CompareTo(menuB);
            });
            await ReadTransceiverParametersSequentiallyAsync(parameterNumbers);
        }

        /// <summary>
        /// Returns the fourth field of the file lines numbered 1, 2 and 3. Blank values are
        /// skipped, so an earlier non-blank one stands, and a later non-blank line wins. A missing
        /// file or an error gives empty strings.
        /// </summary>
        private (string serialNumber, string upSerialNumber, string fwVersion) LoadDeviceInfoFromSettingsFile()
        {
            string serial = "", upSerial = "", fwVersion = "";
            try
            {
                if (!File.Exists(SETTINGS_FILE)) return (serial, upSerial, fwVersion);
                foreach (string line in File.ReadAllLines(SETTINGS_FILE))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split('\t');
                    if (parts.Length < 4) continue;

                    string No = parts[0].Trim();
                    string InitialValue  = parts[3].Trim();

                    if (string.IsNullOrWhiteSpace(InitialValue)) continue;

                    switch (No)
                    {
                        case "1":  serial   = InitialValue; break;
                        case "2":  upSerial = InitialValue; break;
                        case "3":  fwVersion= InitialValue; break;
                    }
                }
            }
            catch (Exception) { }
            return (serial, upSerial, fwVersion);
        }

        /// <summary>
        /// Writes to the first row with this number. A blank value or a missing grid does nothing.
        /// </summary>
        private void SetInitialValueForRow(string rowNum, string value)
        {
            if (settingsGrid == null || string.IsNullOrWhiteSpace(value)) return;
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.IsNewRow) continue;
                if (row.Cells["No"].Value?.ToString() == rowNum && row.Cells.Count > 3)
                {
                    row.Cells[3].Value = value;
                    break;
                }
            }
        }
    }
}
