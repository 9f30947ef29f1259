/*
 * Wraps one System.IO.Ports.SerialPort so callers can list ports, connect with retries, send text,
 * toggle DTR and RTS, and get incoming text and failures as events instead of exceptions. The
 * serialPort field is the shared state. The constructor and Connect replace it with a fresh
 * instance, while HandleUsbDisconnection and Dispose close it, dispose it and set it to null, so
 * every property reads it through null-conditional access. Connect must succeed before SendData,
 * SetDtrEnable or SetRtsEnable do anything; otherwise they return false without raising an event.
 * Access-denied or invalid-operation failures while sending, changing control lines or receiving
 * are treated as a lost cable, and the port is torn down. Helpers also encode and decode signed
 * values in hundredths as short text.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;

namespace PasscodeGen.Services
{
    /// <summary>
    /// Owns the port instance: Dispose closes and releases it, while the finalizer path leaves it
    /// alone.
    /// </summary>
    public class ComPortService : IDisposable
    {
        private SerialPort serialPort;
        /// <summary>
        /// Set once by Dispose(bool) so that repeated Dispose calls skip the cleanup.
        /// </summary>
        private bool disposed = false;
        
        // Control flags
        private bool suppressParameterCommands = false;
        private bool isReadingOperation = false;

        /// <summary>
        /// DataReceived, ErrorOccurred and ConnectionStatusChanged can all be raised from the
        /// SerialPort event callbacks, which run on a secondary thread, so UI subscribers must
        /// marshal back to their own thread.
        /// </summary>
        public event EventHandler<string> DataReceived;
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler<bool> ConnectionStatusChanged;
        /// <summary>
        /// Raised only after Write returns without throwing, and carries the exact string written.
        /// </summary>
        public event EventHandler<string> DataSent;

        /// <summary>
        /// After a lost-cable teardown the field is null, so these properties report false, "" and
        /// 0 rather than throwing.
        /// </summary>
        public bool IsConnected => serialPort?.IsOpen ?? false;
        public string PortName => serialPort?.PortName ?? "";
        public int BaudRate => serialPort?.BaudRate ?? 0;
        public bool DtrEnable => serialPort?.DtrEnable ?? false;
        public bool RtsEnable => serialPort?.RtsEnable ?? false;

        /// <summary>
        /// Starts with an unopened port so the properties report SerialPort defaults before any
        /// Connect; Connect discards this instance and builds its own.
        /// </summary>
        public ComPortService()
        {
            serialPort = new SerialPort();
            serialPort.DataReceived += SerialPort_DataReceived;
            serialPort.ErrorReceived += SerialPort_ErrorReceived;
        }

        public string[] GetAvailablePorts()
        {
            try
            {
                string[] portNames = SerialPort.GetPortNames();
                var availablePorts = new List<string>();
                
                foreach (string portName in portNames)
                {
                    // Declared outside the try so the finally block can release it whichever catch
                    // ran.
                    SerialPort testPort = null;
                    try
                    {
                        // Test if port can be opened (actually available)
                        testPort = new SerialPort(portName);
                        testPort.Open();
                        availablePorts.Add(portName);
                        testPort.Close();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Port is in use but exists
                        availablePorts.Add(portName);
                    }
                    catch (System.IO.IOException)
                    {
                        // Port might not be available
                    }
                    catch
                    {
                        // Other errors, check anyway
                    }
                    finally
                    {
                        // Properly dispose test port to release COM port resources
                        if (testPort != null)
                        {
                            // A port that opened but threw before the Close above is closed here
                            // before disposal.
                            if (testPort.IsOpen)
                                testPort.Close();
                            testPort.Dispose();
                        }
                    }
                }
                
                // The result holds names that opened plus names refused with access denied, for
                // example a port held by another program. Names that threw an I/O error or any
                // other exception are dropped.
                return availablePorts.ToArray();
            }
            catch
            {
                // A failure outside the per-port probes, such as one from GetPortNames, yields an
                // empty array rather than an exception.
                return new string[0];
            }
        }

        /// <summary>
        /// Returns true on the first successful Open; ConnectionStatusChanged(true) is raised only
        /// on that path.
        /// </summary>
        public bool Connect(string portName, int baudRate)
        {
            // Complete cleanup of existing port
            if (serialPort?.IsOpen ?? false)
            {
                // Close and Dispose failures on the previous port are swallowed so they cannot
                // block the new connection.
                try { serialPort.Close(); } catch { /* Ignore */ }
            }
            
            if (serialPort != null)
            {
                try { serialPort.Dispose(); } catch { /* Ignore */ }
                serialPort = null;
            }

            // Attempt connection with retries
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Up to three attempts are made. Only access-denied is retried; any other
                // exception ends the method at once with a single ErrorOccurred.
                try
                {
                    // Create new SerialPort instance each time to avoid locks
                    serialPort = new SerialPort();
                    // Handlers are wired to each fresh instance because the previous instance was
                    // disposed along with its subscriptions.
                    serialPort.DataReceived += SerialPort_DataReceived;
                    serialPort.ErrorReceived += SerialPort_ErrorReceived;
                    
                    serialPort.PortName = portName;
                    serialPort.BaudRate = baudRate;
                    // Data bits, parity and stop bits are fixed at 8-N-1; only the name and baud
                    // rate come from the caller.
                    serialPort.DataBits = 8;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    
                    // Do not enable DTR/RTS automatically - device protection
                    // Device enters read mode when DTR reset sent
                    // User must manually enable DTR/RTS if needed
                    serialPort.Open();
                    ConnectionStatusChanged?.Invoke(this, true);
                    
                    // Connection successful
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // Retry if attempts remaining
                    if (attempt < 3)
                    {
                        // Attempts 1 and 2 each dispose the failed instance, run finalizers and
                        // sleep 500 ms, so the third try starts after about one second of waiting.
                        try
                        {
                            // Wait for complete port release
                            if (serialPort != null)
                            {
                                serialPort.Dispose();
                                serialPort = null;
                            }
                        }
                        catch { /* Ignore */ }
                        
                        // Force garbage collection
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                        
                        // Wait briefly
                        System.Threading.Thread.Sleep(500);
                        continue; // Retry
                    }
                    else
                    {
                        // Final attempt also failed
                        ErrorOccurred?.Invoke(this, $"Connection error: Access to the port '{portName}' is denied. The port may be in use by another application or already connected.");
                        // On the third access denial the failed, never-opened instance stays in
                        // serialPort, so IsConnected reads false.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Covers errors such as a non-positive baud rate rejected by the BaudRate
                    // setter, which are not retried.
                    ErrorOccurred?.Invoke(this, $"Connection error: {ex.Message}");
                    return false;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Closes the port but keeps the instance, unlike HandleUsbDisconnection, which disposes it
        /// and sets the field to null.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (serialPort?.IsOpen ?? false)
                {
                    // DTR and RTS automatically disabled in standard close operation
                    // No separate DTR/RTS reset needed
                    serialPort.Close();
                }
                // Raised even when the port was never open, so listeners always see a disconnected
                // state afterward.
                ConnectionStatusChanged?.Invoke(this, false);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Disconnect error: {ex.Message}");
            }
        }
        
        // Send data via serial port (keep connection)

        public bool SendData(string data)
        {
            try
            {
                // Null or empty data, or a port that is not open, returns false without raising
                // any event.
                if (IsConnected && !string.IsNullOrEmpty(data))
                {
                    serialPort.Write(data);
                    DataSent?.Invoke(this, data);
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // The port is torn down first, so subscribers see ConnectionStatusChanged(false)
                // and "USB cable disconnected" before this send-specific message.
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Send error: USB cable disconnected");
                return false;
            }
            catch (InvalidOperationException)
            {
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Send error: Port unavailable");
                return false;
            }
            catch (Exception ex)
            {
                // Other failures leave the port open and still connected.
                ErrorOccurred?.Invoke(this, $"Send error: {ex.Message}");
                return false;
            }
        }
        
        // Control DTR (device protection)

        public bool SetDtrEnable(bool enable)
        {
            try
            {
                // The value is not remembered across Connect, because each Connect builds a new
                // port whose DTR starts at the SerialPort default.
                if (IsConnected)
                {
                    serialPort.DtrEnable = enable;
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Same teardown-then-report order as SendData, so two error messages reach
                // listeners.
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "DTR control error: USB cable disconnected");
                return false;
            }
            catch (InvalidOperationException)
            {
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "DTR control error: Port unavailable");
                return false;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"DTR control error: {ex.Message}");
                return false;
            }
        }
        
        // Control RTS (device protection)

        public bool SetRtsEnable(bool enable)
        {
            try
            {
                // Like DTR, RTS goes back to the new instance's default on every Connect.
                if (IsConnected)
                {
                    serialPort.RtsEnable = enable;
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "RTS control error: USB cable disconnected");
                return false;
            }
            catch (InvalidOperationException)
            {
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "RTS control error: Port unavailable");
                return false;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"RTS control error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Every exception, including one from a null argument, is swallowed, so this method never
        /// throws.
        /// </summary>
        public void ParseIDResponse(string data)
        {
            try
            {
                // ID response parsing: "ID UK-55J232B;" 
                string cleanData = data.TrimEnd(';', '\r', '\n', ' ');
                
                // Remove "ID" prefix if present
                string modelAndManufacturer;
                // The length check leaves a bare "ID" as it stands instead of turning it into an
                // empty string.
                if (cleanData.StartsWith("ID") && cleanData.Length > 2)
                {
                    modelAndManufacturer = cleanData.Substring(2);
                }
                else
                {
                    modelAndManufacturer = cleanData;
                }

                // Split model and manufacturer
                int spaceIndex = modelAndManufacturer.IndexOf(' ');
                // A space at index 0, or no space at all, leaves the text unsplit.
                if (spaceIndex > 0)
                {
                    string model = modelAndManufacturer.Substring(0, spaceIndex).Trim();
                    string manufacturer = modelAndManufacturer.Substring(spaceIndex + 1).Trim();
                }
            }
            catch (Exception)
            {
                // Ignore character out of range errors
            }
        }

        public int ReadParameterValue(string menuNumber)
        {
            // Synchronous parameter reading not supported (async method used instead)
            return -1;
        }

        public Task<int> ReadParameterValueAsync(string menuNumber)
        {
            // Asynchronous parameter reading not supported
            return Task.FromResult(-1);
        }

        public void SendParameterCommand(string parameterName, object value)
        {
            if (suppressParameterCommands || isReadingOperation)
                return;
                
            // Automatic sending completely disabled
            // User must explicitly send via Send button
        }

        public string GetMenuNumberForParameter(string parameterName)
        {
            return "";
        }

        public bool IsFloatingPointParameter(string parameterName)
        {
            // Any name containing "-SET" anywhere, such as "F1-SET", returns true; other names
            // return false, and a null name throws.
            return parameterName.Contains("-SET") || 
                   parameterName.Contains("F1-SET") || 
                   parameterName.Contains("F2-SET") || 
                   parameterName.Contains("FA-SET") || 
                   parameterName.Contains("Fb-SET");
        }

        public string EncodeFloatingPointValue(double value)
        {
            try
            {
                // Works in hundredths, so 1.5 becomes 150; Math.Round uses banker's rounding at
                // exact midpoints.
                int intPart = (int)Math.Round(Math.Abs(value) * 100);
                if (value < 0)
                {
                    // Negative values pad to three digits after the sign and positive values to
                    // four, so values below 10 both give four characters: -1.5 gives "-150", 1.5
                    // gives "0150", and 0.004 gives "0000".
                    return $"-{intPart:D3}";
                }
                else
                {
                    return $"{intPart:D4}";
                }
            }
            catch (Exception)
            {
                return "0000";
            }
        }

        /// <summary>
        /// Reverses EncodeFloatingPointValue for the plain forms and also accepts a
        /// digits-dash-digits form. Anything unparseable, including null, gives 0.0.
        /// </summary>
        public double DecodeFloatingPointValue(string exValue)
        {
            try
            {
                string cleanValue = exValue.Trim().TrimEnd(';', '\r', '\n', ' ');
                
                if (cleanValue.StartsWith("-"))
                {
                    if (int.TryParse(cleanValue.Substring(1), out int intPart))
                    {
                        // For example, "-150" parses to 150 and returns -1.5.
                        return -(intPart / 100.0);
                    }
                }
                else if (cleanValue.Contains("-") && !cleanValue.StartsWith("-"))
                {
                    // In the digits-dash-digits form the first part counts tenths and the second
                    // hundredths, and the result is always negative: "12-34" gives -(1.2 + 0.34) =
                    // -1.54. More than one dash, or an empty side, falls through to 0.0.
                    string[] parts = cleanValue.Split('-');
                    if (parts.Length == 2 && parts[0].Length >= 1 && parts[1].Length >= 1)
                    {
                        double intPart = double.Parse(parts[0]) / 10.0;
                        double decPart = double.Parse(parts[1]) / 100.0;
                        return -(intPart + decPart);
                    }
                }
                else
                {
                    // Positive decimal
                    if (int.TryParse(cleanValue, out int intValue))
                    {
                        // For example, "0150" gives 1.5.
                        return intValue / 100.0;
                    }
                }
                
                // Reached for input such as "-" alone or "abc".
                return 0.0;
            }
            catch (Exception)
            {
                return 0.0;
            }
        }
        
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns whatever is buffered, so one device reply can arrive split
                // across several DataReceived events, and listeners must join the pieces.
                string data = serialPort.ReadExisting();
                
                // Always update text area
                DataReceived?.Invoke(this, data);
            }
            catch (UnauthorizedAccessException)
            {
                // USB cable disconnection detection
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Receive error: USB cable disconnected");
            }
            catch (InvalidOperationException)
            {
                // Port unavailable
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Receive error: Port unavailable");
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Receive error: {ex.Message}");
            }
        }

        /// <summary>
        /// The error type in e is not inspected; the handler only checks whether the port still
        /// answers.
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            try
            {
                // Detect error and check physical port state
                try
                {
                    // Test with simple read - will fail if USB disconnected
                    var testRead = serialPort.BytesToRead;
                    // If successful, port is fine
                }
                catch (UnauthorizedAccessException)
                {
                    HandleUsbDisconnection();
                }
                catch (InvalidOperationException)
                {
                    HandleUsbDisconnection();
                }
            }
            catch (Exception ex)
            {
                // Any other probe failure is reported here, and the port is left as it is.
                ErrorOccurred?.Invoke(this, $"Serial error handler error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Shared by every access-denied and invalid-operation path. It leaves serialPort null, so
        /// IsConnected stays false until the next Connect.
        /// </summary>
        private void HandleUsbDisconnection()
        {
            try
            {
                // Complete cleanup of disconnected port
                if (serialPort?.IsOpen ?? false)
                {
                    try { serialPort.Close(); } catch { /* Ignore */ }
                }
                
                if (serialPort != null)
                {
                    try { serialPort.Dispose(); } catch { /* Ignore */ }
                    serialPort = null;
                }
                
                // GC call to release system resources
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                
                // Listeners get ConnectionStatusChanged(false) and then "USB cable disconnected",
                // followed by the calling path's own message.
                ConnectionStatusChanged?.Invoke(this, false);
                ErrorOccurred?.Invoke(this, "USB cable disconnected");
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Disconnect error: {ex.Message}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the managed port has already been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, which skips serialPort, since that object may already have
        /// been finalized on its own.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (serialPort != null)
                    {
                        if (serialPort.IsOpen)
                        {
                            serialPort.Close();
                        }
                        serialPort.Dispose();
                        serialPort = null;
                    }
                }
                disposed = true;
            }
        }

        ~ComPortService()
        {
            Dispose(false);
        }
    }
}
