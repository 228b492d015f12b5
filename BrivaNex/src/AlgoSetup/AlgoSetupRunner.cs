using System.Collections.Concurrent;
using Microsoft.Win32;
using Newtonsoft.Json;
using static System.Collections.Specialized.BitVector32;
using BrivaNex.AlgoSetup.Methods;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.Controls;
using BrivaNex.Helpers;
using BrivaNex.Models;
using BrivaNex.BestFit;
using System.Windows;
using System.Windows.Controls; // for TextBlock

namespace BrivaNex.AlgoSetup
{
    /// <summary>
    /// Top-level runner that:
    /// 1. Finds all indicators with ranges on the current chart
    /// 2. Runs optimization for each combination against the active ticker
    /// 3. Presents results in the AlgoSetupResults UI
    /// </summary>
    internal static class AlgoSetupRunner
    {
        /// <summary>Max rows shown in the optimisation results grid.</summary>
        public static int MaxOptimisationResults { get; set; } = 50;

        /// <summary>
        /// Main entry point - scans all indicators on the chart for ranges and runs optimization.
        /// </summary>
        /// <param name="filterIndicator">When non-null, only process this base indicator name.</param>
        /// <param name="filterPresetKey">When non-null, only process this specific preset key.</param>
        /// <param name="tuningOverrides">Per-user tuning range overrides loaded from the JSON file.</param>
        public static async Task RunAllAsync(ChartWindow chart, Window owner, AlgoSetupOptions? options = null, string? filterIndicator = null, string? filterPresetKey = null, List<MethodParamMeta>? tuningOverrides = null)
        {
            options ??= new AlgoSetupOptions();
            LoadingDialog? loadingDialog = null;

            try
            {
                // Get system info for progress display
                var (parallelOptions, systemInfo) = GetSystemOptimizedParallelism();

                // Use modal loading with system info
                string filterLabel = filterIndicator ?? "All Indicators";
                // Default options add no mode line to the dialog text.
                string modeLabel = options.IsDefault ? "" : $"\nMode: {options.ModeLabel}";
                loadingDialog = LoadingManager.ShowModalLoading(owner, $"Running Best Fit Analysis ({filterLabel})...{modeLabel}\n{systemInfo.Text}");

                // Yield to the Dispatcher so the loading dialog renders before any heavy work begins.
                // Without this, the fast path (no indicators supporting AlgoSetup) skips the Task.Run
                // and the dialog is hidden before WPF ever paints it.
                await Task.Delay(50);

                var bars = chart.Bars;

                // Collect candidates from main-panel AND overlay indicators
                var ind = chart.AppliedIndicators;
                var mainCandidates = ind
                    .Select(name => IndicatorDefinitions.GetIndicator(name))
                    .Where(ind => ind != null && ind.SupportsAlgoSetup)
                    .SelectMany(ind => ind!.SignalMethodPresets.Select(preset => (
                        presetKey: preset.PresetKey,
                        indicatorName: ind.Name,
                        preset: preset
                    )))
                    .ToList();

                var overlays = chart.appliedOverlays;
                var overlayKeys = overlays?.Select(o => o.OverlayName).ToList() ?? new List<string>();
                var overlayCandidates = overlayKeys
                    .Select(name => IndicatorDefinitions.GetOverlay(name))
                    .Where(ovl => ovl != null && ovl.SupportsAlgoSetup)
                    .SelectMany(ovl => ovl!.SignalMethodPresets.Select(preset => (
                        presetKey: preset.PresetKey,
                        indicatorName: ovl.Name,
                        preset: preset
                    )))
                    .ToList();

                // This aliases mainCandidates, so AddRange extends that same list. Main-panel
                // candidates keep their place ahead of overlay ones.
                var candidates = mainCandidates;
                candidates.AddRange(overlayCandidates);

                // Filter to a specific indicator or preset if requested (used by the Run button in Best Fit Parameters)
                if (filterIndicator != null)
                    candidates = candidates.Where(c => string.Equals(c.indicatorName, filterIndicator, StringComparison.OrdinalIgnoreCase)).ToList();
                // Both filters can apply together. An indicator filter followed by a preset key
                // filter keeps only candidates that match both, ignoring case.
                if (filterPresetKey != null)
                    candidates = candidates.Where(c => string.Equals(c.presetKey, filterPresetKey, StringComparison.OrdinalIgnoreCase)).ToList();

                // The loading dialog is hidden before the message box so the two modal windows do
                // not overlap.
                if (candidates.Count == 0)
                {
                    LoadingManager.HideModalLoading(loadingDialog);
                    MessageBox.Show(owner, "No best-fit ranges defined for indicators on this chart.\nLook for indicators with 'BF' badge in the indicator selector.");
                    return;
                }

                // A concurrent collection is needed because the parallel workers inside
                // CollectAllParameters add rows from many threads at once.
                var allCombinations = new ConcurrentBag<OptimiseResultRow>();

                // Track optimized parameters for each base indicator
                var optimizedParamsMap = new Dictionary<string, Dictionary<string, int>>();
                // These maps are only written inside the sequential candidate loop below, never
                // from the parallel workers, so plain dictionaries are enough.
                var tunableNamesMap    = new Dictionary<string, HashSet<string>>();
                // Full tunable ranges (min/max/step) per indicator — passed to the results grid
                // so the grid can compute accurate total combination counts for overridden ranges.
                var tuningRangesMap    = new Dictionary<string, List<MethodParamMeta>>();

                // Build the "Best Fit" result from the user's actual current settings (same rule as "Call This Fantastic Script")
                // This shows the current settings performance so users know if optimized settings will improve on it
                var firstUserResult = default((string, List<Backtest.Trade>));
                Dictionary<string, object>? firstUserInputs = null;
                string? firstIndicatorName = null;
                BrivaNex.Models.SignalMethodPreset? firstPreset = null;

                // Run parameter optimization with parallel processing
                await Task.Run(() =>
                {
                    // Candidates are processed one after another. Parallelism happens only across
                    // parameter combinations inside each rule.
                    foreach (var (presetKey, indicatorName, preset) in candidates)
                    {
                        // Update progress
                        loadingDialog?.UpdateMessage($"Processing {presetKey}...");
                        // Get user's actual current parameters (same logic as "Call This Fantastic Script")
                        // This ensures "Best Fit" shows user's current settings performance
                        var userInputs = GetCurrentUserInputs(chart, indicatorName);

                        // Resolve effective tunable ranges: per-user override wins over static code ranges
                        var effectiveTunables = (tuningOverrides is { Count: > 0 })
                            ? tuningOverrides
                            : preset.Tunables;

                        // Store tunable names for this indicator (for conditional display)
                        if (!tunableNamesMap.ContainsKey(indicatorName))
                            tunableNamesMap[indicatorName] = new HashSet<string>(effectiveTunables.Select(t => t.Name));
                        if (!tuningRangesMap.ContainsKey(indicatorName))
                            tuningRangesMap[indicatorName] = new List<MethodParamMeta>(effectiveTunables);

                        // Only the name, min, max and step carry over into ParamMeta for
                        // combination generation.
                        var tunables = effectiveTunables.Select(t => new ParamMeta(t.Name, t.Min, t.Max, t.Step)).ToList();

                        // Capture user's result for the first candidate that has user inputs (before optimization runs overwrite cache)
                        if (firstUserInputs == null && userInputs != null && userInputs.Count > 0)
                        {
                            firstUserInputs = userInputs;
                            firstIndicatorName = indicatorName;
                            firstPreset = preset;

                            var firstRuleName = preset.RuleNames?.FirstOrDefault();
                            if (firstRuleName != null)
                            {
                            // Any exception while computing the baseline leaves firstUserResult at
                            // its default. The optimisation loop still runs, and the grid receives
                            // an empty baseline.
                            try
                            {
                                if (SignalMethodLibrary.IsMultiSeriesRule(firstRuleName))
                                {
                                    if (SignalMethodLibrary.AllMultiSeries.TryGetValue(firstRuleName, out var msRuleRef) && preset.UsesAdaptiveRules)
                                    {
                                        var (rs, trades) = CalculateUserInputResultsMultiSeries(presetKey, indicatorName, preset, firstRuleName, msRuleRef, bars, userInputs!);
                                        // The baseline trades go through the same TradeFilter and
                                        // SQN recomputation as the grid rows. This keeps its SQN
                                        // comparable with the optimised combinations.
                                        var filtered = TradeFilter.Apply(trades, options, bars);
                                        // The SQN is rewritten from the filtered trades so it
                                        // matches the grid.
                                        firstUserResult = (ReplaceSqnInResultString(rs, Metric.Sqn(filtered)), filtered);
                                    }
                                }
                                else
                                {
                                    // The overlay flag is looked up by name, so an indicator
                                    // present in both registries resolves rules as an overlay.
                                    bool isOverlayIndicator = IndicatorDefinitions.GetOverlay(indicatorName) != null;
                                    var rule = SignalMethodLibrary.GetSingleSeriesRule(firstRuleName, isOverlayIndicator);
                                    if (rule != null)
                                    {
                                        var (rs, trades) = CalculateUserInputResultsNew(presetKey, indicatorName, preset, firstRuleName, rule, bars, userInputs!);
                                        // The SQN shown for the baseline is rewritten from the
                                        // filtered trades.
                                        var filtered = TradeFilter.Apply(trades, options, bars);
                                        firstUserResult = (ReplaceSqnInResultString(rs, Metric.Sqn(filtered)), filtered);
                                    }
                                }
                            }
                            catch { }
                            }
                        }

                        // Only pass non-null plot values for single-series strategies
                        // Multi-series strategies will use constructor defaults
                        bool isOverlay = IndicatorDefinitions.GetOverlay(indicatorName) != null;

                        foreach (var ruleName in preset.RuleNames)
                        {
                            ParameterOptimizer.ClearIndicatorCache(); // clear per-rule so memory stays ~1 entry instead of N_combos × N_rules
                            if (SignalMethodLibrary.IsMultiSeriesRule(ruleName))
                            {
                                // Multi-series rules only run when the preset has
                                // UsesAdaptiveRules set. Otherwise they add no rows and produce no
                                // message.
                                if (SignalMethodLibrary.AllMultiSeries.TryGetValue(ruleName, out var rule) && preset.UsesAdaptiveRules)
                                {
                                    CollectAllParametersMultiSeries(
                                        allCombinations, presetKey, indicatorName, ruleName, preset, bars, rule, tunables,
                                        preset.Fixed, preset.MainPlot, preset.UpperBandPlot, preset.LowerBandPlot, options, userInputs);
                                }
                            }
                            else
                            {
                                // Resolve overlay context per-preset-rule: indicator might be in both
                                // main+overlay lists, and the SignalMethodLibrary method set differs by list.
                                var rule = SignalMethodLibrary.GetSingleSeriesRule(ruleName, isOverlay);
                                if (rule is not null)
                                {
                                    CollectAllParameters(
                                        allCombinations, presetKey, indicatorName, ruleName, preset, bars, rule, tunables,
                                        preset.Fixed, preset.MainSeriesPlot, preset.CombinePlots, options, userInputs);
                                }
                            }
                        }
                    }
                });

                // "Best Fit" (firstUserResult) already shows the user's current settings performance.
                // The optimization grid separately ranks all parameter combinations by SQN.
                var sortedResults = allCombinations
                    .OrderByDescending(r => r.Sqn)
                    .Take(MaxOptimisationResults)
                    .ToList();

                // Capture the top grid result for optimizedParamsMap
                if (sortedResults.Count > 0)
                {
                    var top = sortedResults[0];
                    // The key is "PresetKey/RuleName" of the top-ranked row only. The Params
                    // dictionary is copied so this entry does not share the row's dictionary.
                    optimizedParamsMap[$"{top.PresetKey}/{top.RuleName}"] = new(top.Params);
                }

                LoadingManager.HideModalLoading(loadingDialog);

                // Show results in the existing grid UI
                // Report the user's actual current setup for Best Fit (first candidate)
                AlgoSetupResults.ShowOptimisationGrid(
                    sortedResults,
                    firstIndicatorName ?? candidates.FirstOrDefault().indicatorName ?? "Unknown",
                    firstPreset   ?? candidates.FirstOrDefault().preset!,
                    firstUserResult,
                    firstUserInputs ?? new Dictionary<string, object>(),
                    owner, chart, options,
                    tuningRangesMap);
            }
            catch (Exception ex)
            {
                // This path also runs when ShowModalLoading itself failed, in which case
                // loadingDialog is still null.
                LoadingManager.HideModalLoading(loadingDialog);
                MessageBox.Show(owner, $"Error during best fit analysis: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs simulation using the indicator's ORIGINAL unmodified algorithm with the user's configured
        /// SettingsPanel values. BaseIndicator stays as-is (e.g. "MACD") and all tunable parameters are
        /// set to the user's current inputs, then mapped to normalised arg1..N via Fixed.
        /// </summary>
        public static async Task RunSimulationAsync(ChartWindow chart, Window owner, string indicatorName, string presetKey, AlgoSetupOptions? options)
        {
            options ??= new AlgoSetupOptions();
            LoadingDialog? loadingDialog = null;

            try
            {
                loadingDialog = LoadingManager.ShowModalLoading(owner, $"Running Simulation ({indicatorName})...");

                // Yield to the Dispatcher so the loading dialog renders before any heavy work begins.
                // All branches inside Task.Run are synchronous, so without this delay they complete
                // before WPF ever paints the dialog — causing it to flash and disappear.
                await Task.Delay(50);

                var bars = chart.Bars;

                var indicator = IndicatorDefinitions.GetIndicator(indicatorName)
                             ?? IndicatorDefinitions.GetOverlay(indicatorName);
                // An indicator or overlay without AlgoSetup support is rejected before any preset
                // lookup.
                if (indicator == null || !indicator.SupportsAlgoSetup)
                {
                    LoadingManager.HideModalLoading(loadingDialog);
                    MessageBox.Show(owner, $"Indicator '{indicatorName}' not found or does not support AlgoSetup.");
                    return;
                }

                var preset = indicator.SignalMethodPresets.FirstOrDefault(p =>
                    string.Equals(p.PresetKey, presetKey, StringComparison.OrdinalIgnoreCase));
                // Preset keys are compared ignoring case.
                if (preset == null)
                {
                    LoadingManager.HideModalLoading(loadingDialog);
                    MessageBox.Show(owner, $"Preset '{presetKey}' not found for {indicatorName}.");
                    return;
                }

                // Get user's current SettingsPanel values (NOT default)
                var userInputs = GetCurrentUserInputs(chart, indicatorName)!;

                // A null trade list means no rule matched or ran. The check after the task relies
                // on this to show "no results".
                var result = default((string, List<Backtest.Trade>));

                var firstRuleName = preset.RuleNames?.FirstOrDefault();
                // A preset without rule names cannot be simulated, so the run stops here.
                if (firstRuleName == null)
                {
                    LoadingManager.HideModalLoading(loadingDialog);
                    MessageBox.Show(owner, "No signal method rules defined for this preset.");
                    return;
                }

                bool isOverlay = IndicatorDefinitions.GetOverlay(indicatorName) != null;

                await Task.Run(() =>
                {
                    // CRITICAL: Clear cache every time Simulation button is clicked
                    // This ensures fresh calculations without cached data from previous parameter combinations
                    ParameterOptimizer.ClearIndicatorCache();

                    // Only the preset's first rule is simulated. Any further rule names are
                    // ignored here.
                    if (SignalMethodLibrary.IsMultiSeriesRule(firstRuleName))
                    {
                        // A multi-series rule without UsesAdaptiveRules on the preset leaves the
                        // result empty, so the user sees "Simulation produced no results."
                        if (SignalMethodLibrary.AllMultiSeries.TryGetValue(firstRuleName, out var msRule) && preset.UsesAdaptiveRules)
                            result = CalculateUserInputResultsMultiSeries(preset.PresetKey, indicatorName, preset, firstRuleName, msRule, bars, userInputs);
                    }
                    else
                    {
                        var rule = SignalMethodLibrary.GetSingleSeriesRule(firstRuleName, isOverlay);
                        if (rule != null)
                            result = CalculateUserInputResultsNew(preset.PresetKey, indicatorName, preset, firstRuleName, rule, bars, userInputs);
                    }
                    // Re-compute SQN from trades with TakeProfit/StopLoss applied so
                    // the displayed SQN matches what the parameter panel shows.
                    if (result.Item2 != null)
                    {
                        var filteredTrades = TradeFilter.Apply(result.Item2, options, bars);
                        // The result string's SQN is replaced so it reflects the filtered trades.
                        result = (ReplaceSqnInResultString(result.Item1, Metric.Sqn(filteredTrades)), filteredTrades);
                    }
                });

                // The dialog is hidden before results are shown so it cannot cover them.
                LoadingManager.HideModalLoading(loadingDialog);
                loadingDialog = null; // Mark as hidden so the catch doesn't hide it again

                // Reached when no rule matched the preset's first rule name.
                if (result.Item2 == null)
                {
                    MessageBox.Show(owner, "Simulation produced no results.");
                    return;
                }

                AlgoSetupResults.ShowSimulationResult(result, indicatorName, preset, userInputs, owner, chart, options);
            }
            catch (Exception ex)
            {
                // loadingDialog is null here if the dialog was already hidden or was never
                // created.
                LoadingManager.HideModalLoading(loadingDialog);
                MessageBox.Show(owner, $"Error during simulation: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Collects ALL parameter combinations (not just the best) for comprehensive stability analysis and optimization table
        /// Now uses parallel processing for 6-10x speed improvement
        /// </summary>
        private static void CollectAllParameters(
            ConcurrentBag<OptimiseResultRow> bag, 
            string presetKey, 
            string baseIndicator, 
            string ruleName, 
            BrivaNex.Models.SignalMethodPreset preset,
            List<MarketData> bars, 
            ISignalMethod rule, 
            List<ParamMeta> tunables, 
            Dictionary<string, object> fixedParams,
            string mainSeriesPlot,
            string combinePlots,
            AlgoSetupOptions options,
            Dictionary<string, object>? userInputs = null)
        {
            var paramCombinations = GenerateParameterCombinations(tunables);
            
            // Each combination runs independently and adds its row to the ConcurrentBag. Rows
            // therefore end up in no particular order.
            Parallel.ForEach(paramCombinations, new ParallelOptions 
            { 
                MaxDegreeOfParallelism = System.Environment.ProcessorCount 
            }, paramCombination =>
            {
                // Build parameter pack using new mixed method to preserve string values
                var paramPack = ParameterPackBuilder.BuildPackMixed(fixedParams, paramCombination);

                // Merge user's current settings (e.g. from the indicator's UI panel) so any
                // indicator args not captured by BuildPackMixed's mapping get their user-configured
                // values. Tunables in paramPack still take precedence.
                //
                // Note: the user's current panel settings already carry their own TP/SL (loaded
                // from disk at login), so we don't stamp options.TakeProfit/StopLoss in here —
                // doing so would override the user's panel values with whatever Auto-Setup's
                // split-test toggles defaulted to. The chart-level fallback for a user with no
                // saved settings (first login) is handled in BottomToolBar.LoadTradePlan and
                // BacktestEngine.BuildBacktestSnapshot.
                if (userInputs != null)
                {
                    // User settings only fill keys that the pack lacks. Tunable and fixed values
                    // already in the pack are never replaced by panel values.
                    foreach (var input in userInputs)
                    {
                        if (!paramPack.ContainsKey(input.Key))
                            paramPack[input.Key] = input.Value;
                    }
                }



                // Use new cache method with plot parameters
                var (_, trades) = ParameterOptimizer.RunViaRuleWithCacheMixed(baseIndicator, bars, rule, paramPack, mainSeriesPlot, combinePlots);
                
                // Apply TakeProfit/StopLoss filter — options-first, panel-fallback.
                trades = TradeFilter.Apply(trades, options, bars);

                // The SQN is taken after filtering, so grid rows and the baseline use the same
                // trade set.
                var sqn = Metric.Sqn(trades);

                // Store this combination's result
                var resultRow = new OptimiseResultRow
                {
                    PresetKey = presetKey,
                    Indicator = baseIndicator,
                    RuleName = ruleName,
                    Preset = preset,
                    Params = new Dictionary<string, int>(paramCombination),
                    Sqn = sqn,
                    Trades = trades,
                };
                
                bag.Add(resultRow);
            });
        }

        /// <summary>
        /// Collects all parameter combinations for multi-series rules
        /// </summary>
        private static void CollectAllParametersMultiSeries(
            ConcurrentBag<OptimiseResultRow> bag, 
            string presetKey, 
            string baseIndicator, 
            string ruleName, 
            BrivaNex.Models.SignalMethodPreset preset,
            List<MarketData> bars, 
            ISignalMethodMultiSeries rule, 
            List<ParamMeta> tunables, 
            Dictionary<string, object> fixedParams,
            string mainPlot,
            string upperPlot,
            string lowerPlot,
            AlgoSetupOptions options,
            Dictionary<string, object>? userInputs = null)
        {
            // Combinations are generated lazily and pulled by the parallel loop as it goes.
            var paramCombinations = GenerateParameterCombinations(tunables);

            Parallel.ForEach(paramCombinations, new ParallelOptions
            {
                MaxDegreeOfParallelism = System.Environment.ProcessorCount
            }, paramCombination =>
            {
                var paramPack = ParameterPackBuilder.BuildPackMixed(fixedParams, paramCombination);

                // Merge user's current settings (BuildPackMixed preserves strings)
                if (userInputs != null)
                {
                    foreach (var input in userInputs)
                    {
                        if (!paramPack.ContainsKey(input.Key))
                            paramPack[input.Key] = input.Value;
                    }
                }

                // Run and get the trades produced by this parameter combination 
                // (See note on single-series: we don't stamp user TP/SL from the UI spin boxes.)
                var (_, tradesRaw) = ParameterOptimizer.RunViaRuleMultiSeriesMixed(baseIndicator, bars, rule, paramPack, mainPlot, upperPlot, lowerPlot);

                // Apply TakeProfit/StopLoss filter — options-first, panel-fallback.
                var trades = TradeFilter.Apply(tradesRaw, options, bars);

                // Compute the SQN of this parameter combination 
                var sqn = Metric.Sqn(trades);

                // Store this combination's result
                bag.Add(new OptimiseResultRow
                {
                    PresetKey = presetKey,
                    Indicator = baseIndicator,
                    RuleName = ruleName,
                    Preset = preset,
                    Params = new Dictionary<string, int>(paramCombination),
                    Sqn = sqn,
                    Trades = trades,
                });
            });
        }


        /// <summary>
        /// Finds the parameter combination that produces the best SQN for the given indicator and rule.
        /// Uses parallel processing for 6-10x speed improvement with enhanced parallelism detection.
        /// </summary>
        private static (Dictionary<string, int> bestParams, double bestSqn, List<Backtest.Trade> bestTrades)
            FindBestParametersWithCaching_Prev(string baseIndicator, List<MarketData> bars, ISignalMethod rule, List<ParamMeta> tunables, Dictionary<string, int> fixedParams)
        {
            // Starting at double.MinValue means any real SQN beats it. If every combination yields
            // NaN, no comparison succeeds, and empty params, MinValue and an empty trade list are
            // returned.
            double bestSqn = double.MinValue;
            Dictionary<string, int> bestParams = new();
            List<Backtest.Trade> bestTrades = new();
            object lockObject = new object();

            // Parallel execution for parameter optimization with enhanced parallelism detection
            Parallel.ForEach(GenerateParameterCombinations(tunables), new ParallelOptions 
            { 
                MaxDegreeOfParallelism = System.Environment.ProcessorCount 
            }, paramCombination =>
            {
                var paramPack = ParameterPackBuilder.BuildPack(fixedParams, paramCombination);
                var (_, trades) = ParameterOptimizer.RunViaRuleWithCache(baseIndicator, bars, rule, paramPack);
                var sqn = Metric.Sqn(trades);

                // The best SQN, params and trades are updated together under one lock so the three
                // always belong to the same combination. On ties, the first one to take the lock
                // wins, which depends on thread scheduling.
                lock (lockObject)
                {
                    if (sqn > bestSqn)
                    {
                        bestSqn = sqn;
                        bestParams = new(paramCombination);
                        bestTrades = trades;
                    }
                }
            });

            return (bestParams, bestSqn, bestTrades);
        }

        /// <summary>
        /// Finds the parameter combination that produces the best SQN for the given indicator and rule.
        /// Uses parallel processing for 6-10x speed improvement with enhanced parallelism detection.
        /// </summary>
        private static (Dictionary<string, int> bestParams, double bestSqn, List<Backtest.Trade> bestTrades)
            FindBestParametersWithCaching(string baseIndicator, List<MarketData> bars, ISignalMethod rule, List<ParamMeta> tunables, Dictionary<string, object>? fixedParams,
                                          string mainSeriesPlot = "", string combinePlots = "", AlgoSetupOptions? options = null)
        {
            // A null fixedParams is treated as an empty dictionary when each pack is built below.
            double bestSqn = double.MinValue;
            Dictionary<string, int> bestParams = new();
            List<Backtest.Trade> bestTrades = new();
            object lockObject = new object();

            // CRITICAL: Cache is now shared from dictionary-setting phase (sequential execution)
            // No need to clear cache here - it was pre-calculated and cached before this call
            
            // Parallel execution for parameter optimization with enhanced parallelism detection
            System.Threading.Tasks.Parallel.ForEach(GenerateParameterCombinations(tunables), new ParallelOptions 
            { 
                MaxDegreeOfParallelism = System.Environment.ProcessorCount 
            }, paramCombination =>
            {
                // Build parameter pack using mixed method to preserve string values like "HA"
                var paramPack = ParameterPackBuilder.BuildPackMixed((fixedParams ?? new Dictionary<string, object>()!), paramCombination);

                // (User TP/SL are intentionally NOT injected into the backtest pack —
                //  the optimization pass runs raw algorithm signals and TradeFilter
                //  applies TP/SL post-hoc.)

                var (_, trades) = ParameterOptimizer.RunViaRuleWithCacheMixed(baseIndicator, bars, rule, paramPack, mainSeriesPlot, combinePlots);

                // Apply TakeProfit/StopLoss filter — options-first, panel-fallback.
                trades = TradeFilter.Apply(trades, options, bars);
                var sqn = Metric.Sqn(trades);

                // The lock keeps the best SQN, params and trades from the same combination. Ties
                // go to whichever thread takes the lock first.
                lock (lockObject)
                {
                    if (sqn > bestSqn)
                    {
                        bestSqn = sqn;
                        bestParams = new(paramCombination);
                        bestTrades = trades;
                    }
                }
            });

            return (bestParams, bestSqn, bestTrades);
        }
        
        /// <summary>
        /// Finds the best parameter combination for multi-series rules (e.g., Bollinger Baseline Bounce Bands)
        /// </summary>
        private static (Dictionary<string, int> bestParams, double bestSqn, List<Backtest.Trade> bestTrades)
            FindBestParametersMultiSeries(string baseIndicator, List<MarketData> bars, ISignalMethodMultiSeries rule, List<ParamMeta> tunables, Dictionary<string, object>? fixedParams,
                                          string mainPlot, string upperPlot, string lowerPlot, AlgoSetupOptions? options = null)
        {
            double bestSqn = double.MinValue;
            Dictionary<string, int> bestParams = new();
            List<Backtest.Trade> bestTrades = new();
            object lockObject = new object();

            // Parallel execution for parameter optimization with enhanced parallelism detection
            System.Threading.Tasks.Parallel.ForEach(GenerateParameterCombinations(tunables), new ParallelOptions 
            { 
                MaxDegreeOfParallelism = System.Environment.ProcessorCount 
            }, paramCombination =>
            {
                // Build parameter pack using mixed method to preserve string values like "HA" and plot parameters
                var paramPack = ParameterPackBuilder.BuildPackMixed((fixedParams ?? new Dictionary<string, object>()!), paramCombination);
                
                // (User TP/SL are intentionally NOT injected into the backtest pack —
                //  the optimization pass runs raw algorithm signals and TradeFilter
                //  applies TP/SL post-hoc.)

                var (_, trades) = ParameterOptimizer.RunViaRuleMultiSeriesMixed(baseIndicator, bars, rule, paramPack, mainPlot, upperPlot, lowerPlot);

                // Apply TakeProfit/StopLoss filter — options-first, panel-fallback.
                trades = TradeFilter.Apply(trades, options, bars);
                var sqn = Metric.Sqn(trades);

                // The same locking rule applies here: the three best values change together, and
                // ties are decided by thread timing.
                lock (lockObject)
                {
                    if (sqn > bestSqn)
                    {
                        bestSqn = sqn;
                        bestParams = new(paramCombination);
                        bestTrades = trades;
                    }
                }
            });

            return (bestParams, bestSqn, bestTrades);
        }

        /// <summary>
        /// Determines system capabilities and returns optimized parallel execution settings.
        /// Leaves one core free on systems with 2 or fewer cores, otherwise uses full CPU cores.
        /// </summary>
        private static (ParallelOptions options, TextBlock systemInfo) GetSystemOptimizedParallelism(int? maxThreads = null)
        {
            try
            {
                // Check if we're on a 2-core system
                bool isDualCore = System.Environment.ProcessorCount <= 2;
                
                // With 2 or fewer cores, ProcessorCount − 1 is used, but never less than 1: 2
                // cores give 1 thread and 1 core gives 1. More cores use all of them. An explicit
                // maxThreads is used as given.
                int threadsToUse;
                
                if (maxThreads.HasValue)
                {
                    threadsToUse = maxThreads.Value;
                }
                else if (isDualCore)
                {
                    // For 2-core systems, use 1 thread (leaving 1 core for UI responsiveness)
                    // If user has more cores, they're not on 2-core system
                    threadsToUse = Math.Max(1, System.Environment.ProcessorCount - 1);
                }
                else
                {
                    // Use ALL available CPU cores for multi-core systems
                    threadsToUse = System.Environment.ProcessorCount;
                }
                
                // Create system info TextBlock
                var systemInfo = new TextBlock
                {
                    Text = $"System: {System.Environment.ProcessorCount} cores\nUsing {threadsToUse} threads",
                    Margin = new Thickness(20, 0, 20, 10),
                    TextAlignment = TextAlignment.Center
                };
                
                // The chosen thread count goes into the returned options together with the text
                // describing it.
                return (new ParallelOptions { MaxDegreeOfParallelism = threadsToUse }, systemInfo);
            }
            catch (Exception ex)
            {
                // Fallback to safe defaults on any error - use ALL available cores
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = System.Environment.ProcessorCount };
                var systemInfo = new TextBlock
                {
                    Text = $"Using {System.Environment.ProcessorCount} threads",
                    Margin = new Thickness(20, 0, 20, 10),
                    TextAlignment = TextAlignment.Center
                };
                
                return (parallelOptions, systemInfo);
            }
        }

        /// <summary>
        /// Pre-calculates all unique indicator combinations to prime the cache before parallel execution.
        /// This eliminates duplicate indicator warnings during the optimization phase.
        /// </summary>
        private static void PreCalculateIndicator(string baseIndicator, List<MarketData> bars, Dictionary<string, object> indParams, string cacheKey)
        {
            // Create a temporary method and parameter pack to trigger the cache
            var tempMethod = new BrivaNex.AlgoSetup.Methods.OBOSMethod("Dummy", true, false);
            // Every parameter value goes through Convert.ToInt32. A non-numeric string throws, and
            // a double rounds half to even.
            var paramPack = indParams.ToDictionary(kv => kv.Key, kv => Convert.ToInt32(kv.Value));

            // This will pre-calculate and cache the indicator
            var (indicator, _) = ParameterOptimizer.RunViaRuleWithCache(baseIndicator, bars, tempMethod, paramPack);
        }

        /// <summary>
        /// Creates a unique cache key for an indicator with specific parameters.
        /// </summary>
        private static string CreateIndicatorCacheKey(string indicatorName, Dictionary<string, object> indParams)
        {
            // Sort parameters for consistent keys
            var sortedParams = indParams.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}");
            // Parameters are sorted by key so that the same set always gives the same key. For
            // example, "RSI" with Source=1 and Period=14 gives "RSI|Period=14|Source=1".
            return indicatorName + "|" + string.Join("|", sortedParams);
        }

        /// <summary>
        /// Gets unique indicator parameter combinations for pre-calculation.
        /// </summary>
        private static List<Dictionary<string, object>> GetUniqueIndicatorParams(
            List<ParamMeta> tunables,
            Dictionary<string, int> fixedParams,
            string baseIndicator)
        {
            // The first occurrence of each distinct parameter set decides its position in the
            // returned list.
            var uniqueParams = new List<Dictionary<string, object>>();
            var seenCombinations = new HashSet<string>();

            // Get allowed parameters for the base indicator
            var allowedParams = ParameterOptimizer.GetAllowed(baseIndicator);
            
            // Combinations that differ only in parameters the base indicator does not accept
            // collapse into one entry. For example, tunables Period 10–12 and Threshold 1–3, with
            // only Period allowed, give 3 entries instead of 9.
            foreach (var paramCombination in GenerateParameterCombinations(tunables))
            {
                // Build parameter pack
                var paramPack = ParameterPackBuilder.BuildPack(fixedParams, paramCombination);
                
                // Filter to only include parameters that the base indicator actually accepts
                var indParams = paramPack
                    .Where(kv => allowedParams.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => (object)kv.Value);
                
                // Create a string representation for deduplication
                var combinationKey = string.Join("|", indParams.OrderBy(kv => kv.Key)
                    .Select(kv => $"{kv.Key}={kv.Value}"));

                // HashSet.Add returns false for a key already seen, so each filtered parameter set
                // is kept once, in first-seen order.
                if (seenCombinations.Add(combinationKey))
                {
                    uniqueParams.Add(indParams);
                }
            }
            
            return uniqueParams;
        }

        /// <summary>
        /// Gets the current indicator settings that the user has configured in their SettingsPanel UI.
        /// This is the TRULY CORRECT approach: use the actual current SettingsPanel values, NOT DefaultSettings.
        /// This preserves user-modified values from SettingsPanel while still supporting strategy-specific parameter stripping.
        /// </summary>
        public static Dictionary<string, object> GetCurrentUserInputs(ChartWindow chart, string indicatorName)
        {
            try
            {
                // PRIORITY 1: Use the indicator's DefaultSettings, which AppState.UserToolSettings['indicators']
                // auto-loads directly from the JSON file's 'indicators' section.  This is the correct user
                // configuration as set up in tune.json.
                var indicatorFinal = ChartElementManager.Instance.GetIndicatorsForChart(chart)
                    .FirstOrDefault(ind => ind.Name == indicatorName);

                // The chart's own indicator instance is checked first, then an applied overlay
                // with the same name, then the registry entry. The first match wins. The returned
                // dictionary is a copy, so callers can add keys without touching the source.
                if (indicatorFinal != null && indicatorFinal.DefaultSettings != null)
                {
                    // Return the indicator's DefaultSettings which contains user-configured JSON values
                    // via AppState.UserToolSettings['indicators'] → IndicatorSettingsLoader.ApplyUserSettings()
                    return new Dictionary<string, object>(indicatorFinal.DefaultSettings);
                }

                // PRIORITY 2: Check if it's an overlay - ChartWindow.appliedOverlays stores user-modified OverlayData
                var overlay = chart.appliedOverlays?.FirstOrDefault(o => o.OverlayName == indicatorName);
                if (overlay != null && overlay.UserInputs != null)
                {
                    // Return the overlay's UserInputs which contain the user-modified SettingsPanel values
                    return new Dictionary<string, object>(overlay.UserInputs);
                }

                // PRIORITY 3: Fall back to DefaultSettings from the registry
                // This happens when the user hasn't loaded any JSON settings yet
                var registry = IndicatorDefinitions.GetIndicator(indicatorName)
                            ?? IndicatorDefinitions.GetOverlay(indicatorName);
                if (registry != null)
                {
                    // The copy keeps callers from changing the registry's defaults.
                    return new Dictionary<string, object>(registry.DefaultSettings);
                }
                
                // A name unknown to both the chart and the registry yields an empty dictionary.
                return new Dictionary<string, object>();
            }
            catch (Exception ex)
            {
                // Silent fallback to default settings
                var registry = IndicatorDefinitions.GetIndicator(indicatorName)
                            ?? IndicatorDefinitions.GetOverlay(indicatorName);
                // Unlike the other paths, this fallback returns the registry's own DefaultSettings
                // dictionary rather than a copy. It never returns null.
                return registry?.DefaultSettings ?? new Dictionary<string, object>();
            }
        }

        /// Generator method that yields parameter combinations one-by-one
        /// This avoids storing all combinations in memory, generating them on-demand
        private static IEnumerable<Dictionary<string, int>> GenerateParameterCombinations(List<ParamMeta> tunables)
        {
            // With no tunables, exactly one empty combination is yielded, so the rule still runs
            // once using only the fixed parameters and the user's inputs.
            if (tunables == null || tunables.Count == 0)
            {
                yield return new Dictionary<string, int>();
                yield break;
            }

            var parameterValues = new List<(string name, List<int> values)>();
            
            foreach (var meta in tunables)
            {
                // Values are built in ascending order from Min.
                var values = new List<int>();
                // Each tunable expands to Min, Min+Step, … up to and including Max. For example
                // Min 2, Max 9, Step 3 gives 2, 5, 8, and 9 is not reached. If Min is greater than
                // Max the list is empty, and because the combinations are a product, no
                // combination at all is produced for the whole set.
                for (int v = meta.Min; v <= meta.Max; v += meta.Step)
                {
                    values.Add(v);
                }
                parameterValues.Add((meta.Name, values));
            }

            // Generate combinations on-demand using yield return via recursive helper
            // Each complete combination is yielded individually, avoiding outer list storage
            foreach (var combination in GenerateCombinations(parameterValues, 0, new Dictionary<string, int>()))
            {
                yield return combination;
            }
        }
        
        /// Recursive helper that yields each completed combination immediately
        /// rather than storing it in an outer list
        private static IEnumerable<Dictionary<string, int>> GenerateCombinations(
            List<(string name, List<int> values)> parameterValues, 
            int currentIndex, 
            Dictionary<string, int> currentCombination)
        {
            // Combinations come out with the last tunable varying fastest. With A in [1,2] and B
            // in [10,15] the order is A1/B10, A1/B15, A2/B10, A2/B15. The count is the product of
            // the list lengths, here 2 × 2 = 4.
            if (currentIndex >= parameterValues.Count)
            {
                // Complete combination - yield a copy to avoid reference issues
                yield return new Dictionary<string, int>(currentCombination);
                yield break;
            }

            // Each recursion level handles one tunable, in the order given by the tunables list.
            var (paramName, values) = parameterValues[currentIndex];
            
            foreach (int value in values)
            {
                // This assignment replaces the previous value for this parameter in place. That is
                // why deeper levels always see the current value of every earlier parameter.
                currentCombination[paramName] = value;
                
                // Recursively generate combinations for remaining parameters
                foreach (var combo in GenerateCombinations(parameterValues, currentIndex + 1, currentCombination))
                {
                    yield return combo;
                }
            }
        }

        /// <summary>
        /// Calculates SQN results using the user's current tool settings instead of preset optimized parameters
        /// This ensures "User Input" shows results based on settings panel values, not preset groups
        /// </summary>
        private static (string resultString, List<Backtest.Trade> trades) CalculateUserInputResults(
            string key,
            BrivaNex.AlgoSetup.Models.IndicatorPreset preset,
            string ruleName,
            BrivaNex.AlgoSetup.Methods.ISignalMethod rule,
            List<MarketData> bars,
            Dictionary<string, object> userInputs)
        {
            // Convert user inputs to parameter dictionary
            var userParams = userInputs.ToDictionary(kv => kv.Key, kv => Convert.ToInt32(kv.Value));
            
            // Build parameter pack starting with fixed parameters, then apply user input parameters
            var paramPack = ParameterPackBuilder.BuildPack(preset.Fixed, userParams);

            // Calculate strategy using user's actual settings
            var trades = ParameterOptimizer.RunViaRule(
                preset.BaseIndicator, bars, rule, paramPack);
            
            // Calculate SQN from user's actual settings performance
            var sqn = Metric.Sqn(trades);
            
            // Format the result string to clearly indicate it's based on user input
            var userParamString = string.Join(", ", userParams.Select(kv => $"{kv.Key}={kv.Value}"));
            
            // Every user input value must convert to int, because Convert.ToInt32 above throws on
            // a non-numeric string.
            var resultString = $"[{preset.BaseIndicator}] {key}({preset.StyleHint})/{rule.Name} ? {userParamString}  " +
                              $"(SQN {sqn:0.0000})";
            
            return (resultString, trades);
        }

        /// <summary>
        /// Simplified: Calculate SQN using the user's stored JSON tool settings directly
        /// No complex parameter conversion - just use what's stored in the user's profile
        /// </summary>
        internal static (string resultString, List<Backtest.Trade> trades) CalculateUserInputResultsNew(
            string key,
            string baseIndicator,  // Added BaseIndicator parameter
            BrivaNex.Models.SignalMethodPreset preset,
            string ruleName,
            BrivaNex.AlgoSetup.Methods.ISignalMethod rule,
            List<MarketData> bars,
            Dictionary<string, object> userInputs)
        {
            // ALL user inputs flow through a single code path: BuildPackMixed as paramOverrides action 1.
            // That action has no length cap (unlike a fixed args[1]–args[10] whitelist) and routes each
            // value through NormalizeScalar. KEY INVARIANT: every UserInputs key passed in MUST be one
            // that chart.cs already mapped as a paramOverride — never raw-forward internal-expression keys
            // (Threshold, Factor, Multiplier, Scale, …) that chart.cs does not understand.

            // Single loop: split userInputs into ints (→ mapOverrides) vs non-ints (→ strOverrides).
            // Doubles and longs are converted to int; other values (e.g. enum strings) go to strOverrides.
            var mapOverrides = new Dictionary<string, int>();
            var strOverrides = new Dictionary<string, object>();
            // The user inputs are split by runtime type. int, double and long values become
            // numeric overrides, and everything else (strings, bools, enums) is kept aside. A
            // double goes through Math.Round, which rounds half to even: 2.5 becomes 2 and 3.5
            // becomes 4.
            foreach (var kv in userInputs)
            {
                if (kv.Value is int iv)
                    mapOverrides[kv.Key] = iv;
                else
                {
                    switch (kv.Value)
                    {
                        // A double is rounded half to even before the cast: 2.5 becomes 2.
                        case double dv: mapOverrides[kv.Key] = (int)Math.Round(dv); break;
                        // A long is cast straight to int without any range check.
                        case long lv:   mapOverrides[kv.Key] = (int)lv;              break;
                        default:        strOverrides[kv.Key] = kv.Value;              break;
                    }
                }
            }

            // Fixed defaults with Round+Clamp (int-semantics params go through the (int) cast).
            var paramPack = ParameterPackBuilder.BuildPackMixed(preset.Fixed, mapOverrides);
            // A non-numeric user value is only added when the pack has no such key yet. A string
            // already supplied by preset.Fixed therefore stays, while numeric user values were
            // passed to BuildPackMixed as overrides.
            foreach (var kv in strOverrides)
                if (!paramPack.ContainsKey(kv.Key)) paramPack[kv.Key] = kv.Value;

            var (_, trades) = ParameterOptimizer.RunViaRuleWithCacheMixed(
                baseIndicator, bars, rule, paramPack,
                preset.MainSeriesPlot,
                preset.CombinePlots
            );

            // Calculate SQN from user's actual settings performance
            var sqn = Metric.Sqn(trades);

            // Format the result string with the user's numeric parameters
            var userParamString = string.Join(", ", mapOverrides.Select(kv => $"{kv.Key}={kv.Value}"));

            var resultString = $"[{baseIndicator}] {key}({preset.StyleHint})/{rule.Name} ? {userParamString}  " +
                              $"(SQN {sqn:0.0000})";

            return (resultString, trades);
        }

        /// <summary>
        /// Calculates SQN results for multi-series rules (e.g., Bollinger Baseline Bounce Bands)
        /// using the user's CURRENT settings panel values with JSON configuration fallback.
        /// This is the multi-series version of CalculateUserInputResultsNew.
        /// </summary>
        internal static (string resultString, List<Backtest.Trade> trades) CalculateUserInputResultsMultiSeries(
            string key,
            string baseIndicator,
            BrivaNex.Models.SignalMethodPreset preset,
            string ruleName,
            BrivaNex.AlgoSetup.Methods.ISignalMethodMultiSeries rule,
            List<MarketData> bars,
            Dictionary<string, object> userInputs)
        {
            // ALL user inputs flow through a single code path: BuildPackMixed as paramOverrides action 1.
            // Same invariant as the single-series path: key sets must be chart.cs-accepted param names.

            // Single loop: split userInputs into ints (→ mapOverrides) vs non-ints (→ strOverrides).
            var mapOverrides = new Dictionary<string, int>();
            var strOverrides = new Dictionary<string, object>();
            // This split follows the same type rules as the single-series version. double values
            // are rounded half to even, long values are cast, and all other types are set aside as
            // non-numeric.
            foreach (var kv in userInputs)
            {
                if (kv.Value is int iv)
                    mapOverrides[kv.Key] = iv;
                else
                {
                    switch (kv.Value)
                    {
                        // A double is rounded half to even, so 2.5 becomes 2.
                        case double dv: mapOverrides[kv.Key] = (int)Math.Round(dv); break;
                        case long lv:   mapOverrides[kv.Key] = (int)lv;              break;
                        default:        strOverrides[kv.Key] = kv.Value;              break;
                    }
                }
            }

            var paramPack = ParameterPackBuilder.BuildPackMixed(preset.Fixed, mapOverrides);
            // As in the single-series version, non-numeric user values only fill keys that the
            // pack does not already hold.
            foreach (var kv in strOverrides)
                if (!paramPack.ContainsKey(kv.Key)) paramPack[kv.Key] = kv.Value;

            var (_, trades) = ParameterOptimizer.RunViaRuleMultiSeriesMixed(
                baseIndicator, bars, rule, paramPack,
                preset.MainPlot,
                preset.UpperBandPlot,
                preset.LowerBandPlot
            );

            // Calculate SQN from user's actual settings performance
            var sqn = Metric.Sqn(trades);

            // Format the result string with the user's numeric parameters
            var userParamString = string.Join(", ", mapOverrides.Select(kv => $"{kv.Key}={kv.Value}"));

            var resultString = $"[{baseIndicator}] {key}({preset.StyleHint})/{rule.Name} ? {userParamString}  " +
                              $"(SQN {sqn:0.0000})";

            return (resultString, trades);
        }

        /// <summary>
        /// Replaces the SQN value inside a result string (e.g. "[X] name ? params  (SQN 0.5200)")
        /// with a newly computed value, keeping all other formatting intact.
        /// </summary>
        private static string ReplaceSqnInResultString(string resultString, double newSqn)
        {
            // LastIndexOf is used so that only the final "(SQN …)" group is replaced, even if the
            // text before it happens to contain the same marker. For example, "[X] k(s)/r ? a=1
            // (SQN 0.5200)" with 1.23456 becomes "[X] k(s)/r ? a=1  (SQN 1.2346)". If either the
            // marker or the closing parenthesis is missing, the string is returned unchanged.
            int lastOpen = resultString.LastIndexOf("(SQN ");
            // Without the marker, the string is returned unchanged.
            if (lastOpen < 0) return resultString;
            int closeParen = resultString.IndexOf(')', lastOpen);
            // Without a closing parenthesis after the marker, the string is returned unchanged.
            if (closeParen < 0) return resultString;
            return resultString[..lastOpen]
                 + $"(SQN {newSqn:0.0000})"
                 + resultString[(closeParen + 1)..];
        }

        /// <summary>
        /// Runs a saved indicator/method parameter set against the given bars and opens the Report window.
        /// Saved parameters win; any missing settings come from the indicator's defaults.
        /// </summary>
        public static async Task ShowReportForSavedParamsAsync(string indicatorName, string methodName, Dictionary<string, int> parameters, List<MarketData> bars, Window owner)
        {
            // Fewer than 100 bars, or no bars at all, stops the report before any preset lookup or
            // dialog.
            if (bars == null || bars.Count < 100)
            {
                MessageBox.Show(owner, "Not enough bar data to generate report. Please select a chart with sufficient history.", "Insufficient Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both lookups use the method name as given.
            bool isMultiSeries = SignalMethodLibrary.IsMultiSeriesRule(methodName);
            bool isSingleSeries = SignalMethodLibrary.IsSingleSeriesRule(methodName);
            // The method must be known to one of the two rule libraries. Anything else cannot be
            // backtested through these paths.
            if (!isMultiSeries && !isSingleSeries)
            {
                MessageBox.Show(owner, "Report not available for directly-armed signals with custom rules.", "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Find the preset whose first rule is this method — main-panel indicators first, then overlays
            BrivaNex.Models.SignalMethodPreset? preset = null;
            // The name passed in is used unchanged as the base indicator for both the lookup and
            // the backtest.
            string baseIndicator = indicatorName;
            var indicator = IndicatorDefinitions.GetIndicator(indicatorName);
            if (indicator != null && indicator.SupportsAlgoSetup)
            {
                // A preset is matched only when the method is its first rule. A preset that lists
                // the method in a later position is not found. Main-panel definitions are searched
                // before overlays.
                preset = indicator.SignalMethodPresets.FirstOrDefault(p => p.RuleNames.Length != 0 && p.RuleNames[0] == methodName);
            }

            if (preset == null)
            {
                var overlay = IndicatorDefinitions.GetOverlay(indicatorName);
                // The overlay registry is only searched when no main-panel preset matched.
                if (overlay != null && overlay.SupportsAlgoSetup)
                {
                    preset = overlay.SignalMethodPresets.FirstOrDefault(p => p.RuleNames.Length != 0 && p.RuleNames[0] == methodName);
                }
            }

            // Both registries were searched without a match, so the report stops here.
            if (preset == null)
            {
                MessageBox.Show(owner, $"No AlgoSetup preset found for {indicatorName} / {methodName}", "Preset Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            LoadingDialog? loadingDialog = null;

            try
            {
                // The dialog is created inside the try so the catch can hide it on any failure.
                loadingDialog = LoadingManager.ShowModalLoading(owner, "Generating report...");

                // Yield to the Dispatcher so the loading dialog renders before the backtest starts.
                await Task.Delay(50);

                // Saved parameters first, then fill the gaps from the indicator's default settings
                var userInputs = parameters.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
                var definition = IndicatorDefinitions.GetIndicator(baseIndicator)
                              ?? IndicatorDefinitions.GetOverlay(baseIndicator);
                // A missing definition or null defaults leaves only the saved parameters.
                if (definition?.DefaultSettings != null)
                {
                    foreach (var setting in definition.DefaultSettings)
                    {
                        // Existing keys are skipped, so default values never replace saved ones.
                        if (!userInputs.ContainsKey(setting.Key))
                            userInputs[setting.Key] = setting.Value;
                    }
                }

                // The null trade list in this default marks that no rule ran. It is checked after
                // the task.
                var result = default((string, List<Backtest.Trade>));

                await Task.Run(() =>
                {
                    if (isMultiSeries)
                    {
                        // An unknown multi-series name leaves the result empty, which leads to the
                        // "no results" message below.
                        if (SignalMethodLibrary.AllMultiSeries.TryGetValue(methodName, out var msRule))
                            result = CalculateUserInputResultsMultiSeries(preset.PresetKey, baseIndicator, preset, methodName, msRule, bars, userInputs);
                    }
                    else
                    {
                        // The overlay flag depends only on whether the name exists in the overlay
                        // registry, even when the preset came from the main-panel definition.
                        bool isOverlay = IndicatorDefinitions.GetOverlay(baseIndicator) != null;
                        var rule = SignalMethodLibrary.GetSingleSeriesRule(methodName, isOverlay);
                        if (rule != null)
                            result = CalculateUserInputResultsNew(preset.PresetKey, baseIndicator, preset, methodName, rule, bars, userInputs);
                    }
                });

                // The dialog is hidden before results are shown so it cannot sit over the report
                // window.
                LoadingManager.HideModalLoading(loadingDialog);
                loadingDialog = null; // Mark as hidden so the catch doesn't hide it again

                // This is reached when the single-series lookup returns null or the multi-series
                // name is not registered.
                if (result.Item2 == null)
                {
                    MessageBox.Show(owner, "Could not generate report — rule execution returned no results.", "Report Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The report reuses the simulation result window, so it shows the same layout as a
                // simulation run.
                AlgoSetupResults.ShowSimulationResult(result, baseIndicator, preset, userInputs, owner, null!, null!);
            }
            catch (Exception ex)
            {
                LoadingManager.HideModalLoading(loadingDialog);
                // TargetSite can be null, for example for some rethrown or dynamic exceptions, so
                // the location falls back to a fixed text.
                string location = ex.TargetSite != null
                    ? ex.TargetSite.DeclaringType?.Name + "." + ex.TargetSite.Name
                    : "(unknown)";
                // The exception type and location are shown along with the message to make a
                // failed report easier to trace.
                MessageBox.Show(owner, $"Error generating report: {ex.GetType().Name} at {location}\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
