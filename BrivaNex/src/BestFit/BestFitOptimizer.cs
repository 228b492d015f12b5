using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BrivaNex.BestFit.Rules;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.BestFit
{
    public sealed class BestFitOptimizer
    {
        /// <summary>
        /// Keys hold the indicator name and its parameters but nothing from the bars, so a cached
        /// entry is reused for any bar list with the same parameters. Call ClearIndicatorCache
        /// before evaluating different data or a different window.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Dictionary<string, List<double>>> _indicatorCache = new();
        private static readonly Dictionary<string, Func<Dictionary<string, List<double>>, List<double>>> _mainSeriesSelectors = new()
        {
            ["ADX"] = dict => {
                var plusDI = dict["PlusDI"];
                var minusDI = dict["MinusDI"];
                // Zip stops at the shorter list. The difference crosses zero where the DI lines
                // cross, for example PlusDI 25 and MinusDI 18 give 7.
                return plusDI.Zip(minusDI, (p, m) => p - m).ToList();
            },
            ["MACD"] = dict => {
                var macd = dict["MACD"];
                var signal = dict["Signal"];
                return macd.Zip(signal, (m, s) => m - s).ToList();
            },
            ["AdaptiveCosine"] = dict => {
                var up = dict["CosineUp"];
                var down = dict["CosineDown"];
                // Whichever line is defined on a bar is used. NaN comes out only where both are
                // NaN.
                return up.Zip(down, (u, d) => !double.IsNaN(u) ? u : d).ToList();
            },
            ["Adaptive R"] = dict => {
                var bullish = dict["BullishLine"];
                var bearish = dict["BearishLine"];
                return bullish.Zip(bearish, (b, r) => !double.IsNaN(b) ? b : r).ToList();
            },
        };

        /// <summary>
        /// Selects the main plot series for backtesting based on indicator type and template configuration.
        /// Uses mainSeriesPlot from template if specified, otherwise falls back to hardcoded selectors.
        /// </summary>
        private static List<double> SelectMainSeries(string indicatorName, string mainSeriesPlot, string combinePlots, Dictionary<string, List<double>> indDict)
        {
            // First, check for combined plots (e.g., "PlotA|PlotB" - prefer PlotA, use PlotB when PlotA is NaN)
            if (!string.IsNullOrEmpty(combinePlots))
            {
                // Exactly two names are required, and each is trimmed. Any other count, or a
                // missing plot, falls through to the next option.
                string[] plotNames = combinePlots.Split('|');
                if (plotNames.Length == 2 &&
                    indDict.TryGetValue(plotNames[0].Trim(), out var firstPlot) &&
                    indDict.TryGetValue(plotNames[1].Trim(), out var secondPlot))
                {
                    // Combine: first prefer PlotA, fall back to PlotB when PlotA is NaN
                    return firstPlot.Zip(secondPlot, (a, b) => !double.IsNaN(a) ? a : b).ToList();
                }
            }

            // Then, try to use mainSeriesPlot from template config
            if (!string.IsNullOrEmpty(mainSeriesPlot) && indDict.TryGetValue(mainSeriesPlot, out var configured))
            {
                // This returns the list stored in the indicator dictionary, which may be the
                // cached one, not a copy. Rules must not modify it.
                return configured;
            }

            // Fall back to hardcoded selectors for known indicators
            if (_mainSeriesSelectors.TryGetValue(indicatorName, out var selector))
            {
                return selector(indDict);
            }

            // Default: first series
            return indDict.First().Value;
        }

        /// <summary>
        /// Parameters holds only the grid values of the combination, not the fixed defaults merged
        /// into the pack.
        /// </summary>
        public record Result(
            Dictionary<string, int> Parameters,
            double MetricValue,
            List<Trade> Trades);

        public bool Verbose { get; set; } = true;

        public Result FindBest(
            string indicatorName,
            List<MarketData> data,
            Dictionary<string, (int from, int to, int step)> grid,
            int testBars,
            Func<List<Trade>, double> metric,
            Dictionary<string, int>? fixedDefaults = null)
        {
            if (data.Count == 0) throw new ArgumentException("Data empty.");
            // An empty grid would otherwise run once with only fixed defaults. The per-rule
            // methods allow that.
            if (grid.Count == 0) throw new ArgumentException("Grid empty.");

            Result? best = null;
            foreach (var combo in Enumerate(grid))
            {
                // If fixedDefaults is null, an empty set is used.
                var pack = ParameterPackBuilder.BuildPack(fixedDefaults ?? new(), combo);
                // The tail is the same on every iteration. With 1000 bars and testBars 250, the
                // first 750 are skipped. If testBars exceeds the count, all bars are used, and if
                // it is zero or less, the tail is empty.
                var tail = data.Skip(Math.Max(0, data.Count - testBars)).ToList();
                var trades = RunTemplate(indicatorName, tail, pack);
                var score = metric(trades);
                // The comparison is strict, so on a tie the earlier combination is kept. A NaN
                // score never replaces an existing best.
                if (best is null || score > best.MetricValue || (double.IsNaN(best.MetricValue) && !double.IsNaN(score)))
                    best = new Result(new(combo), score, trades);
            }
            // This is null only when the grid yields no combination, for example when a range
            // count is zero.
            return best!;
        }

        public Result FindBestPerRule(
            string indicatorName,
            List<MarketData> data,
            Dictionary<string, (int from, int to, int step)> grid,
            IIndicatorRule rule,
            int testBars,
            Func<List<Trade>, double> metric,
            Dictionary<string, int>? fixedDefaults = null)
        {
            // The grid is not checked here, so an empty grid runs one backtest with only the fixed
            // defaults.
            if (data.Count == 0) throw new ArgumentException("Data empty.");

            Result? best = null;
            foreach (var combo in Enumerate(grid))
            {
                // Build full pack = fixed (rule-driven) + current grid params
                var pack = ParameterPackBuilder.BuildPack(fixedDefaults ?? new(), combo);

                // Walk-forward evaluation segment (last N bars)
                var tail = data.Skip(Math.Max(0, data.Count - testBars)).ToList();

                var trades = RunViaRule(indicatorName, tail, rule, pack);
                var score = metric(trades);

                if (best is null || score > best.MetricValue || (double.IsNaN(best.MetricValue) && !double.IsNaN(score)))
                    best = new Result(new(combo), score, trades);
            }
            return best!;
        }

        /// <summary>
        /// Runs complete parameter optimization and returns both the best result and all parameter combinations tested.
        /// </summary>
        /// <param name="indicatorName">Name of the indicator being tested</param>
        /// <param name="data">Historical market data</param>
        /// <param name="grid">Parameter grid definition</param>
        /// <param name="rule">Trading rule logic</param>
        /// <param name="testBars">Number of recent bars to test</param>
        /// <param name="metric">Evaluation metric function</param>
        /// <param name="fixedDefaults">Default parameter values from rule</param>
        /// <returns>Tuple containing best result and all tested results</returns>
        public (Result? BestResult, List<(Dictionary<string, int> Parameters, double MetricValue, int Trades, double TotalProfit)> AllResults) EvaluateAllPerRule(
            string indicatorName,
            List<MarketData> data,
            Dictionary<string, (int from, int to, int step)> grid,
            IIndicatorRule rule,
            int testBars,
            Func<List<Trade>, double> metric,
            Dictionary<string, int>? fixedDefaults = null)
        {
            if (data.Count == 0) throw new ArgumentException("Data empty.");

            // Each entry copies its combination, so entries do not share dictionaries with the
            // best result.
            var tested = new List<(Dictionary<string, int>, double, int, double)>();
            Result? best = null;

            foreach (var combo in Enumerate(grid))
            {
                // Build parameters
                var pack = ParameterPackBuilder.BuildPack(fixedDefaults ?? new(), combo);
                var tail = data.Skip(Math.Max(0, data.Count - testBars)).ToList();

                // Run a backtest
                var trades = RunViaRule(indicatorName, tail, rule, pack);
                var score = metric(trades);
                var tradeCount = trades.Count;
                // A trade with no ProfitLoss counts as zero profit.
                var totalProfit = trades.Sum(t => t.ProfitLoss ?? 0);

                // Save all results
                tested.Add((new Dictionary<string, int>(combo), score, tradeCount, totalProfit));

                // Update the best result
                if (best is null || score > best.MetricValue || (double.IsNaN(best.MetricValue) && !double.IsNaN(score)))
                    best = new Result(new Dictionary<string, int>(combo), score, trades);
            }

            // best is null when the grid yields no combination, and tested is then empty.
            return (best, tested);
        }

        /// <summary>
        /// Generates trades from already computed indicator values by selecting the main series and applying the rule.
        /// </summary>
        internal static List<Trade> GenerateTradesFromCachedIndicator(
            Dictionary<string, List<double>> cachedIndicatorData,
            string indicatorName,
            IIndicatorRule rule,
            List<MarketData> bars,
            Dictionary<string, int> fullPack)
        {
            if (cachedIndicatorData.Count == 0)
                return new();

            List<double> mainSeries;
            // This ignores any template mainSeriesPlot or combinePlots and uses only the fixed
            // selectors or the first series.
            if (_mainSeriesSelectors.TryGetValue(indicatorName, out var selector))
            {
                mainSeries = selector(cachedIndicatorData);
            }
            else
            {
                mainSeries = cachedIndicatorData.First().Value;
            }

            return rule.Run(bars, mainSeries, fullPack);
        }

        // -------- templates --------

        /// <summary>
        /// Static method that converts an indicator name and parameter dictionary into a standardized cache key.
        /// This key is used by the indicator caching system to uniquely identify and retrieve cached indicator calculations.
        /// 
        /// Key format: "IndicatorName|param1=value1|param2=value2|paramN=valueN"
        /// 
        /// This method ensures:
        /// 1. Consistent key generation for identical parameter sets
        /// 2. Deterministic ordering via alphabetical sorting (OrderBy)
        /// 3. Unique differentiation for different parameter combinations
        /// 
        /// Used by the cached runners to avoid recalculating expensive indicator values.
        /// </summary>
        /// <param name="indicatorName">Name of the indicator (e.g., "ADX", "SMA", "RSI")</param>
        /// <param name="indParams">Dictionary of indicator parameters with their values</param>
        /// <returns>Standardized string key for cache lookup and storage</returns>
        /// <example>
        /// <code>
        /// var params = new Dictionary&lt;string, object&gt; { [&quot;Lookback&quot;] = 14, [&quot;SmoothingType&quot;] = &quot;SMA&quot; };
        /// var key = CreateIndicatorCacheKey(&quot;ADX&quot;, params);
        /// // Result: &quot;ADX|Lookback=14|SmoothingType=SMA&quot;
        /// 
        /// // Same parameters in different order produce identical key
        /// var params2 = new Dictionary&lt;string, object&gt; { [&quot;SmoothingType&quot;] = &quot;SMA&quot;, [&quot;Lookback&quot;] = 14 };
        /// var key2 = CreateIndicatorCacheKey(&quot;ADX&quot;, params2);
        /// // Result: &quot;ADX|Lookback=14|SmoothingType=SMA&quot; (identical)
        /// </code>
        /// </example>
        private static string CreateIndicatorCacheKey(string indicatorName, Dictionary<string, object> indParams)
        {
            // The parameter order is sorted, but key case and value formatting are not normalised.
            // "Lookback" and "lookback" give different keys even though GetAllowed matches them
            // case-insensitively.
            var paramStrings = indParams
                .OrderBy(kv => kv.Key) // Ensure consistent ordering
                .Select(kv => $"{kv.Key}={kv.Value}");
            
            return $"{indicatorName}|{string.Join("|", paramStrings)}";
        }

        /// <summary>
        /// Clears the static indicator cache to free memory between optimization runs.
        /// </summary>
        public static void ClearIndicatorCache()
        {
            // This clears the indicator values only. The parameter-name sets in _indParamCache are
            // kept.
            _indicatorCache.Clear();
        }

        /// <summary>
        /// Generates all parameter combinations from grid specification as a Cartesian product.
        /// Each parameter range (from, to, step) expands every combination built so far
        /// with the values from, from + step, ... up to to.
        /// </summary>
        /// <param name="grid">Dictionary mapping parameter names to (from, to, step) ranges</param>
        /// <returns>Enumerable of dictionaries, each containing one parameter value combination</returns>
        private static IEnumerable<Dictionary<string, int>> Enumerate(
            Dictionary<string, (int from, int to, int step)> grid)
        {
            // The seed is one empty dictionary, so an empty grid still yields exactly one
            // combination with no grid parameters.
            IEnumerable<Dictionary<string, int>> combos = new[] { new Dictionary<string, int>() };
            foreach (var (param, range) in grid)
            {
                // Each parameter yields (to - from) / step + 1 values, using integer division. For
                // example, 5..20 step 5 gives 5, 10, 15, 20, and 5..18 step 5 gives 5, 10, 15. A
                // step of zero throws DivideByZeroException. A count of zero (10..5 step 5)
                // removes every combination, and a negative count (10..0 step 5) makes
                // Enumerable.Range throw.
                combos = combos.SelectMany(
                    dict => Enumerable.Range(0, (range.to - range.from) / range.step + 1),
                    (dict, idx) => new Dictionary<string, int>(dict) { [param] = range.from + idx * range.step });
            }
            // The result is lazy, so each enumeration rebuilds the dictionaries.
            return combos;
        }

        // -------- core runners --------

        /// <summary>
        /// Executes a complete backtest using the specified indicator and parameters.
        /// Evaluates the indicator, generates trading signals from its first series,
        /// and runs a backtest to produce performance results.
        /// </summary>
        /// <param name="indicatorName">Name of the indicator to evaluate (e.g., "ADX", "Fractal_Chaos")</param>
        /// <param name="bars">Market data for backtesting</param>
        /// <param name="fullPack">Complete parameter dictionary for all indicator parameters</param>
        /// <returns>List of trades executed during the backtest</returns>
        private List<Trade> RunTemplate(
            string indicatorName, List<MarketData> bars,
            Dictionary<string, int> fullPack)
        {
            // Create indParams dictionary for the indicator calculation
            var indParams = fullPack.ToDictionary(kv => kv.Key, kv => (object)kv.Value);

            // Evaluate indicator
            var indVals = IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams);
            if (indVals.Count == 0)
                return new();

            // Unlike RunViaRule, this passes the whole pack to the indicator unfiltered and always
            // takes the first series, not the selectors.
            var strat = new ThresholdStrategy(indVals.First().Value) { Symbol = "BF" };
            var engine = new BacktestEngine(strat, bars, false) { Verbose = false };
            var res = engine.RunWithResult();
            return res.SpotTrades;
        }

        // ---------- cached parameter-name set per indicator ----------
        private static readonly ConcurrentDictionary<string, HashSet<string>> _indParamCache = new();

        /// <summary>
        /// Gets the set of parameter names for the specified indicator.
        /// </summary>
        /// <param name="indName">Name of the indicator</param>
        /// <returns>HashSet of parameter names (case-insensitive)</returns>
        internal static HashSet<string> GetAllowed(string indName) =>
            _indParamCache.GetOrAdd(indName, name =>
                {
                    // Indicators are searched before overlays. A missing name throws, and because
                    // GetOrAdd stores nothing when the factory throws, the lookup is retried on
                    // each call.
                    var def = IndicatorDefinitions.GetIndicator(name)
                              ?? IndicatorDefinitions.GetOverlay(name)
                              ?? throw new KeyNotFoundException($"Indicator/Overlay '{name}' not found in IndicatorDefinitions");
                    return def.Parameters.ToHashSet(StringComparer.OrdinalIgnoreCase);
                });

        /// <summary>
        /// Executes backtests by computing indicator values and applying trading rules in a controlled sequence.
        /// This method provides complete separation between indicator calculations and signal generation,
        /// allowing rule-based trading strategies to operate on pre-computed indicator values.
        /// </summary>
        /// <param name="indicatorName">Name of the indicator whose values will be used for signal generation</param>
        /// <param name="bars">OHLCV market data bars for indicator calculation and backtesting</param>
        /// <param name="rule">Trading rule implementation that defines entry/exit logic</param>
        /// <param name="fullPack">Complete parameter dictionary containing all optimization parameters</param>
        /// <returns>List of trades executed during the backtest based on rule-generated signals</returns>
        internal static List<Trade> RunViaRule(
            string indicatorName, List<MarketData> bars,
            IIndicatorRule rule, Dictionary<string, int> fullPack)
        {
            // Filtering keeps rule-only keys out of the indicator call, while the rule still
            // receives the full pack.
            var allowed = GetAllowed(indicatorName);

            // Single pass: keep only keys that belong to this indicator
            var indParams = fullPack
                            .Where(kv => allowed.Contains(kv.Key))
                            .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

            var indVals = IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams);

            if (indVals.Count == 0)
                return new();

            // Get main series for backtesting - try different selectors in order of preference
            List<double> mainSeries;
            if (_mainSeriesSelectors.TryGetValue(indicatorName, out var selector))
            {
                // Use specific selector for known indicators
                mainSeries = selector(indVals);
            }
            else
            {
                // Default: first series
                mainSeries = indVals.First().Value;
            }
            
            // Run backtest using the selected main series
            return rule.Run(bars, mainSeries, fullPack);
        }

        // -----------------------------------------------------------------
        // Cached version of RunViaRule that stores both indicator values and trading results
        // -----------------------------------------------------------------
        internal static (Dictionary<string, List<double>> indicatorData, List<Trade> trades) RunViaRuleWithCache(
            string indicatorName, List<MarketData> bars,
            IIndicatorRule rule, Dictionary<string, int> fullPack)
        {
            var allowed = GetAllowed(indicatorName);
            var indParams = fullPack
                            .Where(kv => allowed.Contains(kv.Key))
                            .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

            var cacheKey = CreateIndicatorCacheKey(indicatorName, indParams);
            
            // Check if indicator values are already cached
            var indVals = _indicatorCache.GetOrAdd(cacheKey, key => 
                IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams));

            // An empty result is cached too, so it is not recomputed until the cache is cleared.
            if (indVals.Count == 0)
                return (indVals, new List<Trade>());

            // Get main series for backtesting - try different selectors in order of preference
            List<double> mainSeries;
            if (_mainSeriesSelectors.TryGetValue(indicatorName, out var selector))
            {
                mainSeries = selector(indVals);
            }
            else
            {
                mainSeries = indVals.First().Value;
            }
            
            // Run backtest using the selected main series
            var trades = rule.Run(bars, mainSeries, fullPack);
            return (indVals, trades);
        }

        // -----------------------------------------------------------------
        // Cached version of RunViaRule for mixed-type parameters that stores both indicator values and trading results
        // -----------------------------------------------------------------
        internal static (Dictionary<string, List<double>> indicatorData, List<Trade> trades) RunViaRuleWithCacheMixed(
            string indicatorName,
            List<MarketData> bars,
            IIndicatorRule rule,
            Dictionary<string, object> fullPack)
        {
            // Empty strings make SelectMainSeries skip the combined and configured steps.
            return RunViaRuleWithCacheMixed(indicatorName, bars, rule, fullPack, "", "");
        }

        internal static (Dictionary<string, List<double>> indicatorData, List<Trade> trades) RunViaRuleWithCacheMixed(
            string indicatorName,
            List<MarketData> bars,
            IIndicatorRule rule,
            Dictionary<string, object> fullPack,
            string mainSeriesPlot,
            string combinePlots)
        {
            var allowed = GetAllowed(indicatorName);

            var indParams = fullPack
                            .Where(kv => allowed.Contains(kv.Key))
                            .ToDictionary(kv => kv.Key, kv => kv.Value); // Don't convert to int!

            var cacheKey = CreateIndicatorCacheKey(indicatorName, indParams);
            
            // Check if indicator values are already cached
            var indVals = _indicatorCache.GetOrAdd(cacheKey, key => 
                IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams));

            if (indVals.Count == 0)
                return (indVals, new List<Trade>());

            // Get main series for backtesting - use template config if specified
            List<double> mainSeries = SelectMainSeries(indicatorName, mainSeriesPlot, combinePlots, indVals);
            
            // Run backtest using the selected main series and mixed parameters (convert back to int for rule)
            var intParams = ParameterPackBuilder.ExtractIntParams(fullPack);
            var trades = rule.Run(bars, mainSeries, intParams);
            return (indVals, trades);
        }

        /// <summary>
        /// Executes backtests using mixed-type parameters with cached multi-series indicator values and specific plot selection.
        /// </summary>
        /// <param name="indicatorName">Name of the indicator to evaluate</param>
        /// <param name="bars">Historical market data</param>
        /// <param name="rule">Multi-series trading rule implementation</param>
        /// <param name="fullPack">Complete parameter dictionary with mixed types</param>
        /// <param name="mainPlot">Main indicator plot name (entries/exits)</param>
        /// <param name="upperPlot">Upper indicator plot name (Upper Line)</param>
        /// <param name="lowerPlot">Lower indicator plot name (Lower Line)</param>
        /// <returns>Tuple containing indicator data and executed trades</returns>
        internal static (Dictionary<string, List<double>> indicatorData, List<Trade> trades) RunViaRuleMultiSeriesMixed(
            string indicatorName,
            List<MarketData> bars,
            IIndicatorRuleMultiSeries rule,
            Dictionary<string, object> fullPack,
            string mainPlot,
            string upperPlot,
            string lowerPlot)
        {
            var allowed = GetAllowed(indicatorName);

            var indParams = fullPack
                            .Where(kv => allowed.Contains(kv.Key))
                            .ToDictionary(kv => kv.Key, kv => kv.Value); // Don't convert to int!

            var cacheKey = CreateIndicatorCacheKey(indicatorName, indParams);
            
            // Check if indicator values are already cached
            var indVals = _indicatorCache.GetOrAdd(cacheKey, key => 
                IndicatorCalculator.EvaluateIndicator(indicatorName, bars, indParams));

            if (indVals.Count == 0)
                return (indVals, new List<Trade>());

            // Validate that the specific plots exist
            if (!indVals.ContainsKey(mainPlot) || !indVals.ContainsKey(upperPlot) || !indVals.ContainsKey(lowerPlot))
                return (indVals, new List<Trade>());

            // Run backtest using the SPECIFIC plot names provided
            var intParams = ParameterPackBuilder.ExtractIntParams(fullPack);
            var trades = rule.Run(bars, indVals, mainPlot, upperPlot, lowerPlot, intParams);

            return (indVals, trades);
        }

        // -------- tiny internal strategy --------
        private sealed class ThresholdStrategy : StrategyBase
        {
            private readonly List<double> _line;
            public ThresholdStrategy(List<double> line) => _line = line;

            public override void Initialize(List<MarketData> full) { }
            public override bool EnterLong(List<MarketData> hist, MarketData cur)
            {
                // hist.Count is used as the index of the current bar, so hist is expected to hold
                // only the bars before cur.
                int i = hist.Count;
                // This is an upward zero crossing on the bar at index hist.Count, for example -0.4
                // then 0.3. The line must have at least as many values as there are bars, or the
                // index throws. The i > 0 check keeps i - 1 from going negative.
                return i > 0 && _line[i - 1] <= 0 && _line[i] > 0;
            }
            public override bool ExitLong(List<MarketData> hist, MarketData cur, Trade t)
            {
                int i = hist.Count;
                // This is the same downward crossing that EnterShort uses, so one bar can meet
                // both the long-exit and the short-entry condition.
                return i > 0 && _line[i - 1] >= 0 && _line[i] < 0;
            }
            public override bool EnterShort(List<MarketData> hist, MarketData cur)
            {
                int i = hist.Count;
                return i > 0 && _line[i - 1] >= 0 && _line[i] < 0;
            }
            public override bool ExitShort(List<MarketData> hist, MarketData cur, Trade t)
            {
                int i = hist.Count;
                return i > 0 && _line[i - 1] <= 0 && _line[i] > 0;
            }
        }
    }
}
