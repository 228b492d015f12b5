using Newtonsoft.Json;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.RenderableSeries.HitTesters;
using SciChart.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivaNex.Common;
using BrivaNex.Models.Common;
using System.Windows.Threading;
using BrivaNex.Models;
using BrivaNex.Backtest;
using BrivaNex.Events;
using static System.Net.WebRequestMethods;
using Binding = System.Windows.Data.Binding;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;
using BrivaNex.Services;

namespace BrivaNex
{
    /// <summary>
    /// Interaction logic for ChartWindow.xaml
    /// SciChart.Charting.Visuals.SciChartSurface
    /// SciChart.Charting3D.Visuals.SciChartSurface
    /// </summary>
    public partial class ChartWindow : Window
    {
        /// <summary>
        /// Gets the current number of pending long-running operations for UI feedback.
        /// </summary>
        private int GetPendingOperationsCount()
        {
            // The result ranges from 0 to 2: one for an active chart suspender and one for
            // real-time updates.
            int count = 0;
            if (chartSuspender != null)
                count++; // Chart is suspended for updates
            if (isRealTimeUpdate)
                count++; // Real-time updates are in progress
            return count;
        }

        // ==================== NEW METHODS ====================

        /// <summary>
        /// Get chart snapshot for session persistence.
        /// </summary>
        public ChartSnapshot GetChartSnapshot()
        {
            // The market data lists are new List instances, so bars added to or removed from the
            // chart later do not change the snapshot's lists. A null source list becomes an empty
            // list. The name is the symbol, an underscore, an 8-digit local date, an underscore
            // and a 6-digit time; a null symbol leaves the name starting with the underscore.
            var snapshot = new ChartSnapshot
            {
                ChartId = _chartId,
                SnapshotName = $"{CurrentSymbol}_{DateTime.Now:yyyyMMdd_HHmmss}",
                CreatedAt = DateTime.Now,
                Symbol = CurrentSymbol ?? Path.GetFileNameWithoutExtension(filePath),
                DataSource = CurrentSource ?? "",
                FilePath = filePath,

                // Data state
                ChartType = ChartType,
                NativeResolution = NativeResolution,
                RawMarketData = new List<MarketData>(marketDataList ?? new List<MarketData>()),
                CompressedMarketData = new List<MarketData>(compressedDataList ?? new List<MarketData>()),
                ActiveMarketData = new List<MarketData>(activeDataList ?? new List<MarketData>()),
                IsCompressionApplied = isUsingCompressedData,
                CompressionInterval = compressionInterval,

                // UI state
                CurrentTheme = chartSettings?.CurrentTheme ?? "Default",
                ChartSettings = chartSettings?.Clone(),
                ZoomLevel = CalculateZoomLevel(GetVisibleBarsCount()),
                WindowWidth = this.Width,
                WindowHeight = this.Height,
                WindowLeft = this.Left,
                WindowTop = this.Top,
                WindowTitle = this.Title,

                // Subchart info
                SubchartCount = subCharts?.Count ?? 0
            };

            // Get visible range when VisibleRange is an IndexRange
            if (mainChartXAxis?.VisibleRange is IndexRange visibleRange)
            {
                // Visible bars are recorded only when the X axis range is an IndexRange. Otherwise
                // both fields keep their defaults.
                snapshot.VisibleStartBar = visibleRange.Min;
                snapshot.VisibleEndBar = visibleRange.Max;
            }
            // Get indicators for this chart
            var indicators = ChartElementManager.Instance.GetIndicatorsForChart(this);
            foreach (var indicator in indicators)
            {
                // IndexOf gives -1 for an indicator whose AssociatedSubchart is not in subCharts.
                var indicatorSnapshot = new IndicatorSnapshot
                {
                    Name = indicator.Name,
                    UniqueKey = indicator.UniqueKey,
                    Parameters = new Dictionary<string, object>(indicator.DefaultSettings ?? new Dictionary<string, object>()),
                    LastUpdated = indicator.LastUpdated,
                    SubchartIndex = subCharts.IndexOf(indicator.AssociatedSubchart)
                };
                snapshot.Indicators.Add(indicatorSnapshot);
            }

            // Get overlays
            if (appliedOverlays != null)
            {
                foreach (var overlay in appliedOverlays)
                {
                    var overlaySnapshot = new OverlaySnapshot
                    {
                        Name = overlay.OverlayName,
                        Parameters = new Dictionary<string, object>(overlay.UserInputs ?? new Dictionary<string, object>()),
                        IsVisible = true  // Default to visible
                    };
                    snapshot.Overlays.Add(overlaySnapshot);
                }
            }

            // Get annotations
            if (sciChart?.Annotations != null)
            {
                foreach (var annotation in sciChart.Annotations)
                {
                    var annotationSnapshot = new AnnotationSnapshot
                    {
                        Type = annotation.GetType().Name,
                        IsEditable = true, // Assume editable by default
                        IsVisible = GetAnnotationVisibility(annotation)
                    };

                    snapshot.Annotations.Add(annotationSnapshot);
                }
            }

            // Get subchart snapshots
            for (int i = 0; i < (subCharts?.Count ?? 0); i++)
            {
                var subchartSurface = subCharts[i];
                // Subchart i is paired with indicator i purely by position. When there are fewer
                // indicators than subcharts, the name falls back to "Unknown".
                var subchartSnapshot = new SubchartSnapshot
                {
                    Index = i,
                    IndicatorName = indicators.ElementAtOrDefault(i)?.Name ?? "Unknown",
                    AxisId = subchartSurface.YAxis?.Id ?? ""
                };
                snapshot.Subcharts.Add(subchartSnapshot);
            }

            // Calculate data checksum for integrity
            snapshot.DataChecksum = CalculateDataChecksum(snapshot.ActiveMarketData);

            return snapshot;
        }

