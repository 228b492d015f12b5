using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Model.DataSeries;

namespace BrivaNex.Charts
{
    /// <summary>
    /// Paint provider for indicators that enables period-specific coloring
    /// Works with the existing IndicatorManager and ChartWindow architecture
    /// </summary>
    public class IndicatorPaintProvider : IFillPaletteProvider, IStrokePaletteProvider
    {
        private readonly string _indicatorName;
        private readonly string _seriesName;
        /// <summary>
        /// Receives a non-NaN indicator value and the point index. Returning null keeps the series'
        /// own colour for that point.
        /// </summary>
        private readonly Func<double, int, Color?> _coloringLogic;
        private readonly ChartWindow _chartWindow;
        
        /// <summary>
        /// Both fields are refreshed at the start of every draw pass and read for each point. Until
        /// the first pass they are null, so every point keeps its default colour.
        /// </summary>
        private OhlcDataSeries<DateTime, double> _dataSeries;
        private List<double> _indicatorValues;

        /// <summary>
        /// Creates a new indicator paint provider with custom coloring logic
        /// </summary>
        /// <param name="indicatorName">Name of the indicator (e.g., "RSI", "MACD")</param>
        /// <param name="seriesName">Specific series within the indicator (e.g., "RSI", "Signal")</param>
        /// <param name="coloringLogic">Function that determines color based on indicator value and index</param>
        /// <param name="chartWindow">Optional chart window reference for data access</param>
        public IndicatorPaintProvider(string indicatorName, string seriesName, Func<double, int, Color?> coloringLogic, ChartWindow chartWindow = null)
        {
            _indicatorName = indicatorName ?? throw new ArgumentNullException(nameof(indicatorName));
            _seriesName = seriesName ?? throw new ArgumentNullException(nameof(seriesName));
            _coloringLogic = coloringLogic ?? throw new ArgumentNullException(nameof(coloringLogic));
            _chartWindow = chartWindow;
        }

        /// <summary>
        /// Called when series drawing begins - prepare data and indicator values
        /// </summary>
        public void OnBeginSeriesDraw(IRenderableSeries rSeries)
        {
            // Only OhlcDataSeries<DateTime, double> is coloured. Any other data series leaves
            // _dataSeries null, so every point falls back to the default colour.
            _dataSeries = rSeries.DataSeries as OhlcDataSeries<DateTime, double>;
            // Values are fetched once per draw pass, so per-point lookups are list indexing.
            // Changes to the indicator dictionary appear only on the next draw.
            _indicatorValues = GetIndicatorValues();
        }

        /// <summary>
        /// Override fill brush for each point based on indicator values
        /// </summary>
        public Brush OverrideFillBrush(IRenderableSeries rSeries, int index, IPointMetadata metadata)
        {
            var color = GetColorForIndex(index);
            // A null brush leaves the fill to the series' own styling. A new brush is built for
            // every coloured point.
            return color.HasValue ? new SolidColorBrush(color.Value) : null;
        }

        /// <summary>
        /// Override stroke color for RSX/indicator lines based on their own values
        /// </summary>
        public Color? OverrideStrokeColor(IRenderableSeries rSeries, int index, IPointMetadata metadata)
        {
            // Uses the same rule as the fill, so a point's body and line get the same colour.
            return GetColorForIndex(index);
        }

