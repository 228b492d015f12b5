using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.Axes;
using BrivaNex.Common;
using BrivaNex.Core;
using BrivaNex.Models;
using BrivaNex.Services.WebDataProvider;

namespace BrivaNex
{
    /// <summary>
    /// One instance per chart. It holds either a web polling timer or a registration with the
    /// shared file watcher, chosen by the prefix of DataFilePath.
    /// </summary>
    public class ChartRefreshManager
    {
        private readonly SciChartSurface chartSurface;
        private readonly UIElement loadingIndicator;
        private readonly bool autoScroll;
        private string dataFilePath;
        private DispatcherTimer webDataPollingTimer;
        private DateTime? lastWebDataUpdate = null;
        private bool isWebDataSource = false;
        private string webDataSymbol = null;
        
        // Compression tracking
        private bool isCompressionApplied = false;
        private int compressionInterval = 0;

        // Track the last bar we sent to the chart for change detection
        private MarketData lastReceivedBar = null;

        // Match MainWindow polling window
        private static readonly TimeSpan PollingWindowStart = new TimeSpan(9, 0, 0);   // 9:00 AM
        private static readonly TimeSpan PollingWindowEnd = new TimeSpan(16, 0, 0);   // 4:00 PM

        public string DataFilePath
        {
            get => dataFilePath;
            set 
            {
                // Assigning the same path again does nothing. RestartLiveFeed re-registers an
                // unchanged path.
                if (dataFilePath != value)
                {
                    // If we have an existing path, unregister first
                    if (!string.IsNullOrEmpty(dataFilePath))
                    {
                        // The old source is torn down using the old path and flag, so this must
                        // happen before dataFilePath is overwritten.
                        if (isWebDataSource)
                        {
                            StopWebDataPolling();
                        }
                        else
                        {
                            FileMonitorManager.Instance.UnregisterChartForFile(this, dataFilePath);
                        }
                    }

                    // Set the new path
                    dataFilePath = value;

                    // Setup monitoring for the new path if it's not null or empty
                    if (!string.IsNullOrEmpty(dataFilePath))
                    {
                        // Only the two web prefixes start polling. Any other non-empty string goes
                        // to the shared file watcher as a file path.
                        if (Services.WebDataProvider.Web5mDataConverter.IsWeb5mPath(dataFilePath) ||
                            Services.WebDataProvider.Web30mDataConverter.IsWeb30mPath(dataFilePath))
                        {
                            // If nothing follows the prefix, the source is still marked as web but
                            // no timer is started.
                            SetupWebDataPolling(dataFilePath);
                        }
                        else
                        {
                            isWebDataSource = false;
                            FileMonitorManager.Instance.RegisterChartForFile(this, dataFilePath);
                        }
                    }
                }
            }
        }

        public ChartRefreshManager(SciChartSurface chartSurface, UIElement loadingIndicator = null, bool autoScroll = false)
        {
            this.chartSurface = chartSurface;
            this.loadingIndicator = loadingIndicator;
            this.autoScroll = autoScroll;
            
            // Initialize lastWebDataUpdate from current chart data
            InitializeLastUpdateFromChart();
        }

