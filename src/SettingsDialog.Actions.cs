/*
 * Fills the settings grid from the tab-separated settings file and pushes those values into the
 * controls hosted in the Initial Value column (index 3). Each loader reads the file again and
 * keeps only lines whose first field is a whole number. It matches them to grid rows by the "No"
 * cell and takes the fourth field as the initial value. UpdateParameterControlFromFile is the
 * shared last step: it shows the row's control, records the value as the row's baseline in
 * originalParameterValues and sets the control. That baseline is what later change detection
 * compares against. Other methods clear all values and fill the serial and firmware rows from live
 * device data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PasscodeGen.Controls.CustomControls;
using PasscodeGen.Models;

namespace PasscodeGen
{
    public partial class SettingsDialog
    {
        /// <summary>
        /// Loads file values only into rows numbered 0 to 3 and rows whose description mentions
        /// menu 75 or 80. For example, the file line "20\tPA-t\tPA temperature in menu 75\t42" puts
        /// "42" into row 20 and then into its hosted control.
        /// </summary>
        private void LoadSpecificParametersFromFile()
        {
            // A missing file leaves the grid exactly as it is.
            if (!File.Exists(SETTINGS_FILE)) return;

            string[] lines = File.ReadAllLines(SETTINGS_FILE);
            var fileParameters = new Dictionary<string, string[]>();
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Fields are row number, parameter name, description, initial value and, when
                // present, new value.
                string[] parts = line.Split('\t');
                if (parts.Length >= 2)
                {
                    string noVal = parts[0].Trim();
                    // Lines whose first field is not a whole number, such as a header, are
                    // ignored. A later line with the same number replaces an earlier one, so the
                    // last line wins.
                    if (int.TryParse(noVal, out _))
                        fileParameters[noVal] = parts;
                }
            }

            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                string num = row.Cells["No"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(num)) continue;
                bool shouldLoadFromFile = false;
                // This is a string comparison against the "No" cell, so only these exact texts
                // qualify.
                if (num == "0" || num == "1" || num == "2" || num == "3") shouldLoadFromFile = true;
                string description = row.Cells["Description"].Value?.ToString() ?? "";
                if (description.Contains("menu 75") || description.Contains("menu 80"))
                    shouldLoadFromFile = true;

                if (shouldLoadFromFile && fileParameters.ContainsKey(num))
                {
                    string[] parts = fileParameters[num];
                    // A blank or missing fourth field leaves the row's current initial value in
                    // place.
                    if (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3]))
                    {
                        string initialValue = parts[3].Trim();
                        row.Cells["InitialValue"].Value = initialValue;
                        string paramName = row.Cells["Parameter"].Value?.ToString() ?? "";
                        // The parameter name comes from the grid row, not from the file, so the
                        // control update finds the row even when the file spells the name
                        // differently.
                        UpdateParameterControlFromFile(paramName, initialValue);
                    }
                }
            }
        }

        /// <summary>
        /// Loads file values into the calibration rows, meaning rows whose description gives a menu
        /// number of 70 or above. For example, "…in menu 72" gives "072", which parses to 72 and
        /// qualifies; "…in menu 24" is skipped, and a description without a menu number fails to
        /// parse and is skipped.
        /// </summary>
        private void LoadCalibrationParametersFromFile()
        {
            if (!File.Exists(SETTINGS_FILE)) return;

            string[] lines = File.ReadAllLines(SETTINGS_FILE);
            var fileParameters = new Dictionary<string, string[]>();
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Split('\t');
                if (parts.Length >= 2)
                {
                    string noVal = parts[0].Trim();
                    if (int.TryParse(noVal, out _))
                        fileParameters[noVal] = parts;
                }
            }

            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                // The placeholder row for new entries has no values and is passed over.
                if (row.IsNewRow) continue;
                string num = row.Cells["No"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(num) || !fileParameters.ContainsKey(num)) continue;

                string description = row.Cells["Description"].Value?.ToString() ?? "";
                string menuNumber = ExtractMenuNumberFromDescription(description);
                // The three-digit text such as "075" parses to 75 for the range test.
                if (!int.TryParse(menuNumber, out int menu) || menu < 70) continue;

                string[] parts = fileParameters[num];
                if (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3]))
                {
                    string initialValue = parts[3].Trim();
                    row.Cells["InitialValue"].Value = initialValue;
                    string paramName = row.Cells["Parameter"].Value?.ToString() ?? "";
                    UpdateParameterControlFromFile(paramName, initialValue);
                }
            }
        }

        /// <summary>
        /// Copies the saved name and description into cells 1 and 2 (Parameter, Description) and
        /// empties cells 3 and 4 (Initial Value, New Value). Only lines with at least five fields
        /// count. Of the four values kept per line, only the first two are written.
        /// </summary>
        private void LoadSavedParamsToGrid()
        {
            if (!File.Exists(SETTINGS_FILE)) return;
            var savedParams = new Dictionary<string, string[]>();
            foreach (string line in File.ReadAllLines(SETTINGS_FILE))
            {
                string[] parts = line.Split('\t');
                if (parts.Length >= 5)
                {
                    string noVal = parts[0].Trim();
                    if (int.TryParse(noVal, out _))
                        savedParams[noVal] = new[] { parts[1].Trim(), parts[2].Trim(), parts[3].Trim(), parts[4].Trim() };
                }
            }
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                // Cells are addressed by position here; the column order is No, Parameter,
                // Description, InitialValue, NewValue.
                string rowNo = row.Cells[0].Value?.ToString();
                if (string.IsNullOrWhiteSpace(rowNo)) continue;
                if (savedParams.ContainsKey(rowNo))
                {
                    var data = savedParams[rowNo];
                    row.Cells[1].Value = data[0];
                    row.Cells[2].Value = data[1];
                    row.Cells[3].Value = "";
                    row.Cells[4].Value = "";
                }
            }
        }

        /// <summary>
        /// Only the file line numbered 3 is used; its fourth field becomes FirmwareVersion. When
        /// several such lines exist the last one wins, and a blank field sets an empty version.
        /// </summary>
        private void LoadDeviceInfoFromFile()
        {
            if (!File.Exists(SETTINGS_FILE)) return;
            foreach (string line in File.ReadAllLines(SETTINGS_FILE))
            {
                string[] parts = line.Split('\t');
                if (parts.Length >= 4)
                {
                    string noVal = parts[0].Trim();
                    if (int.TryParse(noVal, out _))
                    {
                        string value = parts[3].Trim();
                        if (noVal == "3") FirmwareVersion = value;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the saved installed-options text when the file has real content. An empty file,
        /// the placeholder text, a missing file or any read error falls through to the built-in
        /// default list.
        /// </summary>
        private void LoadInstalledOptionsText()
        {
            try
            {
                if (File.Exists(INSTALLED_OPTIONS_FILE))
                {
                    string text = File.ReadAllText(INSTALLED_OPTIONS_FILE).Trim();
                    if (!string.IsNullOrWhiteSpace(text) && text != "Enter installed options details here...")
                    {
                        installedOptionsTextBox.Text = text;
                        installedOptionsTextBox.ForeColor = Color.Black;
                        // Returning here keeps the default list below from overwriting the loaded
                        // text.
                        return;
                    }
                }
            }
            catch { }
            // Reached on every path except a successful load, including after the swallowed
            // exception.
            installedOptionsTextBox.Text = "ATU; BPF160/60m; 2.8kHz/2.3kHz; NB; AF; USB_AUD; TitaniumFP; EU BANDS/US BANDS";
            installedOptionsTextBox.ForeColor = Color.Black;
        }

        /// <summary>
        /// The argument is compared with the row-number field of each line and with each row's "No"
        /// cell. Every matching file line is applied in turn, so the last line for a number decides
        /// the result. Row 1 is handled on its own; every other row gets its initial value, its
        /// description and possibly its new value from the file.
        /// </summary>
        private void LoadParameterFromFile(string menuNumber)
        {
            if (!File.Exists(SETTINGS_FILE)) return;

            string[] lines = File.ReadAllLines(SETTINGS_FILE);
            foreach (string line in lines)
            {
                string[] parts = line.Split('\t');
                if (parts.Length >= 2 && parts[0].Trim() == menuNumber)
                {
                    foreach (DataGridViewRow row in settingsGrid.Rows)
                    {
                        if (row.Cells["No"].Value?.ToString() == menuNumber)
                        {
                            if (menuNumber == "1")
                            {
                                // Row 1 takes the fourth field, or the third when the line has
                                // only three fields.
                                string savedSerial = parts.Length >= 4 ? parts[3].Trim() : (parts.Length >= 3 ? parts[2].Trim() : "");
                                // Text with 20 or more hexadecimal characters, spaces ignored, is
                                // not taken as a serial. For example, "1234 5678 9ABC DEF0 1234"
                                // has 20 such characters and clears the row, while "SN0042"
                                // contains non-hex letters and is kept.
                                bool isHexString = !string.IsNullOrEmpty(savedSerial) && savedSerial.Replace(" ", "").Length >= 20 &&
                                    savedSerial.Replace(" ", "").All(c => char.IsDigit(c) || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'));
                                if (!string.IsNullOrEmpty(savedSerial) && !isHexString)
                                {
                                    SerialNumber = savedSerial;
                                    row.Cells["InitialValue"].Value = savedSerial;
                                }
                                else if (isHexString)
                                {
                                    SerialNumber = "";
                                    row.Cells["InitialValue"].Value = "";
                                }
                            }
                            else
                            {
                                if (parts.Length >= 4)
                                {
                                    row.Cells["InitialValue"].Value = parts[3].Trim();
                                    // The stored description is replaced by the built-in one when
                                    // it ends in "in menu" with no number, or names no menu at
                                    // all. Otherwise the serial read and write code could not find
                                    // a menu number for this row.
                                    string storedDesc = parts[2].Trim();
                                    string paramNameForDesc = row.Cells["Parameter"].Value?.ToString() ?? "";
                                    if (DefaultParamDescriptions.TryGetValue(paramNameForDesc, out string canonDesc))
                                    {
                                        if (storedDesc.EndsWith("in menu", StringComparison.OrdinalIgnoreCase) ||
                                            string.IsNullOrEmpty(ExtractMenuNumberFromDescription(storedDesc)))
                                        {
                                            storedDesc = canonDesc;
                                        }
                                    }
                                    // The cell is rewritten only when the text differs, so an
                                    // unchanged row raises no CellValueChanged event.
                                    if (row.Cells["Description"].Value?.ToString() != FormatDescriptionForGrid(storedDesc))
                                        row.Cells["Description"].Value = FormatDescriptionForGrid(storedDesc);
                                    // Rows 2 to 4 always start with an empty New Value. Other rows
                                    // take a fifth field when the file has one.
                                    if (menuNumber == "1" || menuNumber == "2" || menuNumber == "3" || menuNumber == "4")
                                    {
                                        row.Cells["NewValue"].Value = "";
                                    }
                                    else if (parts.Length > 4)
                                    {
                                        row.Cells["NewValue"].Value = parts[4].Trim();
                                    }
                                }
                                else if (parts.Length >= 3)
                                {
                                    // Shorter lines shift the value left: with three fields the
                                    // third is the value, and with two fields the second is.
                                    row.Cells["InitialValue"].Value = parts[2].Trim();
                                }
                                else if (parts.Length == 2)
                                {
                                    row.Cells["InitialValue"].Value = parts[1].Trim();
                                }
                                string paramName = row.Cells["Parameter"].Value?.ToString();
                                if (!string.IsNullOrEmpty(paramName))
                                {
                                    // The control must exist before the update below, because
                                    // UpdateParameterControlFromFile finds it only through the
                                    // cell's Tag.
                                    CheckAndAddControlForRow(row.Index);
                                    UpdateParameterControlFromFile(paramName, row.Cells["InitialValue"].Value?.ToString());
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties every Initial Value cell and resets each hosted control. A NumericUpDown becomes
        /// 0 for floating-point names, otherwise the larger of 0 and its Minimum: a -50 minimum
        /// gives 0, a 12 minimum gives 12. A SliderEditor becomes 0 and a GridTrackBar its Minimum.
        /// The controls' ValueChanged handlers write their new value back into the cell, so a reset
        /// that changes a control's value refills the cell cleared just before.
        /// </summary>
        private void ClearAllParameterValues()
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    row.Cells[3].Value = "";
                    string parameterName = row.Cells["Parameter"].Value?.ToString();
                    if (!string.IsNullOrEmpty(parameterName))
                    {
                        var intCtrl = row.Cells[3].Tag as NumericUpDown;
                        if (intCtrl != null)
                        {
                            if (IsFloatingPointParameter(parameterName))
                                intCtrl.Value = 0.0m;
                            else
                                intCtrl.Value = Math.Max(0, intCtrl.Minimum);
                        }
                        else
                        {
                            var progressBar = row.Cells[3].Tag as SliderEditor;
                            if (progressBar != null)
                                progressBar.Value = 0;
                            else
                            {
                                var trackBar = row.Cells[3].Tag as GridTrackBar;
                                if (trackBar != null)
                                    trackBar.Value = trackBar.Minimum;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies each file line to the first grid row whose number or parameter name matches. It
        /// then sets the initial value and takes the file's name and description for that row.
        /// Lines with fewer than four fields, a non-numeric first field or a blank initial value
        /// are skipped.
        /// </summary>
        private void LoadInitialValuesFromFile()
        {
            if (!File.Exists(SETTINGS_FILE)) return;
            try
            {
                string[] lines = File.ReadAllLines(SETTINGS_FILE);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] parts = line.Split('\t');
                    if (parts.Length < 4) continue;
                    string noVal = parts[0].Trim();
                    if (!int.TryParse(noVal, out _)) continue;
                    string paramName = parts[1].Trim();
                    string fileDesc  = parts[2].Trim();
                    string initialValue = parts[3].Trim();
                    if (string.IsNullOrWhiteSpace(initialValue)) continue;
                    for (int r = 0; r < settingsGrid.Rows.Count; r++)
                    {
                        var gridRow = settingsGrid.Rows[r];
                        // A row matches by number or by parameter name. A name match lets a line
                        // still find its row after the numbering changes.
                        bool match = (gridRow.Cells["No"].Value?.ToString() == noVal) ||
                                     (!string.IsNullOrWhiteSpace(paramName) && gridRow.Cells["Parameter"].Value?.ToString() == paramName);
                        if (!match) continue;
                        gridRow.Cells["InitialValue"].Value = initialValue;
                        if (parts.Length >= 3)
                        {
                            if (!string.IsNullOrWhiteSpace(paramName) && gridRow.Cells["Parameter"].Value?.ToString() != paramName)
                                gridRow.Cells["Parameter"].Value = paramName;
                            if (gridRow.Cells["Description"].Value?.ToString() != FormatDescriptionForGrid(fileDesc))
                                gridRow.Cells["Description"].Value = FormatDescriptionForGrid(fileDesc);
                        }
                        // A row that fails to load leaves the following rows loading.
                        try
                        {
                            CheckAndAddControlForRow(gridRow.Index);
                            UpdateParameterControlFromFile(paramName, initialValue);
                        }
                        catch (Exception) { }
                        // Only the first matching row takes a given line.
                        break;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the control of the first row named parameterName and makes the value that row's
        /// baseline. It then sets the control, widening a NumericUpDown's range so that no value is
        /// rejected. A blank name or value does nothing.
        /// </summary>
        private void UpdateParameterControlFromFile(string parameterName, string value)
        {
            if (string.IsNullOrWhiteSpace(parameterName) || string.IsNullOrWhiteSpace(value)) return;

            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.Cells[1].Value?.ToString() == parameterName)
                {
                    var ctrl = row.Cells[3].Tag as Control;
                    if (ctrl != null)
                    {
                        ctrl.Visible = true;
                        // The intended-visibility entry tells RepositionHostedControls to keep the
                        // control shown when its cell scrolls back into view.
                        controlIntendedVisibility[ctrl] = true;
                    }

                    string noVal = row.Cells["No"].Value?.ToString();
                    if (!string.IsNullOrEmpty(noVal))
                    {
                        if (parameterName == "PA-t")
                        {
                            originalParameterValues[noVal] = value;
                        }
                        else if (parameterName == "210U" && int.TryParse(value, out int voltVal) && coeffTo210VMap.ContainsKey(voltVal))
                        {
                            // For 210U the radio coefficient is stored as its grid value; for
                            // example "-7" becomes "13" through coeffTo210VMap. A value not in the
                            // map is stored as given.
                            originalParameterValues[noVal] = coeffTo210VMap[voltVal].ToString();
                        }
                        else
                        {
                            originalParameterValues[noVal] = value;
                        }
                    }

                    var trackBar = row.Cells[3].Tag as GridTrackBar;
                    if (trackBar != null)
                    {
                        // Sliders and track bars accept whole numbers only; other text leaves them
                        // unchanged.
                        if (int.TryParse(value, out int val))
                        {
                            trackBar.Value = val;
                        }
                        // Every branch below either returns or breaks, so only the first row with
                        // this name is updated.
                        return;
                    }

                    var sliderEditor = row.Cells[3].Tag as SliderEditor;
                    if (sliderEditor != null)
                    {
                        if (int.TryParse(value, out int val))
                        {
                            sliderEditor.Value = val;
                        }
                        return;
                    }

                    var numericControl = row.Cells[3].Tag as NumericUpDown;
                    if (numericControl == null)
                        return;

                    // PA-t and 210U integers go straight into the control, with its range widened
                    // to fit.
                    if (parameterName == "PA-t" || parameterName == "210U")
                    {
                        if (int.TryParse(value, out int coeffVal))
                        {
                            if (coeffVal < numericControl.Minimum)
                                numericControl.Minimum = coeffVal;
                            if (coeffVal > numericControl.Maximum)
                                numericControl.Maximum = coeffVal;
                            numericControl.Value = coeffVal;
                            break;
                        }
                    }

                    double numericVal;
                    // Commas become dots before parsing because NumberStyles.Any allows thousands
                    // separators in the invariant culture. Without the replacement, "1,25" would
                    // parse as 125 instead of 1.25.
                    if (!double.TryParse(value.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out numericVal))
                        break;

                    decimal decVal = (decimal)numericVal;
                    // Widening the range before assigning Value means an out-of-range file value
                    // is shown, not rejected.
                    if (decVal < numericControl.Minimum)
                        numericControl.Minimum = decVal;
                    if (decVal > numericControl.Maximum)
                        numericControl.Maximum = decVal;
                    numericControl.Value = decVal;
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the serial into the second grid row (index 1) and the version into the third
        /// (index 2), then makes the first three rows visible. Rows are addressed by position, not
        /// by "No". Fewer than four rows means nothing is written.
        /// </summary>
        private void UpdateDeviceInfoGrid(string serial, string version)
        {
            if (settingsGrid.Rows.Count < 4) return;

            settingsGrid.Rows[1].Cells[3].Value = serial;
            settingsGrid.Rows[1].Visible = true;

            string actualVersion = version;
            var parentForm = Owner as Form1;
            if (parentForm?.comPortTab != null)
            {
                // The COM port tab's CachedVersion is looked up by name through reflection. If
                // that property is absent or empty, the version passed in is used.
                var versionProp = parentForm.comPortTab.GetType().GetProperty("CachedVersion");
                if (versionProp != null)
                {
                    string cachedVersion = versionProp.GetValue(parentForm.comPortTab)?.ToString();
                    if (!string.IsNullOrEmpty(cachedVersion))
                        actualVersion = cachedVersion;
                }
            }

            settingsGrid.Rows[2].Cells[3].Value = actualVersion;
            settingsGrid.Rows[2].Visible = true;
            settingsGrid.Rows[0].Visible = true;
        }
    }
}
