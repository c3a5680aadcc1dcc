/*
 * Holds the launcher's settings as a tree of plain classes with public getters and setters: Config
 * owns one object per section, and sections own their nested settings. Every section and nested
 * object starts as a fresh instance, and every string array starts empty, so a tree built with new
 * Config() has no null branches until a caller assigns one. Config.Default returns a filled-in
 * tree, but several property initialisers in the section classes hold other values than it does.
 * Code that starts from new Config() and code that starts from Config.Default therefore see
 * different settings. Logger.FromConfig reads the Logging section.
 */
namespace BraleDex
{
    public class Config
    {
        public ServerConfig Server { get; set; } = new ServerConfig();
        public AppConfig App { get; set; } = new AppConfig();
        public GameConfig Game { get; set; } = new GameConfig();
        public UpdateConfig Update { get; set; } = new UpdateConfig();
        public UIConfig UI { get; set; } = new UIConfig();
        public LoggingConfig Logging { get; set; } = new LoggingConfig();
        public SecurityConfig Security { get; set; } = new SecurityConfig();
        public PerformanceConfig Performance { get; set; } = new PerformanceConfig();

        /// <summary>
        /// Expression-bodied, so every read builds a new tree, and a caller may change the returned
        /// object without affecting the next caller of Default. Values left out of this initialiser
        /// keep their property initialisers: Game.InstallPath stays empty, and
        /// Game.MinimizeOnLaunch and Game.RestoreOnExit stay true.
        /// </summary>
        public static Config Default => new Config
        {
            Server = new ServerConfig
            {
                BaseUrl = "https://launcher.gameserver.example",
                ManifestUrl = "https://launcher.gameserver.example/files/patch-manifest.json",
                FilesBaseUrl = "https://launcher.gameserver.example/files/",
                ContentUrl = "https://launcher.gameserver.example/content",
                ApiUrl = "https://launcher.gameserver.example/api/",
                Name = "Serenity: Pride Reforged",
                Website = "https://gameserver.example",
                SupportEmail = "support@gameserver.example",
                Discord = "https://discord.gg/example"
            },
            App = new AppConfig
            {
                Name = "Serenity Launcher",
                Version = "2.0.0",
                BuildNumber = "100",
                Author = "braratia",
                Window = new WindowConfig
                {
                    Width = 1400,
                    Height = 800,
                    Resizable = false,
                    Maximizable = false,
                    Center = true,
                    Show = false
                },
                AutoUpdate = new AutoUpdateConfig
                {
                    Enabled = true,
                    CheckInterval = 3600000, // 1 hour
                    Channel = "stable",
                    FeedUrl = "https://launcher.gameserver.example/files/launcher-updates/",
                    AllowPrerelease = false,
                    AllowDowngrade = false,
                    LauncherUpdateUrl = "https://launcher.gameserver.example/files/launcher-updates/launcher-update.json",
                    CheckOnStartup = true,
                    ShowNotification = true,
                    AutoInstall = false
                }
            },
            Game = new GameConfig
            {
                Executable = "System/l2.exe",
                Folder = "Serenity Pride Reforged",
                ProcessName = "l2.exe",
                Arguments = new[] { "-lang", "en" },
                WorkingDirectory = "./Serenity Pride Reforged",
                AutoRestart = new AutoRestartConfig
                {
                    Enabled = false,
                    MaxAttempts = 3,
                    Delay = 5000
                }
            },
            Update = new UpdateConfig
            {
                CheckInterval = 30000,
                RetryAttempts = 3,
                Timeout = 30000,
                ConcurrentDownloads = 3,
                ChunkSize = 1024 * 1024, // 1MB
                VerifyChecksums = true,
                BackupFiles = false,
                DeltaUpdates = new DeltaUpdatesConfig
                {
                    Enabled = true,
                    Threshold = 0.5
                }
            },
            UI = new UIConfig
            {
                NewsRotationInterval = 5000,
                ProgressUpdateInterval = 100,
                Animations = new AnimationsConfig
                {
                    Enabled = true,
                    Duration = 300
                },
                Themes = new ThemesConfig
                {
                    Default = "dark",
                    Available = new[] { "dark", "light" }
                }
            },
            Logging = new LoggingConfig
            {
                Level = "info",
                File = new FileLoggingConfig
                {
                    Enabled = false,
                    Path = "./logs/launcher.log",
                    MaxSize = "10MB",
                    MaxFiles = 5
                },
                Console = new ConsoleLoggingConfig
                {
                    Enabled = false
                }
            },
            Security = new SecurityConfig
            {
                ChecksumAlgorithm = "sha256",
                VerifySignatures = true,
                AllowedDomains = new[] { "launcher.gameserver.example" },
                MaxFileSize = 1024 * 1024 * 1024 // 1GB
            },
            Performance = new PerformanceConfig
            {
                MaxMemoryUsage = 512 * 1024 * 1024, // 512MB
                EnableHardwareAcceleration = true,
                ThrottleDownloads = true,
                MaxConcurrentProcesses = 2
            }
        };
    }

