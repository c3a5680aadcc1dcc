/*
 * Hosts the launcher's main window. On load it reads configuration and a per-user install-path
 * override, builds a GameManager and three optional services (each may stay null if its
 * constructor throws), then schedules an update check whose result decides whether the main button
 * downloads or launches. GameManager events reach handlers that marshal onto the UI thread and
 * turn status text and counts into the status line, badge and a progress bar sized as a fraction
 * of its container's width. The _updatesAvailable and _isDownloading flags are shared between the
 * check paths and the click handler. The install path is saved to a JSON file under local
 * application data so later runs skip the folder prompt, while navigation buttons swap pages in a
 * frame whose scrolling drives a footer overlay.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net.Http;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace BraleDex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null until InitializeLauncher creates it from the config, so the outer catch there must
        /// use a null-conditional call when the config or logger step is what failed.
        /// </summary>
        private Logger _logger;
        /// <summary>
        /// Shared configuration; its Game.InstallPath is overwritten by the per-user override and
        /// by folder selection, and GameManager is handed this object when constructed.
        /// </summary>
        private Config _config;
        /// <summary>
        /// Replaced outright when the user picks a new folder, so every event subscription made in
        /// InitializeLauncher has to be repeated in SelectGameFolder.
        /// </summary>
        private GameManager _gameManager;
        private LauncherUpdateManager _launcherUpdateManager;
        /// <summary>
        /// May remain null if its constructor throws; pages are still created with whatever value
        /// it holds.
        /// </summary>
        private ContentService _contentService;
        /// <summary>
        /// Used only through null-conditional calls, so a failed construction just means no
        /// notifications appear.
        /// </summary>
        private NotificationService _notificationService;
        /// <summary>
        /// Written by each update check; when true the main button downloads instead of launching.
        /// It is cleared after a successful download unless the follow-up check still finds
        /// updates.
        /// </summary>
        private bool _updatesAvailable = false;
        /// <summary>
        /// Re-entry guard for the download branch of LaunchGameButton_Click, reset in that method's
        /// finally block.
        /// </summary>
        private bool _isDownloading = false;

        public MainWindow()
        {
            InitializeComponent();
            Closing += MainWindow_Closing;
            
            // Initialization waits for Loaded so named controls and the progress bar's container
            // exist in the visual tree; InitializeLauncher must run before LoadHomePage because
            // the home page is handed the content service created there.
            Loaded += (s, e) =>
            {
                InitializeLauncher();
                // Load home page after everything is initialized
                LoadHomePage();
                // Update the visible path label
                UpdateGameFolderPathLabel();
            };
        }

        /// <summary>
        /// Runs when the window starts closing. e.Cancel is never set, so closing always proceeds,
        /// and any disposal exception is only logged.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                _logger.Info("Application closing - cleaning up resources...");
                
                // Dispose managers to clean up cache
                _gameManager?.Dispose();
                _launcherUpdateManager?.Dispose();
                _contentService?.Dispose();
                _notificationService?.Dispose();
                
                _logger.Info("Cleanup completed successfully");
            }
            catch (Exception ex)
            {
                _logger.Error("Error during cleanup", ex);
            }
        }

        /// <summary>
        /// Builds all long-lived state in a fixed order: configuration, logger, user override,
        /// GameManager, the three optional services, then the first status and delayed update
        /// check. The optional services are wrapped individually, so their failure only leaves the
        /// field null. Any other failure, including a GameManager constructor exception, falls
        /// through to the outer catch, which shows the full error with stack trace and leaves the
        /// window in a minimal state.
        /// </summary>
        private void InitializeLauncher()
        {
            try
            {
                _config = Config.Default;
                
                // Nothing else can be built without a config, so this throws straight into the
                // outer catch while the logger is still null.
                if (_config == null)
                {
                    throw new InvalidOperationException("Failed to load configuration. Config.Default returned null.");
                }
                
                // The logger comes from the config's logging section and must exist before any
                // later step logs.
                _logger = Logger.FromConfig(_config.Logging);
                _logger.Info("Initializing launcher...");
                
                // Load user overrides (InstallPath) if present
                LoadUserOverrides();
                
                // The override has already been applied at this point, so both the blank-path test
                // below and the GameManager constructor see the saved path rather than the
                // default.
                _logger.Info($"Config loaded successfully. Game folder: {_config.Game.Folder}, InstallPath: {_config.Game.InstallPath}");
                
                // Check if game folder path is set - if not, prompt on main window
                if (string.IsNullOrWhiteSpace(_config.Game.InstallPath))
                {
                    // BeginInvoke at Loaded priority queues the prompt instead of opening a modal
                    // dialog inside the Loaded handler, so the rest of this method and the Loaded
                    // lambda (home page, path label) finish first.
                    _logger.Info("No game folder path set - prompting user to select folder");
                    // Will be prompted after window is fully loaded
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        PromptForGameFolderIfMissing();
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
                
                // Each of the five handlers wired below marshals to the UI thread itself, so
                // GameManager may raise these events from any thread.
                _gameManager = new GameManager(_config, _logger);
                _gameManager.GameStatusChanged += OnGameStatusChanged;
                _gameManager.ValidationStatusChanged += OnValidationStatusChanged;
                _gameManager.GameError += OnGameError;
                _gameManager.UpdateProgressChanged += OnUpdateProgressChanged;
                _gameManager.UpdateStatusChanged += OnUpdateStatusChanged;
                _logger.Info("GameManager initialized successfully");
                
                // Initialize launcher update manager
                try
                {
                    // Only the update URL is passed; nothing in this window starts a launcher
                    // update check, and ShowLauncherUpdateNotification does nothing if this
                    // construction failed.
                    _launcherUpdateManager = new LauncherUpdateManager(_logger, _config.App.AutoUpdate.LauncherUpdateUrl);
                    _logger.Info("LauncherUpdateManager initialized successfully");
                }
                catch (Exception ex)
                {
                    // A failure here only disables the launcher update window; startup continues.
                    _logger.Warning($"Failed to initialize LauncherUpdateManager: {ex.Message}");
                }
                // Do not auto-check; user can initiate via UpdateNotificationWindow if needed
                
                // Initialize content service
                try
                {
                    // Both the base URL and the content URL come from the Server section; the
                    // resulting service, or null, is what every page constructor receives.
                    _contentService = new ContentService(_logger, _config.Server.BaseUrl, _config.Server.ContentUrl);
                    _logger.Info("ContentService initialized successfully");
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Failed to initialize ContentService: {ex.Message}");
                }
                
                // Initialize notification service
                try
                {
                    _notificationService = new NotificationService(_logger);
                    _logger.Info("NotificationService initialized successfully");
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Failed to initialize NotificationService: {ex.Message}");
                }
                
                // Load initial data
                UpdateInitialGameStatus();
                _logger.Info("Launcher initialized successfully");
                
                // Update the visible path label after initialization
                UpdateGameFolderPathLabel();
            }
            catch (Exception ex)
            {
                // _logger is still null when Config.Default or Logger.FromConfig was the failing
                // step.
                _logger?.Error("Error initializing launcher", ex);
                
                // Show detailed error message
                string errorMessage = $"Error initializing launcher:\n\n{ex.Message}";
                // Only the first inner exception's message is appended; deeper nesting is not
                // walked.
                if (ex.InnerException != null)
                {
                    errorMessage += $"\n\nInner exception: {ex.InnerException.Message}";
                }
                errorMessage += $"\n\nStack trace:\n{ex.StackTrace}";
                
                CustomMessageBox.Show(errorMessage,
                    "Launcher Initialization Error",
                    CustomMessageBox.MessageBoxType.Error);
                
                // Try to continue with minimal functionality
                try
                {
                    // Written directly, without the badge and icon changes UpdateGameStatus would
                    // make; if even this throws, it is swallowed so the window stays open.
                    GameStatusText.Text = "Initialization failed";
                    ProgressText.Text = "Error occurred during startup";
                }
                catch
                {
                    // If UI update fails too, just continue
                }
            }
        }

        /// <summary>
        /// Puts the UI into its blue INIT state with the launch button disabled, then schedules the
        /// first CheckForUpdatesAsync one second later. INIT has no case in UpdateGameStatus, so
        /// the badge is hidden meanwhile.
        /// </summary>
        private void UpdateInitialGameStatus()
        {
            try
            {
                UpdateGameStatus("Initializing launcher...", "#2196F3", "INIT", "Loading game configuration...");
                // Kept disabled until the delayed check decides whether the button downloads or
                // launches.
                LaunchGameButton.IsEnabled = false;
                
                // Debug: Log the actual width values
                var parentBorder = VisualTreeHelper.GetParent(UpdateProgressBar) as Border;
                if (parentBorder != null)
                {
                    // Logging only; nothing is changed, whether or not the parent is a Border.
                    _logger.Info($"Initial Progress Bar - Parent Width: {parentBorder.ActualWidth:F1}, Progress Bar Width: {UpdateProgressBar.Width:F1}");
                }
                else
                {
                    _logger.Warning("Parent border is null during initialization");
                }

                // Perform initial update check asynchronously
                Task.Delay(1000).ContinueWith(async _ =>
                {
                    // The delay continuation runs on a thread-pool thread, so the check is
                    // marshalled back to the dispatcher because it reads and writes controls. The
                    // outer task is not awaited, so this method returns at once; exceptions are
                    // handled inside CheckForUpdatesAsync.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await CheckForUpdatesAsync();
                    });
                });
            }
            catch (Exception ex)
            {
                _logger.Error("Error in UpdateInitialGameStatus", ex);
            }
        }

        /// <summary>
        /// Public entry for showing the launcher update window; it does nothing when the update
        /// manager failed to construct. The window is shown non-modally, so this returns
        /// immediately, and the remind-later choice is only logged.
        /// </summary>
        public void ShowLauncherUpdateNotification(LauncherUpdateInfo updateInfo)
        {
            try
            {
                if (_launcherUpdateManager != null)
                {
                    var notificationWindow = new UpdateNotificationWindow(updateInfo, _launcherUpdateManager);
                    notificationWindow.UpdateRequested += (s, e) =>
                    {
                    };
                    notificationWindow.RemindLaterRequested += (s, e) =>
                    {
                        _logger.Info("User chose to remind later for launcher update");
                    };
                    notificationWindow.Show();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to show launcher update notification", ex);
            }
        }

        /// <summary>
        /// Shared by startup and folder selection. With no install path it stops in a SETUP state
        /// with the launch button disabled. Otherwise it asks GameManager whether files need
        /// updating, stores the answer in _updatesAvailable and turns the main button into a
        /// download or a launch button. An exception leaves _updatesAvailable at its previous
        /// value.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                // Skip update check if no game folder is set
                if (string.IsNullOrWhiteSpace(_config.Game.InstallPath))
                {
                    _logger.Info("Skipping update check - no game folder selected");
                    // SETUP has no case in UpdateGameStatus, so the badge is hidden while the
                    // orange icon and prompt show.
                    UpdateGameStatus("Please select a game folder", "#FFA726", "SETUP", "Select game folder to continue");
                    LaunchGameButton.Content = "▶️ Launch Game";
                    // FindResource throws if the key is missing from the resources; the as-cast
                    // yields null if the resource is not a Style.
                    LaunchGameButton.Style = FindResource("LaunchButtonStyle") as Style;
                    LaunchGameButton.IsEnabled = false;
                    return;
                }

                _logger.Info("Starting automatic game update check...");
                UpdateGameStatus("Checking for updates...", "#FFA726", "CHECKING", "Checking server for updates...");
                // Disabled for the duration of the await, so a click cannot act on a value of
                // _updatesAvailable that is about to change.
                LaunchGameButton.IsEnabled = false;
                
                var hasUpdates = await _gameManager.CheckForUpdatesAsync();
                
                // The flag is written before the button is re-enabled, so the next click already
                // sees the new result.
                _updatesAvailable = hasUpdates;

                if (hasUpdates)
                {
                    LaunchGameButton.Content = "⬇️ Download Updates";
                    LaunchGameButton.Style = FindResource("DownloadButtonStyle") as Style;
                    // Enabled here because a download is now possible; UPDATES selects the orange
                    // badge.
                    LaunchGameButton.IsEnabled = true;
                    _logger.Info("Download button properties changed successfully");
                    _logger.Info("Button enabled: " + LaunchGameButton.IsEnabled);
                    UpdateGameStatus("Updates available - Click 'Download Updates' to install", "#FFA726", "UPDATES", "New game files are ready to download");
                    _logger.Info("Game updates available - download button shown");
                }
                else
                {
                    LaunchGameButton.Content = "▶️ Launch Game";
                    LaunchGameButton.Style = FindResource("LaunchButtonStyle") as Style;
                    // Clear any wallpaper/custom background inherited from Home page, restoring style defaults
                    LaunchGameButton.ClearValue(Control.BackgroundProperty);
                    LaunchGameButton.ClearValue(Control.ForegroundProperty);
                    // Re-apply glow effect defensively
                    LaunchGameButton.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Color.FromRgb(228, 197, 113),
                        ShadowDepth = 2,
                        BlurRadius = 8,
                        Opacity = 0.3
                    };
                    
                    // Ensure the progress bar is immediately set to 100% to avoid staggered animation
                    var parentBorder = VisualTreeHelper.GetParent(UpdateProgressBar) as Border;
                    // The code shows 100% by giving the bar its container's full ActualWidth. The
                    // bar's parent is tried first, then its grandparent when the parent is not a
                    // Border.
                    if (parentBorder != null)
                    {
                        UpdateProgressBar.Width = parentBorder.ActualWidth;
                        _logger.Info($"Game Up to Date - Setting progress bar to 100% - Width: {parentBorder.ActualWidth:F1}");
                    }
                    else
                    {
                        // Try alternative parent access
                        var progressBarGrandParent = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(UpdateProgressBar)) as Border;
                        if (progressBarGrandParent != null)
                        {
                            UpdateProgressBar.Width = progressBarGrandParent.ActualWidth;
                            _logger.Info($"Game Up to Date (GrandParent) - Setting progress bar to 100% - Width: {progressBarGrandParent.ActualWidth:F1}");
                        }
                    }

                    // Primary method: Use visual tree parent container
                    var primaryProgressBarParent = VisualTreeHelper.GetParent(UpdateProgressBar) as Border;
                    if (primaryProgressBarParent != null)
                    {
                        UpdateProgressBar.Width = primaryProgressBarParent.ActualWidth;
                        _logger.Info($"Manual Check - Game Up to Date - Setting progress bar to 100% - Width: {primaryProgressBarParent.ActualWidth:F1}");
                    }
                    else
                    {
                        // Alternative method: Use visual tree navigation
                        var alternativeParent = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(UpdateProgressBar)) as Border;
                        if (alternativeParent != null)
                        {
                            UpdateProgressBar.Width = alternativeParent.ActualWidth;
                            _logger.Info($"Manual Check - Game Up to Date (GrandParent) - Setting progress bar to 100% - Width: {alternativeParent.ActualWidth:F1}");
                        }
                    }
                    
                    // READY selects the green badge in UpdateGameStatus; the button is enabled
                    // only after its content, style and effect have been set.
                    UpdateGameStatus("Game is up to date - Ready to launch", "#4CAF50", "READY", "No updates required");
                    LaunchGameButton.IsEnabled = true;
                    _logger.Info("Game is up to date - launch button enabled");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking for updates", ex);
                UpdateGameStatus("Update check failed", "#F44336", "ERROR", "Please try again later");
                // Re-enabled despite the failure; a click then acts on whatever _updatesAvailable
                // held before this check.
                LaunchGameButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sets the status line, secondary text, icon colour and badge in one dispatcher call, so
        /// it can be called from any thread; on the UI thread, Invoke runs the delegate
        /// synchronously. iconColor must be a string ColorConverter can parse, such as "#4CAF50",
        /// or the conversion throws. Only UPDATES, READY, ERROR and CHECKING show a badge; other
        /// values such as DOWNLOADING, LAUNCHING, INIT or SETUP hide it, as do null and empty.
        /// </summary>
        private void UpdateGameStatus(string status, string iconColor, string badgeText, string progressText)
        {
            Dispatcher.Invoke(() =>
            {
                GameStatusText.Text = status;
                ProgressText.Text = progressText;
                // The icon colour comes from the hex string argument, while the badge colours
                // below are fixed per case.
                StatusIcon.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconColor));
                
                // Update status badge
                if (!string.IsNullOrEmpty(badgeText))
                {
                    StatusBadge.Visibility = Visibility.Visible;
                    StatusBadgeText.Text = badgeText;
                    
                    // Set badge color based on status
                    switch (badgeText)
                    {
                        case "UPDATES":
                            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange
                            StatusBadgeText.Foreground = new SolidColorBrush(Colors.White);
                            break;
                        case "READY":
                            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
                            StatusBadgeText.Foreground = new SolidColorBrush(Colors.White);
                            break;
                        case "ERROR":
                            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // Red
                            StatusBadgeText.Foreground = new SolidColorBrush(Colors.White);
                            break;
                        case "CHECKING":
                            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(255, 167, 38)); // Orange
                            StatusBadgeText.Foreground = new SolidColorBrush(Colors.White);
                            break;
                        default:
                            StatusBadge.Visibility = Visibility.Collapsed;
                            break;
                    }
                }
                else
                {
                    StatusBadge.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Reacts to GameManager status text by substring match. A running message triggers the
        /// launched notification, and an exit or stop message restores a minimized window when
        /// RestoreOnExit is set. These branches depend on the exact English phrases in the status
        /// text.
        /// </summary>
        private void OnGameStatusChanged(object sender, GameStatusEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                GameStatusText.Text = e.Status;
                
                // Show notifications for important status changes
                if (e.Status.Contains("Game is running"))
                {
                    _notificationService?.ShowGameLaunchedNotification();
                }
                
                // Either phrase counts as an exit; a window that is not minimized is left as it
                // is.
                if (e.Status.Contains("Game has exited") || e.Status.Contains("Game stopped"))
                {
                    // Restore window when game exits if setting is enabled
                    if (_config.Game.RestoreOnExit && WindowState == WindowState.Minimized)
                    {
                        WindowState = WindowState.Normal;
                        Activate();
                        // Turning Topmost on and then off brings the restored window in front of
                        // other windows without leaving it pinned above them.
                        Topmost = true;
                        Topmost = false;
                        _logger.Info("Window restored after game exit");
                    }
                }
            });
        }

        /// <summary>
        /// Formats validation progress into the status line and drives the progress bar. Counts are
        /// used only when both are present and the total is positive, which also rules out dividing
        /// by zero. With FilesCompleted 4 and TotalFiles 10, the text reads "File 5/10" and the bar
        /// is at 40%, so a 300-pixel container gives a 120-pixel bar.
        /// </summary>
        private void OnValidationStatusChanged(object sender, ValidationStatusEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // Build detailed status message
                string statusMessage = e.Status;
                if (e.FilesCompleted.HasValue && e.TotalFiles.HasValue && e.TotalFiles.Value > 0)
                {
                    statusMessage += $" - File {e.FilesCompleted.Value + 1}/{e.TotalFiles.Value}";
                }
                if (!string.IsNullOrEmpty(e.CurrentFile))
                {
                    // Only the file name is shown; any directory part of CurrentFile is dropped.
                    var fileName = System.IO.Path.GetFileName(e.CurrentFile);
                    statusMessage += $" - {fileName}";
                }
                
                GameStatusText.Text = statusMessage;

                // Update progress bar based on validation progress
                if (e.FilesCompleted.HasValue && e.TotalFiles.HasValue && e.TotalFiles.Value > 0)
                {
                    var validationPercentage = (double)e.FilesCompleted.Value / e.TotalFiles.Value * 100;
                    
                    // Use the same progress bar logic as downloads
                    var progressBarParent = UpdateProgressBar.Parent as Border;
                    if (progressBarParent != null)
                    {
                        var availableWidth = progressBarParent.ActualWidth;
                        var newWidth = (validationPercentage / 100) * availableWidth;
                        UpdateProgressBar.Width = newWidth;
                        _logger.Info($"Validation Progress - Percentage: {validationPercentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                    }
                    else
                    {
                        var progressBarGrandParent = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(UpdateProgressBar)) as Border;
                        if (progressBarGrandParent != null)
                        {
                            var availableWidth = progressBarGrandParent.ActualWidth;
                            var newWidth = (validationPercentage / 100) * availableWidth;
                            UpdateProgressBar.Width = newWidth;
                            _logger.Info($"Validation Progress (GrandParent) - Percentage: {validationPercentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                        }
                        else
                        {
                            _logger.Warning("Both parent and grandparent are null for validation progress bar");
                        }
                    }
                    
                    // The percentage counts completed files, while the file number shown is one
                    // higher, as in the status line above.
                    ProgressText.Text = $"Validating... {validationPercentage:F1}% • File {e.FilesCompleted.Value + 1}/{e.TotalFiles.Value}";
                    
                    // Update status icon to indicate validation is running
                    StatusIcon.Fill = new SolidColorBrush(Color.FromRgb(33, 150, 243)); // Blue
                }
            });
        }

        /// <summary>
        /// Routes GameManager errors to the red ERROR state; the Invoke inside UpdateGameStatus
        /// runs synchronously because this delegate is already on the UI thread.
        /// </summary>
        private void OnGameError(object sender, GameErrorEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateGameStatus($"Error: {e.Error}", "#F44336", "ERROR", "Operation failed");
            });
        }

        /// <summary>
        /// Maps a 0–100 percentage onto the bar's share of its container: 37.5% of a 400-pixel
        /// container gives a 150-pixel bar. The same parent-then-grandparent lookup as the other
        /// handlers finds the container.
        /// </summary>
        private void OnUpdateProgressChanged(object sender, UpdateProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // Get the parent container and calculate actual width
                var progressBarParent = VisualTreeHelper.GetParent(UpdateProgressBar) as Border;
                if (progressBarParent != null)
                {
                    var availableWidth = progressBarParent.ActualWidth;
                    var newWidth = (e.Percentage / 100) * availableWidth;
                    
                    UpdateProgressBar.Width = newWidth;
                    _logger.Info($"Progress Update - Percentage: {e.Percentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                }
                else
                {
                    // If parent is null, try to find the progress bar's parent through visual tree
                    var progressBarGrandParent = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(UpdateProgressBar)) as Border;
                    if (progressBarGrandParent != null)
                    {
                        var availableWidth = progressBarGrandParent.ActualWidth;
                        var newWidth = (e.Percentage / 100) * availableWidth;
                        
                        UpdateProgressBar.Width = newWidth;
                        _logger.Info($"Progress Update (GrandParent) - Percentage: {e.Percentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                    }
                    else
                    {
                        _logger.Warning("Both parent and grandparent are null for progress bar");
                    }
                }
                
                // Progress events only show a percentage; the byte counts, speed and ETA come from
                // OnUpdateStatusChanged.
                ProgressText.Text = $"Downloading... {e.Percentage:F1}%";
                
                // Update status icon to indicate download is running
                StatusIcon.Fill = new SolidColorBrush(Color.FromRgb(33, 150, 243)); // Blue
            });
        }

        /// <summary>
        /// Main handler for update progress. It updates the status line, raises success or failure
        /// notifications by matching status text, and enables or disables the action buttons. It
        /// then chooses between byte-based, file-based and plain-text progress, with byte counts
        /// winning when both are present. For example, 50 MB of 200 MB downloaded gives 25% and
        /// text like "Downloading... 25.0% • 50 MB/200 MB • …".
        /// </summary>
        private void OnUpdateStatusChanged(object sender, UpdateStatusEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                GameStatusText.Text = e.Status;
                
                // Show notifications for update status changes
                if (e.Status.Contains("Update completed successfully"))
                {
                    _notificationService?.ShowUpdateCompletedNotification();
                }
                else if (e.Status.Contains("Update failed"))
                {
                    _notificationService?.ShowUpdateFailedNotification("Update process failed");
                }

                // Disable buttons during download/processing
                bool isDownloading = e.Status.Contains("Downloading") || e.Status.Contains("Processing");
                SetButtonsEnabled(!isDownloading);
                
                if (e.TotalSize.HasValue && e.DownloadedSize.HasValue && e.TotalSize.Value > 0)
                {
                    var percentage = (double)e.DownloadedSize.Value / e.TotalSize.Value * 100;
                    // Speed and ETA are optional; when either is absent, its slot in the text is
                    // left empty.
                    var speed = e.DownloadSpeed.HasValue ? $"{e.DownloadSpeed.Value:F1} MB/s" : "";
                    var eta = e.EstimatedTimeRemaining.HasValue ? FormatTimeSpan(e.EstimatedTimeRemaining.Value) : "";
                    
                    ProgressText.Text = $"Downloading... {percentage:F1}% • {FormatFileSize(e.DownloadedSize.Value)}/{FormatFileSize(e.TotalSize.Value)} • {speed} • {eta} remaining";
                    
                    // Use the visual tree parent container
                    var progressBarParent = VisualTreeHelper.GetParent(UpdateProgressBar) as Border;
                    if (progressBarParent != null)
                    {
                        var availableWidth = progressBarParent.ActualWidth;
                        var newWidth = (percentage / 100) * availableWidth;
                        UpdateProgressBar.Width = newWidth;
                        _logger.Info($"Download Progress - Percentage: {percentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                    }
                    else
                    {
                        var progressBarGrandParent = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(UpdateProgressBar)) as Border;
                        if (progressBarGrandParent != null)
                        {
                            var availableWidth = progressBarGrandParent.ActualWidth;
                            var newWidth = (percentage / 100) * availableWidth;
                            UpdateProgressBar.Width = newWidth;
                            _logger.Info($"Download Progress (GrandParent) - Percentage: {percentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                        }
                        else
                        {
                            _logger.Warning("Both parent and grandparent are null for download progress bar");
                        }
                    }
                }
                else if (e.FilesCompleted.HasValue && e.TotalFiles.HasValue && e.TotalFiles.Value > 0)
                {
                    // Used only when byte totals are missing: file counts drive the bar, so 3 of
                    // 12 done gives 25% and "File 4/12".
                    var percentage = (double)e.FilesCompleted.Value / e.TotalFiles.Value * 100;
                    
                    ProgressText.Text = $"Processing... {percentage:F1}% • File {e.FilesCompleted.Value + 1}/{e.TotalFiles.Value}";
                    
                    // Use the visual tree parent container
                    var progressBarParent = VisualTreeHelper.GetParent(UpdateProgressBar) as Border;
                    if (progressBarParent != null)
                    {
                        var availableWidth = progressBarParent.ActualWidth;
                        var newWidth = (percentage / 100) * availableWidth;
                        UpdateProgressBar.Width = newWidth;
                        _logger.Info($"Processing Progress - Percentage: {percentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                    }
                    else
                    {
                        var progressBarGrandParent = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(UpdateProgressBar)) as Border;
                        if (progressBarGrandParent != null)
                        {
                            var availableWidth = progressBarGrandParent.ActualWidth;
                            var newWidth = (percentage / 100) * availableWidth;
                            UpdateProgressBar.Width = newWidth;
                            _logger.Info($"Processing Progress (GrandParent) - Percentage: {percentage:F1}%, Available Width: {availableWidth:F1}, New Width: {newWidth:F1}");
                        }
                        else
                        {
                            _logger.Warning("Both parent and grandparent are null for processing progress bar");
                        }
                    }
                }
                else
                {
                    // With neither byte nor file counts, the secondary line repeats the status
                    // text and the bar keeps its previous width.
                    ProgressText.Text = e.Status;

                }
                
                // Update status icon to indicate download is running
                StatusIcon.Fill = new SolidColorBrush(Color.FromRgb(33, 150, 243)); // Blue
            });
        }

        /// <summary>
        /// Manual re-check from the Check Updates button. It refreshes _updatesAvailable and the
        /// main button's label and style as CheckForUpdatesAsync does, but leaves the main button's
        /// enabled state as it was. The finally block always restores this button's label and
        /// re-enables it.
        /// </summary>
        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckUpdatesButton.IsEnabled = false;
                CheckUpdatesButton.Content = "Checking...";
                UpdateGameStatus("Checking for updates...", "#FFA726", "CHECKING", "Checking server for updates...");
                
                var hasUpdates = await _gameManager.CheckForUpdatesAsync();
                
                _updatesAvailable = hasUpdates;

                // On success the badge and text follow the same two outcomes as the automatic
                // check.
                if (hasUpdates)
                {
                    LaunchGameButton.Content = "⬇️ Download Updates";
                    LaunchGameButton.Style = FindResource("DownloadButtonStyle") as Style;
                    _logger.Info("Download button properties changed successfully in manual check");
                    UpdateGameStatus("Updates available - Click 'Download Updates' to install", "#FFA726", "UPDATES", "New game files are ready to download");
                }
                else
                {
                    LaunchGameButton.Content = "▶️ Launch Game";
                    LaunchGameButton.Style = FindResource("LaunchButtonStyle") as Style;
                    // Clear wallpaper/custom background so the style defaults apply
                    LaunchGameButton.ClearValue(Control.BackgroundProperty);
                    LaunchGameButton.ClearValue(Control.ForegroundProperty);
                    LaunchGameButton.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Color.FromRgb(228, 197, 113),
                        ShadowDepth = 2,
                        BlurRadius = 8,
                        Opacity = 0.3
                    };
                    UpdateGameStatus("Game is up to date - Ready to launch", "#4CAF50", "READY", "No updates required");
                }
            }
            catch (Exception ex)
            {
                UpdateGameStatus($"Error checking for updates: {ex.Message}", "#F44336", "ERROR", "Update check failed");
            }
            finally
            {
                CheckUpdatesButton.IsEnabled = true;
                CheckUpdatesButton.Content = "🔄 Check Updates";
            }
        }

        /// <summary>
        /// Single handler for both roles of the main button, chosen by _updatesAvailable at click
        /// time: download with PerformUpdateAsync and verify with a second check, or start the game
        /// with LaunchGameAsync. Permission problems get a dialog as well as the red status; other
        /// exceptions only change the status. The finally block re-enables both buttons and sets
        /// the main button's label and style from the final value of _updatesAvailable.
        /// </summary>
        private async void LaunchGameButton_Click(object sender, RoutedEventArgs e)
        {
            _logger.Info("=== LAUNCH BUTTON CLICKED ===");
            _logger.Info("LaunchGameButton_Click called - Updates available: " + _updatesAvailable);
            
            // An async void handler can be entered again while an await is pending; this flag
            // blocks a second download from starting.
            if (_isDownloading)
            {
                return; // Prevent multiple clicks during download
            }
            
            // Check if game folder path is set
            if (string.IsNullOrWhiteSpace(_config.Game.InstallPath))
            {
                // Nothing can be downloaded or launched without an install path, so the user is
                // warned and the folder dialog follows; cancelling it leaves the path empty and
                // returns here without touching the buttons.
                CustomMessageBox.Show(
                    "Please select a game folder before downloading updates or launching the game.",
                    "Game Folder Required",
                    CustomMessageBox.MessageBoxType.Warning);
                PromptForGameFolderIfMissing();
                return;
            }
            
            try
            {
                if (_updatesAvailable)
                {
                    // Download updates
                    _isDownloading = true;
                    LaunchGameButton.IsEnabled = false;
                    LaunchGameButton.Content = "⬇️ Downloading...";
                    CheckUpdatesButton.IsEnabled = false;
                    
                    UpdateGameStatus("Starting download...", "#FFA726", "DOWNLOADING", "Preparing to download updates...");

                    // While this runs, progress arrives through OnUpdateProgressChanged and
                    // OnUpdateStatusChanged, and the latter also toggles the buttons by status
                    // text.
                    var updateSuccess = await _gameManager.PerformUpdateAsync();

                    if (updateSuccess)
                    {
                        // Cleared before the verification check so that, if that check throws, the
                        // finally block shows the launch button.
                        _updatesAvailable = false;
                        LaunchGameButton.Content = "▶️ Launch Game";
                        LaunchGameButton.Style = FindResource("LaunchButtonStyle") as Style;
                        // Clear wallpaper/custom background so the style defaults apply
                        LaunchGameButton.ClearValue(Control.BackgroundProperty);
                        LaunchGameButton.ClearValue(Control.ForegroundProperty);
                        LaunchGameButton.Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = Color.FromRgb(228, 197, 113),
                            ShadowDepth = 2,
                            BlurRadius = 8,
                            Opacity = 0.3
                        };
                        
                        // Ensure the progress bar is immediately set to 100% to avoid staggered animation
                        var parentBorder = VisualTreeHelper.GetParent(UpdateProgressBar) as Border;
                        // Full container width means 100%, found by the same
                        // parent-then-grandparent lookup as the progress handlers.
                        if (parentBorder != null)
                        {
                            UpdateProgressBar.Width = parentBorder.ActualWidth;
                            _logger.Info($"Update Complete - Setting progress bar to 100% - Width: {parentBorder.ActualWidth:F1}");
                        }
                        else
                        {
                            // Try alternative parent access
                            var progressBarGrandParent = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(UpdateProgressBar)) as Border;
                            if (progressBarGrandParent != null)
                            {
                                UpdateProgressBar.Width = progressBarGrandParent.ActualWidth;
                                _logger.Info($"Update Complete (GrandParent) - Setting progress bar to 100% - Width: {progressBarGrandParent.ActualWidth:F1}");
                            }
                        }
                        
                        UpdateGameStatus("Updates completed successfully - Ready to launch", "#4CAF50", "READY", "All updates installed");
                        
                        // Force another check to ensure updates are processed
                        await Task.Delay(1000); // Give time for file system to sync
                        // A second check after a one-second pause confirms the download; if files
                        // still differ, the flag is set back to true so the finally block shows
                        // the download button again.
                        var stillHasUpdates = await _gameManager.CheckForUpdatesAsync();
                        if (stillHasUpdates)
                        {
                            _logger.Warning("Updates still available after download - this might indicate an issue");
                            _updatesAvailable = true;
                            LaunchGameButton.Content = "⬇️ Download Updates";
                            LaunchGameButton.Style = FindResource("DownloadButtonStyle") as Style;
                            UpdateGameStatus("Update verification failed - Please try again", "#F44336", "ERROR", "Download may have failed");
                        }
                    }
                    else
                    {
                        UpdateGameStatus("Update failed - Please try again", "#F44336", "ERROR", "Download failed");
                    }
                }
                else
                {
                    // Launch game
                    LaunchGameButton.IsEnabled = false;
                    LaunchGameButton.Content = "▶️ Launching...";

                    UpdateGameStatus("Launching game...", "#2196F3", "LAUNCHING", "Starting game process...");

                    // Once LaunchGameAsync returns, the finally block re-enables the button and
                    // restores the "Launch Game" label, since _updatesAvailable is false on this
                    // branch.
                    await _gameManager.LaunchGameAsync();
                }
            }
            catch (UnauthorizedAccessException accessEx)
            {
                // Permission error for Program Files or similar
                _logger.Error("Permission error during update", accessEx);
                // Caught before the IOException filter and the general handler; it covers the
                // launch branch too, although the log text names the update.
                UpdateGameStatus("Permission denied", "#F44336", "ERROR", "Cannot write to game folder");
                CustomMessageBox.Show(
                    accessEx.Message,
                    "Permission Error",
                    CustomMessageBox.MessageBoxType.Error);
            }
            catch (IOException ioEx) when (ioEx.Message.Contains("access") || ioEx.Message.Contains("denied") || ioEx.Message.Contains("permission"))
            {
                // File access error
                _logger.Error("File access error during update", ioEx);
                // The filter checks the message for lower-case words, case-sensitively; an
                // IOException whose message lacks them falls to the general catch below, with no
                // dialog.
                UpdateGameStatus("File access error", "#F44336", "ERROR", "Cannot access game files");
                CustomMessageBox.Show(
                    ioEx.Message,
                    "File Access Error",
                    CustomMessageBox.MessageBoxType.Error);
            }
            catch (Exception ex)
            {
                UpdateGameStatus($"Error: {ex.Message}", "#F44336", "ERROR", "Operation failed");
            }
            finally
            {
                // Runs after every outcome of the try block, but not after the two early returns
                // above.
                _isDownloading = false;
                LaunchGameButton.IsEnabled = true;
                CheckUpdatesButton.IsEnabled = true;
                if (!_updatesAvailable)
                {
                    LaunchGameButton.Content = "▶️ Launch Game";
                    LaunchGameButton.Style = FindResource("LaunchButtonStyle") as Style;
                }
                else
                {
                    LaunchGameButton.Content = "⬇️ Download Updates";
                    LaunchGameButton.Style = FindResource("DownloadButtonStyle") as Style;
                }
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the largest unit is reached. 1536 gives
        /// "1.5 KB" and 5,368,709,120 gives "5 GB"; anything larger stays in GB, such as "2048 GB".
        /// Up to two decimals are shown with trailing zeros dropped, and negative input is printed
        /// in bytes unchanged.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Picks the largest unit that is at least one: 1.5 hours gives "1h 30m", 90 seconds "1m
        /// 30s", 45 seconds "45s". The leading figure is the truncated total, so 26 hours 5 minutes
        /// prints "26h 5m" rather than wrapping into days, and seconds are dropped once hours are
        /// shown.
        /// </summary>
        private string FormatTimeSpan(TimeSpan timeSpan)
        {
            if (timeSpan.TotalHours >= 1)
            {
                return $"{(int)timeSpan.TotalHours}h {timeSpan.Minutes}m";
            }
            else if (timeSpan.TotalMinutes >= 1)
            {
                return $"{(int)timeSpan.TotalMinutes}m {timeSpan.Seconds}s";
            }
            else
            {
                return $"{timeSpan.Seconds}s";
            }
        }

        /// <summary>
        /// A fresh page instance is created on every click, so page state is not kept between
        /// visits; the content service passed in may be null.
        /// </summary>
        private void HomePage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ContentFrame.Navigate(new HomePage(_contentService));
                UpdateNavigationButtons(sender as Button);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to navigate to home page", ex);
            }
        }

        private void NewsPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.Info("Attempting to navigate to News page");
                _logger.Info($"ContentService is null: {_contentService == null}");
                
                // NewsPage gets the same possibly-null service; the log line above records which
                // case applies.
                var newsPage = new NewsPage(_contentService);
                _logger.Info("NewsPage created successfully");
                
                ContentFrame.Navigate(newsPage);
                _logger.Info("Navigation to News page completed");
                
                UpdateNavigationButtons(sender as Button);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to navigate to news page", ex);
            }
        }

        private void EventsPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.Info("Attempting to navigate to Events page");
                _logger.Info($"ContentService is null: {_contentService == null}");
                
                // Same pattern as NewsPage_Click: create, navigate, then highlight the sender.
                var eventsPage = new EventsPage(_contentService);
                _logger.Info("EventsPage created successfully");
                
                ContentFrame.Navigate(eventsPage);
                _logger.Info("Navigation to Events page completed");
                
                UpdateNavigationButtons(sender as Button);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to navigate to events page", ex);
            }
        }

        private void ChangelogPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.Info("Attempting to navigate to Changelog page");
                _logger.Info($"ContentService is null: {_contentService == null}");
                
                var changelogPage = new ChangelogPage(_contentService);
                _logger.Info("ChangelogPage created successfully");
                
                ContentFrame.Navigate(changelogPage);
                _logger.Info("Navigation to Changelog page completed");
                
                UpdateNavigationButtons(sender as Button);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to navigate to changelog page", ex);
            }
        }

        /// <summary>
        /// Resets the four navigation buttons to the normal style, then marks the given one active;
        /// if the sender was not a Button, none is highlighted.
        /// </summary>
        private void UpdateNavigationButtons(Button? activeButton)
        {
            try
            {
                // Reset all buttons to normal style
                HomeNavButton.Style = FindResource("NavButtonStyle") as Style;
                NewsNavButton.Style = FindResource("NavButtonStyle") as Style;
                EventsNavButton.Style = FindResource("NavButtonStyle") as Style;
                ChangelogNavButton.Style = FindResource("NavButtonStyle") as Style;
                
                // Set active button style
                if (activeButton != null)
                {
                    activeButton.Style = FindResource("ActiveNavButtonStyle") as Style;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to update navigation buttons", ex);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, which this event's trigger
            // ensures.
            DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shutdown ends the whole application rather than only this window; the catch simply
        /// retries the same call.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.Info("Close button clicked - shutting down application");
                
                // Properly shut down the application
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                _logger.Error("Error during application shutdown", ex);
                // Force shutdown if normal shutdown fails
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// UseShellExecute must be true for a URL to be handed to the default browser; otherwise
        /// Process.Start treats the string as a program path and fails.
        /// </summary>
        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.Info("Opening official website...");
                
                var websiteUrl = "https://gameserver.example";
                Process.Start(new ProcessStartInfo
                {
                    FileName = websiteUrl,
                    UseShellExecute = true
                });
                
                _logger.Info("Website opened successfully");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to open website", ex);
                CustomMessageBox.Show(
                    "Unable to open website. Please visit https://gameserver.example manually.",
                    "Website Error",
                    CustomMessageBox.MessageBoxType.Warning);
            }
        }

        /// <summary>
        /// Same shell-launch pattern as WebsiteButton_Click; on failure, the invite link is shown
        /// in a warning so the user can open it themselves.
        /// </summary>
        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.Info("Opening Discord server...");
                
                var discordUrl = "https://discord.gg/exampleinvite";
                Process.Start(new ProcessStartInfo
                {
                    FileName = discordUrl,
                    UseShellExecute = true
                });
                
                _logger.Info("Discord opened successfully");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to open Discord", ex);
                CustomMessageBox.Show(
                    "Unable to open Discord. Please join our server manually: https://discord.gg/exampleinvite",
                    "Discord Error",
                    CustomMessageBox.MessageBoxType.Warning);
            }
        }

        /// <summary>
        /// Same shell-launch pattern; the fallback message repeats the channel link.
        /// </summary>
        private void YouTubeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.Info("Opening YouTube channel...");
                
                var youtubeUrl = "https://www.youtube.com/@ExampleChannel";
                Process.Start(new ProcessStartInfo
                {
                    FileName = youtubeUrl,
                    UseShellExecute = true
                });
                
                _logger.Info("YouTube opened successfully");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to open YouTube", ex);
                CustomMessageBox.Show(
                    "Unable to open YouTube. Please visit our channel manually: https://www.youtube.com/@ExampleChannel",
                    "YouTube Error",
                    CustomMessageBox.MessageBoxType.Warning);
            }
        }

        /// <summary>
        /// Returns the per-user override file in a fixed folder under local application data. It
        /// creates that folder on each call if it is missing, so callers can read or write the file
        /// without checking.
        /// </summary>
        private string GetUserConfigPath()
        {
            var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SerenityLauncher");
            if (!Directory.Exists(appDataFolder))
            {
                Directory.CreateDirectory(appDataFolder);
            }
            return Path.Combine(appDataFolder, "config.user.json");
        }

        /// <summary>
        /// Moves an override file left beside the executable into the per-user location. If only
        /// the old file exists, it is copied and then deleted; if both exist, the per-user one wins
        /// and the old one is deleted; if only the new one exists, nothing happens. A failure part
        /// way, such as a copy that succeeds and a delete that is denied, is logged and tried again
        /// on the next start.
        /// </summary>
        private void MigrateOldConfig()
        {
            try
            {
                var oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.user.json");
                var newPath = GetUserConfigPath();
                
                // If old config exists and new one doesn't, migrate it
                if (File.Exists(oldPath) && !File.Exists(newPath))
                {
                    File.Copy(oldPath, newPath);
                    File.Delete(oldPath);
                    _logger.Info($"Migrated config from {oldPath} to {newPath}");
                }
                else if (File.Exists(oldPath) && File.Exists(newPath))
                {
                    // Both exist - delete old one (new one takes priority)
                    File.Delete(oldPath);
                    _logger.Info($"Deleted old config at {oldPath} (new config already exists)");
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to migrate old config: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the saved install path to the shared config. The file is expected to look like
        /// {"Game":{"InstallPath":"…"}}, the shape SaveUserOverrides writes; a missing file or a
        /// blank value leaves the default path. A saved path that no longer exists is treated as
        /// stale: the file is deleted and InstallPath is cleared, so InitializeLauncher schedules
        /// the folder prompt.
        /// </summary>
        private void LoadUserOverrides()
        {
            try
            {
                // First, try to migrate from old location
                MigrateOldConfig();
                
                var userCfgPath = GetUserConfigPath();
                _logger.Info($"Looking for user config at: {userCfgPath}");
                
                if (File.Exists(userCfgPath))
                {
                    var json = File.ReadAllText(userCfgPath);
                    dynamic? data = JsonConvert.DeserializeObject(json);
                    // Read through dynamic so other fields in the file are ignored; the
                    // null-conditional chain yields null instead of throwing when the JSON itself
                    // is null.
                    string? installPath = (string?)(data?.Game)?.InstallPath;
                    if (!string.IsNullOrWhiteSpace(installPath))
                    {
                        // Validate that the install path still exists
                        if (Directory.Exists(installPath))
                        {
                            _config.Game.InstallPath = installPath;
                            _logger.Info($"Applied user InstallPath override: {installPath}");
                        }
                        else
                        {
                            // Path doesn't exist - remove it from config and update file
                            _logger.Warning($"InstallPath in config.user.json does not exist: {installPath}. Deleting config file.");
                            try
                            {
                                File.Delete(userCfgPath);
                                _logger.Info($"Deleted invalid config.user.json");
                            }
                            catch (Exception ex)
                            {
                                _logger.Warning($"Failed to delete invalid config.user.json: {ex.Message}");
                            }
                            // Clear the invalid path from config
                            _config.Game.InstallPath = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to load user overrides: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes only the install path, in the shape LoadUserOverrides reads, replacing any
        /// previous file; an empty path deletes the file instead so the next start prompts again.
        /// Errors are logged and not rethrown, so the in-memory path can differ from what is on
        /// disk.
        /// </summary>
        private void SaveUserOverrides()
        {
            try
            {
                var userCfgPath = GetUserConfigPath();
                
                // If path is empty, delete the config file so user gets prompted again
                if (string.IsNullOrWhiteSpace(_config.Game.InstallPath))
                {
                    if (File.Exists(userCfgPath))
                    {
                        File.Delete(userCfgPath);
                        _logger.Info($"Removed empty user overrides file: {userCfgPath}");
                    }
                    return;
                }
                
                var data = new { Game = new { InstallPath = _config.Game.InstallPath } };
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(userCfgPath, json);
                _logger.Info($"Saved user overrides to {userCfgPath}");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to save user overrides: {ex.Message}");
            }
        }

        private void ChangeGameFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SelectGameFolder();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to change game folder", ex);
            }
        }

        /// <summary>
        /// Shows the Windows Forms folder picker. On OK it creates the folder if needed, stores and
        /// saves the path, rebuilds GameManager with the new location, and schedules an update
        /// check half a second later. Cancel or an empty selection changes nothing, and the using
        /// declaration disposes the dialog when the method returns.
        /// </summary>
        private void SelectGameFolder()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select your existing game folder or create a new one";
            dialog.UseDescriptionForTitle = true;
            dialog.ShowNewFolderButton = true;
            var result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                var folder = dialog.SelectedPath;
                if (!Directory.Exists(folder))
                {
                    try
                    {
                        // If creation fails, the method returns before the path is stored, so the
                        // config and the saved file keep their previous value.
                        Directory.CreateDirectory(folder);
                        _logger.Info($"Created game folder: {folder}");
                    }
                    catch (Exception createEx)
                    {
                        _logger.Error($"Failed to create game folder: {folder}", createEx);
                        CustomMessageBox.Show(
                            $"Failed to create game folder:\n{createEx.Message}",
                            "Error",
                            CustomMessageBox.MessageBoxType.Error);
                        return;
                    }
                }
                _config.Game.InstallPath = folder;
                SaveUserOverrides();

                // Recreate game manager with new path to refresh any internal state
                try { _gameManager?.Dispose(); } catch { }
                // These five subscriptions must match those in InitializeLauncher, or the new
                // manager's events would not reach the UI; any exception from disposing the old
                // manager is ignored.
                _gameManager = new GameManager(_config, _logger);
                _gameManager.GameStatusChanged += OnGameStatusChanged;
                _gameManager.ValidationStatusChanged += OnValidationStatusChanged;
                _gameManager.GameError += OnGameError;
                _gameManager.UpdateProgressChanged += OnUpdateProgressChanged;
                _gameManager.UpdateStatusChanged += OnUpdateStatusChanged;

                    // READY here only means a folder was chosen; the delayed check below replaces
                    // it with the real update state.
                    UpdateGameStatus($"Game folder set to: {folder}", "#4CAF50", "READY", "Ready");
                UpdateGameFolderPathLabel();
                Task.Delay(500).ContinueWith(async _ =>
                {
                    // Same hop from thread pool to dispatcher as at startup, after a shorter 500
                    // ms delay.
                    await Dispatcher.InvokeAsync(async () =>
                            {
                                await CheckForUpdatesAsync();
                            });
                });
            }
        }

        /// <summary>
        /// True only when the install path is set and the configured executable exists inside it;
        /// any exception from combining or checking the path is reported as false.
        /// </summary>
        private bool IsGamePathValid()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_config.Game.InstallPath))
                    return false;

                var exePath = Path.Combine(_config.Game.InstallPath, _config.Game.Executable);
                return File.Exists(exePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Has no effect once a path is set, so the startup prompt queued by InitializeLauncher
        /// does nothing if a path was already known. Otherwise a notice is shown, ignoring any
        /// failure to show it, and the folder dialog opens; cancelling leaves the path empty.
        /// </summary>
        private void PromptForGameFolderIfMissing()
        {
            if (!string.IsNullOrWhiteSpace(_config.Game.InstallPath))
                return;
            try
            {
                CustomMessageBox.Show(
                    "Please select your game folder to continue.\n\nThis is required for the first launch.",
                    "Game Folder Required",
                    CustomMessageBox.MessageBoxType.Information);
            }
            catch { }
            SelectGameFolder();
        }

        /// <summary>
        /// Mirrors the current install path into the label, or shows a prompt text when the path is
        /// blank. It is called after initialization and after folder selection, and returns quietly
        /// if the label or config is not available.
        /// </summary>
        private void UpdateGameFolderPathLabel()
        {
            try
            {
                if (GameFolderPathText == null)
                    return;

                // Show game folder path or helpful message if not set
                string pathToShow = string.Empty;
                if (!string.IsNullOrWhiteSpace(_config?.Game?.InstallPath))
                {
                    pathToShow = _config.Game.InstallPath;
                }
                else
                {
                    pathToShow = "Not set - Please select game folder";
                }

                GameFolderPathText.Text = pathToShow;
            }
            catch
            {
                // If path detection fails, leave text as is
            }
        }




        /// <summary>
        /// Delegates to the main button's handler, so it downloads or launches depending on
        /// _updatesAvailable and shares the same re-entry guard.
        /// </summary>
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            LaunchGameButton_Click(sender, e);
        }
        
        /// <summary>
        /// Navigates to the home page and subscribes once to the frame's Navigated event. That
        /// handler then applies to every later navigation, hooking the footer fade to the scroll
        /// viewer of each page that arrives. A failure shows a warning and writes an error into the
        /// status line.
        /// </summary>
        private void LoadHomePage()
        {
            try
            {
                ContentFrame.Navigate(new HomePage(_contentService));
                // Set up page navigation handler for fade effects
                ContentFrame.Navigated += (s, e) =>
                {
                    try
                    {
                        // Only Page content is handled; anything else navigated into the frame
                        // gets no scroll hook.
                        if (e.Content is Page page)
                        {
                            // The page's visual tree is built only after Navigated, so the search
                            // waits for the page to load.
                            page.Loaded += (ls, le) =>
                            {
                                // Takes the first ScrollViewer in the page's visual tree; a page
                                // without one leaves the footer overlay as it was.
                                var scrollViewer = FindScrollViewer(page);
                                if (scrollViewer != null)
                                {
                                    scrollViewer.ScrollChanged += OnFooterFadeScrollChanged;
                                }
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error in navigation event handler", ex);
                    }
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load home page", ex);
                CustomMessageBox.Show($"Failed to load home page: {ex.Message}", 
                    "Navigation Error", 
                    CustomMessageBox.MessageBoxType.Warning);
                
                // Try to continue with basic functionality
                try
                {
                    GameStatusText.Text = "Navigation failed";
                    ProgressText.Text = "Error loading home page";
                }
                catch
                {
                    // If UI update fails too, just continue
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order search: the element itself is checked first, then each child in
        /// index order, so an outer ScrollViewer is returned before any nested inside it. Returns
        /// null when none exists.
        /// </summary>
        private ScrollViewer? FindScrollViewer(DependencyObject element)
        {
            if (element is ScrollViewer scrollViewer)
                return scrollViewer;

            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                var result = FindScrollViewer(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Maps scroll position onto the footer overlay. Progress is the vertical offset over the
        /// scrollable height, with the divisor held at 1 or more so content that fits
        /// (ScrollableHeight 0) gives 0 instead of a division by zero. Halfway down a 300-pixel
        /// range (offset 150) gives progress 0.5, opacity 0.7 and height 90; the top gives 0.5 and
        /// 80, the bottom 0.9 and 100.
        /// </summary>
        private void OnFooterFadeScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                if (sender is ScrollViewer scrollViewer && FooterFadeOverlay != null)
                {
                    // Calculate scroll progress (0.0 to 1.0)
                    double scrollProgress = scrollViewer.VerticalOffset / Math.Max(1, scrollViewer.ScrollableHeight);
                    
                    // Fade in the overlay as the page scrolls down
                    double minOpacity = 0.5;
                    double maxOpacity = 0.9;
                    double opacity = minOpacity + scrollProgress * (maxOpacity - minOpacity);
                    FooterFadeOverlay.Opacity = opacity;
                    
                    // Grow the overlay as the page scrolls down
                    double minHeight = 80;
                    double maxHeight = 100;
                    double height = minHeight + scrollProgress * (maxHeight - minHeight);
                    
                    FooterFadeOverlay.Height = height;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in footer fade scroll handler", ex);
            }
        }

        /// <summary>
        /// Enables or disables the three action buttons together and dims them to half opacity
        /// while disabled; ChangeGameFolderButton is null-checked before each use.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            try
            {
                CheckUpdatesButton.IsEnabled = enabled;
                LaunchGameButton.IsEnabled = enabled;
                if (ChangeGameFolderButton != null)
                    ChangeGameFolderButton.IsEnabled = enabled;
                
                // Visual feedback for disabled state
                if (enabled)
                {
                    CheckUpdatesButton.Opacity = 1.0;
                    LaunchGameButton.Opacity = 1.0;
                    if (ChangeGameFolderButton != null)
                        ChangeGameFolderButton.Opacity = 1.0;
                }
                else
                {
                    CheckUpdatesButton.Opacity = 0.5;
                    LaunchGameButton.Opacity = 0.5;
                    if (ChangeGameFolderButton != null)
                        ChangeGameFolderButton.Opacity = 0.5;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to set buttons enabled state", ex);
            }
        }

        /// <summary>
        /// Runs after the window has closed; base.OnClosed sits in finally so the Closed event is
        /// still raised even if disposal throws.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _notificationService?.Dispose();
                _logger.Info("MainWindow closed, notification service disposed");
            }
            catch (Exception ex)
            {
                _logger.Error("Error disposing notification service", ex);
            }
            finally
            {
                base.OnClosed(e);
            }
        }

    }
} 