        /// <summary>
        /// Calculate simple checksum for data integrity.
        /// </summary>
        private long CalculateDataChecksum(List<MarketData> data)
        {
            // A null or empty list gives 0. A non-empty list whose XORs cancel also gives 0.
            if (data == null || data.Count == 0)
                return 0;

            // XOR over every field means the result does not depend on bar order, and two
            // identical bars cancel each other out. Values go in as their raw IEEE bit patterns,
            // so even a one-tick price change flips bits.
            long checksum = 0;

            // XOR EVERY bar price *and* timestamp so the signature changes
            // whenever the user modifies a candle.
            foreach (var bar in data)
            {
                checksum ^= bar.DateTime.Ticks;
                checksum ^= BitConverter.DoubleToInt64Bits(bar.Open);
                checksum ^= BitConverter.DoubleToInt64Bits(bar.High);
                checksum ^= BitConverter.DoubleToInt64Bits(bar.Low);
                checksum ^= BitConverter.DoubleToInt64Bits(bar.Close);
            }

            return checksum;
        }

        /// <summary>
        /// Safely get annotation visibility.
        /// </summary>
        private bool GetAnnotationVisibility(object annotation)
        {
            try
            {
                // Try to get IsVisible property using reflection
                var visibilityProperty = annotation.GetType().GetProperty("IsVisible");
                // A property named IsVisible is tried before a parameterless method of that name.
                // A null value counts as hidden.
                if (visibilityProperty != null)
                {
                    return (bool)(visibilityProperty.GetValue(annotation) ?? false);
                }

                // Try to call IsVisible() method
                var isVisibleMethod = annotation.GetType().GetMethod("IsVisible");
                if (isVisibleMethod != null && isVisibleMethod.GetParameters().Length == 0)
                {
                    return (bool)(isVisibleMethod.Invoke(annotation, null) ?? false);
                }

                // Default to visible
                return true;
            }
            catch
            {
                // Any reflection or cast failure, like finding neither member, reports the
                // annotation as visible.
                return true; // Default to visible
            }
        }

        /// <summary>
        /// Subscribe to events.
        /// </summary>
        private void SubscribeToEvents()
        {
            // Subscribe to display signals event
            _eventAggregator.Subscribe<DisplaySignalsEvent>(OnDisplaySignals);
            // The ChartOpenedEvent below carries GetTimeframe() as it evaluates now, from
            // CurrentSource, FilePath or compressionInterval.
            _eventAggregator.Subscribe<RequestBacktestEvent>(OnBacktestRequested);
            // Subscribe to chart requests from results window
            _eventAggregator.Subscribe<RequestChartEvent>(OnChartRequested);

            // Notify PortfolioManager that this chart is open
            _eventAggregator.Publish(new ChartOpenedEvent
            {
                ChartId = this.ChartId,
                Symbol = CurrentSymbol,
                Timeframe = GetTimeframe()
            });
        }

        /// <summary>
        /// Unsubscribe from events.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            _eventAggregator?.Unsubscribe<DisplaySignalsEvent>(OnDisplaySignals);
            _eventAggregator?.Unsubscribe<RequestBacktestEvent>(OnBacktestRequested);
            _eventAggregator?.Unsubscribe<RequestChartEvent>(OnChartRequested);
        }

