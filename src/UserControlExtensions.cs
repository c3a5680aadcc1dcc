using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace BraleDex
{
    public class ProgressConverter : IMultiValueConverter
    {
        /// <summary>
        /// This expects current, max and container width, in that order, all as double. Anything
        /// else, or max of zero or less, yields 0. The result is clamped to [0, width], for example
        /// 30 of 120 across 200 gives 50.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 3 && 
                values[0] is double currentValue && 
                values[1] is double maxValue && 
                values[2] is double containerWidth)
            {
                if (maxValue > 0)
                {
                    double ratio = currentValue / maxValue;
                    return Math.Max(0, Math.Min(containerWidth, containerWidth * ratio));
                }
            }
            return 0.0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The loading, error and empty states of the Home and Changelog pages.
    /// </summary>
    public static class UserControlExtensions
    {
        /// <summary>
        /// Shows the loading state, then one card per item; an empty list gets the empty state
        /// and a failure the error state. Pages start it from Loaded without awaiting it, so it
        /// catches every exception itself.
        /// </summary>
        public static async Task ShowCardsAsync<T>(this Panel container, string contentName, Func<Task<List<T>>> loadItems, Func<T, UIElement> createCard)
        {
            try
            {
                container.ShowMessage($"Loading {contentName}...");
                var items = await loadItems();

                container.Children.Clear();
                if (items.Count == 0)
                {
                    container.ShowMessage($"No {contentName} available at the moment.");
                }
                foreach (var item in items)
                {
                    container.Children.Add(createCard(item));
                }
            }
            catch (Exception ex)
            {
                container.ShowMessage($"Failed to load {contentName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the panel's children with one centred line of text.
        /// </summary>
        private static void ShowMessage(this Panel container, string message)
        {
            container.Children.Clear();
            container.Children.Add(new TextBlock
            {
                Text = message,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 18,
                Foreground = new SolidColorBrush(Color.FromRgb(228, 197, 113)),
                Margin = new Thickness(0, 50, 0, 0)
            });
        }
    }

    public enum FileValidationStatus
    {
        Valid,
        Missing,
        Corrupted,
        Error
    }
}
