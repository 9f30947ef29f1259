using PasscodeGen.Controls.AntennaTuner;
using PasscodeGen.Services;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PasscodeGen.Forms.AntennaTuner
{
    /// <summary>
    /// Antenna Tuner form that provides a graphical interface for Icom IC-705 manual antenna tuner control
    /// </summary>
    public partial class AntennaTunerForm : Form
    {
        /// <summary>
        /// Null when no manager is passed in; every radio call checks for null and IsConnected
        /// first, so the form still works as a display-only editor.
        /// </summary>
        private readonly ComPortManager comPortManager;
        private Label titleLabel;
        private Panel tunerPanel;
        private Button tuneButton;
        private Button stopButton;
        private ImpedanceToggleButton impedanceToggleButton;
        private RotaryTunerControl lTunerControl;
        private RotaryTunerControl cTunerControl;

        // Parameter value display labels
        private Label lValueLabel;
        private Label lBinaryLabel;
        private Label cValueLabel;
        private Label cBinaryLabel;
        private Label hizValueLabel;
        private Label hizBinaryLabel;
        private Label combinedValueLabel;
        private Label combinedBinaryLabel;

        // The SWR reading is shown on the label above the SWR meter inside the tuner panel.
        private Label swrLabel;            // Hidden, kept for the meter's ValueReached mapping code
        private Label tunerSwrLabel;       // The visible SWR readout
        private SwrMeterControl swrMeter;

        // Tuner parameter display labels
        private Label lTunerValueLabel;
        private Label cTunerValueLabel;

        // Elements form
        private TunerElementsForm elementsForm;

        // Timers
        private Timer readTimer;
        private Timer swrTimer;
        private Timer tuneTimeoutTimer;

        // Tune timeout - stops tuning if it is still running after this time.
        private const int TuneTimeoutMs = 40000;

        // Current parameter values
        private int loZHiZValue = 0;  // 0 or 128
        private int lValue = 0;        // 0-127
        private int cValue = 0;        // 0-65280
        private int swrValue = 0;      // 0-15
        private bool isUpdating = false;

        // Stored menu values to restore after tuning
        // Menu 32 - switched on during tuning if it was off
        private int? originalDtrMenuValue = null;
        private int? originalPowerMenuValue = null;
        // Menu 1 (RF PWR) - clamped to the 5W-10W range during tuning, restored after.
        private const int MinTunePowerWatts = 5;
        private const int MaxTunePowerWatts = 10;

        /// <summary>
        /// Gets the combined parameter value: L (bits 0-6) | C (bits 8-15) | HiZ/LoZ (bit 7)
        /// </summary>
        private int CombinedParameterValue
        {
            get
            {
                // L value (0-127) goes to bits 0-6
                int lBits = lValue & 0x7F;
                
                // HiZ/LoZ (0 or 128) goes to bit 7
                int hizBit = (loZHiZValue != 0) ? 0x80 : 0x00;
                
                // C value: take bits 8-15 from combined format (upper 8 bits of 16-bit C value)
                // C value 0-65280 maps to 8-bit value (0-255) for bits 8-15
                int cBits = (cValue / 256) & 0xFF;
                // C is stored as a multiple of 256, so dividing then shifting back drops any low
                // byte a caller might have put in cValue.
                cBits = cBits << 8;
                
                // Example: L=5, HiZ on, C=512 gives 5 | 128 | 512 = 645. The three fields never
                // overlap, so OR and addition give the same result.
                return lBits | hizBit | cBits;
            }
        }

        /// <summary>
        /// Constructor for AntennaTunerForm
        /// </summary>
        /// <param name="comPortMgr">Optional ComPortManager instance.</param>
        public AntennaTunerForm(ComPortManager comPortMgr = null)
        {
            this.comPortManager = comPortMgr;
            
            InitializeComponent();
            PasscodeGen.Services.ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
            UpdateParameterDisplay();
            
            // Create elements form (hidden by default)
            elementsForm = new TunerElementsForm();
            elementsForm.StartPosition = FormStartPosition.Manual;
            elementsForm.Location = new Point(this.Right + 10, this.Top);
            elementsForm.Hide();
            elementsForm.CoilClicked += ElementsForm_CoilClicked;
            elementsForm.CapacitorClicked += ElementsForm_CapacitorClicked;
            elementsForm.HiZLoZClicked += ElementsForm_HiZLoZClicked;
            
            // Enable keyboard event handling
            this.KeyPreview = true;
            this.KeyDown += AntennaTunerForm_KeyDown;
            
            if (comPortManager != null)
            {
                comPortManager.DataReceived += ComPortManager_DataReceived;
            }
            
            this.FormClosing += AntennaTunerForm_FormClosing;
            this.Load += AntennaTunerForm_Load;
            this.LocationChanged += AntennaTunerForm_LocationChanged;
            
            // Timer to periodically read tuner parameter (every second)
            readTimer = new Timer();
            readTimer.Interval = 1000;
            readTimer.Tick += ReadTimer_Tick;
            readTimer.Start();
            
            // Timer to continuously request SWR for live meter updates (every 20ms)
            swrTimer = new Timer();
            swrTimer.Interval = 20;
            swrTimer.Tick += SwrTimer_Tick;
            swrTimer.Start();
        }

        /// <summary>
        /// Handles keyboard input for adjusting tuner parameters
        /// </summary>
        private void AntennaTunerForm_KeyDown(object sender, KeyEventArgs e)
        {
            bool hasChanges = false;
            int lStep = 1;
            int cStep = 256;
            
            // Determine step sizes based on modifier keys
            if (e.Control && e.Shift)
            {
                // Ctrl+Shift steps by the full range, so one press jumps straight to the minimum
                // or maximum.
                lStep = 127; // Max L step
                cStep = 65280; // Max C step
            }
            else if (e.Control)
            {
                lStep = 10; // Hold Ctrl for large L-step
                cStep = 2560; // Hold Ctrl for large C-step (10 * 256)
            }
            else if (e.Shift)
            {
                lStep = 5; // Hold Shift for mid L-step
                cStep = 1280; // Hold Shift for mid C-step (5 * 256)
            }
            
            switch (e.KeyCode)
            {
                case Keys.Up:
                    // Clamping keeps L within 7 bits, so it can never spill into the HiZ bit.
                    lValue = Math.Min(127, lValue + lStep);
                    hasChanges = true;
                    break;
                case Keys.Down:
                    lValue = Math.Max(0, lValue - lStep);
                    hasChanges = true;
                    break;
                case Keys.Right:
                    // 65280 is 255 * 256, the largest C that fits in bits 8-15.
                    cValue = Math.Min(65280, cValue + cStep);
                    hasChanges = true;
                    break;
                case Keys.Left:
                    cValue = Math.Max(0, cValue - cStep);
                    hasChanges = true;
                    break;
            }
            
            if (hasChanges)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                
                // isUpdating stops the controls' ValueChanged handlers from sending a command per
                // control; a single command is sent below instead.
                isUpdating = true;
                lTunerControl.Value = lValue;
                cTunerControl.Value = cValue;
                lTunerControl.Refresh();
                cTunerControl.Refresh();
                isUpdating = false;
                
                UpdateParameterDisplay();
                UpdateDiodeLeds();

                // The local state and display change even when disconnected; only the send is
                // skipped.
                if (comPortManager != null && comPortManager.IsConnected)
                {
                    SendCombinedParameterCommand();
                }
            }
        }

        /// <summary>
        /// Updates the parameter value display labels
        /// </summary>
        private void UpdateParameterDisplay()
        {
            // L parameter bit weights: L1=0.05uH, L2=0.1uH, L3=0.22uH, L4=0.45uH, L5=1uH, L6=2.2uH, L7=4.4uH
            decimal[] lWeights = { 0.05m, 0.1m, 0.22m, 0.45m, 1.0m, 2.2m, 4.4m };
            // C parameter bit weights: C1=10pF, C2=20pF, C3=39pF, C4=78pF, C5=164pF, C6=320pF, C7=660pF, C8=1240pF
            decimal[] cWeights = { 10, 20, 39, 78, 164, 320, 660, 1240 };
            
            // Calculate L value in microHenries (L parameter is bits 0-6, 7 bits)
            decimal lValueUh = 0;
            int lBitsForCalc = lValue & 0x7F; // Extract bits 0-6 only
            for (int i = 0; i < 7; i++)
            {
                if ((lBitsForCalc & (1 << i)) != 0)
                {
                    lValueUh += lWeights[i];
                }
            }
            
            // Calculate C value in picoFarads (C parameter is bits 8-15, 8 bits)
            decimal cValuePf = 0;
            int cBitsForCalc = (cValue / 256) & 0xFF; // Extract bits 8-15 only
            for (int i = 0; i < 8; i++)
            {
                if ((cBitsForCalc & (1 << i)) != 0)
                {
                    cValuePf += cWeights[i];
                }
            }
            
            int hizValue = (loZHiZValue != 0) ? 1 : 0;
            var combinedValue = CombinedParameterValue;
            int combinedValueOnly = combinedValue & 0xFFFF; // Mask to 16 bits only
            
            // Update labels
            lValueLabel.Text = $"L = {lValue}";
            // Padded to 16 so all the binary rows line up with the combined row. L only ever fills
            // the low 7 bits.
            lBinaryLabel.Text = Convert.ToString(lBitsForCalc, 2).PadLeft(16, '0');
            
            // Update tuner parameter value labels
            lTunerValueLabel.Text = $"L = {lValueUh:0.##} uH";
            
            cValueLabel.Text = $"C = {cValue}";
            // C binary should show the upper 8 bits (bits 8-15) of the C portion, not full C value
            int cBits = (cValue / 256) & 0xFF; // Extract bits 8-15
            // Example: C=768 gives cBits=3 and the row 0000001100000000.
            cBinaryLabel.Text = Convert.ToString(cBits << 8, 2).PadLeft(16, '0'); // Shift left by 8 to show bits 8-15 in correct position
            
            cTunerValueLabel.Text = $"C = {cValuePf:F0} pF";
            
            hizValueLabel.Text = $"HiZ/LoZ = {loZHiZValue}";
            hizBinaryLabel.Text = Convert.ToString(hizValue << 7, 2).PadLeft(16, '0'); // Shift to show bit 7 position
            
            combinedValueLabel.Text = $"Combined (L|C|HiZ/LoZ): {combinedValueOnly}";
            combinedBinaryLabel.Text = Convert.ToString(combinedValueOnly, 2).PadLeft(16, '0');
            
            // Update diode LEDs in elements form
            UpdateDiodeLeds();
        }

        /// <summary>
        /// Override to intercept arrow key presses before they reach child controls
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Intercept arrow key presses
            if (keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Left || keyData == Keys.Right)
            {
                // Create a KeyEventArgs and call our handler
                KeyEventArgs e = new KeyEventArgs(keyData);
                // Arrow keys are caught here because child controls would otherwise use them for
                // focus or their own input before KeyDown runs.
                AntennaTunerForm_KeyDown(this, e);
                
                // If we handled it, return true to prevent further processing
                if (e.Handled)
                {
                    // Only arrows that changed a value are swallowed; every other key goes on to
                    // normal processing.
                    return true;
                }
            }
            
            return base.ProcessCmdKey(ref msg, keyData);
        }
        
        /// <summary>
        /// Update elements form position when main form moves
        /// </summary>
        private void AntennaTunerForm_LocationChanged(object sender, EventArgs e)
        {
            if (elementsForm != null)
            {
                // Keeps the elements window docked 10 px to the right of this form.
                elementsForm.Location = new Point(this.Right + 10, this.Top);
            }
        }

        /// <summary>
        /// Handles data received from the radio
        /// </summary>
        private void ComPortManager_DataReceived(object sender, string data)
        {
            try
            {
                // Check for EX0830000 response (combined L/C/HiZ-LoZ tuner parameter)
                // Format: "EX0830000" followed by a 5-digit value
                if (data.Contains("EX083"))  // Just check for "EX083" prefix
                {
                    int parameterIndex = data.IndexOf("EX0830000");
                    if (parameterIndex >= 0)
                    {
                        // Skip past "EX0830000" (9 chars) and parse the 5-digit value
                        if (int.TryParse(data.Substring(parameterIndex + 9, 5), out int parameterValue))
                        {
                            // DataReceived may fire off the UI thread, so the GUI update is
                            // marshalled through Invoke.
                            this.Invoke(new Action(() => ParseTunerParameter(parameterValue)));
                        }
                    }
                }
                
                // Check for RM response (meter reading)
                if (data.Contains("RM"))
                {
                    int rmIndex = data.IndexOf("RM");
                    // Only the first "RM" in a chunk is read; a chunk carrying several readings
                    // shows only the earliest.
                    string rmSection = data.Substring(rmIndex + 2);
                    
                    // RM response format: meter indicator digit followed by the value
                    if (rmSection.Length >= 5)
                    {
                        // Parse first digit (indicator: 2 = SWR)
                        int indicator = int.Parse(rmSection[0].ToString());
                        
                        // Parse the 4 digits after the indicator
                        int value = int.Parse(rmSection.Substring(1, 4));
                        
                        // For SWR meter (indicator == 2)
                        if (indicator == 2)
                        {
                            swrValue = value;
                            // This result is thrown away; the label text is built again in the
                            // meter's ValueReached handler.
                            MapSegmentsToSwr(swrValue);
                            this.Invoke(new Action(() =>
                            {
                                if (swrMeter != null)
                                {
                                    swrMeter.Value = swrValue;
                                }
                            }));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore parsing errors
            }
        }

        /// <summary>
        /// Called when the form is loaded
        /// </summary>
        private async void AntennaTunerForm_Load(object sender, EventArgs e)
        {
            if (comPortManager != null && comPortManager.IsConnected)
            {
                await ReadTunerParameterAsync();
            }
        }

        /// <summary>
        /// Sends EX0830000 command to radio and waits for the response
        /// </summary>
        private async Task ReadTunerParameterAsync()
        {
            try
            {
                // Send EX0830000; command with trailing semicolon
                string command = "EX0830000;";
                comPortManager.SendData(command);
                // The reply comes back through ComPortManager_DataReceived, not from this method;
                // the delay only keeps the await from finishing at once.
                await Task.Delay(1000); // Wait for response
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Parses the tuner parameter value and updates the GUI
        /// </summary>
        private void ParseTunerParameter(int parameterValue)
        {
            // Extract L parameter: bits 0-6 (7 bits, 0-127)
            lValue = parameterValue & 0x7F;
            
            // Extract HiZ/LoZ: bit 7 (0 or 1)
            int hizBit = (parameterValue >> 7) & 0x01;
            loZHiZValue = (hizBit != 0) ? 128 : 0;
            
            // Extract C parameter: bits 8-15 (8 bits, representing 0-255)
            // C parameter value from radio is 16-bit (0-65280), we need to map to bits 8-15
            // Extract C portion by clearing L and HiZ bits, then shifting right
            int combinedParam = parameterValue;
            int lBits = lValue; // L bits (0-6)
            int hizBits = hizBit; // HiZ bit (7)
            // Subtracting the L and HiZ bits before shifting equals a plain >> 8. Example: 645
            // gives (645-5-1)>>8 = 2, so C=512.
            int cBits = (combinedParam - lBits - hizBits) >> 8; // Extract bits 8-15 (upper 8 bits of C parameter)
            
            // Convert to C parameter format: bits 8-15 only (0-255 range)
            cValue = cBits * 256; // Convert to 0-65280 range for display (8-bit value in upper 8 bits)
            
            // Update GUI
            isUpdating = true;
            // isUpdating has to be set before the control values change, or their handlers would
            // echo the value just read back to the radio.
            lTunerControl.Value = lValue;
            cTunerControl.Value = cValue;
            impedanceToggleButton.IsHiZ = (loZHiZValue != 0);
            UpdateParameterDisplay();
            UpdateDiodeLeds();
            isUpdating = false;
        }

        /// <summary>
        /// Maps segment count (0-15) to SWR as a real ratio (1.0 - 10.0).
        /// </summary>
        private string MapSegmentsToSwr(int segments)
        {
            // Sixteen entries, one per meter segment count 0-15.
            string[] swrMap = { "1.0", "1.1", "1.25", "1.5", "1.75", "2.0", "2.2", "2.5", "3.0", "4.0", "5.0", "6.0", "7.0", "8.0", "9.0", "10.0" };

            // Out-of-range readings clamp: negatives show 1.0, and 16 or more shows ∞.
            if (segments < 0)
                return "1.0";

            if (segments >= swrMap.Length)
                return "∞";

            return swrMap[segments];
        }


        /// <summary>
        /// Called when the form is closing
        /// </summary>
        private void AntennaTunerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stop timers
            if (readTimer != null)
            {
                readTimer.Stop();
                readTimer.Dispose();
            }
            if (swrTimer != null)
            {
                swrTimer.Stop();
                swrTimer.Dispose();
            }
            if (tuneTimeoutTimer != null)
            {
                tuneTimeoutTimer.Stop();
                tuneTimeoutTimer.Dispose();
                tuneTimeoutTimer = null;
            }
            
            // Close elements form
            if (elementsForm != null && !elementsForm.IsDisposed)
            {
                elementsForm.CoilClicked -= ElementsForm_CoilClicked;
                elementsForm.CapacitorClicked -= ElementsForm_CapacitorClicked;
                elementsForm.HiZLoZClicked -= ElementsForm_HiZLoZClicked;
                elementsForm.Close();
                elementsForm.Dispose();
            }
            
            // Unsubscribe from data received
            if (comPortManager != null)
            {
                comPortManager.DataReceived -= ComPortManager_DataReceived;
            }
            
            // Restore menu values if tuning was used
            if (comPortManager != null && comPortManager.IsConnected)
            {
                try
                {
                    comPortManager.SetDtrEnable(false);

                    // Menu 32 is switched back off only if Tune found it off. Null, meaning Tune
                    // never read it, leaves it alone.
                    if (originalDtrMenuValue == 0)
                        System.Threading.Tasks.Task.Run(() => comPortManager.SetMenuValue(32, 0));

                    if (originalPowerMenuValue.HasValue)
                    {
                        // Taken now: the field is cleared below, before the task runs.
                        int originalPower = originalPowerMenuValue.Value;
                        System.Threading.Tasks.Task.Run(() => comPortManager.SetNumericMenuValue(1, originalPower, 2));
                    }
                }
                catch
                {
                    // Ignore cleanup errors on close
                }
                // Cleared so a second close path cannot restore the same values again.
                originalDtrMenuValue = null;
                originalPowerMenuValue = null;
            }
        }

        /// <summary>
        /// Periodically reads the tuner parameter
        /// </summary>
        private void ReadTimer_Tick(object sender, EventArgs e)
        {
            if (comPortManager != null && comPortManager.IsConnected)
            {
                try
                {
                    string command = "EX0830000;";
                    comPortManager.SendData(command);
                }
                catch (Exception)
                {
                    // Ignore errors
                }
            }
        }

        /// <summary>
        /// Periodically updates the SWR meter
        /// </summary>
        private void SwrTimer_Tick(object sender, EventArgs e)
        {
            // Select the SWR meter and request a reading.
            if (comPortManager != null && comPortManager.IsConnected)
            {
                // Selects the SWR meter and then reads it; at 20 ms this is the main serial
                // traffic while the form is open.
                try { comPortManager.SendData("RM2;RM;"); }
                catch { }
            }
        }
    }
}
