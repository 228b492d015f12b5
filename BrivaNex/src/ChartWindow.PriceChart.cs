using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivaNex.Backtest;
using BrivaNex.Charts;
using BrivaNex.Models;
using BrivaNex.Services;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;

namespace BrivaNex
{
    /// <summary>
    /// ChartWindow - chart state, price series, dataset switching and indicator panels.
    /// </summary>
    public partial class ChartWindow : Window
    {
        #region Chart State Fields

        // Bars on display: marketDataList (raw) or compressedDataList
        private List<MarketData> activeDataList = new List<MarketData>();
        private List<MarketData> compressedDataList = new List<MarketData>();
        private string filePath;
        // -1 = Daily, -2 = Weekly, -3 = Monthly, values above 0 = minutes
        private int compressionInterval = 0;
        private bool isUsingCompressedData = false;
        private bool isRealTimeUpdate = false;
        private bool isDrawingElasticTrendline = false;

        private ChartSettings chartSettings;
        private ChartRefreshManager chartRefreshManager;
        private ChartLayoutManager layoutManager;
        private DrawingToolsManager _drawingToolsManager;
        private IEventAggregator _eventAggregator;
        private ContextMenu contextMenu;
        private IAxis mainChartXAxis;
        private IDisposable chartSuspender;
        private DateTime? visibleRangeMin;
        private DateTime? visibleRangeMax;

        private BacktestResult _backtestResult;
        private string _strategyName;
        private string _strategySource;

        private LoadingMethod originalLoadingMethod = LoadingMethod.Unknown;
        private int originalBarCount = 0;
        private DateTime? originalStartDate;
        private DateTime? originalEndDate;

        // Converted preset values, held only around AddNewOverlay during preset loading
        private Dictionary<string, object> _presetOverlayParameters;
        private static BrivaNex.ViewModels.IndicatorNewManager _staticIndicatorNewManager;

        // Crossbar state
        private bool _isCrossbarActive = false;
        private bool _crossbarBoxInitialized = false;
        private bool _crossbarDragging = false;
        private Point _crossbarDragOrigin;
        private double _crossbarBoxStartLeft;
        private double _crossbarBoxStartTop;

        private static Style _compactSubchartRolloverLabelStyle;
        private static bool _compactSubchartRolloverLabelStyleResolved;

        #endregion

        #region Price Chart

        /// <summary>
        /// Builds the main chart for the active bars: axes, price series, modifiers and theme.
        /// </summary>
        private void CreateInitialChart(string symbolName)
        {
            mainChartXAxis = AxisFactory.CreateMainXAxis(false, rightMarginPercentage);
            sciChart.XAxis = mainChartXAxis;
            sciChart.YAxis = AxisFactory.CreateMainYAxis();

            CreateNewCandlestickChart(activeDataList, symbolName);
            ApplyChartModifiers(sciChart);

            using (ThemeManager.PushChartSettingsOverride(chartSettings))
            {
                ThemeManager.Instance.ApplyThemeToChart(sciChart);
            }

            ApplyChartVisibleRange(activeDataList);
        }

        /// <summary>
        /// Puts a new price series of the current ChartType over the given bars at index 0,
        /// replacing the price series already there and keeping its bar colours.
        /// </summary>
        private void CreateNewCandlestickChart(List<MarketData> bars, string symbolName)
        {
            var dataSeries = new OhlcDataSeries<DateTime, double> { SeriesName = symbolName };
            if (bars != null && bars.Count > 0)
            {
                dataSeries.Append(
                    bars.Select(b => b.DateTime).ToList(),
                    bars.Select(b => b.Open).ToList(),
                    bars.Select(b => b.High).ToList(),
                    bars.Select(b => b.Low).ToList(),
                    bars.Select(b => b.Close).ToList());
            }

            var priceSeries = CreatePriceSeries(dataSeries);
            if (sciChart.RenderableSeries.Count > 0 && sciChart.RenderableSeries[0].DataSeries is OhlcDataSeries<DateTime, double>)
            {
                priceSeries.PaletteProvider = sciChart.RenderableSeries[0].PaletteProvider;
                sciChart.RenderableSeries[0] = priceSeries;
            }
            else
            {
                sciChart.RenderableSeries.Insert(0, priceSeries);
            }
        }