        private void InitializeLastUpdateFromChart()
        {
            try
            {
                if (chartSurface?.RenderableSeries != null && chartSurface.RenderableSeries.Count > 0)
                {
                    // Find the first series with data
                    var series = chartSurface.RenderableSeries.FirstOrDefault(s => s.DataSeries != null && s.DataSeries.Count > 0);
                    if (series?.DataSeries != null && series.DataSeries.Count > 0)
                    {
                        // Get the last DateTime from the X values
                        var lastIndex = series.DataSeries.Count - 1;
                        var lastXValue = series.DataSeries.XValues[lastIndex];
                        
                        // Only DateTime X values seed the cutoff. With any other X type, or an
                        // empty chart, the cutoff stays as it was, and when it is null the first
                        // polled bar counts as new.
                        if (lastXValue is DateTime lastDateTime)
                        {
                            lastWebDataUpdate = lastDateTime;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Error handled silently
            }
        }

        public event EventHandler ChartReadyForDataLoad;
        public event EventHandler<EventArgs> ChartDataCleared;
        public event EventHandler<EventArgs> ChartDataLoaded;
        /// <summary>
        /// Each raise carries one bar, the latest. From the timer it is raised on the UI thread.
        /// </summary>
        public event EventHandler<List<MarketData>> NewBarsReceived;

        // Method to update compression settings
        public void SetCompressionSettings(bool compressionApplied, int interval)
        {
            // Computed before the fields are overwritten. Otherwise it would always be false.
            var hasChanged = isCompressionApplied != compressionApplied || compressionInterval != interval;
            
            isCompressionApplied = compressionApplied;
            compressionInterval = interval;
            
            // If compression settings changed and we're tracking web data, restart polling with new interval
            if (hasChanged && isWebDataSource && webDataPollingTimer != null)
            {
                // Restart the polling with new compression settings
                _ = webDataPollingTimer.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        // The prefix test ignores case, and any path not starting with Web5m: is
                        // treated as Web30m.
                        var checkIntervalMinutes = PollingSettings.GetBarIntervalForDataSource(dataFilePath.StartsWith("Web5m:", StringComparison.OrdinalIgnoreCase) ? "Web5m" : "Web30m");
                        await CheckForWebDataUpdates(checkIntervalMinutes);
                    }
                    catch (Exception)
                    {
                        // Error handled silently
                    }
                });
            }
        }

        // New method to refresh web data with compression applied
        private async Task RefreshWebDataWithCompression()
        {
            try
            {
                // Restart polling with new compression interval
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var checkIntervalMinutes = PollingSettings.GetBarIntervalForDataSource(dataFilePath.StartsWith("Web5m:", StringComparison.OrdinalIgnoreCase) ? "Web5m" : "Web30m");
                        await CheckForWebDataUpdates(checkIntervalMinutes);
                    }
                    catch (Exception)
                    {
                        // Error handled silently
                    }
                });

