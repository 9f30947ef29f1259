using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PasscodeGen.Models
{
    /// <summary>
    /// Data model for chapter 2 - Settings
    /// </summary>
    public class SettingsDataModel
    {
        /// <summary>
        /// Relative path, so it resolves against the process working directory rather than the
        /// executable folder.
        /// </summary>
        private static readonly string SETTINGS_FILE = Path.Combine("configs", "settings.txt");
        private static readonly string INSTALLED_OPTIONS_FILE = Path.Combine("configs", "installed_options.txt");

        // Default decimal descriptions for well-known settings
        private static readonly Dictionary<string, string> DefaultParamDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Contrast", "LCD contrast adjustment in menu 4" },
            { "LED", "Backlight level adjustment in menu 5" },
            { "COLOR", "Color of backlight in menu 6" },
            { "F1-SET", "Roofing Filter F1 offset from center at IF in menu 23" },
            { "F1-b", "Roofing Filter F1 bandwidth @-20db in menu 24" },
            { "F2-SET", "VBF optional filter pos.10 offset from central IF in menu 25" },
            { "F2-b", "VBF optional filter pos.10 bandwidth @-20db in menu 26" },
            { "FA-SET", "VBF optional filter pos.5 offset from central IF in menu 27" },
            { "FA-b", "VBF optional filter pos.5 bandwidth @-20db in menu 28" },
            { "Fb-SET", "VBF optional filter pos.1 offset from central IF in menu 29" },
            { "Fb-b", "VBF optional filter pos.1 bandwidth @-20db in menu 30" },
            { "F-cAL", "VCO frequency calibration parameter in menu 70" },
            { "bfocAL", "BFO frequency calibration parameter in menu 72" },
            { "S-FuL", "S9+60db S-meter calibration parameter in menu 73" },
            { "S-0", "S0 S-meter calibration parameter in menu 74" },
            { "Po-25", "Output power at 25W calibration parameter in menu 78" },
            { "PA-t", "PA temperature in menu 75" },
            { "210U", "210U voltage tripler calibration in menu 80" }
        };

        /// <summary>
        /// Read settings parameters from agpz.exe exported settings.txt file.
        /// the settings file from agpz.exe export in the following format
        /// ID	Parameter	Description	Initial value	New value
        /// 21	PWR	Output power level(High/Low) in menu 0	0	
        /// 22	Antenna	Antenna selection in menu 1	1	
        /// 
        /// </summary>
        /// <returns>List of parameter objects or empty list in case of error</returns>
        public List<Parameter> LoadParametersFromFile()
        {
            var parameters = new List<Parameter>();

            // A missing file is not an error; callers get an empty list.
            if (!File.Exists(SETTINGS_FILE))
            {
                return parameters; // Return empty list if file doesn't exist
            }

            try
            {
                string[] lines = File.ReadAllLines(SETTINGS_FILE);

                // Process all lines (the header is skipped by the ID check)
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];

                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Split by tab separator (agpz.exe format)
                        string[] parts = line.Split('\t');

                        // Rows with fewer than four tab-separated columns are skipped silently;
                        // the New value column is optional.
                        if (parts.Length >= 4) // Need at least ID, Parameter, Description, and Initial value
                        {
                            // Validate that first column is a sequential ID (integer)
                            string idField = parts[0].Trim();
                            int dummyId;
                            // Only rows whose first column parses as an integer are kept, which
                            // drops the "ID" header row and any comment or blank-ID rows.
                            if (int.TryParse(idField, out dummyId))
                            {
                                // Extract Parameter Name and Description/Initial Value before potentially modifying them
                                string description = parts[2].Trim();
                                string name = parts[1].Trim();

                                // Enhance ghost descriptions (ending with "in menu" or without a menu number)
                                if (DefaultParamDescriptions.TryGetValue(name, out string fullDesc))
                                {
                                    // A known parameter gets the default text when its description
                                    // is cut off or has no menu number. For example, "LCD contrast
                                    // adjustment in menu" ends with "in menu" and becomes "LCD
                                    // contrast adjustment in menu 4".
                                    bool isGhost = description.EndsWith("in menu", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(ExtractMenuNumber(description));
                                    if (isGhost)
                                    {
                                        description = fullDesc;
                                    }
                                }

                                // Create parameter with proper field mapping (agpz.exe format)
                                var param = new Parameter
                                {
                                    Id = parts[0].Trim(),       // ID (column A)
                                    Name = name,                // Parameter (column B)
                                    Description = description,  // Description (column C) or enhanced default
                                    InitialValue = parts[3].Trim(), // Initial value (column D)
                                    NewValue = parts.Length > 4 ? parts[4].Trim() : "", // New value (column E)
                                    Type = DetectParameterType(parts[3].Trim()) // Auto-detect type from Initial value
                                };

                                // Hard-code additional metadata based on parameter name/ID
                                SetParameterDefaults(param);

                                // The type comes from the initial value first;
                                // SetParameterDefaults may then replace it by name or by menu
                                // number.
                                parameters.Add(param);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // If reading fails partway, the rows parsed so far are still returned.
            return parameters;
        }

        /// <summary>
        /// Save parameters to the configs/settings.txt file
        /// </summary>
        /// <param name="parameters">List of parameter objects to save</param>
        public void SaveParametersToFile(List<Parameter> parameters)
        {
            try
            {
                var lines = new List<string>();


                // Load existing file to preserve unused parameters
                var existingLines = File.Exists(SETTINGS_FILE) ? File.ReadAllLines(SETTINGS_FILE).ToList() : new List<string>();
                var parameterMap = new Dictionary<string, string>();

                // Parse existing lines into dictionary
                foreach (var line in existingLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var parts = line.Split('\t');
                        // Rows that LoadParametersFromFile reads come from the list alone, so a
                        // removed one stays removed.
                        if (parts.Length > 0 && !(parts.Length >= 4 && int.TryParse(parts[0].Trim(), out _)))
                        {
                            // Rows are keyed by the trimmed first column, so the header row is
                            // kept under the key "ID". A later row with the same ID replaces an
                            // earlier one.
                            parameterMap[parts[0].Trim()] = line;
                        }
                    }
                }

                // Create lines for parameters that are in the UI list
                foreach (var param in parameters)
                {
                    // A line break inside a description would split the record into two rows when
                    // the file is read back.
                    string safeDescription = (param.Description ?? "").Replace("\r\n", " ").Replace("\n", " ");
                    // Use agpz.exe 5-column format: ID, Parameter, Description, Initial value, New value
                    string line = $"{param.Id}\t{param.Name}\t{safeDescription}\t{param.InitialValue}\t{param.NewValue}";
                    // A row from the list replaces a kept file row with the same ID. The kept file
                    // rows whose IDs are not in the list are written back unchanged.
                    parameterMap[param.Id] = line;
                }

                // Sort by ID and add to lines
                var sortedIds = parameterMap.Keys.OrderBy(k => int.TryParse(k, out int id) ? id : int.MaxValue);
                foreach (var id in sortedIds)
                {
                    lines.Add(parameterMap[id]);
                }

                // Rewrites the whole file; nothing is appended.
                File.WriteAllLines(SETTINGS_FILE, lines);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Load device info parameters from configs/settings.txt file
        /// </summary>
        /// <returns>DeviceInfo object with Serial Number and uP Serial Number (empty strings if not found)</returns>
        public DeviceInfo LoadDeviceInfoFromFile()
        {
            var deviceInfo = new DeviceInfo
            {
                SerialNumber = "",
                UpSerialNumber = "",
                FirmwareVersion = ""
            };

            if (!File.Exists(SETTINGS_FILE))
            {
                return deviceInfo; // Return empty values if file doesn't exist
            }

            try
            {
                string[] lines = File.ReadAllLines(SETTINGS_FILE);

                foreach (string line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        string[] parts = line.Split('\t');

                        if (parts.Length >= 4) // Need at least ID, Parameter, Description, Initial value
                        {
                            string id = parts[0].Trim();

                            // Non-numeric IDs are ignored. Only IDs 1, 2 and 3 are read, and if an
                            // ID repeats, the last row wins.
                            if (int.TryParse(id, out int numericId))
                            {
                                string initialValue = parts[3].Trim();

                                // Extract Serial Number (ID 1)
                                if (id == "1")
                                {
                                    deviceInfo.SerialNumber = initialValue;
                                }
                                // Extract uP Serial Number (ID 2)
                                else if (id == "2")
                                {
                                    deviceInfo.UpSerialNumber = initialValue;
                                }
                                // Extract Firmware Version (ID 3)
                                else if (id == "3")
                                {
                                    deviceInfo.FirmwareVersion = initialValue;
                                }
                                // Ignore ID 4 (Installed Options) - moved to new GUI textarea
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Return empty values on error
            }

            return deviceInfo;
        }

        /// <summary>
        /// Load installed options information from configs/installed_options.txt file
        /// </summary>
        /// <returns>String containing installed options (default list if not found)</returns>
        public string LoadInstalledOptionsText()
        {
            try
            {                // First try loading from the dedicated separate file configs/installed_options.txt
                if (File.Exists(INSTALLED_OPTIONS_FILE))
                {
                    string text = File.ReadAllText(INSTALLED_OPTIONS_FILE).Trim();
                    // The UI placeholder text counts as empty, so the built-in default list is
                    // returned in that case.
                    if (!string.IsNullOrWhiteSpace(text) && text != "Enter installed options details here...")
                    {
                        return text;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Default shown when the file is missing, empty, holds only the placeholder, or cannot
            // be read.
            return "ATU; BPF160/60m; 2.8kHz/2.3kHz; NB; AF; USB_AUD; TitaniumFP; EU BANDS/US BANDS";
        }

        /// <summary>
        /// Add a new settings parameter to the service parameter list
        /// </summary>
        /// <param name="parameter">Parameter object to add</param>
        public void AddParameter(Parameter parameter)
        {
            try
            {
                // Load current parameters
                var parameters = LoadParametersFromFile();

                // Check if ID already exists
                if (parameters.Any(p => p.Id == parameter.Id))
                {
                    // IDs are compared ordinally and case-sensitively without trimming, so "05"
                    // and "5" count as different IDs.
                    throw new InvalidOperationException($"Parameter with ID {parameter.Id} already exists");
                }

                // Add the new parameter
                parameters.Add(parameter);

                // Save back to file
                SaveParametersToFile(parameters);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Remove a settings parameter from the service parameter list
        /// </summary>
        /// <param name="parameterId">ID of the parameter to remove</param>
        public void RemoveParameter(string parameterId)
        {
            // Each edit does its own load, change and save of the whole file; nothing is cached
            // between calls.
            try
            {
                // Load current parameters
                var parameters = LoadParametersFromFile();

                // Find and remove the parameter
                var parameterToRemove = parameters.FirstOrDefault(p => p.Id == parameterId);
                if (parameterToRemove == null)
                {
                    throw new InvalidOperationException($"Parameter with ID {parameterId} not found");
                }

                parameters.Remove(parameterToRemove);

                // Save back to file
                SaveParametersToFile(parameters);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Update the initial and new values for a specific parameter
        /// </summary>
        /// <param name="parameterId">ID of the parameter to update</param>
        /// <param name="initialValue">New initial value</param>
        /// <param name="newValue">New value</param>
        public void UpdateParameterValue(string parameterId, string initialValue, string newValue)
        {
            try
            {
                var parameters = LoadParametersFromFile();
                var parameter = parameters.FirstOrDefault(p => p.Id == parameterId);

                if (parameter == null)
                {
                    throw new InvalidOperationException($"Parameter with ID {parameterId} not found");
                }

                parameter.InitialValue = initialValue;
                parameter.NewValue = newValue;

                SaveParametersToFile(parameters);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Validate a parameter value based on its type and constraints
        /// </summary>
        /// <param name="parameter">Parameter to validate</param>
        /// <returns>Validation result</returns>
        public ValidationResult ValidateParameter(Parameter parameter)
        {
            // Every check runs and adds its message, so one call can report several errors.
            var result = new ValidationResult { IsValid = true, Errors = new List<string>() };

            // Validate name
            if (string.IsNullOrWhiteSpace(parameter.Id))
            {
                result.IsValid = false;
                result.Errors.Add("Parameter ID cannot be empty");
            }

            if (string.IsNullOrWhiteSpace(parameter.Name))
            {
                result.IsValid = false;
                result.Errors.Add("Parameter name cannot be empty");
            }

            // Validate numeric constraints
            if (!string.IsNullOrWhiteSpace(parameter.InitialValue))
            {
                // Text-typed values are never content-checked; only Integer and FloatingPoint
                // values are parsed.
                if (parameter.Type == Parameter.ParameterType.Integer)
                {
                    if (!int.TryParse(parameter.InitialValue, out int initialVal))
                    {
                        result.IsValid = false;
                        result.Errors.Add("Initial value must be a valid integer");
                    }
                    else
                    {
                        // A bound is applied only when it is set. With one bound missing, that
                        // side shows as blank in the message.
                        if ((parameter.MinValue.HasValue && initialVal < parameter.MinValue.Value) ||
                            (parameter.MaxValue.HasValue && initialVal > parameter.MaxValue.Value))
                        {
                            result.IsValid = false;
                            result.Errors.Add($"Initial value must be between {parameter.MinValue} and {parameter.MaxValue}");
                        }
                    }
                }
                else if (parameter.Type == Parameter.ParameterType.FloatingPoint)
                {
                    // Only parseability is checked here; MinValue, MaxValue and DecimalPlaces are
                    // not applied. Parsing follows the current culture.
                    if (!double.TryParse(parameter.InitialValue, out double floatVal))
                    {
                        result.IsValid = false;
                        result.Errors.Add("Initial value must be a valid floating point number");
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(parameter.NewValue))
            {
                if (parameter.Type == Parameter.ParameterType.Integer)
                {
                    if (!int.TryParse(parameter.NewValue, out int newVal))
                    {
                        result.IsValid = false;
                        result.Errors.Add("New value must be a valid integer");
                    }
                    else
                    {
                        if ((parameter.MinValue.HasValue && newVal < parameter.MinValue.Value) ||
                            (parameter.MaxValue.HasValue && newVal > parameter.MaxValue.Value))
                        {
                            result.IsValid = false;
                            result.Errors.Add($"New value must be between {parameter.MinValue} and {parameter.MaxValue}");
                        }
                    }
                }
                else if (parameter.Type == Parameter.ParameterType.FloatingPoint)
                {
                    if (!double.TryParse(parameter.NewValue, out double floatVal))
                    {
                        result.IsValid = false;
                        result.Errors.Add("New value must be a valid floating point number");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Validate device info (Serial Number must differ from uP Serial Number)
        /// </summary>
        /// <param name="deviceInfo">Device info to validate</param>
        /// <returns>Validation result</returns>
        public ValidationResult ValidateDeviceInfo(DeviceInfo deviceInfo)
        {
            var result = new ValidationResult { IsValid = true, Errors = new List<string>() };

            // Both values must be non-blank to be compared. The comparison is after trimming and
            // is case-sensitive, so "ab1" and "AB1" pass.
            if (!string.IsNullOrWhiteSpace(deviceInfo.SerialNumber) &&
                !string.IsNullOrWhiteSpace(deviceInfo.UpSerialNumber) &&
                deviceInfo.SerialNumber.Trim() == deviceInfo.UpSerialNumber.Trim())
            {
                result.IsValid = false;
                result.Errors.Add("Serial Number must not be equal to uP Serial Number");
            }

            return result;
        }

        /// <summary>
        /// Determine parameter type based on value content
        /// </summary>
        private Parameter.ParameterType DetectParameterType(string value)
        {
            // Simple type detection based on value content
            if (string.IsNullOrWhiteSpace(value))
            {
                return Parameter.ParameterType.Text;
            }

            // Parsing uses the current culture, so under a comma-decimal culture "1.5" may not
            // parse as a number and falls back to Text.
            if (double.TryParse(value, out double numericValue))
            {
                // Check if integer or floating point based on decimal point
                if (value.Contains("."))
                {
                    return Parameter.ParameterType.FloatingPoint;
                }
                else
                {
                    return Parameter.ParameterType.Integer;
                }
            }

            return Parameter.ParameterType.Text; // Default fallback
        }

        /// <summary>
        /// Set default metadata (type, min/max) for known settings parameters
        /// </summary>
        private void SetParameterDefaults(Parameter parameter)
        {
            // Based on parameter name
            switch (parameter.Name)
            {
                case "Contrast":
                case "LED":
                    parameter.Type = Parameter.ParameterType.Integer;
                    parameter.MinValue = 0;
                    parameter.MaxValue = 10;
                    break;
                case "COLOR":
                    parameter.Type = Parameter.ParameterType.Integer;
                    parameter.MinValue = 0;
                    parameter.MaxValue = 255;
                    break;
                case "F1-SET":
                case "F2-SET":
                case "FA-SET":
                case "Fb-SET":
                    parameter.Type = Parameter.ParameterType.FloatingPoint;
                    parameter.MinValue = -5;
                    parameter.MaxValue = 5;
                    parameter.DecimalPlaces = 2;
                    break;
                case "PA-t":
                case "210U":
                    parameter.Type = Parameter.ParameterType.Integer;
                    parameter.MinValue = -50;
                    parameter.MaxValue = 150;
                    break;
                default:
                    // Any other parameter whose description names a menu number becomes an
                    // unbounded Integer, overriding the detected type. For example, "Antenna
                    // selection in menu 1" becomes Integer with the full int range.
                    if (parameter.Description.Contains("menu") && !string.IsNullOrEmpty(ExtractMenuNumber(parameter.Description)))
                    {
                        parameter.Type = Parameter.ParameterType.Integer;
                        parameter.MinValue = int.MinValue;
                        parameter.MaxValue = int.MaxValue;
                    }
                    break;
            }
        }

        /// <summary>
        /// Extract menu number from description (e.g., "... in menu 21" returns "021")
        /// </summary>
        /// <param name="description">Description text</param>
        /// <returns>Extracted menu number as string or empty if not found</returns>
        private string ExtractMenuNumber(string description)
        {
            try
            {
                // Look for "menu" followed by space and number
                string lowerDesc = description.ToLower();
                // Matches "menu" followed by a space anywhere in the text, including inside longer
                // words such as "submenu 3".
                int menuIndex = lowerDesc.IndexOf("menu ");
                if (menuIndex >= 0)
                {
                    // 5 is the length of "menu ".
                    string afterMenu = lowerDesc.Substring(menuIndex + 5);
                    string[] parts = afterMenu.Split(new char[] { ' ', ',', '.', ';', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0 && int.TryParse(parts[0], out int menuNum))
                    {
                        // Only the first token after "menu " counts. "in menu 7, step" gives
                        // "007", and "menu -3" gives "-003".
                        return menuNum.ToString("D3"); // Return as 3-digit string "000"-"999"
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        // Data classes
        public class Parameter
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string InitialValue { get; set; }
            public string NewValue { get; set; }
            public ParameterType Type { get; set; }
            public int? MinValue { get; set; }
            public int? MaxValue { get; set; }
            public int? DecimalPlaces { get; set; }

            public enum ParameterType
            {
                Text,
                Integer,
                FloatingPoint
            }
        }

        public class DeviceInfo
        {
            public string SerialNumber { get; set; }
            public string UpSerialNumber { get; set; }
            public string FirmwareVersion { get; set; }
            public string InstalledOptions { get; set; }
        }

        public class GridRow
        {
            public string No { get; set; }
            public string Parameter { get; set; }
            public string Description { get; set; }
            public string InitialValue { get; set; }
            public string NewValue { get; set; }
            public bool IsVisible { get; set; }
            public bool IsReadOnly { get; set; }
            public string BackgroundColor { get; set; }
            public string ForegroundColor { get; set; }
        }

        public class ValidationResult
        {
            public bool IsValid { get; set; }
            public List<string> Errors { get; set; }
        }
    }
}
