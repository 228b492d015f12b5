using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BrivaNex.Charts;
using BrivaNex.Models;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

namespace BrivaNex
{
    /// <summary>
    /// Charting subsystem for ChartWindow:
    /// - Subchart creation and axis synchronization
    /// - Chart element detection (overlay, indicator)
    /// - Context menu operations (right-click)
    /// - X-axis visible range preservation across refreshes
    /// </summary>
    public partial class ChartWindow
    {
        #region Subchart Creation

        /// <summary>
        /// Builds an indicator panel whose X axis follows the main chart. It adds one renderable
        /// series per plot, a name/settings/value label, and mouse modifiers.
        /// </summary>
        private SciChartSurface CreateMultiSeriesSubChart(
            string indicatorName,
            List<XyDataSeries<DateTime, double>> indicatorSeriesList,
            List<IndicatorFinalPlot> plotStyles,
            IAxis mainChartXAxis,
            Dictionary<string, object> currentSettings = null)
        {
            var subChart = InitializeSubChart();
            var indicator = IndicatorDefinitions.GetIndicator(indicatorName);

            // Create X-Axis
            subChart.XAxis = AxisFactory.CreateXAxis(false, 0.1);

            // Create Y-Axis with a unique ID per sub-chart
            subChart.YAxis = AxisFactory.CreateYAxis(indicatorName);
            string yAxisId = $"SubchartYAxis_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            subChart.YAxis = AxisFactory.CreateYAxis(indicatorName, yAxisId);

            // Bind X-Axis to Main ChartX-Axis VisibleRange
            if (subChart.XAxis != null)
            {
                // When the caller passes no axis, the main chart's first X axis is used.
                if (mainChartXAxis == null)
                {
                    mainChartXAxis = sciChart.XAxes.FirstOrDefault();
                }

                if (mainChartXAxis != null && mainChartXAxis.VisibleRange != null)
                {
                    BindXAxisVisibleRange(mainChartXAxis, subChart.XAxis);
                }
                else
                {
                    // The subchart is still built and returned, but its X axis is not synced to
                    // the main chart.
                    MessageBox.Show("Main chart X-Axis not set! Skipping sync.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Create and add renderable series using the common helper
            var newSeries = CreateRenderableSeriesForIndicator(
                indicatorName, indicator, indicatorSeriesList, plotStyles, subChart, yAxisId);

            foreach (var series in newSeries)
            {
                subChart.RenderableSeries.Add(series);
            }

            // Add leftAligned TextAnnotation with indicator name and current settings
            string displayName = "";
            string settingsStr = "";
            if (plotStyles.Count > 0 && plotStyles[0] != null)
            {
                var firstPlot = plotStyles[0];
                displayName = firstPlot.DisplayName ?? firstPlot.Name ?? "";

                // Build settings string from current settings or defaults
                var settingsToUse = currentSettings ?? BrivaNex.Models.ChartElementManager.Instance.GetAllIndicators()
                    .FirstOrDefault(i => i.Name.Equals(displayName, System.StringComparison.OrdinalIgnoreCase))?.DefaultSettings;
                if (settingsToUse != null)
                {
                    // Values are joined in the dictionary's enumeration order. For example, {
                    // Period: 14, StdDev: 2 } becomes " 14 2".
                    settingsStr = " " + string.Join(" ", settingsToUse.Select(p => p.Value.ToString()));
                }
            }

            // Only show indicator values for non-level plots
            int plotCount = plotStyles.Where(ps =>
                !ps.Name.EndsWith("Lower", StringComparison.OrdinalIgnoreCase) &&
                !ps.Name.EndsWith("Upper", StringComparison.OrdinalIgnoreCase)).ToList().Count;

            if (plotCount > 0)
            {
                System.Text.StringBuilder annotationBuilder = new System.Text.StringBuilder();
                annotationBuilder.Append(displayName + settingsStr);

                // Add indicator main values only
                var indicatorValues = GetIndicatorCurrentValues(newSeries);
                if (indicatorValues.Count > 0)
                {
                    annotationBuilder.Append(" " + string.Join(" ", indicatorValues.Select(v => v.ToString("F2"))));
                }

                string annotationText = annotationBuilder.ToString();
                // Relative coordinates (0,0) anchored top-left keep the label in the panel's
                // top-left corner whatever the data range is.
                TextAnnotation textAnnotation = new()
                {
                    Text = annotationText,
                    X1 = 0,
                    Y1 = 0,
                    HorizontalAnchorPoint = HorizontalAnchorPoint.Left,
                    VerticalAnchorPoint = VerticalAnchorPoint.Top,
                    FontSize = 11,
                    Background = new SolidColorBrush(Colors.Transparent),
                    CoordinateMode = AnnotationCoordinateMode.Relative,
                    IsHitTestVisible = true,
                    IsEditable = false,
                    ToolTip = annotationText
                };
                // The tooltip shows the full text after 250 ms and stays for 20 seconds, in case
                // the label is clipped.
                ToolTipService.SetInitialShowDelay(textAnnotation, 250);
                ToolTipService.SetShowDuration(textAnnotation, 20000);

                subChart.Annotations.Add(textAnnotation);

                // Rollover modifier is added last in the modifier group
                ApplyCompactLabelStyle(ApplyChartModifiers(subChart));
            }
            else
            {
                // No panel value TextAnnotation to attach the tooltip to - use standard modifiers
                ApplyChartModifiers(subChart);
            }

            // Set background to main chart's color
            var mainBackground = ((SolidColorBrush)sciChart.Background).Color;
            subChart.Background = new SolidColorBrush(mainBackground);

            // Update styles
            UpdateSubplotThemes();

            // Refresh
            subChart.InvalidateElement();

            return subChart;
        }

        private List<double> GetIndicatorCurrentValues(List<IRenderableSeries> series)
        {
            List<double> values = new List<double>();
            try
            {
                foreach (var s in series)
                {
                    if (s.DataSeries is XyDataSeries<DateTime, double> ds && ds.Count > 0)
                    {
                        // Each series contributes its last Y value. NaN values are skipped, so the
                        // result can be shorter than the series list.
                        double val = ds.YValues[ds.Count - 1];
                        if (!double.IsNaN(val)) values.Add(val);
                    }
                }
            }
            catch (Exception)
            {
                // silently ignore indicator value errors
            }
            return values;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Capture current visible range of X-axis to preserve it during data refresh
        /// </summary>
        private void CaptureVisibleRange()
        {
            // Guard against null sciChart or XAxis
            if (sciChart == null) return;
            // Each early return leaves visibleRangeMin and visibleRangeMax as they were.
            if (sciChart.XAxis == null) return;
            if (sciChart.XAxis.VisibleRange == null) return;

            // Use DateRange if available (for CategoryDateTimeAxis)
            if (sciChart.XAxis.VisibleRange is DateRange dateRange)
            {
                visibleRangeMin = dateRange.Min;
                visibleRangeMax = dateRange.Max;
            }
            else
            {
                // Fallback: try to get Min/Max properties
                try
                {
                    var rangeType = sciChart.XAxis.VisibleRange.GetType();
                    var minProp = rangeType.GetProperty("Min");
                    var maxProp = rangeType.GetProperty("Max");
                    if (minProp != null && maxProp != null)
                    {
                        var minVal = minProp.GetValue(sciChart.XAxis.VisibleRange);
                        var maxVal = maxProp.GetValue(sciChart.XAxis.VisibleRange);
                        // Only DateTime bounds are stored. For other range types, the previously
                        // captured values stay unchanged.
                        if (minVal is DateTime minDt && maxVal is DateTime maxDt)
                        {
                            visibleRangeMin = minDt;
                            visibleRangeMax = maxDt;
                        }
                    }
                }
                catch (Exception)
                {
                    // silently ignore reflection errors
                }
            }
        }

        /// <summary>
        /// Apply chart visible range based on configuration and real-time update mode
        /// </summary>
        private void ApplyChartVisibleRange(IEnumerable<MarketData> dataList)
        {
            // Count() enumerates the sequence once more when the argument is not a collection.
            int dataCount = dataList.Count();

            if (isRealTimeUpdate && mainChartXAxis?.VisibleRange != null)
            {
                // Real-time update: preserve user's view with 3-bar anchor at right
                if (mainChartXAxis.VisibleRange is IndexRange indexRange)
                {
                    double prevMin = indexRange.Min;
                    double prevMax = indexRange.Max;
                    double visibleSpan = prevMax - prevMin;

                    // The visible span is kept and the right edge is pinned three slots past the
                    // last bar. With 500 bars and a span of 100, the range becomes 402..502.
                    int newMax = dataCount - 1 + 3;
                    int newMin = (int)(newMax - visibleSpan);

                    // Clamp to valid range
                    if (newMin < 0)
                    {
                        newMin = 0;
                        newMax = (int)visibleSpan;
                    }

                    mainChartXAxis.VisibleRange = new IndexRange(newMin, newMax);
                    return;
                }
            }

            // Apply display configuration for initial/full loads
            int barsToDisplay = ChartDisplayConfig.BarsToDisplay;

            // A value of 0, or one at least as large as the data count, shows every bar.
            if (barsToDisplay > 0 && barsToDisplay < dataCount)
            {
                // Show only last N bars
                // Apply 3-bar right anchor (dataCount - 1 is last bar index, +3 gives gap)
                // Force Last Bar Anchor

                if (mainChartXAxis != null)
                {
                    int newMax = dataCount - 1;
                    int newMin = newMax - barsToDisplay;
                    // With 500 bars and BarsToDisplay 100, the range is 399..502: 101 bars plus
                    // three empty slots on the right.
                    mainChartXAxis.VisibleRange = new IndexRange(newMin, newMax + 3);
                }
            }
            else
            {
                // Show all bars
                sciChart.ZoomExtents();
            }
        }

        /// <summary>
        /// Restore X-axis visible range after chart refresh by converting DateTime to bar indices
        /// </summary>
        private void RestoreVisibleRangeAfterRefresh(DateTime? savedMinTime, DateTime? savedMaxTime, int savedVisibleBarCount)
        {
            if (mainChartXAxis == null || activeDataList == null || activeDataList.Count == 0) return;

            int dataCount = activeDataList.Count;

            // Priority 1: Restore from saved DateTime range
            if (savedMinTime.HasValue && savedMaxTime.HasValue)
            {
                // Convert saved DateTimes back to bar indices (only once, after refresh completes)
                int startIndex = activeDataList.FindIndex(b => b.DateTime >= savedMinTime.Value);
                int endIndex = activeDataList.FindIndex(b => b.DateTime >= savedMaxTime.Value);
                // FindIndex returns -1 when no bar is at or after the saved time. If either bound
                // is missing, or the range collapses, the bar-count fallback is used instead.
                if (startIndex >= 0 && endIndex >= 0 && endIndex > startIndex)
                {
                    mainChartXAxis.VisibleRange = new IndexRange(startIndex, endIndex);
                    return;
                }
            }

            // Priority 2: Fallback - use bar count approach
            if (savedVisibleBarCount > 0)
            {
                // With 500 bars and 80 saved visible bars, the range becomes 422..502. If the
                // saved count exceeds the data, the left edge clamps to 0 and the range narrows.
                int newMax = dataCount - 1 + 3; // +3 gap for normal (non-real-time) updates
                int newMin = newMax - savedVisibleBarCount;
                if (newMin < 0) newMin = 0;
                mainChartXAxis.VisibleRange = new IndexRange(newMin, newMax);
            }
        }

        /// <summary>
        /// Rebind all slave axes (subcharts) to the master axis after subcharts are recreated
        /// </summary>
        private void RebindAllXAxes()
        {
            var masterAxis = sciChart.XAxes.FirstOrDefault();
            if (masterAxis == null) return;

            foreach (var slaveAxis in GetSlaveAxes())
            {
                // This drops the binding to any earlier master axis before binding to the current
                // first X axis.
                BindingOperations.ClearBinding((DependencyObject)slaveAxis, AxisCore.VisibleRangeProperty);
                BindXAxisVisibleRange(masterAxis, slaveAxis);
            }
        }

        #endregion

        #region Sync Helpers

        private void BindXAxisVisibleRange(IAxis masterAxis, IAxis slaveAxis)
        {
            // If the master has no VisibleRange yet, no binding is made and nothing reports it;
            // the slave axis then scrolls on its own.
            if (masterAxis != null && slaveAxis != null && masterAxis.VisibleRange != null)
            {
                var binding = new Binding("VisibleRange")
                {
                    Source = masterAxis,
                    Mode = BindingMode.TwoWay
                };
                // The binding is two-way, so panning or zooming any subchart writes back to the
                // master axis, and the master then pushes that range to every other bound
                // subchart.
                BindingOperations.SetBinding((DependencyObject)slaveAxis, AxisCore.VisibleRangeProperty, binding);
            }
        }

        private IEnumerable<IAxis> GetSlaveAxes()
        {
            var slaveAxes = new List<IAxis>();
            foreach (var subChart in subCharts)
            {
                // Only each subchart's first X axis is synced. Subcharts without an X axis are
                // skipped.
                if (subChart.XAxes.Count > 0)
                {
                    slaveAxes.Add(subChart.XAxes[0]);
                }
            }

            return slaveAxes;
        }

        #endregion

        #region Right-Click Context Menu

        private void ChartWindow_RightClick(object sender, MouseButtonEventArgs e)
        {
            var contextMenu = new ContextMenu();

            // Capture right-click position for gate drawing positioning
            var clickPosition = e.GetPosition(sciChart);

            // Detect what chart element the mouse is currently hovering over
            var detectedElement = DetectElementUnderCursor(clickPosition);

            if (detectedElement != null && detectedElement.ElementType == ChartElementType.Indicator)
            {
                // Indicator detected - no overlay menu, show indicator specific options + global options
                var editMenuItem = new MenuItem
                {
                    Header = $"Edit {detectedElement.Name}",
                    Tag = detectedElement
                };
                editMenuItem.Click += EditIndicator_Click;

                var deleteMenuItem = new MenuItem
                {
                    Header = $"Delete {detectedElement.Name}",
                    Tag = detectedElement
                };
                deleteMenuItem.Click += DeleteIndicator_Click;

                contextMenu.Items.Add(editMenuItem);
                contextMenu.Items.Add(deleteMenuItem);

                // Add algo setup report options for indicator
                AddAlgoSetupReportContextMenu(contextMenu, detectedElement.Name, false);

                contextMenu.Items.Add(new Separator());
            }
            else if (detectedElement != null && detectedElement.ElementType == ChartElementType.Overlay)
            {
                // Overlay detected - show overlay specific options only, no subfolder
                var editMenuItem = new MenuItem
                {
                    Header = $"Edit {detectedElement.Name}",
                    Tag = detectedElement
                };
                editMenuItem.Click += EditOverlay_Click;

                var deleteMenuItem = new MenuItem
                {
                    Header = $"Delete {detectedElement.Name}",
                    Tag = detectedElement
                };
                deleteMenuItem.Click += DeleteOverlay_Click;

                contextMenu.Items.Add(editMenuItem);
                contextMenu.Items.Add(deleteMenuItem);

                // Add algo setup report options for overlay
                AddAlgoSetupReportContextMenu(contextMenu, detectedElement.Name, true);

                contextMenu.Items.Add(new Separator());

                // Don't show global options for overlay-specific right-click
                contextMenu.IsOpen = true;
                // Returning here leaves out the overlay submenu and the global items. The
                // indicator branch above falls through and shows them.
                return;
            }

            // Always show OVERLAYS subfolder with all applied overlays when not on indicator/overlay
            if (appliedOverlays != null && appliedOverlays.Count > 0)
            {
                AddOverlaySubmenus(contextMenu);
            }

            // Global options (shown when not on specific indicator/overlay)
            var cloneChartItem = new MenuItem { Header = "Clone Chart" };
            cloneChartItem.Click += CloneChart_Click;
            contextMenu.Items.Add(cloneChartItem);

            // Add General algo options
            AddAlgoSetupReportGeneralMenu(contextMenu);

            contextMenu.Items.Add(new Separator());

            var chartSettingsItem = new MenuItem { Header = "Chart Settings" };
            chartSettingsItem.Click += OpenChartSettings;
            contextMenu.Items.Add(chartSettingsItem);

            var resetAllItem = new MenuItem { Header = "Reset All" };
            resetAllItem.Click += ResetAll_Click;
            contextMenu.Items.Add(resetAllItem);


            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Detect what chart element (overlay or indicator) the mouse is hovering over
        /// </summary>
        private DetectedChartElement DetectElementUnderCursor(Point mousePosition)
        {
            // First check for overlays
            var overlayResult = DetectOverlayUnderCursor(mousePosition);
            // Overlays take precedence, so an overlay over an indicator panel resolves to the
            // overlay.
            if (overlayResult != null) return overlayResult;

            // Check for indicators
            var indicatorResult = DetectIndicatorUnderCursor(mousePosition);
            if (indicatorResult != null) return indicatorResult;

            return null;
        }

        /// <summary>
        /// Add OVERLAYS subfolder with all applied overlays and their edit/delete options
        /// </summary>
        private void AddOverlaySubmenus(ContextMenu contextMenu)
        {
            // If no overlays are applied, show placeholder
            if (appliedOverlays == null || appliedOverlays.Count == 0)
            {
                var placeholder = new MenuItem
                {
                    Header = "Overlays",
                    IsEnabled = false
                };
                contextMenu.Items.Add(placeholder);
                return;
            }

            var overlaysFolder = new MenuItem { Header = "Overlays" };

            // Edit submenu
            var editSubMenu = new MenuItem { Header = "Edit" };
            foreach (var overlay in appliedOverlays)
            {
                // Backtest results stay listed but disabled under Edit. They can still be deleted
                // from the Delete submenu below.
                bool isBacktest = overlay.OverlayName == "TradeSignals";
                // Use human-readable description, not raw int dump
                string displayName = isBacktest
                ? "🎯 Backtest Results"
                : $"{overlay.OverlayName} ({SummarizeOverlayParams(overlay.UserInputs)})";

                var overlayItem = new MenuItem
                {
                    Header = displayName,
                    Tag = overlay.Id.ToString("N"),  // GUID as unique key
                    IsEnabled = !isBacktest          // always visible, enabled only when editable
                };
                if (!isBacktest)
                    overlayItem.Click += EditOverlayFromSubmenu_Click;
                editSubMenu.Items.Add(overlayItem);
            }

            // Delete submenu
            var deleteSubMenu = new MenuItem { Header = "Delete" };
            foreach (var overlay in appliedOverlays)
            {
                string displayName = overlay.OverlayName == "TradeSignals"
                    ? "🎯 Backtest Results"
                    : $"{overlay.OverlayName} ({SummarizeOverlayParams(overlay.UserInputs)})";

                var overlayItem = new MenuItem
                {
                    Header = displayName,
                    Tag = overlay.Id.ToString("N")  // GUID as unique key
                };
                overlayItem.Click += DeleteOverlayFromSubmenu_Click;
                deleteSubMenu.Items.Add(overlayItem);
            }

            overlaysFolder.Items.Add(editSubMenu);
            overlaysFolder.Items.Add(deleteSubMenu);
            contextMenu.Items.Add(overlaysFolder);
            contextMenu.Items.Add(new Separator());
        }

        /// <summary>
        /// Summarize overlay parameters into a human-readable string for menu headers.
        /// </summary>
        private static string SummarizeOverlayParams(Dictionary<string, object> parameters)
        {
            if (parameters == null || parameters.Count == 0) return "default";
            // DataSource and Compression are left out, and at most the first five remaining
            // entries, in enumeration order, are shown.
            var items = parameters
                .Where(kvp => kvp.Value != null && !string.Equals(kvp.Key, "DataSource", StringComparison.OrdinalIgnoreCase) && !string.Equals(kvp.Key, "Compression", StringComparison.OrdinalIgnoreCase))
                .Take(5)
                .Select(kvp =>
                {
                    // Show whole-number doubles without decimals
                    if (kvp.Value is double d && Math.Abs(d - Math.Round(d)) < 0.000000001)
                    {
                        return ((long)Math.Round(d)).ToString();
                    }
                    return kvp.Value?.ToString() ?? "";
                });
            var summary = string.Join(", ", items);
            // If no parameters are left after filtering, "default" is shown.
            return string.IsNullOrWhiteSpace(summary) ? "default" : summary;
        }

        /// <summary>
        /// Detect if mouse is hovering over an indicator by checking subcharts bounds
        /// </summary>
        private DetectedChartElement DetectIndicatorUnderCursor(Point mousePosition)
        {
            // Get all indicators for this chart from ElementManager
            var indicatorsForChart = ChartElementManager.Instance.GetIndicatorsForChart(this);
            if (indicatorsForChart == null || indicatorsForChart.Count == 0) return null;
            if (subCharts == null || subCharts.Count == 0) return null;

            // Check each indicator's corresponding subchart for mouse hover
            for (int i = 0; i < subCharts.Count && i < indicatorsForChart.Count; i++)
            {
                var subChart = subCharts[i];
                var indicator = indicatorsForChart[i];

                // Get subchart bounds in the main chart's coordinate system
                var subChartBounds = subChart.TransformToVisual(sciChart).Transform(new Point(0, 0));

                // Check if mouse is within subchart bounds
                if (mousePosition.X >= subChartBounds.X &&
                    mousePosition.X <= subChartBounds.X + subChart.ActualWidth &&
                    mousePosition.Y >= subChartBounds.Y &&
                    mousePosition.Y <= subChartBounds.Y + subChart.ActualHeight)
                {
                    // Mouse is over this indicator's subchart
                    return new DetectedChartElement
                    {
                        ElementType = ChartElementType.Indicator,
                        Name = indicator.Name,
                        UniqueKey = indicator.UniqueKey
                    };
                }
            }

            return null;
        }

        #endregion
    }
}
