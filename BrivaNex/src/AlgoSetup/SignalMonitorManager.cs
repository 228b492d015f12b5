using BrivaNex.AlgoSetup.Models;
using BrivaNex.BrokerLink.Adapters;
using BrivaNex.BrokerLink.Models;
using BrivaNex.Models;
using BrivaNex.SignalAlerts.Services;

using SciChart.Charting.Model.DataSeries;

namespace BrivaNex.AlgoSetup;

public class SignalMonitorManager
{
    public static SignalMonitorManager Instance { get; } = new();

    public event EventHandler? MonitorsChanged;
    public SignalAlertLogger Logger => _logger;

    private readonly Dictionary<string, SignalMonitor> _monitors = new();
    private readonly Dictionary<string, SignalDataPoller> _pollers = new();
    private readonly SignalAlertLogger _logger = new();

    private SignalMonitorManager()
    {
        // History is loaded once here, so lookups include entries recorded before this instance
        // existed.
        _logger.Load();
    }

    /// <summary>
    /// Arm a signal monitor on a chart. If historicalValues is provided, the rule is warmed up
    /// by replaying all bars (prevents false crossing detection on rule creation).
    /// </summary>
    public void ArmChart(string chartId, SignalConfig config, List<double>? historicalValues = null)
    {
        // Disarm existing if any
        if (_monitors.TryGetValue(chartId, out var existing))
        {
            // Unsubscribe before dropping the old monitor, so a replaced monitor can no longer
            // append entries to the logger.
            existing.SignalFired -= OnSignalFired;
            existing.Disarm();
            _monitors.Remove(chartId);
            // A poller computes for the old config, so it goes with the old monitor.
            if (_pollers.Remove(chartId, out var oldPoller))
                oldPoller.Dispose();
        }

        // Resolve signal router for broker connectivity
        BrokerLink.Interfaces.ISignalRouter? router = null;
        // When resolution throws, the router stays null and the monitor is built without broker
        // routing.
        try { router = ServiceLocator.GetService<BrokerLink.Interfaces.ISignalRouter>(); }
        catch { /* running without DI (e.g. tests) */ }

        // If API token provided, ensure broker adapter is connected
        if (!string.IsNullOrWhiteSpace(config.ApiToken) && router != null)
        {
            try
            {
                var adapter = router.GetAdapter("VelnoVex");
                if (adapter == null)
                {
                    adapter = new VelnoVexAdapter();
                    router.RegisterAdapter(adapter);
                }
                // The adapter is made active on every arm with a token, even when it was already
                // registered.
                router.SetActiveAdapter("VelnoVex");

                if (!adapter.IsConnected)
                {
                    var brokerConfig = new BrokerConfig
                    {
                        BrokerName = "VelnoVex",
                        ApiKey = config.ApiToken,
                        EnableLogging = true,
                    };
                    // This blocks the arming thread until the connect finishes. Connect failures
                    // are swallowed below, so the monitor is still armed either way.
                    adapter.ConnectAsync(brokerConfig).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
            }
        }

        var monitor = new SignalMonitor(config, router);
        monitor.SignalFired += OnSignalFired;

        // Replay historical bars silently to set last value without triggering signals
        if (historicalValues is { Count: > 0 })
            monitor.WarmUp(historicalValues);

        // Store the monitor only after warm-up, so it never shows as armed before its history is
        // replayed.
        _monitors[chartId] = monitor;
        MonitorsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Arm an indicator-only alert (no chart window). Loads indicator data via SignalDataPoller,
    /// warms up the monitor with historical values, and processes live bars on each bar completion.
    /// One alert instance per Arm() call — each call creates its own SignalDataPoller.
    /// </summary>
    public void ArmChartless(AlertDefinition def, SignalConfig config)
    {
        // One key names both the monitor and the poller, so DisarmChart with this key removes
        // both.
        string key = $"signal-{def.Id}";

        // Determine overlay flag from definition (data-driven, no hardcoded method names)
        bool isOverlay = IndicatorDefinitions.GetOverlay(def.IndicatorName) != null
                          && IndicatorDefinitions.GetIndicator(def.IndicatorName) == null;

        // Re-create the rule with correct overlay flag. The editor may have created it
        // with a hardcoded default (isOverlay=false) because it doesn't go through ArmAlert.
        config.IsOverlay = isOverlay;
        // Returning here leaves any monitor and poller already armed under this key untouched.
        config.Rule = SignalMonitor.CreateFreshRule(config.MethodName, isOverlay);
        if (config.Rule == null)
        {
            return;
        }

        // Always resolve plot names from indicator definition (needed for delta computation in history extraction)
        // Editor only sets these for overlays, but stochastic EMA/SMA methods need them too
        if (string.IsNullOrEmpty(config.PrimaryPlot) || string.IsNullOrEmpty(config.SecondaryPlot))
        {
            // Both plot names are overwritten when either is empty, and null results become empty
            // strings.
            var (p, s) = SignalMonitor.GetDeltaPlots(config.IndicatorName, config.MethodName);
            config.PrimaryPlot = p ?? "";
            config.SecondaryPlot = s ?? "";
        }

        // Resolve full parameters from Overlay/Indicator definition (single source of truth)
        // This ensures MinMove, PriceScale etc. are available for the rule's calculations
        var fullParams = SignalMonitor.EnsureFullIndicatorParameters(def.IndicatorName, def.MethodName, def.Parameters);
        // The same parameter set goes to the rule and to the poller, so warm-up and live values
        // are computed alike.
        config.AlgoSetupParameters = fullParams;

        // Create and start data poller (loads indicator data in background)
        var poller = new SignalDataPoller(key, def.Symbol, def.DataSource, def.Compression,
                                          def.IndicatorName, fullParams, isOverlay, config.PrimaryPlot, config.SecondaryPlot);
        // History is loaded before arming, so ArmChart can warm the monitor before any live value
        // reaches it.
        var historicalValues = poller.LoadHistoricalValues(200);

        // Register monitor and pass historical values for warmup
        config.ChartId = key;
        // ArmChart disarms and replaces any monitor already stored under this key.
        ArmChart(key, config, historicalValues);

        // Inject current price so exit strategies (ATR stops, etc.) can init before first bar fires
        if (poller.LastClosePrice > 0 && _monitors.TryGetValue(key, out var monitor))
            monitor.SetCurrentPrice(poller.LastClosePrice);

        // Clean up existing poller if re-arming
        if (_pollers.TryGetValue(key, out var oldPoller))
        {
            // The new poller already exists at this point, so both are alive until the old one is
            // disposed.
            oldPoller.Dispose();
            _pollers.Remove(key);
        }

        _pollers[key] = poller;
        // Start last, once the monitor is armed and warmed and the poller is stored for
        // DisarmChart to find.
        poller.Start();
    }

    public void DisarmChart(string chartId)
    {
        // An unknown chartId is a no-op and raises no event. A poller is only removed when a
        // monitor exists for the same key.
        if (_monitors.TryGetValue(chartId, out var monitor))
        {
            monitor.SignalFired -= OnSignalFired;
            monitor.Disarm();
            _monitors.Remove(chartId);

            // Clean up the poller (indicator-only alerts, and chart alerts once a bar came)
            if (_pollers.TryGetValue(chartId, out var poller))
            {
                poller.Dispose();
                _pollers.Remove(chartId);
            }

            MonitorsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// This returns a copy, so callers can iterate while monitors are armed or disarmed.
    /// </summary>
    public List<SignalMonitor> GetAllMonitors() => _monitors.Values.ToList();

    public bool IsChartArmed(string chartId) => _monitors.ContainsKey(chartId);

    public SignalMonitor? GetMonitor(string chartId)
        => _monitors.TryGetValue(chartId, out var m) ? m : null;

    /// <summary>
    /// Normalizes indicator names by stripping " - Plugin" suffix used by the NinjaTrader bridge.
    /// All indicator name comparisons should use this to ensure consistency across the system.
    /// </summary>
    internal static string NormalizeIndicatorName(string name)
        => name?.Replace(" - Plugin", "") ?? "";

    /// <summary>
    /// Pipeline path: called when a new series bar completes on a chart window.
    /// Finds any monitors armed on this chart and feeds them the value.
    /// </summary>
    public async Task OnNewBarAsync(string chartId, string indicatorName, double value, DateTime time, int barNumber, double currentPrice = 0)
    {
        // The configured name is compared as stored, case-insensitively, so it must already lack
        // the " - Plugin" suffix to match.
        var normalizedName = NormalizeIndicatorName(indicatorName);

        // Bars for unknown or disarmed charts are dropped without error.
        if (_monitors.TryGetValue(chartId, out var monitor) && monitor.IsArmed)
        {
            if (string.Equals(monitor.Config.IndicatorName, normalizedName, StringComparison.OrdinalIgnoreCase))
            {
                // Evaluation errors are swallowed so one failing monitor does not fault the
                // caller's bar pipeline.
                try
                {
                    await monitor.EvaluateAsync(value, time, barNumber, currentPrice);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// A chart's live new-bars path: the monitor armed on this chart gets its indicator's latest
    /// value, bar time, bar number and price from the chart's bars, computed by a SignalDataPoller
    /// that is never started, as for chartless alerts.
    /// </summary>
    public Task OnChartBarsAsync(string chartId, List<MarketData> bars)
    {
        if (!_monitors.TryGetValue(chartId, out var monitor))
            return Task.CompletedTask;

        if (!_pollers.TryGetValue(chartId, out var poller))
        {
            var config = monitor.Config;
            poller = new SignalDataPoller(chartId, config.Symbol, config.DataSource, config.Compression,
                                          config.IndicatorName, config.AlgoSetupParameters, config.IsOverlay, config.PrimaryPlot, config.SecondaryPlot);
            _pollers[chartId] = poller;
        }
        return poller.OnBarsAsync(bars);
    }

    /// <summary>
    /// Extract historical values from a chart's existing indicator data for warmup.
    /// For stochastic (MinMove2=-1), extracts Upper-Lower delta series.
    /// For directional indicators, extracts the specified primary plot (e.g. ColorHisto).
    /// Returns null if no history available.
    /// </summary>
    public static List<double>? GetHistoricalValues(ChartWindow chart, string indicatorName, string? primaryPlot = null, string? secondaryPlot = null, int maxBars = 50)
    {
        if (chart == null || string.IsNullOrEmpty(indicatorName))
            return null;

        // Delta mode needs both plot names. With only one, the first series is used.
        bool isDelta = !string.IsNullOrEmpty(primaryPlot) && !string.IsNullOrEmpty(secondaryPlot);

        try
        {
            // Check IndicatorFinalObject first (for active indicators with computed lambdas)
            var indicator = ChartElementManager.Instance.GetIndicatorsForChart(chart)
                ?.FirstOrDefault(i => string.Equals(i.Name, indicatorName, StringComparison.OrdinalIgnoreCase));

            if (indicator != null)
            {

                var existingSeries = IndicatorManager.RequestNewIndicator_latest(indicator.Name, indicator.DefaultSettings, indicator.ParentChart, true);
                if (existingSeries != null && existingSeries.Count > 0)
                {
                    // For delta indicators (stochastic), extract Upper-Lower difference
                    if (isDelta &&
                        existingSeries.TryGetValue(primaryPlot!, out var primarySeries) &&
                        existingSeries.TryGetValue(secondaryPlot!, out var secondarySeries))
                    {
                        return ExtractDeltaValues(primarySeries, secondarySeries, maxBars);
                    }

                    // Standard: use first series
                    var firstSeries = existingSeries.Values.FirstOrDefault();
                    if (firstSeries != null && firstSeries.Count > 0)
                        return ExtractRecentValues(firstSeries, maxBars);
                }
            }

            // Fallback: check OverlayData in chart's existing overlays

            var normalizedName = NormalizeIndicatorName(indicatorName);
            var overlay = chart.appliedOverlays?.FirstOrDefault(o =>
                string.Equals(NormalizeIndicatorName(o.OverlayName), normalizedName, StringComparison.OrdinalIgnoreCase));

            if (overlay != null)
            {

                var overlaySeries = IndicatorManager.RequestNewOverlay(
                    overlay.OverlayName, overlay.UserInputs, overlay.ParentChart);

                if (overlaySeries != null && overlaySeries.Count > 0)
                {
                    var firstOverlay = overlaySeries.Values.FirstOrDefault();
                    if (firstOverlay != null && firstOverlay.Count > 0)
                    {
                        // Overlay series contain positions (0=Flat, ±1=Long/Short) — NOT raw prices.
                        // AcrossBarCrossing checks prices vs MA values, so positions would fail.
                        // Compute from the chart's already-loaded MarketData: Close - position = MA.
                        var marketData = chart.GetMarketDataList();
                        if (marketData != null && marketData.Count > 0)
                        {
                            return ExtractOverlayPositionValues(firstOverlay, marketData, maxBars);
                        }

                        // Fallback for stochastic overlays (ColorHisto uses raw differences)
                        return ExtractRecentValues(firstOverlay, maxBars);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Reached when nothing matched, the series were empty, or an exception was swallowed.
        // ArmChart skips warm-up for null.
        return null;
    }

    private static List<double> ExtractRecentValues(XyDataSeries<DateTime, double> series, int maxBars)
    {
        int total = series.Count;
        // Example: 120 points with maxBars 50 gives start 70 and returns the last 50. 30 points
        // gives start 0 and returns all 30. maxBars must not be negative, or the list capacity
        // goes negative and the constructor throws.
        int start = Math.Max(0, total - maxBars);
        var values = new List<double>(total - start);
        for (int i = start; i < total; i++)
            values.Add(series.YValues[i]);
        return values;
    }

    private static List<double> ExtractDeltaValues(XyDataSeries<DateTime, double> primary, XyDataSeries<DateTime, double> secondary, int maxBars)
    {
        // The two plots are paired by index and cut to the shorter length. For this to hold, both
        // must begin on the same bar.
        int total = Math.Min(primary.Count, secondary.Count);
        int start = Math.Max(0, total - maxBars);
        var values = new List<double>(total - start);
        for (int i = start; i < total; i++)
            values.Add(primary.YValues[i] - secondary.YValues[i]);
        return values;
    }

    /// <summary>
    /// Convert overlay position series (0=Flat, ±1=Long/Short) into MA value series
    /// by subtracting position from the Close price at each bar: MA = Close - position.
    /// This gives the EMA's level so AcrossBarCrossing can detect price vs EMA crossings.
    /// Used to warm up EmaCrossCloseOverlayMethod which otherwise sees raw positions
    /// (+1/0/-1 vs MinMove=1) and misses all crossovers.
    /// </summary>
    private static List<double> ExtractOverlayPositionValues(XyDataSeries<DateTime, double> series, List<MarketData> marketData, int maxBars)
    {
        // Example: position +1 at close 100.5 yields 99.5, and position -1 yields 101.5. The
        // overlay and market data are paired by index from the first bar, so both must start at
        // the same bar.
        int total = Math.Min(series.Count, marketData.Count);
        int start = Math.Max(0, total - maxBars);
        var values = new List<double>(total - start);
        for (int i = start; i < total; i++)
        {
            double position = series.YValues[i];
            double close = marketData[i].Close;
            // MA value = Close - position
            // Long (+1): MA = Close - 1 (MA is below price when long)
            // Short (-1): MA = Close - (-1) = Close + 1 (MA is above price when short)
            // Flat (0): MA = Close (MA converging with price)
            values.Add(close - position);
        }
        return values;
    }

    /// <summary>
    /// Derive a PositionState and last entry price from SignalLogger history.
    /// Used when restarting ML monitoring to resume from where we left off.
    /// </summary>
    public (PositionState state, double entryPrice) GetLastPositionFromHistory(Guid alertId, string symbol, string indicatorName, string methodName)
    {
        // Entries are matched by symbol, indicator and method name. Among equal timestamps, the
        // one listed first by the logger wins.
        var lastEntry = _logger.GetByFilter(symbol: symbol, indicator: indicatorName)
            .Where(e => e.MethodName == methodName) // Same alert's history (by method)
            .OrderByDescending(e => e.Timestamp)
            .FirstOrDefault();

        // With no matching history, the result is Flat at price 0.
        if (lastEntry == null)
            return (PositionState.Flat, 0);

        // Any other value, including null, maps to Flat. The entry's price is still returned.
        var state = lastEntry.PositionAfter switch
        {
            "Long" => PositionState.Long,
            "Short" => PositionState.Short,
            _ => PositionState.Flat
        };

        return (state, lastEntry.EntryPrice);
    }

    /// <summary>
    /// Set a monitor's position state (and optionally entry price) to resume from history.
    /// </summary>
    public void ResumeMonitorPosition(string chartId, PositionState state, double entryPrice = 0)
    {
        // Unknown chartIds are ignored and raise no event.
        if (_monitors.TryGetValue(chartId, out var monitor))
        {
            monitor.ResumePosition(state, entryPrice);
            MonitorsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnSignalFired(object? sender, SignalFiredEventArgs e)
    {
        // The entry is appended before listeners hear of the change, so a refresh already sees it.
        _logger.Append(e.Entry);
        MonitorsChanged?.Invoke(this, EventArgs.Empty);
    }
}
