/*
 * Lists active audio endpoints whose friendly name contains "USB", keeps only those that pass a
 * short live probe, and lets the user play a two-tone test, watch peak meters and set endpoint
 * volumes. LoadDevices runs from the constructor and again 500 ms after each WM_DEVICECHANGE. Each
 * run stops playback and capture, disposes the old MMDevice objects, probes the new candidates and
 * restores the earlier selections by name. A 30 ms UI timer turns the selected endpoints' peak
 * meters and volume levels into progress bars, labels and slider positions. The fields waveOut and
 * waveIn double as "running" flags. FormClosing sets isShuttingDown before releasing everything,
 * so work that is still pending backs out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PasscodeGen.Services;

namespace PasscodeGen.Forms.AudioDiagnostic
{
    /// <summary>
    /// All state is touched on the UI thread: the timer is a WinForms Timer, async continuations
    /// resume through the form's synchronization context, and device-change callbacks are
    /// marshalled with Invoke.
    /// </summary>
    public class AudioDiagnosticForm : Form
    {
        /// <summary>
        /// Non-null only while a test tone plays; btnTest_Click uses it as the play/stop toggle,
        /// and the timer reads the output meter only while it is set.
        /// </summary>
        private IWavePlayer waveOut;
        /// <summary>
        /// Shared-mode capture kept open on the selected input so its endpoint peak meter reports
        /// levels; this form attaches no handler to the captured data.
        /// </summary>
        private WasapiCapture waveIn;
        /// <summary>
        /// Replaced by each StartTest; the second tone in the mix is a local only.
        /// </summary>
        private SignalGenerator sineGenerator;
        private Timer uiTimer;

        /// <summary>
        /// Peak-hold levels on the 0..1 scale of MasterPeakValue; the timer raises them to each new
        /// reading and decays them by 15% per tick.
        /// </summary>
        private float currentInputLevel = 0;
        private float currentOutputLevel = 0;
        /// <summary>
        /// These point at the MMDevice owned by the selected DeviceItem, not at copies; they are
        /// released through DisposeComboDevices, never on their own.
        /// </summary>
        private MMDevice currentOutDevice = null;
        private MMDevice currentInDevice = null;

        // Set true the moment we start shutting down, so late device-change
        // notifications can't call back into a disposed WASAPI engine and
        // rebuild a stale dropdown.
        private bool isShuttingDown = false;
        // Counts LoadDevices runs; a run that a newer one or the close overtook keeps nothing.
        private int loadDevicesRun;
        /// <summary>
        /// Windows message sent when hardware is added or removed.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// InitializeComponent must run first because LoadDevices reads and fills the combos. The
        /// timer starts after the first load has begun, so ticks before any device is selected just
        /// see null devices.
        /// </summary>
        public AudioDiagnosticForm()
        {
            InitializeComponent();
            ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
            LoadDevices();
            SetupUiTimer();

            // Start monitoring once the handle exists.
            this.Load += (s, e) => StartMonitoring();
            this.FormClosing += AudioDiagnosticForm_FormClosing;
        }

        /// <summary>
        /// Each device-change message schedules its own reload, so a burst of messages can start
        /// several LoadDevices runs; the run counter makes only the newest one apply its results.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_DEVICECHANGE && !isShuttingDown)
            {
                // Delay slightly to let WASAPI settle after device plug/unplug
                Task.Delay(500).ContinueWith(_ =>
                {
                    // Checked again after the delay because the form may have closed during those
                    // 500 ms. The continuation runs on a pool thread, hence Invoke.
                    if (this.IsHandleCreated && !this.IsDisposed && !isShuttingDown)
                    {
                        this.Invoke(new Action(() =>
                        {
                            // Checked once more on the UI thread, since closing can set the flag
                            // between the pool-thread check and the invoked delegate running.
                            if (!isShuttingDown) LoadDevices();
                        }));
                    }
                });
            }
        }

        /// <summary>
        /// ToString is both the text shown in the dropdown and the key used to restore a selection
        /// after a refresh.
        /// </summary>
        private class DeviceItem
        {
            public MMDevice Device { get; set; }
            public string Name { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// async void: every await yields to the UI, so another LoadDevices run or the close can
        /// start mid-probe. Example: run 1 is probing when a device change starts run 2; run 1 then
        /// fails run == loadDevicesRun, disposes each device it still probes and returns before
        /// touching selection or visibility.
        /// </summary>
        private async void LoadDevices()
        {
            int run = ++loadDevicesRun;
            // Cache selected device names before refreshing dropdowns
            string lastOutput = comboOutput.SelectedItem?.ToString();
            string lastInput = comboInput.SelectedItem?.ToString();

            // Safe teardown before rebuilding the device list
            StopTest();
            StopMonitoring();

            // Dispose old MMDevice objects inside comboboxes before clearing
            DisposeComboDevices(comboOutput);
            DisposeComboDevices(comboInput);

            comboOutput.Items.Clear();
            comboInput.Items.Clear();

            var candidateOutputs = new List<MMDevice>();
            var captureCandidates = new List<MMDevice>();
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    // Only active render endpoints are read. A name containing "USB" in any case
                    // is kept; every other endpoint is disposed at once.
                    foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        if (endpoint.FriendlyName.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            candidateOutputs.Add(endpoint);
                        }
                        else
                        {
                            endpoint.Dispose();
                        }
                    }
                    foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    {
                        if (endpoint.FriendlyName.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            captureCandidates.Add(endpoint);
                        }
                        else
                        {
                            endpoint.Dispose();
                        }
                    }
                }
            }
            catch { /* enumeration failure leaves the lists empty */ }

            foreach (var dev in candidateOutputs)
            {
                // Probes run one after another, so each render candidate adds about 150 ms and
                // each capture candidate up to about 500 ms. The staleness check comes after the
                // await because the state can change during it.
                if (await ProbeRenderDeviceAsync(dev) && run == loadDevicesRun && !isShuttingDown)
                {
                    comboOutput.Items.Add(new DeviceItem { Device = dev, Name = dev.FriendlyName });
                }
                else
                {
                    dev.Dispose();
                }
            }
            foreach (var dev in captureCandidates)
            {
                if (await ProbeCaptureDeviceAsync(dev) && run == loadDevicesRun && !isShuttingDown)
                {
                    comboInput.Items.Add(new DeviceItem { Device = dev, Name = dev.FriendlyName });
                }
                else
                {
                    dev.Dispose();
                }
            }

            // A stale or closing run stops here so it cannot override the selection made by a
            // newer run.
            if (run != loadDevicesRun || isShuttingDown) return;
            // Restore selection, defaulting to first device
            if (comboOutput.Items.Count > 0)
            {
                // Example: if the previous output was found at index 2, index 2 is selected; if it
                // is gone, index 0 is. With duplicate names, the first match wins. Setting
                // SelectedIndex fires the combo's SelectedIndexChanged handler.
                int selIdx = -1;
                if (lastOutput != null)
                {
                    for (int i = 0; i < comboOutput.Items.Count; i++)
                    {
                        if (comboOutput.Items[i].ToString() == lastOutput)
                        {
                            selIdx = i;
                            break;
                        }
                    }
                }
                comboOutput.SelectedIndex = selIdx != -1 ? selIdx : 0;
            }

            // The input handler fired by this assignment already restarts capture; the
            // StartMonitoring call below then returns early because waveIn is set.
            if (comboInput.Items.Count > 0)
            {
                int selIdx = -1;
                if (lastInput != null)
                {
                    for (int i = 0; i < comboInput.Items.Count; i++)
                    {
                        if (comboInput.Items[i].ToString() == lastInput)
                        {
                            selIdx = i;
                            break;
                        }
                    }
                }
                comboInput.SelectedIndex = selIdx != -1 ? selIdx : 0;
            }

            // Handle device availability
            bool hasAnyDevice = (comboOutput.Items.Count > 0 || comboInput.Items.Count > 0);
            // The label fills the area the two groups occupy, so exactly one of them shows.
            lblNoDevice.Visible = !hasAnyDevice;
            groupOutput.Visible = hasAnyDevice;
            groupInput.Visible = hasAnyDevice;

            // Restart monitoring with the selected input. Skipped while the
            // form is still loading -- StartMonitoring is handled in Load.
            currentInputLevel = 0;
            // Refreshed here too, because with empty combos no SelectedIndex is assigned and no
            // handler runs.
            UpdateActiveMMDevices();
            if (this.IsHandleCreated) StartMonitoring();
        }

        /// <summary>
        /// Init alone does not prove that a render device works, so start a
        /// short 1 kHz playback and only list the device if its peak meter
        /// actually responds within about 150 ms. Probing is async and
        /// doesn't block the UI.
        /// </summary>
        private async Task<bool> ProbeRenderDeviceAsync(MMDevice device)
        {
            // Declared outside the try so the finally block can release it on every path.
            IWavePlayer probeOut = null;
            try
            {
                // A 48 kHz mono sine at 0.3 gain, converted to 16-bit PCM for WasapiOut.
                var gen = new SignalGenerator(48000, 1)
                {
                    Type = SignalGeneratorType.Sin,
                    Frequency = 1000,
                    Gain = 0.3
                };
                IWaveProvider pcm = new SampleToWaveProvider16(gen);
                // Shared mode, event-driven, 50 ms latency.
                probeOut = new WasapiOut(device, AudioClientShareMode.Shared, true, 50);
                probeOut.Init(pcm);
                probeOut.Play();
                
                bool heard = false;
                // 15 polls of 10 ms each. A failing meter read is swallowed per poll and only
                // counts as silence for that poll.
                for (int i = 0; i < 15; i++)
                {
                    await Task.Delay(10);
                    try
                    {
                        if (device.AudioMeterInformation.MasterPeakValue > 0.01f)
                        {
                            heard = true;
                            break;
                        }
                    }
                    catch { }
                }
                return heard;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Stop and Dispose have separate try blocks, so a failing Stop still leads to
                // Dispose.
                try { probeOut?.Stop(); } catch { }
                try { probeOut?.Dispose(); } catch { }
            }
        }

        // Capture must be actually started: WasapiCapture doesn't open its
        // audio client until StartRecording(). A run of up to 300 ms watches
        // the device's peak meter -- anything above the threshold means it's
        // delivering real samples. Waits for the capture to stop before
        // disposing so the client is closed cleanly.
        private async Task<bool> ProbeCaptureDeviceAsync(MMDevice device)
        {
            WasapiCapture probeIn = null;
            try
            {
                // Same shared mode as StartMonitoring, so the probe opens the device the way
                // monitoring later will.
                probeIn = new WasapiCapture(device) { ShareMode = AudioClientShareMode.Shared };
                probeIn.StartRecording();
                bool heard = false;
                // 30 polls of 10 ms. The threshold 0.0001 is 100 times lower than the render
                // probe's 0.01; a device reading exactly zero throughout is left out.
                for (int i = 0; i < 30; i++)
                {
                    await Task.Delay(10);
                    try { if (device.AudioMeterInformation.MasterPeakValue > 0.0001f) { heard = true; break; } } catch { }
                }
                return heard;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (probeIn != null)
                {
                    try { probeIn.StopRecording(); } catch { }
                    // Waits at most 20 × 10 ms for Stopped. This uses await, unlike
                    // StopMonitoring's blocking Sleep, so the UI keeps running.
                    for (int i = 0; i < 20 && probeIn.CaptureState != NAudio.CoreAudioApi.CaptureState.Stopped; i++)
                        await Task.Delay(10);
                    try { probeIn.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Leaves the disposed items in the combo, so callers must clear or repopulate it.
        /// currentInDevice and currentOutDevice may still point at disposed objects until
        /// UpdateActiveMMDevices runs.
        /// </summary>
        private void DisposeComboDevices(System.Windows.Forms.ComboBox combo)
        {
            foreach (var item in combo.Items)
            {
                if (item is DeviceItem di)
                {
                    try { di.Device?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Each field becomes null when its combo has no selection; all meter and volume code
        /// checks for null first.
        /// </summary>
        private void UpdateActiveMMDevices()
        {
            currentOutDevice = (comboOutput.SelectedItem as DeviceItem)?.Device;
            currentInDevice = (comboInput.SelectedItem as DeviceItem)?.Device;
        }

        /// <summary>
        /// Ticks run on the UI thread, so reading the level fields and setting control values needs
        /// no locking.
        /// </summary>
        private void SetupUiTimer()
        {
            uiTimer = new Timer();
            // 30 ms keeps the meter readable while cutting tick overhead
            uiTimer.Interval = 30;
            uiTimer.Tick += (s, e) =>
            {
                // Input meter
                if (waveIn != null && currentInDevice != null)
                {
                    try
                    {
                        // Peak hold: a quieter reading never lowers the level. Only the decay
                        // below does that.
                        currentInputLevel = Math.Max(currentInputLevel, currentInDevice.AudioMeterInformation.MasterPeakValue);
                    }
                    catch { }
                }

                // Output meter
                if (waveOut != null && currentOutDevice != null)
                {
                    try
                    {
                        currentOutputLevel = Math.Max(currentOutputLevel, currentOutDevice.AudioMeterInformation.MasterPeakValue);
                    }
                    catch { }
                }

                // Proper mapping: peak value of 1.0 (0dBFS) maps to 100% visual
                meterInput.Value = Math.Min(100, (int)(currentInputLevel * 100));
                meterOutput.Value = Math.Min(100, (int)(currentOutputLevel * 100));

                // Decay after reading to set exact peak hold window ticks
                currentInputLevel *= 0.85f;
                currentOutputLevel *= 0.85f;

                // Real-time hardware volume refresh
                UpdateVolumeUi();
            };
            uiTimer.Start();
        }

        /// <summary>
        /// Maps the 0..1 scalar to a rounded percentage (0.504 becomes 50). A focused slider keeps
        /// its thumb while the label still updates. Any exception, such as a removed device, skips
        /// the rest of that tick's update.
        /// </summary>
        private void UpdateVolumeUi()
        {
            try
            {
                if (currentOutDevice != null)
                {
                    int vol = (int)Math.Round(currentOutDevice.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
                    lblOutputVolValue.Text = $"Volume: {vol}%";
                    // Prevent race conditions while user is actively dragging slider handle
                    if (!trackOutputVol.Focused)
                    {
                        trackOutputVol.Value = vol;
                    }
                }
                if (currentInDevice != null)
                {
                    int vol = (int)Math.Round(currentInDevice.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
                    lblInputVolValue.Text = $"Volume: {vol}%";
                    if (!trackInputVol.Focused)
                    {
                        trackInputVol.Value = vol;
                    }
                }
            }
            catch { }
        }

        private void trackOutputVol_Scroll(object sender, EventArgs e)
        {
            try
            {
                if (currentOutDevice != null)
                {
                    // Slider range is 0..100, so 75 writes a scalar of 0.75 to the endpoint.
                    currentOutDevice.AudioEndpointVolume.MasterVolumeLevelScalar = trackOutputVol.Value / 100f;
                    lblOutputVolValue.Text = $"Volume: {trackOutputVol.Value}%";
                }
            }
            catch { }
        }

        private void trackInputVol_Scroll(object sender, EventArgs e)
        {
            try
            {
                if (currentInDevice != null)
                {
                    currentInDevice.AudioEndpointVolume.MasterVolumeLevelScalar = trackInputVol.Value / 100f;
                    lblInputVolValue.Text = $"Volume: {trackInputVol.Value}%";
                }
            }
            catch { }
        }

        /// <summary>
        /// waveOut being non-null is the only "playing" state the button checks.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            if (waveOut != null)
            {
                StopTest();
            }
            else
            {
                StartTest();
            }
        }

        /// <summary>
        /// Mixes a 700 Hz and a 1900 Hz sine, each at gain 0.5, so their sum can peak at 1.0. Both
        /// generators are 48 kHz mono, which the mixer needs since its inputs must share a format.
        /// </summary>
        private async void StartTest()
        {
            try
            {
                var outDevice = comboOutput.SelectedItem as DeviceItem;
                if (outDevice == null) return;

                sineGenerator = new SignalGenerator(48000, 1)
                {
                    Type = SignalGeneratorType.Sin,
                    Frequency = 700,
                    Gain = 0.5
                };

                var sweepGenerator = new SignalGenerator(48000, 1)
                {
                    Type = SignalGeneratorType.Sin,
                    Frequency = 1900,
                    Gain = 0.5
                };

                var mixer = new MixingSampleProvider(new[] { sineGenerator, sweepGenerator });
                IWaveProvider waveProv = new SampleToWaveProvider16(mixer);

                // Shared mode, event-driven, 100 ms latency.
                waveOut = new WasapiOut(outDevice.Device, AudioClientShareMode.Shared, true, 100);
                waveOut.Init(waveProv);
                waveOut.Play();

                btnTest.Text = "Stop";
                btnTest.BackColor = Color.FromArgb(255, 128, 128);

                // Capture the exact hardware instance object so race-condition self-destruction 
                // triggers cannot disable subsequent tests.
                IWavePlayer currentWaveOut = waveOut;

                // Auto-stop smoke test after exactly 2.0s
                await Task.Delay(2000);
                // Example: the user stops at 1 s and starts a new test at 1.5 s. When this first
                // delay ends, waveOut is the new player, the comparison fails, and the new test
                // keeps playing.
                if (waveOut != null && waveOut == currentWaveOut)
                {
                    StopTest();
                }
            }
            catch (Exception ex)
            {
                // The player that failed is released, so the next Test starts a new one.
                StopTest();
                // StopTest has already reset the button, so the message shows over a
                // ready-to-retry state.
                MessageBox.Show("Error starting playback: " + UserErrorMessages.Friendly(ex));
            }
        }

        /// <summary>
        /// Works with nothing playing: the button and output level are reset either way.
        /// LoadDevices, the output combo change and the close all rely on that.
        /// </summary>
        private void StopTest()
        {
            if (waveOut != null)
            {
                waveOut.Stop();
                waveOut.Dispose();
                waveOut = null;
            }
            btnTest.Text = "Test";
            btnTest.BackColor = Color.FromArgb(15, 190, 124);
            currentOutputLevel = 0;
        }

        /// <summary>
        /// The flag is set first so pending device-change callbacks and any LoadDevices run still
        /// awaiting a probe back out. The timer stops before the devices are disposed so no tick
        /// reads a released meter.
        /// </summary>
        private void AudioDiagnosticForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            isShuttingDown = true;
            StopTest();
            StopMonitoring();
            uiTimer.Stop();

            // Dispose global MMDevice objects (backing read-only AudioEndpointVolume pointers)
            // before Windows Multimedia Enumerator tears down its scope.
            // COM Reference-Counting Deadlock Prevention
            DisposeComboDevices(comboOutput);
            // Clearing the selection fields leaves no reference to the disposed devices.
            DisposeComboDevices(comboInput);
            currentInDevice = null;
            currentOutDevice = null;

            // Synchronous GC collection loop to crush lingering proxy references
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// The test is stopped because the tone would keep playing on a device that no longer
        /// matches the selection.
        /// </summary>
        private void comboOutput_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateActiveMMDevices();
            StopTest();
        }

        private void comboInput_SelectedIndexChanged(object sender, EventArgs e)
        {
            // StartMonitoring returns early while waveIn is set, so the old capture must be
            // stopped before the new device can open.
            StopMonitoring();
            currentInputLevel = 0;
            UpdateActiveMMDevices();
            StartMonitoring();
        }

        /// <summary>
        /// Does nothing while closing, when no input is selected, or when capture is already
        /// running. Failures are swallowed, which leaves the input meter at zero.
        /// </summary>
        private void StartMonitoring()
        {
            try
            {
                if (isShuttingDown || currentInDevice == null) return;
                if (waveIn != null) return;

                waveIn = new WasapiCapture(currentInDevice) { ShareMode = AudioClientShareMode.Shared };
                waveIn.StartRecording();
            }
            catch { }
        }

        /// <summary>
        /// The field is cleared first, so the timer and StartMonitoring treat capture as stopped
        /// even while the old instance shuts down. The wait loop blocks the UI thread for up to 200
        /// ms.
        /// </summary>
        private void StopMonitoring()
        {
            var capturing = waveIn;
            waveIn = null;
            if (capturing != null)
            {
                try
                {
                    // StopRecording is async: the capture thread can still be
                    // pushing buffered samples when we dispose, which would
                    // touch a freed object. Wait for the state to go Stopped,
                    // bounded so a wedged driver can't hang the UI (200 ms
                    // cap; the enumerated MMDevice is a separate instance and
                    // is released where the device list is rebuilt).
                    capturing.StopRecording();
                    for (int i = 0; i < 20 && capturing.CaptureState != CaptureState.Stopped; i++)
                        System.Threading.Thread.Sleep(10);
                }
                catch { }
                finally
                {
                    // Dispose can throw when the device has been removed.
                    try { capturing.Dispose(); } catch { }
                }
            }
            currentInputLevel = 0;
        }

        /// <summary>
        /// Only releases the designer container here; the audio objects and MMDevices are released
        /// in FormClosing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox comboOutput;
        private System.Windows.Forms.ComboBox comboInput;
        private System.Windows.Forms.Button btnTest;
        private System.Windows.Forms.ProgressBar meterOutput;
        private System.Windows.Forms.ProgressBar meterInput;
        private System.Windows.Forms.Label lblOutput;
        private System.Windows.Forms.Label lblInput;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.GroupBox groupOutput;
        private System.Windows.Forms.GroupBox groupInput;
        private Label lblOutputVolValue;
        private Label lblInputVolValue;
        private TrackBar trackOutputVol;
        private TrackBar trackInputVol;
        private Label lblNoDevice;

        /// <summary>
        /// Lays out the header, the Speaker and Microphone groups, and lblNoDevice, which sits at
        /// the same point as the groups and spans both. It also wires the Scroll,
        /// SelectedIndexChanged and Click handlers used above.
        /// </summary>
        private void InitializeComponent()
        {
            this.comboOutput = new System.Windows.Forms.ComboBox();
            this.comboInput = new System.Windows.Forms.ComboBox();
            this.btnTest = new System.Windows.Forms.Button();
            this.meterOutput = new System.Windows.Forms.ProgressBar();
            this.meterInput = new System.Windows.Forms.ProgressBar();
            this.lblOutput = new System.Windows.Forms.Label();
            this.lblInput = new System.Windows.Forms.Label();
            this.lblOutputVolValue = new System.Windows.Forms.Label();
            this.lblInputVolValue = new System.Windows.Forms.Label();
            this.panelHeader = new System.Windows.Forms.Panel();
            this.lblTitle = new System.Windows.Forms.Label();
            this.groupOutput = new System.Windows.Forms.GroupBox();
            this.trackOutputVol = new System.Windows.Forms.TrackBar();
            this.groupInput = new System.Windows.Forms.GroupBox();
            this.trackInputVol = new System.Windows.Forms.TrackBar();
            this.lblNoDevice = new System.Windows.Forms.Label();

            this.panelHeader.SuspendLayout();
            this.groupOutput.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackOutputVol)).BeginInit();
            this.groupInput.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackInputVol)).BeginInit();
            this.SuspendLayout();

            // panelHeader
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(460, 70);
            this.panelHeader.TabIndex = 0;
            this.panelHeader.BackColor = System.Drawing.Color.FromArgb(139, 115, 85);

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.White;
            this.lblTitle.Location = new System.Drawing.Point(15, 18);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(269, 32);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Audio Card Diagnostic";

            // groupOutput
            this.groupOutput.Controls.Add(this.trackOutputVol);
            this.groupOutput.Controls.Add(this.lblOutputVolValue);
            this.groupOutput.Controls.Add(this.lblOutput);
            this.groupOutput.Controls.Add(this.comboOutput);
            this.groupOutput.Controls.Add(this.meterOutput);
            this.groupOutput.Controls.Add(this.btnTest);
            this.groupOutput.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.groupOutput.ForeColor = System.Drawing.Color.FromArgb(80, 60, 40);
            this.groupOutput.Location = new System.Drawing.Point(20, 85);
            this.groupOutput.Name = "groupOutput";
            this.groupOutput.Size = new System.Drawing.Size(420, 225);
            this.groupOutput.TabIndex = 1;
            this.groupOutput.TabStop = false;
            this.groupOutput.Text = "Speaker";

            // trackOutputVol
            this.trackOutputVol.AutoSize = false;
            this.trackOutputVol.Location = new System.Drawing.Point(15, 80);
            this.trackOutputVol.Maximum = 100;
            this.trackOutputVol.Name = "trackOutputVol";
            this.trackOutputVol.Size = new System.Drawing.Size(390, 30);
            this.trackOutputVol.TabIndex = 2;
            this.trackOutputVol.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackOutputVol.Scroll += new System.EventHandler(this.trackOutputVol_Scroll);

            // lblOutput
            this.lblOutput.AutoSize = true;
            this.lblOutput.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.lblOutput.ForeColor = System.Drawing.Color.DimGray;
            this.lblOutput.Location = new System.Drawing.Point(15, 30);
            this.lblOutput.Name = "lblOutput";
            this.lblOutput.Size = new System.Drawing.Size(95, 15);
            this.lblOutput.TabIndex = 0;
            this.lblOutput.Text = "Playback Device:";

            // comboOutput
            this.comboOutput.BackColor = System.Drawing.Color.White;
            this.comboOutput.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboOutput.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.comboOutput.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.comboOutput.ForeColor = System.Drawing.Color.Black;
            this.comboOutput.FormattingEnabled = true;
            this.comboOutput.Location = new System.Drawing.Point(15, 50);
            this.comboOutput.Name = "comboOutput";
            this.comboOutput.Size = new System.Drawing.Size(390, 23);
            this.comboOutput.TabIndex = 1;
            this.comboOutput.SelectedIndexChanged += new System.EventHandler(this.comboOutput_SelectedIndexChanged);

            // lblOutputVolValue
            this.lblOutputVolValue.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblOutputVolValue.ForeColor = System.Drawing.Color.FromArgb(0, 120, 215);
            this.lblOutputVolValue.Location = new System.Drawing.Point(275, 30);
            this.lblOutputVolValue.Name = "lblOutputVolValue";
            this.lblOutputVolValue.Size = new System.Drawing.Size(130, 15);
            this.lblOutputVolValue.TabIndex = 5;
            this.lblOutputVolValue.Text = "Volume: --%";
            this.lblOutputVolValue.TextAlign = System.Drawing.ContentAlignment.TopRight;

            // meterOutput
            this.meterOutput.Location = new System.Drawing.Point(15, 120);
            this.meterOutput.Name = "meterOutput";
            this.meterOutput.Size = new System.Drawing.Size(390, 25);
            this.meterOutput.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.meterOutput.TabIndex = 3;

            // btnTest
            this.btnTest.BackColor = System.Drawing.Color.FromArgb(15, 190, 124);
            this.btnTest.FlatAppearance.BorderSize = 0;
            this.btnTest.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnTest.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnTest.ForeColor = System.Drawing.Color.White;
            this.btnTest.Location = new System.Drawing.Point(15, 165);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(90, 28);
            this.btnTest.TabIndex = 4;
            this.btnTest.Text = "Test";
            this.btnTest.UseVisualStyleBackColor = false;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);

            // groupInput
            this.groupInput.Controls.Add(this.trackInputVol);
            this.groupInput.Controls.Add(this.lblInputVolValue);
            this.groupInput.Controls.Add(this.lblInput);
            this.groupInput.Controls.Add(this.comboInput);
            this.groupInput.Controls.Add(this.meterInput);
            this.groupInput.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.groupInput.ForeColor = System.Drawing.Color.FromArgb(80, 60, 40);
            this.groupInput.Location = new System.Drawing.Point(20, 325);
            this.groupInput.Name = "groupInput";
            this.groupInput.Size = new System.Drawing.Size(420, 165);
            this.groupInput.TabIndex = 2;
            this.groupInput.TabStop = false;
            this.groupInput.Text = "Microphone";

            // trackInputVol
            this.trackInputVol.AutoSize = false;
            this.trackInputVol.Location = new System.Drawing.Point(15, 80);
            this.trackInputVol.Maximum = 100;
            this.trackInputVol.Name = "trackInputVol";
            this.trackInputVol.Size = new System.Drawing.Size(390, 30);
            this.trackInputVol.TabIndex = 2;
            this.trackInputVol.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackInputVol.Scroll += new System.EventHandler(this.trackInputVol_Scroll);

            // lblInput
            this.lblInput.AutoSize = true;
            this.lblInput.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.lblInput.ForeColor = System.Drawing.Color.DimGray;
            this.lblInput.Location = new System.Drawing.Point(15, 30);
            this.lblInput.Name = "lblInput";
            this.lblInput.Size = new System.Drawing.Size(91, 15);
            this.lblInput.TabIndex = 0;
            this.lblInput.Text = "Capture Device:";

            // comboInput
            this.comboInput.BackColor = System.Drawing.Color.White;
            this.comboInput.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboInput.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.comboInput.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.comboInput.ForeColor = System.Drawing.Color.Black;
            this.comboInput.FormattingEnabled = true;
            this.comboInput.Location = new System.Drawing.Point(15, 50);
            this.comboInput.Name = "comboInput";
            this.comboInput.Size = new System.Drawing.Size(390, 23);
            this.comboInput.TabIndex = 1;
            this.comboInput.SelectedIndexChanged += new System.EventHandler(this.comboInput_SelectedIndexChanged);

            // lblInputVolValue
            this.lblInputVolValue.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblInputVolValue.ForeColor = System.Drawing.Color.FromArgb(0, 120, 215);
            this.lblInputVolValue.Location = new System.Drawing.Point(275, 30);
            this.lblInputVolValue.Name = "lblInputVolValue";
            this.lblInputVolValue.Size = new System.Drawing.Size(130, 15);
            this.lblInputVolValue.TabIndex = 5;
            this.lblInputVolValue.Text = "Volume: --%";
            this.lblInputVolValue.TextAlign = System.Drawing.ContentAlignment.TopRight;

            // meterInput
            this.meterInput.Location = new System.Drawing.Point(15, 120);
            this.meterInput.Name = "meterInput";
            this.meterInput.Size = new System.Drawing.Size(390, 25);
            this.meterInput.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.meterInput.TabIndex = 3;

            // lblNoDevice
            this.lblNoDevice.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            this.lblNoDevice.ForeColor = System.Drawing.Color.FromArgb(197, 48, 48);
            this.lblNoDevice.Location = new System.Drawing.Point(20, 85);
            this.lblNoDevice.Name = "lblNoDevice";
            this.lblNoDevice.Size = new System.Drawing.Size(420, 405);
            this.lblNoDevice.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblNoDevice.Text = "No usb_aud card installed";
            this.lblNoDevice.Visible = false;

            // AudioDiagnosticForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(240, 240, 245);
            this.ClientSize = new System.Drawing.Size(460, 510);
            this.Controls.Add(this.lblNoDevice);
            this.Controls.Add(this.groupInput);
            this.Controls.Add(this.groupOutput);
            this.Controls.Add(this.panelHeader);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.Name = "AudioDiagnosticForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Audio Diagnostic";
            this.ShowIcon = false;

            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.groupOutput.ResumeLayout(false);
            this.groupOutput.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackOutputVol)).EndInit();
            this.groupInput.ResumeLayout(false);
            this.groupInput.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackInputVol)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
