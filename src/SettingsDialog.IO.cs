/*
 * Provides row lookups by "No", row removal, unlocking, and the read sequences. Radio reads go one
 * menu at a time in ascending menu order. Each waits up to 2 s for ParseParameterResponse to
 * complete pendingResponseObject, and -99999 marks a read that failed. Rows without a menu
 * (serial, uP serial, firmware) come from the COM port tab's cached values or from the settings
 * file. UnlockAndLoadControls ends by capturing baselines, so what is loaded counts as unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PasscodeGen.Controls.CustomControls;
using PasscodeGen.Models;
using static PasscodeGen.Models.SettingsDataModel;

namespace PasscodeGen
{
    public partial class SettingsDialog
    {
        private void RemoveParameterAtRuntime(string rowNo)
        {
            // Rows are removed from the end backwards, so removing one does not shift the rows not
            // yet checked. A hosted control is removed and disposed first, because its only
            // reference is the row's Tag.
            for (int i = settingsGrid.Rows.Count - 1; i >= 0; i--)
            {
                if (settingsGrid.Rows[i].Cells["No"].Value?.ToString() == rowNo)
                {
                    Control ctrl = settingsGrid.Rows[i].Cells[3].Tag as Control;
                    if (ctrl != null)
                    {
                        settingsGrid.Controls.Remove(ctrl);
                        ctrl.Dispose();
                    }
                    settingsGrid.Rows.RemoveAt(i);
                }
            }
            if (File.Exists(SETTINGS_FILE))
            {
                var lines = File.ReadAllLines(SETTINGS_FILE).ToList();
                bool modified = false;
                for (int i = lines.Count - 1; i >= 0; i--)
                {
                    // Every file line whose first field is this number is dropped, and the file is
                    // rewritten only when something was removed.
                    if (lines[i].Split('\t')[0].Trim() == rowNo)
                    {
                        lines.RemoveAt(i);
                        modified = true;
                    }
                }
                if (modified) File.WriteAllLines(SETTINGS_FILE, lines);
            }
        }

        private string GetParameterNameForRow(string rowNum)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
                if (row.Cells["No"].Value?.ToString() == rowNum)
                    return row.Cells["Parameter"].Value?.ToString() ?? "";
            return "";
        }

        /// <summary>
        /// A row is read from the radio when its description contains "menu " with the space,
        /// ignoring case. "…in menu 24" qualifies, but a description ending "in menu" does not. Row
        /// 1 and unknown rows never qualify.
        /// </summary>
        private bool IsTransceiverParameter(string rowNum)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.Cells["No"].Value?.ToString() == rowNum)
                {
                    string description = row.Cells["Description"].Value?.ToString() ?? "";
                    if (rowNum == "1") return false;
                    return description.ToLower().Contains("menu ");
                }
            }
            return false;
        }

        private string GetDescriptionForRow(string rowNum)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
                if (row.Cells["No"].Value?.ToString() == rowNum)
                    return row.Cells["Description"].Value?.ToString() ?? "";
            return "";
        }

        /// <summary>
        /// Creates all controls, unlocks and shows every row, and loads each cell's text into its
        /// control with command sending suppressed. It then locks the No, Parameter, Description
        /// and New Value cells again and repositions the controls. Baselines are captured last, so
        /// the loaded values count as unchanged.
        /// </summary>
        public void UnlockAndLoadControls()
        {
            settingsGrid.ReadOnly = false;
            suppressParameterCommands = true;
            LoadControlsAfterRead();

            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    row.ReadOnly = false;
                    // An empty back color removes the grey lock marker the context menu looks for.
                    row.DefaultCellStyle.BackColor = System.Drawing.Color.Empty;
                    row.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                    row.Visible = true;

                    // Restore visibility of hosted controls and their values
                    var ctrl = row.Cells[3].Tag as Control;
                    if (ctrl != null)
                    {
                        ctrl.Visible = true;
                        controlIntendedVisibility[ctrl] = true;
                        string val = row.Cells[3].Value?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(val))
                        {
                            if (ctrl is SliderEditor sliderEditor)
                            {
                                // Slider text that is not a whole number leaves the slider as it
                                // is.
                                if (int.TryParse(val, out int intVal))
                                    sliderEditor.Value = intVal;
                            }
                            else if (ctrl is NumericUpDown numCtrl)
                            {
                                // Parse with the invariant '.' separator first, fall back to the current culture.
                                string invariantVal = val.Replace(",", ".");
                                decimal decVal;
                                bool parsed = false;
                                if (decimal.TryParse(invariantVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decVal))
                                    parsed = true;
                                else if (decimal.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decVal))
                                    parsed = true;

                                if (parsed)
                                {
                                    // The range widens to fit the stored value, so a saved 7.3 on
                                    // a -5 to 5 box still loads.
                                    if (decVal < numCtrl.Minimum)
                                        numCtrl.Minimum = decVal;
                                    if (decVal > numCtrl.Maximum)
                                        numCtrl.Maximum = decVal;
                                    numCtrl.Value = decVal;
                                }
                            }
                        }
                    }
                }
            }

            settingsGrid.Columns[0].ReadOnly = true;
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    row.Cells[1].ReadOnly = true;
                    row.Cells[2].ReadOnly = true;
                    row.Cells[4].ReadOnly = true;
                }
            }

            RepositionHostedControls();
            // controlsInitialized lets LoadFromWorkspace capture baselines from now on.
            controlsInitialized = true;
            CaptureAllParameterBaselines();
            suppressParameterCommands = false;
        }

        private string FormatDescriptionForGrid(string desc)
        {
            // Null or empty text is returned unchanged; line breaks become spaces so each row
            // stays one line high.
            if (string.IsNullOrEmpty(desc)) return desc;
            return desc.Replace("\r\n", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Reads the listed rows in ascending menu order, sorting the caller's list in place; rows
        /// without a menu sort first. The loop stops when this read's cancellation source is
        /// cancelled or cleared. It also stops at the first row with menu 70 or above whose radio
        /// read fails. Failures below menu 70 do not stop it.
        /// </summary>
        private async Task ReadSelectedParametersAsync(List<string> parameterNumbers)
        {
            if (parameterNumbers.Count == 0) return;

            var parentForm = Owner as Form1;
            string liveUpSerial = "";
            string liveVersion = "";
            if (parentForm?.comPortTab != null)
            {
                // Cached values from the COM port tab, read once before the loop; either may be
                // empty.
                liveUpSerial = parentForm.comPortTab.CachedSerialNumber;
                liveVersion = parentForm.comPortTab.CachedVersion;
            }

            var (serialNumber, uPSerialNumber, fwVersion) = LoadDeviceInfoFromSettingsFile();

            parameterNumbers.Sort((a, b) =>
            {
                string descA = GetDescriptionForRow(a);
                string descB = GetDescriptionForRow(b);
                int menuA = ExtractMenuNumberFromDescriptionInt(descA);
                int menuB = ExtractMenuNumberFromDescriptionInt(descB);
                return menuA.CompareTo(menuB);
            });

            bool skipHiddenMenus = false;
            bool timedOutOnHiddenMenu = false;
            foreach (string rowNum in parameterNumbers)
            {
                if (readCancellationTokenSource == null || readCancellationTokenSource.IsCancellationRequested)
                    break;
                string description = GetDescriptionForRow(rowNum);
                int menuNum = ExtractMenuNumberFromDescriptionInt(description);
                if (!skipHiddenMenus || menuNum < 70)
                {
                    if (IsTransceiverParameter(rowNum))
                    {
                        if (skipHiddenMenus && menuNum >= 70)
                            continue;
                        object paramValue = await ReadSingleTransceiverParameterAsync(rowNum);
                        if (menuNum >= 70 && paramValue is int intVal && intVal == -99999)
                        {
                            timedOutOnHiddenMenu = true;
                            skipHiddenMenus = true;
                            break;
                        }
                    }
                    else if (rowNum == "1")
                    {
                        if (comPortManager != null && comPortManager.IsConnected)
                        {
                            // While connected, the saved serial is loaded only when the live uP
                            // serial matches the one in the file. A different device clears the
                            // serial instead.
                            if (!string.IsNullOrEmpty(liveUpSerial) && liveUpSerial.Trim() == uPSerialNumber.Trim())
                                LoadParameterFromFile(rowNum);
                            else
                                settingsGrid.Rows[0].Cells[3].Value = "";
                        }
                        else
                        {
                            LoadParameterFromFile(rowNum);
                        }
                    }
                    else
                    {
                        bool overridden = false;
                        // Live uP serial and firmware take priority over the file. Blank live
                        // values fall back to the file.
                        if (rowNum == "2" && !string.IsNullOrWhiteSpace(liveUpSerial))
                        {
                            SetInitialValueForRow(rowNum, liveUpSerial);
                            overridden = true;
                        }
                        else if (rowNum == "3" && !string.IsNullOrWhiteSpace(liveVersion))
                        {
                            SetInitialValueForRow(rowNum, liveVersion);
                            overridden = true;
                        }
                        if (!overridden)
                            LoadParameterFromFile(rowNum);
                    }
                }
            }
        }

        /// <summary>
        /// Each checked item is text such as "7. F1-SET", and the row number is the text before the
        /// first dot. File rows load at once; radio rows are then read in list order.
        /// </summary>
        private async Task LoadSelectedParametersAsync(CheckedListBox.CheckedItemCollection checkedItems)
        {
            List<string> transceiverParams = new List<string>();
            foreach (var item in checkedItems)
            {
                string rowNum = ((string)item).Split('.')[0].Trim();
                if (IsTransceiverParameter(rowNum))
                    transceiverParams.Add(rowNum);
                else
                    LoadParameterFromFile(rowNum);
            }
            if (transceiverParams.Count > 0)
                await ReadTransceiverParametersSequentiallyAsync(transceiverParams);
        }

        /// <summary>
        /// Reads every row that has a menu number from the radio, in menu order. Afterwards
        /// LoadSpecificParametersFromFile overwrites rows 0 to 3 and the menu 75 and 80 rows with
        /// the file's values, so for those rows the file wins.
        /// </summary>
        private async Task ReadAllTransceiverParametersAsync()
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("COM port not connected. Cannot read transceiver parameters.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var allParams = new List<string>();
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    string rowNum = row.Cells["No"].Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(rowNum) && IsTransceiverParameter(rowNum))
                    {
                        string desc = GetDescriptionForRow(rowNum);
                        if (int.TryParse(ExtractMenuNumberFromDescription(desc), out int menuNum))
                            allParams.Add(rowNum);
                    }
                }
            }
            allParams.Sort((a, b) =>
            {
                string descA = GetDescriptionForRow(a);
                string descB = GetDescriptionForRow(b);
                int menuA = ExtractMenuNumberFromDescriptionInt(descA);
                int menuB = ExtractMenuNumberFromDescriptionInt(descB);
                return menuA.CompareTo(menuB);
            });
            if (allParams.Count > 0)
                await ReadTransceiverParametersSequentiallyAsync(allParams);
            LoadSpecificParametersFromFile();
        }

        /// <summary>
        /// Reads rows in list order, one request at a time, with a 20 ms gap between replies. A row
        /// with no menu number is skipped. Invoke is synchronous, so each control shows its value
        /// before the next request goes out. A failed read passes -99999, which
        /// UpdateParameterControl ignores.
        /// </summary>
        private async Task ReadTransceiverParametersSequentiallyAsync(List<string> parameterNumbers)
        {
            foreach (string rowNum in parameterNumbers)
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
                        if (this.InvokeRequired)
                            this.Invoke(new Action(() => UpdateParameterControl(parameterName, value)));
                        else
                            UpdateParameterControl(parameterName, value);
                        await Task.Delay(20);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one upper-case read such as "EX0240000;" and waits at most 2000 ms for
        /// ParseParameterResponse. The result is an int or a double, depending on which branch
        /// decoded the reply. Not connected, a failed send, a timeout or an exception all give
        /// -99999. pendingResponse is cleared first, so only this object waiter takes the reply.
        /// </summary>
        private async Task<object> ReadTransceiverParameterValueAsync(string menuNumber)
        {
            if (comPortManager == null || !comPortManager.IsConnected)
                return -99999;

            try
            {
                suppressParameterCommands = true;
                TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
                pendingResponse = null;
                pendingResponseObject = tcs;
                int menuInt = int.Parse(menuNumber);
                string formattedMenu = menuInt.ToString("D3");
                string readCommand = "EX" + formattedMenu + "0000;";
                if (comPortManager.SendData(readCommand))
                {
                    var timeoutTask = Task.Delay(2000);
                    var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
                    if (completedTask == tcs.Task)
                        return await tcs.Task;
                    else
                    {
                        pendingResponseObject = null;
                        return -99999;
                    }
                }
                else
                {
                    pendingResponseObject = null;
                    return -99999;
                }
            }
            catch
            {
                pendingResponseObject = null;
                return -99999;
            }
            finally
            {
                // The finally clears suppression even when the caller had it on;
                // ReadSingleTransceiverParameterAsync sets it again for its own update.
                suppressParameterCommands = false;
            }
        }
    }
}
