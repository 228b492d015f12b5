/*
 * Colors the bars of an OHLC chart series from per-bar trend values, acting as both fill and
 * stroke palette provider. Every draw callback first runs EnsureCache, which rebuilds a per-index
 * color cache when it sees a different OHLC series instance or a bar count that differs from the
 * cached length. A rebuild reads trend values from IndicatorCalculator.GetTrendData, turns the
 * BullColor and BearColor parameters into colors, and installs a coloring delegate on the first
 * color config. It then has BarColorHelper.CreateBarColorSeries build the cache. Stroke returns
 * the cached color, while fill makes bars with close at or above open transparent and gives the
 * rest a solid brush.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using BrivaNex.Models;
using System.Text.Json;
using System.Linq;

namespace BrivaNex
{
    public class GenericBarColorProvider : IFillPaletteProvider, IStrokePaletteProvider, IBarColorProvider
    {
        private readonly string _indicatorName;
        private readonly List<BarColorConfig> _colorConfigs;
        private readonly Dictionary<string, object> _parameters;
        /// <summary>
        /// Last OHLC series seen by EnsureCache. It is assigned only a non-null series, and only
        /// just before a rebuild, so it is non-null whenever _colorCache is.
        /// </summary>
        private OhlcDataSeries<DateTime, double> _dataSeries;
        /// <summary>
        /// Holds one color list per key of the data dictionary handed to CreateBarColorSeries. A
        /// null entry at an index means no override for that bar.
        /// </summary>
        private Dictionary<string, List<Color?>> _colorCache;

        public string IndicatorName => _indicatorName;

        public GenericBarColorProvider(string indicatorName, List<BarColorConfig> colorConfigs, Dictionary<string, object> parameters = null)
        {
            _indicatorName = indicatorName;
            _colorConfigs = colorConfigs;
            // Defaults to an empty dictionary so GetParameterValue can call TryGetValue without a
            // null check.
            _parameters = parameters ?? new Dictionary<string, object>();
        }

        // Helper method to safely extract parameter values
        private static T GetParameterValue<T>(Dictionary<string, object> parameters, string key, T defaultValue)
        {
            // A missing key yields defaultValue. A JsonElement is read with the getter matching T
            // (int, double, string or bool), and a getter that throws falls back to defaultValue.
            // Any other value, or a JsonElement when T is none of those four, goes through
            // Convert.ChangeType, and any exception there also yields defaultValue. Example: a
            // stored double 1.0 requested as int converts to 1.
            if (!parameters.TryGetValue(key, out var value))
            {
                return defaultValue;
            }

            // Handle JsonElement conversion
            if (value is JsonElement jsonElement)
            {
                try
                {
                    if (typeof(T) == typeof(int)) return (T)(object)jsonElement.GetInt32();
                    if (typeof(T) == typeof(double)) return (T)(object)jsonElement.GetDouble();
                    if (typeof(T) == typeof(string)) return (T)(object)jsonElement.GetString();
                    if (typeof(T) == typeof(bool)) return (T)(object)jsonElement.GetBoolean();
                }
                catch
                {
                    return defaultValue;
                }
            }

            // Handle direct casting for other types
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        public void OnBeginSeriesDraw(IRenderableSeries rSeries)
        {
            // Builds or refreshes the cache once per draw, before the per-point override calls.
            EnsureCache(rSeries);
        }

        public Brush OverrideFillBrush(IRenderableSeries rSeries, int index, IPointMetadata metadata)
        {
            // Repeated per point so the cache is valid even without OnBeginSeriesDraw. After the
            // first rebuild the check is only a reference and count comparison.
            EnsureCache(rSeries);
            
            var color = GetColorForIndex(index);
            // Null leaves the series' own fill for this bar.
            if (!color.HasValue)
                return null;

            // For OHLC series, don't override fill - let the stroke coloring work properly
            // The issue is that OHLC series use FillBrush for bars, so we need to be careful
            if (_dataSeries != null && index < _dataSeries.Count)
            {
                // Close equal to open counts as bullish, so doji bars get a transparent fill too.
                // Only bars with close below open get a colored body.
                bool isBullish = _dataSeries.CloseValues[index] >= _dataSeries.OpenValues[index];
                if (isBullish)
                {
                    return Brushes.Transparent; // Make bullish bars transparent
                }
            }
            
            // Allocates a new brush for each colored point on every draw.
            return new SolidColorBrush(color.Value);
        }

        public Color? OverrideStrokeColor(IRenderableSeries rSeries, int index, IPointMetadata metadata)
        {
            EnsureCache(rSeries);
            // Uses the same cached color as the fill. Null keeps the series' default stroke.
            return GetColorForIndex(index);
        }

        private void EnsureCache(IRenderableSeries rSeries)
        {
            // A series that is not OhlcDataSeries<DateTime, double> leaves the cache and
            // _dataSeries as they were.
            if (!(rSeries.DataSeries is OhlcDataSeries<DateTime, double> ohlc))
                return;

            // Rebuilds on a new series instance, a missing cache, or a count mismatch, for example
            // 500 cached colors against 501 bars. An empty cache makes FirstOrDefault null, so the
            // comparison is always true and the cache rebuilds on every call.
            if (ohlc != _dataSeries || _colorCache == null || ohlc.Count != _colorCache.Values.FirstOrDefault()?.Count)
            {
                _dataSeries = ohlc;
                UpdateColorCache();
            }
        }

        private Color? GetColorForIndex(int index)
        {
            // The cache check also guards _dataSeries, since a non-null cache implies a non-null
            // series.
            if (_colorCache == null || index >= _dataSeries.Count)
                return null;

            // Return the first color from cache (for single indicator case)
            foreach (var kv in _colorCache)
            {
                // Takes the first list long enough to cover the index and skips null or shorter
                // lists.
                if (kv.Value != null && index < kv.Value.Count)
                    return kv.Value[index];
            }
            return null;
        }

        private void UpdateColorCache()
        {
            try
            {
                // Clears the cache so later lookups return null until a series is set.
                if (_dataSeries == null)
                {
                    _colorCache = null;
                    return;
                }

                // Create fake indicator data to trigger color logic
                var data = new Dictionary<string, List<double>>();
                int seriesCount = _dataSeries.Count;
                // One 1.0 per bar keyed by the indicator name. The coloring delegate below ignores
                // this value and reads trendData instead.
                data[_indicatorName] = Enumerable.Repeat(1.0, seriesCount).ToList();


                // Get current parameter values using the new parameter system
                var currentParams = _parameters;
                
                // Get trend data from IndicatorCalculator
                var trendData = IndicatorCalculator.GetTrendData(_indicatorName);
                
                // Apply ColorBars parameter logic
                if (trendData != null && trendData.Count > 0)
                {
                    // Get parameter values using helper method
                    var colorBars = GetParameterValue(currentParams, "ColorBars", 1);
                    // Color indices default to 0 (Green and Red). ColorBars defaults to 1, so
                    // coloring is on unless the parameter says otherwise.
                    var selectedBullColorIndex = GetParameterValue(currentParams, "BullColor", 0);
                    var selectedBearColorIndex = GetParameterValue(currentParams, "BearColor", 0);

                    // If ColorBars is not 1, or there is no trend data, the config's existing
                    // ColoringLogic is kept and still used at the rebuild below.
                    if (colorBars == 1 && _dataSeries != null && _dataSeries.Count > 0)
                    {
                        // Define color options that match the UI namespaces
                        var bullColors = new Color[] { System.Windows.Media.Colors.Green, System.Windows.Media.Colors.Blue, System.Windows.Media.Colors.Cyan, System.Windows.Media.Colors.Lime, System.Windows.Media.Colors.Yellow, System.Windows.Media.Colors.White };
                        var bearColors = new Color[] { System.Windows.Media.Colors.Red, System.Windows.Media.Colors.Magenta, System.Windows.Media.Colors.Orange, System.Windows.Media.Colors.DarkRed, System.Windows.Media.Colors.Maroon, System.Windows.Media.Colors.Brown };
                        
                        // Ensure valid indices
                        selectedBullColorIndex = Math.Max(0, Math.Min(selectedBullColorIndex, bullColors.Length - 1));
                        // Clamps out-of-range indices, for example BullColor 9 becomes 5 (White)
                        // and -1 becomes 0 (Green).
                        selectedBearColorIndex = Math.Max(0, Math.Min(selectedBearColorIndex, bearColors.Length - 1));
                        
                        var selectedBullColor = bullColors[selectedBullColorIndex];
                        var selectedBearColor = bearColors[selectedBearColorIndex];
                        
                        // Update the color config for the indicator name to use selected colors
                        var indicatorConfig = _colorConfigs.FirstOrDefault();
                        if (indicatorConfig != null)
                        {
                            // Replaces the delegate on the caller's config object, so the change
                            // persists into later rebuilds and to anything else holding that
                            // config.
                            indicatorConfig.ColoringLogic = (value, index) =>
                            {
                                // Positive trend gives the bull color and negative gives the bear
                                // color. Zero, NaN, or an index beyond trendData gives null,
                                // meaning no override.
                                if (index < trendData.Count)
                                {
                                    double trend = trendData[index];
                                    if (double.IsNaN(trend)) return null;
                                    if (trend > 0) return selectedBullColor;
                                    if (trend < 0) return selectedBearColor;
                                }
                                return null;
                            };
                        }
                    }
                }

                // The requested length matches the bar count, which keeps the count check in
                // EnsureCache stable until the series grows or shrinks.
                _colorCache = BarColorHelper.CreateBarColorSeries(data, _colorConfigs, currentParams, _dataSeries?.Count ?? 0);
            }
            catch (Exception)
            {
                // On any failure the cache is nulled, so no bar is overridden and the next
                // EnsureCache call tries to rebuild again.
                _colorCache = null;
            }
        }
    }
}
