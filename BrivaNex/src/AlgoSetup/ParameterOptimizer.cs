using System.Collections.Concurrent;
using BrivaNex.Backtest;
using BrivaNex.AlgoSetup.Methods;
using BrivaNex.Models;
using BrivaNex.BestFit;


namespace BrivaNex.AlgoSetup;



/// <summary>
/// The caches are static, so every instance and thread shares them until ClearIndicatorCache. The
/// instance methods keep no state of their own.
/// </summary>
public sealed class ParameterOptimizer          // <- only sole‑responsibility:
{                                               //    “iterate grid, feed rule, pick best by metric”



    /* ══════════ 1.  main entry point – ONE rule ══════════ */
    public Result FindBestPerRule(
     string indicatorName,
     List<MarketData> data,
     Dictionary<string, (int min, int max, int step)> grid,
     ISignalMethod rule,
     int testBars,
     Func<List<Trade>, double> metric,
     Dictionary<string, int>? fixedDefaults = null)
    {
        // Only empty data is rejected; a testBars of zero still feeds empty bars to every
        // combination.
        if (data.Count == 0) throw new ArgumentException("Data empty.");

        Result? best = null;

        foreach (var pars in Enumerate(grid))
        {

            // 1) merge the optimized values with fixed ints
            var fullPack = ParameterPackBuilder.BuildPack(fixedDefaults ?? new(), pars);


            /* 2) slice test bars */
            var bars = data.Skip(Math.Max(0, data.Count - testBars)).ToList();

            // 4) run single-series rule via our new path:
            var trades = RunViaRule(indicatorName, bars, rule, fullPack);



            /* 5) score */
            double score = metric(trades);
            /* 6) keep if best */
            if (best is null || score > best.MetricValue || (double.IsNaN(best.MetricValue) && !double.IsNaN(score)))
                best = new Result(new(pars), score, trades);
        }

        // If the grid yields no combination, best is still null here. The strict > keeps the
        // earliest combination on a tie.
        return best!;
    }
    // Cache Tuple(bestResult, List<(params, metric, tradeCount)>)
    public (Result best, List<(Dictionary<string, int> p, double metric, int tradeCount, double netPL)> all) EvaluateAllPerRule(
        string indicatorName,
        List<MarketData> data,
        Dictionary<string, (int, int, int)> grid,
        ISignalMethod rule,
        int testBars,
        Func<List<Trade>, double> metric,
        Dictionary<string, int>? fixedDefaults = null)
    {
        if (data.Count == 0) throw new ArgumentException("Data empty.");

        var evaluation = new List<(Dictionary<string, int>, double, int, double)>();
        Result? best = null;

        foreach (var pars in Enumerate(grid))
        {
            var fullPack = ParameterPackBuilder.BuildPack(fixedDefaults ?? new(), pars);
            var bars = data.Skip(Math.Max(0, data.Count - testBars)).ToList();

            var trades = RunViaRule(indicatorName, bars, rule, fullPack);

            // Run your custom metric and trade count
            double score = metric(trades);
            int tradeCount = trades.Count;
            // Trades with no ProfitLoss count as zero toward net P/L.
            double netProfit = trades.Sum(t => t.ProfitLoss ?? 0);

            // Store for top-N
            evaluation.Add((new(pars), score, tradeCount, netProfit));

            if (best is null || score > best.MetricValue || (double.IsNaN(best.MetricValue) && !double.IsNaN(score)))
                best = new Result(new(pars), score, trades);
        }

        return (best!, evaluation);
    }


    /* private → shared code  ------------------------------------ */
    internal static List<Trade> GenerateTradesFromCachedIndicator(
        Dictionary<string, List<double>> cachedIndicatorData,
        string indicatorName,
        ISignalMethod rule, List<MarketData> bars,
        Dictionary<string, int> fullPack)
    {
        if (cachedIndicatorData.Count == 0)
            return new List<Trade>();

        // Choose which line the legacy single-signal rules should trade from.
        List<double> main;
        // Unlike the RunViaRule paths, trades returned here keep the rule's own entry and exit
        // bars.
        if (_mainSeriesSelectors.TryGetValue(indicatorName, out var selector))
            main = selector(cachedIndicatorData);
        else
            main = cachedIndicatorData.First().Value;

        // We have changed the ISignalMethod to take a params dictionary.
        return rule.Run(bars, main, fullPack);
    }