    /// <summary>
    /// All fields start empty, so a tree from new Config() has no server addresses until they are
    /// filled in.
    /// </summary>
    public class ServerConfig
    {
        public string BaseUrl { get; set; } = "";
        public string ManifestUrl { get; set; } = "";
        public string FilesBaseUrl { get; set; } = "";
        /// <summary>
        /// In Config.Default this address has no trailing slash, unlike FilesBaseUrl and ApiUrl.
        /// ContentService puts a slash before each file name it appends to its content address, so
        /// a value ending in a slash would produce a double slash.
        /// </summary>
        public string ContentUrl { get; set; } = "";
        public string ApiUrl { get; set; } = "";
        public string Name { get; set; } = "";
        public string Website { get; set; } = "";
        public string SupportEmail { get; set; } = "";
        public string Discord { get; set; } = "";
    }

    public class AppConfig
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string BuildNumber { get; set; } = "";
        public string Author { get; set; } = "";
        public WindowConfig Window { get; set; } = new WindowConfig();
        public AutoUpdateConfig AutoUpdate { get; set; } = new AutoUpdateConfig();
    }

    /// <summary>
    /// These initialisers match Config.Default's window values (1400 by 800, fixed size, centred,
    /// Show false), so both starting points give the same window settings.
    /// </summary>
    public class WindowConfig
    {
        public int Width { get; set; } = 1400;
        public int Height { get; set; } = 800;
        public bool Resizable { get; set; } = false;
        public bool Maximizable { get; set; } = false;
        public bool Center { get; set; } = true;
        public bool Show { get; set; } = false;
    }

    /// <summary>
    /// These initialisers match Config.Default except FeedUrl and LauncherUpdateUrl, which start
    /// empty here.
    /// </summary>
    public class AutoUpdateConfig
    {
        public bool Enabled { get; set; } = true;
        public int CheckInterval { get; set; } = 3600000; // 1 hour
        public string Channel { get; set; } = "stable";
        public string FeedUrl { get; set; } = "";
        public bool AllowPrerelease { get; set; } = false;
        public bool AllowDowngrade { get; set; } = false;
        public string LauncherUpdateUrl { get; set; } = "";
        public bool CheckOnStartup { get; set; } = true;
        public bool ShowNotification { get; set; } = true;
        public bool AutoInstall { get; set; } = false;
    }

    /// <summary>
    /// Executable and ProcessName are separate strings. In Config.Default one is a path with a
    /// subfolder and the other is the bare file name, so changing one does not change the other.
    /// </summary>
    public class GameConfig
    {
        public string Executable { get; set; } = "";
        public string Folder { get; set; } = "";
        /// <summary>
        /// Config.Default does not set this, so it is empty in both starting points.
        /// </summary>
        public string InstallPath { get; set; } = "";
        public string ProcessName { get; set; } = "";
        /// <summary>
        /// Starts as an empty array rather than null. Config.Default supplies two entries, a flag
        /// followed by its value.
        /// </summary>
        public string[] Arguments { get; set; } = new string[0];
        public string WorkingDirectory { get; set; } = "";
        public AutoRestartConfig AutoRestart { get; set; } = new AutoRestartConfig();
        /// <summary>
        /// True in both starting points, because Config.Default sets neither this nor
        /// RestoreOnExit.
        /// </summary>
        public bool MinimizeOnLaunch { get; set; } = true;
        public bool RestoreOnExit { get; set; } = true;
    }

    /// <summary>
    /// Enabled starts true here but Config.Default sets it false, so it is on only in trees built
    /// with new Config().
    /// </summary>
    public class AutoRestartConfig
    {
        public bool Enabled { get; set; } = true;
        public int MaxAttempts { get; set; } = 3;
        public int Delay { get; set; } = 5000;
    }

    /// <summary>
    /// VerifyChecksums and BackupFiles start opposite to Config.Default: false and true here, true
    /// and false there. The numeric settings agree in both.
    /// </summary>
    public class UpdateConfig
    {
        public int CheckInterval { get; set; } = 30000;
        public int RetryAttempts { get; set; } = 3;
        public int Timeout { get; set; } = 30000;
        public int ConcurrentDownloads { get; set; } = 3;
        /// <summary>
        /// 1048576 is 1024 × 1024, the same value Config.Default writes as a product.
        /// </summary>
        public int ChunkSize { get; set; } = 1048576;
        public bool VerifyChecksums { get; set; } = false;
        public bool BackupFiles { get; set; } = true;
        public DeltaUpdatesConfig DeltaUpdates { get; set; } = new DeltaUpdatesConfig();
    }

    public class DeltaUpdatesConfig
    {
        public bool Enabled { get; set; } = true;
        public double Threshold { get; set; } = 0.5;
    }

    public class UIConfig
    {
        public int NewsRotationInterval { get; set; } = 5000;
        public int ProgressUpdateInterval { get; set; } = 100;
        public AnimationsConfig Animations { get; set; } = new AnimationsConfig();
        public ThemesConfig Themes { get; set; } = new ThemesConfig();
    }

    public class AnimationsConfig
    {
        public bool Enabled { get; set; } = true;
        public int Duration { get; set; } = 300;
    }

    /// <summary>
    /// Available starts empty here; only Config.Default fills it, with "dark" and "light".
    /// </summary>
    public class ThemesConfig
    {
        public string Default { get; set; } = "dark";
        public string[] Available { get; set; } = new string[0];
    }

    /// <summary>
    /// Logger.FromConfig reads File.Path, File.Enabled and Console.Enabled from this section.
    /// </summary>
    public class LoggingConfig
    {
        public string Level { get; set; } = "info";
        public FileLoggingConfig File { get; set; } = new FileLoggingConfig();
        public ConsoleLoggingConfig Console { get; set; } = new ConsoleLoggingConfig();
    }

    /// <summary>
    /// Enabled starts true here but false in Config.Default, and the same holds for
    /// ConsoleLoggingConfig.Enabled. A Logger built by Logger.FromConfig from Config.Default's
    /// Logging section writes neither to the console nor to a file. One built from a new
    /// LoggingConfig writes to both, with its empty Path replaced by the default location.
    /// </summary>
    public class FileLoggingConfig
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// An empty value makes Logger.FromConfig use its default location. A relative value such
        /// as Config.Default's resolves against the process's current directory.
        /// </summary>
        public string Path { get; set; } = "";
        public string MaxSize { get; set; } = "10MB";
        public int MaxFiles { get; set; } = 5;
    }

    public class ConsoleLoggingConfig
    {
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// AllowedDomains starts empty; Config.Default fills it with one host name.
    /// </summary>
    public class SecurityConfig
    {
        public string ChecksumAlgorithm { get; set; } = "sha256";
        public bool VerifySignatures { get; set; } = true;
        public string[] AllowedDomains { get; set; } = new string[0];
        /// <summary>
        /// 1024 × 1024 × 1024 = 1073741824 is computed in int, whose maximum is 2147483647, and
        /// then widened to long. A limit of 2 GB or more needs a long operand such as 2L, or the
        /// constant overflows and fails to compile.
        /// </summary>
        public long MaxFileSize { get; set; } = 1024 * 1024 * 1024; // 1GB
    }

    public class PerformanceConfig
    {
        /// <summary>
        /// 512 × 1024 × 1024 = 536870912 bytes, an int product widened to long; raising it follows
        /// the same int limit as MaxFileSize.
        /// </summary>
        public long MaxMemoryUsage { get; set; } = 512 * 1024 * 1024; // 512MB
        public bool EnableHardwareAcceleration { get; set; } = true;
        public bool ThrottleDownloads { get; set; } = true;
        public int MaxConcurrentProcesses { get; set; } = 2;
    }
}
