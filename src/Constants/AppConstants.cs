/*
 * Shared constants for the application: its name and version, the relative paths of the settings
 * files under the configs folder, the default baud rate, grid row and header heights, a brown and
 * button colour palette, the list of supported baud rates, and two lists of menu numbers.
 */
namespace PasscodeGen.Constants
{
    public static class AppConstants
    {
        // 应用信息
        public const string AppName = "BRIMEVIA ONE Studio";
        public const string AppVersion = "V1.0.1";

        // 文件路径
        public const string ConfigsDirectory = "configs";
        /// <summary>
        /// These paths are relative, so they resolve against the process's current directory. They
        /// join folder and file with a backslash, the Windows separator, and each one sits inside
        /// ConfigsDirectory.
        /// </summary>
        public const string SettingsFileName = "configs\\settings.txt";
        public const string InstalledOptionsFileName = "configs\\installed_options.txt";
        public const string BandSettingsCacheFileName = "configs\\band_settings_cache.txt";

        // 默认值 - 通讯配置
        public const int DefaultBaudRate = 9600;

        // UI 尺寸
        public const int DefaultRowHeight = 30;  // 2x standard size
        public const int HeaderHeight = 40;      // 2x standard size
        public const int DefaultColumnHeaderFontSize = 9;  // Default header font size

        // 颜色定义
        public static readonly System.Drawing.Color PrimaryBrown = System.Drawing.Color.FromArgb(139, 115, 85);
        /// <summary>
        /// These are static readonly rather than const because C# cannot declare a Color struct as
        /// a constant. Each one is a fully opaque RGB colour.
        /// </summary>
        public static readonly System.Drawing.Color LightBrown = System.Drawing.Color.FromArgb(160, 140, 110);
        public static readonly System.Drawing.Color DarkBrown = System.Drawing.Color.FromArgb(100, 80, 60);
        public static readonly System.Drawing.Color ContentBackground = System.Drawing.Color.FromArgb(248, 248, 248);
        public static readonly System.Drawing.Color HeaderBackground = System.Drawing.Color.FromArgb(200, 200, 200);
        public static readonly System.Drawing.Color ButtonBlue = System.Drawing.Color.FromArgb(0, 123, 255);
        public static readonly System.Drawing.Color ButtonGray = System.Drawing.Color.FromArgb(108, 117, 125);
        public static readonly System.Drawing.Color ButtonGreen = System.Drawing.Color.FromArgb(40, 167, 69);
        public static readonly System.Drawing.Color ButtonRed = System.Drawing.Color.FromArgb(220, 53, 69);

        // 支持的波特率列表
        public static readonly int[] BaudRates = { 4800, 9600, 19200, 38400, 57600, 115200 };

        // 菜单类型定义 - 支持小数格式的菜单
        public static readonly int[] FloatingPointMenus = { 23, 27, 29 };

        // 仅文件上传页Menu - 选项来自收款文件，不可通过DB全码表维护
        public static readonly int[] FileOnlyMenus = { 75, 80 };
    }
}
