/*
 * Reads and writes a workspace settings file as tab-separated or CSV text, split into bracketed
 * sections for service parameters, device info, band limits, memory cells and CW messages. Saving
 * first normalises the model with EnsureDefaultLists, then formats each section through FormatLine
 * and writes the lines under a process-wide gate by way of a temporary file. Loading reads the
 * whole text under the same gate and splits it into logical lines, keeping line breaks inside
 * quoted CSV fields. It then checks that a known section header is present and walks the lines
 * with the current section as state, parsing rows with SplitLine and padding the lists at the end
 * with EnsureDefaultLists. A ".csv" extension selects CSV and any other extension selects tabs;
 * transient IOExceptions are retried with short sleeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PasscodeGen.Forms.BandSettings;
using PasscodeGen.Forms.CWMemory;
using PasscodeGen.Forms.MemoryCells;
using PasscodeGen.Models;

namespace PasscodeGen.Services
{
    public class WorkspaceFileManager
    {
        /// <summary>
        /// Default descriptions keyed by parameter name, case-insensitively. On load, a
        /// ServiceSettings row whose name is a key here gets this text when its own description
        /// lacks a "menu &lt;number&gt;" reference.
        /// </summary>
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
        /// One permit shared by every instance, so within this process a save and a load never
        /// touch the file at the same time. The public static read helpers below do not take it.
        /// </summary>
        private static readonly SemaphoreSlim _fileGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Opens with FileShare.ReadWrite so the file can be read while another handle has it open
        /// for writing.
        /// </summary>
        public static string[] ReadAllLinesShared(string filePath)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        List<string> lines = new List<string>();
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            lines.Add(line);
                        }
                        return lines.ToArray();
                    }
                }
                catch (IOException) when (retries < 5)
                {
                    Thread.Sleep(80);
                    retries++;
                }
            }
        }

        /// <summary>
        /// Same sharing mode and retry rule as ReadAllLinesShared, but returns the text unsplit so
        /// the caller can handle line breaks inside quotes itself.
        /// </summary>
        public static string ReadAllTextShared(string filePath)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        return sr.ReadToEnd();
                    }
                }
                catch (IOException) when (retries < 5)
                {
                    Thread.Sleep(80);
                    retries++;
                }
            }
        }

        /// <summary>
        /// Returns false only when the text holds "menu " followed by a word that parses as an
        /// integer. "Backlight level in menu 5" gives false; "in menu", null or blank gives true.
        /// Only the first "menu " is checked, so "menu x, menu 5" gives true. The first word is
        /// split off at spaces and the punctuation listed, so "menu 24." still counts.
        /// </summary>
        private static bool IsMissingMenuNum(string desc)
        {
            if (string.IsNullOrWhiteSpace(desc)) return true;
            string dl = desc.ToLower();
            int idx = dl.IndexOf("menu ");
            if (idx >= 0)
            {
                string after = dl.Substring(idx + 5);
                string[] words = after.Split(new char[] { ' ', ',', '.', ';', ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && int.TryParse(words[0], out _))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Set by a save before the write is tried, and by a load only after the format check
        /// passes. A failed load leaves the previous value.
        /// </summary>
        public string CurrentFilePath { get; set; } = null;

        /// <summary>
        /// Saving changes the caller's model in place: EnsureDefaultLists pads bands and memory
        /// cells and may blank the serial number before anything is formatted.
        /// </summary>
        public async Task SaveToFileAsync(WorkspaceDataModel data, string filePath)
        {
            CurrentFilePath = filePath;
            List<string> lines = new List<string>();
            bool isCsv = filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

            // Must run before formatting, so the file always holds the full band and memory-cell
            // lists, built as EnsureDefaultLists builds them.
            EnsureDefaultLists(data);
            
            // 1. Structured Service Settings Menu
            lines.Add("[ServiceSettings]");
            lines.Add(FormatLine(new object[] { "No", "Parameter", "Description", "Initial Value", "New Value" }, isCsv));
            foreach (var p in data.ServiceSettings)
            {
                // Line breaks are folded to spaces so each parameter stays on one row; tab mode
                // has no quoting to protect them. "\r\n" is replaced before "\n" so a CRLF becomes
                // a single space.
                string cleanDesc = (p.Description ?? "").Replace("\r\n", " ").Replace("\n", " ");
                lines.Add(FormatLine(new object[] { p.Id, p.Name, cleanDesc, p.InitialValue, p.NewValue }, isCsv));
            }
            lines.Add("");
            
            // 2. Device Info
            lines.Add("[DeviceInfo]");
            lines.Add(FormatLine(new object[] { "Key", "Value" }, isCsv));
            lines.Add(FormatLine(new object[] { "SerialNumber", data.DeviceInfo.SerialNumber }, isCsv));
            lines.Add(FormatLine(new object[] { "UpSerialNumber", data.DeviceInfo.UpSerialNumber }, isCsv));
            lines.Add(FormatLine(new object[] { "FirmwareVersion", data.DeviceInfo.FirmwareVersion }, isCsv));
            lines.Add(FormatLine(new object[] { "InstalledOptions", data.DeviceInfo.InstalledOptions }, isCsv));
            lines.Add("");

            // 3. Band Limits (CanBeOff stored as CannotBeOff = true/false)
            lines.Add("[BandLimits]");
            lines.Add(FormatLine(new object[] { "BandNumber", "LowLimit", "HighLimit", "CannotBeOff" }, isCsv));
            foreach (var b in data.BandLimits)
            {
                // The file keeps the negated flag, so a band with CanBeOff = true is written as
                // False; the load path negates it back.
                bool cannotOff = !b.CanBeOff;
                lines.Add(FormatLine(new object[] { b.BandNumber, b.LowLimit, b.HighLimit, cannotOff }, isCsv));
            }
            lines.Add("");

            // 4. Memory Channels (100 memory cells)
            lines.Add("[MemoryChannels]");
            lines.Add(FormatLine(new object[] { "Number", "RxFrequency", "TxFrequency", "Mode", "Step", "NB", "PRE", "ATT", "AGC", "FIL" }, isCsv));
            foreach (var m in data.MemoryChannels)
            {
                lines.Add(FormatLine(new object[] { m.Number, m.RxFrequency, m.TxFrequency, m.Mode, m.Step, m.NB, m.PRE, m.ATT, m.AGC, m.FIL }, isCsv));
            }
            lines.Add("");
            
            // 5. CW Messages
            lines.Add("[CWMessages]");
            lines.Add(FormatLine(new object[] { "Channel", "Message" }, isCsv));
            foreach (var cw in data.CWMessages)
            {
                lines.Add(FormatLine(new object[] { cw.Name, cw.Message }, isCsv));
            }

            // The lines are built before the gate is taken, so the lock covers only the disk
            // write. Task.Run keeps the blocking retries and sleeps off the caller's thread.
            await _fileGate.WaitAsync();
            try
            {
                await Task.Run(() => WriteAllLinesWithRetry(filePath, lines));
            }
            finally
            {
                _fileGate.Release();
            }
        }

        /// <summary>
        /// Writes the whole content to a ".tmp" sibling and then swaps it in, so the target is only
        /// ever replaced by a fully written file. On retry the temp file is written again from the
        /// start. Same retry limit as the read helpers: six attempts, then the IOException reaches
        /// SaveToFileAsync.
        /// </summary>
        private static void WriteAllLinesWithRetry(string filePath, List<string> lines)
        {
            string tempPath = filePath + ".tmp";
            int retries = 0;

            while (true)
            {
                try
                {
                    File.WriteAllLines(tempPath, lines);
                    if (File.Exists(filePath))
                    {
                        // File.Replace needs an existing destination; a null backup path means no
                        // backup copy is kept.
                        File.Replace(tempPath, filePath, null);
                    }
                    else
                    {
                        File.Move(tempPath, filePath);
                    }
                    return;
                }
                catch (IOException) when (retries < 5)
                {
                    Thread.Sleep(80);
                    retries++;
                }
            }
        }

        /// <summary>
        /// Passes when any trimmed line is one of the five bracketed section names, compared
        /// case-insensitively. Bare names without brackets, which the load loop also accepts, do
        /// not count here.
        /// </summary>
        private static bool IsValidFormat(List<string> lines)
        {
            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed) && trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    string upper = trimmed.ToUpperInvariant();
                    if (upper == "[SERVICESETTINGS]" || upper == "[DEVICEINFO]" ||
                        upper == "[BANDLIMITS]" || upper == "[MEMORYCHANNELS]" ||
                        upper == "[CWMESSAGES]")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A missing path returns a fresh model without defaults. A file with no recognised section
        /// throws InvalidDataException. Otherwise rows that fail to parse are skipped one by one,
        /// and the lists are padded at the end.
        /// </summary>
        public async Task<WorkspaceDataModel> LoadFromFileAsync(string filePath)
        {
            WorkspaceDataModel data = new WorkspaceDataModel();
            if (!File.Exists(filePath)) return data;

            bool isCsv = filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

            List<string> lines;
            await _fileGate.WaitAsync();
            try
            {
                // Only the raw read runs under the gate; parsing below works on the in-memory
                // lines.
                lines = await Task.Run(() => ReadLinesHandlingQuotes(filePath, isCsv));
            }
            finally
            {
                _fileGate.Release();
            }

            if (!IsValidFormat(lines))
            {
                throw new InvalidDataException("The selected file does not appear to be a valid BRIMEVIA ONE settings file. Expected format: a file with section headers [ServiceSettings], [DeviceInfo], [BandLimits], and/or [MemoryChannels].");
            }

            CurrentFilePath = filePath;
            string currentSection = "";
            bool expectingHeader = false;

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string trimmed = line.Trim();

                // A bracketed line becomes the section exactly as written. The section checks
                // below compare exactly, so a bracketed header is acted on only when it matches
                // the canonical spelling; rows under any other header are ignored. Bare names
                // without brackets are mapped to the canonical form by the branches that follow.
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed;
                    expectingHeader = true;
                    continue;
                }
                else if (trimmed.Equals("ServiceSettings", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("[ServiceSettings]", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "[ServiceSettings]";
                    expectingHeader = true;
                    continue;
                }
                else if (trimmed.Equals("DeviceInfo", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("[DeviceInfo]", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "[DeviceInfo]";
                    expectingHeader = true;
                    continue;
                }
                else if (trimmed.Equals("BandLimits", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("[BandLimits]", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "[BandLimits]";
                    expectingHeader = true;
                    continue;
                }
                else if (trimmed.Equals("MemoryChannels", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("[MemoryChannels]", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "[MemoryChannels]";
                    expectingHeader = true;
                    continue;
                }
                else if (trimmed.Equals("CWMessages", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("[CWMessages]", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "[CWMessages]";
                    expectingHeader = true;
                    continue;
                }

                string[] parts = SplitLine(line, isCsv);
                if (parts.Length == 0) continue;

                // Only the first non-blank row after a section header is tested as a column
                // header. If it is not one, it is parsed as data, so files without header rows
                // still load.
                if (expectingHeader)
                {
                    expectingHeader = false;
                    if (IsHeaderRow(parts, currentSection)) continue;
                }

                // Any parse failure in a row, such as bool.Parse("yes") or a non-numeric band
                // number, skips that row alone and leaves the rest of the file loading.
                try
                {
                    if (currentSection == "[ServiceSettings]")
                    {
                        // Needs No, Parameter, Description and Initial Value; New Value may be
                        // missing and then becomes an empty string.
                        if (parts.Length < 4) continue;
                        string desc = parts[2].Trim();
                        string name = parts[1].Trim();
                        if (DefaultParamDescriptions.TryGetValue(name, out var defaultDesc))
                        {
                            // The "in menu" test is already covered by IsMissingMenuNum, because
                            // that text has no "menu " with a trailing space. Either way, the
                            // stored description is replaced only for names present in the default
                            // table.
                            if (desc.EndsWith("in menu", StringComparison.OrdinalIgnoreCase) || IsMissingMenuNum(desc))
                            {
                                desc = defaultDesc;
                            }
                        }
                        var p = new SettingsDataModel.Parameter()
                        {
                            Id = parts[0].Trim(),
                            Name = name,
                            Description = desc,
                            InitialValue = parts[3].Trim(),
                            NewValue = parts.Length > 4 ? parts[4].Trim() : ""
                        };
                        // The type is inferred from the value that applies: New Value when it is
                        // non-blank, else Initial Value. "12" gives Integer and "0.5" gives
                        // FloatingPoint, as does any value with a dot or comma. Anything
                        // double.TryParse rejects under the current culture gives Text.
                        string val = string.IsNullOrWhiteSpace(p.NewValue) ? p.InitialValue : p.NewValue;
                        if (double.TryParse(val, out _))
                        {
                            p.Type = (val.Contains(".") || val.Contains(",")) ? SettingsDataModel.Parameter.ParameterType.FloatingPoint : SettingsDataModel.Parameter.ParameterType.Integer;
                        }
                        else
                        {
                            p.Type = SettingsDataModel.Parameter.ParameterType.Text;
                        }
                        data.ServiceSettings.Add(p);
                    }
                    else if (currentSection == "[DeviceInfo]")
                    {
                        if (parts.Length < 2) continue;
                        // Spaces and underscores are removed before matching, so "Serial Number"
                        // and "serial_number" both fill SerialNumber. Unknown keys are ignored.
                        string key = parts[0].Replace(" ", "").Replace("_", "").Trim();
                        string val = parts[1].Trim();
                        if (key.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase)) data.DeviceInfo.SerialNumber = val;
                        else if (key.Equals("UpSerialNumber", StringComparison.OrdinalIgnoreCase)) data.DeviceInfo.UpSerialNumber = val;
                        else if (key.Equals("FirmwareVersion", StringComparison.OrdinalIgnoreCase)) data.DeviceInfo.FirmwareVersion = val;
                        else if (key.Equals("InstalledOptions", StringComparison.OrdinalIgnoreCase)) data.DeviceInfo.InstalledOptions = val;
                    }
                    else if (currentSection == "[BandLimits]")
                    {
                        if (parts.Length < 4) continue;
                        // Column four holds the negated flag written by the save path, so "True"
                        // here loads as CanBeOff = false.
                        bool cannotOff = bool.Parse(parts[3].Trim());
                        var band = new BandSettingsForm.BandData()
                        {
                            BandNumber = int.Parse(parts[0].Trim()),
                            LowLimit = parts[1].Trim(),
                            HighLimit = parts[2].Trim(),
                            CanBeOff = !cannotOff
                        };
                        data.BandLimits.Add(band);
                    }
                    else if (currentSection == "[MemoryChannels]")
                    {
                        // Nine columns is the minimum because the older layout lacks TxFrequency.
                        if (parts.Length < 9) continue;
                        string number = parts[0].Trim();
                        if (number.StartsWith("VFO", StringComparison.OrdinalIgnoreCase)) continue; // VFO no longer saved

                        long rxFrequency = long.Parse(parts[1].Trim());
                        long txFrequency;
                        string mode;
                        string step;
                        bool nb;
                        bool pre;
                        bool att;
                        string agc;
                        bool fil;
                        // The layout is chosen per row. "5,7100000,7100000,LSB,…" with ten fields
                        // and a numeric third field uses the current layout; "5,7100000,LSB,…"
                        // with nine fields uses the older one, copying RX into TX. A ten-field row
                        // whose third field is not a number also falls to the older layout.
                        if (parts.Length >= 10 && long.TryParse(parts[2].Trim(), out txFrequency))
                        {
                            // Mode is uppercased, so "lsb" in the file loads as "LSB".
                            mode = parts[3].Trim().ToUpper();
                            step = parts[4].Trim();
                            nb = bool.Parse(parts[5].Trim());
                            pre = bool.Parse(parts[6].Trim());
                            att = bool.Parse(parts[7].Trim());
                            agc = parts[8].Trim();
                            fil = bool.Parse(parts[9].Trim());
                        }
                        else
                        {
                            // Older layout without a separate TX frequency column
                            txFrequency = rxFrequency;
                            mode = parts[2].Trim().ToUpper();
                            step = parts[3].Trim();
                            nb = bool.Parse(parts[4].Trim());
                            pre = bool.Parse(parts[5].Trim());
                            att = bool.Parse(parts[6].Trim());
                            agc = parts[7].Trim();
                            fil = bool.Parse(parts[8].Trim());
                        }
                        
                        var ch = new MemoryCellsForm.MemoryCellData()
                        {
                            Number = number,
                            RxFrequency = rxFrequency,
                            TxFrequency = txFrequency,
                            Mode = mode,
                            Step = step,
                            NB = nb,
                            PRE = pre,
                            ATT = att,
                            AGC = agc,
                            FIL = fil
                        };
                        data.MemoryChannels.Add(ch);
                    }
                    else if (currentSection == "[CWMessages]")
                    {
                        if (parts.Length < 2) continue;
                        var cw = new CWMemoryForm.CWMemoryData()
                        {
                            Name = parts[0].Trim(),
                            Message = parts[1].Trim()
                        };
                        data.CWMessages.Add(cw);
                    }
                }
                catch (Exception) { continue; }
            }

            // Padding runs after parsing, so a file that lists only some bands or cells still
            // yields complete lists; the memory list is rebuilt in order 0 to 99.
            EnsureDefaultLists(data);
            return data;
        }

        /// <summary>
        /// Public so callers can normalise a model without saving. A null model is left alone. It
        /// mutates the model in place and can replace the BandLimits and MemoryChannels lists with
        /// new ones.
        /// </summary>
        public void EnsureDefaultLists(WorkspaceDataModel data)
        {
            if (data == null) return;

            if (data.DeviceInfo != null)
            {
                string sn = data.DeviceInfo.SerialNumber;
                string usn = data.DeviceInfo.UpSerialNumber;
                if (!string.IsNullOrEmpty(sn) && !string.IsNullOrEmpty(usn))
                {
                    // When both serials are set and equal after trimming, the plain SerialNumber
                    // is cleared, leaving only UpSerialNumber. "A1 " and "A1" count as equal.
                    if (sn.Trim() == usn.Trim())
                    {
                        data.DeviceInfo.SerialNumber = "";
                    }
                }
            }
            
            // ----- Band Limits (11 bands) -----
            if (data.BandLimits == null) data.BandLimits = new List<BandSettingsForm.BandData>();
            // Bands are rebuilt only when fewer than eleven exist. Eleven or more entries are kept
            // as they are, even when numbers repeat. When rebuilding, the first entry for each
            // number 1 to 11 wins; entries with other numbers are dropped.
            if (data.BandLimits.Count < 11)
            {
                List<BandSettingsForm.BandData> bands = new List<BandSettingsForm.BandData>();
                for (int i = 1; i <= 11; i++)
                {
                    var exist = data.BandLimits.FirstOrDefault(b => b.BandNumber == i);
                    if (exist != null)
                    {
                        bands.Add(exist);
                    }
                    else
                    {
                        int lim = 0;
                        int limH = 0;
                        // Limits are computed for every band, but bands 1, 3 and 11 still get
                        // "OFF" below. Band 6 is the only one that cannot be switched off: for
                        // example, band 6 defaults to "14000" and "14350" with CanBeOff false.
                        if (i == 1) { lim = 1800; limH = 2000; }
                        else if (i == 2) { lim = 3500; limH = 3800; }
                        else if (i == 3) { lim = 5250; limH = 5450; }
                        else if (i == 4) { lim = 7000; limH = 7200; }
                        else if (i == 5) { lim = 10100; limH = 10150; }
                        else if (i == 6) { lim = 14000; limH = 14350; }
                        else if (i == 7) { lim = 18068; limH = 18168; }
                        else if (i == 8) { lim = 21000; limH = 21450; }
                        else if (i == 9) { lim = 24890; limH = 24990; }
                        else if (i == 10) { lim = 28000; limH = 29700; }
                        else if (i == 11) { lim = 26500; limH = 28000; }
                        bands.Add(new BandSettingsForm.BandData()
                        {
                            BandNumber = i,
                            CanBeOff = (i != 6),
                            LowLimit = (i == 2 || i == 4 || i == 5 || i == 6 || i == 7 || i == 8 || i == 9 || i == 10) ? lim.ToString() : "OFF",
                            HighLimit = (i == 2 || i == 4 || i == 5 || i == 6 || i == 7 || i == 8 || i == 9 || i == 10) ? limH.ToString() : "OFF"
                        });
                    }
                }
                data.BandLimits = bands;
            }
            
            // ----- Memory Channels (100 Memory Cells) -----
            if (data.MemoryChannels == null) data.MemoryChannels = new List<MemoryCellsForm.MemoryCellData>();
            // The memory list is always rebuilt with exactly 100 cells, "0" to "99". Matching is
            // by exact Number string, so a row numbered "05" or "100" is dropped, and for
            // duplicates the first row wins.
            List<MemoryCellsForm.MemoryCellData> finalMemory = new List<MemoryCellsForm.MemoryCellData>();
            
            // Only load Memory Cell 0 (no VFO)
            var m0 = data.MemoryChannels.FirstOrDefault(c => c.Number == "0");
            if (m0 != null)
            {
                finalMemory.Add(m0);
            }
            else
            {
                // Cell 0 has its own default, 14000000 with a 10 Hz step. Cells 1 to 99 below
                // default to zero frequencies and a 1 Hz step.
                finalMemory.Add(new MemoryCellsForm.MemoryCellData()
                {
                    Number = "0", RxFrequency = 14000000, TxFrequency = 14000000, Mode = "USB", Step = "10 Hz", NB = false, PRE = false, ATT = false, AGC = "f", FIL = false
                });
            }

            // Memory cells 1 to 99
            for (int i = 1; i < 100; i++)
            {
                string numStr = i.ToString();
                var exist = data.MemoryChannels.FirstOrDefault(c => c.Number == numStr);
                if (exist != null) finalMemory.Add(exist);
                else
                {
                    finalMemory.Add(new MemoryCellsForm.MemoryCellData()
                    {
                        Number = numStr, RxFrequency = 0, TxFrequency = 0, Mode = "USB", Step = "1 Hz", NB = false, PRE = false, ATT = false, AGC = "f", FIL = false
                    });
                }
            }
            data.MemoryChannels = finalMemory;
        }

        /// <summary>
        /// Tab mode joins each field's ToString with no escaping, so a null becomes an empty field.
        /// Bools print as "True" or "False", which bool.Parse reads back on load.
        /// </summary>
        private static string FormatLine(IEnumerable<object> fields, bool isCsv)
        {
            if (!isCsv)
            {
                return string.Join("\t", fields);
            }
            else
            {
                List<string> formattedFields = new List<string>();
                foreach (var field in fields)
                {
                    string val = field?.ToString() ?? "";
                    // A field is quoted when it holds a comma, quote, CR, LF or space, and inner
                    // quotes are doubled. For example, say "hi" is written as "say ""hi""".
                    if (val.Contains(",") || val.Contains("\"") || val.Contains("\n") || val.Contains("\r") || val.Contains(" "))
                    {
                        val = "\"" + val.Replace("\"", "\"\"") + "\"";
                    }
                    formattedFields.Add(val);
                }
                return string.Join(",", formattedFields);
            }
        }

        /// <summary>
        /// Recognised by the first column alone, using the name SaveToFileAsync writes for each
        /// section, compared case-insensitively.
        /// </summary>
        private static bool IsHeaderRow(string[] parts, string section)
        {
            if (parts == null || parts.Length == 0) return false;
            string first = parts[0].Trim();
            if (string.IsNullOrEmpty(first)) return false;

            if (section == "[ServiceSettings]" && first.Equals("No", StringComparison.OrdinalIgnoreCase)) return true;
            if (section == "[DeviceInfo]" && first.Equals("Key", StringComparison.OrdinalIgnoreCase)) return true;
            if (section == "[BandLimits]" && first.Equals("BandNumber", StringComparison.OrdinalIgnoreCase)) return true;
            if (section == "[MemoryChannels]" && first.Equals("Number", StringComparison.OrdinalIgnoreCase)) return true;
            if (section == "[CWMessages]" && first.Equals("Channel", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// Tab mode is a plain split. CSV mode walks the characters: a quote toggles the quoted
        /// state, a doubled quote inside quotes gives one literal quote, and only commas outside
        /// quotes end a field. The last field is always added, so "a," gives ["a", ""] and an empty
        /// line gives one empty field.
        /// </summary>
        private static string[] SplitLine(string line, bool isCsv)
        {
            if (!isCsv)
            {
                return line.Split('\t');
            }
            else
            {
                List<string> fields = new List<string>();
                bool inQuotes = false;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (c == '"')
                    {
                        if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                        {
                            sb.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = !inQuotes;
                        }
                    }
                    else if (c == ',' && !inQuotes)
                    {
                        fields.Add(sb.ToString());
                        sb.Clear();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                fields.Add(sb.ToString());
                return fields.ToArray();
            }
        }

        /// <summary>
        /// Splits on CRLF, lone CR and lone LF alike. In CSV mode, breaks inside quotes stay part
        /// of the current line, so a multi-line quoted field reaches SplitLine as one row.
        /// </summary>
        private static List<string> ReadLinesHandlingQuotes(string filePath, bool isCsv)
        {
            List<string> lines = new List<string>();
            if (!File.Exists(filePath)) return lines;

            string fullText = ReadAllTextShared(filePath);
            StringBuilder sb = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < fullText.Length; i++)
            {
                char c = fullText[i];
                // Quote state is tracked here, for CSV only (a tab file's quotes are plain text),
                // so that line breaks inside a quoted CSV field stay part of one logical line; the
                // quote characters themselves are kept so SplitLine can still see field
                // boundaries and doubled quotes. A doubled quote flips the state twice, leaving it
                // unchanged, which is why a plain toggle is enough.
                if (c == '"' && isCsv)
                {
                    inQuotes = !inQuotes;
                    sb.Append(c);
                }
                else if (c == '\r')
                {
                    if (i + 1 < fullText.Length && fullText[i + 1] == '\n')
                    {
                        if (inQuotes)
                        {
                            sb.Append("\r\n");
                        }
                        else
                        {
                            lines.Add(sb.ToString());
                            sb.Clear();
                        }
                        i++;
                    }
                    else
                    {
                        if (inQuotes)
                        {
                            sb.Append('\r');
                        }
                        else
                        {
                            lines.Add(sb.ToString());
                            sb.Clear();
                        }
                    }
                }
                else if (c == '\n')
                {
                    if (inQuotes)
                    {
                        sb.Append('\n');
                    }
                    else
                    {
                        lines.Add(sb.ToString());
                        sb.Clear();
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            // Text after the last line break is kept as a final line; an empty tail is not added,
            // so a trailing newline adds no blank line.
            if (sb.Length > 0)
            {
                lines.Add(sb.ToString());
            }

            return lines;
        }
    }
}
