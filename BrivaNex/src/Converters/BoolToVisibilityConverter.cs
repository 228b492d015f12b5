/*
 * Maps a bool binding value to Visible or Collapsed, optionally inverted, and maps Visible back to
 * true.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace BrivaNex.Converters
{
    /// <summary>
    /// Converts boolean values to Visibility enum values.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Applies only in Convert; ConvertBack ignores it.
        /// </summary>
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or non-bool values count as false.
            bool visible = value is bool && (bool)value;
            if (Invert) visible = !visible;
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden and Collapsed both convert back to false.
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
