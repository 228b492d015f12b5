/*
 * Drives one signal monitor from market bars. It loads bars from one of three web data converters,
 * reduces them to a single series of indicator values, and hands the newest value, bar time and
 * close to SignalMonitorManager. Bars arrive either from its own timer, which runs after Start and
 * acts only near bar boundaries, or from a caller passing bars to OnBarsAsync. Calling
 * LoadHistoricalValues first records the last bar time, so the first poll does not report a bar
 * already seen. _lastBarTime and _barNumber are shared by both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrivaNex.AlgoSetup;
using BrivaNex.Models;
using BrivaNex.Core;

namespace BrivaNex.SignalAlerts.Services
{
    /// <summary>
    /// Dedicated data poller per monitor. Polls for new bars at the configured
    /// interval, recalculates indicator values, and triggers signal evaluation.
    /// </summary>
    public class SignalDataPoller : IDisposable
    {
        private readonly string _monitorId;
        private readonly string _symbol;
        private readonly string _dataSource;
        private readonly int _compression;
        private readonly string _indicatorName;
        private readonly Dictionary<string, int> _parameters;
        private readonly bool _isOverlay;
        private readonly string _primaryPlot;
        private readonly string _secondaryPlot;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Time of the newest bar already processed. It is null until the first load, so the first
        /// bars seen are always processed.
        /// </summary>
        private DateTime? _lastBarTime;
        private bool _isPolling;
        private bool _disposed;
        /// <summary>
        /// Counts the new bars this poller has processed and is passed on with each value. It
        /// starts at 0, so the first new bar is 1.
        /// </summary>
        private int _barNumber;

        public string MonitorId => _monitorId;
        public bool IsRunning => !(_timer == null || _disposed);
        public double LastClosePrice { get; private set; }

        public SignalDataPoller(
            string monitorId,
            string symbol,
            string dataSource,
            int compression,
            string indicatorName,
            Dictionary<string, int> parameters,
            bool isOverlay,
            string primaryPlot = null,
            string secondaryPlot = null)
        {
            _monitorId = monitorId;
            _symbol = symbol;
            // A null data source is inferred from compression. The stored name is mixed case, so
            // every comparison lowercases it.
            _dataSource = dataSource ?? InferDataSource(compression);
            _compression = compression;
            _indicatorName = indicatorName;
            _parameters = parameters;
            _isOverlay = isOverlay;
            // Missing plot names become empty strings, so the IsNullOrEmpty checks skip the
            // two-plot difference.
            _primaryPlot = primaryPlot ?? "";
            _secondaryPlot = secondaryPlot ?? "";
        }

        public List<double> LoadHistoricalValues(int maxBars = 200)
        {
            var bars = LoadBars(maxBars);
            if (bars == null || bars.Count == 0) return null;

            LastClosePrice = bars[bars.Count - 1].Close;

            _lastBarTime = bars[bars.Count - 1].DateTime;
            return CalculateIndicatorValues(bars);
        }

        public void Start()
        {
            if (_disposed) return;
            GetBarIntervalMinutes();
            var intervalMs = PollingSettings.FastPollingIntervalSeconds * 1000;
            _timer = new System.Threading.Timer(OnTimerTick, null, intervalMs, intervalMs);
        }

        public void Stop()
        {
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
        }

        private async void OnTimerTick(object state)
        {
            // The flag skips ticks while a poll is still awaiting, so slow loads do not overlap.
            if (_isPolling || _disposed) return;

            // Align polling to bar boundary
            var barInterval = GetBarIntervalMinutes();
            // For 5- and 30-minute bars, a tick proceeds only in the first 30 seconds of a minute
            // divisible by the interval. With 5, a tick at 10:15:12 polls, while ticks at 10:15:45
            // and 10:16:00 return. Daily bars (1440) skip this check and poll on every tick.
            if (barInterval > 0 && barInterval < 1440)
            {
                var now = DateTime.Now;
                var minutesOfDay = now.Minute;
                if (minutesOfDay % barInterval != 0 || now.Second >= 30) return;
            }

            _isPolling = true;
            try
            {
                // Errors are swallowed because this is an async void timer callback, which has no
                // awaiting caller to receive an escaping exception.
                await PollForNewBar();
            }
            catch (Exception) { }
            finally
            {
                _isPolling = false;
            }
        }

        private async Task PollForNewBar()
        {
            // forceFresh reaches only the 5-minute loader; the other sources ignore it.
            await OnBarsAsync(LoadBars(200, forceFresh: true));
        }

        /// <summary>
        /// Feeds the monitor the latest indicator value once bars end in a bar newer than the last
        /// one seen. A chart-armed monitor's poller is given the chart's own bars here.
        /// </summary>
        public async Task OnBarsAsync(List<MarketData> bars)
        {
            if (bars == null || bars.Count == 0) return;

            var lastBarTime = bars[bars.Count - 1].DateTime;

            // Only process if a new bar has formed
            if (_lastBarTime.HasValue && lastBarTime <= _lastBarTime.Value) return;

            // The bar time is recorded before the indicator runs, so a bar whose calculation fails
            // is not retried.
            _lastBarTime = lastBarTime;
            _barNumber++;

            var closePrice = bars[bars.Count - 1].Close;
            LastClosePrice = closePrice;

            var monitor = SignalMonitorManager.Instance.GetMonitor(_monitorId);
            monitor?.SetCurrentPrice(closePrice);

            var indicatorValues = CalculateIndicatorValues(bars);
            if (indicatorValues == null || indicatorValues.Count == 0) return;

            var indicatorValue = indicatorValues[indicatorValues.Count - 1];

            await SignalMonitorManager.Instance.OnNewBarAsync(
                _monitorId, _indicatorName, indicatorValue, lastBarTime, _barNumber, closePrice);
        }

        private List<MarketData> LoadBars(int barsToLoad, bool forceFresh = false)
        {
            try
            {
                // Source names match case-insensitively, and an unknown or null source loads
                // end-of-day data. Loader exceptions become null, which callers treat as no bars.
                switch (_dataSource?.ToLower())
                {
                    case "webeod":
                        return BrivaNex.Services.WebDataProvider.WebEODDataConverter
                            .LoadWebEODData(_symbol, barsToLoad, _compression);

                    case "web30m":
                        return BrivaNex.Services.WebDataProvider.Web30mDataConverter
                            .LoadWeb30mData(_symbol, barsToLoad, _compression);

                    case "web5m":
                        return BrivaNex.Services.WebDataProvider.Web5mDataConverter
                            .LoadWeb5mData(_symbol, barsToLoad, _compression, forceFresh);

                    default:
                        return BrivaNex.Services.WebDataProvider.WebEODDataConverter
                            .LoadWebEODData(_symbol, barsToLoad, _compression);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private List<double> CalculateIndicatorValues(List<MarketData> bars)
        {
            try
            {
                var parametersObject = new Dictionary<string, object>();
                foreach (var param in _parameters)
                    parametersObject[param.Key] = param.Value;

                // An overlay becomes a series by subtracting the first overlay series from the
                // close, index by index, trimmed to the shorter length. A close of 101 against an
                // overlay of 100 gives 1.
                if (_isOverlay)
                {
                    var result = IndicatorCalculator.CalculateOverlay(_indicatorName, bars, parametersObject);
                    if (result != null && result.Count > 0)
                    {
                        var overlayValues = result.Values.First();
                        if (overlayValues != null && overlayValues.Count > 0)
                        {
                            int count = Math.Min(overlayValues.Count, bars.Count);
                            var diff = new List<double>(count);
                            for (int i = 0; i < count; i++)
                                diff.Add(bars[i].Close - overlayValues[i]);
                            return diff;
                        }
                    }
                    return null;
                }

                var rawResult = IndicatorCalculator.EvaluateIndicator(_indicatorName, bars, parametersObject);
                if (rawResult == null || rawResult.Count == 0) return null;

                // When both plot names are set and present, the result is primary minus secondary
                // at each index, so 12.5 and 10 give 2.5. Otherwise the first series in the result
                // is used.
                if (!string.IsNullOrEmpty(_primaryPlot) && !string.IsNullOrEmpty(_secondaryPlot)
                    && rawResult.TryGetValue(_primaryPlot, out var primary)
                    && rawResult.TryGetValue(_secondaryPlot, out var secondary))
                {
                    int count = Math.Min(primary.Count, secondary.Count);
                    var diff = new List<double>(count);
                    for (int i = 0; i < count; i++)
                        diff.Add(primary[i] - secondary[i]);
                    return diff;
                }

                return rawResult.Values.First();
            }
            catch (Exception)
            {
                // Any calculation error yields null, which OnBarsAsync treats as no value.
                return null;
            }
        }

        private static string InferDataSource(int compression)
        {
            switch (compression)
            {
                // Compressions 0 and 5 both map to the 5-minute source, 30 maps to the 30-minute
                // one, and any other value maps to end-of-day.
                case 0:
                case 5:
                    return "Web5m";
                case 30:
                    return "Web30m";
                default:
                    return "WebEOD";
            }
        }

        private int GetBarIntervalMinutes()
        {
            switch (_dataSource?.ToLower())
            {
                case "web5m": return 5;
                case "web30m": return 30;
                case "webeod": return 1440;
                default: return PollingSettings.BarIntervalMinutes;
            }
        }

        public void Dispose()
        {
            // Repeat calls do nothing. Once disposed, Start and timer ticks also return early.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
