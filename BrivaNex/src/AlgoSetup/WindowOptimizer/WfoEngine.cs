/*
 * Runs a walk-forward optimization over chart bars. For every pairing of a lookback size and an
 * out-of-sample size, it cuts the selected date range into consecutive trading-day windows. It
 * searches each in-sample window for the best-scoring signal rule and parameter set among the
 * chart's algo-setup presets, then replays that winner on the following out-of-sample window.
 * Every window gets warmup bars prepended, and trades entering before the window's first day are
 * dropped before scoring. Per-window results are pooled into one row per pairing, and once all
 * pairings are done they are ranked by pooled SQN and profit factor, with the best combined rank
 * flagged as recommended.
 */
using BrivaNex.AlgoSetup.Methods;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.Backtest;
using BrivaNex.Models;
using BrivaNex.BestFit;

namespace BrivaNex.AlgoSetup.WindowOptimizer;

public class WfoEngine
{
    /// <summary>
    /// Returns one result per lookback/OOS pairing, in the order GetCombinations produces them. It
    /// returns an empty list when no candidate survives the preset filter or no bar falls in the
    /// date range, and in those early exits progress is never reported.
    /// </summary>
    public async Task<List<WfoCombinationResult>> RunAsync(
        List<MarketData> bars,
        WfoOptions options,
        ChartWindow chart,
        IProgress<(int Done, int Total)> progress,
        CancellationToken ct)
    {
        var results = new List<WfoCombinationResult>();
        var combinations = GetCombinations(options);
        // The progress total counts size pairings, not slices, so the reported fraction moves once
        // per pairing.
        int total = combinations.Count, done = 0;

        var candidates = GetCandidates(chart);

        // A null or empty key list means no filtering; otherwise keys are matched against each
        // candidate's preset key ignoring letter case.
        if (options.SelectedPresetKeys != null && options.SelectedPresetKeys.Count > 0)
        {
            var picked = new HashSet<string>(options.SelectedPresetKeys, StringComparer.OrdinalIgnoreCase);
            candidates = candidates.Where(c => picked.Contains(c.Key)).ToList();
        }

        if (candidates.Count == 0) return results;

        // Per-indicator user inputs (MA Type, TP/SL mode, etc.)
        var userInputsByIndicator = new Dictionary<string, Dictionary<string, object>>();
        // Inputs are read once per distinct base indicator, so several presets of one indicator
        // share one dictionary, and every slice reuses these values rather than re-reading the
        // chart.
        foreach (var c in candidates)
        {
            if (!userInputsByIndicator.ContainsKey(c.BaseIndicator))
                userInputsByIndicator[c.BaseIndicator] =
                    AlgoSetupRunner.GetCurrentUserInputs(chart, c.BaseIndicator);
        }

        // Keep only bars inside the selected date range.
        // Warmup is prepended per-window below.
        var rangedBars = bars
            .Where(b => b.DateTime.Date >= options.StartDate.Date &&
                        b.DateTime.Date <= options.EndDate.Date)
            .ToList();
        // With no bars in range there are no trading days to slice. From here on, bars before
        // StartDate are gone, so they can't serve as warmup for the earliest windows.
        if (rangedBars.Count == 0) return results;

        // Warmup length: 2 × the largest tunable maximum across all
        // candidates, so the slowest indicator has enough history at the
        // first bar of each window.
        int warmupBars = 2 * (candidates
            .SelectMany(c => c.Preset.Tunables)
            .Select(t => t.Max)
            .DefaultIfEmpty(0)
            .Max());

        // Trading-day index: every unique date in the filtered bar set,
        // sorted ascending. All window boundaries are actual trading days.
        var tradingDays = rangedBars
            .Select(b => b.DateTime.Date)
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // Each pairing is processed on the same trading-day index and the same candidates; nothing
        // from one pairing's slices feeds into another.
        foreach (var (lookback, oos) in combinations)
        {
            ct.ThrowIfCancellationRequested();
            // Slices come back in chronological order; with fewer trading days than lookback plus
            // oos the list is empty and the pairing is aggregated with no windows.
            var slices = BuildSlices(tradingDays, lookback, oos);
            var sliceResults = new List<WfoSliceResult>();

            // For each slice: run algo-setup on IS bars (+ warmup), pick best
            // combination/indicator, replay on OOS bars (+ warmup), record.
            foreach (var (isStart, isEnd, oosStart, oosEnd) in slices)
            {
                ct.ThrowIfCancellationRequested();
                // Slice the bars with warmup prepended so indicators have
                // enough history to produce real values at the slice's first index.
                var isBars = PrependWarmup(rangedBars, isStart, isEnd, warmupBars);
                // The OOS slice's warmup is the bars just before oosStart, which belong to the IS
                // window and earlier; warmup counts bars, so a largest tunable Max of 50 means up
                // to 100 bars whatever the bar interval.
                var oosBars = PrependWarmup(rangedBars, oosStart, oosEnd, warmupBars);

                // Both thresholds count warmup bars too, so a window with few bars of its own can
                // still pass when enough warmup precedes it; a skipped window contributes nothing
                // to the pairing.
                if (isBars.Count < 20 || oosBars.Count < 5) continue;

                (Dictionary<string, int>? bestParams, string? bestIndicator, SignalMethodPreset bestPreset, string bestRuleName, bool isMultiSeries) =
                    await Task.Run(() => RunAlgoSetupOnSlice(candidates, isBars, isStart, options, userInputsByIndicator), ct);

                // An empty map also results when the winning preset has no tunables, since its
                // single grid combination is an empty map, so such a slice is skipped even though
                // it scored.
                if (bestParams == null || bestParams.Count == 0) continue;

                // A non-empty bestParams means bestIndicator was set from a candidate, so this
                // lookup hits an entry gathered above.
                var userInputs = userInputsByIndicator.GetValueOrDefault(bestIndicator!);
                // Passing ct to Task.Run only prevents a task that hasn't started; a running
                // search or replay finishes, and cancellation is next seen at the following slice
                // check.
                var (oosScore, oosTradeCount, oosPL, oosTrades) = await Task.Run(() =>
                    EvaluateOnOos(bestIndicator!, bestPreset, bestRuleName, isMultiSeries, oosBars,
                                  oosStart, bestParams, options, userInputs), ct);

                // OosTrades_Raw keeps the filtered trade list so Aggregate can pool trades across
                // slices for the pairing-level SQN, profit factor and long/short splits.
                sliceResults.Add(new WfoSliceResult
                {
                    IsStart = isStart, IsEnd = isEnd,
                    OosStart = oosStart, OosEnd = oosEnd,
                    BestParams = bestParams,
                    Method = BuildMethodLabel(bestIndicator!, bestPreset, bestRuleName),
                    OosScore = oosScore,
                    OosTrades = oosTradeCount,
                    OosPL = oosPL,
                    OosTrades_Raw = oosTrades
                });
            }

            // Aggregated even when every slice was skipped, so each pairing always produces
            // exactly one row.
            results.Add(Aggregate(lookback, oos, sliceResults));
            done++;
            // Reported only after every slice of the pairing has finished; a null progress is
            // tolerated.
            progress?.Report((done, total));
        }

        // Ranking waits until all pairings exist because ranks are relative across the whole
        // result list.
        ApplyRecommendation(results);
        return results;
    }

