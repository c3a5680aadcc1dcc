using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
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

    public enum FileValidationStatus
    {
        Valid,
        Missing,
        Corrupted,
        Error
    }
}
