/*
 * Runs a best-fit analysis over the indicators and overlays applied to a chart, scoring each
 * preset's trading rules by SQN over the chart's bars. RunAllAsync shows a modal loading dialog
 * and gathers candidate presets. On a background task it first backtests the user's current inputs
 * for each rule, then sweeps every combination of the preset's tunable ranges through one of the
 * FindBestParameters methods. GenerateParameterCombinations expands those ranges lazily into a
 * cartesian product. The sweeps consume it in parallel and keep the highest SQN under a lock. The
 * ordered Optimized and UserInput rows, plus a map of winning parameters, go to the results
 * formatter once the dialog is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.BestFit.Models;
using BrivaNex.BestFit.Rules;
using BrivaNex.Controls;
using BrivaNex.Helpers;
using BrivaNex.Models;
namespace BrivaNex.BestFit
{
    /// <summary>
    /// Holds no static fields, so every method works on its arguments and locals. The only state
    /// shared during a sweep is the lock-guarded best-so-far values inside each FindBestParameters
    /// call.
    /// </summary>
    internal static class BestFitManager
    {
        /// <summary>
        /// Creates a WPF TextBlock and shows owned message boxes, so it expects to run on the UI
        /// thread, while the long loop goes to Task.Run. A failure in the user-input step is
        /// recorded per rule. Any other exception, including one thrown from an optimization sweep,
        /// ends the whole run in the outer catch, and no results window is opened.
        /// </summary>
        public static async Task RunAllAsync(ChartWindow chart, Window owner)
        {
            LoadingDialog loadingDialog = null;

            try
            {
                // Only the info text of the returned pair is read here, e.g. on 8 cores it reads
                // "System: 8 cores" and "Using 8 threads" under the title line.
                var sysInfo = GetSystemOptimizedParallelism();
                loadingDialog = LoadingManager.ShowModalLoading(owner,
                    $"Running Best Fit Analysis...\n{sysInfo.infoText.Text}");

                // Yields briefly so the UI thread can draw the dialog before candidate gathering
                // and the background task begin.
                await Task.Delay(50);

                // Both collections are read here on the UI thread, and the background loop works
                // on these captured references.
                var bars = chart.Bars;
                var applied = chart.AppliedIndicators;

                // Get candidates from the new centralized definitions
                var candidateUi = applied
                    .Select(name => IndicatorDefinitions.GetIndicator(name))
                    .Where(ind => ind != null && ind.SupportsBestFit)
                    .SelectMany(ind => ind.BestFitPresets.Select(preset => (preset.PresetKey, ind.Name, preset)));

                // Overlays are matched by OverlayName, and a null overlay list counts as none, so
                // then only indicators can supply candidates.
                var appliedOverlays = chart.appliedOverlays?.Select(o => o.OverlayName).ToList() ?? new List<string>();
                var candidateUi2 = appliedOverlays
                    .Select(name => IndicatorDefinitions.GetOverlay(name))
                    .Where(ovl => ovl != null && ovl.SupportsBestFit)
                    .SelectMany(ovl => ovl.BestFitPresets.Select(preset => (preset.PresetKey, ovl.Name, preset)));

                // Indicator candidates come first and overlay candidates after, and that order
                // carries into the results. Each tuple is (preset key, definition name, preset),
                // so one definition with two presets gives two entries.
                var candidates = candidateUi.ToList();
                candidates.AddRange(candidateUi2);

                // Reached when nothing applied supports best fit or every supporting definition
                // has no presets. The dialog is closed first so it does not sit over the message
                // box.
                if (candidates.Count == 0)
                {
                    LoadingManager.HideModalLoading(loadingDialog);
                    MessageBox.Show(owner, "No best-fit ranges defined for indicators on this chart.\n" +
                        "Look for indicators with 'BF' badge in the indicator selector.");
                    return;
                }

                // Rows in display order: for each preset and rule, an Optimized row followed by
                // that rule's UserInput row when one was recorded.
                var allResults = new List<(string UiKey, string ResultText, List<Backtest.Trade> Trades)>();
                
                // Track optimized parameters per preset and rule
                var optimizedParamsMap = new Dictionary<string, Dictionary<string, int>>();

                // The candidate loop is sequential, so allResults and optimizedParamsMap are
                // written only by this task. Parallelism happens inside the sweep methods, which
                // touch only their own locals.
                await Task.Run(() =>
                {
                    foreach (var (key, baseName, preset) in candidates)
                    {
                        // Called from the background task to show which preset key is being
                        // processed.
                        loadingDialog?.UpdateMessage($"Processing {key}...");

                        // STEP 1: Get current user inputs from chart's active indicator settings
                        var currentUserInputs = GetCurrentUserInputs(chart, baseName);

                        // Rebuilt for each candidate so that step 3 only ever matches user-input
                        // rows from the current preset.
                        var results = new List<(string RuleName, string ResultText, List<Backtest.Trade> Trades)>();

                        // Convert tunables to ParamMeta once
                        var tunables = preset.Tunables.Select(t => new ParamMeta(t.Name, t.Min, t.Max, t.Step))
                                                              .ToList();

                        // STEP 1: Calculate with user inputs (semi-optimal results)
                        if (currentUserInputs != null && currentUserInputs.Count > 0)
                        {
                            foreach (var ruleName in preset.RuleNames)
                            {
                                try
                                {
                                    // Multi-series rules live in a separate table and run only
                                    // when the preset opts into adaptive rules. Otherwise the rule
                                    // is skipped with no row at all, and step 2 applies the same
                                    // two conditions.
                                    if (RuleLibrary.IsMultiSeriesRule(ruleName))
                                    {
                                        if (!RuleLibrary.AllMultiSeries.TryGetValue(ruleName, out var multiRule)) continue;
                                        if (!preset.UsesAdaptiveRules) continue;

                                        var ur = CalculateUserInputResultsMultiSeries(key, baseName, preset, ruleName,
                                            multiRule, bars, currentUserInputs);
                                        results.Add((ruleName, ur.ResultText, ur.Trades));
                                    }
                                    else
                                    {
                                        if (!RuleLibrary.All.TryGetValue(ruleName, out var rule)) continue;

                                        var ur = CalculateUserInputResultsNew(key, baseName, preset, ruleName, rule, bars, currentUserInputs);
                                        results.Add((ruleName, ur.ResultText, ur.Trades));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The failure becomes a row with no trades for this rule only,
                                    // so other rules and the optimization step for this rule still
                                    // run.
                                    results.Add((ruleName, $"{key}({preset.StyleHint})/{ruleName} ? User inputs failed: {ex.Message}", new List<Backtest.Trade>()));
                                }
                            }
                        }

                        // STEP 2: Run optimization (creates "Optimized" results)
                        foreach (var ruleName in preset.RuleNames)
                        {
                            BestFitOptimizer.ClearIndicatorCache(); // Fresh cache for each rule

                            Dictionary<string, int> bestParams;
                            double bestSqn;
                            List<Backtest.Trade> bestTrades;

                            if (RuleLibrary.IsMultiSeriesRule(ruleName))
                            {
                                if (!RuleLibrary.AllMultiSeries.TryGetValue(ruleName, out var multiRule)) continue;
                                if (!preset.UsesAdaptiveRules) continue;

                                (bestParams, bestSqn, bestTrades) = FindBestParametersMultiSeries(baseName, bars,
                                    multiRule, tunables, preset.Fixed, preset.MainPlot, preset.UpperBandPlot,
                                    preset.LowerBandPlot);
                            }
                            else
                            {
                                // A rule name found in neither table yields neither an Optimized
                                // nor a UserInput row.
                                if (!RuleLibrary.All.TryGetValue(ruleName, out var rule)) continue;

                                (bestParams, bestSqn, bestTrades) = FindBestParametersWithCaching(baseName, bars, rule,
                                    tunables, preset.Fixed, preset.MainSeriesPlot, preset.CombinePlots);
                            }

                            // Lists only the tuned values, because bestParams never holds the
                            // preset's fixed values. With no tunables the list is empty and the
                            // SQN comes from a single run on the fixed values alone.
                            var paramText = string.Join(", ", bestParams.Select(kv => $"{kv.Key}={kv.Value}"));
                            var resultText = $"[{baseName}] {key}({preset.StyleHint})/{ruleName} ? {paramText}  " +
                                           $"(SQN {bestSqn:0.0000})";

                            // The map key is "presetKey/ruleName", so a later candidate with the
                            // same preset key and rule overwrites an earlier entry. A copy of
                            // bestParams is stored.
                            allResults.Add(("Optimized", resultText, bestTrades));
                            
                            // Store optimized parameters per preset and rule
                            optimizedParamsMap[$"{key}/{ruleName}"] = new Dictionary<string, int>(bestParams);

                            // STEP 3: Find USER INPUT result for this rule ONLY
                            var ruleUserInputResult = results.FirstOrDefault(ur => ur.RuleName == ruleName);
                            // A tuple with every field at its default means no user-input row
                            // exists for this rule, e.g. when the user inputs were empty or the
                            // rule failed a table lookup. Only the Optimized row is then added.
                            if (ruleUserInputResult != default)
                            {
                                allResults.Add(("UserInput", ruleUserInputResult.ResultText,
                                    ruleUserInputResult.Trades));
                            }
                        }
                    }
                });

                // Hidden before the results window opens so the two do not overlap.
                LoadingManager.HideModalLoading(loadingDialog);

                // Pass the optimized parameters map to the formatter
                AlgoSetup.AlgoSetupResults.ShowFormattedResults(allResults, owner, chart, optimizedParamsMap);
            }
            catch (Exception ex)
            {
                LoadingManager.HideModalLoading(loadingDialog);
                MessageBox.Show(owner, $"Error during best fit analysis: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static (Dictionary<string, int> bestParams, double bestSqn, List<Backtest.Trade> bestTrades)
            FindBestParametersWithCaching_Prev(
                string baseIndicator,
                List<MarketData> bars,
                IIndicatorRule rule,
                List<ParamMeta> tunables,
                Dictionary<string, int> fixedParams)
        {
            var bestSqn = double.MinValue;
            var bestParams = new Dictionary<string, int>();
            var bestTrades = new List<Backtest.Trade>();
            var lockObject = new object();

            var parameterCombinations = GenerateParameterCombinations(tunables);

            Parallel.ForEach(parameterCombinations, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                paramCombination =>
                {
                    var fullParams = ParameterPackBuilder.BuildPack(fixedParams, paramCombination);
                    var (_, trades) = BestFitOptimizer.RunViaRuleWithCache(baseIndicator, bars, rule, fullParams);
                    var sqn = Metric.Sqn(trades);

                    lock (lockObject)
                    {
                        if (sqn > bestSqn)
                        {
                            bestSqn = sqn;
                            bestParams = new Dictionary<string, int>(paramCombination);
                            bestTrades = trades;
                        }
                    }
                });

            return (bestParams, bestSqn, bestTrades);
        }

        /// <summary>
        /// Exhaustive search over the single-series path. Each tunable combination is merged with
        /// the fixed values into a mixed pack, backtested with the given main-series and
        /// combine-plot settings, and scored by SQN. A score wins only if it is strictly greater
        /// than the current best, so an equal score never replaces it. Because combinations finish
        /// in parallel order, which of several tied combinations wins can differ between runs. A
        /// NaN score never compares greater and so never becomes the best.
        /// </summary>
        private static (Dictionary<string, int> bestParams, double bestSqn, List<Backtest.Trade> bestTrades)
            FindBestParametersWithCaching(string baseIndicator, List<MarketData> bars, IIndicatorRule rule,
                List<ParamMeta> tunables, Dictionary<string, object> fixedParams, string mainSeriesPlot = "", string combinePlots = "")
        {
            var bestSqn = double.MinValue;
            var bestParams = new Dictionary<string, int>();
            var bestTrades = new List<Backtest.Trade>();
            // Keeps SQN, parameters and trades updated as one unit, so the returned triple always
            // describes the same combination.
            var lockObject = new object();

            var parameterCombinations = GenerateParameterCombinations(tunables);

            // Parallel.ForEach pulls combinations from the lazy enumerator in chunks rather than
            // building the whole product first. If the product is empty, nothing runs and the
            // method returns double.MinValue with empty parameters and no trades.
            Parallel.ForEach(parameterCombinations, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                paramCombination =>
                {
                    var fullParams = ParameterPackBuilder.BuildPackMixed(fixedParams, paramCombination);
                    var (_, trades) = BestFitOptimizer.RunViaRuleWithCacheMixed(baseIndicator, bars, rule, fullParams, mainSeriesPlot, combinePlots);
                    var sqn = Metric.Sqn(trades);

                    lock (lockObject)
                    {
                        if (sqn > bestSqn)
                        {
                            bestSqn = sqn;
                            // Stores only the tuned values, not the fixed ones merged into
                            // fullParams.
                            bestParams = new Dictionary<string, int>(paramCombination);
                            bestTrades = trades;
                        }
                    }
                });

            return (bestParams, bestSqn, bestTrades);
        }

        /// <summary>
        /// Same exhaustive, lock-guarded, strict-greater search as FindBestParametersWithCaching.
        /// The difference is that the rule reads three named plots (main, upper band, lower band)
        /// through the multi-series runner.
        /// </summary>
        private static (Dictionary<string, int> bestParams, double bestSqn, List<Backtest.Trade> bestTrades)
            FindBestParametersMultiSeries(string baseIndicator, List<MarketData> bars,
                IIndicatorRuleMultiSeries rule, List<ParamMeta> tunables,
                Dictionary<string, object> fixedParams, string mainPlot, string upperPlot, string lowerPlot)
        {
            var bestSqn = double.MinValue;
            var bestParams = new Dictionary<string, int>();
            var bestTrades = new List<Backtest.Trade>();
            var lockObject = new object();
            var parameterCombinations = GenerateParameterCombinations(tunables);

            Parallel.ForEach(parameterCombinations, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                paramCombination =>
                {
                    var fullParams = ParameterPackBuilder.BuildPackMixed(fixedParams, paramCombination);
                    var (_, trades) = BestFitOptimizer.RunViaRuleMultiSeriesMixed(
                        baseIndicator, bars, rule, fullParams, mainPlot, upperPlot, lowerPlot);
                    var sqn = Metric.Sqn(trades);

                    lock (lockObject)
                    {
                        if (sqn > bestSqn)
                        {
                            bestSqn = sqn;
                            bestParams = new Dictionary<string, int>(paramCombination);
                            bestTrades = trades;
                        }
                    }
                });

            return (bestParams, bestSqn, bestTrades);
        }

        /// <summary>
        /// Create optimal parallel options and system info text based on available system resources
        /// </summary>
        private static (ParallelOptions parallelOptions, TextBlock infoText) GetSystemOptimizedParallelism(int? maxThreads = null)
        {
            try
            {
                var processorCount = Environment.ProcessorCount;
                
                // Smart default: use all cores if highperformance, N-1 if lowperformance (leave one for system)  
                bool isLowPerformance = processorCount <= 2; // Consider dual-core as low-performance

                // For example, 8 cores give 8 threads and 2 cores give 1. A single core also gives
                // 1 because of the Math.Max floor. An explicit maxThreads value is used as given.
                int optimalThreads;
                if (maxThreads.HasValue)
                {
                    optimalThreads = maxThreads.Value;
                }
                else if (isLowPerformance)
                {
                    optimalThreads = Math.Max(1, processorCount - 1);
                }
                else
                {
                    optimalThreads = processorCount;
                }

                // A WPF element, so this method has to run on a thread that can create UI objects.
                // RunAllAsync reads only its Text.
                var infoText = new TextBlock
                {
                    Text = $"System: {processorCount} cores\nUsing {optimalThreads} threads",
                    Margin = new Thickness(20, 0, 20, 10),
                    TextAlignment = TextAlignment.Center
                };
                
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = optimalThreads
                };

                return (options, infoText);
            }
            catch (Exception)
            {
                // Fallback to basic parallelism if detection fails
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                };
                
                // The fallback text reports threads only, with no core count.
                var infoText = new TextBlock
                {
                    Text = $"Using {Environment.ProcessorCount} threads",
                    Margin = new Thickness(20, 0, 20, 10),
                    TextAlignment = TextAlignment.Center
                };

                return (options, infoText);
            }
        }

        /// <summary>
        /// Pre-calculate indicator to ensure it's cached for parameter optimization
        /// </summary>
        private static void PreCalculateIndicator(string baseIndicator, List<MarketData> bars, Dictionary<string, object> indParams, string cacheKey)
        {
            // This will trigger indicator calculation and caching
            var dummyRule = new OBOSRule("Dummy", true, false);
            var intParams = indParams.ToDictionary(kv => kv.Key, kv => Convert.ToInt32(kv.Value));

            // This call will cache the indicator calculation
            BestFitOptimizer.RunViaRuleWithCache(baseIndicator, bars, dummyRule, intParams);
        }

        /// <summary>
        /// Create a unique cache key based on indicator name and parameters
        /// </summary>
        private static string CreateIndicatorCacheKey(string indicatorName, Dictionary<string, object> indParams)
        {
            var paramStr = string.Join("|", indParams.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));
            return $"{indicatorName}|{paramStr}";
        }

        /// <summary>
        /// Get all unique indicator parameter combinations
        /// </summary>
        private static List<Dictionary<string, object>> GetUniqueIndicatorParams(List<ParamMeta> tunables,
            Dictionary<string, int> fixedParams, string baseIndicator)
        {
            var allowed = BestFitOptimizer.GetAllowed(baseIndicator);
            var uniqueParams = new HashSet<string>();
            var uniqueParamDicts = new List<Dictionary<string, object>>();

            // Generate all parameter combinations
            var combinations = GenerateParameterCombinations(tunables);

            foreach (var combo in combinations)
            {
                // Build full parameter pack
                var fullPack = ParameterPackBuilder.BuildPack(fixedParams, combo);

                // Filter only indicator parameters
                var indParams = fullPack
                    .Where(kv => allowed.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

                // Create unique key to avoid duplicates
                var paramKey = string.Join("|", indParams.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));

                if (uniqueParams.Add(paramKey))
                {
                    uniqueParamDicts.Add(indParams);
                }
            }

            return uniqueParamDicts;
        }

        /// <summary>
        /// Get current user inputs from chart's active indicator settings
        /// </summary>
        public static Dictionary<string, object> GetCurrentUserInputs(ChartWindow chart, string indicatorName)
        {
            try
            {
                // Lookup order: the chart's indicator element settings, then an applied overlay's
                // user inputs, then the definition defaults for an indicator, then those for an
                // overlay. The first hit wins, so an indicator and an overlay sharing a name
                // resolve to the indicator.
                var preferredPlotsForInd = ChartElementManager.Instance.GetIndicatorsForChart(chart).FirstOrDefault(ind => ind.Name == indicatorName);
                if (preferredPlotsForInd != null && preferredPlotsForInd.DefaultSettings != null)
                {
                    // Returned as a new dictionary, so adding or replacing keys in the result
                    // leaves the chart's stored settings unchanged.
                    return new Dictionary<string, object>(preferredPlotsForInd.DefaultSettings);
                }

                var preferredPlotsForOvl = chart.appliedOverlays?.FirstOrDefault(o => o.OverlayName == indicatorName);
                    
                if (preferredPlotsForOvl != null && preferredPlotsForOvl.UserInputs != null)
                {
                    return new Dictionary<string, object>(preferredPlotsForOvl.UserInputs);
                }

                // Try to get default settings from centralized indicator definitions
                var indicatorDef = IndicatorDefinitions.GetIndicator(indicatorName);
                // Reached when the chart holds no matching element. The user-input row then scores
                // the definition's default settings.
                if (indicatorDef != null) return new Dictionary<string, object>(indicatorDef.DefaultSettings);

                // Check if it's an overlay
                var overlayDef = IndicatorDefinitions.GetOverlay(indicatorName);
                // An empty result makes RunAllAsync skip the user-input step for this preset,
                // leaving only Optimized rows.
                if (overlayDef != null) return new Dictionary<string, object>(overlayDef.DefaultSettings);

                // Return empty dictionary if not found
                return new Dictionary<string, object>();
            }
            catch (Exception)
            {
                // Fallback: try to get from centralized definitions
                var indicatorDef = IndicatorDefinitions.GetIndicator(indicatorName) ?? 
                                  IndicatorDefinitions.GetOverlay(indicatorName);
                return indicatorDef?.DefaultSettings ?? new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Generate all possible parameter combinations from tunables (Memory-optimized)
        /// </summary>
        private static IEnumerable<Dictionary<string, int>> GenerateParameterCombinations(List<ParamMeta> tunables)
        {
            // With no tunables, one empty combination is yielded so the sweep still runs once on
            // the fixed values alone.
            if (tunables == null || tunables.Count == 0)
            {
                yield return new Dictionary<string, int>();
                yield break;
            }

            var parameterValues = new List<(string name, List<int> values)>();

            foreach (var tunable in tunables)
            {
                var values = new List<int>();
                // The range is inclusive and stepped from Min. Min 10, Max 20, Step 5 gives 10,
                // 15, 20, and Max 22 gives the same because 25 overshoots. A Min above Max gives
                // no values, which makes the whole product empty.
                for (int value = tunable.Min; value <= tunable.Max; value += tunable.Step)
                {
                    values.Add(value);
                }
                parameterValues.Add((tunable.Name, values));
            }

            // Generate combinations lazily
            foreach (var combination in GenerateCombinations(parameterValues, 0, new Dictionary<string, int>()))
            {
                // Yielding one combination at a time lets backtests start before later
                // combinations exist.
                yield return combination;
            }
        }

        /// <summary>
        /// A recursive cartesian product that fixes one tunable per depth and walks its values in
        /// order, so the last tunable changes fastest. With A in {1,2} and B in {5,6}, it yields
        /// A=1,B=5, then A=1,B=6, then A=2,B=5, then A=2,B=6. The count is the product of the value
        /// counts.
        /// </summary>
        private static IEnumerable<Dictionary<string, int>> GenerateCombinations(
            List<(string name, List<int> values)> parameterValues,
            int currentIndex,
            Dictionary<string, int> currentCombination)
        {
            if (currentIndex >= parameterValues.Count)
            {
                // One dictionary is reused and overwritten along the recursion, so each finished
                // combination is copied before it is handed out.
                yield return new Dictionary<string, int>(currentCombination);
                yield break;
            }

            var (name, values) = parameterValues[currentIndex];

            foreach (var value in values)
            {
                // Overwriting by name is enough, because deeper levels rewrite their own keys on
                // every pass.
                currentCombination[name] = value;

                foreach (var result in GenerateCombinations(parameterValues, currentIndex + 1, currentCombination))
                {
                    yield return result;
                }
            }
        }

        private static (string ResultText, List<Backtest.Trade> Trades) CalculateUserInputResults(
            string key, IndicatorPreset preset, string ruleName, IIndicatorRule rule, List<MarketData> bars,
            Dictionary<string, object> userInputs)
        {
            var intInputParams = userInputs.ToDictionary(kv => kv.Key, kv => Convert.ToInt32(kv.Value));
            var fullParams = ParameterPackBuilder.BuildPack(preset.Fixed, intInputParams);

            var trades = BestFitOptimizer.RunViaRule(preset.BaseIndicator, bars, rule, fullParams);
            var sqn = Metric.Sqn(trades);

            var paramText = string.Join(", ", intInputParams.Select(kv => $"{kv.Key}={kv.Value}"));
            var resultText = $"[{preset.BaseIndicator}] {key}({preset.StyleHint})/{rule.Name} ? {paramText}  " +
                           $"(SQN {sqn:0.0000})";

            return (resultText, trades);
        }

        /// <summary>
        /// Scores one backtest of the user's inputs through the same cached mixed runner and plot
        /// settings that the single-series sweep uses. The text format matches the Optimized row,
        /// so the two rows line up in the results.
        /// </summary>
        private static (string ResultText, List<Backtest.Trade> Trades) CalculateUserInputResultsNew(
            string key, string baseIndicator, BestFitPreset preset, string ruleName, IIndicatorRule rule, List<MarketData> bars,
            Dictionary<string, object> userInputs)
        {
            // User inputs go into the pack as set (text, fractions), over the preset's fixed
            // values on a shared key; the indicator reads them unchanged.
            var fullParams = new Dictionary<string, object>(preset.Fixed);
            foreach (var kv in userInputs) fullParams[kv.Key] = kv.Value;

            var (_, trades) = BestFitOptimizer.RunViaRuleWithCacheMixed(baseIndicator, bars, rule, fullParams, preset.MainSeriesPlot, preset.CombinePlots);
            var sqn = Metric.Sqn(trades);

            // Lists every user input, not only the tunable ones, so this row can show more keys
            // than the Optimized row for the same rule.
            var paramText = string.Join(", ", userInputs.Select(kv => $"{kv.Key}={kv.Value}"));
            var resultText = $"[{baseIndicator}] {key}({preset.StyleHint})/{rule.Name} ? {paramText}  " +
                           $"(SQN {sqn:0.0000})";

            return (resultText, trades);
        }

        /// <summary>
        /// Multi-series counterpart of CalculateUserInputResultsNew. User inputs take precedence
        /// over fixed values on a shared key, then one run goes through the multi-series runner
        /// with the preset's main, upper band and lower band plots.
        /// </summary>
        private static (string ResultText, List<Backtest.Trade> Trades) CalculateUserInputResultsMultiSeries(
            string key, string baseIndicator, BestFitPreset preset, string ruleName,
            IIndicatorRuleMultiSeries rule, List<MarketData> bars, Dictionary<string, object> userInputs)
        {
            var fullParams = new Dictionary<string, object>(preset.Fixed);
            foreach (var kv in userInputs) fullParams[kv.Key] = kv.Value;

            var (_, trades) = BestFitOptimizer.RunViaRuleMultiSeriesMixed(
                baseIndicator, bars, rule, fullParams, preset.MainPlot, preset.UpperBandPlot, preset.LowerBandPlot);
            // Scored with the same SQN metric as the multi-series sweep, so this row sits beside
            // the matching Optimized row.
            var sqn = Metric.Sqn(trades);

            var paramText = string.Join(", ", userInputs.Select(kv => $"{kv.Key}={kv.Value}"));
            var resultText = $"[{baseIndicator}] {key}({preset.StyleHint})/{rule.Name} ? {paramText}  " +
                             $"(SQN {sqn:0.0000})";

            return (resultText, trades);
        }
    }
}