    /// <summary>
    /// Returns up to warmupBars bars before windowStart followed by the
    /// window's own bars up to windowEnd.
    /// </summary>
    private static List<MarketData> PrependWarmup(
        List<MarketData> rangedBars, DateTime windowStart, DateTime windowEnd, int warmupBars)
    {
        // windowStart is already a date from the trading-day index, so this finds the first bar of
        // that day; -1 means no bar on or after it, and the empty list fails the caller's size
        // check.
        int startIdx = rangedBars.FindIndex(b => b.DateTime.Date >= windowStart);
        if (startIdx < 0) return new List<MarketData>();
        // Clamped at the list start, so early windows get less warmup: with startIdx 30 and
        // warmupBars 100 the slice begins at bar 0 with only 30 warmup bars.
        int warmupStart = Math.Max(0, startIdx - warmupBars);
        // Stops at the first bar dated after windowEnd, keeping every bar of windowEnd's day; this
        // matches the window exactly only when bars are in ascending time order.
        return rangedBars
            .Skip(warmupStart)
            .TakeWhile(b => b.DateTime.Date <= windowEnd)
            .ToList();
    }

    // =========================================================================
    // Method label — "Trend: DC Breakout (DonchianBreakout)" from preset.
    // Read directly off the preset record so "Unknown" never leaks back
    // into the grid.
    // =========================================================================
    private static string BuildMethodLabel(string indicatorName, SignalMethodPreset preset, string? ruleName)
    {
        // A null preset yields just the indicator name, or an empty string when that is null too.
        if (preset == null) return indicatorName ?? "";
        // Falls back to the preset's first rule name, then to "?" when there is none.
        string r = ruleName ?? preset.RuleNames?.FirstOrDefault() ?? "?";
        // Without a style hint the rule name fills both places, so the label reads like "Trend:
        // DonchianBreakout (DonchianBreakout)".
        string t = string.IsNullOrEmpty(preset.StyleHint) ? r : preset.StyleHint;
        return $"{indicatorName}: {t} ({r})";
    }

