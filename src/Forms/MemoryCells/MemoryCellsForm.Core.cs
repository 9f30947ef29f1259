/*
 * Shows memory channels 0–99 as an editable grid whose rows map by index to an in-memory list of
 * channel records. It keeps a per-channel baseline used to detect unsent edits, and copies
 * channels to and from a shared workspace model. The constructor fills the list with defaults,
 * replaces them with the workspace channels when there are any, draws the grid and snapshots the
 * baseline. Grid edits flow through the validation and value-changed handlers back into the list,
 * and raise SettingsChanged when a channel differs from its baseline. Every programmatic grid
 * write detaches the value-changed handler first, so it is not taken for a user edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PasscodeGen.Controls;
using PasscodeGen.Forms.CWMemory;
using PasscodeGen.Services;
using PasscodeGen.Models;

namespace PasscodeGen.Forms.MemoryCells
{
    public partial class MemoryCellsForm : Form
    {
        /// <summary>
        /// One record per grid row, in the same order. Handlers use a grid row index directly as an
        /// index into this list, so the two must always be rebuilt together.
        /// </summary>
        private readonly List<MemoryCellData> memoryDataList = new List<MemoryCellData>();
        private readonly ComPortManager comPortManager;
        /// <summary>
        /// Baseline copies keyed by canonical channel number ("7" becomes "07"), taken after
        /// loading, reading or writing. A channel that differs from its copy counts as unsent.
        /// </summary>
        private readonly Dictionary<string, MemoryCellData> originalMemoryData =
            new Dictionary<string, MemoryCellData>();
        /// <summary>
        /// Set by the read loop so that the value-changed handler does not raise SettingsChanged
        /// for each channel the radio reports.
        /// </summary>
        private bool isReadingOperation;
        private WorkspaceDataModel workspaceData;
        /// <summary>
        /// Shared by the read and write loops. Each loop cancels the previous source before it
        /// starts, and closing the form cancels whichever loop is running.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Set while closing: true when no unsent changes were found or the user chose to send
        /// them, and false when the user chose to throw edits away.
        /// </summary>
        public bool SaveConfirmed { get; private set; }
        /// <summary>
        /// Raised on the UI thread when channel data differs from the baseline, after a read that
        /// changed data, or when the CW memory form closes with unsaved changes.
        /// </summary>
        public event Action SettingsChanged;

        private const string SendingSubtitleText = "Sending to the radio - please wait, do not close this window...";
        private const string SavedSuccessSubtitleText = "Settings saved successfully.";

        /// <summary>
        /// The order matters here. Controls must exist before the grid is filled, and the baseline
        /// is captured only after the final data is in place; otherwise loaded channels would
        /// compare as edited.
        /// </summary>
        public MemoryCellsForm(ComPortManager comPortMgr = null, WorkspaceDataModel workspaceData = null)
        {
            comPortManager = comPortMgr;
            this.workspaceData = workspaceData;
            InitializeComponent();
            PasscodeGen.Services.ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
            InitializeMemoryData();
            if (workspaceData != null && workspaceData.MemoryChannels != null && workspaceData.MemoryChannels.Count > 0)
            {
                LoadFromWorkspace(workspaceData);
            }
            else
            {
                PopulateGrid();
            }
            CaptureOriginalMemoryData();
            if (comPortManager != null)
            {
                // The handler is removed again on close, so the port manager stops calling into
                // this form after it closes.
                comPortManager.ConnectionStatusChanged += ComPortManager_ConnectionStatusChanged;
                this.FormClosing += (s, e) =>
                {
                    comPortManager.ConnectionStatusChanged -= ComPortManager_ConnectionStatusChanged;
                };
            }
            UpdateReadWriteButtonStates(comPortManager != null && comPortManager.IsConnected);
        }

        /// <summary>
        /// Connection events may arrive on a non-UI thread. BeginInvoke moves the button update
        /// onto the form's thread without blocking the caller.
        /// </summary>
        private void ComPortManager_ConnectionStatusChanged(object sender, bool isConnected)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateReadWriteButtonStates(isConnected)));
                return;
            }
            UpdateReadWriteButtonStates(isConnected);
        }

        private void UpdateReadWriteButtonStates(bool isConnected)
        {
            if (btnRead != null)
                btnRead.Enabled = isConnected;
            if (btnWrite != null)
                btnWrite.Enabled = isConnected;
        }

        /// <summary>
        /// Replaces the whole list with copies of the workspace's non-VFO channels, so edits made
        /// here don't touch the workspace until SyncToWorkspace runs. A missing or empty channel
        /// list leaves the current data untouched. Rows follow workspace order, and the baseline is
        /// reset to what was loaded.
        /// </summary>
        public void LoadFromWorkspace(WorkspaceDataModel workspaceData)
        {
            if (workspaceData == null || workspaceData.MemoryChannels == null || workspaceData.MemoryChannels.Count == 0)
                return;

            memoryDataList.Clear();
            foreach (var cell in workspaceData.MemoryChannels)
            {
                if (IsVfoChannel(cell.Number))
                    continue;

                memoryDataList.Add(new MemoryCellData
                {
                    Number = cell.Number,
                    RxFrequency = cell.RxFrequency,
                    TxFrequency = cell.TxFrequency,
                    Mode = cell.Mode,
                    Step = cell.Step,
                    NB = cell.NB,
                    PRE = cell.PRE,
                    ATT = cell.ATT,
                    AGC = cell.AGC,
                    FIL = cell.FIL
                });
            }

            PopulateGrid();
            CaptureOriginalMemoryData();
        }

        /// <summary>
        /// Builds 100 default channels. Channel 0 is preset to 14.000.000 Hz CW, 10 Hz step, with
        /// PRE on. Channels 1–99 are empty (0 Hz) and use the same values that ZeroOutChannelRow
        /// restores.
        /// </summary>
        private void InitializeMemoryData()
        {
            memoryDataList.Add(new MemoryCellData
            {
                Number = "0",
                RxFrequency = 14000000,
                TxFrequency = 14000000,
                Mode = "CW",
                Step = "10 Hz",
                NB = false,
                PRE = true,
                ATT = false,
                AGC = "f",
                FIL = false
            });

            for (int i = 1; i < 100; i++)
            {
                memoryDataList.Add(new MemoryCellData
                {
                    Number = i.ToString(),
                    RxFrequency = 0,
                    TxFrequency = 0,
                    Mode = "USB",
                    Step = "1 Hz",
                    NB = false,
                    PRE = false,
                    ATT = false,
                    AGC = "f",
                    FIL = false
                });
            }
        }

        /// <summary>
        /// True for numbers such as "VFO" or " vfo-a", ignoring case and leading spaces. Null or
        /// blank text is not a VFO.
        /// </summary>
        private static bool IsVfoChannel(string number)
        {
            return !string.IsNullOrWhiteSpace(number) &&
                   number.Trim().StartsWith("VFO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The invariant culture's NumberFormat is read-only, so it is cloned before the group
        /// separator is swapped. 14074000 becomes "14.074.000", and 0 becomes "0".
        /// </summary>
        private string FormatFrequency(long freq)
        {
            var nfi = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat.Clone();
            nfi.NumberGroupSeparator = ".";
            return freq.ToString("N0", nfi);
        }

        /// <summary>
        /// Inverse of FormatFrequency: only digits are kept, so "14.074.000" gives 14074000. Blank
        /// text, text with no digits, or a digit run too long for a long all give 0, which the
        /// value-changed handler treats as clearing an RX frequency.
        /// </summary>
        private long ParseFrequency(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var digits = new string(text.Where(char.IsDigit).ToArray());
            if (long.TryParse(digits, out long result))
                return result;
            return 0;
        }

        /// <summary>
        /// EndEdit first commits a cell still being edited, so its value reaches the list through
        /// the value-changed handler. The workspace keeps its VFO entries and receives the form's
        /// own record instances, so later edits in this form also change those workspace entries.
        /// </summary>
        public void SyncToWorkspace(WorkspaceDataModel workspaceData)
        {
            if (workspaceData == null) return;

            if (memoryGrid.IsCurrentCellInEditMode)
            {
                memoryGrid.EndEdit();
            }

            // VFO entries are not shown here, so they stay in the workspace as they are.
            workspaceData.MemoryChannels.RemoveAll(c => !IsVfoChannel(c.Number));
            foreach (var cell in memoryDataList)
            {
                workspaceData.MemoryChannels.Add(cell);
            }
        }

        /// <summary>
        /// The CW form is modeless. When it closes, the grid is redrawn from the list, and the
        /// handler does nothing if this form has already been disposed.
        /// </summary>
        private void BtnCwMemory_Click(object sender, EventArgs e)
        {
            var cwForm = new CWMemoryForm(comPortManager, workspaceData);
            cwForm.FormClosed += (s, ev) =>
            {
                if (this.IsDisposed) return;
                PopulateGrid();
                if (cwForm.HasUnsavedChanges())
                {
                    SettingsChanged?.Invoke();
                }
            };
            cwForm.Show(this);
        }
    }

    public partial class MemoryCellsForm
    {
        /// <summary>
        /// Gives numeric channel numbers a two-digit form, so "7" and "07" share a key. Other text
        /// is upper-cased, and null becomes an empty key.
        /// </summary>
        private string GetCanonicalChannelKey(string number)
        {
            if (int.TryParse(number, out int chanInt))
                return chanInt.ToString("D2");
            return number?.ToUpper() ?? "";
        }

        /// <summary>
        /// Field-by-field copy, so baseline and snapshot entries don't change when the live record
        /// is edited. A null source returns null.
        /// </summary>
        private MemoryCellData CloneCellData(MemoryCellData source)
        {
            if (source == null) return null;
            return new MemoryCellData
            {
                Number = source.Number,
                RxFrequency = source.RxFrequency,
                TxFrequency = source.TxFrequency,
                Mode = source.Mode,
                Step = source.Step,
                NB = source.NB,
                PRE = source.PRE,
                ATT = source.ATT,
                AGC = source.AGC,
                FIL = source.FIL
            };
        }

        /// <summary>
        /// Rebuilds the baseline from the current list. Records whose number is null are left out
        /// of it.
        /// </summary>
        private void CaptureOriginalMemoryData()
        {
            originalMemoryData.Clear();
            foreach (var cell in memoryDataList)
            {
                if (cell.Number != null)
                {
                    string key = GetCanonicalChannelKey(cell.Number);
                    originalMemoryData[key] = CloneCellData(cell);
                }
            }
        }
    }

    partial class MemoryCellsForm
    {
        private System.Windows.Forms.DataGridView memoryGrid;
        private System.Windows.Forms.Panel gridPanel;
        private System.Windows.Forms.Label titleLabel;
        private System.Windows.Forms.Label subtitleLabel;
        private System.Windows.Forms.Button btnRead;
        private System.Windows.Forms.Button btnWrite;
        private System.Windows.Forms.Button btnCwMemory;

        /// <summary>
        /// One channel record. Frequencies are in Hz, with 0 meaning an empty channel. Mode and
        /// Step hold the same text the grid combos offer, and this form's handlers store AGC in
        /// lower case.
        /// </summary>
        public class MemoryCellData
        {
            public string Number { get; set; }
            public long RxFrequency { get; set; }
            public long TxFrequency { get; set; }
            public string Mode { get; set; } = "USB";
            public string Step { get; set; } = "1 Hz";
            public bool NB { get; set; }
            public bool PRE { get; set; }
            public bool ATT { get; set; }
            public string AGC { get; set; } = "f";
            public bool FIL { get; set; }
        }

        /// <summary>
        /// The fill panel is added before the top header so that docking gives the header its strip
        /// first and the grid the rest. Column names set here are the keys every handler uses to
        /// find cells. Combo cells must hold a value from their item list; DataError swallows the
        /// grid's error when one doesn't.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.Text = "BRIMEVIA ONE MEMORY CHANNELS";
            this.ClientSize = new Size(950, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = true;
            this.MaximizeBox = false;
            this.ShowIcon = false;
            this.BackColor = Color.WhiteSmoke;

            gridPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                Padding = new Padding(2)
            };
            this.Controls.Add(gridPanel);

            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 88,
                BackColor = Color.WhiteSmoke
            };
            this.Controls.Add(headerPanel);

            titleLabel = new Label
            {
                Text = "BRIMEVIA ONE MEMORY CHANNELS",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter
            };
            headerPanel.Controls.Add(titleLabel);
            titleLabel.Location = new Point(10, 14);

            subtitleLabel = new Label
            {
                Text = "Manage transceiver memory locations 0-99. Click cells to edit values.",
                Font = new Font("Segoe UI", 10),
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter
            };
            headerPanel.Controls.Add(subtitleLabel);
            subtitleLabel.Location = new Point(10, 52);

            btnRead = CreateButton("Read", Color.FromArgb(40, 167, 69), Color.White);
            btnRead.Click += BtnRead_Click;
            btnRead.Location = new Point(480, 23);
            headerPanel.Controls.Add(btnRead);

            btnWrite = CreateButton("Write", Color.FromArgb(220, 53, 69), Color.White);
            btnWrite.Click += BtnWrite_Click;
            btnWrite.Location = new Point(610, 23);
            headerPanel.Controls.Add(btnWrite);

            btnCwMemory = CreateButton("CW Memory", Color.FromArgb(0, 123, 255), Color.White);
            btnCwMemory.Click += BtnCwMemory_Click;
            btnCwMemory.Location = new Point(790, 23);
            btnCwMemory.Width = 140;
            btnCwMemory.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            headerPanel.Controls.Add(btnCwMemory);

            CenterHeaderTitleToButtonArea();
            headerPanel.SizeChanged += (s, e) => CenterHeaderTitleToButtonArea();

            memoryGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToOrderColumns = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = true,
                ColumnHeadersHeight = 40,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                EditMode = DataGridViewEditMode.EditOnEnter
            };

            memoryGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 255, 204);
            memoryGrid.DefaultCellStyle.SelectionForeColor = Color.Black;
            memoryGrid.DefaultCellStyle.Font = new Font("Segoe UI", 10.5f);
            memoryGrid.RowTemplate.Height = 28;

            memoryGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
            memoryGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            memoryGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            memoryGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            memoryGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            memoryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Memory", HeaderText = "Memory", ReadOnly = true, FillWeight = 40});
            memoryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RxFrequency", HeaderText = "RX Freq (Hz)", FillWeight = 80});
            memoryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "TxFrequency", HeaderText = "TX Freq (Hz)", FillWeight = 80});
            
            memoryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SplitSimplex", HeaderText = "Split/Simplex", ReadOnly = true, FillWeight = 60});
            memoryGrid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Mode", HeaderText = "Mode", DataSource = new[] { "CW", "CW-R", "LSB", "USB" }, DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing, FlatStyle = FlatStyle.Flat, FillWeight = 50});
            memoryGrid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Step", HeaderText = "Step", DataSource = new[] { "1 Hz", "10 Hz", "100 Hz", "1 kHz" }, DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing, FlatStyle = FlatStyle.Flat, FillWeight = 50 });
            memoryGrid.Columns.Add(CreateToggleColumn("NB", "NB", new[] { "OFF", "ON" }));
            memoryGrid.Columns.Add(CreateToggleColumn("PRE", "PRE", new[] { "OFF", "ON" }));
            memoryGrid.Columns.Add(CreateToggleColumn("ATT", "ATT", new[] { "OFF", "ON" }));
            memoryGrid.Columns.Add(CreateToggleColumn("AGC", "AGC", new[] { "S", "F" }));
            memoryGrid.Columns.Add(CreateToggleColumn("FIL", "FIL", new[] { "OFF", "ON" }));

            foreach (DataGridViewColumn col in memoryGrid.Columns)
                col.SortMode = DataGridViewColumnSortMode.NotSortable;

            memoryGrid.CellPainting += (s, e) =>
            {
                if (e.RowIndex == -1 && e.ColumnIndex >= 0)
                {
                    e.CellStyle.SelectionBackColor = Color.White;
                    e.CellStyle.SelectionForeColor = Color.Black;
                    e.PaintBackground(e.CellBounds, true);
                    e.PaintContent(e.CellBounds);
                    e.Handled = true;
                }
            };

            memoryGrid.CellFormatting += MemoryGrid_CellFormatting;
            memoryGrid.CellValidating += MemoryGrid_CellValidating;
            memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;
            memoryGrid.EditingControlShowing += MemoryGrid_EditingControlShowing;
            memoryGrid.DataError += (s, e) => { e.ThrowException = false; };
            this.FormClosing += MemoryCellsForm_FormClosing;

            gridPanel.Controls.Add(memoryGrid);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Two-item combo column for on/off style settings. Cells must hold one of the item strings
        /// exactly, which is why callers upper-case or normalise values before assigning them.
        /// </summary>
        private DataGridViewComboBoxColumn CreateToggleColumn(string name, string header, string[] items)
        {
            return new DataGridViewComboBoxColumn
            {
                Name = name,
                HeaderText = header,
                DataSource = items,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing,
                FlatStyle = FlatStyle.Flat,
                FillWeight = 40
            };
        }

        /// <summary>
        /// Rebuilds every row from the list in list order, which keeps row index equal to list
        /// index. The value-changed handler is detached during the fill and reattached in finally,
        /// so the filled values are never parsed back or reported as edits, even if a row fails.
        /// </summary>
        private void PopulateGrid()
        {
            memoryGrid.CellValueChanged -= MemoryGrid_CellValueChanged;
            try
            {
                memoryGrid.Rows.Clear();

            foreach (var cell in memoryDataList)
            {
                int rowIdx = memoryGrid.Rows.Add();
                var row = memoryGrid.Rows[rowIdx];

                row.Cells["Memory"].Value = cell.Number;
                row.Cells["RxFrequency"].Value = FormatFrequency(cell.RxFrequency);
                row.Cells["TxFrequency"].Value = FormatFrequency(cell.TxFrequency);
                // TX of 0, or TX equal to RX, reads as simplex. RX 14.074.000 with TX 14.076.000
                // shows "split".
                row.Cells["SplitSimplex"].Value = (cell.TxFrequency == 0 || cell.TxFrequency == cell.RxFrequency) ? "simplex" : "split";
                row.Cells["Mode"].Value = cell.Mode?.ToUpper();
                row.Cells["Step"].Value = cell.Step;
                row.Cells["NB"].Value = cell.NB ? "ON" : "OFF";
                row.Cells["PRE"].Value = cell.PRE ? "ON" : "OFF";
                row.Cells["ATT"].Value = cell.ATT ? "ON" : "OFF";
                
                // Only "S" or "F" fit the AGC combo. Null or any other stored value shows as "F".
                string agcVal = cell.AGC?.ToUpper();
                if (agcVal != "S" && agcVal != "F") agcVal = "F";
                row.Cells["AGC"].Value = agcVal;
                
                row.Cells["FIL"].Value = cell.FIL ? "ON" : "OFF";

                row.Height = 28;
            }
            }
            finally
            {
                memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;
            }
        }

        /// <summary>
        /// Colours cells by their text across all columns: "ON" and "F" are green and bold, "OFF"
        /// and "S" are dark red. Every cell, frequencies included, is centred.
        /// </summary>
        private void MemoryGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            string col = memoryGrid.Columns[e.ColumnIndex].Name;

            if (e.Value != null)
            {
                string val = e.Value.ToString().ToUpper();
                if (val == "ON" || val == "F")
                {
                    e.CellStyle.ForeColor = Color.FromArgb(0, 150, 0);
                    e.CellStyle.Font = new Font(memoryGrid.DefaultCellStyle.Font, FontStyle.Bold);
                }
                else if (val == "OFF" || val == "S")
                {
                    e.CellStyle.ForeColor = Color.FromArgb(150, 0, 0);
                }
            }
            e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Only frequency columns are checked. Blank text passes, because it becomes 0 and clears
        /// the channel. Otherwise the digits must parse and be 0 or lie in [1.500.000, 30.000.000).
        /// For example, 29.999.999 passes, while 30.000.000 and 1.000.000 are refused and the
        /// editor stays open.
        /// </summary>
        private void MemoryGrid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex < 0) return;

            string col = memoryGrid.Columns[e.ColumnIndex].Name;

            if (col == "RxFrequency" || col == "TxFrequency")
            {
                string text = e.FormattedValue?.ToString();
                if (string.IsNullOrWhiteSpace(text)) return;

                // Separators are ignored, so "7.100.000" is checked as 7100000.
                string digits = new string(text.Where(char.IsDigit).ToArray());
                if (digits.Length == 0 || !long.TryParse(digits, out long value))
                {
                    e.Cancel = true;
                    MessageBox.Show("Please enter a valid frequency in Hz.", "Validation Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (value != 0 && (value < 1500000 || value >= 30000000))
                {
                    e.Cancel = true;
                    MessageBox.Show("Frequency must be >= 1.5 MHz (1.500.000 Hz) and < 30 MHz (30.000.000 Hz), or 0.",
                        "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Resets both the record and its row to the empty-channel defaults. The cells are written
        /// with the value-changed handler detached, so these writes don't re-enter it.
        /// </summary>
        private void ZeroOutChannelRow(int rowIndex)
        {
            var cell = memoryDataList[rowIndex];
            var row = memoryGrid.Rows[rowIndex];
            cell.RxFrequency = 0;
            cell.TxFrequency = 0;
            cell.Mode = "USB";
            cell.Step = "1 Hz";
            cell.NB = false;
            cell.PRE = false;
            cell.ATT = false;
            cell.AGC = "f";
            cell.FIL = false;
            memoryGrid.CellValueChanged -= MemoryGrid_CellValueChanged;
            try
            {
                row.Cells["RxFrequency"].Value = FormatFrequency(0);
                row.Cells["TxFrequency"].Value = FormatFrequency(0);
                row.Cells["SplitSimplex"].Value = "simplex";
                row.Cells["Mode"].Value = "USB";
                row.Cells["Step"].Value = "1 Hz";
                row.Cells["NB"].Value = "OFF";
                row.Cells["PRE"].Value = "OFF";
                row.Cells["ATT"].Value = "OFF";
                row.Cells["AGC"].Value = "F";
                row.Cells["FIL"].Value = "OFF";
            }
            finally
            {
                memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;
            }
        }

        /// <summary>
        /// Maps the edited cell back to the record at the same index. Frequency cells are parsed,
        /// stored and rewritten in dotted form; the other columns copy their combo text into the
        /// record.
        /// </summary>
        private void MemoryGrid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var row = memoryGrid.Rows[e.RowIndex];
            var cell = memoryDataList[e.RowIndex];
            string col = memoryGrid.Columns[e.ColumnIndex].Name;
            var val = row.Cells[e.ColumnIndex].Value;

            if (col == "RxFrequency")
            {
                long parsed = ParseFrequency(val?.ToString());
                // An RX frequency of 0 clears the whole channel, not just its frequency.
                if (parsed == 0)
                {
                    ZeroOutChannelRow(e.RowIndex);
                }
                else if (cell.RxFrequency == 0 && cell.TxFrequency == 0)
                {
                    cell.RxFrequency = parsed;
                    cell.TxFrequency = parsed;
                    memoryGrid.CellValueChanged -= MemoryGrid_CellValueChanged;
                    row.Cells["RxFrequency"].Value = FormatFrequency(cell.RxFrequency);
                    row.Cells["TxFrequency"].Value = FormatFrequency(cell.TxFrequency);
                    row.Cells["SplitSimplex"].Value = "simplex";
                    memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;

                    // Moving the current cell from inside this event is deferred with BeginInvoke
                    // until the grid has finished the current edit. The row-count and disposal
                    // checks cover the grid changing before the action runs.
                    this.BeginInvoke(new Action(() =>
                    {
                        if (e.RowIndex < memoryGrid.Rows.Count && !this.IsDisposed)
                            memoryGrid.CurrentCell = memoryGrid.Rows[e.RowIndex].Cells["TxFrequency"];
                    }));
                }
                else
                {
                    cell.RxFrequency = parsed;
                    memoryGrid.CellValueChanged -= MemoryGrid_CellValueChanged;
                    row.Cells["RxFrequency"].Value = FormatFrequency(cell.RxFrequency);
                    row.Cells["SplitSimplex"].Value = (cell.TxFrequency == 0 || cell.TxFrequency == cell.RxFrequency) ? "simplex" : "split";
                    memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;
                }
            }
            else if (col == "TxFrequency")
            {
                long parsed = ParseFrequency(val?.ToString());
                // A TX frequency of 0 is allowed and shows as simplex; it does not clear the
                // channel.
                cell.TxFrequency = parsed;
                memoryGrid.CellValueChanged -= MemoryGrid_CellValueChanged;
                row.Cells["TxFrequency"].Value = FormatFrequency(cell.TxFrequency);
                row.Cells["SplitSimplex"].Value = (cell.TxFrequency == 0 || cell.TxFrequency == cell.RxFrequency) ? "simplex" : "split";
                memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;
            }
            else if (col == "Mode") cell.Mode = val?.ToString();
            else if (col == "Step") cell.Step = val?.ToString();
            else if (col == "NB") cell.NB = val?.ToString() == "ON";
            else if (col == "PRE") cell.PRE = val?.ToString() == "ON";
            else if (col == "ATT") cell.ATT = val?.ToString() == "ON";
            else if (col == "AGC") cell.AGC = val?.ToString()?.ToLower();
            else if (col == "FIL") cell.FIL = val?.ToString() == "ON";

            // Raised through BeginInvoke so listeners run after this grid event returns. An edit
            // that brings a channel back to its baseline raises nothing.
            if (!isReadingOperation && HasMemoryCellChanged(cell) && this.IsHandleCreated && !this.IsDisposed)
            {
                this.BeginInvoke(new Action(() => SettingsChanged?.Invoke()));
            }
        }

        /// <summary>
        /// Redraws one row from its record. The read path uses it so each channel appears as soon
        /// as its reply is parsed, and Update repaints straight away.
        /// </summary>
        private void UpdateGridRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= memoryGrid.Rows.Count) return;
            var cell = memoryDataList[rowIndex];
            var row = memoryGrid.Rows[rowIndex];
            memoryGrid.CellValueChanged -= MemoryGrid_CellValueChanged;
            row.Cells["RxFrequency"].Value = FormatFrequency(cell.RxFrequency);
            row.Cells["TxFrequency"].Value = FormatFrequency(cell.TxFrequency);
            row.Cells["SplitSimplex"].Value = (cell.TxFrequency == 0 || cell.TxFrequency == cell.RxFrequency) ? "simplex" : "split";
            row.Cells["Mode"].Value = cell.Mode?.ToUpper();
            row.Cells["Step"].Value = cell.Step;
            row.Cells["NB"].Value = cell.NB ? "ON" : "OFF";
            row.Cells["PRE"].Value = cell.PRE ? "ON" : "OFF";
            row.Cells["ATT"].Value = cell.ATT ? "ON" : "OFF";
            
            string agcVal = cell.AGC?.ToUpper();
            if (agcVal != "S" && agcVal != "F") agcVal = "F";
            row.Cells["AGC"].Value = agcVal;
            
            row.Cells["FIL"].Value = cell.FIL ? "ON" : "OFF";
            memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;
            memoryGrid.Update();
        }

        /// <summary>
        /// Flat buttons with no border. A disabled button switches to black text and gets the given
        /// colour back when it is re-enabled.
        /// </summary>
        private Button CreateButton(string text, Color backColor, Color foreColor)
        {
            var btn = new Button
            {
                Text = text,
                Size = new Size(120, 42),
                BackColor = backColor,
                ForeColor = foreColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.EnabledChanged += (s, e) =>
            {
                btn.ForeColor = btn.Enabled ? foreColor : Color.Black;
            };
            return btn;
        }

        private void MemoryGrid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control != null)
            {
                e.Control.BackColor = Color.White;
                e.Control.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// Centres both labels in the space left of the Read button minus 20 px, never closer than
        /// 20 px to the edge. With Read at 480, the space is 460, so a 400 px title sits at 30 and
        /// a 440 px one is held at 20.
        /// </summary>
        private void CenterHeaderTitleToButtonArea()
        {
            int rightBound = Math.Max(0, btnRead.Left - 20);
            titleLabel.Left = Math.Max(20, (rightBound - titleLabel.Width) / 2);
            subtitleLabel.Left = Math.Max(20, (rightBound - subtitleLabel.Width) / 2);
        }
    }
}
