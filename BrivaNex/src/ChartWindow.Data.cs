using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using BrivaNex.Models;

namespace BrivaNex
{
    public partial class ChartWindow
    {
        private void UpdateExistingChartData()
        {
            // This assumes the first renderable series is the price series.
            var lineSeries = sciChart.RenderableSeries[0];
            var dataSeries = lineSeries.DataSeries as OhlcDataSeries<DateTime, double>;
            if (dataSeries != null)
            {
                dataSeries.Clear(false);

                // Every column list comes from the same list in the same order, so index i is one
                // bar across all five.
                var xValues = marketDataList.Select(d => d.DateTime).ToList();
                var openValues = marketDataList.Select(d => d.Open).ToList();
                var highValues = marketDataList.Select(d => d.High).ToList();
                var lowValues = marketDataList.Select(d => d.Low).ToList();
                var closeValues = marketDataList.Select(d => d.Close).ToList();

                dataSeries.Append(xValues, openValues, highValues, lowValues, closeValues);
                lineSeries.IsVisible = true;
            }
            else
            {
                System.Windows.MessageBox.Show("ERROR: DataSeries is null or not OhlcDataSeries<DateTime, double>", "Debug");
            }
        }

        [Obsolete("Legacy CSV loader. Use LoadDataByBarCount() or LoadDataByDateRange() for all data loading.")]
        private void LoadChartData()
        {
            try
            {
                // Use the MarketDataLoader class
                marketDataList = MarketDataLoader.ReadMarketData(filePath);
                string fileName = Path.GetFileNameWithoutExtension(filePath);

                // Set symbol and source properties if not already set
                if (string.IsNullOrEmpty(CurrentSymbol))
                {
                    // A symbol or source that was already set is kept. Only empty values are
                    // filled from the file.
                    CurrentSymbol = fileName;
                }
                if (string.IsNullOrEmpty(CurrentSource))
                {
                    CurrentSource = DetermineSourceFromFilePath(filePath);
                }

                // The active list must be set before the chart is built or refreshed.
                activeDataList = marketDataList;

                // An empty chart is built from scratch. Otherwise only the price data is replaced,
                // which keeps any overlays in place.
                if (sciChart.RenderableSeries.Count == 0)
                {
                    CreateInitialChart(fileName);
                }
                else
                {
                    UpdateExistingChartData();
                }

                // The axes are rebound after the data changes and before overlays are refreshed
                // against it.
                RebindAllXAxes();
                RefreshOverlays();
                UpdateFloatingInfoPanel();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("ERROR in LoadChartData: " + ex.Message, "Debug Error");
            }
        }

        public void UpdateThemeOnly()
        {
            // Save current chart state before theme update
            var currentXRange = ((ICloneable)sciChart.XAxes[0].VisibleRange).Clone() as SciChart.Data.Model.IRange;
            // The ranges are cloned so the saved values are separate objects from the axis ranges
            // that the theme code can change.
            var currentYRange = ((ICloneable)sciChart.YAxes[0].VisibleRange).Clone() as SciChart.Data.Model.IRange;

            // Apply theme within THIS chart's settings override context ONLY
            // This prevents cross-pane theme bleeding even during LoadDataByDateRange operations
            using (ThemeManager.PushChartSettingsOverride(chartSettings))
            {
                // The override is disposed even if theming throws, so this chart's settings never
                // stay pushed for other charts.
                ThemeManager.Instance.ApplyThemeToChart(sciChart);
                UpdateOverlayColors();
                UpdateSubplotThemes();
            }

            // Restore chart state after theme update
            if (currentXRange != null && currentYRange != null)
            {
                // Both ranges are restored only if both clones succeeded.
                sciChart.XAxes[0].VisibleRange = currentXRange;
                sciChart.YAxes[0].VisibleRange = currentYRange;
            }

            // Update header overlay colors for new theme
            chartHeaderOverlay?.RefreshTheme();

            // Refresh the chart to ensure grid lines and axis labels update
            sciChart.InvalidateElement();
        }

