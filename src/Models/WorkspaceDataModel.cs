using System.Collections.Generic;
using PasscodeGen.Forms.BandSettings;
using PasscodeGen.Forms.MemoryCells;
using PasscodeGen.Forms.CWMemory;

namespace PasscodeGen.Models
{
    /// <summary>
    /// Master model that encapsulates all workspace data for unified save/load functionality.
    /// This class provides a centralized structure for serializing and deserializing
    /// all application state to/from file.
    /// </summary>
    public class WorkspaceDataModel
    {
        /// <summary>
        /// Chapter 2 - Settings: Collection of service parameters with their new values
        /// </summary>
        public List<SettingsDataModel.Parameter> ServiceSettings { get; set; }

        /// <summary>
        /// Chapter 2 - Settings: Device information including serial numbers and installed options
        /// </summary>
        public SettingsDataModel.DeviceInfo DeviceInfo { get; set; }

        /// <summary>
        /// Chapter 3 - Band Settings: Collection of band allowance configurations
        /// </summary>
        public List<BandSettingsForm.BandData> BandLimits { get; set; }

        /// <summary>
        /// Chapter 5 - Memory Cells: Collection of memory channel configurations
        /// </summary>
        public List<MemoryCellsForm.MemoryCellData> MemoryChannels { get; set; }

        /// <summary>
        /// Chapter 6 - CW Memory: Collection of CW memory message configurations
        /// </summary>
        public List<CWMemoryForm.CWMemoryData> CWMessages { get; set; }

        /// <summary>
        /// Initializes a new instance of the WorkspaceDataModel class
        /// </summary>
        public WorkspaceDataModel()
        {
            // Every collection and DeviceInfo is non-null from construction on, so an empty
            // workspace is never null.
            ServiceSettings = new List<SettingsDataModel.Parameter>();
            DeviceInfo = new SettingsDataModel.DeviceInfo();
            BandLimits = new List<BandSettingsForm.BandData>();
            MemoryChannels = new List<MemoryCellsForm.MemoryCellData>();
            CWMessages = new List<CWMemoryForm.CWMemoryData>();
        }
    }
}
