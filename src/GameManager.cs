/*
 * Launches, supervises and maintains one external game process on behalf of a launcher UI.
 * Validation, repair and update work is handed to an UpdateManager created in the constructor, and
 * its events are re-raised from this object so subscribers only need to attach here.
 * LaunchGameWithValidationAsync validates the files, repairs the missing and corrupted paths once,
 * validates again and then calls LaunchGameAsync. That method starts the executable elevated and
 * passes the Process to a one-second polling monitor and to an Exited handler that may relaunch
 * it. These paths share _gameProcess, _isRunning and _restartAttempts, and most public methods
 * report failures through GameError and a false or failed result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Security.Principal;

namespace BraleDex
{
    /// <summary>
    /// Exposes a Dispose method but does not implement IDisposable, so an owner has to call Dispose
    /// itself rather than rely on a using statement.
    /// </summary>
    public class GameManager
    {
        /// <summary>
        /// Read fresh on every call for the install path, executable, arguments, process name and
        /// auto-restart settings, so changes made to it apply from the next call on.
        /// </summary>
        private readonly Config _config;
        private readonly Logger _logger;
        /// <summary>
        /// Created and owned by this object, and released in Dispose.
        /// </summary>
        private readonly UpdateManager _updateManager;
        /// <summary>
        /// The most recently started game Process. It is null before the first launch and after a
        /// failed start, and it is replaced on each new launch.
        /// </summary>
        private Process? _gameProcess;
        /// <summary>
        /// Counts auto-restarts since the last launch that was not one; LaunchGameAsync resets it to
        /// 0 on every such start.
        /// </summary>
        private int _restartAttempts = 0;
        /// <summary>
        /// Set only after a successful Start and cleared on exit, stop or failure. The monitor loop
        /// keeps polling only while it is true. IsGameRunning does not read it and asks the Process
        /// instead.
        /// </summary>
        private bool _isRunning = false;

        /// <summary>
        /// Invoked synchronously on whatever thread raises them, which includes the thread-pool
        /// threads of the Exited handler and the monitor task, so UI subscribers may need to
        /// marshal.
        /// </summary>
        public event EventHandler<GameStatusEventArgs>? GameStatusChanged;
        public event EventHandler<GameErrorEventArgs>? GameError;
        /// <summary>
        /// This event and the three after it re-raise UpdateManager events with this GameManager as
        /// sender and pass the original args object through unchanged.
        /// </summary>
        public event EventHandler<ValidationProgressEventArgs>? ValidationProgressChanged;
        public event EventHandler<ValidationStatusEventArgs>? ValidationStatusChanged;
        public event EventHandler<UpdateProgressEventArgs>? UpdateProgressChanged;
        public event EventHandler<UpdateStatusEventArgs>? UpdateStatusChanged;

        /// <summary>
        /// Both launch methods use this to treat a second launch as a no-op that still returns
        /// true.
        /// </summary>
        public bool IsGameRunning => _gameProcess != null && !_gameProcess.HasExited;

        /// <summary>
        /// Gets the launcher directory - where the launcher executable is located
        /// </summary>
        private string GetExecutableDirectory()
        {
            // Get the directory where the current executable (launcher) is located
            var launcherDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            // If we're running from a temporary location (like during updates), use the process path
            if (launcherDir?.Contains("Temp") == true || launcherDir?.Contains("AppData") == true)
            {
                // MainModule gives the path of the running host executable, which can differ from
                // the assembly's Location.
                launcherDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
            }
            
            // Ensure we return a non-null string
            return launcherDir ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Gets the game installation directory from config
        /// </summary>
        private string GetGameRootDirectory()
        {
            // Use the configured game folder path directly
            if (string.IsNullOrWhiteSpace(_config.Game.InstallPath))
            {
                // Launch, IsGameInstalled and GetGameDirectorySize all resolve the folder here.
                // LaunchGameAsync and GetGameDirectorySize catch this exception, but
                // IsGameInstalled lets it reach its caller.
                throw new InvalidOperationException("Game folder path (InstallPath) is not set. Please select a game folder first.");
            }
            
            // Returned exactly as configured, with no normalisation and no existence check.
            return _config.Game.InstallPath;
        }

        public GameManager(Config config, Logger logger)
        {
            _config = config;
            _logger = logger;
            // The UpdateManager gets the same config and logger instances, so both objects see the
            // same settings.
            _updateManager = new UpdateManager(config, logger);
            
            // Forward update manager events
            _updateManager.ValidationProgressChanged += (sender, e) => OnValidationProgressChanged(sender, e);
            _updateManager.ValidationStatusChanged += (sender, e) => OnValidationStatusChanged(sender, e);
            _updateManager.ProgressChanged += (sender, e) => OnUpdateProgressChanged(sender, e);
            _updateManager.StatusChanged += (sender, e) => OnUpdateStatusChanged(sender, e);
        }

        /// <summary>
        /// Validates game files and launches the game if everything is valid
        /// </summary>
        public async Task<bool> LaunchGameWithValidationAsync()
        {
            try
            {
                // Checked before validation so that files are not validated or repaired under a
                // game that is running.
                if (IsGameRunning)
                {
                    _logger.GameLaunch("Game is already running");
                    return true;
                }

                _logger.GameLaunch("Starting game launch with validation...");
                OnGameStatusChanged("Validating game files...");

                // First validate game files
                var validationResult = await _updateManager.ValidateGameFilesAsync();
                
                // A failed validation triggers a single repair of the missing paths followed by
                // the corrupted ones. There is no second repair if the re-validation also fails.
                if (!validationResult.IsValid)
                {
                    _logger.GameLaunch($"Game files validation failed: {validationResult.ErrorMessage}");
                    OnGameStatusChanged("Game files need repair...");

                    // Try to repair the files
                    var repairResult = await _updateManager.RepairGameFilesAsync(
                        validationResult.MissingFilePaths.Concat(validationResult.CorruptedFilePaths).ToList());

                    // A failed repair stops the launch before any re-validation.
                    if (!repairResult.Success)
                    {
                        _logger.Error($"Failed to repair game files: {repairResult.ErrorMessage}");
                        OnGameError($"Failed to repair game files: {repairResult.ErrorMessage}");
                        return false;
                    }

                    // Re-validate after repair
                    validationResult = await _updateManager.ValidateGameFilesAsync();
                    // The second validation decides the outcome. If repair reported success but
                    // files still fail, the launch is abandoned.
                    if (!validationResult.IsValid)
                    {
                        _logger.Error("Game files still invalid after repair");
                        OnGameError("Game files still invalid after repair");
                        return false;
                    }
                }

                // Both the path where files were valid at once and the path where they were
                // repaired reach this point.
                _logger.GameLaunch("Game files validated successfully");
                OnGameStatusChanged("Game files validated, launching...");

                // Launch the game
                return await LaunchGameAsync();
            }
            catch (Exception ex)
            {
                // LaunchGameAsync catches its own exceptions, so this handler mainly covers
                // exceptions thrown by the UpdateManager calls.
                _logger.Error("Error during game launch with validation", ex);
                OnGameError($"Error during game launch: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Validates game files only
        /// </summary>
        public async Task<ValidationResult> ValidateGameFilesAsync()
        {
            // Unlike the launch path, this method only reports results and never repairs.
            try
            {
                _logger.GameLaunch("Validating game files...");
                OnGameStatusChanged("Validating game files...");

                var result = await _updateManager.ValidateGameFilesAsync();

                // For example, with 120 files where one is missing and one is corrupted, the
                // failure branch reports "Validation failed: 1 missing, 1 corrupted files" rather
                // than a valid/total count.
                if (result.IsValid)
                {
                    _logger.GameLaunch("Game files validation completed successfully");
                    OnGameStatusChanged($"Game files are valid ({result.ValidFiles}/{result.TotalFiles} files)");
                }
                else
                {
                    _logger.GameLaunch($"Game files validation failed: {result.ErrorMessage}");
                    OnGameStatusChanged($"Validation failed: {result.MissingFiles} missing, {result.CorruptedFiles} corrupted files");
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("Error validating game files", ex);
                OnGameError($"Error validating game files: {ex.Message}");
                // The fallback result sets only IsValid and ErrorMessage. Its counts and path
                // lists keep whatever defaults ValidationResult declares.
                return new ValidationResult { IsValid = false, ErrorMessage = $"Validation error: {ex.Message}" };
            }
        }

        /// <summary>
        /// Repairs game files
        /// </summary>
        public async Task<RepairResult> RepairGameFilesAsync(List<string> filesToRepair)
        {
            // filesToRepair.Count is read inside the try, so a null list becomes a
            // NullReferenceException that is returned as a failed RepairResult.
            try
            {
                _logger.GameLaunch($"Repairing {filesToRepair.Count} game files...");
                OnGameStatusChanged($"Repairing {filesToRepair.Count} files...");

                var result = await _updateManager.RepairGameFilesAsync(filesToRepair);

                if (result.Success)
                {
                    _logger.GameLaunch("Game files repair completed successfully");
                    OnGameStatusChanged($"Game files repaired successfully ({result.RepairedFiles} files)");
                }
                else
                {
                    _logger.GameLaunch($"Game files repair failed: {result.ErrorMessage}");
                    OnGameStatusChanged($"Repair failed: {result.FailedFiles} files failed");
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("Error repairing game files", ex);
                OnGameError($"Error repairing game files: {ex.Message}");
                // As with validation, only Success and ErrorMessage are set on this fallback
                // result.
                return new RepairResult { Success = false, ErrorMessage = $"Repair error: {ex.Message}" };
            }
        }

        /// <summary>
        /// Checks for updates using the update manager
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            // Returns false both when the game is up to date and when the check throws. Callers
            // that need to tell these apart must watch GameError.
            try
            {
                _logger.GameLaunch("Checking for game updates...");
                OnGameStatusChanged("Checking for updates...");

                bool hasUpdates = await _updateManager.CheckForUpdatesAsync();

                if (hasUpdates)
                {
                    _logger.GameLaunch("Game updates are available");
                    OnGameStatusChanged("Updates are available");
                }
                else
                {
                    _logger.GameLaunch("Game is up to date");
                    OnGameStatusChanged("Game is up to date");
                }

                return hasUpdates;
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking for updates", ex);
                OnGameError($"Error checking for updates: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Performs the update using the update manager
        /// </summary>
        public async Task<bool> PerformUpdateAsync()
        {
            try
            {
                _logger.GameLaunch("Starting game update...");
                OnGameStatusChanged("Starting update...");

                // Exceptions are caught below and turned into false, the same value as an update
                // that reports failure.
                bool success = await _updateManager.PerformUpdateAsync();

                if (success)
                {
                    _logger.GameLaunch("Game update completed successfully");
                    OnGameStatusChanged("Update completed successfully");
                }
                else
                {
                    _logger.GameLaunch("Game update failed");
                    OnGameStatusChanged("Update failed");
                }

                return success;
            }
            catch (Exception ex)
            {
                _logger.Error("Error performing update", ex);
                OnGameError($"Error performing update: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// isAutoRestart is true only when the Exited handler relaunches, which keeps the restart
        /// counter; every other successful start resets it to 0.
        /// </summary>
        public async Task<bool> LaunchGameAsync(bool isAutoRestart = false)
        {
            try
            {
                if (IsGameRunning)
                {
                    _logger.GameLaunch("Game is already running");
                    return true;
                }

                // Throws when no install folder is set; the catch below reports that as a launch
                // error.
                var gameRootDir = GetGameRootDirectory();
                // If Executable is a rooted path, Path.Combine returns it unchanged, so the file
                // check ignores the root folder while the root is still used as the working
                // directory.
                var gamePath = Path.Combine(gameRootDir, _config.Game.Executable);
                
                if (!File.Exists(gamePath))
                {
                    _logger.Error($"Game executable not found: {gamePath}");
                    OnGameError($"Game executable not found: {_config.Game.Executable}");
                    return false;
                }

                // Prepare game directory
                if (!Directory.Exists(gameRootDir))
                {
                    Directory.CreateDirectory(gameRootDir);
                }

                _logger.GameLaunch($"Launching game from: {gamePath}");
                // UseShellExecute must stay true for the runas verb to request elevation.
                OnGameStatusChanged("Launching game...");

                // Configure process start info - set working directory to game folder
                var startInfo = new ProcessStartInfo
                {
                    FileName = gamePath,
                    WorkingDirectory = gameRootDir,
                    UseShellExecute = true,
                    Verb = "runas", // Run as administrator
                    CreateNoWindow = false
                };

                // Add game arguments if any
                if (_config.Game.Arguments != null && _config.Game.Arguments.Length > 0)
                {
                    // Arguments are joined with single spaces and no quoting. For example, ["-a",
                    // "b c"] becomes "-a b c", which the game receives as three tokens.
                    startInfo.Arguments = string.Join(" ", _config.Game.Arguments);
                }

                // The previous game's Process is released before it is replaced.
                _gameProcess?.Dispose();
                // EnableRaisingEvents must be true for the Exited event to fire at all.
                _gameProcess = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };

                // A fresh pair of handlers is attached to each new Process, because the old
                // Process was disposed just above.
                _gameProcess.Exited += OnGameProcessExited;
                _gameProcess.ErrorDataReceived += OnGameProcessError;

                // When Start returns true the flags are set before the monitor task starts,
                // because the monitor loop stops at once if _isRunning is still false.
                if (_gameProcess.Start())
                {
                    _isRunning = true;
                    if (!isAutoRestart)
                    {
                        _restartAttempts = 0;
                    }
                    
                    _logger.GameLaunch("Game launched successfully");
                    OnGameStatusChanged("Game is running");

                    // Monitor game process
                    _ = Task.Run(MonitorGameProcessAsync);
                    
                    // Small delay to ensure process is properly started and monitored
                    await Task.Delay(100);
                    
                    return true;
                }
                else
                {
                    // If the process did not start, the UAC prompt was likely cancelled
                    _gameProcess?.Dispose();
                    // Nulling the field makes IsGameRunning false, so the next launch is not
                    // mistaken for a game that is still running.
                    _gameProcess = null;
                    _isRunning = false;
                    
                    _logger.Error("Failed to start game process - User may have cancelled UAC prompt");
                    OnGameError("Game launch cancelled by user (UAC prompt was cancelled)");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Start throws when the elevation prompt is declined or the file cannot run. The
                // half-built Process is discarded so that IsGameRunning reads false.
                _gameProcess?.Dispose();
                _gameProcess = null;
                _isRunning = false;
                
                _logger.Error("Error launching game", ex);
                
                // Check if this is a UAC cancellation
                if (ex.Message.Contains("The operation was canceled by the user") || 
                    ex.Message.Contains("Access is denied") ||
                    ex.Message.Contains("The user canceled the operation"))
                {
                    // The cancellation branch is chosen by substring matching on the exception
                    // message text. Any other message is passed to GameError unchanged.
                    OnGameError("Game launch cancelled by user (UAC prompt was cancelled)");
                }
                else
                {
                    OnGameError($"Error launching game: {ex.Message}");
                }
                // Every failure path in this method returns false instead of throwing.
                return false;
            }
        }

        /// <summary>
        /// Returns false both when no tracked game is running and when stopping throws.
        /// </summary>
        public bool StopGame()
        {
            try
            {
                if (_gameProcess != null && !_gameProcess.HasExited)
                {
                    _logger.GameLaunch("Stopping game...");
                    OnGameStatusChanged("Stopping game...");

                    // OnGameProcessExited is detached first, so the kill is not auto-restarted.
                    // The result of WaitForExit is ignored, and _isRunning is cleared even if the
                    // 5 s wait runs out.
                    _gameProcess.Exited -= OnGameProcessExited;
                    // Kill ends only the tracked process. Other game processes are left to
                    // KillAllGameProcesses.
                    _gameProcess.Kill();
                    _gameProcess.WaitForExit(5000);

                    _isRunning = false;
                    _logger.GameLaunch("Game stopped");
                    OnGameStatusChanged("Game stopped");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Error stopping game", ex);
                OnGameError($"Error stopping game: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Declared async void as an event handler, so exceptions are caught inside because any
        /// that escaped would not reach a caller.
        /// </summary>
        private async void OnGameProcessExited(object? sender, EventArgs e)
        {
            try
            {
                _isRunning = false;
                _logger.GameLaunch($"Game process exited with code: {_gameProcess?.ExitCode}");
                OnGameStatusChanged("Game has exited");

                // Handle auto-restart
                if (_config.Game.AutoRestart.Enabled && _restartAttempts < _config.Game.AutoRestart.MaxAttempts)
                {
                    // With MaxAttempts 3 and every relaunch crashing, exits one to three relaunch
                    // with the counter at 1, 2 and 3. The fourth exit reaches the else branch and
                    // reports the limit.
                    _restartAttempts++;
                    _logger.GameLaunch($"Auto-restarting game (attempt {_restartAttempts}/{_config.Game.AutoRestart.MaxAttempts})");
                    OnGameStatusChanged($"Auto-restarting game (attempt {_restartAttempts}/{_config.Game.AutoRestart.MaxAttempts})");

                    // Delay is passed straight to Task.Delay, and the relaunch is awaited inside
                    // this handler.
                    await Task.Delay(_config.Game.AutoRestart.Delay);
                    await LaunchGameAsync(isAutoRestart: true);
                }
                else if (_restartAttempts >= _config.Game.AutoRestart.MaxAttempts)
                {
                    // This branch does not check Enabled, so it also fires when auto-restart is
                    // off and the counter is already at or above MaxAttempts, for example when
                    // MaxAttempts is 0.
                    _logger.GameLaunch("Maximum restart attempts reached");
                    OnGameError("Maximum restart attempts reached");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error handling game process exit", ex);
            }
        }

        private void OnGameProcessError(object? sender, DataReceivedEventArgs e)
        {
            // Null or empty data lines are ignored.
            if (!string.IsNullOrEmpty(e.Data))
            {
                _logger.Error($"Game process error: {e.Data}");
            }
        }

        /// <summary>
        /// Polls once a second until the game exits, _isRunning is cleared or the field becomes
        /// null. Relaunching is left to the Exited handler.
        /// </summary>
        private async Task MonitorGameProcessAsync()
        {
            try
            {
                // Check if game process is null (UAC was cancelled)
                if (_gameProcess == null)
                {
                    _logger.GameLaunch("Game process is null - monitoring cancelled (UAC was likely cancelled)");
                    return;
                }

                // The condition is re-read after each delay, so a StopGame or a failed relaunch in
                // the meantime ends the loop.
                while (_isRunning && _gameProcess != null && !_gameProcess.HasExited)
                {
                    await Task.Delay(1000);
                    
                    // Check if process is still responding
                    if (_gameProcess == null)
                    {
                        _logger.GameLaunch("Game process became null during monitoring - stopping");
                        return;
                    }
                    
                    if (!_gameProcess.HasExited)
                    {
                        try
                        {
                            // The value read here is discarded. Only an InvalidOperationException
                            // from the read produces the "not responding" status, and the loop
                            // then keeps polling.
                            _ = _gameProcess.Responding;
                        }
                        catch (InvalidOperationException)
                        {
                            _logger.GameLaunch("Game process is not responding");
                            OnGameStatusChanged("Game is not responding");
                        }
                        catch (Exception ex)
                        {
                            _logger.GameLaunch($"Error accessing game process: {ex.Message}");
                            // Any other exception ends monitoring, and _isRunning is left
                            // unchanged unless the field is null.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error monitoring game process", ex);
            }
            finally
            {
                // _isRunning is cleared here only when the Process reference is gone. After a
                // normal exit the Exited handler clears it.
                if (_gameProcess == null)
                {
                    _isRunning = false;
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no install folder is set, unlike the other query
        /// methods, which catch it.
        /// </summary>
        public bool IsGameInstalled()
        {
            var gameRootDir = GetGameRootDirectory();
            var gamePath = Path.Combine(gameRootDir, _config.Game.Executable);
            return File.Exists(gamePath);
        }

        /// <summary>
        /// Returns 0 for a missing folder, an unset path or any error, so a result of 0 does not
        /// tell an empty folder apart from a failure.
        /// </summary>
        public long GetGameDirectorySize()
        {
            try
            {
                var gameRootDir = GetGameRootDirectory();
                if (!Directory.Exists(gameRootDir))
                    return 0;

                var dir = new DirectoryInfo(gameRootDir);
                return GetDirectorySize(dir);
            }
            catch (Exception ex)
            {
                _logger.Error("Error calculating game directory size", ex);
                return 0;
            }
        }

        /// <summary>
        /// Sums file lengths recursively with no depth limit. If a folder fails partway through,
        /// the bytes counted so far in it are kept.
        /// </summary>
        private long GetDirectorySize(DirectoryInfo dir)
        {
            long size = 0;
            try
            {
                // Get files
                foreach (var file in dir.GetFiles())
                {
                    size += file.Length;
                }

                // Get subdirectories
                foreach (var subDir in dir.GetDirectories())
                {
                    size += GetDirectorySize(subDir);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed for each folder, so the parent still adds the
                // other subfolders' totals.
                _logger.Error($"Error calculating size for directory: {dir.FullName}", ex);
            }
            return size;
        }

        /// <summary>
        /// Returns an empty list rather than null when the lookup throws.
        /// </summary>
        public List<Process> GetRunningGameProcesses()
        {
            try
            {
                // GetProcessesByName expects the name without ".exe", so the extension of the
                // configured name ("l2.exe") is dropped. It matches every process of that name on
                // the machine. The caller owns the returned Process objects.
                return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_config.Game.ProcessName)).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting running game processes", ex);
                return new List<Process>();
            }
        }

        public void KillAllGameProcesses()
        {
            try
            {
                // Only processes that match the configured name are targeted, whether or not this
                // manager started them.
                var processes = GetRunningGameProcesses();
                foreach (var process in processes)
                {
                    try
                    {
                        // A failed Kill is logged and the loop moves on, so one inaccessible
                        // process does not stop the rest from being killed.
                        process.Kill();
                        _logger.GameLaunch($"Killed game process: {process.Id}");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error killing process {process.Id}", ex);
                    }
                    finally
                    {
                        // Each Process is disposed whether or not Kill succeeded, since this
                        // method owns the list it fetched.
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error killing all game processes", ex);
            }
        }

        /// <summary>
        /// Virtual so a subclass can intercept every status message before subscribers see it.
        /// </summary>
        protected virtual void OnGameStatusChanged(string status)
        {
            GameStatusChanged?.Invoke(this, new GameStatusEventArgs(status));
        }

        protected virtual void OnGameError(string error)
        {
            GameError?.Invoke(this, new GameErrorEventArgs(error));
        }

        /// <summary>
        /// The UpdateManager's sender argument is dropped and replaced by this GameManager.
        /// </summary>
        protected virtual void OnValidationProgressChanged(object? sender, ValidationProgressEventArgs e)
        {
            ValidationProgressChanged?.Invoke(this, e);
        }

        protected virtual void OnValidationStatusChanged(object? sender, ValidationStatusEventArgs e)
        {
            ValidationStatusChanged?.Invoke(this, e);
        }

        protected virtual void OnUpdateProgressChanged(object? sender, UpdateProgressEventArgs e)
        {
            UpdateProgressChanged?.Invoke(this, e);
        }

        protected virtual void OnUpdateStatusChanged(object? sender, UpdateStatusEventArgs e)
        {
            UpdateStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The tracked Process is disposed only if it has exited, so a running game is neither
        /// killed nor released here. The UpdateManager is disposed either way.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_gameProcess != null && _gameProcess.HasExited)
                {
                    _gameProcess.Dispose();
                }
                
                _updateManager?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error disposing game manager", ex);
            }
        }
    }


    /// <summary>
    /// Carries the human-readable status text built by GameManager for GameStatusChanged.
    /// </summary>
    public class GameStatusEventArgs : EventArgs
    {
        public string Status { get; }

        public GameStatusEventArgs(string status)
        {
            Status = status;
        }
    }

    /// <summary>
    /// Carries the message text raised through GameError, which may include an exception's Message.
    /// </summary>
    public class GameErrorEventArgs : EventArgs
    {
        public string Error { get; }

        public GameErrorEventArgs(string error)
        {
            Error = error;
        }
    }

    /// <summary>
    /// Launcher update information class for compatibility
    /// </summary>
    public class LauncherUpdateInfo
    {
        /// <summary>
        /// Each property maps to a camelCase JSON key through a Newtonsoft.Json attribute. Keys
        /// missing from the JSON leave the initial values shown, and ReleaseDate keeps DateTime's
        /// default.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("version")]
        public string Version { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("releaseNotes")]
        public string ReleaseNotes { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("mandatory")]
        public bool Mandatory { get; set; } = false;
        
        [Newtonsoft.Json.JsonProperty("checksum")]
        public string Checksum { get; set; } = string.Empty;
        
        [Newtonsoft.Json.JsonProperty("fileSize")]
        public long FileSize { get; set; } = 0;
        
        [Newtonsoft.Json.JsonProperty("releaseDate")]
        public DateTime ReleaseDate { get; set; }
    }
}