        /// <summary>
        /// Updates themes for secondary subcharts.
        /// </summary>
        private void UpdateSubplotThemes()
        {
            if (subCharts == null || subCharts.Count == 0)
                return;

            // Update each subplot
            foreach (var subChart in subCharts)
            {
                // Apply theme to the subplot
                ThemeManager.Instance.ApplyThemeToChart(subChart);

                // Update series colors
                foreach (var series in subChart.RenderableSeries)
                {
                    if (series != null)
                    {
                        var renderableSeries = series;
                        if (renderableSeries.DataSeries != null)
                        {
                            string seriesName = renderableSeries.DataSeries.SeriesName ?? "Unknown";
                            // The index is the series' position in this subchart, which selects
                            // its theme colour.
                            int seriesIndex = subChart.RenderableSeries.IndexOf(series);

                            var newColor = ThemeManager.Instance.GetOverlayColor(
                                seriesName,
                                seriesIndex);

                            // Only line series are recoloured. Other series types keep their
                            // current colours.
                            if (series is FastLineRenderableSeries lineSeries)
                            {
                                lineSeries.Stroke = newColor;
                            }
                        }
                    }
                }

                // Force refresh of the subplot
                subChart.InvalidateElement();
                subChart.InvalidateVisual();
            }
        }

        public void AddNewOverlay(string selectedOverlay)
        {
            Dictionary<string, object>? userInputs = null;
            IndicatorFinalObject? overlayDefinition = null;
            Dictionary<string, bool>? selections = null;

            // Use preset parameters if available
            if (_presetOverlayParameters != null)
            {
                // The presets are copied so that this overlay's inputs don't share the preset
                // dictionary.
                userInputs = new Dictionary<string, object>(_presetOverlayParameters);
                overlayDefinition = IndicatorDefinitions.GetOverlay(selectedOverlay);
                if (overlayDefinition != null && userInputs != null)
                {
                    overlayDefinition.CalculationParameters = userInputs;
                }
                // With presets, every plot of the definition is selected.
                selections = new Dictionary<string, bool>();
                if (overlayDefinition?.Plots != null)
                {
                    foreach (var plot in overlayDefinition.Plots)
                    {
                        selections[plot.Name] = true;
                    }
                }
            }
            else
            {
                // Show input window
                var win = new Views.IndicatorInputWindow(selectedOverlay);
                win.Owner = this;
                bool? dialogResult = win.ShowDialog(); // Show the window and store result

                // Both false and null (window closed) cancel without adding anything.
                if (dialogResult != true)
                {
                    return;
                }

                userInputs = win.UserInputs;
                overlayDefinition = win.IndicatorDefinition;
                selections = win.PlotSelections;
            }

            if (userInputs != null)
            {
                if (overlayDefinition == null)
                {
                    System.Windows.MessageBox.Show("Error: Overlay definition missing!", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Create a unique instance ID for this overlay config
                // This distinguishes WMA(1) from WMA(3) even if userInputs are identical
                var overlayData = new OverlayData(selectedOverlay, userInputs, this, null);

                // The overlay is recorded before it is calculated, so it stays in appliedOverlays
                // even when no series come back. UpdateOverlayColors walks this list.
                appliedOverlays.Add(overlayData);

                var seriesDict = IndicatorManager.RequestNewOverlay(selectedOverlay, userInputs, null);

                if (seriesDict != null && seriesDict.Count > 0)
                {
                    // Apply user color settings to IndicatorObject before plotting
                    ApplyUserColorSettings(overlayDefinition, userInputs);
                    // The overlay's Id becomes the instance ID, so its series get "iid:" tags and
                    // can be removed individually.
                    PlotOverlay(selectedOverlay, seriesDict, userInputs, overlayDefinition, selections, overlayData.Id);
                }
            }
        }

        public void PlotOverlay(
            string overlayName,
            Dictionary<string, XyDataSeries<DateTime, double>> overlaySeriesDict,
            Dictionary<string, object> userInputs,
            IndicatorFinalObject overlayDefinition,
            Dictionary<string, bool>? plotSelections = null,
            Guid? instanceId = null) // Optional: Use GUID for unique identification of overlay instances
        {
            // Validate overlaySeriesDict
            if (string.IsNullOrEmpty(overlayName) || overlaySeriesDict == null || overlaySeriesDict.Count == 0)
            {
                System.Windows.MessageBox.Show("Invalid overlay data!", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // Filter out plots that should not be displayed
            var seriesToPlot = new List<KeyValuePair<string, XyDataSeries<DateTime, double>>>();

            foreach (var kvp in overlaySeriesDict)
            {
                string seriesName = kvp.Key;

                // Check if this plot should be displayed
                bool shouldPlot = true;
                // Series missing from the selections are shown. Only an explicit false hides one.
                if (plotSelections != null && plotSelections.ContainsKey(seriesName))
                {
                    shouldPlot = plotSelections[seriesName];
                }


                if (shouldPlot)
                {
                    seriesToPlot.Add(kvp);
                }
            }

            // If every plot is deselected, the first series is still plotted, so an overlay is
            // never added with nothing visible.
            if (seriesToPlot.Count == 0 && overlaySeriesDict.Count > 0)
            {
                // Add the first series so something is plotted rather than nothing
                seriesToPlot.Add(overlaySeriesDict.First());
            }

            // Guard against IChartModifier being null to prevent the cascading NullReferenceExceptions inside SciChart.
            if (sciChart.ChartModifier is SciChart.Charting.ChartModifiers.ModifierGroup existingGroup)
            {
                // Any rollover modifier is taken out while series are being added. The delayed
                // block below then replaces the whole group, not this filtered one.
                var filteredModifiers = existingGroup.ChildModifiers.Where(mod => !(mod is SciChart.Charting.ChartModifiers.RolloverModifier)).ToArray();
                var newGroup = new SciChart.Charting.ChartModifiers.ModifierGroup(filteredModifiers);
                newGroup.MouseEventGroup = "SharedCrosshair";

                sciChart.ChartModifier = newGroup;
            }

            // Iterate over each series to add to the chart
            for (int idx = 0; idx < seriesToPlot.Count; idx++)
            {
                var kvp = seriesToPlot[idx];
                string seriesName = kvp.Key;
                var xySeries = kvp.Value;

                // Build display name and tag using Instance ID if available
                string overlayNameThis = overlayName.Replace(" ", "");
                string userInputValues = "";

                if (userInputs != null && userInputs.Count > 0)
                {
                    // Input values are joined in the dictionary's enumeration order. For example,
                    // "Bollinger Bands" with inputs 20 and 2 gives "BollingerBands20_2", and
                    // "BollingerBands20_2 - Upper" when there is more than one series. Removal and
                    // recolouring rebuild this same string.
                    userInputValues = string.Join("_", userInputs.Values.Select(v => v.ToString()));
                    overlayNameThis += userInputValues;
                }

                // Display label
                string displaySeriesName = overlayName;
                if (overlaySeriesDict.Count > 1)
                {
                    displaySeriesName = $"{overlayName} - {seriesName}";
                    overlayNameThis = $"{overlayNameThis} - {seriesName}";
                }

                xySeries.SeriesName = displaySeriesName;

                // Set Tag for removal/highlighting. If Instance ID is provided, use it for unique identification.
                if (instanceId.HasValue)
                {
                    // The tag is "iid:" plus the instance GUID as 32 hex digits without hyphens,
                    // then "|" and the name. RemoveOverlayFromChart matches on exactly that
                    // "iid:{N}|" prefix, so both formats must stay identical.
                    xySeries.Tag = $"iid:{instanceId.Value:N}|{overlayNameThis}";
                }
                else
                {
                    xySeries.Tag = overlayNameThis;
                }

                // Get color for this specific plot
                string colorKey = overlayName + "_" + userInputValues;
                // The index counts only plotted series, so deselecting a plot shifts the theme
                // colour of every plot after it.
                int plotIndex = idx; // Use loop counter as plot index
                var plot = overlayDefinition?.Plots?.FirstOrDefault(p => p.Name == seriesName);

                System.Windows.Media.Color plotColor;
                // Precedence is: custom colour, then a non-default LineColor, then the theme
                // colour. A plot with no matching definition always takes the theme colour.
                if (plot?.ColorMode == PlotColorMode.Custom)
                {
                    // Explicit check for nullable
                    if (plot.CustomColor.HasValue) plotColor = plot.CustomColor.Value;
                    else if (plot.LineColor != default) plotColor = plot.LineColor;
                    else plotColor = ThemeManager.Instance.GetOverlayColor(colorKey, plotIndex);
                }
                else
                    plotColor = ThemeManager.Instance.GetOverlayColor(colorKey, plotIndex);

                // Select the appropriate renderable series based on plot style
                IRenderableSeries renderableSeries;

                // A plot's own style takes priority over the definition-wide style.
                if ((plot?.PlotStyle ?? overlayDefinition.PlotStyle) == PlotType.Dots)
                {
                    // Create scatter series for dots using ScatterSeriesFactory
                    renderableSeries = Charts.ScatterSeriesFactory.CreateOverlayScatterSeries(
                        xySeries,
                        sciChart.XAxis?.Id ?? "DefaultAxisId",
                        sciChart.YAxes.FirstOrDefault()?.Id ?? "DefaultAxisId",
                        plotColor);
                }
                else
                {
                    // Default to line series
                    var lineSeries = new FastLineRenderableSeries
                    {
                        DataSeries = xySeries,
                        StrokeThickness = plot != null ? (int)Math.Round(plot.LineThickness) : 2,
                        Stroke = plotColor,
                        XAxisId = sciChart.XAxis?.Id ?? "DefaultAxisId",

                        YAxisId = sciChart.YAxes.Any() ? sciChart.YAxes.First().Id : "DefaultAxisId"
                    };

                    // The comparison is exact and case-sensitive, so only "Dashed" produces the
                    // 4-on/4-off pattern.
                    if (plot != null && plot.LineStyle == "Dashed")
                    {
                        lineSeries.StrokeDashArray = new double[] { 4, 4 };
                    }
                    renderableSeries = lineSeries;
                }


                sciChart.RenderableSeries.Add(renderableSeries);
            }

            // Restore modifiers after a small delay to allow the chart to process the added series
            System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    var group = new SciChart.Charting.ChartModifiers.ModifierGroup(
                        new SciChart.Charting.ChartModifiers.ZoomPanModifier { ReceiveHandledEvents = true },
                        new SciChart.Charting.ChartModifiers.MouseWheelZoomModifier(),
                        new SciChart.Charting.ChartModifiers.ZoomExtentsModifier(),
                        new BoundedRolloverModifier
                        {
                            ShowAxisLabels = true,
                            DrawVerticalLine = true,
                            ReceiveHandledEvents = true,
                            ShowTooltipOn = SciChart.Charting.ChartModifiers.ShowTooltipOptions.MouseHover,
                            UseInterpolation = false,
                            SourceMode = SciChart.Charting.ChartModifiers.SourceMode.AllVisibleSeries
                        }
                    );
                    // Charts sharing this MouseEventGroup name receive each other's mouse events,
                    // which keeps the crosshair in step across panes.
                    group.MouseEventGroup = "SharedCrosshair";
                    sciChart.ChartModifier = group;

                    // Force a redraw to ensure the new series are rendered
                    sciChart.InvalidateElement();
                });
            });

            // Generic Bar Color Application
            if (overlayDefinition != null && overlayDefinition.HasBarColors)
            {
                // Apply generic bar colors defined in JSON
                IndicatorCalculator.ApplyGenericBarColors(this, overlayDefinition, userInputs);
            }

            // Fallback: Bar colors based on indicator value (e.g., RSI overbought/oversold)
            if (overlayDefinition != null)
            {
                // Try to get the calculated values from the indicator
                // Check for ColorBars/OB_OS parameter before applying value-based colors
                var trendData = IndicatorCalculator.GetTrendData(overlayDefinition.Name);
                if (trendData != null && trendData.Count > 0)
                {
                    int colorBars = 1; // Default to 1 (On)
                    // The "ColorBars" key wins over "OB_OS". Any value other than 1 turns
                    // value-based bar colouring off, while a missing key leaves it on.
                    if (userInputs.TryGetValue("ColorBars", out var cb))
                        colorBars = Convert.ToInt32(cb);
                    else if (userInputs.TryGetValue("OB_OS", out var cbOs))
                        colorBars = Convert.ToInt32(cbOs); // Handle keys used in some definitions

                    if (colorBars == 1)
                    {
                        // Create bar color config for value-based coloring
                        var barColorConfigs = new List<BarColorConfig>
                        {
                            new BarColorConfig(overlayDefinition.Name, overlayDefinition.Name, BarColorType.ValueBased)
                            {
                                SeriesName = overlayDefinition.Name
                            }
                        };

                        // Apply bar colors using BarColorHelper
                        BarColorHelper.ApplyBarColors(this, overlayDefinition.Name, barColorConfigs, userInputs);
                    }
                }
            }

            // Force a redraw
            sciChart.InvalidateElement();

            // Refresh header overlay to show newly applied overlay
            UpdateFloatingInfoPanel();
        }