    /// <summary>
    /// Creates a cache key for indicator data based on indicator name, parameters and the bars.
    /// </summary>
    private static string CreateIndicatorCacheKey(string indicatorName, Dictionary<string, object> indParams, List<MarketData> bars)
    {
        // Sorting makes the key independent of insertion order: MACD with Fast 12, Slow 26 and
        // Signal 9 gives "MACD|Fast=12|Signal=9|Slow=26". Key case is kept, so "period" and
        // "Period" make different keys even though GetAllowed matches both.
        var sortedParams = indParams.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}");
        return $"{indicatorName}|{string.Join("|", sortedParams)}" + CreateBarsCacheKey(bars);
    }

    // Digest of the bars an indicator series was computed from, the last part of its cache key.
    private static string CreateBarsCacheKey(List<MarketData> bars)
    {
        var hash = new HashCode();
        foreach (var bar in bars)
        {
            hash.Add(bar.DateTime);
            hash.Add(bar.Open);
        }
        return bars.Count == 0
            ? "|bars=0"
            : $"|bars={bars.Count}|{bars[0].DateTime:O}|{bars[^1].DateTime:O}|{hash.ToHashCode()}";
    }


    /// <summary>
    /// Represents a result of a parameter-optimization run.
    /// </summary>
    /// <param name="Parameters">Exact integers fed to the indicator.</param>
    /// <param name="MetricValue">Score produced by the metric delegate.</param>
    /// <param name="Trades">Full trade list produced by the rule (for reporting).</param>
    public record Result(Dictionary<string, int> Parameters,
                         double MetricValue,
                         List<Trade> Trades);


    /* ────────────────────────────────────────── */
    /* 2. Internal helpers                        */
    /* ────────────────────────────────────────── */

    // Static cache for indicator calculations to avoid redundant computation
    private static readonly ConcurrentDictionary<string, Dictionary<string, List<double>>> _indicatorCache = new();




    /// <summary>
    /// Clears all cached indicator data. Useful for testing or when memory usage is a concern.
    /// </summary>
    public static void ClearIndicatorCache()
    {
        // Only indicator series are cleared; the parameter-name cache stays.
        _indicatorCache.Clear();
    }



    // ---------------------------------------------------------
    /// <summary>
    /// Returns a list of all parameter combinations for a given
    /// min / max / step grid (one int per parameter).
    /// </summary>
    private static IEnumerable<Dictionary<string, int>> Enumerate(
        Dictionary<string, (int min, int max, int step)> grid)
    {
        // Seed with an empty dictionary so the first SelectMany invocation
        // produces dictionaries that already contain one key.
        IEnumerable<Dictionary<string, int>> seed = new[] { new Dictionary<string, int>() };

        foreach (var (param, (min, max, step)) in grid)
        {
            // Each parameter yields (max - min) / step + 1 values, rounded down: min 5, max 20,
            // step 5 gives 5, 10, 15, 20, while max 12 gives only 5, 10. Step 0 throws on the
            // division. Max below min gives no values, or makes Enumerable.Range throw once the
            // count is negative, as with min 10, max 0, step 5 giving -1. The sequence is lazy, so
            // these errors surface when the caller enumerates it.
            seed = seed.SelectMany(
                    _ => Enumerable.Range(0, (max - min) / step + 1),
                    (dict, idx) => new Dictionary<string, int>(dict)
                    {
                        [param] = min + idx * step
                    });
        }
        // An empty grid still yields one empty dictionary, so the callers run the rule once with
        // the fixed defaults only.
        return seed;
    }


    /// <summary>
    /// Cached, thread-safe look-up of legal parameter names for an indicator.
    /// </summary>
    internal static HashSet<string> GetAllowed(string indName)
    {
        // The factory may run more than once when threads race. An unknown name throws, and
        // nothing is cached for it. Names match case-insensitively.
        return _indParamCache.GetOrAdd(
            indName,
            name => (IndicatorDefinitions.GetIndicator(name)
                     ?? IndicatorDefinitions.GetOverlay(name)
                     ?? throw new KeyNotFoundException(
                            $"Indicator/Overlay '{name}' not found in IndicatorDefinitions"))
                      .Parameters.ToHashSet(StringComparer.OrdinalIgnoreCase));
    }



    // ------------------------------------------------------------
    // 2) Optimizer Style Helper: Run Rule with fresh data from user-provided Dictionary
    // ------------------------------------------------------------
    internal static List<Trade> RunViaRule(
        string indicatorName,
        List<MarketData> bars,
        ISignalMethod rule,
        Dictionary<string, int> fullPack)
    {
        // Throws for an unknown indicator. Only names the indicator declares reach the calculator,
        // while the rule still gets the whole pack, fixed values included.
        var allowed = GetAllowed(indicatorName);

        // 2) trim to legal names only (keep insertion order)
        var indParams = fullPack
                        .Where(kv => allowed.Contains(kv.Key))
                        .ToDictionary(kv => kv.Key, kv => (object)kv.Value);
        // 1) fetch the raw multi-line output
        var allSeries = IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams);
        // An indicator returning no series yields no trades, and the rule is not called.
        if (allSeries.Count == 0)
            return new List<Trade>();

        // 2) pull out the one series used for signal detection

        List<double> mainSeries;
        if (_mainSeriesSelectors.TryGetValue(indicatorName, out var selector))
            mainSeries = selector(allSeries);
        else
            // fallback: first plot defined in JSON
            mainSeries = allSeries.First().Value;

        // 3) call *your* single-series Run method
        var trades = rule.Run(bars, mainSeries, fullPack);

        // Optimization backtests use the sampled close as an execution proxy.
        // Shift entries to next-bar open to avoid same-bar close-at-close bias.
        ShiftTradesToNextBarOpen(trades, bars);

        return trades;
    }


    // Cached version of RunViaRule that uses the indicator cache
    internal static (Dictionary<string, List<double>> allSeries, List<Trade> trades) RunViaRuleWithCache(
        string indicatorName,
        List<MarketData> bars,
        ISignalMethod rule,
        Dictionary<string, int> fullPack)
    {
        var allowed = GetAllowed(indicatorName);

        // Filter parameters and cast to object for cache key creation
        var indParams = fullPack
                        .Where(kv => allowed.Contains(kv.Key))
                        .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

        // Create cache key and get/compute indicator data
        var cacheKey = CreateIndicatorCacheKey(indicatorName, indParams, bars);
        // The key holds the indicator name, the filtered parameters and a digest of the bars, so a
        // hit returns the series computed for matching bars. The
        // returned dictionary is the cached instance itself.
        var allSeries = _indicatorCache.GetOrAdd(cacheKey, key =>
            IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams));

        if (allSeries.Count == 0)
            return (allSeries, new List<Trade>());

        // Pull out the one series used for signal detection
        List<double> mainSeries;
        if (_mainSeriesSelectors.TryGetValue(indicatorName, out var selector))
            mainSeries = selector(allSeries);
        else
            mainSeries = allSeries.First().Value;

        // Call the rule with the mainSeries data
        var trades = rule.Run(bars, mainSeries, fullPack);

        ShiftTradesToNextBarOpen(trades, bars);

        return (allSeries, trades);
    }

    /// <summary>
    /// Cached version of RunViaRule for composite indicators that supports multi-plot mixed types (double and int).
    /// </summary>
    public static (Dictionary<string, List<double>> allSeries, List<Trade> trades) RunViaRuleWithCacheMixed(
        string indicatorName,
        List<MarketData> bars,
        ISignalMethod rule,
        Dictionary<string, object> fullPack)
    {
        // Empty plot names skip both combining and direct selection, leaving the indicator's
        // selector or its first series.
        return RunViaRuleWithCacheMixed(indicatorName, bars, rule, fullPack, "", "");
    }



    /// <summary>
    /// Cached version of RunViaRule for composite indicators that supports multi-plot mixed types (double and int).
    /// mainSeriesPlot: specific plot name to use for signals (e.g., "Pivot")
    /// combinePlots: pipe-separated plot names to combine (e.g., "Support|Resistance")
    /// </summary>
    public static (Dictionary<string, List<double>> allSeries, List<Trade> trades) RunViaRuleWithCacheMixed(
        string indicatorName,
        List<MarketData> bars,
        ISignalMethod rule,
        Dictionary<string, object> fullPack,
        string mainSeriesPlot,
        string combinePlots)
    {
        var allowed = GetAllowed(indicatorName);

        // Filter parameters - keep original object types (int or double)
        var indParams = fullPack
                        .Where(kv => allowed.Contains(kv.Key))
                        .ToDictionary(kv => kv.Key, kv => kv.Value);

        // Create cache key and get/compute indicator data
        var cacheKey = CreateIndicatorCacheKey(indicatorName, indParams, bars);
        var allSeries = _indicatorCache.GetOrAdd(cacheKey, key =>
            IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams));

        if (allSeries.Count == 0)
            return (allSeries, new List<Trade>());

        // Use the shared helper with new parameters
        List<double> mainSeries = SelectMainSeries(indicatorName, mainSeriesPlot, combinePlots, allSeries);

        // Extract int parameters for rule
        var intOnlyParams = ParameterPackBuilder.ExtractIntParams(fullPack);

        // Call the rule with the mainSeries data and int-only params
        var trades = rule.Run(bars, mainSeries, intOnlyParams);

        // Trades are shifted in place after the rule returns them, the same as on the other paths.
        ShiftTradesToNextBarOpen(trades, bars);

        return (allSeries, trades);
    }

    /// <summary>
    /// Cached multi-series rule execution for composite indicators with explicit line mapping.
    /// </summary>
    public static (Dictionary<string, List<double>> allSeries, List<Trade> trades) RunViaRuleMultiSeriesMixed(
        string indicatorName,
        List<MarketData> bars,
        ISignalMethodMultiSeries rule,
        Dictionary<string, object> fullPack,
        string mainPlot,
        string upperPlot,
        string lowerPlot)
    {
        var allowed = GetAllowed(indicatorName);

        var indParams = fullPack
            .Where(kv => allowed.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        var cacheKey = CreateIndicatorCacheKey(indicatorName, indParams, bars);
        var allSeries = _indicatorCache.GetOrAdd(cacheKey, key =>
            IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams));

        if (allSeries.Count == 0)
            return (allSeries, new List<Trade>());

        // All three named plots must be present; otherwise the rule is not run and no trades come
        // back.
        if (!allSeries.ContainsKey(mainPlot) || !allSeries.ContainsKey(upperPlot) || !allSeries.ContainsKey(lowerPlot))
            return (allSeries, new List<Trade>());

        var intOnlyParams = ParameterPackBuilder.ExtractIntParams(fullPack);
        var trades = rule.Run(bars, allSeries, mainPlot, upperPlot, lowerPlot, intOnlyParams);

        ShiftTradesToNextBarOpen(trades, bars);

        return (allSeries, trades);
    }

    // Shifts non-stop trades by one bar so fills are not evaluated at the signal bar close.
    private static void ShiftTradesToNextBarOpen(List<Trade> trades, List<MarketData> bars)
    {
        // With fewer than two bars the list is returned as the rule built it, neither shifted nor
        // emptied.
        if (trades == null || trades.Count == 0 || bars == null || bars.Count < 2)
            return;

        // If two bars share a DateTime, the later index wins.
        var dateToIndex = new Dictionary<DateTime, int>(bars.Count);
        for (int i = 0; i < bars.Count; i++)
            dateToIndex[bars[i].DateTime] = i;

        // Walks backwards so RemoveAt does not shift the trades still to be visited.
        for (int i = trades.Count - 1; i >= 0; i--)
        {
            var trade = trades[i];
            // A signal on the last bar has no next open and is dropped. With 100 bars, an entry at
            // index 99 is removed and one at index 10 fills at bar 11's open. Entries whose time
            // matches no bar are dropped too.
            if (!dateToIndex.TryGetValue(trade.EntryTime, out int entryIdx) || entryIdx + 1 >= bars.Count)
            {
                // Drop trades that cannot be next-bar filled (typically final bar signals).
                trades.RemoveAt(i);
                continue;
            }

            trade.EntryTime = bars[entryIdx + 1].DateTime;
            trade.EntryPrice = bars[entryIdx + 1].Open;
            trade.EntryIndex = entryIdx + 1;

            // Stops and targets already represent explicit price levels; shifting exit
            // time while leaving exit price can distort P/L when a stop/target is hit
            // later in the same intrabar simulation.
            if (trade.ExitTime.HasValue &&
                !(trade.IsStopLoss ||
                  string.Equals(trade.ExitReason, "StopLoss", StringComparison.Ordinal) ||
                  string.Equals(trade.ExitReason, "TakeProfit", StringComparison.Ordinal)) &&
                dateToIndex.TryGetValue(trade.ExitTime.Value, out int exitIdx) && exitIdx + 1 < bars.Count)
            {
                trade.ExitTime = bars[exitIdx + 1].DateTime;
                trade.ExitPrice = bars[exitIdx + 1].Open;
                trade.ExitIndex = exitIdx + 1;
            }
        }
    }

    // choose which line to trade:
    private static List<double> SelectMainSeries(
    string indicatorName,
    string mainSeriesPlot,
    string combinePlots,
    Dictionary<string, List<double>> indDict)
    {
        if (!string.IsNullOrEmpty(combinePlots))
        {
            var plots = combinePlots.Split('|');
            // Only exactly two names that both exist are combined. Anything else falls through to
            // mainSeriesPlot and then the selector.
            if (plots.Length == 2 &&
                indDict.TryGetValue(plots[0].Trim(), out var s1) &&
                indDict.TryGetValue(plots[1].Trim(), out var s2))
            {
                // Where the first plot is NaN the second fills in, so Support NaN with Resistance
                // 101.5 gives 101.5. Zip stops at the shorter list. This takes precedence over
                // mainSeriesPlot.
                return s1.Zip(s2, (a, b) => !double.IsNaN(a) ? a : b).ToList();
            }
        }
        if (!string.IsNullOrEmpty(mainSeriesPlot) &&
             indDict.TryGetValue(mainSeriesPlot, out var direct))
            return direct;

        return _mainSeriesSelectors.TryGetValue(indicatorName, out var f)
               ? f(indDict)
               : indDict.First().Value;
    }




    // Flattened map of indicator names to selector functions
    private static readonly Dictionary<string, Func<Dictionary<string, List<double>>, List<double>>>
    _mainSeriesSelectors = new()
    {
        // For ADX, subtract MinusDI from PlusDI to match trade generation:
        ["ADX"] = dict => dict["PlusDI"].Zip(dict["MinusDI"], (p, m) => p - m).ToList(),
        // For MACD, subtract the signal from the MACD line
        ["MACD"] = dict => dict["MACD"].Zip(dict["Signal"], (m, s) => m - s).ToList(),
        // For AdaptiveCosine (and similar multi-line)
        ["AdaptiveCosine"] = dict => dict["CosineUp"].Zip(dict["CosineDown"], (u, d) => !double.IsNaN(u) ? u : d)
                                                     .ToList(),
        // For your AdaptiveR “composite” when you lift it into JSON:
        ["Adaptive R"] = dict => dict["BullishLine"].Zip(dict["BearishLine"], (b, r) => !double.IsNaN(b) ? b : r)
                                                    .ToList(),
    };


    // Cache of IndicatorDefinitions.Parameters as HashSet
    private static readonly ConcurrentDictionary<string, HashSet<string>> _indParamCache = new();

    // ------------------------------------------------------------
    // 3. user knobs
    // ------------------------------------------------------------
    public bool Verbose { get; set; } = true;
}
