using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using BrivaNex.Models;

namespace BrivaNex
{
    /// <summary>
    /// Helper class for applying custom bar colors to charts
    /// Encapsulates SciChart palette provider logic
    /// </summary>
    public static class BarColorHelper
    {
        // Active palette providers per chart
        private static readonly Dictionary<ChartWindow, IBarColorProvider> ActiveProviders = new Dictionary<ChartWindow, IBarColorProvider>();

        /// <summary>
        /// Apply custom colors to a chart's price series
        /// </summary>
        /// <param name="chartWindow">The chart to color</param>
        /// <param name="indicatorName">Name of the indicator providing colors</param>
        /// <param name="barColorConfigs">Configuration for how to color bars</param>
        /// <param name="parameters">Indicator parameters (may contain threshold levels, etc.)</param>
        public static void ApplyBarColors(ChartWindow chartWindow,
                                         string indicatorName,
                                         List<BarColorConfig> barColorConfigs,
                                         Dictionary<string, object> parameters = null)
        {
            // Null chart or empty configs return without changes, leaving any earlier provider in
            // place.
            if (chartWindow == null || barColorConfigs == null || barColorConfigs.Count == 0)
                return;

            // Failures are written only to debug output, and the caller gets no signal.
            try
            {
                var paletteProvider = new GenericBarColorProvider(
                    indicatorName,
                    barColorConfigs,
                    parameters);

                // One provider per chart: this replaces whatever provider the chart had, whichever
                // indicator installed it.
                ActiveProviders[chartWindow] = paletteProvider;

                // Apply to the first/main series (usually price series)
                var mainSeries = chartWindow.sciChart.RenderableSeries.FirstOrDefault();
                // Only the first renderable series is coloured. With no series the provider is
                // still recorded.
                if (mainSeries != null)
                {
                    mainSeries.PaletteProvider = paletteProvider;
                }
            }
            catch (Exception ex)
            {
                // Don't crash the application
                System.Diagnostics.Debug.WriteLine($"Error applying bar colors: {ex.Message}");
            }
        }

