using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Newtonsoft.Json;

namespace BraleDex
{
    /// <summary>
    /// Updates the launcher itself. CheckForUpdatesAsync reads launcher-update.json from the
    /// configured URL; DownloadAndInstallUpdateAsync downloads the new launcher's zip into a temp
    /// folder, checks its SHA-256, extracts it to a staging folder and writes restart_launcher.bat,
    /// which SplashScreen starts to copy the staged files over this folder once the launcher has
    /// exited.
    /// </summary>
    public class LauncherUpdateManager
    {
        private readonly Logger _logger;
        private readonly string _updateUrl;
        private readonly HttpClient _httpClient = new HttpClient();

        public event EventHandler<LauncherUpdateProgressEventArgs>? UpdateProgress;
        public event EventHandler<LauncherUpdateEventArgs>? UpdateCompleted;
        public event EventHandler<LauncherUpdateErrorEventArgs>? UpdateError;

        public LauncherUpdateManager(Logger logger, string updateUrl)
        {
            _logger = logger;
            _updateUrl = updateUrl;
        }

        /// <summary>
        /// Returns the published update when its version is newer than this assembly's version
        /// (the Version of the build file), else null. A failed request or unreadable JSON is
        /// logged and rethrown.
        /// </summary>
        public async Task<LauncherUpdateInfo?> CheckForUpdatesAsync()
        {
            try
            {
                _logger.Update($"Checking for launcher updates at {_updateUrl}");
                var json = await _httpClient.GetStringAsync(_updateUrl);
                var updateInfo = JsonConvert.DeserializeObject<LauncherUpdateInfo>(json);
                var currentVersion = typeof(LauncherUpdateManager).Assembly.GetName().Version;

                if (updateInfo != null && Version.TryParse(updateInfo.Version, out var latestVersion) && latestVersion > currentVersion)
                {
                    _logger.Update($"Launcher update {updateInfo.Version} is available (current {currentVersion})");
                    return updateInfo;
                }

                _logger.Update($"Launcher is up to date (current {currentVersion})");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to check for launcher updates", ex);
                throw;
            }
        }

        /// <summary>
        /// Raises UpdateCompleted and returns true once the update is staged and the restart
        /// script written; on any failure raises UpdateError and returns false.
        /// </summary>
        public async Task<bool> DownloadAndInstallUpdateAsync(LauncherUpdateInfo updateInfo)
        {
            try
            {
                // The name matches App.CleanupTempFolders' "*Serenity*Launcher*" pattern, so the
                // folder is swept once it is an hour old.
                var tempDir = Path.Combine(Path.GetTempPath(), $"SerenityLauncher_Update_{Guid.NewGuid():N}");
                var zipPath = Path.Combine(tempDir, "update.zip");
                var stagingDir = Path.Combine(tempDir, "staging");
                Directory.CreateDirectory(tempDir);

                _logger.Download($"Downloading launcher {updateInfo.Version} from {updateInfo.DownloadUrl}");
                OnUpdateProgress(0, "Downloading update...");
                using (var response = await _httpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var totalBytes = response.Content.Headers.ContentLength ?? updateInfo.FileSize;
                    long downloadedBytes = 0;

                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
                    var progressStream = new ProgressTrackingStream(stream, bytesRead =>
                    {
                        downloadedBytes += bytesRead;
                        if (totalBytes > 0)
                        {
                            // The download fills the bar to 80; verifying, extracting and the
                            // restart script take it to 100.
                            OnUpdateProgress((int)(downloadedBytes * 80 / totalBytes), $"Downloading update... {downloadedBytes * 100 / totalBytes}%");
                        }
                    });
                    await progressStream.CopyToAsync(fileStream);
                }

                if (!string.IsNullOrEmpty(updateInfo.Checksum))
                {
                    OnUpdateProgress(85, "Verifying update...");
                    var actualChecksum = await UpdateManager.CalculateChecksumAsync(zipPath);
                    if (actualChecksum != updateInfo.Checksum)
                    {
                        throw new InvalidDataException($"Checksum mismatch: expected {updateInfo.Checksum}, got {actualChecksum}");
                    }
                }

                OnUpdateProgress(90, "Extracting update...");
                ZipFile.ExtractToDirectory(zipPath, stagingDir);

                OnUpdateProgress(95, "Preparing restart...");
                WriteRestartScript(stagingDir);

                _logger.Update($"Launcher update {updateInfo.Version} staged in {stagingDir}");
                OnUpdateProgress(100, "Update installed");
                UpdateCompleted?.Invoke(this, new LauncherUpdateEventArgs(updateInfo));
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Launcher update failed", ex);
                UpdateError?.Invoke(this, new LauncherUpdateErrorEventArgs(ex.Message, ex));
                return false;
            }
        }

        /// <summary>
        /// The script waits until this process has exited, copies the staged files over the
        /// launcher's folder, starts the launcher again and deletes itself.
        /// </summary>
        private void WriteRestartScript(string stagingDir)
        {
            var launcherDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            var processId = Environment.ProcessId;
            var script = string.Join("\r\n",
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {processId}\" 2>NUL | find \"{processId}\" >NUL",
                "if not errorlevel 1 (",
                "    timeout /t 1 /nobreak >NUL",
                "    goto wait",
                ")",
                $"xcopy \"{stagingDir}\\*\" \"{launcherDir}\" /E /Y /I /Q >NUL",
                $"start \"\" \"{Environment.ProcessPath}\"",
                "(goto) 2>NUL & del \"%~f0\"");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restart_launcher.bat"), script);
        }

        private void OnUpdateProgress(int progress, string message)
        {
            UpdateProgress?.Invoke(this, new LauncherUpdateProgressEventArgs(progress, message));
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }

    public class LauncherUpdateEventArgs : EventArgs
    {
        public LauncherUpdateInfo UpdateInfo { get; }

        public LauncherUpdateEventArgs(LauncherUpdateInfo updateInfo)
        {
            UpdateInfo = updateInfo;
        }
    }

    public class LauncherUpdateProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as passed; no range is enforced here, so listeners must not assume a bounded
        /// percentage.
        /// </summary>
        public int Progress { get; }
        public string Message { get; }

        public LauncherUpdateProgressEventArgs(int progress, string message)
        {
            Progress = progress;
            Message = message;
        }
    }

    public class LauncherUpdateErrorEventArgs : EventArgs
    {
        public string Message { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Neither argument is checked, so Message or Exception may be null.
        /// </summary>
        public LauncherUpdateErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }
    }
}
