using PasscodeGen.Controls.AntennaTuner;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PasscodeGen.Forms.AntennaTuner
{
    public partial class AntennaTunerForm : Form
    {
        /// <summary>
        /// Built in code rather than by the designer; the field controls made here are used by the
        /// constructor straight after.
        /// </summary>
        private void InitializeComponent()
        {
            // Form properties
            this.SuspendLayout();
            this.Text = "Antenna Tuner";
            this.ClientSize = new Size(940, 752);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.BackColor = Color.WhiteSmoke;
            this.ShowIcon = false;
            this.KeyPreview = true;

            // Content panel holding all the form's controls
            Panel contentPanel = new Panel
            {
                Location = new Point(20, 0),
                Size = new Size(900, 752),
                BackColor = Color.WhiteSmoke
            };
            this.Controls.Add(contentPanel);

            // Title label
            titleLabel = new Label
            {
                Text = "Manual Antenna Tuner",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Size = new Size(860, 35),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(20, 15)
            };
            contentPanel.Controls.Add(titleLabel);

            // Notice lines for service menu and tuner activation
            Label serviceNoticeLabel = new Label
            {
                Text = "Please activate the service menu 70 - 83 by clicking ENC 1 and ENC 2 buttons while turning on the radio.",
                Font = new Font("Segoe UI", 11, FontStyle.Italic),
                ForeColor = Color.FromArgb(60, 60, 60),
                AutoSize = false,
                Size = new Size(860, 24),
                Location = new Point(20, 55),
                TextAlign = ContentAlignment.MiddleLeft
            };
            contentPanel.Controls.Add(serviceNoticeLabel);

            Label tunerNoticeLabel = new Label
            {
                Text = "Please activate the tuner in menu 34 - to be ON.",
                Font = new Font("Segoe UI", 11, FontStyle.Italic),
                ForeColor = Color.FromArgb(60, 60, 60),
                AutoSize = false,
                Size = new Size(860, 24),
                Location = new Point(20, 83),
                TextAlign = ContentAlignment.MiddleLeft
            };
            contentPanel.Controls.Add(tunerNoticeLabel);

            // Main tuner panel (below the notice lines)
            tunerPanel = new Panel
            {
                Location = new Point(20, 117),
                Size = new Size(860, 620),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            contentPanel.Controls.Add(tunerPanel);

            // Impedance toggle button (top middle)
            impedanceToggleButton = new ImpedanceToggleButton
            {
                Location = new Point(355, 20),
                Size = new Size(140, 50),
                BackColor = Color.FromArgb(139, 115, 85), // Dark tan/brown color
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            impedanceToggleButton.ValueChanged += ImpedanceToggleButton_ValueChanged;
            tunerPanel.Controls.Add(impedanceToggleButton);

            // L Tuner circular control (left)
            lTunerControl = new RotaryTunerControl
            {
                Location = new Point(0, 10),
                Size = new Size(245, 245),
                ParameterName = "L",
                Unit = "uH",
                Minimum = 0,
                Maximum = 127,  // 7-bit: bits 0-6
                Step = 1,
                Value = 0
            };
            lTunerControl.ValueChanged += LTunerControl_ValueChanged;
            tunerPanel.Controls.Add(lTunerControl);
            
            // L Tuner Value Label below L control
            lTunerValueLabel = new Label
            {
                Text = "L = 0.0 uH",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = false,
                Width = lTunerControl.Width,
                Height = 32,  // Increased height for larger font
                Location = new Point(lTunerControl.Left, 255),
                ForeColor = Color.FromArgb(0, 0, 0),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            tunerPanel.Controls.Add(lTunerValueLabel);

            // C Tuner circular control (right)
            cTunerControl = new RotaryTunerControl
            {
                Location = new Point(605, 10),
                Size = new Size(245, 245),
                ParameterName = "C",
                Unit = "pF",
                Minimum = 0,
                Maximum = 65280,  // 8-bit: bits 8-15 (0-255 * 256 = 0-65280)
                Step = 256,  // Step size for 8-bit value (bits 8-15)
                Value = 0
            };
            cTunerControl.ValueChanged += CTunerControl_ValueChanged;
            tunerPanel.Controls.Add(cTunerControl);
            
            // C Tuner Value Label below C control
            cTunerValueLabel = new Label
            {
                Text = "C = 0 pF",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = false,
                Width = cTunerControl.Width,
                Height = 32,  // Increased height for larger font
                Location = new Point(cTunerControl.Left, 255),
                ForeColor = Color.FromArgb(0, 0, 0),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            tunerPanel.Controls.Add(cTunerValueLabel);

            // SWR indicator above meter
            tunerSwrLabel = new Label
            {
                Text = "SWR: 1.0",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Size = new Size(350, 24),
                Location = new Point(250, 104),
                ForeColor = Color.FromArgb(220, 53, 69),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            tunerPanel.Controls.Add(tunerSwrLabel);

            // SWR Meter
            swrMeter = new SwrMeterControl
            {
                Location = new Point(250, 130),  // Below the SWR indicator
                Size = new Size(350, 116)
            };
            swrMeter.ValueReached += (s, e2) =>
            {
                this.Invoke(new Action(() =>
                {
                    string segments = MapSegmentsToSwr(swrMeter.Value);
                    swrLabel.Text = "SWR:\t" + segments;
                    // Update tunerSwrLabel to show same SWR value
                    if (tunerSwrLabel != null)
                    {
                        tunerSwrLabel.Text = "SWR: " + segments;
                    }
                }));
            };
            tunerPanel.Controls.Add(swrMeter);

            // Tune / Stop buttons
            tuneButton = new Button
            {
                Text = "Tune",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Size = new Size(110, 44),
                Location = new Point(307, 302),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };
            tuneButton.FlatAppearance.BorderSize = 0;
            tuneButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 140, 55);
            tuneButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(25, 120, 45);
            tuneButton.Click += TuneButton_Click;
            tunerPanel.Controls.Add(tuneButton);

            stopButton = new Button
            {
                Text = "Stop",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Size = new Size(110, 44),
                Location = new Point(442, 302),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Enabled = false
            };
            stopButton.FlatAppearance.BorderSize = 0;
            stopButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 40, 60);
            stopButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(180, 35, 55);
            stopButton.Click += StopButton_Click;
            tunerPanel.Controls.Add(stopButton);

            // Usage hint and tuner parameter values panel
            Label activationHintLabel = new Label 
            { 
                Text = "Press Tune and rotate L and C controls and click HiZ/LoZ button to achieve best swr.",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(60, 60, 60),
                AutoSize = false,
                Size = new Size(840, 24),
                Location = new Point(10, 356),
                TextAlign = ContentAlignment.MiddleCenter
            };
            tunerPanel.Controls.Add(activationHintLabel);

            Label panelHeader = new Label 
            { 
                Text = "Tuner Parameter Values",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Size = new Size(840, 26),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(10, 390), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(panelHeader);

            Label paramHeader = new Label 
            { 
                Text = "Parameter / Value",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(10, 418), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(paramHeader);

            Label binaryHeader = new Label 
            { 
                Text = "Binary (16-bit)",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(230, 418), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(binaryHeader);

            lValueLabel = new Label 
            { 
                Text = "L = 0", 
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(10, 446), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(lValueLabel);

            lBinaryLabel = new Label 
            { 
                Text = "0000000000000000", 
                Font = new Font("Consolas", 13, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(230, 446), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(lBinaryLabel);

            cValueLabel = new Label 
            { 
                Text = "C = 0", 
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(10, 470), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(cValueLabel);

            cBinaryLabel = new Label 
            { 
                Text = "0000000000000000", 
                Font = new Font("Consolas", 13, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(230, 470), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(cBinaryLabel);

            hizValueLabel = new Label 
            { 
                Text = "HiZ/LoZ = 0", 
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(10, 494), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(hizValueLabel);

            hizBinaryLabel = new Label 
            { 
                Text = "0000000000000000", 
                Font = new Font("Consolas", 13, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(230, 494), 
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(hizBinaryLabel);

            // Separator line
            Panel separator = new Panel
            {
                Size = new Size(800, 1),
                Location = new Point(10, 522),
                BackColor = Color.FromArgb(150, 150, 150)
            };
            tunerPanel.Controls.Add(separator);

            // Combined parameter row - larger font and on its own line
            combinedValueLabel = new Label
            {
                Text = "Combined (L|C|HiZ/LoZ): 0",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(10, 530),
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(combinedValueLabel);

            combinedBinaryLabel = new Label
            {
                Text = "0000000000000000",
                Font = new Font("Consolas", 15, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(270, 528),
                BackColor = Color.Transparent
            };
            tunerPanel.Controls.Add(combinedBinaryLabel);

            // SWR label (hidden — kept for the meter's ValueReached mapping;
            // the visible readout is tunerSwrLabel above)
            swrLabel = new Label 
            { 
                Text = "SWR:\t1.0",
                Visible = false
            };

            // Tuner Elements button (center)
            Button showElementsButton = new Button
            {
                Text = "Tuner Elements",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Size = new Size(180, 44),
                Location = new Point(340, 560),
                BackColor = Color.FromArgb(139, 115, 85), // Same color as Impedance button
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            showElementsButton.FlatAppearance.BorderSize = 0;
            showElementsButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(160, 135, 105);
            showElementsButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(120, 95, 65);
            showElementsButton.Click += ShowElementsButton_Click;
            tunerPanel.Controls.Add(showElementsButton);

            // Hover tooltips. Long AutoPopDelay lets users read at their own pace.
            var tip = new ToolTip
            {
                AutoPopDelay = 15000,
                InitialDelay = 400,
                ReshowDelay = 200
            };
            tip.SetToolTip(lTunerControl, "Coils (L1-L7). Sets the tuner's inductance. Drag the arrow, scroll, or click the center to type a value.");
            tip.SetToolTip(cTunerControl, "Capacitors (C1-C8). Sets the tuner's capacitance. Drag the arrow, scroll, or click the center to type a value.");
            tip.SetToolTip(impedanceToggleButton, "Toggles antenna impedance range: LoZ (0, 50 ohm) or HiZ (128, 600 ohm).");

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shows or hides the Tuner Elements form
        /// </summary>
        private void ShowElementsButton_Click(object sender, EventArgs e)
        {
            if (elementsForm == null || elementsForm.IsDisposed)
            {
                // The elements window can be closed by the user and disposed, so it is rebuilt and
                // its events are wired up again.
                elementsForm = new TunerElementsForm();
                elementsForm.StartPosition = FormStartPosition.Manual;
                elementsForm.Location = new Point(this.Right + 10, this.Top);
                elementsForm.CoilClicked += ElementsForm_CoilClicked;
                elementsForm.CapacitorClicked += ElementsForm_CapacitorClicked;
                elementsForm.HiZLoZClicked += ElementsForm_HiZLoZClicked;
                // Loaded with the current values before Show, so the LEDs never appear stale.
                elementsForm.UpdateElements(lValue, cValue, loZHiZValue); // Update with current values
                elementsForm.Show();
            }
            else
            {
                if (elementsForm.Visible)
                {
                    // Hide, not Close, keeps the instance and its event handlers for the next
                    // toggle.
                    elementsForm.Hide();
                }
                else
                {
                    elementsForm.Location = new Point(this.Right + 10, this.Top);
                    elementsForm.UpdateElements(lValue, cValue, loZHiZValue); // Update with current values
                    elementsForm.Show();
                    elementsForm.BringToFront();
                }
            }
        }

        /// <summary>
        /// Updates the diode LEDs in the elements form
        /// </summary>
        private void UpdateDiodeLeds()
        {
            if (elementsForm != null)
            {
                elementsForm.UpdateElements(lValue, cValue, loZHiZValue);
            }
        }

        /// <summary>
        /// Handles coil diode click in elements form
        /// </summary>
        private void ElementsForm_CoilClicked(object sender, int bitIndex)
        {
            // Toggle the L bit (bits 0-6 for L parameter)
            int bitMask = 1 << bitIndex;
            // XOR toggles only the clicked coil bit; the mask then drops any bit at index 7 or
            // above.
            lValue ^= bitMask; // Toggle the bit
            lValue &= 0x7F; // Ensure 7-bit range (0-127)
            
            isUpdating = true;
            lTunerControl.Value = lValue;
            lTunerControl.Refresh();
            isUpdating = false;
            
            UpdateParameterDisplay();
            UpdateDiodeLeds();
            SendCombinedParameterCommand();
        }

        /// <summary>
        /// Handles capacitor diode click in elements form
        /// </summary>
        private void ElementsForm_CapacitorClicked(object sender, int bitIndex)
        {
            // C parameter bits: we store 8 bits in cValue, which represents bits 8-15 of the actual C parameter
            // Toggle the C bit (bits 0-7 in cValue, which maps to bits 8-15 of C parameter)
            int bitMask = 1 << bitIndex;
            int cBits = (cValue / 256) & 0xFF; // Extract current 8 bits (bits 8-15 of C param)
            cBits ^= bitMask; // Toggle the bit
            cBits &= 0xFF; // Ensure 8-bit range (0-255)
            // Stored back as a multiple of 256 so cValue stays in the same form as the control's
            // Step and Maximum.
            cValue = cBits * 256; // Convert back to format (bits 8-15 at upper position)
            
            isUpdating = true;
            cTunerControl.Value = cValue;
            cTunerControl.Refresh();
            isUpdating = false;
            
            UpdateParameterDisplay();
            UpdateDiodeLeds();
            SendCombinedParameterCommand();
        }

        /// <summary>
        /// Handles HiZ/LoZ button click in elements form
        /// </summary>
        private void ElementsForm_HiZLoZClicked(object sender, EventArgs e)
        {
            // Toggle HiZ/LoZ
            loZHiZValue = (loZHiZValue != 0) ? 0 : 128;
            
            // Setting IsHiZ may raise ValueChanged; the guard stops that handler from sending a
            // second command.
            isUpdating = true;
            impedanceToggleButton.IsHiZ = (loZHiZValue != 0);
            isUpdating = false;
            
            UpdateParameterDisplay();
            UpdateDiodeLeds();
            SendCombinedParameterCommand();
        }

        /// <summary>
        /// Handles impedance toggle button change
        /// </summary>
        private void ImpedanceToggleButton_ValueChanged(object sender, EventArgs e)
        {
            // Skips changes made by code, which has already sent its own command or is showing a
            // value read from the radio.
            if (isUpdating) return;
            
            // Value is expected to be 0 or 128, matching loZHiZValue; CombinedParameterValue
            // treats any nonzero value as HiZ.
            loZHiZValue = impedanceToggleButton.Value;
            UpdateParameterDisplay();
            // Update diode LEDs for HiZ/LoZ
            UpdateDiodeLeds();
            SendCombinedParameterCommand();
        }

        /// <summary>
        /// Handles L tuner control value change
        /// </summary>
        private void LTunerControl_ValueChanged(object sender, EventArgs e)
        {
            if (isUpdating) return;
            
            lValue = lTunerControl.Value;
            UpdateParameterDisplay();
            UpdateDiodeLeds();
            SendCombinedParameterCommand();
        }

        /// <summary>
        /// Handles C tuner control value change
        /// </summary>
        private void CTunerControl_ValueChanged(object sender, EventArgs e)
        {
            if (isUpdating) return;
            
            // cValue is already in the 0-65280 range (8 bits * 256) representing bits 8-15
            cValue = cTunerControl.Value;
            UpdateParameterDisplay();
            UpdateDiodeLeds();
            SendCombinedParameterCommand();
        }

        /// <summary>
        /// Handles Tune button click
        /// Prepares the radio menus, enables DTR and sends the current parameter
        /// </summary>
        private async void TuneButton_Click(object sender, EventArgs e)
        {
            if (comPortManager == null || !comPortManager.IsConnected) return;

            tuneButton.Enabled = false;
            stopButton.Enabled = true;

            // Stop the background pollers while the menus are being changed.
            swrTimer.Stop();
            readTimer.Stop();

            try
            {
                // Menu 32 - save the current state so we can restore it.
                originalDtrMenuValue = await Task.Run(() => comPortManager.ReadMenuValue(32));
                if (originalDtrMenuValue == 0)
                {
                    await Task.Run(() => comPortManager.SetMenuValue(32, 1));
                }

                // Menu 1 RF POWER - remember the operating level, then clamp it
                // to the 5W-10W range. Stop restores it.
                int? currentPower = await Task.Run(() => comPortManager.ReadNumericMenuValue(1, 2));
                originalPowerMenuValue = currentPower;
                if (currentPower.HasValue)
                {
                    // Example: 2 W becomes 5 W, 20 W becomes 10 W, and 7 W stays at 7 W.
                    int tunePower = Math.Max(MinTunePowerWatts, Math.Min(MaxTunePowerWatts, currentPower.Value));
                    await Task.Run(() => comPortManager.SetNumericMenuValue(1, tunePower, 2));
                    if (tunePower == currentPower.Value)
                        originalPowerMenuValue = null; // already within range, nothing to restore
                }

                // DTR is raised only after the menus are set, so the radio is in its tuning state
                // before the parameter arrives.
                comPortManager.SetDtrEnable(true);

                // Send the current L/C/HiZ snapshot
                SendCombinedParameterCommand();
            }
            catch (Exception)
            {
                // A failed menu call ends tuning as Stop does, giving back what was changed.
                StopButton_Click(this, EventArgs.Empty);
                return;
            }
            finally
            {
                // Pollers restart even if a menu call throws.
                swrTimer.Start();
                readTimer.Start();
            }

            tuneTimeoutTimer?.Stop();
            tuneTimeoutTimer?.Dispose();
            // Any earlier timeout is dropped first, so pressing Tune again restarts the 40 s
            // window instead of stacking timers.
            tuneTimeoutTimer = new Timer { Interval = TuneTimeoutMs };
            tuneTimeoutTimer.Tick += TuneTimeout_Tick;
            tuneTimeoutTimer.Start();
        }

        /// <summary>
        /// Handles the Tune timeout - stops tuning after TuneTimeoutMs.
        /// </summary>
        private void TuneTimeout_Tick(object sender, EventArgs e)
        {
            // The timeout runs the same steps as Stop, so DTR, menu 32 and power are restored the
            // same way.
            StopButton_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles Stop button click. Stopping = DTR OFF + restore original menu
        /// 32 switch state and menu 1 RF power.
        /// </summary>
        private async void StopButton_Click(object sender, EventArgs e)
        {
            // When disconnected, the buttons, timeout timer and saved values all stay as they
            // were.
            if (comPortManager == null || !comPortManager.IsConnected) return;

            tuneButton.Enabled = true;
            stopButton.Enabled = false;

            tuneTimeoutTimer?.Stop();
            tuneTimeoutTimer?.Dispose();
            // Disposed and nulled so a second Stop, or FormClosing, does not touch a dead timer.
            tuneTimeoutTimer = null;

            comPortManager.SetDtrEnable(false);

            // A restore that throws does not keep the next one from running.
            try
            {
                if (originalDtrMenuValue == 0)
                    await Task.Run(() => comPortManager.SetMenuValue(32, 0));
            }
            catch (Exception) { }
            // Cleared straight after use so a later Stop or close does not restore it twice.
            originalDtrMenuValue = null;

            // Restore menu 1 RF POWER to its original level
            try
            {
                if (originalPowerMenuValue.HasValue)
                    await Task.Run(() => comPortManager.SetNumericMenuValue(1, originalPowerMenuValue.Value, 2));
            }
            catch (Exception) { }
            originalPowerMenuValue = null;
        }

        /// <summary>
        /// Sends the combined 16-bit parameter command to the radio using EX0830000NNNNN; format
        /// where NNNNN is the decimal value (0-65535) of the combined parameter:
        /// bits 0-6 = L, bit 7 = HiZ/LoZ, bits 8-15 = C (8 bits)
        /// </summary>
        private void SendCombinedParameterCommand()
        {
            if (comPortManager == null || !comPortManager.IsConnected)
                return;
            
            try
            {
                // Get the combined parameter value (L in bits 0-6, HiZ/LoZ in bit 7, C in bits 8-15)
                int combinedValue = CombinedParameterValue;
                
                // Ensure value is in 16-bit range (0-65535)
                combinedValue = combinedValue & 0xFFFF;
                
                // Send EX0830000 + 5-digit value + ; command
                string command = $"EX0830000{combinedValue:D5};";
                comPortManager.SendData(command);
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }
    }
}
