using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PasscodeGen.Models;

namespace PasscodeGen.Services
{
    /// <summary>
    /// The store of per-radio profiles, keyed by the uP serial number: a folder of workspace
    /// files, configs/transceivers/&lt;uP serial&gt;.txt beside the program, written and read in
    /// WorkspaceFileManager's format so that File &gt; Save can write a loaded profile back.
    /// </summary>
    public class WorkspaceDatabaseManager
    {
        private static readonly string ProfilesFolder =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs", "transceivers");

        private readonly WorkspaceFileManager fileManager = new WorkspaceFileManager();

        /// <summary>
        /// The file of the profile last loaded or saved.
        /// </summary>
        public string SettingsFilePath { get; private set; }

        private static string ProfilePath(string upSerialNumber)
        {
            string name = upSerialNumber.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return Path.Combine(ProfilesFolder, name + ".txt");
        }

        public Task<bool> TransceiverExistsAsync(string upSerialNumber)
        {
            return Task.FromResult(File.Exists(ProfilePath(upSerialNumber)));
        }

        /// <summary>
        /// Fills target in place, so forms holding that object see the profile. Returns false,
        /// leaving target untouched, when the radio has no profile.
        /// </summary>
        public async Task<bool> LoadTransceiverAsync(string upSerialNumber, WorkspaceDataModel target)
        {
            string path = ProfilePath(upSerialNumber);
            if (!File.Exists(path)) return false;

            WorkspaceDataModel loaded = await fileManager.LoadFromFileAsync(path);
            target.ServiceSettings = loaded.ServiceSettings;
            target.DeviceInfo = loaded.DeviceInfo;
            target.BandLimits = loaded.BandLimits;
            target.MemoryChannels = loaded.MemoryChannels;
            target.CWMessages = loaded.CWMessages;
            SettingsFilePath = path;
            return true;
        }

        /// <summary>
        /// The (uP serial number, serial number) pairs of the stored profiles in which either
        /// number contains text, ignoring case; "" lists every profile.
        /// </summary>
        public async Task<List<(string UpSerialNumber, string SerialNumber)>> SearchTransceiversAsync(string text)
        {
            var found = new List<(string UpSerialNumber, string SerialNumber)>();
            if (!Directory.Exists(ProfilesFolder)) return found;
            foreach (string path in Directory.GetFiles(ProfilesFolder, "*.txt"))
            {
                var info = (await fileManager.LoadFromFileAsync(path)).DeviceInfo;
                string upSerialNumber = info.UpSerialNumber ?? "";
                string serialNumber = info.SerialNumber ?? "";
                if (upSerialNumber.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    serialNumber.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add((upSerialNumber, serialNumber));
            }
            return found;
        }

        /// <summary>
        /// Writes the profile, creating it when the radio has none, with the given device fields.
        /// </summary>
        public async Task SaveTransceiverAsync(string upSerialNumber, string serialNumber, string firmwareVersion,
                                               string installedOptions, WorkspaceDataModel data)
        {
            data.DeviceInfo.UpSerialNumber = upSerialNumber;
            data.DeviceInfo.SerialNumber = serialNumber;
            data.DeviceInfo.FirmwareVersion = firmwareVersion;
            data.DeviceInfo.InstalledOptions = installedOptions;

            string path = ProfilePath(upSerialNumber);
            Directory.CreateDirectory(ProfilesFolder);
            await fileManager.SaveToFileAsync(data, path);
            SettingsFilePath = path;
        }
    }
}