        /// <summary>
        /// Candles, hollow or black-and-white candles, OHLC bars or a close line, from ChartType.
        /// </summary>
        private IRenderableSeries CreatePriceSeries(OhlcDataSeries<DateTime, double> dataSeries)
        {
            switch (ChartType)
            {
                case "OHLC":
                    return new FastOhlcRenderableSeries
                    {
                        DataSeries = dataSeries,
                        StrokeUp = chartSettings.OHLCUpColor,
                        StrokeDown = chartSettings.OHLCDownColor,
                        StrokeThickness = (int)Math.Round(chartSettings.OHLCBarWidth)
                    };
                case "Line":
                    return new FastLineRenderableSeries
                    {
                        DataSeries = dataSeries,
                        Stroke = chartSettings.LineChartColor,
                        StrokeThickness = (int)Math.Round(chartSettings.LineChartStrokeThickness)
                    };
                case "Hollow Candlestick":
                    return new FastCandlestickRenderableSeries
                    {
                        DataSeries = dataSeries,
                        FillUp = Brushes.Transparent,
                        FillDown = new SolidColorBrush(chartSettings.HollowCandleDownColor),
                        StrokeUp = chartSettings.HollowCandleUpColor,
                        StrokeDown = chartSettings.HollowCandleDownColor
                    };
                case "Black & White":
                    return new FastCandlestickRenderableSeries
                    {
                        DataSeries = dataSeries,
                        FillUp = Brushes.White,
                        FillDown = Brushes.Black,
                        StrokeUp = Colors.Black,
                        StrokeDown = Colors.Black
                    };
                default:
                    return new FastCandlestickRenderableSeries
                    {
                        DataSeries = dataSeries,
                        FillUp = new SolidColorBrush(chartSettings.FilledCandleUpColor),
                        FillDown = new SolidColorBrush(chartSettings.FilledCandleDownColor),
                        StrokeUp = chartSettings.FilledCandleUpColor,
                        StrokeDown = chartSettings.FilledCandleDownColor
                    };
            }
        }

        /// <summary>
        /// Redraws the price series in the ChartType now set, on the same bars and bar colours.
        /// </summary>
        public void UpdateChartType()
        {
            if (sciChart.RenderableSeries.Count == 0 || !(sciChart.RenderableSeries[0].DataSeries is OhlcDataSeries<DateTime, double> dataSeries))
            {
                return;
            }

            var priceSeries = CreatePriceSeries(dataSeries);
            priceSeries.PaletteProvider = sciChart.RenderableSeries[0].PaletteProvider;
            sciChart.RenderableSeries[0] = priceSeries;
            sciChart.InvalidateElement();
        }

        /// <summary>
        /// Zoom, pan, wheel zoom, double-click extents and rollover, sharing the mouse with the
        /// other panels of this window. Returns the rollover so a panel can restyle its labels.
        /// </summary>
        private BoundedRolloverModifier ApplyChartModifiers(SciChartSurface surface)
        {
            var rollover = new BoundedRolloverModifier
            {
                ShowAxisLabels = true,
                DrawVerticalLine = true,
                ReceiveHandledEvents = true,
                ShowTooltipOn = ShowTooltipOptions.MouseHover,
                UseInterpolation = false,
                SourceMode = SourceMode.AllVisibleSeries
            };

            // Modifiers that share a MouseEventGroup across surfaces receive the same mouse
            // events, which keeps the crosshair in step with the other charts.
            var modifierGroup = new ModifierGroup { MouseEventGroup = "SharedCrosshair" };
            modifierGroup.ChildModifiers.Add(new ZoomPanModifier { ReceiveHandledEvents = true });
            modifierGroup.ChildModifiers.Add(new MouseWheelZoomModifier());
            modifierGroup.ChildModifiers.Add(new ZoomExtentsModifier { ExecuteOn = ExecuteOn.MouseDoubleClick });
            // The rollover modifier is added after zoom and pan, keeping it last in the group.
            modifierGroup.ChildModifiers.Add(rollover);
            surface.ChartModifier = modifierGroup;
            return rollover;
        }

