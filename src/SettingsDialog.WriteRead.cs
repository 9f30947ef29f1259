/*
 * Holds the dialog's layout and its Read, Write, Print and close handlers. Read clears the values
 * and fills the device rows from live data or the file. It then reads the radio or the file and
 * compares the result with a pre-read copy of the baselines to raise SettingsChanged. Write and
 * closing send only sendable rows whose current value differs from its baseline in
 * originalParameterValues. Declining to send on close puts the baselines back into the controls.
 * Print turns the grid into rows for DocumentEditorForm.
 */
using PasscodeGen.Controls.CustomControls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PasscodeGen
{
    public partial class SettingsDialog
    {
        /// <summary>
        /// Builds the labels, the installed-options box and the top-right Read and Write buttons.
        /// It adds a bottom bar with a centered Print button and a five-column grid with fill
        /// weights 6/15/43/26/10, whose column 3 holds the controls. The options box shows grey
        /// placeholder text when left empty and clears it on entry. The grid is filled and the
        /// options text loaded before the other handlers are attached. After a restore from
        /// minimized, toggling ScrollBars forces a relayout before the controls are repositioned.
        /// "Enable Editing" on the context menu opens the name, description and new-value cells of
        /// a right-clicked row that is not grey-locked.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            this.Text = "BRIMEVIA ONE Settings";
            ClientSize = new System.Drawing.Size(1024, 700);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = false;
            ShowIcon = false;
            MinimumSize = new System.Drawing.Size(1024, 700);
            BackColor = Color.FromArgb(245, 245, 245);

            titleLabel = new PasscodeGen.Controls.CustomControls.DoubleBufferedLabel
            {
                Text = "BRIMEVIA ONE initial (factory) settings and parameters",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 25),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(titleLabel);

            subtitleLabel = new PasscodeGen.Controls.CustomControls.DoubleBufferedLabel
            {
                Text = "Those listed parameters are individually aligned. Save them prior making modifications or full reset (menu 40).",
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                AutoSize = true,
                Size = new System.Drawing.Size(800, 30),
                Location = new Point(20, 60),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(subtitleLabel);

            installedOptionsLabel = new PasscodeGen.Controls.CustomControls.DoubleBufferedLabel
            {
                Text = "Installed options:",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 110),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(installedOptionsLabel);

            installedOptionsTextBox = new TextBox
            {
                Location = new Point(145, 108),
                Size = new Size(600, 25),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.Black,
                Text = "ATU; BPF160/60m; 2.8kHz/2.3kHz; NB; AF; USB_AUD; TitaniumFP; EU BANDS/US BANDS"
            };
            installedOptionsTextBox.Enter += (s, e) =>
            {
                if (installedOptionsTextBox.Text == "Enter installed options details here...")
                {
                    installedOptionsTextBox.Text = "";
                    installedOptionsTextBox.ForeColor = Color.Black;
                }
            };
            installedOptionsTextBox.Leave += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(installedOptionsTextBox.Text))
                {
                    installedOptionsTextBox.Text = "Enter installed options details here...";
                    installedOptionsTextBox.ForeColor = Color.Gray;
                }
            };
            installedOptionsTextBox.TextChanged += (s, e) =>
            {
                if (!isReadingOperation && !suppressInstalledOptionsEvent)
                    SettingsChanged?.Invoke();
            };
            Controls.Add(installedOptionsTextBox);

            btnSendToRadio = CreateButton("Write", Color.FromArgb(220, 53, 69), Color.White);
            btnSendToRadio.Location = new Point(ClientSize.Width - 140, 25);
            btnSendToRadio.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSendToRadio.Click += BtnSendToRadio_Click;
            Controls.Add(btnSendToRadio);

            btnRead = CreateButton("Read", Color.FromArgb(40, 167, 69), Color.White);
            btnRead.Location = new Point(ClientSize.Width - 280, 25);
            btnRead.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRead.Click += BtnRead_Click;
            Controls.Add(btnRead);

            writeBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor = Color.FromArgb(245, 245, 245)
            };
            Controls.Add(writeBar);

            btnFormat = CreateButton("Print", Color.FromArgb(108, 117, 125), Color.White);
            btnFormat.Top = (writeBar.Height - btnFormat.Height) / 2;
            btnFormat.Click += BtnFormat_Click;
            writeBar.Controls.Add(btnFormat);
            CenterWriteButton();
            writeBar.SizeChanged += (s, e) => CenterWriteButton();

            var toolTip = new ToolTip
            {
                AutoPopDelay = 15000,
                InitialDelay = 400,
                ReshowDelay = 200
            };
            toolTip.SetToolTip(btnRead, "Read all settings from the radio (or from the saved file when not connected).");
            toolTip.SetToolTip(btnSendToRadio, "Send the changed values to the radio. Only values you edited are sent.");
            toolTip.SetToolTip(btnFormat, "Open a print preview of this settings sheet.");

            settingsGrid = new DataGridView
            {
                Location = new Point(20, 145),
                Size = new System.Drawing.Size(this.ClientSize.Width - 40, this.ClientSize.Height - 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 38,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                EditMode = DataGridViewEditMode.EditOnEnter
            };

            settingsGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            settingsGrid.DefaultCellStyle.Font = new Font("Segoe UI", 11, FontStyle.Regular);
            settingsGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            settingsGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 255, 204);
            settingsGrid.DefaultCellStyle.SelectionForeColor = Color.Black;

            settingsGrid.EditingControlShowing += SettingsGrid_EditingControlShowing;

            settingsGrid.Columns.Add("No", "No");
            settingsGrid.Columns[0].FillWeight = 6F;
            settingsGrid.Columns.Add("Parameter", "Parameter");
            settingsGrid.Columns[1].FillWeight = 15F;
            settingsGrid.Columns.Add("Description", "Description");
            settingsGrid.Columns[2].FillWeight = 43F;
            settingsGrid.Columns.Add("InitialValue", "Initial Value");
            settingsGrid.Columns[3].FillWeight = 26F;
            settingsGrid.Columns.Add("NewValue", "New Value");
            settingsGrid.Columns[4].FillWeight = 10F;

            foreach (DataGridViewColumn col in settingsGrid.Columns)
                col.SortMode = DataGridViewColumnSortMode.NotSortable;

            settingsGrid.Columns[0].ReadOnly = true;
            settingsGrid.ReadOnly = false;

            Controls.Add(settingsGrid);
            ResizeGridToBar();
            SizeChanged += (s, e) =>
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    lastWindowState = WindowState;
                    return;
                }
                ResizeGridToBar();
                CenterWriteButton();
                if (lastWindowState == FormWindowState.Minimized)
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed || settingsGrid.IsDisposed) return;
                        var sb = settingsGrid.ScrollBars;
                        settingsGrid.ScrollBars = ScrollBars.None;
                        settingsGrid.ScrollBars = sb;
                        RepositionHostedControls();
                    }));
                }

                lastWindowState = WindowState;
            };
            PopulateGrid();
            LoadInstalledOptionsText();

            FormClosing += SettingsDialog_FormClosing;

            var contextMenu = new ContextMenuStrip();
            contextMenu.ShowImageMargin = false;
            var enableEditingItem = new ToolStripMenuItem("Enable Editing");
            int contextMenuRowIndex = -1;
            settingsGrid.CellMouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    contextMenuRowIndex = e.RowIndex;
                    var row = settingsGrid.Rows[e.RowIndex];
                    bool isLocked = row.ReadOnly && row.DefaultCellStyle.BackColor == Color.FromArgb(240, 240, 240);
                    enableEditingItem.Enabled = !isLocked;
                    settingsGrid.ClearSelection();
                    settingsGrid.Rows[e.RowIndex].Selected = true;
                }
            };
            enableEditingItem.Click += (s, e) =>
            {
                if (contextMenuRowIndex >= 0 && contextMenuRowIndex < settingsGrid.Rows.Count)
                {
                    settingsGrid.Focus();
                    settingsGrid.ReadOnly = false;
                    var row = settingsGrid.Rows[contextMenuRowIndex];
                    row.ReadOnly = false;
                    row.Cells[1].ReadOnly = false;
                    row.Cells[2].ReadOnly = false;
                    row.Cells[4].ReadOnly = false;
                    row.Cells[0].ReadOnly = true;

                    settingsGrid.CurrentCell = row.Cells[1];
                    settingsGrid.Refresh();
                    BeginInvoke(new Action(() =>
                    {
                        if (!IsDisposed && settingsGrid.CurrentCell != null)
                            settingsGrid.BeginEdit(true);
                    }));
                }
            };
            contextMenu.Items.Add(enableEditingItem);
            settingsGrid.ContextMenuStrip = contextMenu;
            settingsGrid.Scroll += (s, e) => RepositionHostedControls();
            settingsGrid.ColumnWidthChanged += (s, e) =>
            {
                RepositionHostedControls();
                settingsGrid.Refresh();
            };
            settingsGrid.MouseUp += (s, e) =>
            {
                RepositionHostedControls();
                settingsGrid.Refresh();
            };
            Shown += (s, e) =>
            {
                ResizeGridToBar();
                CenterWriteButton();
                RepositionHostedControls();
            };
            SizeChanged += (s, e) => RepositionHostedControls();
            var repositionTimer = new Timer { Interval = 1000 };
            repositionTimer.Tick += (s, e) => RepositionHostedControls();
            repositionTimer.Start();
            FormClosed += (s, e) => repositionTimer.Dispose();

            ResumeLayout(false);
        }

        /// <summary>
        /// Centers the Print button (btnFormat) in the bottom bar both ways. It does nothing until
        /// both exist, and runs at creation, on Shown and on every resize.
        /// </summary>
        private void CenterWriteButton()
        {
            if (btnFormat == null || writeBar == null) return;
            btnFormat.Left = (writeBar.ClientSize.Width - btnFormat.Width) / 2;
            btnFormat.Top = (writeBar.Height - btnFormat.Height) / 2;
        }

        /// <summary>
        /// Stretches the grid down to 10 px above the bottom bar, never below 120 px. For example,
        /// a bar top of 642 with a grid top of 145 gives 487.
        /// </summary>
        private void ResizeGridToBar()
        {
            if (settingsGrid == null || writeBar == null) return;
            if (WindowState == FormWindowState.Minimized) return;
            int h = writeBar.Top - settingsGrid.Top - 10;
            if (h < 120) h = 120;
            settingsGrid.Height = h;
        }

        /// <summary>
        /// Edited cells are drawn white with black text, whatever the row's grey lock style.
        /// </summary>
        private void SettingsGrid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            e.CellStyle.BackColor = Color.White;
            e.CellStyle.ForeColor = Color.Black;
            e.CellStyle.SelectionBackColor = Color.FromArgb(255, 255, 204);
            e.CellStyle.SelectionForeColor = Color.Black;
            if (e.Control != null)
            {
                e.Control.BackColor = Color.White;
                e.Control.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// When the first two rows hold the same serial after trimming, the first is cleared:
        /// "A123" in both leaves only the second. The clear raises CellValueChanged once more, and
        /// that call finds the first row empty and stops.
        /// </summary>
        private void ValidateSerialNumbers()
        {
            if (settingsGrid.Rows.Count < 2) return;
            string serialTrx  = settingsGrid.Rows[0].Cells[3].Value?.ToString() ?? "";
            string serialAmp = settingsGrid.Rows[1].Cells[3].Value?.ToString() ?? "";
            if (!string.IsNullOrEmpty(serialTrx) && !string.IsNullOrEmpty(serialAmp) && serialTrx.Trim() == serialAmp.Trim())
                settingsGrid.Rows[0].Cells[3].Value = "";
        }

        /// <summary>
        /// Collects every numbered row and snapshots the baselines. It cancels any earlier read and
        /// marks this one through thisRead. Rows are then cleared and refilled from the radio or
        /// the file, and the rows read are unlocked. Closing the dialog during the awaited read
        /// ends the method before the grid is touched again.
        /// </summary>
        private async void BtnRead_Click(object sender, System.EventArgs e)
        {
            var parametersToRead = new List<string>();
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    string no = row.Cells["No"].Value?.ToString();
                    if (string.IsNullOrEmpty(no))
                        continue;
                    parametersToRead.Add(no);
                }
            }
            var preReadValues = new Dictionary<string, string>(originalParameterValues);
            var parentForm = Owner as Form1;
            parentForm?.comPortTab?.DisableControlButtons();

            isReadingOperation = true;
            readCancellationTokenSource?.Cancel();
            var thisRead = readCancellationTokenSource = new System.Threading.CancellationTokenSource();
            try
            {
                // Controls are created before values are cleared, so the rows cleared below
                // already hold their controls.
                LoadControlsAfterRead();
                bool isConnected = false;
                string liveUpSerial = "";
                string liveVersion = "";
                if (parentForm?.comPortTab != null)
                {
                    // "Connected" here means the COM port tab has a cached identity, not that the
                    // port is open.
                    liveUpSerial = parentForm.comPortTab.CachedSerialNumber ?? "";
                    liveVersion = parentForm.comPortTab.CachedVersion ?? "";
                    if (!string.IsNullOrWhiteSpace(liveUpSerial) || !string.IsNullOrWhiteSpace(liveVersion))
                        isConnected = true;
                }
                // The first row's serial is kept and restored after the read.
                string preservedSerialNumber = "";
                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        if (row.Cells["No"].Value?.ToString() == "1")
                        {
                            preservedSerialNumber = row.Cells["InitialValue"].Value?.ToString() ?? "";
                            break;
                        }
                    }
                }
                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string No = row.Cells["No"].Value?.ToString();
                        bool fileExists = System.IO.File.Exists(SETTINGS_FILE);

                        // Row 1 is cleared only when the settings file exists, and rows 2 and 3
                        // only when connected or the file exists. Otherwise those rows keep their
                        // values; all other rows are always cleared.
                        if ((No == "1" || No == "2" || No == "3") && !((No != "1" || fileExists) && (No != "2" && No != "3" || isConnected || fileExists)))
                            continue;

                        row.Cells["InitialValue"].Value = "";
                        row.Cells["NewValue"].Value = "";

                        var hostedControl = row.Cells[3].Tag as Control;
                        if (hostedControl != null)
                        {
                            hostedControl.Visible = false;
                            controlIntendedVisibility[hostedControl] = false;
                        }
                    }
                }

                if (isConnected)
                {
                    SetGridValueByRowNumber("2", liveUpSerial);
                    SetGridValueByRowNumber("3", liveVersion);
                }
                else
                {
                    LoadParameterFromFile("2");
                    LoadParameterFromFile("3");
                }

                // Rows 2 and 3 are removed from the read list so the live values just written are
                // not overwritten. The print list still includes them, at the end.
                parametersToRead.RemoveAll(p => p == "2" || p == "3");
                selectedParametersForPrinting = parametersToRead.ToList();
                selectedParametersForPrinting.AddRange(new[] { "2", "3" });
                // An open port decides between a radio read and a file load; the cached identity
                // above does not.
                if (comPortManager != null && comPortManager.IsConnected)
                {
                    await ReadSelectedParametersAsync(parametersToRead);
                    if (!IsDisposed && Visible)
                        MessageBox.Show("Read completed.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    foreach (var rowNum in parametersToRead)
                        LoadParameterFromFile(rowNum);
                    MessageBox.Show("Loaded.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                if (IsDisposed || !Visible)
                    return;
                // Row 1 is reloaded from the file and then overwritten by the kept serial when
                // that is non-empty.
                LoadParameterFromFile("1");
                if (!string.IsNullOrEmpty(preservedSerialNumber))
                {
                    foreach (DataGridViewRow row in settingsGrid.Rows)
                    {
                        if (!row.IsNewRow)
                        {
                            if (row.Cells["No"].Value?.ToString() == "1")
                            {
                                row.Cells["InitialValue"].Value = preservedSerialNumber;
                                break;
                            }
                        }
                    }
                }
                settingsGrid.ReadOnly = false;
                // The read list holds every numbered row, so each numbered row is unlocked; only
                // rows without a number are greyed.
                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string rowNum = row.Cells["No"].Value?.ToString();
                        if (parametersToRead.Contains(rowNum) || rowNum == "2" || rowNum == "3")
                        {
                            row.ReadOnly = false;
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.Empty;
                            row.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                            row.Visible = true;
                        }
                        else
                        {
                            row.ReadOnly = true;
                            row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
                            row.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
                        }
                    }
                }
                settingsGrid.Columns[0].ReadOnly = true;
                foreach (DataGridViewRow row in settingsGrid.Rows)
                    if (!row.IsNewRow)
                    {
                        row.Cells[1].ReadOnly = true;
                        row.Cells[2].ReadOnly = true;
                        row.Cells[4].ReadOnly = true;
                    }

                RepositionHostedControls();
            }
            finally
            {
                // Runs even on an early return or an exception, so the port tab buttons and the
                // read flag are always restored: by the newer read when one cancelled this one.
                if (thisRead == readCancellationTokenSource)
                {
                    parentForm?.comPortTab?.EnableControlButtons();
                    isReadingOperation = false;
                    bool valuesChanged = false;
                    foreach (DataGridViewRow row in settingsGrid.Rows)
                    {
                        if (!IsSendableParameterRow(row, out string rowNum, out _))
                            continue;

                        string currentValue = GetCurrentValueFromRow(row);
                        // A row missing from the pre-read snapshot counts as changed. Baselines
                        // are then recaptured, so freshly read values are not reported as unsent.
                        if (!preReadValues.TryGetValue(rowNum, out string preRead) || currentValue != preRead)
                        {
                            valuesChanged = true;
                            break;
                        }
                    }
                    CaptureAllParameterBaselines();
                    if (valuesChanged)
                        SettingsChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// A row is sendable when it is visible, is not one of the first three rows and is not
        /// Contrast, LED or COLOR. Those three are sent live by the slider queue. Both out values
        /// are set even when the result is false.
        /// </summary>
        private bool IsSendableParameterRow(DataGridViewRow row, out string rowNum, out string parameterName)
        {
            rowNum = row.Cells["No"].Value?.ToString();
            parameterName = row.Cells["Parameter"].Value?.ToString();
            if (row.IsNewRow || !row.Visible) return false;
            if (rowNum == "1" || rowNum == "2" || rowNum == "3") return false;
            if (parameterName == "Contrast" || parameterName == "LED" || parameterName == "COLOR")
                return false;
            return true;
        }

        /// <summary>
        /// Sends only the non-empty values that differ from their baseline, on a worker thread. A
        /// successful send moves that row's baseline to the sent value, back on the UI thread.
        /// Returns the number of values sent; 0 when not connected.
        /// </summary>
        private async Task<int> SendChangedParametersToRadioAsync()
        {
            // EndEdit commits a half-typed cell so its value is included.
            settingsGrid.EndEdit();
            if (comPortManager == null || !comPortManager.IsConnected)
                return 0;

            var toSend = new List<(string rowNum, string paramName, string value)>();
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!IsSendableParameterRow(row, out string rowNum, out string paramName))
                    continue;

                string currentValue = GetCurrentValueFromRow(row);
                if (string.IsNullOrEmpty(currentValue))
                    continue;

                // A row with no baseline is always sent; an empty value never is.
                if (originalParameterValues.TryGetValue(rowNum, out string origValue) && currentValue == origValue)
                    continue;

                toSend.Add((rowNum, paramName, currentValue));
            }

            var sent = new List<(string rowNum, string paramName, string value)>();
            // SendParameterToRadio pauses 150 ms after each success, so ten values take about 1.5
            // s on a worker thread.
            await Task.Run(() =>
            {
                foreach (var item in toSend)
                {
                    if (SendParameterToRadio(item.paramName, item.value))
                        sent.Add(item);
                }
            });
            foreach (var item in sent)
                originalParameterValues[item.rowNum] = item.value;

            return sent.Count;
        }

        /// <summary>
        /// Asks for confirmation, then disables Read and Write and shows the sending text while the
        /// changed values go out. The result box reports the count or that nothing changed.
        /// Buttons, cursor and text are restored only while the form still exists.
        /// </summary>
        private async void BtnSendToRadio_Click(object sender, System.EventArgs e)
        {
            settingsGrid.EndEdit();
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("COM port not connected. Cannot send parameters to radio.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var confirmResult = MessageBox.Show(
                "Send these settings to the radio?",
                "Please Confirm",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirmResult != DialogResult.Yes)
                return;

            btnRead.Enabled = false;
            btnSendToRadio.Enabled = false;
            Cursor oldCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            var originalSubtitleText = subtitleLabel.Text;
            subtitleLabel.Text = SendingSubtitleText;
            try
            {
                int sentCount = await SendChangedParametersToRadioAsync();
                if (sentCount > 0)
                    MessageBox.Show($"Sent {sentCount} parameter(s) to radio.",
                        "Send Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("No changed parameters to send.",
                        "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error sending parameters to radio: " + UserErrorMessages.Friendly(ex), "Send Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!IsDisposed)
                {
                    btnRead.Enabled = true;
                    btnSendToRadio.Enabled = true;
                    this.Cursor = oldCursor;
                    subtitleLabel.Text = originalSubtitleText;
                }
            }
        }

        /// <summary>
        /// Uses the same rules as sending: empty values are ignored, and a value with no baseline
        /// counts as a change.
        /// </summary>
        private bool HasUnsentParameterChanges()
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!IsSendableParameterRow(row, out string rowNum, out _))
                    continue;

                string currentValue = GetCurrentValueFromRow(row);
                if (string.IsNullOrEmpty(currentValue))
                    continue;

                if (!originalParameterValues.TryGetValue(rowNum, out string origValue) || currentValue != origValue)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Puts each sendable row's baseline back into its control through
        /// UpdateParameterControlFromFile, which also rewrites that baseline. Rows without a
        /// baseline are skipped, and blank baselines change nothing.
        /// </summary>
        private void RevertParameterChangesToOriginal()
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!IsSendableParameterRow(row, out string rowNum, out string paramName))
                    continue;

                if (!originalParameterValues.TryGetValue(rowNum, out string origValue))
                    continue;

                UpdateParameterControlFromFile(paramName, origValue);
            }
        }

        /// <summary>
        /// Runs twice when the user chooses to send. The first pass cancels the close, sends the
        /// changes, sets readyToClose and calls Close again. The second pass sees both flags and
        /// only detaches. Close attempts while the send is running are cancelled. Choosing No
        /// reverts the controls, and Cancel keeps the dialog open. With no connection or no changes
        /// it simply detaches.
        /// </summary>
        private async void SettingsDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isClosingInProgress)
            {
                if (!readyToClose)
                {
                    e.Cancel = true;
                    return;
                }
                DetachAndCancelPendingOperations();
                return;
            }
            if (settingsGrid.IsCurrentCellInEditMode)
                settingsGrid.EndEdit();
            if (comPortManager != null && comPortManager.IsConnected && HasUnsentParameterChanges())
            {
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
                    e.Cancel = true;
                    isClosingInProgress = true;
                    var originalSubtitleText = subtitleLabel.Text;
                    subtitleLabel.Text = SendingSubtitleText;
                    try
                    {
                        await SendChangedParametersToRadioAsync();
                        if (!IsDisposed)
                        {
                            subtitleLabel.Text = SavedSuccessSubtitleText;
                            // The pause keeps the success text on screen before the window closes.
                            await Task.Delay(900);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            MessageBox.Show("Error saving changes before close: " + UserErrorMessages.Friendly(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        readyToClose = true;
                        if (!IsDisposed)
                        {
                            subtitleLabel.Text = originalSubtitleText;
                            Close();
                        }
                    }
                    return;
                }

                RevertParameterChangesToOriginal();
            }
            DetachAndCancelPendingOperations();
        }

        /// <summary>
        /// Cancels the read loop and both pending waiters, so awaiting reads end as cancelled
        /// instead of timing out. It then unsubscribes from the port, so no reply or status change
        /// reaches the closed form.
        /// </summary>
        private void DetachAndCancelPendingOperations()
        {
            isReadingOperation = false;
            readCancellationTokenSource?.Cancel();
            var pendObj = pendingResponseObject;
            if (pendObj != null)
            {
                pendingResponseObject = null;
                pendObj.SetCanceled();
            }
            var pendInt = pendingResponse;
            if (pendInt != null)
            {
                pendingResponse = null;
                pendInt.SetCanceled();
            }
            if (comPortManager != null)
            {
                comPortManager.DataReceived -= ComPortManager_DataReceived;
                comPortManager.ConnectionStatusChanged -= ComPortManager_ConnectionStatusChanged;
            }
        }

        /// <summary>
        /// Builds one print row per grid row that has a number or a name, then shows the print
        /// preview. Descriptions are restored from DefaultParamDescriptions as in PopulateGrid, and
        /// the failed-read marker -99999 prints as blank. Initial values of menus 70 and above use
        /// a 9-point font. The F1-SET and S-FuL rows get a 40 px height; other rows get 0. The
        /// footer adds the options text unless it is the placeholder.
        /// </summary>
        private void BtnFormat_Click(object sender, System.EventArgs e)
        {
            var rows = new List<DocumentEditorForm.EditorRow>();
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    string no = row.Cells[0].Value?.ToString() ?? "";
                    string param = row.Cells[1].Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(no) && string.IsNullOrWhiteSpace(param))
                        continue;

                    string desc = row.Cells[2].Value?.ToString() ?? "";
                    if (DefaultParamDescriptions.TryGetValue(param, out string canonicalDesc))
                    {
                        if (desc.Trim().EndsWith("in menu", StringComparison.OrdinalIgnoreCase) ||
                            string.IsNullOrEmpty(ExtractMenuNumberFromDescription(desc)))
                        {
                            desc = canonicalDesc;
                        }
                    }
                    string val1 = row.Cells[3].Value?.ToString() ?? "";
                    if (val1 == "-99999")
                        val1 = "";
                    string val2 = row.Cells[4].Value?.ToString() ?? "";
                    if (val2 == "-99999")
                        val2 = "";

                    float fontSize = 10f;
                    string descStr = row.Cells["Description"].Value?.ToString() ?? "";
                    string menuNumStr = ExtractMenuNumberFromDescription(descStr);
                    if (int.TryParse(menuNumStr, out int menu) && menu >= 70)
                        fontSize = 9f;

                    float rowHeight = 0f;
                    if (param == "F1-SET" || param == "S-FuL")
                        rowHeight = 40f;

                    rows.Add(new DocumentEditorForm.EditorRow
                    {
                        Height = rowHeight,
                        Cells = new DocumentEditorForm.TableCell[]
                        {
                            new DocumentEditorForm.TableCell { Text = no, Alignment = StringAlignment.Center },
                            new DocumentEditorForm.TableCell { Text = param, Alignment = StringAlignment.Center },
                            new DocumentEditorForm.TableCell { Text = desc, Alignment = StringAlignment.Near, FontSize = 9 },
                            new DocumentEditorForm.TableCell { Text = val1, Alignment = StringAlignment.Center, FontSize = fontSize },
                            new DocumentEditorForm.TableCell { Text = val2, Alignment = StringAlignment.Center },
                        }
                    });
                }
            }
            string footer = installedOptionsLabel.Text;
            if (installedOptionsTextBox != null && !string.IsNullOrWhiteSpace(installedOptionsTextBox.Text) && installedOptionsTextBox.Text != "Enter installed options details here...")
                footer += " " + installedOptionsTextBox.Text;
            string notes = "Those listed parameters are individually aligned and may not be the same if menu 40 full reset is performed.\r\nPlease retain this sheet and use it to restore settings if needed.";
            var previewForm = new DocumentEditorForm(rows, titleLabel.Text, notes, footer) { StartPosition = FormStartPosition.CenterScreen };
            previewForm.ShowPrintPreview();
            previewForm.Dispose();
        }

        /// <summary>
        /// Copies the COM port tab's cached uP serial and version into rows 2 and 3. Blank values
        /// leave the cells alone, and any error is swallowed.
        /// </summary>
        private void SetLiveDeviceInfoFromComPortTab()
        {
            var form1Parent = Owner as Form1;
            if (form1Parent?.comPortTab == null || settingsGrid == null) return;
            try
            {
                SetGridValueByRowNumber("2", form1Parent.comPortTab.CachedSerialNumber);
                SetGridValueByRowNumber("3", form1Parent.comPortTab.CachedVersion);
            }
            catch
            {
            }
        }

        private void SetGridValueByRowNumber(string rowNum, string value)
        {
            // A blank value does nothing, so existing text survives.
            if (string.IsNullOrWhiteSpace(value)) return;
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.IsNewRow) continue;
                if (row.Cells["No"].Value?.ToString() == rowNum)
                {
                    if (row.Cells.Count <= 3) break;
                    row.Cells[3].Value = value;
                    break;
                }
            }
        }
    }
}