        public void RemoveOverlayFromChart(string overlayName, Dictionary<string, object> userInputs, Guid? instanceId = null)
        {
            List<IRenderableSeries> seriesToRemove;

            // Unique Instance ID based matching
            if (instanceId.HasValue)
            {
                // Must match the tag format written in PlotOverlay. The "N" GUID format and the
                // trailing "|" are part of the match.
                string idPrefix = $"iid:{instanceId.Value:N}|";
                seriesToRemove = sciChart.RenderableSeries
                    .Where(series =>
                        series.DataSeries != null &&
                        (series.DataSeries.Tag?.ToString() ?? "").StartsWith(idPrefix))
                    .ToList();

                // Fallback for untagged series
                if (seriesToRemove.Count == 0 && overlayName == "Ichimoku")
                {
                     string[] ichimokuIdentifiers = { "Ichimoku", "Tenkan", "Kijun", "Senkou", "Chikou" };
                     seriesToRemove = sciChart.RenderableSeries
                        .Where(s => s.DataSeries != null &&
                               !string.IsNullOrEmpty(s.DataSeries.SeriesName) &&
                               string.IsNullOrEmpty(s.DataSeries.Tag?.ToString()) &&
                               ichimokuIdentifiers.Any(id => s.DataSeries.SeriesName.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0))
                        .ToList();
                }
            }
            // Legacy "Ichimoku" identifier logic
            else if (overlayName == "Ichimoku")
            {
                List<string> ichimokuIdentifiers = new List<string> { "Ichimoku", "Tenkan", "Kijun", "Senkou", "Chikou" };

                // This matches by series name alone, so every Ichimoku-named series on the chart
                // is removed, whatever its tag.
                seriesToRemove = sciChart.RenderableSeries
                    .Where(series => series.DataSeries != null &&
                           !string.IsNullOrEmpty(series.DataSeries.SeriesName) &&
                           ichimokuIdentifiers.Any(id => series.DataSeries.SeriesName.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();
            }
            else
            {
                // Robust prefix check to prevent cross-removal (e.g. WMA(1) matching WMA(11))
                string userInputValues = "";
                if (userInputs != null && userInputs.Count > 0)
                {
                    userInputValues = string.Join("_", userInputs.Values.Select(v => v.ToString()));
                }
                // The prefix must use the same formula as the tag in PlotOverlay. For example,
                // "Moving Average" with 14 gives "MovingAverage14".
                string formattedPrefix = overlayName.Replace(" ", "") + userInputValues;

                seriesToRemove = sciChart.RenderableSeries
                    .Where(series =>
                        series.DataSeries != null &&
                        (series.DataSeries.Tag?.ToString() ?? series.DataSeries.SeriesName).StartsWith(formattedPrefix))
                    .ToList();
            }

            // Remove matched series
            foreach (var series in seriesToRemove)
            {
                sciChart.RenderableSeries.Remove(series);
            }

            // Remove bar colors for this overlay
            BarColorHelper.RemoveBarColors(this, overlayName);

            // Force redraw of SciChart
            sciChart.InvalidateElement();

            // Refresh header overlay after overlay removal
            UpdateFloatingInfoPanel();
        }
        private void UpdateOverlayColors()
        {
            // Update each applied overlay's colors
            foreach (var overlayData in appliedOverlays)
            {
                string overlayName = overlayData.OverlayName;
                Dictionary<string, object>? userInputs = overlayData.UserInputs;

                // Calculate colorKey properly - same formula as PlotOverlay
                string userInputValues = "";
                if (userInputs != null && userInputs.Count > 0)
                {
                    userInputValues = string.Join("_", userInputs.Values.Select(v => v.ToString()));
                }
                string colorKey = overlayName + "_" + userInputValues;

                // Calculate overlayNamePrefix for this overlay - same method as in PlotOverlay
                string overlayNamePrefix = overlayName.Replace(" ", "");
                if (userInputValues != "")
                {
                    overlayNamePrefix += userInputValues;
                }

                // Find overlay series by matching its name prefix and set color
                int plotIndex = 0; // Track which plot we're on for this overlay
                foreach (var series in sciChart.RenderableSeries)
                {
                    // The tag is used when present, otherwise the series name. It must start with
                    // the same name-plus-inputs prefix that PlotOverlay builds, or with this
                    // overlay's "iid:" instance prefix.
                    if (series.DataSeries is XyDataSeries<DateTime, double> xySeries && (((xySeries.Tag?.ToString() ?? xySeries.SeriesName)?.StartsWith(overlayNamePrefix) == true) || (xySeries.Tag?.ToString()?.StartsWith($"iid:{overlayData.Id:N}|") == true)))
                    {
                        if (series is FastLineRenderableSeries lineSeries)
                        {
                            // Create color key with plot index to support dynamic colors from theme
                            var colors = ThemeManager.Instance.GetOverlayColor(colorKey, plotIndex);
                            lineSeries.Stroke = colors;  // Use plot index, not fixed 0
                            plotIndex++; // Move to next plot color for next series
                        }
                    }
                }
            }
        }
    }
}