        /// <summary>
        /// Remove bar colors from a chart and restore default
        /// </summary>
        public static void RemoveBarColors(ChartWindow chartWindow, string indicatorName)
        {
            if (chartWindow == null)
                return;

            try
            {
                // Only remove if this indicator is managing the colors
                if (ActiveProviders.TryGetValue(chartWindow, out var provider))
                {
                    // Only the indicator that installed the current provider can remove it; a call
                    // naming another indicator changes nothing.
                    if (provider is GenericBarColorProvider gProvider &&
                        gProvider.IndicatorName == indicatorName)
                    {
                        var mainSeries = chartWindow.sciChart.RenderableSeries.FirstOrDefault();
                        if (mainSeries != null)
                        {
                            mainSeries.PaletteProvider = null;
                        }

                        // Entries leave ActiveProviders only here, so a chart stays listed until
                        // its own indicator removes the colours.
                        ActiveProviders.Remove(chartWindow);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error removing bar colors: {ex.Message}");
            }
        }

        /// <summary>
        /// Create color series data from indicator results and bar color configs
        /// </summary>
        public static Dictionary<string, List<Color?>> CreateBarColorSeries(
            Dictionary<string, List<double>> indicatorResults,
            List<BarColorConfig> barColorConfigs,
            Dictionary<string, object> parameters,
            int dataPoints)
        {
            // Adds one list per config whose series is found, keyed "{IndicatorName}_BarColors".
            // Configs sharing an IndicatorName overwrite each other, and configs whose series is
            // missing add nothing.
            var colorSeries = new Dictionary<string, List<Color?>>();

            foreach (var config in barColorConfigs)
            {
                // Starts as dataPoints nulls, where null means no custom colour. Bars the chosen
                // mode does not reach stay null.
                var colors = new List<Color?>(new Color?[dataPoints]);

                // Get indicator values (e.g., CFB slope values)
                var seriesName = config.SeriesName ?? config.IndicatorName;

                if (indicatorResults.TryGetValue(seriesName, out var indicatorValues))
                {
                    switch (config.ColorType)
                    {
                        case BarColorType.Simple:
                            // All bars same color
                            for (int i = 0; i < dataPoints; i++)
                            {
                                // Colours all dataPoints bars even when the series is shorter.
                                colors[i] = config.Color;
                            }
                            break;

                        case BarColorType.ThresholdBased:
                            ApplyThresholdColors(indicatorValues, config, parameters, colors);
                            break;

                        case BarColorType.ValueBased:
                            // Direct value to color mapping using the coloring logic
                            if (config.ColoringLogic != null)
                            {
                                // With no ColoringLogic every bar stays null.
                                for (int i = 0; i < dataPoints && i < indicatorValues.Count; i++)
                                {
                                    colors[i] = config.ColoringLogic(indicatorValues[i], i);
                                }
                            }
                            break;

                        case BarColorType.Gradient:
                            ApplyGradientColors(indicatorValues, config, colors);
                            break;
                    }

                    // Store the color series
                    colorSeries[$"{config.IndicatorName}_BarColors"] = colors;
                }
            }

            return colorSeries;
        }

        /// <summary>
        /// Apply threshold-based colors to indicator values
        /// </summary>
        private static void ApplyThresholdColors(
            List<double> values,
            BarColorConfig config,
            Dictionary<string, object> parameters,
            List<Color?> colors)
        {
            // Get threshold values from parameters
            var upperThreshold = GetParameterValue(parameters, config.UpperThresholdParam);
            // A missing or unparseable threshold disables that side of the test.
            var lowerThreshold = GetParameterValue(parameters, config.LowerThresholdParam);

            for (int i = 0; i < values.Count && i < colors.Count; i++)
            {
                var value = values[i];

                // The upper test runs first, so a value meeting both thresholds gets the upper
                // colour. NaN meets neither and gets the middle colour, and bars beyond
                // values.Count stay null.
                if (upperThreshold.HasValue && value >= upperThreshold.Value)
                {
                    colors[i] = config.UpperColor ?? Colors.Red;
                }
                else if (lowerThreshold.HasValue && value <= lowerThreshold.Value)
                {
                    colors[i] = config.LowerColor ?? Colors.Lime;
                }
                else
                {
                    colors[i] = config.MiddleColor ?? Colors.Gray;
                }
            }
        }

        /// <summary>
        /// Apply gradient colors based on value magnitude
        /// </summary>
        private static void ApplyGradientColors(
            List<double> values,
            BarColorConfig config,
            List<Color?> colors)
        {
            if (values.Count == 0)
                return;

            // Find min and max for normalization
            var validValues = values.Where(v => !double.IsNaN(v)).ToList();
            if (validValues.Count == 0)
                return;

            // NaN values are left out of min and max and coloured null below.
            double minValue = validValues.Min();
            double maxValue = validValues.Max();
            double range = maxValue - minValue;
            // A flat series gets range 1, so every value normalizes to 0 and takes the start
            // colour.
            if (range == 0) range = 1;

            Color startColor = config.GradientStartColor ?? Colors.Blue;
            Color endColor = config.GradientEndColor ?? Colors.Red;

            for (int i = 0; i < values.Count && i < colors.Count; i++)
            {
                if (double.IsNaN(values[i]))
                {
                    colors[i] = null;
                    continue;
                }

                // Normalize value to 0-1 range
                double normalized = (values[i] - minValue) / range;
                normalized = Math.Max(0, Math.Min(1, normalized));

                // Interpolate between colors
                byte r = (byte)(startColor.R + normalized * (endColor.R - startColor.R));
                byte g = (byte)(startColor.G + normalized * (endColor.G - startColor.G));
                byte b = (byte)(startColor.B + normalized * (endColor.B - startColor.B));
                byte a = (byte)(startColor.A + normalized * (endColor.A - startColor.A));

                // Channels are interpolated and truncated: start 0 and end 255 at 0.5 give 127.
                colors[i] = Color.FromArgb(a, r, g, b);
            }
        }

        /// <summary>
        /// Extract parameter value from parameters dictionary, handling nulls
        /// </summary>
        private static double? GetParameterValue(Dictionary<string, object> parameters, string paramName)
        {
            // Returns null for a missing name or dictionary, an absent key, or a value that is not
            // a double, an int or text that parses. Text is parsed with the current culture.
            if (string.IsNullOrEmpty(paramName) || parameters == null)
                return null;

            if (parameters.TryGetValue(paramName, out var value))
            {
                if (value is double dValue)
                    return dValue;
                if (value is int iValue)
                    return iValue;
                if (double.TryParse(value?.ToString(), out var parsed))
                    return parsed;
            }

            return null;
        }
    }
}
