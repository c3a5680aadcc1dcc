/*
 * Writes one timestamped, tagged line per call to the console, to an appended log file, to both or
 * to neither, according to two flags fixed at construction. The public methods differ only in the
 * tag they pass to LogMessage and in how they join extra text onto the message. FromConfig builds
 * a Logger from a LoggingConfig and fills gaps with the default path and with both outputs turned
 * on.
 */
using System.IO;

namespace BraleDex
{
    public class Logger
    {
        private readonly string _logFilePath;
        private readonly bool _fileLoggingEnabled;
        private readonly bool _consoleLoggingEnabled;

        /// <summary>
        /// A null path selects the default file under local application data. The log directory is
        /// created only when file logging is on, and a failure there is not caught, so the
        /// constructor throws.
        /// </summary>
        public Logger(string? logFilePath = null, bool fileLoggingEnabled = true, bool consoleLoggingEnabled = true)
        {
            _logFilePath = logFilePath ?? GetDefaultLogPath();
            _fileLoggingEnabled = fileLoggingEnabled;
            _consoleLoggingEnabled = consoleLoggingEnabled;

            if (_fileLoggingEnabled)
            {
                var logDir = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
            }
        }

        private static string GetDefaultLogPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "SerenityLauncher", "logs", "launcher.log");
        }

        /// <summary>
        /// A null config, an empty path, or a missing File or Console section each fall back to the
        /// defaults: the default path and output turned on. With Config.Default's Logging section
        /// both flags are false, so the result writes nothing.
        /// </summary>
        public static Logger FromConfig(LoggingConfig? config = null)
        {
            if (config == null)
            {
                return new Logger();
            }

            var logPath = string.IsNullOrEmpty(config.File?.Path) 
                ? GetDefaultLogPath() 
                : config.File.Path;

            var fileEnabled = config.File?.Enabled ?? true;
            var consoleEnabled = config.Console?.Enabled ?? true;

            return new Logger(logPath, fileEnabled, consoleEnabled);
        }

        public void Startup(string message)
        {
            LogMessage("[STARTUP]", message);
        }

        public void Info(string message)
        {
            LogMessage("[INFO]", message);
        }

        public void Warning(string message)
        {
            LogMessage("[WARNING]", message);
        }

        /// <summary>
        /// Only the exception's Message is added, after " - ", so its type, stack trace and inner
        /// exceptions are not logged.
        /// </summary>
        public void Error(string message, Exception? exception = null)
        {
            var fullMessage = exception != null ? $"{message} - {exception.Message}" : message;
            LogMessage("[ERROR]", fullMessage);
        }

        public void Debug(string message)
        {
            LogMessage("[DEBUG]", message);
        }

        /// <summary>
        /// The context becomes text through its ToString, called by the interpolation.
        /// </summary>
        public void TrackError(Exception error, object? context = null)
        {
            var contextStr = context != null ? $" Context: {context}" : "";
            LogMessage("[TRACKED_ERROR]", $"{error.Message}{contextStr}");
        }

        public void GameLaunch(string message)
        {
            LogMessage("[GAME_LAUNCH]", message);
        }

        public void Update(string message)
        {
            LogMessage("[UPDATE]", message);
        }

        public void Download(string message)
        {
            LogMessage("[DOWNLOAD]", message);
        }

        public void Network(string message)
        {
            LogMessage("[NETWORK]", message);
        }

        public void Security(string message)
        {
            LogMessage("[SECURITY]", message);
        }

        public void Performance(string message)
        {
            LogMessage("[PERFORMANCE]", message);
        }

        /// <summary>
        /// A null or empty details string leaves out the " Details: " suffix entirely; SystemEvent
        /// below does the same.
        /// </summary>
        public void UserAction(string action, string? details = null)
        {
            var detailsStr = !string.IsNullOrEmpty(details) ? $" Details: {details}" : "";
            LogMessage("[USER_ACTION]", $"{action}{detailsStr}");
        }

        public void SystemEvent(string eventName, string? details = null)
        {
            var detailsStr = !string.IsNullOrEmpty(details) ? $" Details: {details}" : "";
            LogMessage("[SYSTEM_EVENT]", $"{eventName}{detailsStr}");
        }

        public void Cleanup()
        {
            LogMessage("[CLEANUP]", "Logger cleanup completed");
        }

        /// <summary>
        /// Each line is the local time to the second in year-month-day hours:minutes:seconds order,
        /// then the tag, then the message, separated by single spaces. The console gets the line
        /// first, so it still appears there when the file write fails.
        /// </summary>
        private void LogMessage(string level, string message)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var logEntry = $"{timestamp} {level} {message}";

            if (_consoleLoggingEnabled)
            {
                Console.WriteLine(logEntry);
            }

            if (_fileLoggingEnabled)
            {
                try
                {
                    // Each call opens, appends to and closes the file, creating the file if it is
                    // missing. The directory is not recreated here, so if it is removed after
                    // construction, lines are dropped without notice.
                    File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
                }
                catch
                {
                    // Ignore file logging errors to prevent app crashes
                }
            }
        }
    }
}
