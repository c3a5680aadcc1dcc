/*
 * Presents an available launcher update and lets the user install it now or defer it. The
 * constructor subscribes to the update manager's progress, completion and error events, and
 * OnClosed removes those handlers again. Clicking update asks the manager to download and install,
 * while _isUpdating and the disabled buttons block a second start. The manager's events then
 * rewrite the button text, and an error or failed start restores the buttons so the user can
 * retry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraleDex
{
    public partial class UpdateNotificationWindow : Window
    {
        private LauncherUpdateInfo _updateInfo;
        private LauncherUpdateManager _updateManager;
        /// <summary>
        /// Set when an update starts and cleared only on failure, so after a successful start both
        /// buttons stay disabled.
        /// </summary>
        private bool _isUpdating = false;

        public event EventHandler? UpdateRequested;
        public event EventHandler? RemindLaterRequested;

        public UpdateNotificationWindow(LauncherUpdateInfo updateInfo, LauncherUpdateManager updateManager)
        {
            InitializeComponent();
            _updateInfo = updateInfo;
            _updateManager = updateManager;

            // Set up events
            this.Loaded += UpdateNotificationWindow_Loaded;
            _updateManager.UpdateProgress += OnUpdateProgress;
            _updateManager.UpdateCompleted += OnUpdateCompleted;
            _updateManager.UpdateError += OnUpdateError;
        }

        private void UpdateNotificationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PopulateUpdateInfo();
        }

        /// <summary>
        /// Any exception keeps the fields filled so far and puts an error message in the release
        /// notes. A FileSize of 15728640 bytes divided by 1048576 shows "15.0 MB".
        /// </summary>
        private void PopulateUpdateInfo()
        {
            try
            {
                VersionText.Text = $"Version {_updateInfo.Version} is available";
                ReleaseNotesText.Text = string.IsNullOrEmpty(_updateInfo.ReleaseNotes) ? 
                    "No release notes available." : _updateInfo.ReleaseNotes;
                
                // Format file size
                double sizeInMB = _updateInfo.FileSize / (1024.0 * 1024.0);
                FileSizeText.Text = $"{sizeInMB:F1} MB";
                
                // The / in this format is replaced by the current culture's date separator.
                ReleaseDateText.Text = _updateInfo.ReleaseDate.ToString("dd/MM/yyyy HH:mm");
                
                // Show mandatory status
                RequiredText.Text = _updateInfo.Mandatory ? "Yes" : "No";
                RequiredText.Foreground = _updateInfo.Mandatory ? 
                    System.Windows.Media.Brushes.Orange : 
                    System.Windows.Media.Brushes.LightGreen;
            }
            catch (Exception)
            {
                ReleaseNotesText.Text = "Error loading update information.";
            }
        }

        /// <summary>
        /// async void because it is an event handler, so every failure is caught here and none
        /// escapes to the dispatcher. A false result or an exception restores the buttons and
        /// clears _isUpdating; a true result leaves them disabled while progress and completion
        /// events rewrite the button text.
        /// </summary>
        private async void UpdateNowButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            
            _isUpdating = true;
            UpdateNowButton.IsEnabled = false;
            RemindLaterButton.IsEnabled = false;
            
            try
            {
                UpdateNowButton.Content = "Updating...";
                
                // Start the update process
                bool updateStarted = await _updateManager.DownloadAndInstallUpdateAsync(_updateInfo);
                
                if (!updateStarted)
                {
                    MessageBox.Show("Update failed. Please try again later.", "Update Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    UpdateNowButton.Content = "Update Now";
                    UpdateNowButton.IsEnabled = true;
                    RemindLaterButton.IsEnabled = true;
                    _isUpdating = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Update failed: {ex.Message}", "Update Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateNowButton.Content = "Update Now";
                UpdateNowButton.IsEnabled = true;
                RemindLaterButton.IsEnabled = true;
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Raises RemindLaterRequested before closing, so subscribers run while the window is still
        /// open.
        /// </summary>
        private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
        {
            RemindLaterRequested?.Invoke(this, EventArgs.Empty);
            this.Close();
        }

        /// <summary>
        /// These handlers post their work through Dispatcher.InvokeAsync so the UI is touched on
        /// its own thread whichever thread the manager raises events on. A message of "Downloading"
        /// with progress 40 makes the button read "Downloading (40%)".
        /// </summary>
        private void OnUpdateProgress(object? sender, LauncherUpdateProgressEventArgs e)
        {
            // Update progress in UI - no need for progress bar in notification window
            Dispatcher.InvokeAsync(() =>
            {
                UpdateNowButton.Content = $"{e.Message} ({e.Progress}%)";
            });
        }

        private void OnUpdateCompleted(object? sender, LauncherUpdateEventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                UpdateNowButton.Content = "Update Complete!";
            });
        }

        /// <summary>
        /// Resets the same state as a failed start so the user can retry.
        /// </summary>
        private void OnUpdateError(object? sender, LauncherUpdateErrorEventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                MessageBox.Show($"Update error: {e.Message}", "Update Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateNowButton.Content = "Update Now";
                UpdateNowButton.IsEnabled = true;
                RemindLaterButton.IsEnabled = true;
                _isUpdating = false;
            });
        }

        /// <summary>
        /// Without this, the manager would keep referencing the closed window and later updates
        /// would still run its handlers.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribe from events
            if (_updateManager != null)
            {
                _updateManager.UpdateProgress -= OnUpdateProgress;
                _updateManager.UpdateCompleted -= OnUpdateCompleted;
                _updateManager.UpdateError -= OnUpdateError;
            }
            
            base.OnClosed(e);
        }
    }
}
