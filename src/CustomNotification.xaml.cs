/*
 * Shows a small notification window in the bottom-right corner of the work area, with a title and
 * a message, that can close itself after a delay. The static Show overloads each build a new
 * window, fill it through SetupNotification and show it; setup places the window and may start the
 * auto-close timer. Hovering pauses that timer and leaving starts it again, and both the timer
 * tick and the close button lead to CloseWithAnimation. CloseWithAnimation clears the shared timer
 * field, plays a slide-and-fade, then closes the window once the animation time has passed.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace BraleDex
{
    public partial class CustomNotification : Window
    {
        /// <summary>
        /// Stays null when autoCloseSeconds is zero or negative, and is cleared once the close
        /// starts, so the hover handlers must null-check it before pausing or resuming.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _autoCloseTimer;
        /// <summary>
        /// The full Show overload uses this as its default and the three-argument overload passes
        /// it explicitly, so the two- and three-argument overloads all close after five seconds.
        /// </summary>
        private const int DEFAULT_AUTO_CLOSE_SECONDS = 5;

        public enum NotificationType
        {
            Information,
            Success,
            Warning,
            Error
        }

        
        public CustomNotification()
        {
            InitializeComponent();
        }

        
        /// <summary>
        /// Each call makes its own window, so several notifications can be open at once, all placed
        /// at the same corner. A value of zero or less for autoCloseSeconds keeps the window open
        /// until the close button is clicked.
        /// </summary>
        public static void Show(string message, string title = "Notification", NotificationType type = NotificationType.Information, int autoCloseSeconds = DEFAULT_AUTO_CLOSE_SECONDS)
        {
            var notification = new CustomNotification();
            notification.SetupNotification(message, title, type, autoCloseSeconds);
            // This calls the inherited instance Window.Show with no arguments, not one of the
            // static overloads here.
            notification.Show();
        }

        
        /// <summary>
        /// The title comes from GetDefaultTitle, so Show("Saved", NotificationType.Success) gets
        /// the title "Success".
        /// </summary>
        public static void Show(string message, NotificationType type)
        {
            string title = GetDefaultTitle(type);
            Show(message, title, type);
        }

        
        public static void Show(string message, string title, NotificationType type)
        {
            Show(message, title, type, DEFAULT_AUTO_CLOSE_SECONDS);
        }

        /// <summary>
        /// Runs before the window is shown, so the auto-close countdown starts just before the
        /// window appears.
        /// </summary>
        private void SetupNotification(string message, string title, NotificationType type, int autoCloseSeconds)
        {
            TitleText.Text = title;
            MessageText.Text = message;

            // Set colors based on notification type - using theme colors
            switch (type)
            {
                case NotificationType.Information:
                    TitleText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 197, 113)); // Gold text
                    break;
                case NotificationType.Success:
                    TitleText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 197, 113)); // Gold text
                    break;
                case NotificationType.Warning:
                    TitleText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 197, 113)); // Gold text
                    break;
                case NotificationType.Error:
                    TitleText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 197, 113)); // Gold text
                    break;
            }

            // Position in bottom right corner
            PositionNotification();

            // Setup auto-close timer
            if (autoCloseSeconds > 0)
            {
                SetupAutoCloseTimer(autoCloseSeconds);
            }
        }

        /// <summary>
        /// Uses Width and Height rather than the rendered size because the window has not been laid
        /// out yet. With a 1920 by 1040 work area and a 360 by 120 window, Left is 1920 - 360 - 20
        /// = 1540 and Top is 1040 - 120 - 20 = 900.
        /// </summary>
        private void PositionNotification()
        {
            double screenWidth = SystemParameters.WorkArea.Width;
            double screenHeight = SystemParameters.WorkArea.Height;

            // Position in bottom right corner with some margin
            this.Left = screenWidth - this.Width - 20;
            this.Top = screenHeight - this.Height - 20;
        }

        private void SetupAutoCloseTimer(int seconds)
        {
            _autoCloseTimer = new System.Windows.Threading.DispatcherTimer();
            _autoCloseTimer.Interval = TimeSpan.FromSeconds(seconds);
            // The handler stops the timer first so it fires only once; CloseWithAnimation then
            // clears the field.
            _autoCloseTimer.Tick += (sender, e) =>
            {
                _autoCloseTimer.Stop();
                CloseWithAnimation();
            };
            _autoCloseTimer.Start();
        }

        /// <summary>
        /// Slides the container 400 units to the right while fading it out, both over 300 ms, and
        /// closes the window on a second timer with the same 300 ms so the window goes away as the
        /// animations end.
        /// </summary>
        private void CloseWithAnimation()
        {
            // Both callers have stopped the timer; dropping it keeps a mouse leave during the
            // close from starting it again.
            _autoCloseTimer = null;

            // Slide out animation
            var slideOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 400,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn, Amplitude = 0.3 }
            };

            var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };

            MainContainer.RenderTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slideOutAnimation);
            MainContainer.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);

            // Close window after animation
            var closeTimer = new System.Windows.Threading.DispatcherTimer();
            closeTimer.Interval = TimeSpan.FromMilliseconds(300);
            closeTimer.Tick += (sender, e) =>
            {
                closeTimer.Stop();
                this.Close();
            };
            closeTimer.Start();
        }

        /// <summary>
        /// The default branch only matters for values cast from integers outside the four named
        /// members.
        /// </summary>
        private static string GetDefaultTitle(NotificationType type)
        {
            switch (type)
            {
                case NotificationType.Information:
                    return "Information";
                case NotificationType.Success:
                    return "Success";
                case NotificationType.Warning:
                    return "Warning";
                case NotificationType.Error:
                    return "Error";
                default:
                    return "Notification";
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping first keeps the auto-close tick from starting a second close while this one
            // runs.
            if (_autoCloseTimer?.IsEnabled == true)
            {
                _autoCloseTimer.Stop();
            }
            CloseWithAnimation();
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove lets the user move the window by pressing anywhere that does not handle the
            // click itself, and returns when the button is released.
            this.DragMove();
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // Pause auto-close when mouse enters
            if (_autoCloseTimer?.IsEnabled == true)
            {
                _autoCloseTimer.Stop();
            }
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Resume auto-close when mouse leaves
            if (_autoCloseTimer != null)
            {
                // Start after Stop restarts the full interval, so leaving after a hover gives
                // another five seconds by default rather than the time that was left.
                _autoCloseTimer.Start();
            }
        }
    }
}