    // =========================================================================
    // CANDIDATES — every signal-method preset of each applied indicator and
    // each applied overlay that supports algo-setup.
    // =========================================================================
    internal static List<CandidateInfo> GetCandidates(ChartWindow chart)
    {
        // Indicators are added before overlays, presets in their listed order; the slice search
        // keeps the first candidate reaching a score, so on ties earlier entries win.
        var result = new List<CandidateInfo>();

        foreach (string indicatorName in chart.AppliedIndicators)
        {
            var indicator = IndicatorDefinitions.GetIndicator(indicatorName);
            // Names unknown to IndicatorDefinitions, or definitions without algo-setup support,
            // contribute no candidates.
            if (indicator == null || !indicator.SupportsAlgoSetup) continue;

            foreach (var preset in indicator.SignalMethodPresets)
                result.Add(new CandidateInfo(preset.PresetKey, indicator.Name, preset));
        }

        // A null overlay list is treated as empty.
        var selectedOverlayNames = chart.appliedOverlays?.Select(o => o.OverlayName).ToList()
                                   ?? new List<string>();

        foreach (string overlayName in selectedOverlayNames)
        {
            var overlay = IndicatorDefinitions.GetOverlay(overlayName);
            if (overlay == null || !overlay.SupportsAlgoSetup) continue;

            // The candidate's base name is the definition's Name, which later drives overlay
            // detection and user-input lookups.
            foreach (var preset in overlay.SignalMethodPresets)
                result.Add(new CandidateInfo(preset.PresetKey, overlay.Name, preset));
        }

        return result;
    }

