using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace BrivaNex.Converters
{
    /// <summary>
    /// Converts verbose series names like "ADXR2" into simple names like "ADXR" for legend display.
    /// </summary>
    public class SeriesNameSimplifierConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string and empty values pass through unchanged.
            if (!(value is string seriesKey) || string.IsNullOrEmpty(seriesKey))
                return value;

            // Remove the numeric suffix: ADXR2_101_1 -> ADXR
            // This matches the pattern: number(_number)* at the end
            string nameWithoutTimeframe = Regex.Replace(seriesKey, @"\d+(_\d+)*$", "");
            // Removes the underscore left when the digits followed one: "RSI_14" becomes "RSI_",
            // then "RSI". Digits inside the name stay.
            nameWithoutTimeframe = nameWithoutTimeframe.TrimEnd('_');

            // A key made only of digits would end up empty, so the original key is kept.
            if (string.IsNullOrEmpty(nameWithoutTimeframe))
                return seriesKey;

            // Add space before camelCase transitions: "SubChartATR" -> "Sub Chart ATR", "AutoChannelFinder" -> "Auto Channel Finder"
            return Regex.Replace(nameWithoutTimeframe, @"(?<!^)(?=[A-Z][a-z])|(?<=[a-z])(?=[A-Z])", " ");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter works one way only.
            throw new NotSupportedException();
        }
    }
}