        #endregion

        #region Dataset and Refresh

        /// <summary>
        /// Shows the raw bars or the raw bars compressed by code (minutes above 0, -1 daily,
        /// -2 weekly, -3 monthly) and redraws the chart with its indicators and overlays.
        /// </summary>
        public void SwitchDataset(bool useCompressedData, int interval)
        {
            isUsingCompressedData = useCompressedData && interval != 0;
            compressionInterval = isUsingCompressedData ? interval : 0;

            ApplyCompression();
            chartRefreshManager?.SetCompressionSettings(isUsingCompressedData, compressionInterval);

            if (HasAppliedStrategy())
            {
                RecalculateStrategySignalsOnly();
            }

            RefreshChartWithActiveData();
        }

        /// <summary>
        /// Redraws price series, indicator panels and overlays from activeDataList.
        /// </summary>
        public void RefreshChartWithActiveData()
        {
            if (activeDataList == null)
            {
                return;
            }

            string symbolName = CurrentSymbol ?? Path.GetFileNameWithoutExtension(filePath);
            if (sciChart.RenderableSeries.Count == 0)
            {
                CreateInitialChart(symbolName);
            }
            else
            {
                PlotCandlestickChart(activeDataList, symbolName);
                ApplyChartVisibleRange(activeDataList);
            }

            RebindAllXAxes();
            RefreshIndicators();
            RefreshOverlays();
            UpdateChartTitle();
            UpdateFloatingInfoPanel();
            sciChart.InvalidateElement();
        }

        /// <summary>
        /// Redraws the chart for a newly loaded symbol, dropping the previous symbol's drawings.
        /// </summary>
        private void RefreshChartWithSymbolData()
        {
            ClearSymbolSpecificAnnotations();
            RefreshChartWithActiveData();
        }

        /// <summary>
        /// Redraws after live bars arrived, keeping the user's view anchored at the right.
        /// </summary>
        private void RefreshChartForLiveUpdate()
        {
            if (activeDataList == null || activeDataList.Count == 0)
            {
                return;
            }

            PlotCandlestickChart(activeDataList, CurrentSymbol ?? Path.GetFileNameWithoutExtension(filePath));
            RefreshIndicators();
            RefreshOverlays();
            ApplyChartVisibleRange(activeDataList);
            UpdateChartHeader(activeDataList.Last());
            sciChart.InvalidateElement();
        }

        /// <summary>
        /// ChartRefreshManager asks for the data again: the file is read anew in the way it was
        /// first loaded and the chart redrawn.
        /// </summary>
        private void OnChartReadyForDataLoad(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            List<MarketData> data;
            if (originalLoadingMethod == LoadingMethod.DateRange && originalStartDate.HasValue && originalEndDate.HasValue)
            {
                data = MarketDataLoader.ReadMarketData(filePath, originalStartDate.Value, originalEndDate.Value);
            }
            else if (originalLoadingMethod == LoadingMethod.BarCount)
            {
                // As LoadDataByBarCount: every bar is read, then the last originalBarCount kept.
                data = MarketDataLoader.ReadMarketData(filePath, 0, 0);
                if (data != null && data.Count > originalBarCount)
                {
                    data = data.Skip(data.Count - originalBarCount).ToList();
                }
            }
            else
            {
                data = MarketDataLoader.ReadMarketData(filePath);
            }

            if (data == null || data.Count == 0)
            {
                return;
            }

            marketDataList = data;
            ApplyCompression();
            if (HasAppliedStrategy())
            {
                RecalculateStrategySignalsOnly();
            }
            RefreshChartWithActiveData();
        }

