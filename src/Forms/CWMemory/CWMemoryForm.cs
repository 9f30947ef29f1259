/*
 * Edits the four CW memory messages of a radio in a grid of name, message and Play button, and
 * keeps them in step with both a shared workspace object and the radio over a COM port. Rows of
 * the grid mirror the memoryData list one to one, and originalMemoryData holds a snapshot of what
 * was last loaded, read or written. Write and the close prompt compare against that snapshot to
 * find changed channels. Read and Write are enabled only while the port manager reports a
 * connection. On close, the current messages are copied back into the workspace.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PasscodeGen.Services;
using PasscodeGen.Models;

namespace PasscodeGen.Forms.CWMemory
{
    public class CWMemoryForm : Form
    {
        public class CWMemoryData
        {
            public string? Name { get; set; }
            public string Message { get; set; } = "";
        }

        /// <summary>
        /// One entry per channel, CWM1 to CWM4 in row order; the grid's row index is also the index
        /// here.
        /// </summary>
        private readonly List<CWMemoryData> memoryData = new();
        /// <summary>
        /// Snapshot keyed by row index 0 to 3, taken after a workspace load, a read or a full
        /// write. A missing key is treated as "" wherever it is compared, so all four channels
        /// count as changed when no snapshot was taken and a message is non-empty.
        /// </summary>
        private readonly Dictionary<int, string> originalMemoryData = new();
        /// <summary>
        /// Together with readyToClose, this lets the second Close() call, made once the
        /// send-before-close finishes, pass through the FormClosing handler without prompting
        /// again.
        /// </summary>
        private bool isClosingInProgress;
        private bool readyToClose;
        private const string SendingSubtitleText = "Sending to the radio - please wait, do not close this window...";
        private const string SavedSuccessSubtitleText = "Settings saved successfully.";
        private readonly ComPortManager? comPortManager;
        private bool hasEditedSinceLoad;
        private WorkspaceDataModel? workspaceData;
        private DataGridView? memoryGrid;
        private Button? btnRead;
        private Button? btnWrite;
        private Label? titleLabel;
        private Label? subtitleLabel;
        private Label? charCountLabel;
        /// <summary>
        /// Shared by Read and Write. Each operation cancels the previous source and creates its
        /// own, and OnFormClosing cancels whichever is current so that loops stop between channels.
        /// </summary>
        private System.Threading.CancellationTokenSource? cancellationTokenSource;

        private const int MaxMessageLength = 48;

        public CWMemoryForm(ComPortManager? comPortMgr = null, WorkspaceDataModel? workspaceData = null)
        {
            comPortManager = comPortMgr;
            this.workspaceData = workspaceData;

            // Initialize CW memory data
            for (int i = 1; i <= 4; i++)
            {
                memoryData.Add(new CWMemoryData { Name = "CWM" + i.ToString() });
            }

            // Must run before PopulateGrid or LoadFromWorkspace, because PopulateGrid does nothing
            // while memoryGrid is still null.
            InitializeComponent();

            // Responsive: adapt to DPI / screen resolution / virtual resolution
            ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
            
            // An empty workspace list keeps and shows the four blank messages. The snapshot then
            // stays empty, which counts as "" for every channel.
            if (this.workspaceData != null && this.workspaceData.CWMessages != null && this.workspaceData.CWMessages.Count > 0)
            {
                LoadFromWorkspace(this.workspaceData);
            }
            else
            {
                PopulateGrid();
            }

            if (comPortManager != null)
            {
                // The event can arrive from a non-UI thread, and the handler marshals it. The
                // FormClosed unsubscription keeps the port manager from holding this form after it
                // closes.
                comPortManager.ConnectionStatusChanged += ComPortManager_ConnectionStatusChanged;
                FormClosed += (s, e) =>
                {
                    comPortManager.ConnectionStatusChanged -= ComPortManager_ConnectionStatusChanged;
                };
            }
            
            // Commits a pending cell edit first, so that the unsent-changes check in the next
            // handler and the workspace sync on close see the text still being typed.
            FormClosing += (s, e) =>
            {
                if (memoryGrid != null && memoryGrid.IsCurrentCellInEditMode)
                {
                    memoryGrid.EndEdit();
                }
            };

            FormClosing += CWMemoryForm_FormClosing;
            FormClosed += CWMemoryForm_FormClosed;
            // Sets the initial button state. Later changes come only through
            // ConnectionStatusChanged.
            UpdateReadWriteButtonStates(comPortManager != null && comPortManager.IsConnected);
        }

        private void CWMemoryForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // Runs whenever the form closes. After a "No" in the close prompt, memoryData has
            // already been reverted, so the workspace receives the snapshot values rather than the
            // discarded edits.
            SyncToWorkspace(workspaceData);
        }

        /// <summary>Returns true if the user has edited the memory since open (so Back can prompt).</summary>
        public bool HasUnsavedChanges() => hasEditedSinceLoad;

        /// <summary>
        /// Copies at most four messages, matched by position, and turns null messages into "". It
        /// then takes a fresh snapshot and clears the edit flag, so the loaded text counts as
        /// unchanged.
        /// </summary>
        public void LoadFromWorkspace(WorkspaceDataModel workspaceData)
        {
            if (workspaceData == null || workspaceData.CWMessages == null)
                return;

            for (int i = 0; i < memoryData.Count && i < workspaceData.CWMessages.Count; i++)
            {
                memoryData[i].Message = workspaceData.CWMessages[i].Message ?? "";
            }

            PopulateGrid();
            CaptureOriginalMemoryData();
            hasEditedSinceLoad = false;
        }

        /// <summary>
        /// Replaces the workspace list with new copies of each entry, so later edits in the form do
        /// not alter objects already stored in the workspace.
        /// </summary>
        public void SyncToWorkspace(WorkspaceDataModel workspaceData)
        {
            if (workspaceData == null)
                return;

            workspaceData.CWMessages.Clear();
            foreach (var mem in memoryData)
            {
                workspaceData.CWMessages.Add(new CWMemoryData
                {
                    Name = mem.Name,
                    Message = mem.Message
                });
            }
        }

        private void ComPortManager_ConnectionStatusChanged(object? sender, bool isConnected)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke posts the update without blocking the thread that raised the event.
                this.BeginInvoke(new Action(() => UpdateReadWriteButtonStates(isConnected)));
                return;
            }

            UpdateReadWriteButtonStates(isConnected);
        }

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

        /// <summary>
        /// Replaces the whole snapshot with the current messages. Callers use it only after a load,
        /// a read or a write in which every change was sent.
        /// </summary>
        private void CaptureOriginalMemoryData()
        {
            originalMemoryData.Clear();
            for (int i = 0; i < memoryData.Count; i++)
            {
                originalMemoryData[i] = memoryData[i].Message ?? "";
            }
        }

        /// <summary>
        /// Rebuilds all rows from memoryData. Setting cell values here raises CellValueChanged,
        /// which writes the same values back, so this path does not set the edit flag against a
        /// matching snapshot.
        /// </summary>
        private void PopulateGrid()
        {
            if (memoryGrid == null)
                return;

            memoryGrid.Rows.Clear();
            foreach (var mem in memoryData)
            {
                int rowIndex = memoryGrid.Rows.Add();
                memoryGrid.Rows[rowIndex].Cells[0].Value = mem.Name;
                memoryGrid.Rows[rowIndex].Cells[1].Value = mem.Message;
            }

            UpdateCharCountLabel();
        }

        /// <summary>
        /// Queries the mode first and sends the play command only when the trimmed reply, with its
        /// semicolon removed, equals "MD3", which the code treats as CW mode. For example, "MD3;"
        /// passes, while an empty reply or any other mode shows a message. Channel 2 then sends
        /// "PB2;".
        /// </summary>
        private async void PlayChannel(int channel)
        {
            if (channel < 1 || channel > 4) return;
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("Not connected to a transceiver.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                var modeRaw = await comPortManager.SendCommandWithResponseAsync("MD;", 1500);
                if (string.IsNullOrEmpty(modeRaw))
                {
                    // The form may have been closed while the await was pending, so no dialog or
                    // terminal output is produced after disposal.
                    if (IsDisposed) return;
                    MessageBox.Show("Could not read the radio's current mode. Try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var modeValue = modeRaw.Trim().TrimEnd(';');
                if (!modeValue.Equals("MD3", StringComparison.OrdinalIgnoreCase))
                {
                    if (IsDisposed) return;
                    MessageBox.Show("The radio is not in CW mode. Switch the radio to CW mode before playing a CW memory message.", "Radio Not In CW Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var playCommand = $"PB{channel};";
                // SendData runs on a pool thread so that the UI thread stays responsive while the
                // port is busy.
                await System.Threading.Tasks.Task.Run(() => comPortManager.SendData(playCommand));
                if (IsDisposed) return;
                AppendToTerminalIfVisible($"Playing CWM{channel}...\r\n");
            }
            catch
            {
                // Play is transient UI feedback, so failures stay quiet.
            }
        }

        /// <summary>
        /// Builds the controls in code. The grid has three fixed columns: 0 is the read-only name,
        /// 1 is the editable message and 2 is the Play button. The handlers below rely on those
        /// indexes.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            Text = "CW MEMORY";
            ClientSize = new Size(680, 290);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MinimizeBox = true;
            MaximizeBox = false;
            ShowIcon = false;
            BackColor = Color.WhiteSmoke;

            titleLabel = new Label
            {
                Text = "CW MEMORY",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            titleLabel.Location = new Point(20, 14);
            Controls.Add(titleLabel);

            subtitleLabel = new Label
            {
                Text = "Manage CW memory messages 1-4 (max 48 symbols each).",
                Font = new Font("Segoe UI", 10),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            subtitleLabel.Location = new Point(20, 52);
            Controls.Add(subtitleLabel);

            btnRead = CreateButton("Read", Color.FromArgb(40, 167, 69), Color.White);
            btnRead.Click += BtnRead_Click;
            btnRead.Location = new Point(430, 20);
            Controls.Add(btnRead);

            btnWrite = CreateButton("Write", Color.FromArgb(220, 53, 69), Color.White);
            btnWrite.Click += BtnWrite_Click;
            btnWrite.Location = new Point(530, 20);
            Controls.Add(btnWrite);

            charCountLabel = new Label
            {
                Text = "Symbols: 0/48",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            charCountLabel.Location = new Point(20, 92);
            Controls.Add(charCountLabel);

            memoryGrid = new DataGridView
            {
                Location = new Point(20, 120),
                Size = new Size(640, 136),
                BorderStyle = BorderStyle.FixedSingle,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToOrderColumns = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                EditMode = DataGridViewEditMode.EditOnEnter,
                ScrollBars = ScrollBars.None
            };

            memoryGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 255, 204);
            memoryGrid.DefaultCellStyle.SelectionForeColor = Color.Black;
            memoryGrid.DefaultCellStyle.Font = new Font("Segoe UI", 10.5f);
            memoryGrid.RowTemplate.Height = 34;

            memoryGrid.Columns.Add("colName", "");
            memoryGrid.Columns[0].ReadOnly = true;

            memoryGrid.Columns.Add("colMessage", "");

            var playCol = new DataGridViewButtonColumn
            {
                Name = "colPlay",
                HeaderText = "",
                Text = "Play",
                UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(40, 167, 69),
                    ForeColor = Color.White,
                    SelectionBackColor = Color.FromArgb(40, 167, 69),
                    SelectionForeColor = Color.White,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                }
            };
            memoryGrid.Columns.Add(playCol);

            memoryGrid.Columns[0].FillWeight = 18;
            memoryGrid.Columns[1].FillWeight = 60;
            memoryGrid.Columns[2].FillWeight = 22;

            memoryGrid.CellValueChanged += MemoryGrid_CellValueChanged;
            memoryGrid.CellEndEdit += (s, e) => UpdateCharCountLabel();
            memoryGrid.CurrentCellChanged += (s, e) => UpdateCharCountLabel();
            memoryGrid.CellClick += MemoryGrid_CellClick;
            memoryGrid.EditingControlShowing += MemoryGrid_EditingControlShowing;

            Controls.Add(memoryGrid);

            ResumeLayout(false);
            PerformLayout();
        }

        private Button CreateButton(string text, Color backColor, Color foreColor)
        {
            return new Button
            {
                Text = text,
                BackColor = backColor,
                ForeColor = foreColor,
                Size = new Size(85, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// Only clicks on the Play column of a real row play; header clicks have RowIndex -1. Row 0
        /// maps to channel 1.
        /// </summary>
        private void MemoryGrid_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 2)
                return;

            int channel = e.RowIndex + 1;
            PlayChannel(channel);
        }

        /// <summary>
        /// Enforces the 48-symbol limit after an edit. Assigning the truncated value raises this
        /// event again, and that second pass stores the trimmed text, so a 50-symbol entry ends up
        /// as its first 48 symbols in both the cell and memoryData. Rows beyond memoryData are
        /// ignored.
        /// </summary>
        private void MemoryGrid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 1)
            {
                var cell = memoryGrid!.Rows[e.RowIndex].Cells[1];
                string value = cell.Value?.ToString() ?? "";
                if (value.Length > MaxMessageLength)
                {
                    cell.Value = value.Substring(0, MaxMessageLength);
                    memoryGrid.CurrentCell = cell;
                    MessageBox.Show($"Maximum {MaxMessageLength} symbols allowed for a CW memory message.", "Limit Reached", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                else if (e.RowIndex < memoryData.Count)
                {
                    memoryData[e.RowIndex].Message = value;
                    // The edit flag is raised only when the new text differs from the snapshot, or
                    // no snapshot exists for the row. Once raised, it stays set until the next
                    // load or read.
                    if (!originalMemoryData.TryGetValue(e.RowIndex, out string? orig) || value != orig)
                        hasEditedSinceLoad = true;
                }
                UpdateCharCountLabel();
            }
        }

        /// <summary>
        /// Shows the committed length of the current row's message. The label turns red at 48,
        /// which after truncation is the highest committed length.
        /// </summary>
        private void UpdateCharCountLabel()
        {
            if (charCountLabel == null || memoryGrid == null)
                return;

            int len = 0;
            if (memoryGrid.CurrentRow != null && memoryGrid.CurrentRow.Index >= 0)
            {
                len = (memoryGrid.CurrentRow.Cells[1].Value?.ToString() ?? "").Length;
            }

            charCountLabel.Text = $"Symbols: {len}/{MaxMessageLength}";
            charCountLabel.ForeColor = len >= MaxMessageLength ? Color.FromArgb(220, 53, 69) : Color.Gray;
        }

        /// <summary>
        /// DataGridView reuses its TextBox editing control between edits, so the handler is
        /// detached before it is attached; otherwise each new edit would add another subscription.
        /// </summary>
        private void MemoryGrid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is TextBox tb && memoryGrid!.CurrentCell?.ColumnIndex == 1)
            {
                tb.TextChanged -= EditingControl_TextChanged;
                tb.TextChanged += EditingControl_TextChanged;
            }
        }

        /// <summary>
        /// Counts live while typing, before the value is committed. It can show more than 48, in
        /// pure red, because truncation happens only in CellValueChanged.
        /// </summary>
        private void EditingControl_TextChanged(object? sender, EventArgs e)
        {
            if (sender is TextBox tb && memoryGrid!.CurrentCell?.ColumnIndex == 1)
            {
                int len = tb.Text.Length;
                charCountLabel!.Text = $"Symbols: {len}/{MaxMessageLength}";
                charCountLabel.ForeColor = len > MaxMessageLength ? Color.Red : (len == MaxMessageLength ? Color.FromArgb(220, 53, 69) : Color.Gray);
            }
        }

        /// <summary>
        /// Reads the four messages from the radio one after another. A channel with an empty reply
        /// or a timeout keeps its previous text. The grid is rebuilt and the snapshot is retaken
        /// even when some channels did not answer.
        /// </summary>
        private async void BtnRead_Click(object? sender, EventArgs e)
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("Not connected to a transceiver.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Committing a pending edit first keeps the preReadMessages comparison from missing
            // typed text.
            if (memoryGrid!.IsCurrentCellInEditMode)
            {
                memoryGrid.EndEdit();
            }

            // Keeps the pre-read text so that the edit flag can afterwards report whether the
            // radio's contents differ from what the form held.
            var preReadMessages = new List<string>();
            foreach (var m in memoryData)
            {
                preReadMessages.Add(m.Message);
            }

            btnRead!.Enabled = false;
            btnWrite!.Enabled = false;
            // The grid is disabled too, so rows cannot change while the loop writes into
            // memoryData.
            memoryGrid.Enabled = false;

            // Create a new cancellation token for this operation
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            try
            {
                string[] readCommands = { "ex0140000;", "ex0150000;", "ex0160000;", "ex0170000;" };
                for (int i = 0; i < 4; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    string? raw = await comPortManager.SendCommandWithResponseAsync(readCommands[i], 2000);
                    if (!string.IsNullOrEmpty(raw))
                    {
                        string msg = ParseCWMemoryResponse(raw);
                        if (i < memoryData.Count)
                        {
                            memoryData[i].Message = msg;
                        }
                    }
                    // Leaves a short gap between successive commands on the port.
                    await System.Threading.Tasks.Task.Delay(50);
                }

                PopulateGrid();
                CaptureOriginalMemoryData();
                
                hasEditedSinceLoad = false;
                // The flag becomes true if any channel now differs from its pre-read text. For
                // example, if the workspace held "CQ" for CWM1 and the radio returned "TEST",
                // closing via Back can still prompt.
                for (int i = 0; i < memoryData.Count && i < preReadMessages.Count; i++)
                {
                    if (memoryData[i].Message != preReadMessages[i])
                    {
                        hasEditedSinceLoad = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // If we've already cancelled/disposed the form, silently ignore
                if (!IsDisposed)
                {
                    MessageBox.Show("Error reading CW memories: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Controls are re-enabled only while the form still exists; after disposal,
                // touching them would throw.
                if (!IsDisposed)
                {
                    btnRead.Enabled = true;
                    btnWrite.Enabled = true;
                    memoryGrid.Enabled = true;
                    UpdateCharCountLabel();
                }
            }
        }

        /// <summary>
        /// Copies the grid text into memoryData, cut to 48 symbols as a second guard, then sends
        /// only the channels that differ from the snapshot.
        /// </summary>
        private async void BtnWrite_Click(object? sender, EventArgs e)
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("Not connected to a transceiver.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (memoryGrid!.IsCurrentCellInEditMode)
            {
                memoryGrid.EndEdit();
            }

            // Read current grid values to update memoryData before write
            for (int i = 0; i < memoryGrid.Rows.Count && i < memoryData.Count; i++)
            {
                string msg = memoryGrid.Rows[i].Cells[1].Value?.ToString() ?? "";
                if (msg.Length > MaxMessageLength)
                {
                    msg = msg.Substring(0, MaxMessageLength);
                }
                memoryData[i].Message = msg;
            }

            btnRead!.Enabled = false;
            btnWrite!.Enabled = false;
            memoryGrid.Enabled = false;
            string originalSubtitleText = subtitleLabel!.Text;
            subtitleLabel.Text = SendingSubtitleText;

            try
            {
                // The helper replaces cancellationTokenSource, so the following check reads the
                // cancellation state of this write.
                var (writtenCount, writeFailed) = await WriteChangedMessagesToRadioAsync();
                
                bool wasCancelled = cancellationTokenSource?.IsCancellationRequested ?? false;

                if (!IsDisposed)
                {
                    AppendToTerminalIfVisible($"CW memories written ({writtenCount} updated).\r\n");
                    
                    // The success dialog appears only when at least one channel was sent, none
                    // failed and the form was not closing. With nothing changed, only the terminal
                    // line reporting 0 updated is written.
                    if (writtenCount > 0 && !writeFailed && !wasCancelled)
                    {
                        MessageBox.Show($"CW memory changes sent successfully to the radio ({writtenCount} updated).", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    MessageBox.Show("Error writing CW memories: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    btnRead.Enabled = true;
                    btnWrite.Enabled = true;
                    memoryGrid.Enabled = true;
                    subtitleLabel.Text = originalSubtitleText;
                }
            }
        }

        /// <summary>
        /// Returns how many channels were sent and whether a send failed. Each command is the
        /// channel's prefix followed by the message and a semicolon; for example, "CQ" on CWM2
        /// becomes "ex0150000CQ;". Sending stops at the first failure, but channels sent before it
        /// keep their per-channel snapshot update, so a retry resends only the rest.
        /// </summary>
        private async System.Threading.Tasks.Task<(int writtenCount, bool writeFailed)> WriteChangedMessagesToRadioAsync()
        {
            bool writeFailed = false;
            if (comPortManager == null || !comPortManager.IsConnected)
                return (0, false);

            // Create a new cancellation token for this operation
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            string[] writeCommands = { "ex0140000", "ex0150000", "ex0160000", "ex0170000" };
            int writtenCount = 0;

            for (int i = 0; i < 4; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Index guards keep the loop at four even if memoryData were shorter; missing
                // entries compare as "".
                string currentMessage = i < memoryData.Count ? memoryData[i].Message : "";
                string originalMessage = originalMemoryData.ContainsKey(i) ? originalMemoryData[i] : "";

                if (currentMessage != originalMessage)
                {
                    string setCommand = $"{writeCommands[i]}{currentMessage};";
                    
                    bool sent = await System.Threading.Tasks.Task.Run(() => comPortManager.SendData(setCommand));
                    await System.Threading.Tasks.Task.Delay(50);
                    
                    if (!sent)
                    {
                        if (!IsDisposed)
                        {
                            MessageBox.Show($"Failed to write CWM{i + 1}.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        writeFailed = true;
                        break;
                    }
                    writtenCount++;
                    // Records the sent text at once, so a later failure or cancellation still
                    // leaves this channel counted as sent.
                    originalMemoryData[i] = currentMessage;
                }
            }

            // Only a write that sent every change takes all messages as sent.
            if (writtenCount > 0 && !writeFailed && !cancellationToken.IsCancellationRequested)
            {
                CaptureOriginalMemoryData();
            }
            return (writtenCount, writeFailed);
        }

        /// <summary>
        /// Returns true if any message differs from the snapshot, treating null messages and
        /// missing snapshot keys as "".
        /// </summary>
        private bool HasUnsentMessageChanges()
        {
            for (int i = 0; i < memoryData.Count; i++)
            {
                string currentMessage = memoryData[i].Message ?? "";
                string originalMessage = originalMemoryData.ContainsKey(i) ? originalMemoryData[i] : "";
                if (currentMessage != originalMessage)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Puts every message back to its snapshot value and redraws the grid. Rows with no
        /// snapshot become empty.
        /// </summary>
        private void RevertMessagesToOriginal()
        {
            for (int i = 0; i < memoryData.Count; i++)
            {
                memoryData[i].Message = originalMemoryData.ContainsKey(i) ? originalMemoryData[i] : "";
            }
            PopulateGrid();
        }

        /// <summary>
        /// Prompts only while connected and with unsent changes. Yes sends and then closes again;
        /// No discards the edits; Cancel keeps the form open. e.Cancel is set before the first
        /// await, because it is read as soon as this async void handler yields.
        /// </summary>
        private async void CWMemoryForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (isClosingInProgress)
            {
                // Runs on the Close() made from the finally block below, where readyToClose is
                // already true, so that second close goes through.
                e.Cancel = !readyToClose;
                return;
            }

            if (comPortManager == null || !comPortManager.IsConnected || !HasUnsentMessageChanges())
                return;

            var result = MessageBox.Show(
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
                // Close is held back while sending. OnFormClosing has already cancelled the old
                // token, but the write creates its own, so this send is not cut short by that
                // cancellation.
                e.Cancel = true;
                isClosingInProgress = true;
                subtitleLabel!.Text = SendingSubtitleText;
                try
                {
                    var (_, writeFailed) = await WriteChangedMessagesToRadioAsync();
                    // A failed send has shown its own error, so it is not reported as saved.
                    if (!IsDisposed && !writeFailed)
                    {
                        subtitleLabel.Text = SavedSuccessSubtitleText;
                        // Leaves the success text visible briefly before the form closes.
                        await System.Threading.Tasks.Task.Delay(900);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        MessageBox.Show("Error saving changes before close: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    // Set even after an error, so that the following Close() is never blocked by
                    // this handler.
                    readyToClose = true;
                    if (!IsDisposed)
                    {
                        Close();
                    }
                }
            }
            else
            {
                RevertMessagesToOriginal();
            }
        }

        /// <summary>
        /// Strips trailing semicolons, line breaks and spaces, then an optional "EX" and up to one
        /// run of seven leading digits. For example, "EX0140000CQ TEST;" becomes "CQ TEST". Spaces
        /// at either end of the message itself are also trimmed.
        /// </summary>
        private string ParseCWMemoryResponse(string response)
        {
            if (string.IsNullOrEmpty(response))
                return "";

            string msg = response.TrimEnd(';', '\r', '\n', ' ').Trim();

            if (msg.StartsWith("EX", StringComparison.OrdinalIgnoreCase))
            {
                msg = msg.Substring(2);
            }

            var match = System.Text.RegularExpressions.Regex.Match(msg, @"^\d{7}");
            if (match.Success)
            {
                msg = msg.Substring(match.Length);
            }

            return msg.Trim();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling before the FormClosing handlers run stops any read or write loop at its
            // next channel check.
            cancellationTokenSource?.Cancel();
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Writes to the main window's terminal. The form is opened from Memory Channels, so the
        /// main window is its owner's owner.
        /// </summary>
        private void AppendToTerminalIfVisible(string text)
        {
            // Takes the owner itself if it is the main window, and otherwise the owner's owner.
            // Nothing is written when neither is the main window or its COM port tab is missing or
            // disposed.
            if ((Owner as PasscodeGen.Form1 ?? Owner?.Owner) is PasscodeGen.Form1 form1 && form1.comPortTab != null && !form1.comPortTab.IsDisposed)
                form1.comPortTab.AppendToTerminalPublic(text);
        }
    }
}
