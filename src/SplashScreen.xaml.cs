using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;

namespace BraleDex
{
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// _config and _logger stay unset until InitializeMinimalAsync runs, so code reached after
        /// a failure there has to treat _logger as possibly null.
        /// </summary>
        private Config _config;
        private Logger _logger;
        private LauncherUpdateManager? _launcherUpdateManager;
        private LauncherUpdateInfo? _pendingUpdate;
        private MainWindow? _mainWindow;
        
        // Progress update throttling
        private const int ProgressUpdateThrottleMs = 50;
        /// <summary>
        /// MinValue makes the first elapsed time in OnUpdateProgress huge, so the first progress
        /// event always passes the throttle.
        /// </summary>
        private DateTime _lastProgressUpdate = DateTime.MinValue;
        
        // Track indeterminate animation state
        private bool _isDeterminateMode = false;

        public SplashScreen()
        {
            InitializeComponent();
            Loaded += SplashScreen_Loaded;
        }

        /// <summary>
        /// This is async void, so nothing awaits it and every failure has to be caught here. On the
        /// update path this method never opens the main window; that happens only through the
        /// update event handlers.
        /// </summary>
        private async void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Quick initialization
                await InitializeMinimalAsync();
                
                // Check for launcher updates
                var hasUpdate = await CheckLauncherUpdatesAsync();
                
                // This is true only when CheckLauncherUpdatesAsync stored _pendingUpdate with a
                // non-null manager, so PerformAutoUpdateAsync does not take its early return. From
                // there the launcher restarts, falls back to the main window through
                // RestartLauncher, or shuts down from OnUpdateError.
                if (hasUpdate)
                {
                    // Perform auto-update - THIS IS BLOCKING
                    await PerformAutoUpdateAsync();
                    // Method ends here, no fallback
                }
                else
                {
                    // Full initialization and start main window
                    await InitializeFullAsync();
                    await CompleteLoadingAsync();
                }
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because the exception may come from before
                // Logger.FromConfig ran.
                _logger?.Error("Error during splash screen loading", ex);
                
                // Show error state
                LoadingText.Text = "Startup Error";
                StatusText.Text = $"Error: {ex.Message}";
                
                // Show error and attempt to continue
                CustomMessageBox.Show($"Error during initialization:\n\n{ex.Message}", 
                    "Initialization Error", 
                    CustomMessageBox.MessageBoxType.Error);
                
                // Wait a bit then try to start anyway
                await Task.Delay(2000);
                