        /// <summary>
        /// Handle display signals event - only process signals targeted to this chart.
        /// </summary>
        private void OnDisplaySignals(DisplaySignalsEvent signalEvent)
        {
            // Check if this signal is targeted to this specific chart
            if (!string.IsNullOrEmpty(signalEvent.TargetChartId) &&
                signalEvent.TargetChartId != this.ChartId)
            {
                // An empty TargetChartId means the event is for every chart. A targeted event
                // still has to pass the symbol check below.
                return; // Not for this chart
            }

            // Check symbol match
            if (signalEvent.Signals?.Symbol != CurrentSymbol)
            {
                // An event with null Signals passes only when CurrentSymbol is also null.
                // DisplayBacktestSignals then returns without drawing.
                return; // Not for this chart
            }

            // Process the signal
            DisplayBacktestSignals(signalEvent.Signals);
        }

        /// <summary>
        /// Only the chart whose ChartId is in the request clears its trade data. Other windows
        /// ignore it.
        /// </summary>
        private void OnBacktestRequested(RequestBacktestEvent backtestRequest)
        {
            // Only respond to requests targeted at this chart
            if (backtestRequest.ChartId != this.ChartId)
            {
                return;
            }


            // Clear any existing trade data
            PrepareForBacktestResults();
        }
        // Handle chart requests from results window
        private void OnChartRequested(RequestChartEvent chartRequest)
        {
            // Check if this chart already exists
            if (chartRequest.Symbol == CurrentSymbol &&
                chartRequest.Timeframe == GetTimeframe())
            {
                // Chart already exists - display signals if provided
                if (chartRequest.InitialSignals != null)
                {
                    // The match is by symbol and timeframe, not ChartId. DisplayBacktestSignals
                    // does its own marshalling to the UI thread.
                    DisplayBacktestSignals(chartRequest.InitialSignals);
                }

                // Bring this window to front
                Dispatcher.Invoke(() =>
                {
                    // Normal restores a minimized window before Activate brings it forward.
                    this.WindowState = WindowState.Normal;
                    this.Activate();
                });
            }
            else
            {
                // Create new chart window
                Dispatcher.Invoke(() =>
                {
                    CreateNewChartForRequest(chartRequest);
                });
            }
        }
        /// <summary>
        /// Actually display backtest signals on the chart.
        /// </summary>
        private void DisplayBacktestSignals(SignalCollection signals)
        {
            // Null signals, a null trade list or an empty trade list do nothing, so an empty
            // result never clears what is already drawn.
            if (signals?.Trades == null || !signals.Trades.Any())
                return;
            try
            {
                // Invoke runs the body on the UI thread and blocks the caller until it finishes,
                // because overlays, indicators and the title are UI objects. Exceptions inside it
                // are swallowed by the catch.
                Dispatcher.Invoke(() =>
                {
                    // Create backtest result from signals
                    var result = new BacktestResult();
                    result.SpotTrades = signals.Trades;
                    SetBacktestResult(result, signals.SourceId, signals.Source.ToString());
                        // Remove existing trade signals
                        RemoveExistingTradeSignalsOverlay();

                    // Add new trade signals overlay
                    AddNewOverlay("TradeSignals");
                    // TradeSignalProvider is updated only when _tradeList has trades, so an empty
                    // list leaves the provider's previous trades in place.
                    if (_tradeList != null && _tradeList.Count > 0)
                    {
                        TradeSignalProvider.CurrentTrades = _tradeList; // Also store in provider
                    }
                    // Refresh indicators
                    RefreshIndicators();

                    ShowTemporaryStatus($"Displaying {signals.Trades.Count} trades from {signals.Source} ({signals.SourceId})");
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// _tradeList is cleared in place, so it must already exist. The same instance is handed
        /// back to the provider, which then sees an empty list without a new reference.
        /// </summary>
        private void PrepareForBacktestResults()
        {
            // Clear trade data but KEEP overlays
            _tradeList.Clear();
            // The provider is touched only when a TradeSignals overlay exists, so an empty list is
            // not pushed to a chart that is not drawing signals.
            if (HasTradeSignalsOverlay())
            {
                TradeSignalProvider.CurrentTrades = _tradeList;
            }
            _backtestResult = null;
            _strategyName = null;
            _strategySource = null;

            // Update UI
            ShowTemporaryStatus("Preparing for backtest results...");
        }

        /// <summary>
        /// Remove existing trade signals overlay.
        /// </summary>
        public void RemoveExistingTradeSignalsOverlay()
        {
            try
            {
                // Find and remove TradeSignals overlay
                var tradeSignalsOverlays = appliedOverlays
                    .Where(o => o.OverlayName == "TradeSignals")
                    .ToList();

                // ToList above is required: removing from appliedOverlays while enumerating the
                // Where query would throw. Every TradeSignals overlay is removed, not only the
                // first.
                foreach (var overlay in tradeSignalsOverlays)
                {
                    appliedOverlays.Remove(overlay);
                    RemoveOverlayFromChart("TradeSignals", overlay.UserInputs);
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Show temporary status message in title bar.
        /// </summary>
        private void ShowTemporaryStatus(string message)
        {
            Title = GenerateUnifiedChartTitle(CurrentSymbol) + " - " + message;

            // Reset to original title after 3 seconds
            var timer = new System.Windows.Threading.DispatcherTimer();
            // Every call starts its own one-shot timer, and the tick restores a title regenerated
            // from CurrentSymbol. With overlapping messages, the first timer can restore the plain
            // title while a later message is still due.
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += (s, e) =>
            {
                Title = GenerateUnifiedChartTitle(CurrentSymbol);
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Create a new chart window for the requested data.
        /// </summary>
        private void CreateNewChartForRequest(RequestChartEvent chartRequest)
        {
            try
            {
                // Find the main window to create new chart
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    // Nothing happens when the application's main window is not a MainWindow.
                    mainWindow.CreateChartFromRequest(chartRequest);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not create new chart: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Get the actual timeframe string based on data source and compression interval.
        /// </summary>
        private string GetTimeframe()
        {
            // First, check if CurrentSource has already determined the timeframe
            if (!string.IsNullOrEmpty(CurrentSource))
            {
                // A non-empty CurrentSource always wins over FilePath. Unrecognised sources are
                // returned verbatim as the timeframe.
                switch (CurrentSource)
                {
                    case "Web5m":
                        return "5M";
                    case "Web30m":
                        return "30M";
                    case "WebEOD":
                        return "EOD";
                    default:
                        return CurrentSource;
                }
            }

            // Fallback to FilePath detection
            if (!string.IsNullOrEmpty(FilePath))
            {
                // The order of these checks decides the result. A path containing "csv" maps to
                // EOD before the 5-minute tests run, so a name like "x_5min.csv" gives "EOD". If
                // nothing matches, compressionInterval decides: -1, -2 and -3 map to Daily, Weekly
                // and Monthly, 15 gives "15M", and 0 or anything below -3 gives "Unknown".
                string fileNameLower = FilePath.ToLower();
                if (fileNameLower.Contains("30m") || fileNameLower.Contains("nseintra") || fileNameLower.Contains("30min"))
                {
                    return "30M";
                }
                else if (fileNameLower.Contains("eod") || fileNameLower.Contains("csv"))
                {
                    return "EOD";
                }
                else if (fileNameLower.Contains("5m") || fileNameLower.Contains("intra5min") || fileNameLower.Contains("5min"))
                {
                    return "5M";
                }
            }

            // Last fallback to compressionInterval
            return compressionInterval switch
            {
                Compression.Daily => "Daily",
                Compression.Weekly => "Weekly",
                Compression.Monthly => "Monthly",
                > 0 => $"{compressionInterval}M",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Handle window closing.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribing first means this window's handlers no longer run once the close notice
            // goes out. The null-conditionals tolerate a window that never got an aggregator.
            UnsubscribeFromEvents();
            // Notify PortfolioManager that this chart is closing
            _eventAggregator?.Publish(new ChartClosedEvent
            {
                ChartId = this.ChartId,
                Symbol = CurrentSymbol
            });

            base.OnClosed(e);
        }

        /// <summary>
        /// Show backtest dialog and run backtest.
        /// </summary>
        public void ShowBacktestDialog(object sender, RoutedEventArgs e)
        {
            try
            {
                // Use the new StrategyCardSelector that shows all strategies
                var strategySelector = new BrivaNex.Backtest.Views.StrategyCardSelector();
                strategySelector.Owner = this;

                // ShowDialog returns bool?, so only an explicit true counts. Cancelling or closing
                // the dialog returns false or null and publishes nothing.
                if (strategySelector.ShowDialog() == true)
                {
                    var selectedDefinition = strategySelector.SelectedStrategy;

                    // Publish event for backtest service
                    if (selectedDefinition != null)
                    {
                        // ChartId ties the request to this window. OnBacktestRequested clears
                        // trade data only in the matching chart.
                        _eventAggregator.Publish(new RequestBacktestEvent
                        {
                            Symbol = CurrentSymbol,
                            Timeframe = GetTimeframe(),
                            StrategyName = selectedDefinition.DisplayName,  // Use DisplayName (without .cs extension)
                            ChartId = ChartId
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening backtest dialog: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ViewStrategyResults(object sender, RoutedEventArgs e)
        {
            // With no stored result, the click does nothing and shows no message.
            if (_backtestResult != null)
            {
                try
                {
                    // Extract date range from the backtest result
                    DateTime testStartDate = _backtestResult.FirstCandleTime;
                    DateTime testEndDate = _backtestResult.LastCandleTime;

                    // Get strategy name - use the stored value
                    string strategyName = !string.IsNullOrEmpty(_strategyName) ? _strategyName : "Unknown Strategy";

                    EnhancedResultsWindowHelper.ShowEnhancedBacktestResults(
                        this,
                        _backtestResult,
                        CurrentSymbol ?? "Unknown",
                        GetTimeframe() ?? "Unknown",
                        strategyName,
                        testStartDate,
                        testEndDate,
                        activeDataList,
                        false,  // autoDisplayedOnChart
                        false,  // compressionApplied
                        0       // compressionInterval
                    );
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error displaying strategy results: {ex.Message}", "Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Refresh chart signals by resetting the trade list.
        /// </summary>
        private void RefreshChartSignals()
        {
            Dispatcher.Invoke(() =>
            {
                // An empty list is passed, so the chart's trades are reset rather than rebuilt.
                var extractedTrades = new List<Trade>();

                SetTradeList(extractedTrades);
            });
        }
        #region Custom Crosshair Implementation

        /// <summary>
        /// Initialize custom crosshair functionality.
        /// </summary>
        private void InitializeCustomCrosshair()
        {
            // Only the mouse-driven crosshair + Crossbar info box remain. The
            // SciChart CursorModifier float box is intentionally NOT attached.
            ChartGrid.MouseMove += ChartGrid_MouseMove;
            ChartGrid.MouseLeave += ChartGrid_MouseLeave;
        }

        /// <summary>
        /// Toggle the crosshair + a draggable Open/High/Low/Close info box bound
        /// to the bar under the mouse. Wired to the Crossbar button. While ON,
        /// SciChart's rollover tooltips are disabled.
        /// </summary>
        public void ToggleCrossbar()
        {
            try
            {
                // The flag flips before any UI work. If that work throws, the catch forces it back
                // to false, although elements already changed stay as they are.
                _isCrossbarActive = !_isCrossbarActive;
                if (_isCrossbarActive)
                {
                    // First enable: seed the box at a default corner. After the
                    // user drags it, respect their placement on later toggles.
                    if (!_crossbarBoxInitialized)
                    {
                        Canvas.SetLeft(CrossbarInfoBox, 20);
                        Canvas.SetTop(CrossbarInfoBox, 40);
                        _crossbarBoxInitialized = true;
                    }

                    // Force the next mouse-move to publish a fresh snapshot.
                    _lastSnappedIndex = -1;

                    // Stamp the header with the instrument's symbol.
                    if (CrossbarSymbolText != null)
                    {
                        CrossbarSymbolText.Text = string.IsNullOrEmpty(CurrentSymbol) ? "Chart" : CurrentSymbol;
                    }

                    // Rollover tooltips are turned off while the Crossbar is on, so the two OHLC
                    // displays never show at once. They come back when it is switched off.
                    CrossbarInfoBox.Visibility = Visibility.Visible;
                    ChartGrid.Cursor = Cursors.Cross;
                    SetRolloverTooltipsEnabled(false);
                }
                else
                {
                    crosshairLine.Visibility = Visibility.Collapsed;
                    crosshairLineH.Visibility = Visibility.Collapsed;
                    CrossbarInfoBox.Visibility = Visibility.Collapsed;
                    _lastSnappedIndex = -1;
                    ChartGrid.Cursor = Cursors.Arrow;
                    SetRolloverTooltipsEnabled(true);
                }
            }
            catch (Exception ex)
            {
                // Report the toggle failure visibly and reset the flag so the
                // button is clickable again.
                _isCrossbarActive = false;
                MessageBox.Show(
                    $"ToggleCrossbar failed:\n{ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}",
                    "Crossbar error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ChartGrid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only track the mouse while the Crossbar is active.
            if (!_isCrossbarActive)
            {
                return;
            }

            try
            {
                // Crossbar path — extracted to keep ChartGrid_MouseMove small.
                ChartGrid_MouseMove_Crossbar(e);
            }
            catch (Exception ex)
            {
                // Silent: every-pixel mouse-move errors are diagnostic noise.
            }
        }

        /// <summary>
        /// Crossbar mouse-move handler. Crosshair is pixel-snapped to the nearest
        /// rendered candle center via RenderableSeries.HitTestProvider.VerticalSliceHitTest,
        /// and the info box is populated from the candle under the cursor.
        /// </summary>
        private void ChartGrid_MouseMove_Crossbar(System.Windows.Input.MouseEventArgs e)
        {
            // Two coordinate spaces are in play. The horizontal line is placed in sciChart
            // coordinates, while the vertical line lives in ChartGrid coordinates, which is why
            // the snapped pixel is translated below.
            Point mouseInGrid = e.GetPosition(ChartGrid);
            Point mouseInChart = e.GetPosition(sciChart);

            // ----- 1) Horizontal crosshair tracks Y exactly (price indicator) -----
            crosshairLineH.Y1 = mouseInChart.Y;
            crosshairLineH.Y2 = mouseInChart.Y;
            crosshairLineH.X1 = 0;
            crosshairLineH.X2 = sciChart.ActualWidth;
            crosshairLineH.Visibility = Visibility.Visible;

            // ----- 2) Vertical crosshair: pixel-snap to nearest bar center -----
            SciChart.Charting.Model.DataSeries.OhlcDataSeries<DateTime, double> ohlc = null;
            // Only the first renderable series is examined. If it is not an
            // OhlcDataSeries<DateTime, double>, the vertical line follows the raw mouse X and the
            // info box is not updated.
            if (sciChart != null && sciChart.RenderableSeries.Count > 0)
            {
                ohlc = sciChart.RenderableSeries[0].DataSeries as OhlcDataSeries<DateTime, double>;
            }

            double snappedX = mouseInGrid.X;          // fallback = raw mouse
            int snappedIndex = -1;

            if (ohlc != null && ohlc.Count > 0)
            {
                // Hit-test the data index under the cursor (DevForum/SciChart pattern).
                snappedIndex = ResolveSnappedBarIndex(ohlc, mouseInChart.X, mouseInChart.Y, out double chartPixelX);
                if (snappedIndex >= 0 && !double.IsNaN(chartPixelX))
                {
                    // hit.HitTestPoint is in sciChart pixels. TranslatePoint converts it to
                    // ChartGrid so it lines up with crosshairLine.
                    Point p = sciChart.TranslatePoint(new Point(chartPixelX, 0), ChartGrid);
                    snappedX = p.X;
                }
            }

            crosshairLine.X1 = snappedX;
            crosshairLine.X2 = snappedX;
            crosshairLine.Y1 = 0;
            crosshairLine.Y2 = ChartGrid.ActualHeight;
            crosshairLine.Visibility = Visibility.Visible;

            // ----- 3) Info box: populate from the candle under the (snapped) cursor -----
            if (ohlc != null && snappedIndex >= 0 && snappedIndex < ohlc.Count
                && snappedIndex != _lastSnappedIndex)
            {
                // The box is rewritten only when the snapped bar changes, which keeps per-pixel
                // moves within one candle cheap. Resetting _lastSnappedIndex to -1 forces the next
                // rewrite.
                _lastSnappedIndex = snappedIndex;
                UpdateCrossbarInfoBoxFromSeries(ohlc, snappedIndex);
            }
        }

        /// <summary>
        /// Hit-tests the OHLC series to find data index at the cursor (pixel X in chart coords).
        /// Returns -1 for an empty series; if nothing is hit, returns the last index
        /// and leaves the snapped pixel as NaN so the caller keeps the raw mouse X.
        /// </summary>
        private int ResolveSnappedBarIndex(SciChart.Charting.Model.DataSeries.OhlcDataSeries<DateTime, double> ohlc,
                                           double pixelXInChart, double pixelYInChart, out double pixelXSnapped)
        {
            pixelXSnapped = double.NaN;
            // The empty-series result of -1 makes the caller skip both the snap and the info box
            // update.
            if (ohlc.Count == 0) return -1;

            // DevForum pattern: VerticalSliceHitTest on the first OHLC RenderableSeries.
            // Returns HitTestInfo whose DataSeriesIndex is the close data index and
            // HitTestPoint is the candle X pixel.
            try
            {
                var renderable = sciChart.RenderableSeries.Count > 0 ? sciChart.RenderableSeries[0] : null;
                if (renderable?.HitTestProvider is IHitTestProvider htp)
                {
                    HitTestInfo hit = htp.VerticalSliceHitTest(new Point(pixelXInChart, pixelYInChart), false);
                    // The index is range-checked against ohlc before it is trusted. When the hit
                    // test fails or misses, the method returns Count - 1 with a NaN pixel. The
                    // caller then keeps the line at the raw mouse X, while the info box shows the
                    // last bar.
                    if (hit.DataSeriesIndex >= 0 && hit.DataSeriesIndex < ohlc.Count)
                    {
                        pixelXSnapped = hit.HitTestPoint.X;
                        return hit.DataSeriesIndex;
                    }
                }
            }
            catch (Exception ex)
            {
                // Silent: per-mousemove diagnostic noise.
            }

            // Fallback: no hit — keeps the crosshair from disappearing if hit-test fails.
            return ohlc.Count - 1;
        }

        /// <summary>
        /// Update the crossbar info box from a specific OHLC series index (snapped to candle center).
        /// </summary>
        private void UpdateCrossbarInfoBoxFromSeries(SciChart.Charting.Model.DataSeries.OhlcDataSeries<DateTime, double> ohlc, int idx)
        {
            if (ohlc == null || idx < 0 || idx >= ohlc.Count) return;
            try
            {
                DateTime t = ohlc.XValues[idx];
                double op = ohlc.OpenValues[idx];
                double hi = ohlc.HighValues[idx];
                double lo = ohlc.LowValues[idx];
                double cl = ohlc.CloseValues[idx];

                // Use dd-MM-yyyy HH:mm for all row types. Intraday data has real times;
                // EOD rows just show 00:00 in the time column. Consistent across all 3 sources.
                string dateFormat = "dd-MM-yyyy HH:mm";
                if (CrossbarDateText != null) CrossbarDateText.Text = "Date: " + t.ToString(dateFormat);
                // F2 rounds to two decimals, so 123.456 shows as "123.46".
                if (CrossbarOpenText != null) CrossbarOpenText.Text = $"Open:  {op:F2}";
                if (CrossbarHighText != null) CrossbarHighText.Text = $"High:  {hi:F2}";
                if (CrossbarLowText != null) CrossbarLowText.Text = $"Low:   {lo:F2}";
                if (CrossbarCloseText != null) CrossbarCloseText.Text = $"Close: {cl:F2}";
            }
            catch (Exception ex)
            {
                if (CrossbarDateText != null)
                    CrossbarDateText.Text = "ERR: " + ex.GetType().Name;
            }
        }

        private void ChartGrid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hide ONLY the mouse-driven snap lines. The info box stays.
            crosshairLine.Visibility = Visibility.Collapsed;
            // _lastSnappedIndex is left unchanged, so re-entering over the same bar keeps the box
            // as it is without a rewrite.
            crosshairLineH.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Binary search for the index of the bar nearest to a given timestamp.
        /// </summary>
        private static int FindNearestBarIndex(IList<MarketData> bars, DateTime mouseTime)
        {
            // Lower-bound search: it ends on the first bar at or after mouseTime. Bars must be
            // sorted ascending by DateTime. An empty list never enters the loop and still returns
            // 0, so callers must check Count first.
            int lo = 0, hi = bars.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (bars[mid].DateTime < mouseTime) lo = mid + 1;
                else hi = mid;
            }

            // Compare with the previous bar and take the closer one. Example: bars at 10:00 and
            // 10:05 with the mouse at 10:03 give lo = 1, 3 min below against 2 min above, so the
            // result stays 1. On an exact tie the strict < keeps the later bar. If the mouse is
            // past the last bar, lo stops at Count - 1 and Abs handles the negative distance.
            int result = lo;
            if (result > 0)
            {
                long distBelow = Math.Abs((mouseTime - bars[result - 1].DateTime).Ticks);
                long distAbove = Math.Abs((bars[result].DateTime - mouseTime).Ticks);
                if (distBelow < distAbove) result--;
            }
            return result;
        }

        /// <summary>
        /// Update info box contents from a bar. Date uses dd-MM-yyyy HH:mm:ss for intraday, dd-MM-yyyy for daily+.
        /// </summary>
        private void UpdateCrossbarInfoBox(MarketData bar)
        {
            if (bar == null) return;
            try
            {
                // EOD/daily bars carry 00:00 — hide the time part for daily+.
                string dateFormat = (compressionInterval > 0 && compressionInterval < 1440)
                    ? "dd-MM-yyyy HH:mm:ss"
                    : "dd-MM-yyyy";
                // Values 1 to 1439 take the time format: 30 shows "dd-MM-yyyy HH:mm:ss", while
                // 1440 or any non-positive value shows only the date.
                if (CrossbarDateText != null) CrossbarDateText.Text = "Date: " + bar.DateTime.ToString(dateFormat);
                if (CrossbarOpenText != null) CrossbarOpenText.Text = $"Open:  {bar.Open:F2}";
                if (CrossbarHighText != null) CrossbarHighText.Text = $"High:  {bar.High:F2}";
                if (CrossbarLowText != null) CrossbarLowText.Text = $"Low:   {bar.Low:F2}";
                if (CrossbarCloseText != null) CrossbarCloseText.Text = $"Close: {bar.Close:F2}";
            }
            catch (Exception ex)
            {
                if (CrossbarDateText != null)
                    CrossbarDateText.Text = "ERR: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Enable or disable SciChart's rollover tooltips (OHLC float box) across all surfaces.
        /// </summary>
        private void SetRolloverTooltipsEnabled(bool enabled)
        {
            void Visit(IChartModifier m)
            {
                // The try is per modifier, so one failing modifier does not stop its siblings or
                // the other surfaces from being visited.
                try
                {
                    if (m is ModifierGroup group)
                    {
                        // The children are copied with ToArray before recursing, so a collection
                        // change during the visit cannot break the enumeration. Nested groups are
                        // walked recursively.
                        foreach (var c in group.ChildModifiers.ToArray()) Visit(c);
                    }
                    else if (m is RolloverModifier ro)
                    {
                        // Enabling always writes Always rather than restoring a previous setting.
                        // A modifier set to any other option before the first toggle comes back as
                        // Always.
                        ro.ShowTooltipOn = enabled
                            ? ShowTooltipOptions.Always
                            : (ShowTooltipOptions)int.MaxValue;
                    }
                }
                catch (Exception ex)
                {
                    // Silent: ignore already-removed/disposed modifiers.
                }
            }

            try
            {
                if (sciChart?.ChartModifier != null) Visit(sciChart.ChartModifier);
                if (subCharts != null)
                {
                    foreach (var sub in subCharts)
                    {
                        if (sub?.ChartModifier != null) Visit(sub.ChartModifier);
                    }
                }
            }
            catch (Exception ex)
            {
                // Silent: ignore early-init states.
            }
        }

        // ---------- Crossbar InfoBox drag handling ----------

        /// <summary>
        /// Start dragging the info box (capturing the mouse on the header).
        /// </summary>
        private void CrossbarInfoHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _crossbarDragging = true;
            // The drag is measured from the press point and the starting Left/Top, not step by
            // step, so rounding cannot accumulate across moves. All positions are in
            // CrossbarOverlayCanvas coordinates.
            _crossbarDragOrigin = e.GetPosition(CrossbarOverlayCanvas);
            // Canvas.GetLeft returns NaN if Left was never set. ToggleCrossbar seeds Left and Top
            // on the first enable, before the box is first shown.
            _crossbarBoxStartLeft = Canvas.GetLeft(CrossbarInfoBox);
            _crossbarBoxStartTop = Canvas.GetTop(CrossbarInfoBox);
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving at the header
            // even when the cursor leaves it mid-drag.
            CrossbarInfoHeader.CaptureMouse();
            // Marking the press handled stops it from also reaching the chart beneath the box.
            e.Handled = true;
        }

        private void CrossbarInfoHeader_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_crossbarDragging) return;
            Point now = e.GetPosition(CrossbarOverlayCanvas);
            double deltaX = now.X - _crossbarDragOrigin.X;
            double deltaY = now.Y - _crossbarDragOrigin.Y;

            double newLeft = _crossbarBoxStartLeft + deltaX;
            double newTop = _crossbarBoxStartTop + deltaY;

            // Clamp inside the overlay so the user can't drag it off-chart.
            double maxLeft = Math.Max(0, CrossbarOverlayCanvas.ActualWidth - CrossbarInfoBox.ActualWidth);
            // Math.Max(0, …) keeps the limit non-negative. Example: an 800-wide canvas with a
            // 200-wide box allows Left from 0 to 600. A box wider than the canvas is pinned at 0.
            double maxTop = Math.Max(0, CrossbarOverlayCanvas.ActualHeight - CrossbarInfoBox.ActualHeight);
            newLeft = Math.Max(0, Math.Min(newLeft, maxLeft));
            newTop = Math.Max(0, Math.Min(newTop, maxTop));

            Canvas.SetLeft(CrossbarInfoBox, newLeft);
            Canvas.SetTop(CrossbarInfoBox, newTop);
        }

        private void CrossbarInfoHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_crossbarDragging)
            {
                _crossbarDragging = false;
                CrossbarInfoHeader.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Close button on the info box -> same as toggling Crossbar off.
        /// </summary>
        private void CrossbarCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The check means a Close click can only turn the Crossbar off, never on.
            if (_isCrossbarActive)
            {
                ToggleCrossbar();
            }
        }
        #endregion
    }
}
