/*
 * Moves channel data between the grid's record list and the radio through the port manager, and
 * decides what happens to unsent edits when the form closes. Reading walks channels 0–99, asks for
 * each channel's settings and, for non-empty channels, its TX frequency, then parses each MR reply
 * straight into the records and rows. Writing compares each record with the baseline and sends one
 * or two MW commands, only for channels that differ. Reads, writes and closing share one
 * cancellation source. After any read, or a completed write, the baseline is recaptured so those
 * values no longer count as changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using PasscodeGen.Services;

namespace PasscodeGen.Forms.MemoryCells
{
    public partial class MemoryCellsForm : Form
    {
        /// <summary>
        /// Set once a close has started an async send. Later close attempts are cancelled until
        /// readyToClose lets the final Close through.
        /// </summary>
        private bool isClosingInProgress;
        private bool readyToClose;

        /// <summary>
        /// Disables the buttons and grid for the whole read so edits can't interleave with channels
        /// being replaced. It also snapshots every record first, so the end of the read can tell
        /// whether the radio changed anything.
        /// </summary>
        private async void BtnRead_Click(object sender, EventArgs e)
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("Not connected to a transceiver.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (memoryGrid.IsCurrentCellInEditMode)
            {
                memoryGrid.EndEdit();
            }

            isReadingOperation = true;

            btnRead.Enabled = false;
            btnWrite.Enabled = false;
            memoryGrid.Enabled = false;

            var preReadSnapshot = new Dictionary<string, MemoryCellData>();
            foreach (var cell in memoryDataList)
            {
                if (cell.Number != null)
                    preReadSnapshot[GetCanonicalChannelKey(cell.Number)] = CloneCellData(cell);
            }

            // Cancels any loop still running before this read takes over the shared source.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            bool readSucceeded = true;

            try
            {
                for (int i = 0; i <= 99; i++)
                {
                    if (token.IsCancellationRequested) break;

                    string response = await comPortManager.ReadMemoryChannelAsync(i, 0, 2000);

                    // An empty reply leaves the channel as it was; a non-empty one is parsed and
                    // drawn at once.
                    if (!string.IsNullOrEmpty(response))
                    {
                        ParseAndApplyMemoryData(response, i);

                        var cell = memoryDataList.Find(c => c.Number == i.ToString());
                        // TX is only requested when the channel has a non-zero RX frequency after
                        // the first reply, so an empty channel costs one request.
                        if (cell != null && cell.RxFrequency > 0)
                        {
                            await Task.Delay(20);
                            if (token.IsCancellationRequested) break;

                            string txResponse = await comPortManager.ReadMemoryChannelAsync(i, 1, 2000);
                            if (!string.IsNullOrEmpty(txResponse))
                            {
                                ParseAndApplyMemoryData(txResponse, i);
                            }
                        }
                    }

                    await Task.Delay(20);
                }
            }
            catch (Exception ex)
            {
                readSucceeded = false;
                if (!this.IsDisposed)
                    MessageBox.Show($"Error reading memory cells: {UserErrorMessages.Friendly(ex)}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success, failure or cancellation unless the form is gone. The grid is
                // redrawn, any difference from the pre-read snapshot raises SettingsChanged once,
                // and the baseline is reset to the read values so they don't show as unsent.
                if (!this.IsDisposed)
                {
                    PopulateGrid();

                    bool dataChanged = false;
                    foreach (var cell in memoryDataList)
                    {
                        if (cell.Number != null)
                        {
                            string key = GetCanonicalChannelKey(cell.Number);
                            if (!preReadSnapshot.TryGetValue(key, out var before) || !CellDataEquals(cell, before))
                            {
                                dataChanged = true;
                                break;
                            }
                        }
                    }

                    CaptureOriginalMemoryData();

                    isReadingOperation = false;
                    btnRead.Enabled = true;
                    btnWrite.Enabled = true;
                    memoryGrid.Enabled = true;

                    if (dataChanged)
                        SettingsChanged?.Invoke();

                    // The success message is skipped after an error, or when closing cancelled the
                    // loop.
                    if (readSucceeded && !token.IsCancellationRequested)
                        MessageBox.Show("All memory channels read successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        
        /// <summary>
        /// Parses one MR reply for the expected channel. After trimming trailing ';', CR, LF and
        /// spaces and removing "MR", the fields sit at fixed offsets: 1 char, 1 char, a 2-digit
        /// channel, an 11-digit frequency, then one char each for mode, step, NB, PRE, ATT, AGC and
        /// FIL. That is why 24 characters is the minimum length.
        /// </summary>
        private void ParseAndApplyMemoryData(string data, int channel)
        {
            string clean = data.TrimEnd(';', '\r', '\n', ' ');
            
            if (!clean.StartsWith("MR") || clean.Length < 24) return;

            string rest = clean.Substring(2); 

            string p1 = rest.Substring(0, 1);
            string p2 = rest.Substring(1, 1);
            string p3 = rest.Substring(2, 2);
            string p4 = rest.Substring(4, 11);
            string p5 = rest.Substring(15, 1);
            string p6 = rest.Substring(16, 1);
            string p7 = rest.Substring(17, 1);
            string p8 = rest.Substring(18, 1);
            string p9 = rest.Substring(19, 1);
            string p10 = rest.Substring(20, 1);
            string p11 = rest.Substring(21, 1);
            
            int respChan = -1;
            if (int.TryParse(p3, out int parsedChan)) respChan = parsedChan;
            
            // Replies for another channel are dropped, including replies whose channel field isn't
            // numeric.
            if (respChan != channel) return;

            var cell = memoryDataList.Find(c => c.Number == channel.ToString());
            if (cell == null) return;

            long freq = 0;
            long.TryParse(p4, out freq);

            // Example: the fields "0","0","07","00014074000","3","1","0","1","0","2","0" set
            // channel 7 to RX 14.074.000, CW, 10 Hz, PRE on, AGC "f". A frequency of 0, or one
            // that doesn't parse, also empties TX. Unknown mode codes fall back to USB, and
            // unknown step codes to 10 Hz.
            if (p1 == "0") 
            {
                cell.RxFrequency = freq;
                if (freq == 0) cell.TxFrequency = 0;

                switch (p5)
                {
                    case "1": cell.Mode = "LSB"; break;
                    case "2": cell.Mode = "USB"; break;
                    case "3": cell.Mode = "CW"; break;
                    case "7": cell.Mode = "CW-R"; break;
                    default: cell.Mode = "USB"; break;
                }

                switch (p6)
                {
                    case "0": cell.Step = "1 Hz"; break;
                    case "1": cell.Step = "10 Hz"; break;
                    case "2": cell.Step = "100 Hz"; break;
                    case "3": cell.Step = "1 kHz"; break;
                    default: cell.Step = "10 Hz"; break;
                }

                cell.NB = (p7 == "1");
                cell.PRE = (p8 == "1");
                cell.ATT = (p9 == "1");
                
                // Codes 0 and 2 map to "f"; 3 and anything else map to "s".
                switch (p10)
                {
                    case "0": cell.AGC = "f"; break;
                    case "2": cell.AGC = "f"; break;
                    case "3": cell.AGC = "s"; break;
                    default: cell.AGC = "s"; break;
                }
                
                cell.FIL = (p11 == "1");
            }
            else if (p1 == "1") 
            {
                cell.TxFrequency = freq;
            }

            int rowIndex = memoryDataList.FindIndex(c => c.Number == channel.ToString());
            if (rowIndex >= 0)
            {
                UpdateGridRow(rowIndex);
            }
        }
        /// <summary>
        /// Builds an MW command in the same layout ParseAndApplyMemoryData reads: p1 0 sends RX and
        /// settings, p1 1 sends TX. Channel "7" with RX 14.074.000, CW, 10 Hz, PRE on, AGC "f" and
        /// p1 0 gives "MW0007000140740003101020;". A non-numeric number writes as channel 00. An
        /// unknown mode writes 2 (USB), an unknown step writes 1 (10 Hz), and AGC writes 2 for "f"
        /// and 3 otherwise.
        /// </summary>
        private string BuildMemoryWriteCommand(MemoryCellData cell, int p1)
        {
            string p1Str = p1.ToString();
            string p2Str = "0";
            int channelInt;
            int.TryParse(cell.Number, out channelInt);
            string p3Str = channelInt.ToString("D2");
            
            long frequency = (p1 == 0) ? cell.RxFrequency : cell.TxFrequency;
            string p4Str = frequency.ToString("D11");
            
            string mode = "2";
            switch (cell.Mode?.ToUpper())
            {
                case "LSB": mode = "1"; break;
                case "USB": mode = "2"; break;
                case "CW": mode = "3"; break;
                case "CW-R": mode = "7"; break;
            }
            
            string stepStr = "1"; 
            switch (cell.Step)
            {
                case "1 Hz": stepStr = "0"; break;
                case "10 Hz": stepStr = "1"; break;
                case "100 Hz": stepStr = "2"; break;
                case "1 kHz": stepStr = "3"; break;
            }

            string nb = cell.NB ? "1" : "0";
            string pre = cell.PRE ? "1" : "0";
            string att = cell.ATT ? "1" : "0";
            string agcStr = "3"; 
            if (cell.AGC?.ToLower() == "f") agcStr = "2";
            
            string fil = cell.FIL ? "1" : "0";

            return $"MW{p1Str}{p2Str}{p3Str}{p4Str}{mode}{stepStr}{nb}{pre}{att}{agcStr}{fil};";
        }

        /// <summary>
        /// Compares every stored setting but not Number. Strings compare with exact case, so "f"
        /// and "F" differ, and null on either side counts as different.
        /// </summary>
        private static bool CellDataEquals(MemoryCellData a, MemoryCellData b)
        {
            if (a == null || b == null) return false;
            return a.RxFrequency == b.RxFrequency &&
                   a.TxFrequency == b.TxFrequency &&
                   a.Mode == b.Mode &&
                   a.Step == b.Step &&
                   a.NB == b.NB &&
                   a.PRE == b.PRE &&
                   a.ATT == b.ATT &&
                   a.AGC == b.AGC &&
                   a.FIL == b.FIL;
        }

        /// <summary>
        /// A channel with no baseline entry counts as changed.
        /// </summary>
        private bool HasMemoryCellChanged(MemoryCellData current)
        {
            if (current == null) return false;
            string key = GetCanonicalChannelKey(current.Number);
            if (!originalMemoryData.TryGetValue(key, out MemoryCellData orig)) return true;
            return !CellDataEquals(current, orig);
        }

        /// <summary>
        /// Sends only channels numbered 0–99 that differ from the baseline, and returns how many
        /// there were. The settings command goes when RX or any setting changed; the TX command
        /// goes when TX changed and RX is non-zero. A channel with no baseline gets both. Each send
        /// is followed by a 50 ms pause. The baseline isn't updated here, so callers recapture it
        /// afterwards. Returns 0 when not connected.
        /// </summary>
        private async Task<int> WriteChangedChannelsToTransceiverAsync()
        {
            if (comPortManager == null || !comPortManager.IsConnected)
                return 0;

            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            int changedCount = 0;
            foreach (var cell in memoryDataList)
            {
                if (token.IsCancellationRequested) break;
                if (int.TryParse(cell.Number, out int ch) && ch >= 0 && ch <= 99 &&
                    HasMemoryCellChanged(cell))
                {
                    changedCount++;
                    bool txFrequencyChanged = false;
                    bool otherChanged = false;

                    string key = GetCanonicalChannelKey(cell.Number);
                    if (originalMemoryData.TryGetValue(key, out MemoryCellData orig))
                    {
                        txFrequencyChanged = cell.TxFrequency != orig.TxFrequency;
                        otherChanged = cell.RxFrequency != orig.RxFrequency ||
                                      cell.Mode != orig.Mode ||
                                      cell.Step != orig.Step ||
                                      cell.NB != orig.NB ||
                                      cell.PRE != orig.PRE ||
                                      cell.ATT != orig.ATT ||
                                      cell.AGC != orig.AGC ||
                                      cell.FIL != orig.FIL;
                    }
                    else
                    {
                        txFrequencyChanged = true;
                        otherChanged = true;
                    }

                    if (otherChanged)
                    {
                        string cmdA = BuildMemoryWriteCommand(cell, 0);
                        comPortManager.SendData(cmdA);
                        await Task.Delay(50); 
                    }

                    if (token.IsCancellationRequested) break;

                    if (txFrequencyChanged && cell.RxFrequency > 0)
                    {
                        string cmdB = BuildMemoryWriteCommand(cell, 1);
                        comPortManager.SendData(cmdB);
                        await Task.Delay(50); 
                    }
                }
            }
            return changedCount;
        }

        /// <summary>
        /// Copies baseline values back into the live records, leaving channels without a baseline
        /// as they are, then redraws the grid.
        /// </summary>
        private void RevertChangesToOriginal()
        {
            for (int i = 0; i < memoryDataList.Count; i++)
            {
                var cell = memoryDataList[i];
                string key = GetCanonicalChannelKey(cell.Number);
                if (originalMemoryData.TryGetValue(key, out MemoryCellData orig))
                {
                    cell.RxFrequency = orig.RxFrequency;
                    cell.TxFrequency = orig.TxFrequency;
                    cell.Mode = orig.Mode;
                    cell.Step = orig.Step;
                    cell.NB = orig.NB;
                    cell.PRE = orig.PRE;
                    cell.ATT = orig.ATT;
                    cell.AGC = orig.AGC;
                    cell.FIL = orig.FIL;
                }
            }
            PopulateGrid();
        }

        /// <summary>
        /// This async handler runs synchronously up to the dialog, so e.Cancel is set before the
        /// first await. On Yes the close is cancelled, the changes are sent, and Close is called
        /// again. That second pass sees isClosingInProgress and goes through once readyToClose is
        /// set, while any close attempt during the send is refused.
        /// </summary>
        private async void MemoryCellsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isClosingInProgress)
            {
                e.Cancel = !readyToClose;
                return;
            }

            if (memoryGrid.IsCurrentCellInEditMode)
            {
                memoryGrid.EndEdit();
            }

            // Stops a running read or write at its next cancellation check.
            cancellationTokenSource?.Cancel();

            bool isConnected = comPortManager != null && comPortManager.IsConnected;
            bool changedDetected = false;

            // Unsent changes are only looked for while connected. When disconnected, the form
            // closes with SaveConfirmed true and the edits kept.
            if (isConnected)
            {
                foreach (var cell in memoryDataList)
                {
                    if (int.TryParse(cell.Number, out int ch) && ch >= 0 && ch <= 99 &&
                        HasMemoryCellChanged(cell))
                    {
                        changedDetected = true;
                        break;
                    }
                }
            }

            if (changedDetected)
            {
                DialogResult res = MessageBox.Show(
                    "You have changes that have not been sent to the radio. Send them now before closing?",
                    "Send Changes To Radio?",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                    
                if (res == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                else if (res == DialogResult.Yes)
                {
                    e.Cancel = true;
                    isClosingInProgress = true;
                    SaveConfirmed = true;
                    
                    btnRead.Enabled = false;
                    btnWrite.Enabled = false;
                    memoryGrid.Enabled = false;
                    
                    var oldCursor = this.Cursor;
                    this.Cursor = Cursors.WaitCursor;
                    subtitleLabel.Text = SendingSubtitleText;
                    
                    try
                    {
                        await WriteChangedChannelsToTransceiverAsync();
                        CaptureOriginalMemoryData();
                        if (!this.IsDisposed)
                        {
                            subtitleLabel.Text = SavedSuccessSubtitleText;
                            // Keeps the success text visible briefly before the form closes.
                            await Task.Delay(900);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving changes before close: {UserErrorMessages.Friendly(ex)}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // Set in finally so the form closes even if the send failed.
                        readyToClose = true;
                        this.Cursor = oldCursor;
                        this.Close();
                    }
                    return;
                }
                else
                {
                    // On No, the edits are thrown away by restoring the baseline, so the records
                    // hold the last loaded, read or written values again.
                    SaveConfirmed = false;
                    RevertChangesToOriginal();
                }
            }
            else
            {
                SaveConfirmed = true;
            }
        }

        /// <summary>
        /// Commits any open edit, asks for confirmation, then sends the changed channels with the
        /// UI locked. The baseline is recaptured only after a send that was not cancelled and
        /// covered at least one channel. The earlier subtitle is restored in finally.
        /// </summary>
        private async void BtnWrite_Click(object sender, EventArgs e)
        {
            if (comPortManager == null || !comPortManager.IsConnected)
            {
                MessageBox.Show("Not connected to a transceiver.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (memoryGrid.IsCurrentCellInEditMode)
            {
                memoryGrid.EndEdit();
            }

            if (MessageBox.Show("Send these memory channels to the radio?", "Please Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            btnRead.Enabled = false;
            btnWrite.Enabled = false;
            memoryGrid.Enabled = false;

            var oldCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            string originalSubtitleText = subtitleLabel.Text;
            subtitleLabel.Text = SendingSubtitleText;

            try
            {
                int changedCount = await WriteChangedChannelsToTransceiverAsync();

                // Closing the form during the send can dispose it while awaiting; in that case no
                // control is touched afterwards.
                if (this.IsDisposed) return;
                // A close that cancelled the write part way leaves every channel still unsent.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    MessageBox.Show("Writing was cancelled; not every memory channel was written.", "Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (changedCount == 0)
                {
                    MessageBox.Show("No changes detected in memory channels.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                MessageBox.Show($"{changedCount} memory channel(s) written to transceiver successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                CaptureOriginalMemoryData();
            }
            catch (Exception ex)
            {
                if (!this.IsDisposed)
                    MessageBox.Show($"Error writing memory cells: {UserErrorMessages.Friendly(ex)}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!this.IsDisposed)
                {
                    btnRead.Enabled = true;
                    btnWrite.Enabled = true;
                    memoryGrid.Enabled = true;
                    this.Cursor = oldCursor;
                    subtitleLabel.Text = originalSubtitleText;
                }
            }
        }
    }
}