                // Fallback: try to start main window without update check
                try
                {
                    // ShowMainWindow reports its own failures and shuts down with code 1; the
                    // catch below covers anything that escapes it.
                    ShowMainWindow();
                }
                catch (Exception fallbackEx)
                {
                    _logger?.Error("Failed to create main window after initialization error", fallbackEx);
                    
                    // Final fallback: exit application gracefully
                    CustomMessageBox.Show($"Fatal error: Cannot start application\n\n{fallbackEx.Message}", 
                        "Fatal Error", 
                        CustomMessageBox.MessageBoxType.Error);
                    
                    // Exit code 1 marks an abnormal exit; the restart path uses Shutdown() with
                    // code 0.
                    Application.Current.Shutdown(1);
                }
            }
        }

        /// <summary>
        /// Reports 10, 30, 50, 70 (only with an update URL), then 80. The delays only pace the
        /// messages; nothing depends on them.
        /// </summary>
        private async Task InitializeMinimalAsync()
        {
            UpdateProgress(10, "Loading configuration...");
            await Task.Delay(300);
            
            // Initialize config
            _config = Config.Default;
            UpdateProgress(30, "Configuration loaded");
            
            _logger = Logger.FromConfig(_config.Logging);
            _logger.Startup("Splash screen loading...");
            UpdateProgress(50, "Logger initialized");
            await Task.Delay(200);
            
            // Minimal initialization for update checking
            if (!string.IsNullOrEmpty(_config.App.AutoUpdate.LauncherUpdateUrl))
            {
                // Reached only with a non-empty URL. Otherwise the manager stays null and
                // CheckLauncherUpdatesAsync reports the check as disabled.
                UpdateProgress(70, "Setting up update manager...");
                _launcherUpdateManager = new LauncherUpdateManager(_logger, _config.App.AutoUpdate.LauncherUpdateUrl);
                await Task.Delay(200);
            }
            
            UpdateProgress(80, "Ready to check for updates");
        }

        /// <summary>
        /// This runs only after CheckLauncherUpdatesAsync returned false, and every such path has
        /// already reported 100. UpdateProgressBar ignores drops below 100, so the 85 here changes
        /// only the text: 85% of 200 px is 170, which is less than the 200 already drawn.
        /// </summary>
        private async Task InitializeFullAsync()
        {
            UpdateProgress(85, "Initializing components...");
            await Task.Delay(200);
            
            // All other initialization will be done in MainWindow
            UpdateProgress(100, "Initialization complete");
            await Task.Delay(200);
        }

        /// <summary>
        /// Returns true only when an update was found and stored in _pendingUpdate. A failed check
        /// is logged and treated as no update, so startup continues.
        /// </summary>
        private async Task<bool> CheckLauncherUpdatesAsync()
        {
            UpdateProgress(90, "Checking for updates...");
            await Task.Delay(200);
            
            try
            {
                // Both a manager (created only with an update URL) and CheckOnStartup are
                // required; if either is missing, the check is reported as disabled.
                if (_launcherUpdateManager != null && _config.App.AutoUpdate.CheckOnStartup)
                {
                    var updateInfo = await _launcherUpdateManager.CheckForUpdatesAsync();
                    // A null result means no newer version.
                    if (updateInfo != null)
                    {
                        _pendingUpdate = updateInfo;
                        UpdateProgress(95, $"Update {updateInfo.Version} found");
                        _logger!.Info($"Launcher update available: {updateInfo.Version}");
                        return true;
                    }
                    else
                    {
                        UpdateProgress(100, "Launcher is up to date");
                        _logger!.Info("No launcher update available");
                    }
                }
                else
                {
                    UpdateProgress(100, "Update check disabled");
                    _logger!.Info("Launcher update check is disabled");
                }
            }
            catch (Exception ex)
            {
                _logger!.Error("Failed to check launcher updates", ex);
                UpdateProgress(100, "Update check failed");
            }
            
            await Task.Delay(200);
            return false;
        }

        /// <summary>
        /// Handlers are subscribed before the download starts, so no progress, completion or error
        /// event is missed. Any exception is routed to OnUpdateError, which ends in shutdown.
        /// </summary>
        private async Task PerformAutoUpdateAsync()
        {
            try
            {
                if (_launcherUpdateManager == null || _pendingUpdate == null)
                    return;
                
                // Switch to determinate mode for update progress, with the bar back at zero.
                // Queued behind the 95% step of the check, which would otherwise redraw it.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    _isDeterminateMode = false;
                    SwitchToDeterminateMode();
                }));
                
                // Setup update event handlers
                _launcherUpdateManager.UpdateProgress += OnUpdateProgress;
                _launcherUpdateManager.UpdateCompleted += OnUpdateCompleted;
                _launcherUpdateManager.UpdateError += OnUpdateError;
                
                // Start download and install
                await _launcherUpdateManager.DownloadAndInstallUpdateAsync(_pendingUpdate);
            }
            catch (Exception ex)
            {
                _logger!.Error("Error performing auto-update", ex);
                OnUpdateError(this, new LauncherUpdateErrorEventArgs("Failed to start update process", ex));
            }
        }

        private async Task CompleteLoadingAsync()
        {
            // Finalize loading
            LoadingText.Text = "Ready!";
            UpdateProgress(100, "Starting launcher...");
            
            // Wait a bit before proceeding
            await Task.Delay(500);
            
            // Show main window
            ShowMainWindow();
        }

        /// <summary>
        /// MainWindow is built before the fade starts, so a constructor failure is caught here
        /// while the splash is still showing.
        /// </summary>
        private void ShowMainWindow()
        {
            try
            {
                // Create main window with error handling
                _mainWindow = new MainWindow();
                
                // Smooth fade out animation
                var fadeOut = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(800),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                
                // Show comes before Close, so there is never a moment without a window on screen.
                fadeOut.Completed += (s, args) =>
                {
                    // Show main window and close splash. WPF clears Application.MainWindow when
                    // the splash closes, so the tray menu and CustomMessageBox need it set here.
                    Application.Current.MainWindow = _mainWindow;
                    _mainWindow.Show();
                    Close();
                };
                
                // Apply fade out to background
                BackgroundContainer.BeginAnimation(OpacityProperty, fadeOut);
            }
            catch (Exception ex)
            {
                _logger!.Error("Error creating main window", ex);
                
                // Show error message
                LoadingText.Text = "Startup Error";
                StatusText.Text = $"Failed to initialize: {ex.Message}";
                
                CustomMessageBox.Show($"Failed to start application:\n\n{ex.Message}", 
                    "Startup Error", 
                    CustomMessageBox.MessageBoxType.Error);
                
                // Close application
                Application.Current.Shutdown(1);
            }
        }

        #region Progress Bar Methods
        
        /// <summary>
        /// The work is queued on the dispatcher and the call returns at once; callers never wait
        /// for the bar. The first call ends the looping XAML animation.
        /// </summary>
        private void UpdateProgress(int progress, string message)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                StatusText.Text = message;
                
                // Switch from indeterminate to determinate mode on first progress update
                if (!_isDeterminateMode)
                {
                    SwitchToDeterminateMode();
                }
                
                // Update progress bar width
                UpdateProgressBar(progress);
            }));
        }
        
        /// <summary>
        /// Calling this again is a no-op once _isDeterminateMode is set. It stops the
        /// Loaded-trigger storyboard that swings Width between 0 and 200. It also clears any
        /// animation on Width, so later width animations start from a known 0.
        /// </summary>
        private void SwitchToDeterminateMode()
        {
            if (_isDeterminateMode) return;
            
            // Stop the indeterminate animation
            foreach (var trigger in ProgressIndicator.Triggers)
            {
                if (trigger is EventTrigger eventTrigger)
                {
                    foreach (var action in eventTrigger.Actions)
                    {
                        if (action is BeginStoryboard beginStoryboard)
                        {
                            beginStoryboard.Storyboard?.Stop(ProgressIndicator);
                        }
                    }
                }
            }
            
            // Remove indeterminate animation from Width property
            ProgressIndicator.BeginAnimation(FrameworkElement.WidthProperty, null);
            
            // Set initial width to 0 for clean transition
            ProgressIndicator.Width = 0;
            
            _isDeterminateMode = true;
        }
        
        /// <summary>
        /// Maps 0 to 100 onto the track width; for example, 45 on a 200 px track gives 90 px. Drops
        /// below the current width and changes under 1% are ignored unless progress is 100.
        /// </summary>
        private void UpdateProgressBar(int progress)
        {
            // Get the parent container width
            var container = ProgressIndicator.Parent as System.Windows.Controls.Border;
            // ActualWidth is 0 before layout; the fallback of 200 matches the track Width in the
            // XAML.
            var containerWidth = container?.ActualWidth > 0 ? container.ActualWidth : 200;
            
            // Calculate target width
            var targetWidth = (progress / 100.0) * containerWidth;
            
            // Get current width, handle NaN case
            var currentWidth = ProgressIndicator.Width;
            // Width returns the animated value while an animation holds it, so this is where the
            // bar visibly is. NaN (Auto) counts as 0.
            if (double.IsNaN(currentWidth) || currentWidth < 0)
            {
                currentWidth = 0;
            }
            
            // CRITICAL: Prevent regression - never go backwards
            // If new width is less than current width, ignore the update
            if (targetWidth < currentWidth && progress < 100)
            {
                // Skip this update to prevent visual regression
                return;
            }
            
            // Skip animation for very small changes to prevent overlapping animations
            var minChange = containerWidth * 0.01; // 1% of container width
            // On a 200 px track the threshold is 2 px, so a step from 90 px to 91 px is skipped. A
            // value of 100 always animates, so the bar fills.
            if (Math.Abs(currentWidth - targetWidth) < minChange && progress < 100)
            {
                return; // Skip tiny updates except for reaching 100%
            }
            
            // Create smooth width animation
            var animation = new DoubleAnimation
            {
                From = currentWidth,
                To = targetWidth,
                Duration = TimeSpan.FromMilliseconds(250), // Fast but smooth
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd // Don't revert when animation completes
            };
            
            // This replaces any running width animation. Starting From the current value keeps the
            // bar continuous, and HoldEnd keeps the end value so the next call reads it as the
            // current width.
            ProgressIndicator.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        #endregion

        #region Update Event Handlers
        
        /// <summary>
        /// Work is marshalled to the dispatcher, so the manager may raise this from any thread.
        /// Events within 50 ms of the last drawn one are dropped, not queued, except 0, 25, 50, 75
        /// and 100. With events every 10 ms, about one in five is drawn.
        /// </summary>
        private void OnUpdateProgress(object? sender, LauncherUpdateProgressEventArgs e)
        {
            // Throttle updates to 50ms (20 updates/second max)
            var now = DateTime.Now;
            var timeSinceLastUpdate = (now - _lastProgressUpdate).TotalMilliseconds;
            
            // Always allow first update, completion, or major milestones through
            var isImportantUpdate = e.Progress == 100 || e.Progress == 0 || 
                                   e.Progress == 25 || e.Progress == 50 || e.Progress == 75;
                                   
            if (timeSinceLastUpdate < ProgressUpdateThrottleMs && !isImportantUpdate && e.Progress < 100)
            {
                return; // Skip this update
            }
            
            _lastProgressUpdate = now;
            
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                StatusText.Text = e.Message;
                UpdateProgressBar(e.Progress);
            }));
        }
        
        private void OnUpdateCompleted(object? sender, LauncherUpdateEventArgs e)
        {
            // The lambda is async void; the 500 ms pause lets the full bar show before
            // RestartLauncher runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(async () =>
            {
                StatusText.Text = "Update completed! Restarting launcher...";
                UpdateProgressBar(100);
                
                await Task.Delay(500);
                
                // Restart launcher
                RestartLauncher();
            }));
        }
        
        /// <summary>
        /// CustomMessageBox.Show is modal, so the 10 s countdown starts only after the user closes
        /// the first dialog. ContinueWith runs off the UI thread, which is why there is a second
        /// dispatcher hop.
        /// </summary>
        private void OnUpdateError(object? sender, LauncherUpdateErrorEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                _logger!.Error($"Update error: {e.Message}", e.Exception);
                StatusText.Text = $"Update failed: {e.Message}";
                
                // Show error dialog
                CustomMessageBox.Show($"Update failed: {e.Message}\n\nPlease contact the administrator for assistance.\n\nDiscord: https://discord.gg/example-invite\nWebsite: https://game-server.example", 
                    "Update Failed", 
                    CustomMessageBox.MessageBoxType.Error);
                
                // Keep splash screen visible and close the application after 10 seconds
                // User must contact administrator or manually restart
                Task.Delay(10000).ContinueWith(_ =>
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // Final message before closing
                        CustomMessageBox.Show(
                            "Update is required to continue. The launcher will now close.", 
                            "Update Required", 
                            CustomMessageBox.MessageBoxType.Warning);
                        
                        // Close the application
                        Application.Current.Shutdown(1);
                    }));
                });
            }));
        }

        /// <summary>
        /// This is async void, so the catch below must handle every failure. If the script exists,
        /// this instance exits with code 0 and leaves the restart to the script. If it is missing,
        /// or anything throws, the main window opens in this process.
        /// </summary>
        private async void RestartLauncher()
        {
            try
            {
                _logger!.Info("Restarting launcher after update...");
                
                // Get the restart script path
                var restartScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restart_launcher.bat");
                
                if (File.Exists(restartScript))
                {
                    // Launch the restart script
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = restartScript,
                        UseShellExecute = true,
                        CreateNoWindow = true
                    };
                    
                    Process.Start(processInfo);
                    
                    // Close this instance
                    Application.Current.Shutdown();
                }
                else
                {
                    // Fallback: continue to main window
                    _logger.Warning("Restart script not found, continuing to main window");
                    await CompleteLoadingAsync();
                }
            }
            catch (Exception ex)
            {
                _logger!.Error("Error restarting launcher", ex);
                // Continue to main window as fallback
                await CompleteLoadingAsync();
            }
        }
        
        #endregion

    }
}
