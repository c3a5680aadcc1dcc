/*
 * A modal WPF dialog that stands in for the system message box. Each static Show call builds a new
 * window, and SetupMessageBox sets the text, icon and title colour for the type. SetupButtons then
 * reveals only the buttons for the chosen set. ShowDialog blocks until a click handler stores
 * _result and closes the window, and only then does Show read _result back. OnSourceInitialized
 * positions the window over the application's main window before it appears.
 */
using System.Windows;
using System.Windows.Media;
using System;

namespace BraleDex
{
    public partial class CustomMessageBox : Window
    {
        public enum MessageBoxType
        {
            Information,
            Warning,
            Error,
            Question
        }

        public enum MessageBoxButton
        {
            OK,
            OKCancel,
            YesNo,
            YesNoCancel
        }

        public enum MessageBoxResult
        {
            OK,
            Cancel,
            Yes,
            No
        }

        /// <summary>
        /// This stays Cancel when the window is closed by any means other than the four buttons, so
        /// callers of Show get Cancel in that case.
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.Cancel;

        public CustomMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With only a message, the defaults give the title "Information", the information icon and
        /// a single OK button.
        /// </summary>
        public static MessageBoxResult Show(string message, 
                                          string title = "Information", 
                                          MessageBoxType type = MessageBoxType.Information, 
                                          MessageBoxButton buttons = MessageBoxButton.OK)
        {
            var messageBox = new CustomMessageBox();
            messageBox.SetupMessageBox(message, title, type, buttons);
            // This call blocks until a handler calls Close, so _result must be read after it
            // returns and not before.
            messageBox.ShowDialog();
            return messageBox._result;
        }

        // Convenience method with message and type
        public static MessageBoxResult Show(string message, MessageBoxType type)
        {
            // For example, Show(msg, MessageBoxType.Question) passes the title "Question" into the
            // three-argument overload, which picks YesNo. Show(msg, MessageBoxType.Warning) gets
            // the title "Warning" and an OK button.
            return Show(message, GetDefaultTitle(type), type);
        }

        // Convenience method with message and title
        public static MessageBoxResult Show(string message, string title, MessageBoxType type)
        {
            // This overload ends in the four-parameter Show with buttons filled in. A caller who
            // needs a custom button set must pass all four arguments.
            return Show(message, title, type, GetDefaultButtons(type));
        }

        private void SetupMessageBox(string message, string title, MessageBoxType type, MessageBoxButton buttons)
        {
            TitleText.Text = title;
            MessageText.Text = message;

            // Set icon and colors based on type
            switch (type)
            {
                case MessageBoxType.Information:
                    IconText.Text = "ℹ️";
                    TitleText.Foreground = new SolidColorBrush(Color.FromRgb(228, 197, 113)); // Gold
                    break;
                case MessageBoxType.Warning:
                    IconText.Text = "⚠️";
                    TitleText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // Yellow/Orange
                    break;
                case MessageBoxType.Error:
                    IconText.Text = "❌";
                    TitleText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
                    break;
                case MessageBoxType.Question:
                    IconText.Text = "❓";
                    TitleText.Foreground = new SolidColorBrush(Color.FromRgb(228, 197, 113)); // Gold
                    break;
            }

            // Setup buttons
            SetupButtons(buttons);
        }

        /// <summary>
        /// The same button set never shows both OK and Yes. Cancel appears only with OKCancel and
        /// YesNoCancel.
        /// </summary>
        private void SetupButtons(MessageBoxButton buttons)
        {
            // Hide all buttons first
            OkButton.Visibility = Visibility.Collapsed;
            // Every button is collapsed first so that only the chosen set is visible. Collapsed
            // buttons also take no layout space, unlike Hidden ones.
            CancelButton.Visibility = Visibility.Collapsed;
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;

            // Show relevant buttons based on type
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    OkButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    OkButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        private static string GetDefaultTitle(MessageBoxType type)
        {
            // The default arm is reached only by values outside the four named members, for
            // example an integer cast to MessageBoxType.
            return type switch
            {
                MessageBoxType.Information => "Information",
                MessageBoxType.Warning => "Warning",
                MessageBoxType.Error => "Error",
                MessageBoxType.Question => "Question",
                _ => "Message"
            };
        }

        private static MessageBoxButton GetDefaultButtons(MessageBoxType type)
        {
            // Only Question gets Yes/No. Every other type, including out-of-range values, falls
            // back to OK.
            return type == MessageBoxType.Question ? MessageBoxButton.YesNo : MessageBoxButton.OK;
        }

        // Button event handlers
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Each handler stores its result before Close, because Close lets ShowDialog return
            // and Show reads _result straight after.
            _result = MessageBoxResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Cancel;
            Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Yes;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.No;
            Close();
        }

        // Center the dialog relative to parent
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The window handle now exists but the window is not yet shown, so setting Left and
            // Top here avoids a visible jump.
            base.OnSourceInitialized(e);
            
            // Center the dialog relative to the main window
            if (Application.Current.MainWindow != null && Application.Current.MainWindow != this)
            {
                // For example, a main window with Left 100 and Width 1000 and a dialog of Width
                // 400 gives 100 + (1000 - 400) / 2 = 400.
                Left = Application.Current.MainWindow.Left + (Application.Current.MainWindow.Width - Width) / 2;
                Top = Application.Current.MainWindow.Top + (Application.Current.MainWindow.Height - Height) / 2;
            }
        }
    }
}