                // Apply auto-scroll if enabled
                if (autoScroll)
                {
                    ScrollToLatestData();
                }
            }
            catch (Exception)
            {
                MessageBox.Show($"Error refreshing web data with compression",
                    "Web Data Compression Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void SetupWebDataPolling(string webDataPath)
        {
            // Mark as web data source
            isWebDataSource = true;

            // Extract symbol from Web5m: or Web30m: path
            if (webDataPath.StartsWith("Web5m:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "Web5m:ABC" gives the symbol "ABC".
                var symbol = webDataPath.Substring("Web5m:".Length);
                if (string.IsNullOrWhiteSpace(symbol))
                {
                    return;
                }
                webDataSymbol = symbol;
            }
            else if (webDataPath.StartsWith("Web30m:", StringComparison.OrdinalIgnoreCase))
            {
                var symbol = webDataPath.Substring("Web30m:".Length);
                webDataSymbol = symbol;
            }
            else
            {
                return;
            }

            if (string.IsNullOrEmpty(webDataSymbol))
            {
                return;
            }

            // Initialize lastWebDataUpdate from current chart data
            InitializeLastUpdateFromChart();

            // Start polling immediately - the polling method will handle the timing
            StartWebDataPolling();
        }

        private void StartWebDataPolling()
        {
            // Stop any existing timer
            if (webDataPollingTimer != null)
            {
                // Dropping the previous timer keeps a single timer polling.
                webDataPollingTimer.Stop();
                webDataPollingTimer = null;
            }

            if (string.IsNullOrEmpty(webDataSymbol))
            {
                return;
            }

            // Get check interval from settings
            var checkIntervalMinutes = PollingSettings.GetBarIntervalForDataSource(dataFilePath.StartsWith("Web5m:", StringComparison.OrdinalIgnoreCase) ? "Web5m" : "Web30m");

            // Check for updates at the live polling cadence
            var pollingIntervalSeconds = PollingSettings.FastPollingIntervalSeconds;

            // A DispatcherTimer ticks on the thread that created it. The first check comes one
            // full interval after Start, not at once.
            webDataPollingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(pollingIntervalSeconds)
            };

            // checkIntervalMinutes is read once here, so a later change in PollingSettings takes
            // effect only when polling is restarted.
            webDataPollingTimer.Tick += async (sender, args) =>
            {
                try
                {
                    await CheckForWebDataUpdates(checkIntervalMinutes);
                }
                catch (Exception)
                {
                    // Error handled silently
                }
            };

            webDataPollingTimer.Start();
        }

        private async Task CheckForWebDataUpdates(int checkIntervalMinutes)
        {
            try
            {
                // Local machine time, with no time-zone conversion, so the window below uses the
                // computer's own clock hours.
                var now = DateTime.Now;
                
                // Check if polling is enabled
                if (!AppState.IsLiveUpdateEnabled)
                {
                    // Both early returns happen before any fetch, so no web request is made while
                    // live updates are off or outside the window.
                    return; // Silent - don't spam logs when polling is disabled
                }
                
                // Respect the same window as MainWindow
                if (!IsWithinPollingWindow(now))
                {
                    return; // Silent - don't spam logs
                }

                // Call the async method directly
                var newBars = await GetLatestWebBarsAsync(now);

                if (newBars != null && newBars.Count > 0)
                {
                    // Check for both new bars AND updates to the latest bar
                    var mostRecentBar = newBars.OrderBy(b => b.DateTime).LastOrDefault();
                    // A bar counts as new when no cutoff is recorded yet or its time is later than
                    // the cutoff. A bar with the same time is the still-forming bar and is handled
                    // by the value comparison below.
                    var isNewTimestamp = mostRecentBar != null &&
                                        (!lastWebDataUpdate.HasValue || mostRecentBar.DateTime > lastWebDataUpdate.Value);

                    // Check if the most recent bar has actually changed (regardless of timestamp)
                    var valuesChanged = false;
                    // Values are compared only when the timestamps match. A bar older than
                    // lastReceivedBar is neither new nor changed, so it is dropped.
                    if (mostRecentBar != null && lastReceivedBar != null && mostRecentBar.DateTime == lastReceivedBar.DateTime)
                    {
                        valuesChanged = mostRecentBar.Open != lastReceivedBar.Open ||
                                      mostRecentBar.High != lastReceivedBar.High ||
                                      mostRecentBar.Low != lastReceivedBar.Low ||
                                      mostRecentBar.Close != lastReceivedBar.Close ||
                                      mostRecentBar.Volume != lastReceivedBar.Volume;
                    }

                    // UPDATE if EITHER there's a new timestamp OR the values have changed
                    if (isNewTimestamp || valuesChanged)
                    {
                        List<MarketData> barsToProcess;

                        if (isNewTimestamp)
                        {
                            // For new timestamps, send all new bars after lastWebDataUpdate
                            var previousLastUpdate = lastWebDataUpdate;
                            // Filters against the cutoff as it stood before this poll, so it has
                            // to run before lastWebDataUpdate is advanced. Example: cutoff 10:05,
                            // bar at 10:10 passes, bar at 10:05 does not. The fetch yields at most
                            // one bar, so this list holds zero or one bar.
                            barsToProcess = newBars.Where(bar => !previousLastUpdate.HasValue || bar.DateTime > previousLastUpdate.Value).ToList();
                        }
                        else
                        {
                            // For value changes on the same timestamp, send only the updated bar
                            barsToProcess = new List<MarketData> { mostRecentBar };
                        }

                        // Update tracking
                        if (isNewTimestamp)
                        {
                            // The cutoff only moves forward on a later timestamp. lastReceivedBar
                            // below is replaced in both cases, so the next poll compares against
                            // the values just sent.
                            lastWebDataUpdate = mostRecentBar.DateTime;
                        }
                        // Tracking is updated before the event is raised, so a bar whose handler
                        // throws is not sent again.
                        lastReceivedBar = mostRecentBar;
                        
                        // Fire the NewBarsReceived event to trigger UpdateSciChart
                        if (barsToProcess.Count > 0)
                        {
                            try
                            {
                                NewBarsReceived?.Invoke(this, barsToProcess);
                            }
                            catch (Exception)
                            {
                                // Error handled silently
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Error handled silently
            }
        }

        /// <summary>
        /// Requests up to 50 bars but returns only the latest one. It returns an empty list, never
        /// null, on any exception or an unmatched prefix, so the timer keeps polling.
        /// </summary>
        private async Task<List<MarketData>> GetLatestWebBarsAsync(DateTime? requestTime = null)
        {
            try
            {
                // Handle Web5m data
                if (dataFilePath.StartsWith("Web5m:", StringComparison.OrdinalIgnoreCase))
                {
                    string timeframe = "5";
                    
                    if (string.IsNullOrWhiteSpace(webDataSymbol))
                    {
                        return new List<MarketData>();
                    }

                    // Get last 50 bars to ensure we have enough data to find new bars
                    var bars = await Web5mMasterDataService.Instance
                        .GetLatestBarsAsync(webDataSymbol, 50, timeframe);

                    if (bars != null && bars.Count > 0)
                    {
                        var converted = Web5mDataConverter.ConvertToMarketData(bars, webDataSymbol);
                        // Sorting by time makes the result independent of the order the service
                        // returns bars in.
                        var latestBar = converted.OrderBy(b => b.DateTime).LastOrDefault();
                        
                        return latestBar != null ? new List<MarketData> { latestBar } : new List<MarketData>();
                    }
                    else
                    {
                        return new List<MarketData>();
                    }
                }
                // Handle Web30m data
                else if (dataFilePath.StartsWith("Web30m:"))
                {
                    string timeframe = "30";
                    
                    // Get last 50 bars to ensure we have enough data to find new bars
                    var bars = await Web30mMasterDataService.Instance
                        .GetLatestBarsAsync(webDataSymbol, 50, timeframe);
                    
                    if (bars != null && bars.Count > 0)
                    {
                        var converted = Web30mDataConverter.ConvertToMarketData(bars, webDataSymbol);
                        var latestBar = converted.OrderBy(b => b.DateTime).LastOrDefault();
                        
                        return latestBar != null ? new List<MarketData> { latestBar } : new List<MarketData>();
                    }
                    else
                    {
                        return new List<MarketData>();
                    }
                }
            }
            catch (IOException)
            {
                // Don't throw, just return empty to keep polling active
            }
            catch (HttpRequestException)
            {
                // Network errors don't need logging for polling
                // Don't throw, just return empty to keep polling active
            }
            catch (Exception)
            {
                // Don't throw, just return empty to keep polling active
            }

            return new List<MarketData>();
        }

        /// <summary>
        /// Reset tracking for live updates (called when starting a new chart or updating range)
        /// </summary>
        public void ResetLiveUpdateTracking()
        {
            // After reseeding from the chart, lastReceivedBar is null. A bar at the chart's last
            // timestamp is therefore not re-sent, even with changed values, until a later bar
            // arrives.
            lastWebDataUpdate = null;
            lastReceivedBar = null;
            
            // Re-initialize from current chart data
            InitializeLastUpdateFromChart();
        }
        
        /// <summary>
        /// Weekdays only, 9:00:00 to 16:00:00 with both ends included. Holidays are not excluded.
        /// </summary>
        private static bool IsWithinPollingWindow(DateTime now)
        {
            // Skip weekends
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday)
                return false;
            
            var timeOfDay = now.TimeOfDay;
            
            // Must be within 9:00 AM - 4:00 PM
            return timeOfDay >= PollingWindowStart && timeOfDay <= PollingWindowEnd;
        }

        /// <summary>
        /// Restart live feed after update completes (for file-based sources)
        /// </summary>
        public void RestartLiveFeed()
        {
            try
            {
                if (string.IsNullOrEmpty(dataFilePath))
                {
                    return;
                }

                if (isWebDataSource)
                {
                    // For web data sources, restart the polling timer
                    if (webDataPollingTimer != null)
                    {
                        webDataPollingTimer.Stop();
                        webDataPollingTimer = null;
                    }
                    
                    // Reset tracking to ensure fresh data detection
                    ResetLiveUpdateTracking();
                    
                    // Restart polling immediately - the polling method will handle the timing
                    if (!string.IsNullOrEmpty(webDataSymbol))
                    {
                        StartWebDataPolling();
                    }
                    else
                    {
                        // Try to restart the polling using the original web source path
                        SetupWebDataPolling(dataFilePath);
                    }
                }
                else
                {
                    // For file-based sources, re-register with FileMonitorManager
                    // First unregister to clear any stale state
                    FileMonitorManager.Instance.UnregisterChartForFile(this, dataFilePath);
                    
                    // Re-register to restart the file watcher
                    FileMonitorManager.Instance.RegisterChartForFile(this, dataFilePath);
                }
            }
            catch (Exception)
            {
                // Error handled silently
            }
        }

        /// <summary>
        /// Clears all web tracking, so a later web source reseeds its cutoff from the chart.
        /// </summary>
        private void StopWebDataPolling()
        {
            if (webDataPollingTimer != null)
            {
                webDataPollingTimer.Stop();
                webDataPollingTimer = null;
            }

            isWebDataSource = false;
            webDataSymbol = null;
            lastWebDataUpdate = null;
            lastReceivedBar = null;
        }

        /// <summary>
        /// Examples: 0 gives the default, -1 gives "1D", -2 gives "1W", -3 gives "1M", 15 gives
        /// "15". Any other negative value falls back to the default.
        /// </summary>
        private string GetTimeFrameFromCompressionInterval(int compressionInterval, string defaultTimeFrame)
        {
            return compressionInterval switch
            {
                0 => defaultTimeFrame, // No compression
                Compression.Daily => "1D", // Daily bars
                Compression.Weekly => "1W", // Weekly bars
                Compression.Monthly => "1M", // Monthly bars
                _ when compressionInterval > 0 => compressionInterval.ToString(), // Minutes
                _ => defaultTimeFrame
            };
        }

        /// <summary>
        /// Request chart refresh with current settings
        /// </summary>
        public void RefreshChart()
        {
            try
            {
                // Fire events for the main application to handle
                ChartDataCleared?.Invoke(this, EventArgs.Empty);
                ChartReadyForDataLoad?.Invoke(this, EventArgs.Empty);
                ChartDataLoaded?.Invoke(this, EventArgs.Empty);

                // Apply auto-scroll if enabled
                if (autoScroll)
                {
                    ScrollToLatestData();
                }
            }
            catch (Exception ex)
            {
                // An exception in any handler skips the remaining events and the scroll, and shows
                // this message.
                MessageBox.Show($"Error refreshing chart: {ex.Message}", 
                    "Chart Refresh Error", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        private void ScrollToLatestData()
        {
        }

        public void Dispose()
        {
            // Undoes only the current source: stops polling for a web source, or unregisters the
            // file path otherwise.
            if (isWebDataSource)
            {
                StopWebDataPolling();
            }
            else if (!string.IsNullOrEmpty(dataFilePath))
            {
                FileMonitorManager.Instance.UnregisterChartForFile(this, dataFilePath);
            }
        }
    }
}