    // =========================================================================
    // Per-slice: brute-force all rules × param combos on IS bars, pick best.
    // =========================================================================
    private static (Dictionary<string,int>? BestParams, string BestIndicator,
                    SignalMethodPreset BestPreset, string BestRuleName, bool IsMultiSeries)
        RunAlgoSetupOnSlice(List<CandidateInfo> candidates, List<MarketData> isBars,
                            DateTime actualWindowStart, WfoOptions options,
                            Dictionary<string, Dictionary<string, object>> userInputsByIndicator)
    {
        // Starts below any real score; a rule with no trades scores 0 and still beats it, so the
        // first rule with a non-empty grid becomes the provisional best.
        double bestScore = double.MinValue;
        var bestParams = new Dictionary<string, int>();
        string bestIndicator = "";
        SignalMethodPreset? bestPreset = null;
        string bestRuleName = "";
        bool bestIsMulti = false;

        // StopLoss / TakeProfit / MaxTrades come from the WFO options and are
        // applied as trade-management settings, not tuned.
        AlgoSetupOptions bfOptions = options.ToAlgoSetupOptions();
        WfoScoringMetric metric = options.ScoringMetric;

        foreach (var candidate in candidates)
        {
            // The same Min/Max/Step grid is reused for every rule of this preset.
            var algoParams = candidate.Preset.Tunables
                .Select(t => new ParamMeta(t.Name, t.Min, t.Max, t.Step)).ToList();

            // Cleared once per candidate, not between rules of one candidate, so those rules share
            // whatever the cache holds.
            ParameterOptimizer.ClearIndicatorCache();

            // MA Type / TP-SL mode user selections for this indicator
            var candidateUserInputs = userInputsByIndicator.GetValueOrDefault(candidate.BaseIndicator);

            // Per-rule dispatch so multi-series rules (ADX/DMI/Swing Range)
            // are routed to the multi-series search.
            foreach (string ruleName in candidate.Preset.RuleNames)
            {
                if (SignalMethodLibrary.IsMultiSeriesRule(ruleName))
                {
                    // A multi-series rule missing from the library, or on a preset without
                    // adaptive rules, is skipped and adds nothing to the search.
                    if (!SignalMethodLibrary.AllMultiSeries.TryGetValue(ruleName, out var msRule)) continue;
                    if (!candidate.Preset.UsesAdaptiveRules) continue;

                    var (paramComb, score, _) = FindBestParamsOnBars(candidate.BaseIndicator, isBars,
                        msRule, algoParams, candidate.Preset, bfOptions, actualWindowStart, metric,
                        candidateUserInputs);

                    // Strict greater-than keeps the earlier candidate or rule when scores are
                    // equal.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestParams = new Dictionary<string, int>(paramComb);
                        bestIndicator = candidate.BaseIndicator;
                        bestPreset = candidate.Preset;
                        bestRuleName = ruleName;
                        bestIsMulti = true;
                    }
                }
                else
                {
                    // A base name counts as an overlay whenever IndicatorDefinitions knows an
                    // overlay by that name, which selects the overlay variant of the single-series
                    // rule.
                    bool isOverlay = IndicatorDefinitions.GetOverlay(candidate.BaseIndicator) != null;
                    var singleRule = SignalMethodLibrary.GetSingleSeriesRule(ruleName, isOverlay);
                    // Unknown single-series rules are skipped without error.
                    if (singleRule == null) continue;

                    var (paramComb, score, _) = FindBestParamsOnBars(candidate.BaseIndicator, isBars,
                        singleRule, algoParams, candidate.Preset, bfOptions, actualWindowStart, metric,
                        candidateUserInputs);

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestParams = new Dictionary<string, int>(paramComb);
                        bestIndicator = candidate.BaseIndicator;
                        bestPreset = candidate.Preset;
                        bestRuleName = ruleName;
                        bestIsMulti = false;
                    }
                }
            }
        }

        // The caller skips results with an empty params dict.
        return (bestParams, bestIndicator!, bestPreset!, bestRuleName, bestIsMulti);
    }

    /// <summary>
    /// Scores every grid combination on bars that include warmup and returns the best combination,
    /// its score and its trades. With an empty grid it returns an empty map and double.MinValue,
    /// which never beats a caller's best. Only the running best is shared between parallel
    /// iterations, guarded by lockObject.
    /// </summary>
    private static (Dictionary<string,int>? BestParams, double BestScore, List<Trade> BestTrades)
        FindBestParamsOnBars(
            string baseIndicator, List<MarketData> bars,
            ISignalMethod rule, List<ParamMeta> tunables, SignalMethodPreset preset,
            AlgoSetupOptions? bfOptions,
            DateTime windowStart, WfoScoringMetric metric,
            Dictionary<string, object>? userInputs = null)
    {
        double bestScore = double.MinValue;
        var bestParams = new Dictionary<string, int>();
        var bestTrades = new List<Trade>();
        var lockObject = new object();

        Parallel.ForEach(GenerateParameterCombinations(tunables),
            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            paramCombination =>
        {
            // Fixed and tuned values go in first so the user inputs below cannot override them.
            var pack = ParameterPackBuilder.BuildPackMixed(preset.Fixed, paramCombination);

            // Inject user-configured inputs (MA Type, TP/SL mode, dual EMA, etc.)
            if (userInputs != null)
            {
                foreach (var kv in userInputs)
                {
                    // Only absent keys are filled, so a user input named like a fixed or tunable
                    // parameter is ignored.
                    if (!pack.ContainsKey(kv.Key))
                        pack[kv.Key] = kv.Value;
                }
            }

            // StopLoss / TakeProfit are trade-management constants (not
            // tunable params like Period), read from bfOptions.
            if (bfOptions?.StopLossPoints > 0)   pack["StopLoss"]   = (int)bfOptions.StopLossPoints;
            // These overwrite any same-named key; an option of 0 or below leaves whatever the pack
            // already held.
            if (bfOptions?.TakeProfitPoints > 0) pack["TakeProfit"] = (int)bfOptions.TakeProfitPoints;

            // Item2 is the trade list; the other element of the result is discarded.
            var raw = ParameterOptimizer.RunViaRuleWithCacheMixed(baseIndicator, bars, rule, pack,
                preset.MainSeriesPlot, preset.CombinePlots).Item2;
            // Drop warmup trades (entries BEFORE windowStart) so they don't
            // count toward the window's metric, then apply the trade filter.
            var trades = TradeFilter.Apply(raw.Where(t => t.EntryTime.Date >= windowStart).ToList(),
                bfOptions, bars);
            // Filtered trades, not raw ones, are scored, so the trade filter shapes which
            // combination wins.
            double score = Score(trades, metric);

            lock (lockObject)
            {
                // Equal scores keep whichever iteration took the lock first, so on ties the chosen
                // parameters can vary between runs.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestParams = new Dictionary<string, int>(paramCombination);
                    bestTrades = trades;
                }
            }
        });
        return (bestParams, bestScore, bestTrades);
    }

    /// <summary>
    /// Multi-series overload of FindBestParamsOnBars — for ADX / +DMI / -DMI /
    /// Swing Range style indicators whose rules take 3 plot series. Drops
    /// warmup trades before scoring (see single-series overload for why).
    /// </summary>
    private static (Dictionary<string,int>? BestParams, double BestScore, List<Trade> BestTrades)
        FindBestParamsOnBars(
            string baseIndicator, List<MarketData> bars,
            ISignalMethodMultiSeries rule, List<ParamMeta> tunables, SignalMethodPreset preset,
            AlgoSetupOptions? bfOptions,
            DateTime windowStart, WfoScoringMetric metric,
            Dictionary<string, object>? userInputs = null)
    {
        double bestScore = double.MinValue;
        var bestParams = new Dictionary<string, int>();
        var bestTrades = new List<Trade>();
        var lockObject = new object();

        Parallel.ForEach(GenerateParameterCombinations(tunables),
            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            paramCombination =>
        {
            var pack = ParameterPackBuilder.BuildPackMixed(preset.Fixed, paramCombination);

            if (userInputs != null)
            {
                foreach (var kv in userInputs)
                {
                    if (!pack.ContainsKey(kv.Key))
                        pack[kv.Key] = kv.Value;
                }
            }

            if (bfOptions?.StopLossPoints > 0)   pack["StopLoss"]   = (int)bfOptions.StopLossPoints;
            if (bfOptions?.TakeProfitPoints > 0) pack["TakeProfit"] = (int)bfOptions.TakeProfitPoints;

            // Takes the main plot and both band plots from the preset instead of the single main
            // series; otherwise every step matches the single-series search.
            var raw = ParameterOptimizer.RunViaRuleMultiSeriesMixed(baseIndicator, bars, rule, pack,
                preset.MainPlot, preset.UpperBandPlot, preset.LowerBandPlot).Item2;
            var trades = TradeFilter.Apply(raw.Where(t => t.EntryTime.Date >= windowStart).ToList(),
                bfOptions, bars);
            double score = Score(trades, metric);

            lock (lockObject)
            {
                if (score > bestScore)
                {
                    bestScore = score;
                    bestParams = new Dictionary<string, int>(paramCombination);
                    bestTrades = trades;
                }
            }
        });
        return (bestParams, bestScore, bestTrades);
    }

    // =========================================================================
    // OOS: run the IS-best rule + params on the OOS slice.
    // Multi-series methods (ADX, DMI, Swing Range) route through RunViaRuleMultiSeriesMixed.
    // =========================================================================
    private static (double Score, int TradeCount, double PL, List<Trade> Trades)
        EvaluateOnOos(string baseIndicator, SignalMethodPreset preset, string ruleName, bool isMultiSeries,
                      List<MarketData> oosBars, DateTime actualOosStart,
                      Dictionary<string, int> bestParams, WfoOptions options,
                      Dictionary<string, object>? userInputs = null)
    {
        // Clearing precedes the replay, matching the clear done before each candidate's IS search.
        ParameterOptimizer.ClearIndicatorCache();

        // Mirror the IS pipeline: OOS trades go through the same Stop Loss /
        // Take Profit / MaxTrades filter the IS best-params search used, so
        // score, trade count and PL all reflect the same capped strategy.
        AlgoSetupOptions bfOptions = options.ToAlgoSetupOptions();

        // The pack is built in the same order as the IS search: fixed plus tuned values, then
        // missing user inputs, then stop loss and take profit. The OOS run therefore sees the
        // parameters the IS winner was scored with.
        var pack = ParameterPackBuilder.BuildPackMixed(preset.Fixed, bestParams);

        // Inject user-configured inputs (MA Type, TP/SL mode, dual EMA, etc.)
        if (userInputs != null)
        {
            foreach (var kv in userInputs)
            {
                if (!pack.ContainsKey(kv.Key))
                    pack[kv.Key] = kv.Value;
            }
        }

        if (bfOptions.StopLossPoints > 0)   pack["StopLoss"]   = (int)bfOptions.StopLossPoints;
        if (bfOptions.TakeProfitPoints > 0) pack["TakeProfit"] = (int)bfOptions.TakeProfitPoints;

        List<Trade> rawTrades;
        if (isMultiSeries)
        {
            // A rule missing from the library yields zero score, trades and P/L instead of an
            // exception.
            if (!SignalMethodLibrary.AllMultiSeries.TryGetValue(ruleName, out var rule)) return (0, 0, 0, new List<Trade>());
            rawTrades = ParameterOptimizer.RunViaRuleMultiSeriesMixed(baseIndicator, oosBars, rule, pack,
                preset.MainPlot, preset.UpperBandPlot, preset.LowerBandPlot).Item2;
        }
        else
        {
            // Overlay detection repeats the IS lookup so the same single-series variant is chosen.
            bool isOverlay = IndicatorDefinitions.GetOverlay(baseIndicator) != null;
            var rule = SignalMethodLibrary.GetSingleSeriesRule(ruleName, isOverlay);
            if (rule == null) return (0, 0, 0, new List<Trade>());
            rawTrades = ParameterOptimizer.RunViaRuleWithCacheMixed(baseIndicator, oosBars, rule, pack,
                preset.MainSeriesPlot, preset.CombinePlots).Item2;
        }

        // Keep only trades that ENTERED on/after the actual OOS start — warmup
        // trades don't count. Then apply the same TP/SL/MaxTrades filter the
        // IS best-params search used.
        var trades = TradeFilter.Apply(rawTrades.Where(t => t.EntryTime.Date >= actualOosStart).ToList(),
            bfOptions, oosBars);
        // Uses the same metric as the IS search, so IS and OOS scores are comparable per slice.
        double score = Score(trades, options.ScoringMetric);
        // Null P/L counts as 0; trades of +40, null and -15 give 25.
        double pl = trades.Sum(t => t.ProfitLoss ?? 0);

        return (score, trades.Count, pl, trades);
    }

    // =========================================================================
    // Metrics — SQN / Profit Factor / Net PL.
    // =========================================================================
    public static double Score(List<Trade> trades, WfoScoringMetric metric)
    {
        // Empty or null trade lists score 0 under every metric; unlisted metric values fall back
        // to SQN.
        if (trades == null || trades.Count == 0) return 0;
        return metric switch
        {
            WfoScoringMetric.SQN           => Metric.Sqn(trades),
            WfoScoringMetric.ProfitFactor  => ComputePF(trades),
            WfoScoringMetric.NetPL         => trades.Sum(t => t.ProfitLoss ?? 0),
            _                              => Metric.Sqn(trades)
        };
    }

    private static double ComputePF(List<Trade> trades)
    {
        double profit = trades.Where(t => (t.ProfitLoss ?? 0) > 0).Sum(t => t.ProfitLoss ?? 0);
        double loss = Math.Abs(trades.Where(t => (t.ProfitLoss ?? 0) < 0).Sum(t => t.ProfitLoss ?? 0));
        // Trades of +300, +100 and -200 give 400 / 200 = 2.0. With no losses the result is
        // positive infinity if anything was won and 0 otherwise, so an all-winning set outranks
        // every finite factor.
        return loss > 0 ? profit / loss : (profit > 0 ? double.PositiveInfinity : 0);
    }

    // =========================================================================
    // COMBINATIONS
    // =========================================================================
    private List<(int lookback, int oos)> GetCombinations(WfoOptions opts)
        => opts.LookbackSizes.SelectMany(lb => opts.OosSizes.Select(oo => (lb, oo))).ToList();

    // =========================================================================
    // SLICING — trading-day index, not calendar math.
    //
    // `tradingDays` = unique, ascending, calendar-dated bar days in the
    // filtered data set. Each window is defined by concrete trading days
    // (IS start, last IS day, first OOS day, last OOS day) counted backward
    // from the tail of `tradingDays`, so OOS begins one trading day after IS.
    // =========================================================================
    private List<(DateTime isStart, DateTime isEnd, DateTime oosStart, DateTime oosEnd)> BuildSlices(
        List<DateTime> tradingDays, int lookbackDays, int oosDays)
    {
        var slices = new List<(DateTime, DateTime, DateTime, DateTime)>();
        // Walk backwards from the last trading day, stepping by oosDays;
        // any unused leading dates are left out.
        int oosEnd = tradingDays.Count - 1;
        // With 10 trading days (0–9), lookback 4 and oos 2, the slices are IS 4–7/OOS 8–9, IS
        // 2–5/OOS 6–7 and IS 0–3/OOS 4–5, then isStart -2 ends the loop. OOS windows tile the tail
        // without overlap, while IS windows overlap whenever lookback exceeds oos.
        while (true)
        {
            int oosStart = oosEnd - oosDays + 1;
            int isEnd = oosStart - 1;
            int isStart = isEnd - lookbackDays + 1;
            if (isStart < 0) break;               // not enough IS history left
            slices.Add((tradingDays[isStart], tradingDays[isEnd],
                        tradingDays[oosStart], tradingDays[oosEnd]));
            oosEnd -= oosDays;
        }
        slices.Reverse();   // chronological order
        return slices;
    }

    // =========================================================================
    // AGGREGATE
    // =========================================================================
    private WfoCombinationResult Aggregate(int lookback, int oos, List<WfoSliceResult> slices)
    {
        // Other fields stay at their defaults, including WindowsRun, so ApplyRecommendation leaves
        // this pairing unranked.
        if (slices.Count == 0)
            return new WfoCombinationResult { LookbackDays = lookback, OosDays = oos };

        // SQN and profit factor are computed on the pooled trades of all windows, whereas
        // AvgOosScore and MinOosScore summarize the per-window scores.
        var allTrades = slices.SelectMany(s => s.OosTrades_Raw).ToList();
        double totalPL = slices.Sum(s => s.OosPL);
        double sqn = Metric.Sqn(allTrades);
        double pf = ComputePF(allTrades);

        // AvgTradePerWindow is total OOS P/L divided by window count, while AvgTradeSize divides
        // by trade count; 3 windows, 6 trades and 120 total give 40 and 20.
        return new WfoCombinationResult
        {
            LookbackDays = lookback, OosDays = oos,
            WindowsRun = slices.Count,
            AvgOosScore = slices.Average(s => s.OosScore),
            MinOosScore = slices.Min(s => s.OosScore),
            PctPositive = slices.Count(s => s.IsPositive) * 100.0 / slices.Count,
            AvgOosTrades = slices.Average(s => s.OosTrades),
            TotalOosPL = totalPL,
            OosSQN = sqn, OosPF = pf,
            AvgTradePerWindow = slices.Count > 0 ? totalPL / slices.Count : 0,
            TotalOosTrades = allTrades.Count,
            AvgTradeSize = allTrades.Count > 0 ? allTrades.Sum(t => t.ProfitLoss ?? 0) / allTrades.Count : 0,
            LongTradeCount = allTrades.Count(t => t.PositionType == PositionType.Long),
            ShortTradeCount = allTrades.Count(t => t.PositionType == PositionType.Short),
            OosPLLong = allTrades
                .Where(t => t.PositionType == PositionType.Long)
                .Sum(t => t.ProfitLoss ?? 0),
            OosPLShort = allTrades
                .Where(t => t.PositionType == PositionType.Short)
                .Sum(t => t.ProfitLoss ?? 0),
            Slices = slices
        };
    }

    // =========================================================================
    // RECOMMENDATION — rank by SQN and by PF, recommend the best combined rank.
    // =========================================================================
    private void ApplyRecommendation(List<WfoCombinationResult> results)
    {
        // Pairings with no windows get no ranks and can't be recommended; with none valid nothing
        // is flagged.
        var valid = results.Where(r => r.WindowsRun > 0).ToList();
        if (valid.Count == 0) return;

        var byScore = valid.OrderByDescending(r => r.OosSQN).ToList();
        // Ranks are 1-based, highest SQN first; the sort is stable, so equal values keep
        // result-list order and still get distinct consecutive ranks.
        for (int i = 0; i < byScore.Count; i++) byScore[i].ScoreRank = i + 1;

        var byConsist = valid.OrderByDescending(r => r.OosPF).ToList();
        for (int i = 0; i < byConsist.Count; i++) byConsist[i].ConsistencyRank = i + 1;

        // A pairing with SQN rank 1 and PF rank 3 sums to 4, and one with ranks 2 and 1 sums to 3
        // and is recommended; an equal sum goes to the pairing earlier in the list.
        foreach (var r in valid) r.CombinedRank = r.ScoreRank + r.ConsistencyRank;
        valid.OrderBy(r => r.CombinedRank).First().IsRecommended = true;
    }

    // =========================================================================
    // PARAMETER GRID
    // =========================================================================
    private static IEnumerable<Dictionary<string, int>> GenerateParameterCombinations(List<ParamMeta> tunables)
    {
        // With no tunables, one empty map is yielded, so each rule still runs once on fixed values
        // only.
        if (tunables == null || tunables.Count == 0) { yield return new Dictionary<string, int>(); yield break; }
        var pvs = new List<(string, List<int>)>();
        foreach (var p in tunables)
        {
            var vals = new List<int>();
            // Values step from Min up to Max; Max is included only when a step lands on it, so 10
            // to 25 step 10 gives 10 and 20. A Min above Max gives no values, which makes the
            // whole grid empty.
            for (int i = p.Min; i <= p.Max; i += p.Step) vals.Add(i);
            pvs.Add((p.Name, vals));
        }
        // Grid size is the product of value counts, so 5 periods times 3 multipliers gives 15
        // combinations; they are produced lazily as Parallel.ForEach pulls them.
        foreach (var combo in GenerateCombinations(pvs, 0, new Dictionary<string, int>()))
            yield return combo;
    }

    private static IEnumerable<Dictionary<string, int>> GenerateCombinations(
        List<(string, List<int>)> pvs, int i, Dictionary<string, int> cur)
    {
        // Leaves yield a copy because cur is one dictionary overwritten throughout the recursion;
        // a consumer holding it would otherwise see its values change.
        if (i >= pvs.Count) { yield return new Dictionary<string, int>(cur); yield break; }
        var (name, vals) = pvs[i];
        foreach (int v in vals)
        {
            // Overwrites this depth's key on each pass, so keys at deeper depths vary fastest.
            cur[name] = v;
            foreach (var inner in GenerateCombinations(pvs, i + 1, cur))
                yield return inner;
        }
    }

    // =========================================================================
    // INNER RECORD — candidate tuple.
    // =========================================================================
    internal record CandidateInfo(string Key, string BaseIndicator, SignalMethodPreset Preset);
}