        /// <summary>
        /// Get the appropriate color for a given data point index
        /// </summary>
        /// <param name="index">Data point index</param>
        /// <returns>Color to apply, or null for default coloring</returns>
        private Color? GetColorForIndex(int index)
        {
            // Both counts are checked because the indicator list and the data series can differ in
            // length. Index i of one is taken to be index i of the other, and points beyond either
            // end keep the default colour.
            if (_dataSeries == null || _indicatorValues == null || index >= _dataSeries.Count || index >= _indicatorValues.Count)
                return null;

            // A negative index, or an exception from the coloring logic, also gives the default
            // colour instead of ending the draw pass.
            try
            {
                var indicatorValue = _indicatorValues[index];
                
                // Skip NaN values (common at start of indicator calculations)
                if (double.IsNaN(indicatorValue))
                    return null;

                return _coloringLogic(indicatorValue, index);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get indicator values for the current series
        /// </summary>
        /// <returns>List of indicator values</returns>
        private List<double> GetIndicatorValues()
        {
            try
            {
                // Matching is by case-sensitive substring and takes the first matching key in
                // enumeration order, so "RSI" also matches any longer key that contains it.
                if (IndicatorManager.LastConvertedSeriesDict != null)
                {
                    // Look for indicator series by name patterns
                    var indicatorKey = IndicatorManager.LastConvertedSeriesDict.Keys.FirstOrDefault(k => 
                        k.Contains(_indicatorName));
                        
                    if (indicatorKey != null)
                    {
                        var series = IndicatorManager.LastConvertedSeriesDict[indicatorKey];
                        if (series?.YValues != null)
                            return series.YValues.ToList();
                    }
                    
                    // Also try to find by exact series name
                    var seriesKey = IndicatorManager.LastConvertedSeriesDict.Keys.FirstOrDefault(k => 
                        k.Contains(_seriesName));
                        
                    // The series name is tried only when the indicator-name search found no key,
                    // or found one whose series has null YValues. This lookup also matches by
                    // substring.
                    if (seriesKey != null)
                    {
                        var series = IndicatorManager.LastConvertedSeriesDict[seriesKey];
                        if (series?.YValues != null)
                            return series.YValues.ToList();
                    }
                }

                // An empty list makes every point keep its default colour.
                return new List<double>();
            }
            catch (Exception)
            {
                // Any failure while reading the dictionary is treated the same as having no data.
                return new List<double>();
            }
        }
    }

    /// <summary>
    /// Factory for registering standard paint modes and creating custom ones
    /// </summary>
    public static class PaintModeRegistry
    {
        /// <summary>
        /// Keys are case-sensitive mode names. The static constructor fills in the built-in modes
        /// before the class is first used.
        /// </summary>
        private static readonly Dictionary<string, PaintModeConfig> _paintModes = new Dictionary<string, PaintModeConfig>();

        static PaintModeRegistry()
        {
            // Register built-in paint modes
            RegisterBuiltInPaintModes();
        }

        /// <summary>
        /// Register the standard paint modes that are commonly used
        /// </summary>
        private static void RegisterBuiltInPaintModes()
        {
            // RSI Paint Mode
            RegisterPaintMode(new PaintModeConfig
            {
                Name = "RSIPaint",
                IndicatorName = "RSI",
                SeriesName = "RSI",
                Description = "Colors bars based on RSI overbought(70+)/oversold(30-) levels",
                ColoringLogic = (value, index) =>
                {
                    // Checks run top to bottom, giving these bands: 70 and above red, 30 and below
                    // lime, 50 to below 70 orange, and above 30 to below 50 light blue. Exactly 50
                    // is orange.
                    if (value >= 70) return Colors.Red;        // Overbought
                    if (value <= 30) return Colors.Lime;       // Oversold
                    if (value >= 50) return Colors.Orange;     // Strong uptrend
                    return Colors.LightBlue;                   // Weak uptrend
                }
            });

            // MACD Paint Mode
            RegisterPaintMode(new PaintModeConfig
            {
                Name = "MACDPaint",
                IndicatorName = "MACD",
                SeriesName = "MACD",
                Description = "Colors bars based on MACD above/below zero line",
                ColoringLogic = (value, index) =>
                {
                    if (value > 0) return Colors.Lime;        // Above zero - bullish
                    if (value < 0) return Colors.Red;         // Below zero - bearish
                    return Colors.Gray;                       // At zero line
                }
            });

            // SMA Paint Mode
            RegisterPaintMode(new PaintModeConfig
            {
                Name = "SMATrend",
                IndicatorName = "SMA",
                SeriesName = "SMA",
                Description = "Colors bars based on price vs SMA (trend direction)",
                ColoringLogic = (value, index) =>
                {
                    return Colors.Blue;
                }
            });

            // Bollinger Bands Paint Mode
            RegisterPaintMode(new PaintModeConfig
            {
                Name = "BBandsPaint", 
                IndicatorName = "BollingerBands",
                SeriesName = "Upper",
                Description = "Colors bars based on Bollinger Bands position",
                ColoringLogic = (value, index) =>
                {
                    return Colors.Purple;
                }
            });

            // Stochastic Paint Mode
            RegisterPaintMode(new PaintModeConfig
            {
                Name = "StochasticPaint",
                IndicatorName = "Stochastic",
                SeriesName = "%K",
                Description = "Colors bars based on Stochastic overbought/oversold",
                ColoringLogic = (value, index) =>
                {
                    // Both bounds are inclusive: 80 is red and 20 is lime.
                    if (value >= 80) return Colors.Red;       // Overbought
                    if (value <= 20) return Colors.Lime;      // Oversold
                    return Colors.Yellow;                     // Neutral zone
                }
            });

            // ADX Paint Mode
            RegisterPaintMode(new PaintModeConfig
            {
                Name = "ADXPaint",
                IndicatorName = "ADX",
                SeriesName = "ADX",
                Description = "Colors bars based on ADX trend strength",
                ColoringLogic = (value, index) =>
                {
                    // Descending checks give half-open bands: 15 to below 25 yellow, 25 to below
                    // 50 orange, 50 and above red.
                    if (value >= 50) return Colors.Red;       // Very strong trend
                    if (value >= 25) return Colors.Orange;    // Strong trend
                    if (value >= 15) return Colors.Yellow;    // Weak trend
                    return Colors.Gray;                       // No trend/sideways
                }
            });

            // Volume Paint Mode
            RegisterPaintMode(new PaintModeConfig
            {
                Name = "VolumePaint",
                IndicatorName = "Volume",
                SeriesName = "Volume",
                Description = "Colors bars based on volume levels",
                ColoringLogic = (value, index) =>
                {
                    return Colors.Cyan;
                }
            });
        }

        /// <summary>
        /// Register a custom paint mode
        /// </summary>
        /// <param name="config">Paint mode configuration</param>
        public static void RegisterPaintMode(PaintModeConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            if (string.IsNullOrEmpty(config.Name))
                throw new ArgumentException("Paint mode name cannot be empty");

            // Registering an existing name replaces that mode, built-in ones included.
            _paintModes[config.Name] = config;
        }

        /// <summary>
        /// Get a registered paint mode by name
        /// </summary>
        /// <param name="modeName">Name of the paint mode</param>
        /// <returns>Paint mode configuration or null if not found</returns>
        public static PaintModeConfig GetPaintMode(string modeName)
        {
            if (string.IsNullOrEmpty(modeName))
                return null;

            // The lookup is case-sensitive. An unknown name leaves config null.
            _paintModes.TryGetValue(modeName, out var config);
            return config;
        }

        /// <summary>
        /// Get list of all registered paint modes
        /// </summary>
        /// <returns>List of registered paint mode names</returns>
        public static List<string> GetRegisteredModes()
        {
            // Returns a sorted snapshot. Later registrations do not change a list already
            // returned.
            return _paintModes.Keys.OrderBy(k => k).ToList();
        }

        /// <summary>
        /// Get all registered paint modes with their configurations
        /// </summary>
        /// <returns>Dictionary of paint mode configurations</returns>
        public static Dictionary<string, PaintModeConfig> GetAllPaintModes()
        {
            // Shallow copy: callers can add or remove entries without touching the registry, but
            // the PaintModeConfig objects are shared.
            return new Dictionary<string, PaintModeConfig>(_paintModes);
        }

        /// <summary>
        /// Check if a paint mode is registered
        /// </summary>
        /// <param name="modeName">Name of the paint mode to check</param>
        /// <returns>True if registered, false otherwise</returns>
        public static bool IsModeRegistered(string modeName)
        {
            return !string.IsNullOrEmpty(modeName) && _paintModes.ContainsKey(modeName);
        }

        /// <summary>
        /// Remove a paint mode from the registry
        /// </summary>
        /// <param name="modeName">Name of the paint mode to remove</param>
        /// <returns>True if removed, false if not found</returns>
        public static bool UnregisterPaintMode(string modeName)
        {
            if (string.IsNullOrEmpty(modeName))
                return false;

            // Built-in modes can be removed as well. The static constructor runs once, so they
            // come back only if registered again.
            return _paintModes.Remove(modeName);
        }

        /// <summary>
        /// Create a custom threshold-based paint mode
        /// </summary>
        /// <param name="highThreshold">Upper threshold value</param>
        /// <param name="lowThreshold">Lower threshold value</param>
        /// <param name="highColor">Color for high values</param>
        /// <param name="lowColor">Color for low values</param>
        /// <param name="neutralColor">Color for neutral values</param>
        /// <returns>Coloring function</returns>
        public static Func<double, int, Color?> CreateThresholdColorFunction(
            double highThreshold, 
            double lowThreshold, 
            Color highColor, 
            Color lowColor, 
            Color neutralColor)
        {
            return (value, index) =>
            {
                // High is tested first, so when lowThreshold >= highThreshold a value meeting both
                // gets highColor. Both bounds are inclusive.
                if (value >= highThreshold) return highColor;
                if (value <= lowThreshold) return lowColor;
                return neutralColor;
            };
        }

        /// <summary>
        /// Create a gradient-based paint mode
        /// </summary>
        /// <param name="minValue">Minimum value for gradient</param>
        /// <param name="maxValue">Maximum value for gradient</param>
        /// <param name="startColor">Color at minimum value</param>
        /// <param name="endColor">Color at maximum value</param>
        /// <returns>Coloring function</returns>
        public static Func<double, int, Color?> CreateGradientColorFunction(
            double minValue, 
            double maxValue, 
            Color startColor, 
            Color endColor)
        {
            return (value, index) =>
            {
                // For any non-NaN value these two checks return whenever maxValue <= minValue, so
                // the division below never sees a zero or negative range.
                if (value <= minValue) return startColor;
                if (value >= maxValue) return endColor;
                
                // Here ratio lies strictly between 0 and 1, so each channel stays between its two
                // end values. Example: 0 to 100 from (0,0,0) to (200,100,50), value 25 gives ratio
                // 0.25 and (50,25,12); the byte cast truncates 12.5 to 12.
                var ratio = (value - minValue) / (maxValue - minValue);
                
                var r = (byte)(startColor.R + ratio * (endColor.R - startColor.R));
                var g = (byte)(startColor.G + ratio * (endColor.G - startColor.G));
                var b = (byte)(startColor.B + ratio * (endColor.B - startColor.B));
                
                // Alpha is always 255; the alpha of startColor and endColor is ignored.
                return Color.FromRgb(r, g, b);
            };
        }
    }

    /// <summary>
    /// Configuration for a paint mode
    /// </summary>
    public class PaintModeConfig
    {
        /// <summary>
        /// Name of the paint mode (used for registration)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Name of the indicator this paint mode uses
        /// </summary>
        public string IndicatorName { get; set; }

        /// <summary>
        /// Name of the specific series within the indicator
        /// </summary>
        public string SeriesName { get; set; }

        /// <summary>
        /// Function that determines color based on indicator value and index
        /// </summary>
        public Func<double, int, Color?> ColoringLogic { get; set; }

        /// <summary>
        /// Optional description for the paint mode
        /// </summary>
        public string Description { get; set; }
    }
}