        /// <summary>
        /// Ends the update suspension begun when the data was cleared.
        /// </summary>
        private void OnChartDataLoaded(object sender, EventArgs e)
        {
            chartSuspender?.Dispose();
            chartSuspender = null;
            UpdateFloatingInfoPanel();
        }

        private void ChartWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                return;
            }

            sciChart.InvalidateElement();
            foreach (var subChart in subCharts)
            {
                subChart.InvalidateElement();
            }
        }

        #endregion

        #region Indicator Panels

        /// <summary>
        /// Adds a panel for an indicator just calculated (and registered) for this chart.
        /// </summary>
        public void PlotIndicator(
            string indicatorName,
            Dictionary<string, XyDataSeries<DateTime, double>> seriesByPlot,
            Dictionary<string, object> parameters,
            Dictionary<string, bool> plotSelections = null)
        {
            // The instance RequestNewIndicator_latest registered is the newest without a panel.
            // The indicator selector allows three panels, the most the layout manager lays out.
            var instance = ChartElementManager.Instance.GetIndicatorsForChart(this)
                .LastOrDefault(i => i.Name == indicatorName && i.AssociatedSubchart == null);

            var subChart = CreateIndicatorSubChart(indicatorName, seriesByPlot, parameters, plotSelections);
            switch (subCharts.Count)
            {
                case 0:
                    layoutManager.SetupLayoutForOneSubchart(subChart);
                    break;
                case 1:
                    layoutManager.SetupLayoutForTwoSubcharts(subChart, subCharts[0]);
                    break;
                default:
                    layoutManager.SetupLayoutForThreeSubcharts(subChart, subCharts[0], subCharts[1]);
                    break;
            }
            subCharts.Add(subChart);

            if (instance != null)
            {
                instance.AssociatedSubchart = subChart;
                if (plotSelections != null)
                {
                    instance.PlotSelections = new Dictionary<string, bool>(plotSelections);
                }
            }

            RebindAllXAxes();
        }

        /// <summary>
        /// Recalculates every indicator of this chart on the active bars and redraws its panel.
        /// </summary>
        private void RefreshIndicators()
        {
            foreach (var indicator in ChartElementManager.Instance.GetIndicatorsForChart(this).ToList())
            {
                RefreshSingleIndicator(indicator.UniqueKey, indicator.DefaultSettings);
            }
        }

        /// <summary>
        /// Recalculates one indicator with the given settings and redraws its panel in place.
        /// </summary>
        public void RefreshSingleIndicator(string uniqueKey, Dictionary<string, object> settings)
        {
            var indicators = ChartElementManager.Instance.GetIndicatorsForChart(this);
            int index = indicators.FindIndex(i => i.UniqueKey == uniqueKey);
            if (index < 0)
            {
                return;
            }

            var indicator = indicators[index];
            if (settings != null)
            {
                // The new settings stay with the indicator, so later refreshes and edits use them.
                indicator.DefaultSettings = settings;
                indicator.CalculationParameters = new Dictionary<string, object>(settings);
            }
            var oldSubChart = indicator.AssociatedSubchart ?? (index < subCharts.Count ? subCharts[index] : null);
            int panelIndex = oldSubChart != null ? subCharts.IndexOf(oldSubChart) : -1;
            if (panelIndex < 0)
            {
                return;
            }

            var parameters = indicator.DefaultSettings ?? new Dictionary<string, object>();
            var seriesByPlot = IndicatorManager.RequestNewIndicator_latest(indicator.Name, parameters, this, true);
            if (seriesByPlot == null || seriesByPlot.Count == 0)
            {
                return;
            }

            var newSubChart = CreateIndicatorSubChart(indicator.Name, seriesByPlot, parameters, indicator.PlotSelections);
            Grid.SetRow(newSubChart, Grid.GetRow(oldSubChart));
            ChartGrid.Children.Remove(oldSubChart);
            ChartGrid.Children.Add(newSubChart);
            subCharts[panelIndex] = newSubChart;
            indicator.AssociatedSubchart = newSubChart;
            oldSubChart.Dispose();

            RebindAllXAxes();
        }

        /// <summary>
        /// One panel for an indicator: its selected plots drawn through CreateMultiSeriesSubChart.
        /// </summary>
        private SciChartSurface CreateIndicatorSubChart(
            string indicatorName,
            Dictionary<string, XyDataSeries<DateTime, double>> seriesByPlot,
            Dictionary<string, object> parameters,
            Dictionary<string, bool> plotSelections)
        {
            var definition = IndicatorDefinitions.GetIndicator(indicatorName);
            ApplyUserColorSettings(definition, parameters);

            var plots = definition?.Plots != null && definition.Plots.Count > 0
                ? definition.Plots.ToList()
                : seriesByPlot.Keys.Select((name, i) => new IndicatorFinalPlot(name, GetColorByIndex(i), 1.0)).ToList();
            if (plotSelections != null && plotSelections.Count > 0)
            {
                plots = plots.Where(p => !plotSelections.TryGetValue(p.Name, out bool selected) || selected).ToList();
            }

            using (ThemeManager.PushChartSettingsOverride(chartSettings))
            {
                return CreateMultiSeriesSubChart(indicatorName, seriesByPlot.Values.ToList(), plots, mainChartXAxis, parameters);
            }
        }

        // The plug-ins' BullColor/UptrendColor and BearColor/DowntrendColor palettes, as
        // GenericBarColorProvider uses them for bars; index 0 (Green, Red) is the default.
        private static readonly Color[] UserBullColors = { Colors.Green, Colors.Blue, Colors.Cyan, Colors.Lime, Colors.Yellow, Colors.White };
        private static readonly Color[] UserBearColors = { Colors.Red, Colors.Magenta, Colors.Orange, Colors.DarkRed, Colors.Maroon, Colors.Brown };

        /// <summary>
        /// Colours each plot of the definition by its colour mode (custom, theme or conditional)
        /// under this chart's theme before it is drawn. Without a ColorBars input no bar colouring
        /// takes the chosen bull and bear colour indices, so they recolour the plots drawn in the
        /// default Green or Red and a conditional plot's bullish and bearish colours.
        /// </summary>
        private void ApplyUserColorSettings(IndicatorFinalObject definition, Dictionary<string, object> userInputs)
        {
            if (definition?.Plots == null)
            {
                return;
            }

            if (userInputs != null && !userInputs.ContainsKey("ColorBars")
                && (userInputs.TryGetValue("BullColor", out var bullIndex) || userInputs.TryGetValue("UptrendColor", out bullIndex))
                && (userInputs.TryGetValue("BearColor", out var bearIndex) || userInputs.TryGetValue("DowntrendColor", out bearIndex)))
            {
                var bullColor = UserBullColors[Math.Clamp(Convert.ToInt32(bullIndex), 0, UserBullColors.Length - 1)];
                var bearColor = UserBearColors[Math.Clamp(Convert.ToInt32(bearIndex), 0, UserBearColors.Length - 1)];
                foreach (var plot in definition.Plots)
                {
                    // A new conditional set, since a cloned definition shares its plots' set with the plug-in's.
                    var conditional = plot.ConditionalColors;
                    if (plot.ColorMode == PlotColorMode.Conditional && conditional != null)
                        plot.ConditionalColors = new ConditionalColorConfig(conditional.UpperThreshold, conditional.LowerThreshold, bullColor, bearColor, conditional.NeutralColor)
                        {
                            ColorType = conditional.ColorType,
                            CustomLogic = conditional.CustomLogic
                        };
                    else if (plot.ColorMode == PlotColorMode.Fixed && (plot.CustomColor ?? plot.LineColor) == Colors.Green)
                        plot.CustomColor = bullColor;
                    else if (plot.ColorMode == PlotColorMode.Fixed && (plot.CustomColor ?? plot.LineColor) == Colors.Red)
                        plot.CustomColor = bearColor;
                }
            }

            using (ThemeManager.PushChartSettingsOverride(chartSettings))
            {
                ThemeManager.ApplyColorsToIndicatorPlots(definition);
            }
        }

        #endregion
    }
}
