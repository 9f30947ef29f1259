/*
 * Implements the serial protocol and the controls hosted in the grid. Incoming text is buffered
 * and split at ';' into replies. "EX" replies are decoded per menu and passed to
 * UpdateParameterControl and to whichever TaskCompletionSource or ManualResetEvent is waiting for
 * them. Outgoing commands have the form "EX" + three-digit menu + "0000" + value + ";", with the
 * value's width chosen per menu. Menu numbers come from the "menu N" text of each row's
 * description, so the grid is also the lookup table. suppressParameterCommands and
 * isReadingOperation stop values set by code from being sent back to the radio. Each control is
 * tied to its cell only through that cell's Tag.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PasscodeGen;
using PasscodeGen.Controls.CustomControls;

namespace PasscodeGen
{
    public partial class SettingsDialog
    {
        /// <summary>
        /// Handles every chunk of text from the port. A chunk that contains "ID", or contains both
        /// a '.' and a space, is treated as an identity reply. Its serial and version are preferred
        /// from the COM port tab's cached properties and written to the device rows on the UI
        /// thread. Every chunk, identity or not, is also appended to the reply buffer.
        /// </summary>
        private void ComPortManager_DataReceived(object sender, string data)
        {
            if (data.Contains("ID") || (data.Contains(".") && data.Contains(" ")))
            {
                comPortManager.ParseIDResponse(data);
                string serial = comPortManager.SerialNumber;
                string version = comPortManager.FirmwareVersion;
                var form1Parent = Owner as Form1;
                if (form1Parent == null)
                {
                    // When the owner is not the main form, the first open main form is used.
                    foreach (Form openForm in Application.OpenForms)
                    {
                        if (openForm is Form1 f)
                        {
                            form1Parent = f;
                            break;
                        }
                    }
                }
                if (form1Parent?.comPortTab != null)
                {
                    var type = form1Parent.comPortTab.GetType();
                    var serialProp = type.GetProperty("CachedSerialNumber");
                    var versionProp = type.GetProperty("CachedVersion");
                    // Cached values are used only when non-empty; otherwise the values just parsed
                    // by ComPortManager stand.
                    if (serialProp != null && !string.IsNullOrEmpty(serialProp.GetValue(form1Parent.comPortTab)?.ToString()))
                        serial = serialProp.GetValue(form1Parent.comPortTab).ToString();
                    if (versionProp != null && !string.IsNullOrEmpty(versionProp.GetValue(form1Parent.comPortTab)?.ToString()))
                        version = versionProp.GetValue(form1Parent.comPortTab).ToString();
                }
                // The grid is updated on the UI thread.
                if (this.InvokeRequired)
                    this.BeginInvoke(new Action(() => UpdateDeviceInfoGrid(serial, version)));
                else
                    UpdateDeviceInfoGrid(serial, version);
            }
            // Replies can arrive in pieces. For example, "EX024000" followed by "00150;EX07" makes
            // the buffer "EX02400000150;EX07", which yields the reply "EX02400000150;" and leaves
            // "EX07" for the next chunk.
            responseBuffer += data;
            if (responseBuffer.Contains(";"))
            {
                string[] responses = responseBuffer.Split(new[] { ';' });
                if (responses.Length == 0)
                {
                    responseBuffer = "";
                    return;
                }
                // Every piece except the last ends at a ';'. The last piece is the unterminated
                // tail, which is empty when the buffer ended in ';'.
                for (int i = 0; i < responses.Length - 1; i++)
                {
                    string response = responses[i] + ";";
                    if (!string.IsNullOrWhiteSpace(response))
                        ParseParameterResponse(response);
                }
                responseBuffer = responses[responses.Length - 1];
            }
        }

        /// <summary>
        /// Decodes one reply of the form "EX" + three-digit menu + value. It updates the matching
        /// control and completes any pending read. A reply for a menu with no grid row changes
        /// nothing, so its reader waits until the time limit. Three value layouts are handled in
        /// order: four padded digits for the bandwidth and calibration menus, hundredths for
        /// floating-point names, and a plain or signed integer.
        /// </summary>
        private void ParseParameterResponse(string data)
        {
            try
            {
                // The reply is upper-cased and stripped of ';', CR, LF and spaces, so
                // "ex0040000;\r\n" and "EX0040000" are read the same way.
                string responseData = data.Trim().ToUpper().TrimEnd(new[] { ';', '\r', '\n', ' ' });
                if (responseData.StartsWith("EX") && responseData.Length >= 7)
                {
                    // For example, "EX07000000123" gives menu "070" and value "00000123".
                    string menuNumber = responseData.Substring(2, 3);
                    string value = responseData.Substring(5);
                    string parameterName = GetParameterNameForMenu(menuNumber);
                    if (!string.IsNullOrEmpty(parameterName))
                    {
                        // For these menus the value is "0000" plus four digits. "00000123" gives
                        // "0123", which is 123.
                        if (menuNumber == "024" || menuNumber == "026" || menuNumber == "028" ||
                            menuNumber == "070" || menuNumber == "072" || menuNumber == "073" ||
                            menuNumber == "074" || menuNumber == "078")
                        {
                            if (value.StartsWith("0000") && value.Length >= 8)
                            {
                                string valueStr = value.Substring(4, 4);
                                if (int.TryParse(valueStr, out int intValue))
                                {
                                    if (this.InvokeRequired)
                                        this.BeginInvoke(new Action(() => UpdateParameterControl(parameterName, intValue)));
                                    else
                                        UpdateParameterControl(parameterName, intValue);

                                    // The field is copied and cleared before completing, so a
                                    // second reply cannot call SetResult on the same source, which
                                    // would throw.
                                    var pendObj = pendingResponseObject;
                                    if (pendObj != null)
                                    {
                                        pendingResponseObject = null;
                                        pendObj.SetResult(intValue);
                                    }
                                    // This path completes only the object-typed waiter and the
                                    // event, then returns so the generic branches below do not
                                    // handle the reply again.
                                    responseReceived.Set();
                                    return;
                                }
                            }
                        }

                        // Floating-point values drop a "0000" or "000" prefix before decoding. For
                        // example, "00000125" becomes "0125", which is 1.25. Any other layout
                        // returns without completing a waiter.
                        if (IsFloatingPointParameter(parameterName))
                        {
                            string floatValue = "";
                            if (value.StartsWith("0000"))
                                floatValue = value.Substring(4);
                            else if (value.StartsWith("000") && value.Length > 3)
                                floatValue = value.Substring(3);
                            else
                                return;

                            double doubleValue = DecodeFloatingPointValue(floatValue);
                            if (this.InvokeRequired)
                                this.BeginInvoke(new Action(() => UpdateParameterControl(parameterName, doubleValue)));
                            else
                                UpdateParameterControl(parameterName, doubleValue);
                            var pendObj = pendingResponseObject;
                            if (pendObj != null)
                            {
                                pendingResponseObject = null;
                                pendObj.SetResult(doubleValue);
                            }
                        }
                        else if (value.StartsWith("0000"))
                        {
                            string valuePart;
                            int sign = 1;
                            // A '-' anywhere marks a negative value, and the digits after it are
                            // its magnitude. Without one, the digits after "0000" are the value:
                            // "000005" gives "05", which is 5.
                            if (value.Contains("-"))
                            {
                                int dashPos = value.IndexOf("-");
                                valuePart = value.Substring(dashPos + 1);
                                sign = -1;
                            }
                            else
                            {
                                valuePart = value.Substring(4);
                            }

                            int menuDigits = valuePart.Length;
                            // The digit count of the first reply per menu is remembered, so later
                            // writes pad to the same width. "05" records 2 digits.
                            if (!menuDigitCounts.ContainsKey(menuNumber))
                                menuDigitCounts[menuNumber] = menuDigits;

                            if (int.TryParse(valuePart, out int intValue))
                            {
                                int signedVal = sign * intValue;
                                // receivedValue is what the blocking ReadParameterValue returns
                                // once the event below is set.
                                receivedValue = signedVal;
                                if (this.InvokeRequired)
                                    this.BeginInvoke(new Action(() => UpdateParameterControl(parameterName, signedVal)));
                                else
                                    UpdateParameterControl(parameterName, signedVal);
                                var pendInt = pendingResponse;
                                if (pendInt != null)
                                {
                                    pendingResponse = null;
                                    pendInt.SetResult(signedVal);
                                }
                                var pendObj = pendingResponseObject;
                                if (pendObj != null)
                                {
                                    pendingResponseObject = null;
                                    pendObj.SetResult(signedVal);
                                }
                                responseReceived.Set();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A parsing exception completes both waiters with -1 so their readers do not wait
                // for the full two seconds.
                var pendInt = pendingResponse;
                if (pendInt != null)
                {
                    pendingResponse = null;
                    pendInt.SetResult(-1);
                }
                var pendObj = pendingResponseObject;
                if (pendObj != null)
                {
                    pendingResponseObject = null;
                    pendObj.SetResult(-1.0);
                }
            }
        }

        /// <summary>
        /// True only for menus 023, 025, 027 and 029. Those are the menus the default descriptions
        /// give to the four -SET offsets.
        /// </summary>
        private bool IsFloatingPointMenu(string menuNumber)
        {
            return menuNumber == "023" || menuNumber == "025" || menuNumber == "027" || menuNumber == "029";
        }

        /// <summary>
        /// Returns the parameter name of the first row whose description names this menu. The
        /// comparison uses the padded form: "…in menu 4" matches "004". Returns an empty string
        /// when no row names the menu.
        /// </summary>
        private string GetParameterNameForMenu(string menuNumber)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                string description = row.Cells["Description"].Value?.ToString() ?? "";
                if (ExtractMenuNumberFromDescription(description) == menuNumber)
                    return row.Cells["Parameter"].Value?.ToString() ?? "";
            }
            return "";
        }

        /// <summary>
        /// Finds the first "menu " in the description, ignoring case. It parses the next token,
        /// splitting on space, comma, dot, semicolon and colon, and returns that number padded to
        /// three digits. "…from central IF in menu 25" gives "025", and "…in menu 80" gives "080".
        /// A description ending in "in menu", or one with no number, gives an empty string. A null
        /// description ends in the catch and also gives an empty string.
        /// </summary>
        private string ExtractMenuNumberFromDescription(string description)
        {
            try
            {
                string lower = description.ToLower();
                int menuIndex = lower.IndexOf("menu ");
                if (menuIndex >= 0)
                {
                    string afterMenu = lower.Substring(menuIndex + 5);
                    string[] parts = afterMenu.Split(new[] { ' ', ',', '.', ';', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0 && int.TryParse(parts[0], out int menuNum))
                        return menuNum.ToString("D3");
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        private int ExtractMenuNumberFromDescriptionInt(string description)
        {
            string menuStr = ExtractMenuNumberFromDescription(description);
            // Rows without a menu number become 0, so they sort ahead of all others in
            // menu-ordered lists.
            return int.TryParse(menuStr, out int result) ? result : 0;
        }

        /// <summary>
        /// Sends a read for one menu and blocks the calling thread until the generic integer branch
        /// of ParseParameterResponse sets the event, for at most 2000 ms. For example, "4" sends
        /// "ex0040000;". Returns -1 when not connected, when the send fails, on timeout or when the
        /// menu text is not a number.
        /// </summary>
        private int ReadParameterValue(string menuNumber)
        {
            if (comPortManager == null || !comPortManager.IsConnected) return -1;
            try
            {
                // The event is reset before sending, so a Set left over from an earlier reply
                // cannot end this wait.
                responseReceived.Reset();
                receivedValue = -1;
                int menuInt = int.Parse(menuNumber);
                string formattedMenu = menuInt.ToString("D3");
                string readCommand = "ex" + formattedMenu + "0000;";
                if (comPortManager.SendData(readCommand))
                {
                    if (responseReceived.WaitOne(2000))
                        return receivedValue;
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Asynchronous form of ReadParameterValue. It waits on a TaskCompletionSource held in
        /// pendingResponse, up to 2000 ms. Only the generic integer branch and the error path of
        /// ParseParameterResponse complete that field. Returns -1 on any failure.
        /// </summary>
        private async Task<int> ReadParameterValueAsync(string menuNumber)
        {
            if (comPortManager == null || !comPortManager.IsConnected) return -1;
            try
            {
                TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
                pendingResponse = tcs;
                int menuInt = int.Parse(menuNumber);
                string formattedMenu = menuInt.ToString("D3");
                string readCommand = "ex" + formattedMenu + "0000;";
                if (comPortManager.SendData(readCommand))
                {
                    var timeoutTask = Task.Delay(2000);
                    var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
                    if (completedTask == tcs.Task)
                        return await tcs.Task;
                    else
                        pendingResponse = null;
                }
                else
                {
                    pendingResponse = null;
                }
            }
            catch (Exception)
            {
                pendingResponse = null;
            }
            return -1;
        }


        /// <summary>
        /// True for any name containing "-SET", such as "F1-SET". The comparison is case-sensitive,
        /// so "f1-set" counts as an integer parameter.
        /// </summary>
        private bool IsFloatingPointParameter(string parameterName)
        {
            return parameterName.Contains("-SET") || parameterName.Contains("F1-SET") ||
                   parameterName.Contains("F2-SET") || parameterName.Contains("FA-SET") ||
                   parameterName.Contains("Fb-SET");
        }

        /// <summary>
        /// Reads menus 004, 005 and 006 one after another with the blocking reader and shows each
        /// value that arrived. Both flags stay on during the read, so no write is echoed and
        /// UpdateParameterControl records each value as a baseline. Any missing value ends in the
        /// catch, which shows an error only when messages are wanted. The finally clears both flags
        /// on every path.
        /// </summary>
        private void ReadTransceiverParameters(bool showSuccessMessage = true)
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                if (showSuccessMessage)
                    MessageBox.Show("COM port not connected. Cannot read transceiver parameters.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                isReadingOperation = true;
                suppressParameterCommands = true;
                // -1 is a failed read: it is neither shown nor taken as the baseline.
                int contrastValue = ReadParameterValue("004");
                if (contrastValue != -1) UpdateParameterControl("Contrast", contrastValue);
                int brightnessValue = ReadParameterValue("005");
                if (brightnessValue != -1) UpdateParameterControl("LED", brightnessValue);
                int colorValue = ReadParameterValue("006");
                if (colorValue != -1) UpdateParameterControl("COLOR", colorValue);
                if (contrastValue == -1 || brightnessValue == -1 || colorValue == -1)
                    throw new TimeoutException("The transceiver did not answer every parameter.");
                if (showSuccessMessage)
                    MessageBox.Show("Transceiver parameters read successfully!", "Read Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                if (showSuccessMessage)
                    MessageBox.Show("Error reading transceiver parameters: " + UserErrorMessages.Friendly(ex), "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                isReadingOperation = false;
                suppressParameterCommands = false;
            }
        }

        /// <summary>
        /// Shows a value from the radio in the first matching row that has a hosted control.
        /// Command sending stays suppressed meanwhile, and the previous setting is restored
        /// afterwards, so a call made during a read leaves suppression on. A value outside the
        /// control's range is ignored; the control and cell keep their old value.
        /// </summary>
        private void UpdateParameterControl(string parameterName, object value)
        {
            bool prevSuppress = suppressParameterCommands;
            suppressParameterCommands = true;

            try
            {
                // -99999 is the failed-read marker from ReadTransceiverParameterValueAsync and is
                // never shown.
                if (value is int intVal && intVal == -99999)
                {
                    return;
                }
                if (value is double dblVal && dblVal == -99999)
                {
                    return;
                }

                foreach (DataGridViewRow row in settingsGrid.Rows)
                {
                    string rowParameterName = row.Cells[1].Value?.ToString();
                    if (rowParameterName == parameterName)
                    {
                        // Rows numbered above 22 get a control on demand.
                        if (int.TryParse(row.Cells["No"].Value?.ToString(), out int rowNo) && rowNo > 22)
                        {
                            if (!(row.Cells[3].Tag is Control))
                            {
                                if (row.Tag != null)
                                {
                                    CheckAndAddControlForRow(row.Index);
                                }
                                else
                                {
                                    // The cell is seeded with the value first.
                                    // CheckAndAddControlForRow needs a non-blank initial value to
                                    // choose an integer or a decimal box for a row without
                                    // metadata.
                                    if (row.Cells[3].Value == null || string.IsNullOrEmpty(row.Cells[3].Value.ToString()))
                                    {
                                        row.Cells[3].Value = value.ToString();
                                    }
                                    CheckAndAddControlForRow(row.Index);
                                }
                            }
                        }

                        string noVal = row.Cells["No"].Value?.ToString();
                        // Baselines are written only during a read, so values set by code at other
                        // times still count as changes.
                        if (!string.IsNullOrEmpty(noVal) && isReadingOperation)
                        {
                            string initialValStr = value.ToString();
                            if (parameterName == "PA-t" && value is int coeffVal)
                                originalParameterValues[noVal] = coeffVal.ToString();
                            else if (parameterName == "210U" && value is int voltVal && coeffTo210VMap.ContainsKey(voltVal))
                                originalParameterValues[noVal] = coeffTo210VMap[voltVal].ToString();
                            else
                                originalParameterValues[noVal] = initialValStr;
                        }

                        if (row.Cells[3].Tag is SliderEditor sliderEditor)
                        {
                            sliderEditor.Visible = true;
                            controlIntendedVisibility[sliderEditor] = true;

                            // A slider or track bar takes only an in-range int. A double or an
                            // out-of-range value leaves both the control and the cell unchanged.
                            if (value is int intValue && intValue >= sliderEditor.Minimum && intValue <= sliderEditor.Maximum)
                            {
                                sliderEditor.Value = intValue;
                                row.Cells[3].Value = intValue.ToString();
                            }
                            return;
                        }

                        if (row.Cells[3].Tag is GridTrackBar bar)
                        {
                            bar.Visible = true;
                            controlIntendedVisibility[bar] = true;

                            if (value is int intValue)
                            {
                                if (intValue >= bar.Minimum && intValue <= bar.Maximum)
                                {
                                    bar.Value = intValue;
                                    row.Cells[3].Value = intValue.ToString();
                                }
                            }
                            return;
                        }

                        if (row.Cells[3].Tag is NumericUpDown numControl)
                        {
                            numControl.Visible = true;
                            controlIntendedVisibility[numControl] = true;

                            if (parameterName == "PA-t")
                            {
                                if (value is int coeffVal)
                                {
                                    if (coeffVal >= (int)numControl.Minimum && coeffVal <= (int)numControl.Maximum)
                                    {
                                        numControl.Value = coeffVal;
                                        row.Cells[3].Value = coeffVal.ToString();
                                    }
                                }
                            }
                            else if (parameterName == "210U")
                            {
                                // A known 210U coefficient is shown as its grid value; an unknown
                                // one is tried as the value itself.
                                if (value is int voltageValue && coeffTo210VMap.ContainsKey(voltageValue))
                                {
                                    int mappedVal = coeffTo210VMap[voltageValue];
                                    if (mappedVal >= (int)numControl.Minimum && mappedVal <= (int)numControl.Maximum)
                                    {
                                        numControl.Value = mappedVal;
                                        row.Cells[3].Value = mappedVal.ToString();
                                    }
                                }
                                else if (value is int rawValue)
                                {
                                    if (rawValue >= (int)numControl.Minimum && rawValue <= (int)numControl.Maximum)
                                    {
                                        numControl.Value = rawValue;
                                        row.Cells[3].Value = rawValue.ToString();
                                    }
                                }
                            }
                            else
                            {
                                if (value is int intValue)
                                {
                                    if (intValue >= (int)numControl.Minimum && intValue <= (int)numControl.Maximum)
                                    {
                                        numControl.Value = intValue;
                                        row.Cells[3].Value = intValue.ToString();
                                    }
                                }
                                else if (value is double doubleValue)
                                {
                                    // Doubles are written to the cell with two decimals in the
                                    // current culture, for example 1.5 as "1.50".
                                    if (doubleValue >= (double)numControl.Minimum && doubleValue <= (double)numControl.Maximum)
                                    {
                                        numControl.Value = (decimal)doubleValue;
                                        row.Cells[3].Value = doubleValue.ToString("F2");
                                    }
                                }
                            }
                            // Returning after the first row with a control ends the search. A
                            // matching row without a control lets the loop try the next row.
                            return;
                        }
                    }
                }
            }
            finally
            {
                suppressParameterCommands = prevSuppress;
            }
        }

        /// <summary>
        /// Builds and sends a write command for one parameter. Nothing is sent while suppressed,
        /// during a read, when no row names the parameter, or when the value's type does not fit
        /// the parameter. Send errors are swallowed.
        /// </summary>
        private void SendParameterCommand(string parameterName, object value)
        {
            if (suppressParameterCommands || isReadingOperation) return;
            string commandToSend = "";
            string menuNumber = GetMenuNumberForParameter(parameterName);
            if (!string.IsNullOrEmpty(menuNumber))
            {
                if (IsFloatingPointParameter(parameterName))
                {
                    if (value is double dVal)
                    {
                        // A floating-point value is sent in hundredths; F1-SET at -1.25 sends
                        // "EX0230000-125;".
                        string encodedValue = EncodeFloatingPointValue(dVal);
                        commandToSend = "EX" + menuNumber + "0000" + encodedValue + ";";
                    }
                }
                else
                {
                    if (value is int intVal)
                    {
                        // These menus use four digits, or a dash plus three digits when negative.
                        // 123 sends "EX07000000123;" and -12 sends "EX0700000-012;".
                        if (menuNumber == "070" || menuNumber == "072" || menuNumber == "073" || menuNumber == "074" ||
                            menuNumber == "078" || menuNumber == "030" || menuNumber == "028" || menuNumber == "026" || menuNumber == "024")
                        {
                            if (intVal < 0)
                            {
                                string valueDigits = Math.Abs(intVal).ToString("D3");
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
                            if (menuNumber == "080" && parameterName == "210U")
                            {
                                // The 210U grid value is mapped to the radio coefficient; 14
                                // becomes 5. A value with no mapping is not sent at all.
                                if (valueTo210VCoeffMap.TryGetValue(intVal, out int mappedCoeff))
                                    intVal = mappedCoeff;
                                else
                                    return;
                            }

                            string valueStr;
                            if (intVal >= 0)
                                valueStr = intVal.ToString("D3");
                            else
                            {
                                int abs = Math.Abs(intVal);
                                // Menus 075 and 080 use three digits. A negative value below 10 in
                                // size is written as "0-N", otherwise as "-N": -7 gives "0-7" and
                                // -10 gives "-10".
                                valueStr = abs < 10 ? $"0-{abs}" : $"-{abs}";
                            }
                            commandToSend = "EX" + menuNumber + "0000" + valueStr + ";";
                        }
                        else
                        {
                            // Other menus pad to the digit count learned from the first reply, or
                            // to 2 digits: Contrast 5 sends "05".
                            int totalDigits = menuDigitCounts.ContainsKey(menuNumber) ? menuDigitCounts[menuNumber] : 2;
                            if (intVal < 0)
                            {
                                string valueDigits = Math.Abs(intVal).ToString("D3");
                                string signedStr = valueDigits.Insert(0, "-");
                                commandToSend = "EX" + menuNumber + "0000" + signedStr + ";";
                            }
                            else
                            {
                                commandToSend = "EX" + menuNumber + "0000" + intVal.ToString("D" + totalDigits) + ";";
                            }
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(commandToSend) && comPortManager != null && comPortManager.IsConnected)
            {
                try
                {
                    comPortManager.SendData(commandToSend);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sends a menu 075 value given directly as a coefficient, with the same encoding as the
        /// 075 branch of SendParameterCommand. 42 becomes "042" and -5 becomes "0-5". Other menus
        /// produce no command. Only suppressParameterCommands blocks it, not the read flag.
        /// </summary>
        private void SendParameterCommandWithCoeff(string parameterName, int coeff)
        {
            if (suppressParameterCommands) return;
            string commandToSend = "";
            string menuNumber = GetMenuNumberForParameter(parameterName);
            if (!string.IsNullOrEmpty(menuNumber))
            {
                if (menuNumber == "075")
                {
                    string valueStr;
                    if (coeff >= 0)
                        valueStr = coeff.ToString("D3");
                    else
                    {
                        int abs = Math.Abs(coeff);
                        valueStr = abs < 10 ? $"0-{abs}" : $"-{abs}";
                    }
                    commandToSend = "EX" + menuNumber + "0000" + valueStr + ";";
                }
            }
            if (!string.IsNullOrEmpty(commandToSend) && comPortManager != null && comPortManager.IsConnected)
            {
                try
                {
                    comPortManager.SendData(commandToSend);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns the menu number from the description cell of the first row with this parameter
        /// name, or an empty string when no row has the name.
        /// </summary>
        private string GetMenuNumberForParameter(string parameterName)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.Cells[1].Value?.ToString() == parameterName)
                {
                    string description = row.Cells[2].Value?.ToString() ?? "";
                    return ExtractMenuNumberFromDescription(description);
                }
            }
            return "";
        }

        /// <summary>
        /// Encodes a value in hundredths, rounded. 1.25 gives "0125" and -0.5 gives "-050". D4 is a
        /// minimum width, so 123.45 gives "12345".
        /// </summary>
        private string EncodeFloatingPointValue(double value)
        {
            try
            {
                int intValue = (int)Math.Round(Math.Abs(value) * 100);
                if (value < 0)
                    return $"-{intValue:D3}";
                else
                    return $"{intValue:D4}";
            }
            catch
            {
                return "0000";
            }
        }

        /// <summary>
        /// Decodes three layouts. "-125" is -1.25 and "0125" is 1.25. A dash inside the text splits
        /// it into tenths and hundredths, both negated: "1-25" is -(0.1 + 0.25), which is -0.35.
        /// Text that fits none of these gives 0.0.
        /// </summary>
        private double DecodeFloatingPointValue(string exValue)
        {
            try
            {
                string cleanedValue = exValue.Trim().TrimEnd(new[] { ';', '\r', '\n', ' ' });
                if (cleanedValue.StartsWith("-"))
                {
                    if (int.TryParse(cleanedValue.Substring(1), out int parsedValue))
                        return -(parsedValue / 100.0);
                }
                else if (cleanedValue.Contains("-") && !cleanedValue.StartsWith("-"))
                {
                    string[] segments = cleanedValue.Split(new[] { '-' });
                    if (segments.Length == 2 && segments[0].Length >= 1 && segments[1].Length >= 1)
                    {
                        double tensValue = double.Parse(segments[0]) / 10.0;
                        double hundredsValue = double.Parse(segments[1]) / 100.0;
                        return -(tensValue + hundredsValue);
                    }
                }
                else if (int.TryParse(cleanedValue, out int posValue))
                {
                    return posValue / 100.0;
                }
            }
            catch
            {
            }
            return 0.0;
        }

        private void CheckAndAddControlForRow(int rowIndex)
        {
            // Adds the right control to the Initial Value cell of one row. An out-of-range index
            // does nothing.
            if (rowIndex < 0 || rowIndex >= settingsGrid.Rows.Count) return;
            DataGridViewRow row = settingsGrid.Rows[rowIndex];
            string rowNum = row.Cells["No"].Value?.ToString() ?? "";
            string parameterName = row.Cells["Parameter"].Value?.ToString() ?? "";
            string initialValue = row.Cells["InitialValue"].Value?.ToString() ?? "";
            // The first three rows (serial, uP serial, firmware) never get a control.
            if (rowNum == "1" || rowNum == "2" || rowNum == "3") return;
            // A cell that already has a control keeps it. So whichever call creates a row's
            // control first fixes its type and range.
            if (row.Cells[3].Tag is Control) return;

            // Fixed names get fixed controls: Contrast and LED get 0–10 sliders, COLOR a 0–255
            // slider, PA-t a whole-number box from -50 to 150, and 210U a box from 12 to 15.
            if (parameterName == "Contrast")
            {
                AddProgressBarToCell(rowIndex, 3, 0, 10, parameterName);
                return;
            }
            if (parameterName == "LED")
            {
                AddProgressBarToCell(rowIndex, 3, 0, 10, parameterName);
                return;
            }
            if (parameterName == "COLOR")
            {
                AddProgressBarToCell(rowIndex, 3, 0, 255, parameterName);
                return;
            }
            if (parameterName == "PA-t")
            {
                AddTemperatureControlToCell(rowIndex, 3, -50, 150, 0);
                return;
            }
            if (parameterName == "210U")
            {
                AddNumericUpDownToCell(rowIndex, 3, 12, 15, parameterName);
                return;
            }

            // A row with metadata gets an integer box or, when the metadata's initial value parses
            // in the current culture, a two-decimal box. Any other type gets no control.
            if (row.Tag is ParameterRowMetadata metadata)
            {
                int type = metadata.Type;
                string defaultInitialValue = metadata.InitialValue;
                if (type == (int)PasscodeGen.Models.SettingsDataModel.Parameter.ParameterType.Integer)
                {
                    AddIntegerControlToCell(rowIndex, 3, int.MinValue, int.MaxValue, parameterName);
                }
                else if (type == (int)PasscodeGen.Models.SettingsDataModel.Parameter.ParameterType.FloatingPoint)
                {
                    if (double.TryParse(defaultInitialValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double fileValue))
                        AddNumericUpDownToCell(rowIndex, 3, -99999.99, 99999.99, parameterName, fileValue);
                }
                return;
            }

            // Without metadata the cell text decides. "0,75" becomes 0.75 in a decimal box, "12"
            // gives an integer box, and text that parses as neither gives no control.
            if (string.IsNullOrWhiteSpace(initialValue)) return;

            string normalized = initialValue.Replace(",", ".");
            if (IsFloatingPointParameter(parameterName) || normalized.Contains("."))
            {
                if (double.TryParse(normalized, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double doubleValue))
                    AddNumericUpDownToCell(rowIndex, 3, -99999.99, 99999.99, parameterName, doubleValue);
            }
            else
            {
                if (int.TryParse(initialValue, out int intValue))
                    AddIntegerControlToCell(rowIndex, 3, int.MinValue, int.MaxValue, parameterName);
            }
        }

        /// <summary>
        /// Hosts a slider in one cell. It starts hidden at minValue and is shown later by value
        /// loading or RepositionHostedControls. Each move writes the value to the cell. For
        /// Contrast, LED and COLOR it also queues the value for the radio unless a read or
        /// suppression is active.
        /// </summary>
        private void AddProgressBarToCell(int rowIndex, int colIndex, int minValue, int maxValue, string parameterName)
        {
            if (rowIndex >= settingsGrid.Rows.Count || colIndex >= settingsGrid.Columns.Count) return;
            if (settingsGrid.Rows[rowIndex].Cells[colIndex].Tag is Control) return;

            // The third argument is the starting value.
            var progressBar = new SliderEditor(minValue, maxValue, minValue)
            {
                Visible = false
            };

            StartCommandQueueProcessor();

            progressBar.ValueChanged += (s, e) =>
            {
                settingsGrid.Rows[rowIndex].Cells[colIndex].Value = progressBar.Value.ToString();
                if (parameterName == "Contrast" || parameterName == "LED" || parameterName == "COLOR")
                {
                    if (suppressParameterCommands || isReadingOperation) return;
                    // The queue keeps only the newest value per name, so fast slider moves
                    // overwrite values not yet sent.
                    _pendingValues[parameterName] = progressBar.Value;
                    StartCommandQueueProcessor();
                }
            };

            var cellRect = settingsGrid.GetCellDisplayRectangle(colIndex, rowIndex, false);
            // Position is set only while the cell is on screen; otherwise RepositionHostedControls
            // places the control later.
            if (cellRect.Width > 0 && cellRect.Height > 0)
            {
                progressBar.Location = new Point(cellRect.X + 1, cellRect.Y + 1);
                progressBar.Size = new Size(cellRect.Width - 2, cellRect.Height - 2);
            }
            if (!settingsGrid.Controls.Contains(progressBar))
            {
                settingsGrid.Controls.Add(progressBar);
            }
            progressBar.BringToFront();
            settingsGrid.Rows[rowIndex].Cells[colIndex].Tag = progressBar;
            // The cell becomes read-only so edits go through the control. The Tag is the only link
            // by which other methods find the control.
            settingsGrid.Rows[rowIndex].Cells[colIndex].ReadOnly = true;
        }

        /// <summary>
        /// Sends a slider value straight to the radio. Contrast and LED use two digits and COLOR
        /// three, so COLOR 200 sends "EX0060000200;". Nothing is sent during suppression, a read,
        /// when not connected, or when no menu is found.
        /// </summary>
        private void SendContrastLedColorCommand(string parameterName, int value)
        {
            if (suppressParameterCommands || isReadingOperation) return;
            if (comPortManager == null || !comPortManager.IsConnected) return;

            string menuNumber = GetMenuNumberForParameter(parameterName);
            if (string.IsNullOrEmpty(menuNumber)) return;

            string commandToSend = "";
            if (parameterName == "Contrast")
                commandToSend = $"EX{menuNumber}0000{value:D2};";
            else if (parameterName == "LED")
                commandToSend = $"EX{menuNumber}0000{value:D2};";
            else if (parameterName == "COLOR")
                commandToSend = $"EX{menuNumber}0000{value:D3};";

            try
            {
                comPortManager.SendData(commandToSend);
            }
            catch { }
        }


        /// <summary>
        /// A background loop that wakes every 20 ms and sends at most one queued value per wake,
        /// until the dialog is disposed; the running flag is also cleared if the loop throws.
        /// </summary>
        private void StartCommandQueueProcessor()
        {
            // The flag makes a single loop serve every slider.
            if (_isQueueProcessorRunning) return;
            _isQueueProcessorRunning = true;

            Task.Run(() =>
            {
                try
                {
                    while (!IsDisposed)
                    {
                        Thread.Sleep(20);

                        if (!_pendingValues.IsEmpty)
                        {
                            // Keys are snapshotted and the loop breaks after one send. At most one
                            // command leaves per 20 ms, so a dragged slider sends at most about 50
                            // values a second.
                            var keys = _pendingValues.Keys.ToArray();
                            foreach (var key in keys)
                            {
                                if (_pendingValues.TryRemove(key, out int val))
                                {
                                    SendContrastLedColorCommand(key, val);
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    _isQueueProcessorRunning = false;
                }
            });
        }

        /// <summary>
        /// Hosts a two-decimal NumericUpDown with steps of 0.01. Without a start value it starts at
        /// minValue. The range widens to include the start value, so min -5, max 5 and start 7.3
        /// give -5 to 7.3. The cell gets the value as "F2" text on every change.
        /// </summary>
        private void AddNumericUpDownToCell(int rowIndex, int colIndex, double minValue, double maxValue, string parameterName, double initialValue = double.NaN)
        {
            if (rowIndex >= settingsGrid.Rows.Count || colIndex >= settingsGrid.Columns.Count) return;
            if (settingsGrid.Rows[rowIndex].Cells[colIndex].Tag is Control) return;

            double startValue = double.IsNaN(initialValue) ? minValue : initialValue;
            double effectiveMin = Math.Min(minValue, startValue);
            double effectiveMax = Math.Max(maxValue, startValue);
            float rowHeight = settingsGrid.Rows[rowIndex].Height;
            var numericControl = new NumericUpDown
            {
                Minimum = (decimal)effectiveMin,
                Maximum = (decimal)effectiveMax,
                Value = (decimal)startValue,
                Increment = new decimal(0.01),
                DecimalPlaces = 2,
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Enabled = true,
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Black,
                Margin = Padding.Empty,
                Height = Math.Max(20, (int)rowHeight - 2)
            };
            numericControl.ValueChanged += (s, e) =>
            {
                settingsGrid.Rows[rowIndex].Cells[colIndex].Value = numericControl.Value.ToString("F2");
            };
            // The loop finds the box's inner text editor. Typed text that parses and is in range
            // is written to the cell at once, before the box commits its Value.
            foreach (Control inner in numericControl.Controls)
            {
                if (inner is TextBox innerTextBox)
                {
                    innerTextBox.TextChanged += (s, e) =>
                    {
                        if (suppressParameterCommands || isReadingOperation) return;
                        if (decimal.TryParse(innerTextBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal val))
                        {
                            if (val >= numericControl.Minimum && val <= numericControl.Maximum)
                            {
                                // The flag is on only for the cell write, which raises
                                // CellValueChanged. The change check then reads the typed cell
                                // text, not the old Value.
                                isTypingInBox = true;
                                settingsGrid.Rows[rowIndex].Cells[colIndex].Value = val.ToString("F2");
                                isTypingInBox = false;
                            }
                        }
                    };
                }
            }
            var cellRect = settingsGrid.GetCellDisplayRectangle(colIndex, rowIndex, false);
            if (cellRect.Width > 0 && cellRect.Height > 0)
            {
                numericControl.Width = settingsGrid.Columns[colIndex].Width - 2;
                numericControl.Height = Math.Max(20, cellRect.Height - 2);
                // The box is at least 20 px high and is centered in the row, so a taller row gets
                // an equal gap above and below.
                int yOffset = (cellRect.Height - numericControl.Height) / 2;
                numericControl.Location = new Point(cellRect.X + 1, cellRect.Y + yOffset);
            }
            if (!settingsGrid.Controls.Contains(numericControl))
            {
                settingsGrid.Controls.Add(numericControl);
            }
            numericControl.BringToFront();
            settingsGrid.Rows[rowIndex].Cells[colIndex].Tag = numericControl;
            settingsGrid.Rows[rowIndex].Cells[colIndex].ReadOnly = true;
        }

        /// <summary>
        /// Hosts a whole-number box from minTemp to maxTemp that starts at initialTemp; initialTemp
        /// must lie in that range. Each change writes the plain number to the cell.
        /// </summary>
        private void AddTemperatureControlToCell(int rowIndex, int colIndex, int minTemp, int maxTemp, int initialTemp = 0)
        {
            if (rowIndex >= settingsGrid.Rows.Count || colIndex >= settingsGrid.Columns.Count) return;
            if (settingsGrid.Rows[rowIndex].Cells[colIndex].Tag is Control) return;

            NumericUpDown tempControl = new NumericUpDown
            {
                Minimum = (decimal)minTemp,
                Maximum = (decimal)maxTemp,
                Value = (decimal)initialTemp,
                Increment = 1,
                DecimalPlaces = 0,
                Font = new Font("Segoe UI", 10),
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Enabled = true,
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Black,
                Margin = Padding.Empty
            };
            tempControl.ReadOnly = false;
            tempControl.ValueChanged += (s, e) =>
            {
                settingsGrid.Rows[rowIndex].Cells[colIndex].Value = tempControl.Value.ToString();
            };
            var cellRect = settingsGrid.GetCellDisplayRectangle(colIndex, rowIndex, false);
            if (cellRect.Width > 0 && cellRect.Height > 0)
            {
                tempControl.Width = settingsGrid.Columns[colIndex].Width - 2;
                int prefHeight = tempControl.PreferredSize.Height;
                int yOffset = (cellRect.Height - prefHeight) / 2;
                // When the preferred height exceeds the cell, the box is top-aligned rather than
                // given a negative offset.
                if (yOffset < 0) yOffset = 0;
                tempControl.Location = new Point(cellRect.X + 1, cellRect.Y + yOffset);
            }
            if (!settingsGrid.Controls.Contains(tempControl))
            {
                settingsGrid.Controls.Add(tempControl);
            }
            tempControl.BringToFront();
            settingsGrid.Rows[rowIndex].Cells[colIndex].Tag = tempControl;
            settingsGrid.Rows[rowIndex].Cells[colIndex].ReadOnly = true;
        }

        /// <summary>
        /// Hosts a whole-number box that starts from the cell's current text, clamped to the range.
        /// Text that is not an integer gives 0. "1.5" starts at 0, before clamping.
        /// </summary>
        private void AddIntegerControlToCell(int rowIndex, int colIndex, int minValue, int maxValue, string parameterName)
        {
            if (rowIndex >= settingsGrid.Rows.Count || colIndex >= settingsGrid.Columns.Count) return;
            if (settingsGrid.Rows[rowIndex].Cells[colIndex].Tag is Control) return;

            int startVal = 0;
            if (settingsGrid.Rows[rowIndex].Cells[colIndex].Value != null)
            {
                int.TryParse(settingsGrid.Rows[rowIndex].Cells[colIndex].Value.ToString(), out startVal);
            }
            if (startVal < minValue) startVal = minValue;
            if (startVal > maxValue) startVal = maxValue;

            var numericControl = new NumericUpDown
            {
                Minimum = (decimal)minValue,
                Maximum = (decimal)maxValue,
                Value = (decimal)startVal,
                Increment = 1,
                DecimalPlaces = 0,
                Font = new Font("Segoe UI", 10),
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Enabled = true,
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Black,
                Margin = Padding.Empty
            };
            numericControl.ValueChanged += (s, e) =>
            {
                settingsGrid.Rows[rowIndex].Cells[colIndex].Value = numericControl.Value.ToString();
            };
            foreach (Control inner in numericControl.Controls)
            {
                if (inner is TextBox innerTextBox)
                {
                    // Typing updates the cell as soon as the text is an in-range integer, as in
                    // AddNumericUpDownToCell.
                    innerTextBox.TextChanged += (s, e) =>
                    {
                        if (suppressParameterCommands || isReadingOperation) return;
                        if (int.TryParse(innerTextBox.Text, out int val))
                        {
                            if (val >= (int)numericControl.Minimum && val <= (int)numericControl.Maximum)
                            {
                                isTypingInBox = true;
                                settingsGrid.Rows[rowIndex].Cells[colIndex].Value = val.ToString();
                                isTypingInBox = false;
                            }
                        }
                    };
                }
            }
            var cellRect = settingsGrid.GetCellDisplayRectangle(colIndex, rowIndex, false);
            if (cellRect.Width > 0 && cellRect.Height > 0)
            {
                numericControl.Width = settingsGrid.Columns[colIndex].Width - 2;
                int prefHeight = numericControl.PreferredSize.Height;
                int yOffset = (cellRect.Height - prefHeight) / 2;
                if (yOffset < 0) yOffset = 0;
                numericControl.Location = new Point(cellRect.X + 1, cellRect.Y + yOffset);
            }
            if (!settingsGrid.Controls.Contains(numericControl))
            {
                settingsGrid.Controls.Add(numericControl);
            }
            numericControl.BringToFront();
            settingsGrid.Rows[rowIndex].Cells[colIndex].Tag = numericControl;
            settingsGrid.Rows[rowIndex].Cells[colIndex].ReadOnly = true;
        }

        private int FindRowIndexByNo(string noValue)
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
                if (row.Cells["No"].Value?.ToString() == noValue)
                    return row.Index;
            // -1 means no row has this number; every caller tests for it before use.
            return -1;
        }

        /// <summary>
        /// Parses a cell as a double after turning commas into dots: "-0,25" gives -0.25. Blank or
        /// unreadable text gives the fallback.
        /// </summary>
        private double ParseExistingCellDouble(int rowIndex, int colIndex, double fallback = 0.0)
        {
            string cellVal = settingsGrid.Rows[rowIndex].Cells[colIndex].Value?.ToString();
            if (string.IsNullOrWhiteSpace(cellVal)) return fallback;
            if (double.TryParse(cellVal.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v))
                return v;
            return fallback;
        }

        /// <summary>
        /// Creates the controls for the rows numbered 4 to 21 by position in the default layout,
        /// whatever their Parameter cell says. Rows 4, 5 and 6 get the Contrast, LED and COLOR
        /// sliders. The four -SET rows get two-decimal boxes from -5 to 5, starting at their
        /// current cell value. The other rows get full-range integer boxes, including rows 20 and
        /// 21. Because existing controls are kept, this call's types win over
        /// CheckAndAddControlForRow's for those rows when it runs first. Rows above 21 go through
        /// CheckAndAddControlForRow. Repeated calls add nothing new.
        /// </summary>
        private void LoadControlsAfterRead()
        {
            int rowSerial = FindRowIndexByNo("4");
            int rowUpSerial = FindRowIndexByNo("5");
            int rowVersion = FindRowIndexByNo("6");
            int rowF1 = FindRowIndexByNo("7");
            int rowF1b = FindRowIndexByNo("8");
            int rowF2 = FindRowIndexByNo("9");
            int rowF2b = FindRowIndexByNo("10");
            int rowFA = FindRowIndexByNo("11");
            int rowFAb = FindRowIndexByNo("12");
            int rowFb = FindRowIndexByNo("13");
            int rowFbb = FindRowIndexByNo("14");
            int rowFcal = FindRowIndexByNo("15");
            int rowBfoCal = FindRowIndexByNo("16");
            int rowSFul = FindRowIndexByNo("17");
            int rowSLow = FindRowIndexByNo("18");
            int rowPo25 = FindRowIndexByNo("19");
            int rowPAt = FindRowIndexByNo("20");
            int row210V = FindRowIndexByNo("21");

            if (rowSerial != -1) AddProgressBarToCell(rowSerial, 3, 0, 10, "Contrast");
            if (rowUpSerial != -1) AddProgressBarToCell(rowUpSerial, 3, 0, 10, "LED");
            if (rowVersion != -1) AddProgressBarToCell(rowVersion, 3, 0, 255, "COLOR");

            if (rowF1 != -1) AddNumericUpDownToCell(rowF1, 3, -5, 5, "F1-SET", ParseExistingCellDouble(rowF1, 3, 0.0));
            if (rowF2 != -1) AddNumericUpDownToCell(rowF2, 3, -5, 5, "F2-SET", ParseExistingCellDouble(rowF2, 3, 0.0));
            if (rowFA != -1) AddNumericUpDownToCell(rowFA, 3, -5, 5, "FA-SET", ParseExistingCellDouble(rowFA, 3, 0.0));
            if (rowFb != -1) AddNumericUpDownToCell(rowFb, 3, -5, 5, "Fb-SET", ParseExistingCellDouble(rowFb, 3, 0.0));

            if (rowF1b != -1) AddIntegerControlToCell(rowF1b, 3, int.MinValue, int.MaxValue, "F1-b");
            if (rowF2b != -1) AddIntegerControlToCell(rowF2b, 3, int.MinValue, int.MaxValue, "F2-b");
            if (rowFAb != -1) AddIntegerControlToCell(rowFAb, 3, int.MinValue, int.MaxValue, "FA-b");
            if (rowFbb != -1) AddIntegerControlToCell(rowFbb, 3, int.MinValue, int.MaxValue, "Fb-b");
            if (rowFcal != -1) AddIntegerControlToCell(rowFcal, 3, int.MinValue, int.MaxValue, "F-cAL");
            if (rowBfoCal != -1) AddIntegerControlToCell(rowBfoCal, 3, int.MinValue, int.MaxValue, "bfocAL");
            if (rowSFul != -1) AddIntegerControlToCell(rowSFul, 3, int.MinValue, int.MaxValue, "S-FuL");
            if (rowSLow != -1) AddIntegerControlToCell(rowSLow, 3, int.MinValue, int.MaxValue, "S-0");
            if (rowPo25 != -1) AddIntegerControlToCell(rowPo25, 3, int.MinValue, int.MaxValue, "Po-25");
            if (rowPAt != -1) AddIntegerControlToCell(rowPAt, 3, int.MinValue, int.MaxValue, "PA-t");
            if (row210V != -1) AddIntegerControlToCell(row210V, 3, int.MinValue, int.MaxValue, "210U");

            for (int i = 0; i < settingsGrid.Rows.Count; i++)
            {
                if (int.TryParse(settingsGrid.Rows[i].Cells["No"].Value?.ToString(), out int parsedNo) && parsedNo > 21)
                {
                    CheckAndAddControlForRow(i);
                }
            }
        }

        /// <summary>
        /// Moves every hosted control onto its cell and decides whether it shows. It runs after
        /// scrolling, resizing, column changes, mouse-up and once a second. A minimized window is
        /// skipped.
        /// </summary>
        private void RepositionHostedControls()
        {
            if (settingsGrid == null || settingsGrid.Rows.Count == 0) return;
            if (WindowState == FormWindowState.Minimized) return;
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                bool baseVisible = row.Visible;
                for (int c = 0; c < settingsGrid.Columns.Count; ++c)
                {
                    if (!(row.Cells[c].Tag is Control ctrl))
                        continue;
                    if (!baseVisible)
                    {
                        // A hidden row hides its controls without changing their intended
                        // visibility.
                        ctrl.Visible = false;
                        continue;
                    }
                    Rectangle cellRect = settingsGrid.GetCellDisplayRectangle(c, row.Index, false);
                    // A cell outside the display rectangle records the control's visibility once,
                    // then hides the control until the cell is visible again.
                    if (cellRect.Width <= 0 || cellRect.Height <= 0)
                    {
                        if (!controlIntendedVisibility.ContainsKey(ctrl))
                            controlIntendedVisibility[ctrl] = ctrl.Visible;
                        ctrl.Visible = false;
                        continue;
                    }

                    if (ctrl is NumericUpDown)
                    {
                        // Numeric boxes keep a 20 px minimum height, centered. Other controls fill
                        // the cell less a 1 px border.
                        int targetH = cellRect.Height - 2;
                        if (targetH < 20) targetH = 20;
                        ctrl.Size = new Size(cellRect.Width - 2, targetH);
                        int yOff = (cellRect.Height - targetH) / 2;
                        ctrl.Location = new Point(cellRect.X + 1, cellRect.Y + yOff);
                    }
                    else
                    {
                        ctrl.Location = new Point(cellRect.X + 1, cellRect.Y + 1);
                        ctrl.Size = new Size(cellRect.Width - 2, cellRect.Height - 2);
                    }
                    bool intended = true;
                    if (!controlIntendedVisibility.TryGetValue(ctrl, out intended))
                    {
                        intended = ctrl.Visible;
                        controlIntendedVisibility[ctrl] = intended;
                    }
                    bool inView = !(cellRect.Bottom < 0 || cellRect.Top > settingsGrid.Height);
                    // A control shows only when meant to and when its cell is vertically within
                    // the grid.
                    ctrl.Visible = intended && inView;
                    ctrl.Invalidate(true);
                    settingsGrid.InvalidateCell(c, row.Index);
                }
            }
        }

        /// <summary>
        /// Current value of a row: New Value when filled, else the hosted control, else the cell
        /// text, which is also used while a number is typed into a box. Rows 21 and 22 return a
        /// whole number; other NumericUpDown values keep their decimal text (e.g. "1.50").
        /// </summary>
        private string GetCurrentValueFromRow(DataGridViewRow row)
        {
            // A filled New Value always wins, so the value typed there is the one compared and
            // sent.
            string directValue = row.Cells[4].Value?.ToString();
            if (!string.IsNullOrEmpty(directValue))
                return directValue;

            if (row.Cells[3].Tag is NumericUpDown nud && !isTypingInBox)
            {
                string rowNum = row.Cells["No"].Value?.ToString();
                if (rowNum == "21" || rowNum == "22")
                {
                    // The cast drops the fraction, so 13.00 gives "13". Baselines are captured
                    // through this same method, so the string formats agree when compared.
                    int intVal = (int)nud.Value;
                    return intVal.ToString();
                }
                decimal val = nud.Value;
                return val.ToString();
            }

            if (row.Cells[3].Tag is SliderEditor sliderEditor)
            {
                int intVal = sliderEditor.Value;
                return intVal.ToString();
            }

            if (row.Cells[3].Tag is GridTrackBar bar)
            {
                int intVal = bar.Value;
                return intVal.ToString();
            }

            return row.Cells[3].Value?.ToString() ?? "";
        }

    }
}
