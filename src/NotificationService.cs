/*
 * Puts a tray icon with "Open Launcher" and "Exit" menu items on screen and shows in-app toasts
 * for update completion, update failure and game launch. The constructor resolves a display name,
 * then builds the icon. Failures there are logged and not thrown, so the service can exist without
 * a working tray icon. Each notification plays a system sound, then shows the toast through
 * Dispatcher.Invoke, so callers can be on any thread. Dispose removes the tray icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace BraleDex
{
    public class NotificationService
    {
        /// <summary>
        /// Stays null if InitializeNotificationIcon fails before assignment, which is why Dispose
        /// uses a null-conditional call.
        /// </summary>
        private NotifyIcon _notifyIcon;
        private readonly Logger _logger;
        /// <summary>
        /// Used as the tray icon's tooltip text.
        /// </summary>
        private readonly string _applicationName;

        public NotificationService(Logger logger)
        {
            _logger = logger;
            
            // Get application name from the assembly title
            try
            {
                var assemblyTitle = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>();
                // A missing AssemblyTitle attribute falls back to the fixed name, and so does any
                // exception in the catch below.
                _applicationName = assemblyTitle?.Title ?? "Serenity Launcher";
            }
            catch
            {
                _applicationName = "Serenity Launcher";
            }
            
            InitializeNotificationIcon();
        }

        private void InitializeNotificationIcon()
        {
            try
            {
                // Created hidden and made visible only after the context menu is attached, so the
                // icon never appears without its menu.
                _notifyIcon = new NotifyIcon
                {
                    Icon = GetApplicationIcon(),
                    Visible = false,
                    Text = _applicationName
                };

                // Create context menu for tray icon
                var contextMenu = new ContextMenuStrip();
                // The handler goes through the WPF dispatcher, so the window calls run on the WPF
                // thread whichever thread raises the click.
                contextMenu.Items.Add("Open Launcher", null, (s, e) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // MainWindow can be null, for example during startup or shutdown, and then
                        // the click does nothing.
                        if (Application.Current.MainWindow != null)
                        {
                            // Show comes first so a hidden window becomes visible, then a
                            // minimized one is restored, then it is brought to the foreground.
                            Application.Current.MainWindow.Show();
                            Application.Current.MainWindow.WindowState = WindowState.Normal;
                            Application.Current.MainWindow.Activate();
                        }
                    });
                });
                contextMenu.Items.Add("Exit", null, (s, e) =>
                {
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                });

                _notifyIcon.ContextMenuStrip = contextMenu;
                _notifyIcon.Visible = true;

                _logger.Info("Notification service initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to initialize notification service", ex);
            }
        }

        public void ShowUpdateCompletedNotification()
        {
            try
            {
                // The sound plays before the toast. A sound failure is only logged as a warning
                // and does not stop the toast.
                PlayNotificationSound();

                // Invoke is synchronous, so a background caller blocks until
                // CustomNotification.Show returns on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomNotification.Show("Game update completed successfully!", 
                        "Update Complete", 
                        CustomNotification.NotificationType.Success, 
                        5);
                });

                _logger.Info("Update completed notification shown");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to show update completed notification", ex);
            }
        }

        public void ShowUpdateFailedNotification(string errorMessage)
        {
            try
            {
                PlayNotificationSound();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The caller's message is embedded as given; a null message renders as just
                    // "Update failed: ". It gets the longest display value of the three
                    // notifications: 8, against 5 and 4.
                    CustomNotification.Show($"Update failed: {errorMessage}", 
                        "Update Failed", 
                        CustomNotification.NotificationType.Error, 
                        8);
                });

                _logger.Info("Update failed notification shown");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to show update failed notification", ex);
            }
        }

        public void ShowGameLaunchedNotification()
        {
            try
            {
                PlayNotificationSound();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomNotification.Show("Game launched successfully!", 
                        "Game Launched", 
                        CustomNotification.NotificationType.Success, 
                        4);
                });

                _logger.Info("Game launched notification shown");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to show game launched notification", ex);
            }
        }

        private void PlayNotificationSound()
        {
            try
            {
                // Uses the OS sound mapped to the Asterisk event, so what the user hears follows
                // their sound settings.
                System.Media.SystemSounds.Asterisk.Play();
                _logger.Info("Notification sound played successfully");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Could not play notification sound: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries three sources in order: the pack resource compiled into the app, an icon.ico file
        /// under Assets next to the executable, and the stock information icon. Either way, the
        /// tray icon always gets some icon.
        /// </summary>
        private System.Drawing.Icon GetApplicationIcon()
        {
            try
            {
                // Prefer embedding the application's ICO from WPF resources
                var resourceUri = new Uri("pack://application:,,,/Assets/icon.ico", UriKind.Absolute);
                // GetResourceStream throws IOException rather than returning null for a missing
                // resource, and the file on disk is still to be tried then.
                System.Windows.Resources.StreamResourceInfo? streamInfo = null;
                try
                {
                    streamInfo = Application.GetResourceStream(resourceUri);
                }
                catch (IOException)
                {
                }
                if (streamInfo != null)
                {
                    var icon = new System.Drawing.Icon(streamInfo.Stream);
                    _logger.Info("Custom application icon loaded from WPF resource");
                    return icon;
                }

                // Fallback to path on disk
                var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "icon.ico");
                // BaseDirectory is the application's base folder, not the current working
                // directory, so the lookup does not depend on where the process was started.
                if (File.Exists(iconPath))
                {
                    var icon = new System.Drawing.Icon(iconPath);
                    _logger.Info("Custom application icon loaded from file system");
                    return icon;
                }

                _logger.Warning("Custom icon not found, using system information icon");
                return System.Drawing.SystemIcons.Information;
            }
            catch (Exception ex)
            {
                _logger.Error("Error loading custom application icon", ex);
                // A corrupt icon file or stream throws when the Icon is built and also ends here
                // with the stock icon.
                return System.Drawing.SystemIcons.Information;
            }
        }

        public void Dispose()
        {
            try
            {
                // Disposing the NotifyIcon removes it from the tray. Without this, the icon can
                // stay in the tray after the process exits, until the pointer passes over it.
                _notifyIcon?.Dispose();
                _logger.Info("Notification service disposed");
            }
            catch (Exception ex)
            {
                _logger.Error("Error disposing notification service", ex);
            }
        }
    }
}
