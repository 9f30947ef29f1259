using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;

namespace PasscodeGen
{
    /// <summary>
    /// Owns one SerialPort at a time. Replies are split on ';' into a queue, and the request
    /// methods clear that queue before sending, so only one request may be outstanding at once.
    /// </summary>
    public class ComPortManager : IDisposable
    {
        private SerialPort serialPort;
        private bool disposed = false;
        
        // Response queue for thread-safe response handling
        private BlockingCollection<string> responseQueue = new BlockingCollection<string>();
        /// <summary>
        /// Holds received text that has not yet reached a ';'; guarded by responseLock because
        /// DataReceived runs on a thread-pool thread.
        /// </summary>
        private StringBuilder responseBuffer = new StringBuilder();
        private readonly object responseLock = new object();
        /// <summary>
        /// Set around each request but never read in the shown code; ProcessIncomingData queues
        /// every complete reply regardless of it.
        /// </summary>
        private volatile bool waitingForResponse = false;

        // Public properties for port management
        public bool IsConnected => serialPort?.IsOpen ?? false;
        public string PortName => serialPort?.PortName ?? "";
        public int BaudRate => serialPort?.BaudRate ?? 0;
        public string SerialNumber { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public bool DtrEnable => serialPort?.DtrEnable ?? false;
        public bool RtsEnable => serialPort?.RtsEnable ?? false;

        // Events for COMPortManager
        public event EventHandler<string> DataReceived;
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler<bool> ConnectionStatusChanged;
        public event EventHandler<string> DataSent; // For logging sent data

        // Constructor
        public ComPortManager()
        {
            try
            {
                // SerialPort is created with no port name opened; Connect replaces this instance
                // before any port is used.
                serialPort = new SerialPort();
                serialPort.DataReceived += SerialPort_DataReceived;
            }
            catch (Exception)
            {
                // Handle constructor errors silently during startup
                serialPort = null;
            }
        }

        /// <summary>
        /// Get list of available COM ports
        /// </summary>
        public static string[] GetAvailablePorts()
        {
            try
            {
                return SerialPort.GetPortNames();
            }
            catch (Exception)
            {
                // Return empty array if there's an error accessing ports
                return new string[0];
            }
        }

        /// <summary>
        /// Connect to the specified COM port with retry logic for Access Denied errors
        /// </summary>
        public bool Connect(string portName, int baudRate)
        {
            // Close existing connection first
            if (serialPort?.IsOpen == true)
            {
                // Close and Dispose are kept separate so that a failure in one still lets the
                // other run and the field end up null.
                try
                {
                    serialPort.Close();
                }
                catch
                {
                    // Ignore errors when closing existing connection
                }
            }

            // Dispose of the old serialPort object before creating a new one
            if (serialPort != null)
            {
                try
                {
                    serialPort.Dispose();
                }
                catch
                {
                    // Ignore errors when disposing
                }
                serialPort = null;
            }

            // Try connection with retry logic for Access Denied errors
            int maxRetries = 3;
            // Only UnauthorizedAccessException is retried; every other failure returns false on
            // the first attempt. With 3 attempts and 500 ms between them, a busy port is given up
            // on after about one second of waiting.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Recreate the SerialPort object for each attempt
                    serialPort = new SerialPort();
                    // The handler must be attached to each new instance, as the old one is
                    // disposed along with its subscription.
                    serialPort.DataReceived += SerialPort_DataReceived;

                    serialPort.PortName = portName;
                    serialPort.BaudRate = baudRate;
                    serialPort.DataBits = 8;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    // These timeouts bound the blocking Write calls used by the request methods;
                    // reads use ReadExisting, which does not wait.
                    serialPort.ReadTimeout = 1000; // 1 second read timeout
                    serialPort.WriteTimeout = 1000; // 1 second write timeout

                    // Open is the only step expected to throw; the status event fires only once it
                    // succeeds.
                    serialPort.Open();
                    if (Type.GetType("Mono.Runtime") != null) StartMonoReceiveLoop(serialPort);
                    ConnectionStatusChanged?.Invoke(this, true);
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt < maxRetries)
                    {
                        // Dispose and wait before retry
                        try
                        {
                            if (serialPort != null)
                            {
                                serialPort.Dispose();
                                serialPort = null;
                            }
                        }
                        catch
                        {
                            // Ignore disposal errors
                        }

                        // Force garbage collection to release any stale handles
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        // The second collection reclaims objects that only became unreachable once
                        // their finalizers ran, so a handle kept by an undisposed SerialPort is
                        // freed before the retry.
                        GC.Collect();

                        // Wait a bit before retry
                        Thread.Sleep(500); // 500ms delay
                    }
                    else
                    {
                        // Reported only after the last attempt, so callers see a single error
                        // instead of one per retry.
                        ErrorOccurred?.Invoke(this, $"Connection error: Access to the port '{portName}' is denied. The port may be in use by another application or already connected.");
                        return false;
                    }
                }
                catch (System.IO.IOException ex) when (ex.HResult == unchecked((int)0x80070002))
                {
                    // The port was not found (device removed)
                    ErrorOccurred?.Invoke(this, $"Connection error: Port '{portName}' is not available. The device may be disconnected.");
                    // 0x80070002 is the Win32 "file not found" HRESULT, which Open raises when the
                    // named port does not exist.
                    return false;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, $"Connection error: {ex.Message}");
                    return false;
                }
            }

            // This should never be reached, but added for safety
            return false;
        }

        /// <summary>
        /// Disconnect from the COM port
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (serialPort?.IsOpen == true)
                {
                    try
                    {
                        serialPort.Close();
                    }
                    catch
                    {
                        // Ignore errors when closing port
                    }
                }
                
                // Dispose of the serialPort object after closing it
                if (serialPort != null)
                {
                    try
                    {
                        serialPort.Dispose();
                    }
                    catch
                    {
                        // Ignore errors when disposing
                    }
                    serialPort = null;
                }
                
                ConnectionStatusChanged?.Invoke(this, false);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Disconnect error: {ex.Message}");
            }
        }

        /// <summary>
        /// Send data through the COM port
        /// </summary>
        public bool SendData(string data)
        {
            try
            {
                // A null or empty string is not written and returns false, and nothing is raised
                // through ErrorOccurred.
                if (IsConnected && !string.IsNullOrEmpty(data))
                {
                    serialPort.Write(data);
                    DataSent?.Invoke(this, data);
                    return true;
                }
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                // USB cable disconnected - immediately close connection
                HandleUsbDisconnection();
                // HandleUsbDisconnection has already raised its own error and a false status by
                // now, so subscribers get two messages for one failure.
                ErrorOccurred?.Invoke(this, "Send error: USB cable disconnected");
                return false;
            }
            catch (System.InvalidOperationException)
            {
                // Port is being used by another process or has been closed
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Send error: Port unavailable");
                return false;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Send error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Send data and wait for Serial0 response
        /// </summary>
        public string SendCommandWithResponse(string command, int timeoutMs = 1500)
        {
            // Returns null for not connected, timeout and any exception alike, so callers cannot
            // tell these cases apart.
            if (!IsConnected)
                return null;

            try
            {
                // Clear any existing responses in queue
                while (responseQueue.TryTake(out _)) { }

                // Start waiting for response
                waitingForResponse = true;

                // Clear response buffer
                lock (responseLock)
                {
                    // Dropping partial text here keeps the tail of an earlier reply from being
                    // joined onto the start of this one.
                    responseBuffer.Clear();
                }

                // Send command to device
                serialPort.Write(command);
                // The first ';'-terminated chunk received after the write is taken as the reply,
                // whatever command it answers.
                DataSent?.Invoke(this, command);
                // Wait for response with timeout
                if (responseQueue.TryTake(out string response, timeoutMs))
                {
                    waitingForResponse = false;
                    return response;
                }
                else
                {
                    waitingForResponse = false;
                    return null; // Timeout
                }
            }
            catch (Exception)
            {
                waitingForResponse = false;
                return null;
            }
        }

        /// <summary>
        /// Async version of SendCommandWithResponse - does not block UI thread
        /// </summary>
        public async Task<string> SendCommandWithResponseAsync(string command, int timeoutMs = 1500)
        {
            if (!IsConnected)
                return null;

            // Runs the same sequence as SendCommandWithResponse on a pool thread; both share the
            // queue, so a sync and an async request must not overlap.
            return await Task.Run(() =>
            {
                try
                {
                    // Clear any existing responses in queue
                    while (responseQueue.TryTake(out _)) { }

                    // Start waiting for response
                    waitingForResponse = true;

                    // Clear response buffer
                    lock (responseLock)
                    {
                        responseBuffer.Clear();
                    }

                    // Send command to device
                    serialPort.Write(command);
                    DataSent?.Invoke(this, command);
                    // Wait for response with timeout
                    if (responseQueue.TryTake(out string response, timeoutMs))
                    {
                        waitingForResponse = false;
                        return response;
                    }
                    else
                    {
                        waitingForResponse = false;
                        return null; // Timeout
                    }
                }
                catch (Exception)
                {
                    waitingForResponse = false;
                    return null;
                }
            });
        }

        /// <summary>
        /// Control DTR (Data Terminal Ready) signal
        /// </summary>
        public bool SetDtrEnable(bool enable)
        {
            try
            {
                if (IsConnected)
                {
                    serialPort.DtrEnable = enable;
                    return true;
                }
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                // USB cable disconnected
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "DTR control error: USB cable disconnected");
                return false;
            }
            catch (System.InvalidOperationException)
            {
                // Port is being used by another process or has been closed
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

        /// <summary>
        /// Control RTS (Request To Send) signal
        /// </summary>
        public bool SetRtsEnable(bool enable)
        {
            try
            {
                if (IsConnected)
                {
                    serialPort.RtsEnable = enable;
                    return true;
                }
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                // USB cable disconnected
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "RTS control error: USB cable disconnected");
                return false;
            }
            catch (System.InvalidOperationException)
            {
                // Port is being used by another process or has been closed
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
        /// Read the current value of an EX menu
        /// </summary>
        public int? ReadMenuValue(int menuNumber)
        {
            // Only a reply ending in '0' or '1' is accepted; any other final character gives null,
            // the same as a timeout.
            if (!IsConnected) return null;

            try
            {
                // Format: EX + 3-digit menu number + 0000
                // Example: EX0130000 for menu 013
                string command = $"EX{menuNumber:D3}0000;";
                
                // Send command and wait for Serial0 response
                string response = SendCommandWithResponse(command);
                
                if (!string.IsNullOrEmpty(response))
                {
                    // Parse the response to extract the value from its last character
                    string trimmedResponse = response.Trim().TrimEnd(';');
                    
                    if (trimmedResponse.Length >= 1)
                    {
                        // For a reply like "EX0130000 1;" the text after trimming is "EX01300001",
                        // so the value read is 1.
                        char lastChar = trimmedResponse[trimmedResponse.Length - 1];
                        
                        if (lastChar == '0' || lastChar == '1')
                        {
                            int value = (int)(lastChar - '0');
                            return value;
                        }
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Set the value of an EX menu
        /// </summary>
        public bool SetMenuValue(int menuNumber, int value)
        {
            if (!IsConnected) return false;
            // Only 0 and 1 are sent; any other value returns false before anything is written.
            if (value != 0 && value != 1) return false;

            try
            {
                // Format: EX + 3-digit menu number + 0000 + value
                // Example: EX01300001 for menu 013, value 1
                string command = $"EX{menuNumber:D3}0000{value};";
                // Fire-and-forget: a true result only means the bytes were written, not that the
                // radio accepted them.
                return SendData(command);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Read the current numeric value of an EX menu (for menus 2-9 with 2-digit values)
        /// </summary>
        public int? ReadNumericMenuValue(int menuNumber, int digits = 2)
        {
            // menuNumber is formatted with D3, so numbers above 999 give a longer field and a
            // command the radio's format does not expect.
            if (!IsConnected) return null;

            try
            {
                // Send command query (EX 3-digit menu + 4 zeros)
                string queryCmd = $"EX{menuNumber:D3}0000";
                string fullCommand = queryCmd + ";";
                
                // Send command and wait for Serial0 response
                string response = SendCommandWithResponse(fullCommand);
                
                if (!string.IsNullOrEmpty(response))
                {
                    // Parse the response to extract the value
                    string trimmedResponse = response.Trim().TrimEnd(';');
                    
                    // Find the position where the command echo ends and value begins
                    int commandEnd = trimmedResponse.IndexOf(queryCmd, StringComparison.OrdinalIgnoreCase);
                    if (commandEnd >= 0)
                    {
                        // For menu 5 and reply "EX005000012;", the text after "EX0050000" is "12",
                        // giving 12.
                        string valueStr = trimmedResponse.Substring(commandEnd + queryCmd.Length);
                        if (int.TryParse(valueStr, out int value))
                        {
                            return value;
                        }
                    }
                    
                    // If that fails, try parsing from the end
                    if (trimmedResponse.Length >= digits)
                    {
                        // Fallback for replies that do not echo the query: with digits = 2,
                        // "...07" gives 7.
                        string valueStr = trimmedResponse.Substring(trimmedResponse.Length - digits);
                        if (int.TryParse(valueStr, out int value))
                        {
                            return value;
                        }
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Set the numeric value of an EX menu (for menus 2-9 with 2-digit values)
        /// </summary>
        public bool SetNumericMenuValue(int menuNumber, int value, int digits = 2)
        {
            if (!IsConnected) return false;

            try
            {
                // Format value with leading zeros
                string formattedValue = value.ToString(new string('0', digits));
                
                // Format: EX + 3-digit menu number + 0000 + value
                string command = $"EX{menuNumber:D3}0000{formattedValue};";
                return SendData(command);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Handle incoming serial data events
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on a thread-pool thread, so subscribers to DataReceived must marshal to the UI
            // thread themselves.
            try
            {
                // Check if we're still connected before reading
                if (serialPort?.IsOpen != true)
                {
                    // The port can be closed between the event firing and this handler running;
                    // reading then would throw.
                    return;
                }

                string data = serialPort.ReadExisting();

                // Subscribers see the raw text exactly as it arrived, before it is split into
                // replies.
                DataReceived?.Invoke(this, data);

                // Process response for waiting threads
                ProcessIncomingData(data);
            }
            catch (System.UnauthorizedAccessException)
            {
                // USB cable disconnected
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Receive error: USB cable disconnected");
            }
            catch (System.InvalidOperationException)
            {
                // Port is being used by another process or has been closed
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Receive error: Port unavailable");
            }
            catch (System.IO.IOException ex) when (ex.HResult == unchecked((int)0x80070002))
            {
                // USB device removed
                HandleUsbDisconnection();
                ErrorOccurred?.Invoke(this, "Receive error: USB device removed");
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Receive error: {ex.Message}");
            }
        }

        /// <summary>
        /// Mono never raises DataReceived, so the bytes waiting in BytesToRead are handed to the
        /// same handler from a background loop until the port closes.
        /// </summary>
        private void StartMonoReceiveLoop(SerialPort port)
        {
            Task.Run(() =>
            {
                try
                {
                    while (port.IsOpen)
                    {
                        if (port.BytesToRead > 0) SerialPort_DataReceived(port, null);
                        else Thread.Sleep(5);
                    }
                }
                catch (Exception)
                {
                    // The port was closed while it was being polled.
                }
            });
        }

        /// <summary>
        /// Handle USB disconnection by immediately closing the port
        /// </summary>
        private void HandleUsbDisconnection()
        {
            // Called from both the UI side and the receive thread; the field can be set to null by
            // one while the other is using it.
            try
            {
                // Close the port immediately to release the handle
                if (serialPort?.IsOpen == true)
                {
                    try
                    {
                        serialPort.Close();
                    }
                    catch
                    {
                        // Ignore errors when closing disconnected port
                    }
                }

                // Dispose of the serialPort object
                if (serialPort != null)
                {
                    try
                    {
                        serialPort.Dispose();
                    }
                    catch
                    {
                        // Ignore errors when disposing
                    }
                    serialPort = null;
                }

                // Force garbage collection to release handles
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                // Notify that connection is lost
                ConnectionStatusChanged?.Invoke(this, false);
                ErrorOccurred?.Invoke(this, "USB cable disconnected");
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Disconnect error: {ex.Message}");
            }
        }

        /// <summary>
        /// Parse ID I* command response and extract Serial Numbers and Firmware Versions
        /// </summary>
        public void ParseIDResponse(string data)
        {
            // Parsing failures are ignored, leaving FirmwareVersion and SerialNumber at their
            // earlier values.
            try
            {
                // Remove trailing semicolon and any carriage returns/newlines
                string cleanData = data.TrimEnd(';', '\r', '\n', ' ');
                
                // Handle "ID I*" format (with "ID" prefix)
                string actualData;
                // The "ID" prefix is stripped only when something follows it, so a bare "ID" gives
                // "ID" as the firmware version.
                if (cleanData.StartsWith("ID") && cleanData.Length > 2)
                {
                    actualData = cleanData.Substring(2);
                }
                else
                {
                    actualData = cleanData;
                }

                // Firmware version comes first, then the serial number
                string[] parts = actualData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                
                if (parts.Length >= 1)
                {
                    // First part is Firmware Version
                    string firmwareVersion = parts[0].Trim();
                    
                    // Everything after the first space is the serial number
                    string serialNumber = "";
                    if (parts.Length > 1)
                    {
                        // A reply with a single field sets the serial number to an empty string,
                        // replacing any earlier value.
                        serialNumber = string.Join(" ", parts, 1, parts.Length - 1).Trim();
                    }
                    
                    // Update properties
                    FirmwareVersion = firmwareVersion;
                    SerialNumber = serialNumber;
                }
            }
            catch (Exception)
            {
                // Ignore parse errors - don't throw
            }
        }

        /// <summary>
        /// Read band limits using EX079 command
        /// Format: EX079 + BAND(2) + TYPE(00=lower, 10=high) + ;
        /// </summary>
        public (string limit, string correspondingLimit, bool success) ReadBandLimits(int bandNumber, int timeoutMs = 2000)
        {
            // success is true only when both replies arrive; each limit on its own can still be
            // null.
            if (!IsConnected)
                return (null, null, false);

            try
            {
                // Format band number as 2-digit (aa value = band number - 1)
                // Example: Band 1 → aa = "00", Band 2 → aa = "01", Band 3 → aa = "02", etc.
                int aaValue = bandNumber - 1;
                // Band numbers start at 1; band 1 gives "00", band 12 gives "11". Band 0 gives
                // "-1", which is not a two-digit field.
                string bandStr = aaValue.ToString("D2");
                
                // Lower limit query: EX079 + BAND + "00" + ";"
                string lowerCommand = $"EX079{bandStr}00;";
                // Upper limit query: EX079 + BAND + "10" + ";"
                string upperCommand = $"EX079{bandStr}10;";

                // Clear any existing responses in queue
                while (responseQueue.TryTake(out _)) { }

                // Start waiting for response
                waitingForResponse = true;
                lock (responseLock)
                {
                    responseBuffer.Clear();
                }

                // Send both commands
                serialPort.Write(lowerCommand);
                // Both queries are written before any reply is read, so the two answers can arrive
                // in one read or in two separate queue items.
                serialPort.Write(upperCommand);
                DataSent?.Invoke(this, lowerCommand);
                DataSent?.Invoke(this, upperCommand);

                string lowerResponse = null;
                string upperResponse = null;
                
                if (responseQueue.TryTake(out lowerResponse, timeoutMs))
                {
                    // ProcessIncomingData already splits on ';', so each queued item holds one
                    // reply and the ";EX079" branch below is reached only for text queued some
                    // other way.
                    if (lowerResponse != null && lowerResponse.Contains("EX079"))
                    {
                        lowerResponse = lowerResponse.Trim();

                        // Both answers may arrive in the same chunk
                        if (lowerResponse.Contains(";EX079"))
                        {
                            string rawResponse1 = lowerResponse;
                            int splitIdx = rawResponse1.IndexOf(';');
                            if (splitIdx >= 0)
                            {
                                // The text up to and including the first ';' is taken as the lower
                                // limit, because the lower query was sent first.
                                lowerResponse = rawResponse1.Substring(0, splitIdx + 1);
                                string remainder = rawResponse1.Substring(splitIdx + 1);
                                
                                // Isolate the upper-limit answer
                                if (remainder.StartsWith("EX079"))
                                {
                                    int endOfUpper = remainder.IndexOf(';');
                                    if (endOfUpper >= 0)
                                        upperResponse = remainder.Substring(0, endOfUpper + 1);
                                    else if (remainder.Contains(";"))
                                        upperResponse = remainder.TrimEnd(';') + ";";
                                }
                            }
                        }
                        else if (!lowerResponse.EndsWith(";"))
                        {
                            // If no semicolon found, assume incomplete paging, pad it just in case.
                            lowerResponse += ";";
                        }
                    }
                    
                    if (upperResponse != null)
                    {
                        waitingForResponse = false;
                    }
                }
                
                // Read the next chunk if we don't have both
                if (upperResponse == null && lowerResponse != null)
                {
                    // The second queued item is taken as the upper reply without checking that it
                    // starts with "EX079".
                    responseQueue.TryTake(out upperResponse, timeoutMs);
                }
                
                // Ensure response-based sequential wait is fully closed
                waitingForResponse = false;

                // ParseLimit turns a reply it cannot read into "OFF", so a malformed reply and a
                // real OFF look the same.
                string lowerLimit = lowerResponse != null ? ParseLimit(lowerResponse) : null;
                string upperLimit = upperResponse != null ? ParseLimit(upperResponse) : null;
                bool success = (lowerResponse != null && upperResponse != null);
                
                return (lowerLimit, upperLimit, success);
            }
            catch (Exception)
            {
                waitingForResponse = false;
                return (null, null, false);
            }
        }

        /// <summary>
        /// Async memory channel read - returns null on timeout or error (doesn't throw)
        /// </summary>
        public async Task<string> ReadMemoryChannelAsync(int channelNumber, int p1 = 0, int timeoutMs = 2000)
        {
            if (!IsConnected)
                return null;

            return await Task.Run(() =>
            {
                try
                {
                    string channelStr = channelNumber.ToString("D2");
                    // p1 is written in full before the literal '0' and the channel is padded to
                    // two digits: p1 = 0, channel 5 gives "MR0005;".
                    string command = $"MR{p1}0{channelStr};";

                    // Clear any existing responses in queue
                    while (responseQueue.TryTake(out _)) { }

                    // Start waiting for response
                    waitingForResponse = true;
                    lock (responseLock)
                    {
                        responseBuffer.Clear();
                    }

                    // Send channel read command
                    serialPort.Write(command);
                    DataSent?.Invoke(this, command);

                    // Wait for response with timeout - do NOT throw on timeout
                    if (responseQueue.TryTake(out string response, timeoutMs) && response != null && response.StartsWith("MR"))
                    {
                        waitingForResponse = false;
                        return response.Trim();
                    }
                    waitingForResponse = false;
                    return null;
                }
                catch (Exception)
                {
                    waitingForResponse = false;
                    return null; // Return null on exception too - don't throw
                }
            });
        }

        /// <summary>
        /// Parse limit value from EX079 command response
        /// Returns "OFF" if value is 00000, otherwise returns the numeric value
        /// </summary>
        private string ParseLimit(string response)
        {
            try
            {
                if (string.IsNullOrEmpty(response))
                    return "OFF";

                // Remove trailing semicolon and whitespace
                string cleanResponse = response.Trim().TrimEnd(';');

                // Check if response starts with EX079
                if (!cleanResponse.StartsWith("EX079"))
                    return "OFF";

                // Extract the MMMMM value from the last 5 characters
                if (cleanResponse.Length >= 14)
                {
                    // At least 14 characters are required: "EX079" plus aa (2), the flag (2) and
                    // five value digits. "EX079001009000" gives "09000", and so 9000.
                    string mmmmmStr = cleanResponse.Substring(cleanResponse.Length - 5);
                    
                    // Check if it's OFF (00000)
                    if (mmmmmStr == "00000")
                        return "OFF";

                    // Parse numeric value
                    if (int.TryParse(mmmmmStr, out int limitValue))
                    {
                        return limitValue.ToString();
                    }
                }

                return "OFF"; // Default to OFF if parsing fails
            }
            catch (Exception)
            {
                return "OFF";
            }
        }

        /// <summary>
        /// Single-limit read using the EX079 command structure
        /// </summary>
        public string ReadBandLimit(int bandNumber, bool isHighLimit, int timeoutMs = 1000)
        {
            // Being disconnected gives "OFF", which a caller cannot tell apart from a real OFF
            // limit.
            if (!IsConnected)
                return "OFF"; // Default to OFF if not connected

            try
            {
                // Calculate aa value: Band 1 = 00, Band 2 = 01, etc.
                int aaValue = bandNumber - 1;
                string bandStr = aaValue.ToString("D2");
                
                // Format: EX079 aa 00; or EX079 aa 10;
                string command;
                if (isHighLimit)
                {
                    command = $"EX079{bandStr}10;"; // Upper limit
                }
                else
                {
                    command = $"EX079{bandStr}00;"; // Lower limit
                }
                
                // Clear response queue
                while (responseQueue.TryTake(out _)) { }
                
                // Start waiting for response
                waitingForResponse = true;
                lock (responseLock)
                {
                    responseBuffer.Clear();
                }
                
                serialPort.Write(command);
                DataSent?.Invoke(this, command);
                
                // Takes whatever reply comes first; a late reply to an earlier command would be
                // read as this limit.
                if (responseQueue.TryTake(out string response, timeoutMs))
                {
                    waitingForResponse = false;
                    return ParseBandLimitResponse(response);
                }
                else
                {
                    waitingForResponse = false;

                    ErrorOccurred?.Invoke(this, $"Timeout waiting for band limit response");
                    return "OFF"; // Default to OFF on timeout
                }
            }
            catch (Exception ex)
            {
                waitingForResponse = false;
                ErrorOccurred?.Invoke(this, $"Error reading band limit: {ex.Message}");
                return "OFF"; // Default to OFF on error
            }
        }

        /// <summary>
        /// Parse band limit response from EX079 command
        /// </summary>
        private string ParseBandLimitResponse(string response)
        {
            try
            {
                if (string.IsNullOrEmpty(response))
                    return "OFF";

                // Remove trailing semicolon and whitespace
                string cleanResponse = response.Trim().TrimEnd(';');

                // Check if response starts with EX079
                if (!cleanResponse.StartsWith("EX079"))
                    return "OFF";

                // Extract the last 5 characters which represent the limit value
                if (cleanResponse.Length >= 14)
                {
                    string mmmmmStr = cleanResponse.Substring(cleanResponse.Length - 5);
                    if (mmmmmStr == "00000")
                        return "OFF"; // Off state
                    
                    if (int.TryParse(mmmmmStr, out int limitValue))
                    {
                        return limitValue.ToString();
                    }
                }
                
                return "OFF"; // Default to OFF if parsing fails
            }
            catch (Exception)
            {
                return "OFF";
            }
        }

        /// <summary>
        /// Process incoming serial data for response queue
        /// </summary>
        private void ProcessIncomingData(string data)
        {
            // Holding the lock for the whole append and split keeps a request's buffer clear from
            // landing between those two steps.
            lock (responseLock)
            {
                responseBuffer.Append(data);
                string bufferContent = responseBuffer.ToString();

                // Look for complete responses (ending with semicolon)
                while (bufferContent.Contains(";"))
                {
                    int semicolonIndex = bufferContent.IndexOf(';');
                    // Always true inside this loop, as the loop runs only while a ';' is present.
                    if (semicolonIndex >= 0)
                    {
                        string completeResponse = bufferContent.Substring(0, semicolonIndex + 1);
                        responseBuffer.Remove(0, semicolonIndex + 1);
                        bufferContent = responseBuffer.ToString();

                        // Add to response queue
                        responseQueue.Add(completeResponse);
                    }
                }
            }
        }

        /// <summary>
        /// Write band limit using EX079 command structure
        /// Format: EX079 aa p p + MMMMM value;
        /// Where aa = 2-digit band number minus one
        ///       p p = 00 for lower limit, 10 for upper limit
        ///       MMMMM = 5-digit limit value (00000 for OFF, or actual value)
        /// Example: EX07900000000; (band 1, lower limit, OFF)
        /// Example: EX079001009000; (band 1, upper limit, 9000)
        /// </summary>
        public bool WriteBandLimit(int bandNumber, bool isHighLimit, string value)
        {
            if (!IsConnected)
                return false;

            try
            {
                // Format band number as 2-digit (aa value = band number - 1)
                // Example: Band 1 → aa = "00", Band 2 → aa = "01", Band 3 → aa = "02", etc.
                string bandStr = (bandNumber - 1).ToString("D2");
                
                // High/low limit selection
                string upperLowerFlag = isHighLimit ? "10" : "00";
                
                // Format limit value as 5-digit (MMMMM)
                // If value is "OFF" or empty, use 00000
                // Otherwise, pad the value with leading zeros to make it 5 digits
                string limitStr;
                // A blank value or "OFF" in any case is written as 00000, which the parsers read
                // back as "OFF".
                if (string.IsNullOrWhiteSpace(value) || value.ToUpper() == "OFF")
                {
                    limitStr = "00000";
                }
                else
                {
                    // Parse the value and pad with leading zeros
                    if (int.TryParse(value, out int limitValue))
                    {
                        // D5 keeps the field at five digits only for values 0 to 99999; a larger
                        // or negative value gives a different length and a malformed command.
                        limitStr = limitValue.ToString("D5");
                    }
                    else
                    {
                        // Invalid value
                        return false;
                    }
                }
                
                // Build complete command: EX079 + aa + p p + MMMMM + ;
                // Example: EX079 00 00 00000 ; -> EX07900000000;
                string command = $"EX079{bandStr}{upperLowerFlag}{limitStr};";
                
                // Send command to device
                return SendData(command);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Error writing band limit: {ex.Message}");
                return false;
            }
        }

        // IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing.
            if (!disposed)
            {
                // With disposing false, as from the finalizer, the SerialPort is not touched,
                // because it may already have been finalized.
                if (disposing)
                {
                    // Clean up managed resources
                    if (serialPort != null)
                    {
                        if (serialPort.IsOpen)
                        {
                            // Unlike Disconnect, this path lets exceptions from Close or Dispose
                            // reach the caller.
                            serialPort.Close();
                        }
                        serialPort.Dispose();
                        serialPort = null;
                    }
                }
                disposed = true;
            }
        }

        ~ComPortManager()
        {
            Dispose(false);
        }
    }
}
