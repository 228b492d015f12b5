/*
 * Runs a walk-forward backtest. The bar list is cut into consecutive train/test slices, by months
 * or by day counts. Each train window is searched over every parameter combination the rule
 * defines, and the combination with the highest P&L is replayed on the following test window.
 * Indicators are computed over the full data set and then cut to each window, so values at a
 * window's start can rest on earlier bars. An open position is carried across windows: the test
 * window's end state becomes the next slice's inherited trade for training, and the training run's
 * end state in turn opens the next test window. Test-window entries and exits go into the shared
 * TestTrades list, each slice that gets through optimization adds one period result, and
 * cumulative P&L is computed once at the end.
 */
using BrivaNex.Backtest.WalkForward;
using BrivaNex.Backtest.WFO;
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrivaNex.Backtest.WalkForward
{
    /// <summary>
    /// Its only field is the optional progress sink; every run builds its own results, slices and
    /// position tracking in locals, so one instance can run several analyses one after another.
    /// </summary>
    public class WalkForwardAnalyzer
    {
        /// <summary>
        /// Optional sink for status text; when it is null, ReportProgress drops every message and
        /// the analysis itself runs the same way.
        /// </summary>
        private readonly IProgress<string> _progressReporter;

        /// <summary>
        /// Passing no reporter makes the analysis silent; nothing else in the class depends on it.
        /// </summary>
        public WalkForwardAnalyzer(IProgress<string> progressReporter = null)
        {
            _progressReporter = progressReporter;
        }

        /// <summary>
        /// Month-based walk-forward. For each slice from CreateMonthlySlices it filters the train
        /// and test bars, optimizes on train, replays the winner on test and records one
        /// WalkForwardPeriodResult. A slice with no train bars, no test bars or no optimization
        /// result is skipped without a period result, and the carried position is left untouched
        /// for the next slice. Test-window trades reach the caller through results.TestTrades.
        /// </summary>
        public WalkForwardResults RunAnalysis(
            IWfoIndicatorRule strategy,
            List<MarketData> data,
            DateTime startDate,
            DateTime endDate,
            int trainMonths,
            int testMonths,
            string symbolInfo = null,
            string compressionInfo = null,
            TimeSpan? entryTime = null,
            TimeSpan? exitTime = null)
        {
            // Report startup information
            ReportProgress($"Starting walk-forward analysis for {strategy.RuleName}");
            // Symbol and timeframe are only shown in messages; the timeframe appears only when a
            // symbol is also given.
            if (!string.IsNullOrEmpty(symbolInfo))
            {
                if (!string.IsNullOrEmpty(compressionInfo))
                {
                    ReportProgress($"Symbol: {symbolInfo} (Timeframe: {compressionInfo})");
                }
                else
                {
                    ReportProgress($"Symbol: {symbolInfo}");
                }
            }
            ReportProgress($"Date range: {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");
            ReportProgress($"Train/Test months: {trainMonths}/{testMonths}");

            // Default times if not provided
            entryTime ??= TimeSpan.Parse("09:30");
            // Missing times fall back to fixed defaults (entry 09:30 above, exit 15:00 here), so
            // the later .Value reads on these nullables cannot throw.
            exitTime ??= TimeSpan.Parse("15:00");

            // Create monthly slices
            var slices = WalkForwardSlicer.CreateMonthlySlices(data, startDate, endDate,
                                                                        trainMonths, testMonths);
            // Slice boundaries come from WalkForwardSlicer; every later filter compares bar dates
            // against them inclusively.
            ReportProgress($"Created {slices.Count} walk-forward slices");

            // Create results container
            var results = new WalkForwardResults
            {
                StrategyName = strategy.RuleName,
                AnalysisStartDate = startDate,
                AnalysisEndDate = endDate,
                TrainMonths = trainMonths,
                TestMonths = testMonths
            };
            
            // Track position state across test periods
            var currentPositionState = new PositionState { Position = 0, EntryPrice = 0 };

            // Process each slice
            for (int i = 0; i < slices.Count; i++)
            {
                // The loop index sets the 1-based PeriodIndex and the slice numbers in messages,
                // so skipped slices leave gaps in the numbering of PeriodResults.
                var slice = slices[i];
                ReportProgress($"Processing slice {i + 1}/{slices.Count}:");
                ReportProgress($"  Train: {slice.TrainStart:yyyy-MM-dd} to {slice.TrainEnd:yyyy-MM-dd}");
                ReportProgress($"  Test:  {slice.TestStart:yyyy-MM-dd} to {slice.TestEnd:yyyy-MM-dd}");

                // Get data for this slice
                var trainData = data.Where(d => d.DateTime.Date >= slice.TrainStart &&
                                                d.DateTime.Date <= slice.TrainEnd).OrderBy(d => d.DateTime).ToList();
                // Both windows are filtered by calendar date, inclusive at each end, so every
                // intraday bar on a boundary day belongs to the window. Sorting by DateTime
                // matters because the simulators walk bars by index and treat index 0 as the first
                // bar.
                var testData = data.Where(d => d.DateTime.Date >= slice.TestStart &&
                                               d.DateTime.Date <= slice.TestEnd).OrderBy(d => d.DateTime).ToList();

                // An empty train or test window skips the whole slice; currentPositionState keeps
                // its value, so an open position carries straight into the next slice.
                if (trainData.Count == 0 || testData.Count == 0)
                {
                    ReportProgress($"Skipping slice {i + 1} - insufficient data");
                    continue;
                }
                
                // Check for trade inheritance across periods
                InheritedTradeInfo inheritedTrade = null;
                // A nonzero carried position becomes an InheritedTradeInfo for training, dated at
                // the first train bar. Its PL starts at 0 and is later overwritten by the
                // optimizer with the winning combination's inherited P&L and close date. The same
                // object is stored as TrainInheritedTrade.
                if (currentPositionState.Position != 0)
                {
                    inheritedTrade = new InheritedTradeInfo
                    {
                        Position = currentPositionState,
                        InheritedDate = trainData.First().DateTime
                    };
                    inheritedTrade.PL = 0;
                    // Any nonzero position other than 1 is reported as Short; the price is the
                    // entry price carried in the state.
                    ReportProgress($"  Inherited position from previous test: {(currentPositionState.Position == 1 ? "Long" : "Short")} at ${currentPositionState.EntryPrice:F2}");
                }
                
                // Optimize parameters on train data using FULL dataset indicators (1-bar skip)
                ReportProgress($"Optimizing on {trainData.Count} training bars using full dataset indicators");
                // Each grid combination is run over trainData, with indicators computed on the
                // full data set and cut to the train bars. The call returns null when the grid is
                // empty or when every combination threw or failed slice validation.
                var optimizationResult = OptimizeParametersWithFullDatasetAndInheritance(
                     strategy, trainData, data, entryTime.Value, exitTime.Value, inheritedTrade);

                // A null result skips the period without touching currentPositionState, so the
                // same carried position is offered again to the next slice's training.
                if (optimizationResult == null)
                {
                    ReportProgress($"No valid parameters found for slice {i + 1}");
                    continue;
                }
                
                // Show top 5 optimization results for the first slice only
                if (i == 0)
                {
                    // The top-5 listing runs only when slice index 0 reaches this point; if the
                    // first slice was skipped, no later slice prints it.
                    var top5Results = optimizationResult.AllResults.OrderByDescending(r => r.Score).Take(5).ToList();
                    ReportProgress("=== TOP 5 OPTIMIZATION RESULTS FOR FIRST SLICE ===");
                    for (int resultIndex = 0; resultIndex < top5Results.Count; resultIndex++)
                    {
                        var result = top5Results[resultIndex];
                        // Parameters are shown as Key=Value pairs joined by commas, for example
                        // Fast=5, Slow=20.
                        var parameterStr = string.Join(", ", result.Parameters.Select(p => $"{p.Key}={p.Value}"));
                        ReportProgress($"#{resultIndex + 1}: {parameterStr}, P&L={result.ProfitLoss:F2}");
                    }
                    ReportProgress("================================================");
                }

                // Evaluate on test data with position continuity using FULL dataset indicators
                // Pass train data for first-bar inherited exit handling
                ReportProgress($"Testing on {testData.Count} test bars with position continuity");
                
                // Report the best parameters found and their performance
                var parameterString = string.Join(", ", optimizationResult.Parameters.Select(p => $"{p.Key}={p.Value}"));
                // The train P&L shown is the winner's total, inherited-trade P&L included.
                ReportProgress($"Best params: {parameterString}, Train P&L={optimizationResult.ProfitLoss:F2}");
                
                // Set up position state for test evaluation - ensure no null values
                var inheritedPosition = optimizationResult.FinalPositionState ?? new PositionState { Position = 0, EntryPrice = 0 };
                // The test window starts from where the winning training run ended, not from the
                // position that was carried into training; a null final state is read as flat.
                currentPositionState = inheritedPosition;
                
                // Only the winning parameters are replayed. Entries and exits are appended to
                // results.TestTrades and tagged with this period's index and test dates. trainData
                // is passed so that an inherited test position can take the last train close as
                // its entry price.
                var testResults = EvaluateParametersWithFullDatasetAndInheritance(
                    strategy, testData, data, optimizationResult.Parameters, entryTime.Value, exitTime.Value,
                    currentPositionState, results.TestTrades, i + 1, slice.TestStart, slice.TestEnd, trainData);
                
                // Update position state for next period
                currentPositionState = testResults.FinalPositionState ?? new PositionState { Position = 0, EntryPrice = 0 };

                // Create result object with proper separation
                var periodResult = new WalkForwardPeriodResult
                {
                    PeriodIndex = i + 1,
                    TrainStart = slice.TrainStart,
                    TrainEnd = slice.TrainEnd,
                    TestStart = slice.TestStart,
                    TestEnd = slice.TestEnd,
                    BestParameters = optimizationResult.Parameters,
                    TrainScore = optimizationResult.Score,
                    TrainProfitLoss = optimizationResult.ProfitLoss,
                    TrainTradeCount = optimizationResult.TradeCount,
                    TestScore = testResults.Score,
                    TestProfitLoss = testResults.ProfitLoss,
                    TestTradeCount = testResults.TradeCount,
                    AllTrainResults = optimizationResult.AllResults,
                    // Add inheritance fields
                    TrainInheritedTrade = inheritedTrade,
                    TrainInheritedPL = optimizationResult.InheritedPL,
                    TrainOptimizedPL = optimizationResult.OptimizedPL,
                    TestInheritedPL = testResults.InheritedPL,
                    TestOptimizedPL = testResults.OptimizedPL
                };

                // Only slices that got through optimization reach this line, so PeriodResults can
                // be shorter than the slice list. currentPositionState now holds the test window's
                // end state, which seeds the next slice's inherited trade.
                results.PeriodResults.Add(periodResult);
            }

            // Calculate cumulative results
            results.CalculateCumulativePL();

            // TotalTestProfitLoss is read after CalculateCumulativePL, which runs once over all
            // recorded periods.
            ReportProgress($"Walk-forward analysis complete. Total Test P&L: {results.TotalTestProfitLoss:F2}");

            // Results are returned even when every slice was skipped, in which case this run added
            // no period results.
            return results;
        }

        /// <summary>
        /// Day-count variant of RunAnalysis. Slices come from CreateDayCountSlices, and a slice may
        /// be forward-looking: it has a train window but no test bars yet. Such slices are still
        /// optimized and recorded, with zero test P&amp;L and trade count, and their best
        /// parameters are logged for the next period. Period results here carry train and test
        /// P&amp;L and trade counts but leave the score, the per-period result list and the
        /// inherited/optimized split fields at their defaults.
        /// </summary>
        public WalkForwardResults RunAnalysisWithDays(
            IWfoIndicatorRule strategy,
            List<MarketData> data,
            DateTime startDate,
            DateTime endDate,
            int trainDays,
            int testDays,
            string symbolInfo = null,
            string compressionInfo = null,
            TimeSpan? entryTime = null,
            TimeSpan? exitTime = null)
        {
            // Report startup information
            ReportProgress($"Starting walk-forward analysis for {strategy.RuleName}");
            if (!string.IsNullOrEmpty(symbolInfo))
            {
                if (!string.IsNullOrEmpty(compressionInfo))
                {
                    ReportProgress($"Symbol: {symbolInfo} (Timeframe: {compressionInfo})");
                }
                else
                {
                    ReportProgress($"Symbol: {symbolInfo}");
                }
            }
            ReportProgress($"Date range: {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");
            // Window lengths are reported in days, and the results store TrainDays/TestDays
            // instead of month counts.
            ReportProgress($"Train/Test days: {trainDays}/{testDays}");

            // Default times if not provided
            entryTime ??= TimeSpan.Parse("09:30");
            // These are the same defaults as the month-based run; the .Value reads further down
            // depend on them being set.
            exitTime ??= TimeSpan.Parse("15:00");

            // Create day-count slices with forward-looking nature
            var slices = WalkForwardSlicer.CreateDayCountSlices(data, startDate, endDate,
                                                                         trainDays, testDays);
            // The count includes any forward-looking slice, which is processed without a test
            // window.
            ReportProgress($"Created {slices.Count} walk-forward slices (day-based, no overlaps)");

            // Create results container
            var results = new WalkForwardResults
            {
                StrategyName = strategy.RuleName,
                AnalysisStartDate = startDate,
                AnalysisEndDate = endDate,
                TrainDays = trainDays,
                TestDays = testDays,
                PeriodResults = new List<WalkForwardPeriodResult>(),
                TestTrades = new List<TestTrade>()
            };
            
            // Track position state across test periods
            var currentPositionState = new PositionState { Position = 0, EntryPrice = 0 };

            // Process each slice
            for (int i = 0; i < slices.Count; i++)
            {
                // Forward-looking slices print no test dates because no test bars are read for
                // them, although their TestStart/TestEnd still go into the period result.
                var slice = slices[i];
                
                // Report with forward-looking indicator if applicable
                if (slice.IsForwardLooking)
                {
                    ReportProgress($"Processing slice {i + 1}/{slices.Count} [FORWARD-LOOKING]:");
                    ReportProgress($"  Train: {slice.TrainStart:yyyy-MM-dd} to {slice.TrainEnd:yyyy-MM-dd}");
                    ReportProgress($"  Test:  Awaiting future data (parameters ready for next period)");
                }
                else
                {
                    ReportProgress($"Processing slice {i + 1}/{slices.Count}:");
                    ReportProgress($"  Train: {slice.TrainStart:yyyy-MM-dd} to {slice.TrainEnd:yyyy-MM-dd}");
                    ReportProgress($"  Test:  {slice.TestStart:yyyy-MM-dd} to {slice.TestEnd:yyyy-MM-dd}");
                }

                // Get data for this slice
                var trainData = data.Where(d => d.DateTime.Date >= slice.TrainStart &&
                                                d.DateTime.Date <= slice.TrainEnd).OrderBy(d => d.DateTime).ToList();

                // Only an empty train window skips a slice at this point; the test window is
                // checked separately because a forward-looking slice has none.
                if (trainData.Count == 0)
                {
                    ReportProgress($"Skipping slice {i + 1} - insufficient train data");
                    continue;
                }

                // For forward-looking slices, test data may not exist yet
                List<MarketData> testData = null;
                // testData stays null for forward-looking slices, and every later use of it sits
                // behind the same IsForwardLooking check.
                if (!slice.IsForwardLooking)
                {
                    testData = data.Where(d => d.DateTime.Date >= slice.TestStart &&
                                               d.DateTime.Date <= slice.TestEnd).OrderBy(d => d.DateTime).ToList();

                    // A normal slice with no test bars is skipped before optimization, and the
                    // carried position stays as it was.
                    if (testData.Count == 0)
                    {
                        ReportProgress($"Skipping slice {i + 1} - insufficient test data");
                        continue;
                    }
                }
                
                // Check for trade inheritance across periods
                InheritedTradeInfo inheritedTrade = null;
                // Inheritance works as in the month-based loop. The carried position comes from
                // the last test window or, after a forward-looking slice, from that slice's
                // training run.
                if (currentPositionState.Position != 0)
                {
                    inheritedTrade = new InheritedTradeInfo
                    {
                        Position = currentPositionState,
                        InheritedDate = trainData.First().DateTime
                    };
                    inheritedTrade.PL = 0;
                    ReportProgress($"  Inherited position from previous test: {(currentPositionState.Position == 1 ? "Long" : "Short")} at ${currentPositionState.EntryPrice:F2}");
                }
                
                // Optimize parameters on train data using FULL dataset indicators (1-bar skip)
                ReportProgress($"Optimizing on {trainData.Count} training bars using full dataset indicators");
                var optimizationResult = OptimizeParametersWithFullDatasetAndInheritance(
                     strategy, trainData, data, entryTime.Value, exitTime.Value, inheritedTrade);

                if (optimizationResult == null)
                {
                    ReportProgress($"No valid parameters found for slice {i + 1}");
                    continue;
                }
                
                // Set up position state for test evaluation - ensure no null values
                var inheritedPosition = optimizationResult.FinalPositionState ?? new PositionState { Position = 0, EntryPrice = 0 };
                // This is assigned before the forward-looking check, so for a forward-looking
                // slice the training run's end state becomes the position carried into any later
                // slice.
                currentPositionState = inheritedPosition;

                // Only evaluate on test data if it exists (not forward-looking slice)
                ParameterSetResult testResults = null;
                // Test evaluation and the carry-over update run only for slices with test bars; a
                // forward-looking slice appends nothing to TestTrades.
                if (!slice.IsForwardLooking)
                {
                    // Evaluate on test data with position continuity using FULL dataset indicators
                    testResults = EvaluateParametersWithFullDatasetAndInheritance(
                        strategy, testData, data, optimizationResult.Parameters, entryTime.Value, exitTime.Value,
                        currentPositionState, results.TestTrades, i + 1, slice.TestStart, slice.TestEnd, trainData);
                    
                    // Update position state for next period
                    currentPositionState = testResults.FinalPositionState ?? new PositionState { Position = 0, EntryPrice = 0 };
                }

                // Create result object
                var periodResult = new WalkForwardPeriodResult
                {
                    PeriodIndex = i + 1,
                    TrainStart = slice.TrainStart,
                    TrainEnd = slice.TrainEnd,
                    TestStart = slice.TestStart,
                    TestEnd = slice.TestEnd,
                    BestParameters = optimizationResult.Parameters,
                    TrainProfitLoss = optimizationResult.ProfitLoss,
                    TestProfitLoss = testResults?.ProfitLoss ?? 0,
                    TrainTradeCount = optimizationResult.TradeCount,
                    TestTradeCount = testResults?.TradeCount ?? 0,
                    IsForwardLooking = slice.IsForwardLooking
                };

                // Forward-looking periods are recorded too, with IsForwardLooking set and a test
                // P&L and trade count of 0 through the null-coalescing above.
                results.PeriodResults.Add(periodResult);
                
                // Log computed optimal parameters for each slice
                ReportProgress($"  Train P&L: {optimizationResult.ProfitLoss:F2} ({optimizationResult.TradeCount} trades)");
                // In the else branch testResults is not null, because it is left null only for
                // forward-looking slices.
                if (slice.IsForwardLooking)
                {
                    var optimalParamsStr = string.Join(", ", optimizationResult.Parameters.Select(p => $"{p.Key}={p.Value}"));
                    ReportProgress($"  Parameters ready for next period: {optimalParamsStr}");
                }
                else
                {
                    ReportProgress($"  Test P&L: {testResults.ProfitLoss:F2} ({testResults.TradeCount} trades)");
                }
            }

            // Calculate cumulative results
            results.CalculateCumulativePL();

            ReportProgress($"Walk-forward analysis complete. Total Test P&L: {results.TotalTestProfitLoss:F2}");

            return results;
        }

        /// <summary>
        /// Plain grid search over the train bars alone. Indicators come from CalculateIndicators on
        /// trainData, so lookbacks cannot draw on bars before the window. P&amp;L comes from the
        /// rule's own SimulateProfitLoss with the entry and exit times. No final position or
        /// inherited trade is tracked. Returns null for an empty grid or when no combination
        /// finished without throwing.
        /// </summary>
        private OptimizationResult OptimizeParameters(
            IWfoIndicatorRule strategy,
            List<MarketData> trainData,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // Generate parameter combinations
            var parameterSets = GenerateParameterGrid(strategy.GetParameterDefinitions());

            // The grid is empty only when some definition produced no values; a rule with no
            // definitions still yields one empty parameter set.
            if (!parameterSets.Any())
            {
                return null;
            }

            // Try all parameter sets to find the best one
            var allResults = new List<ParameterSetResult>();
            // Parallel.ForEach runs combinations on several threads, so the shared list is
            // appended to only under this lock.
            var lockObj = new object();

            // Process all parameter sets using Parallel.ForEach with thread safety
            Parallel.ForEach(parameterSets, paramSet =>
            {
                // A combination whose indicator calculation, simulation or trade count throws is
                // dropped without any message and never appears in AllResults.
                try
                {
                    // Calculate indicators with this parameter set
                    var indicators = strategy.CalculateIndicators(trainData, paramSet);

                    // Evaluate this parameter set using the corrected simulation
                    var profitLoss = strategy.SimulateProfitLoss(trainData, indicators,
                                                                 paramSet, entryTime, exitTime);

                    // Simple scoring based purely on profit/loss
                    var score = profitLoss;

                    // Create the result object
                    var result = new ParameterSetResult
                    {
                        Parameters = new Dictionary<string, object>(paramSet),
                        Score = score,
                        ProfitLoss = profitLoss,
                        TradeCount = CountTrades(strategy, trainData, indicators, paramSet)
                    };
                    
                    // Thread-safe result storage
                    lock (lockObj)
                    {
                        allResults.Add(result);
                    }
                }
                catch (Exception ex)
                {
                    // Error processing parameter set
                }
            });

            // Reached when every combination threw.
            if (!allResults.Any())
            {
                return null;
            }

            // Find the best result based on score
            var bestResult = allResults.OrderByDescending(r => r.Score).First();

            // Ties on score go to the tied entry that comes first in allResults, and that order
            // depends on thread scheduling.
            return new OptimizationResult
            {
                Parameters = bestResult.Parameters,
                Score = bestResult.Score,
                ProfitLoss = bestResult.ProfitLoss,
                TradeCount = bestResult.TradeCount,
                AllResults = allResults
            };
        }

        /// <summary>
        /// Test replay without full-data indicators. Indicators come from testData alone, and a
        /// carried position is closed at the first bar's close with its gain added to the window
        /// total. Simulation then continues from bar 1. Through the ref parameters the caller gets
        /// back the position and entry price left open at the window's end, which are never booked
        /// here.
        /// </summary>
        private ParameterSetResult EvaluateParameters(
            IWfoIndicatorRule strategy,
            List<MarketData> testData,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime,
            ref int currentPosition,
            ref double entryPrice)
        {
            // Calculate indicators with these parameters
            var indicators = strategy.CalculateIndicators(testData, parameters);

            // Handle open position from previous period
            double inheritedTradeProfit = 0; // Track P&L from inherited position
            // Example: a long carried from 100 with a first close of 103 gives +3; a short from
            // 100 with the same close gives -3. A position value other than 1 or -1 falls into
            // neither branch and is left as it is.
            if (currentPosition != 0 && testData.Count > 0)
            {
                // Close any open position from previous period at the first bar
                if (currentPosition == 1) // Long position
                {
                    inheritedTradeProfit = testData[0].Close - entryPrice;
                    currentPosition = 0;
                }
                else if (currentPosition == -1) // Short position
                {
                    inheritedTradeProfit = entryPrice - testData[0].Close;
                    currentPosition = 0;
                }
            }

            // Simulate with position continuity
            var result = SimulateTradingWithContinuity(strategy, testData, indicators, parameters,
                                                       entryTime, exitTime, ref currentPosition, ref entryPrice);

            // Return including inherited trade P&L
            double totalProfit = inheritedTradeProfit + result;
            // TradeCount comes from a separate CountTrades pass that starts flat, so the closed
            // carried position is not counted.
            return new ParameterSetResult
            {
                Parameters = parameters,
                Score = totalProfit,
                ProfitLoss = totalProfit,
                TradeCount = CountTrades(strategy, testData, indicators, parameters)
            };
        }

        /// <summary>
        /// Bar-by-bar state machine. When flat, an entry signal opens at the bar's close. A long
        /// closes on ExitLong or EnterShort and a short on ExitShort or EnterLong, and an opposite
        /// entry flips straight into the new side at the same close. Only closed trades add to the
        /// returned total; whatever is open at the end stays in position and entryPrice for the
        /// caller.
        /// </summary>
        private double SimulateTradingWithContinuity(
                                        IWfoIndicatorRule strategy,
                                        List<MarketData> data,
                                        Dictionary<string, List<double?>> indicators,
                                        Dictionary<string, object> parameters,
                                        TimeSpan entryTime,
                                        TimeSpan exitTime,
                                        ref int position,
                                        ref double entryPrice)
        {
            double totalProfit = 0;

            // Starting at 1 leaves bar 0 to the caller, which in EvaluateParameters uses it to
            // close a carried position.
            for (int i = 1; i < data.Count; i++)
            {
                var bar = data[i];
                var signal = strategy.GenerateSignals(data, indicators, parameters, i);

                // No position, check for entry signals
                if (position == 0)
                {
                    // EnterLong takes precedence when both entry signals fire on the same bar.
                    if (signal.EnterLong)
                    {
                        position = 1;
                        entryPrice = bar.Close;
                    }
                    else if (signal.EnterShort)
                    {
                        position = -1;
                        entryPrice = bar.Close;
                    }
                }
                // In long position, check for exit signals
                else if (position == 1)
                {
                    // If we have an exit signal or a new entry signal
                    if (signal.ExitLong || signal.EnterShort)
                    {
                        // Calculate P&L: Exit Price - Entry Price for long position
                        totalProfit += bar.Close - entryPrice;

                        // Reset position if just exiting, or flip if entering short
                        position = signal.EnterShort ? -1 : 0;
                        // Example: a long from 100 with EnterShort at a close of 104 books +4 and
                        // opens a short at 104.
                        if (position == -1)
                        {
                            entryPrice = bar.Close;
                        }
                    }
                }
                // In short position, check for exit signals
                else if (position == -1)
                {
                    // If we have an exit signal or a new entry signal
                    if (signal.ExitShort || signal.EnterLong)
                    {
                        // Calculate P&L: Entry Price - Exit Price for short position
                        totalProfit += entryPrice - bar.Close;

                        // Reset position if just exiting, or flip if entering long
                        position = signal.EnterLong ? 1 : 0;
                        // Example: a short from 50 with EnterLong at a close of 47 books +3 and
                        // opens a long at 47.
                        if (position == 1)
                        {
                            entryPrice = bar.Close;
                        }
                    }
                }
            }

            return totalProfit;
        }
        /// <summary>
        /// Generates all combinations of parameter values for optimization
        /// </summary>
        private List<Dictionary<string, object>> GenerateParameterGrid(List<ParameterDefinition> definitions)
        {
            // First, generate all values for each parameter
            var valueSets = new List<List<KeyValuePair<string, object>>>();

            // Definitions are processed in the order given; that order sets the key order inside
            // each combination and the nesting of the product.
            foreach (var def in definitions)
            {
                var paramValues = new List<KeyValuePair<string, object>>();

                // An explicit value list takes precedence over ValueType and the min/max/step
                // range.
                if (def.UseValueList)
                {
                    foreach (var value in def.ValueList)
                    {
                        paramValues.Add(new KeyValuePair<string, object>(def.Name, value));
                    }
                }
                else if (def.ValueType == typeof(int))
                {
                    int min = Convert.ToInt32(def.MinValue);
                    int max = Convert.ToInt32(def.MaxValue);
                    int step = Convert.ToInt32(def.StepSize);

                    // The range includes max only when a step lands on it: min 5, max 15, step 5
                    // gives 5, 10, 15, while max 14 gives 5, 10. A min above max gives no values.
                    for (int val = min; val <= max; val += step)
                    {
                        paramValues.Add(new KeyValuePair<string, object>(def.Name, val));
                    }
                }
                else if (def.ValueType == typeof(double))
                {
                    double min = Convert.ToDouble(def.MinValue);
                    double max = Convert.ToDouble(def.MaxValue);
                    double step = Convert.ToDouble(def.StepSize);

                    // Values are built by repeated addition, so max is included only if the
                    // accumulated sum does not go past it; for example 0.5 to 1.5 with step 0.5
                    // gives 0.5, 1.0, 1.5.
                    for (double val = min; val <= max; val += step)
                    {
                        paramValues.Add(new KeyValuePair<string, object>(def.Name, val));
                    }
                }

                // A definition with no value list and a type that is neither int nor double adds
                // an empty list, and that makes the whole product empty. Two definitions with the
                // same name would make ToDictionary below throw while the grid is built.
                valueSets.Add(paramValues);
            }

            // Now create cartesian product of all parameter values
            var combinations = CartesianProduct(valueSets);

            // Convert to list of dictionaries
            return combinations.Select(combination =>
                combination.ToDictionary(kv => kv.Key, kv => kv.Value)
            ).ToList();
        }
        /// <summary>
        /// Cartesian product helper method
        /// </summary>
        private IEnumerable<IEnumerable<T>> CartesianProduct<T>(IEnumerable<IEnumerable<T>> sequences)
        {
            // The seed is one empty sequence. With no sequences, the product is a single empty
            // combination; any empty sequence makes the product empty.
            IEnumerable<IEnumerable<T>> emptyProduct = new IEnumerable<T>[] { Enumerable.Empty<T>() };
            // Each step pairs every partial combination with every item of the next sequence:
            // [1,2] then [a,b] gives (1,a), (1,b), (2,a), (2,b). The result is deferred until it
            // is enumerated.
            return sequences.Aggregate(
                emptyProduct,
                (accumulator, sequence) =>
                    from accseq in accumulator
                    from item in sequence
                    select accseq.Concat(new T[] { item }));
        }

        /// <summary>
        /// Counts the number of unique trades executed
        /// </summary>
        private int CountTrades(IWfoIndicatorRule strategy, List<MarketData> data,
                                Dictionary<string, List<double?>> indicators,
                                Dictionary<string, object> parameters)
        {
            // Counts entries taken from flat over bars 1 onward, always starting flat whatever
            // position is being carried. A long is cleared only by ExitLong and a short only by
            // ExitShort; an opposite entry while holding a position is not counted and does not
            // change the tracked side. GenerateSignals is called again for every bar.
            int tradeCount = 0;
            int position = 0;

            for (int i = 1; i < data.Count; i++)
            {
                var signal = strategy.GenerateSignals(data, indicators, parameters, i);

                // Count new entries
                if (position == 0 && (signal.EnterLong || signal.EnterShort))
                {
                    tradeCount++;
                    position = signal.EnterLong ? 1 : -1;
                    // The continue stops an exit signal on the entry bar from clearing the
                    // position just opened.
                    continue;
                }

                // Update position status
                if (position == 1 && signal.ExitLong)
                {
                    position = 0;
                }
                else if (position == -1 && signal.ExitShort)
                {
                    position = 0;
                }
            }

            return tradeCount;
        }

        /// <summary>
        /// Reports progress messages if a progress reporter is available
        /// </summary>
        private void ReportProgress(string message)
        {
            // With no reporter the null-conditional call does nothing, so messages are discarded.
            _progressReporter?.Report(message);
        }

        // Internal class for optimization results
        private class OptimizationResult
        {
            /// <summary>
            /// Winning parameter set; the full-dataset optimizers store a dictionary copied per
            /// combination.
            /// </summary>
            public Dictionary<string, object> Parameters { get; set; }
            public double Score { get; set; }
            public double ProfitLoss { get; set; }
            public int TradeCount { get; set; }
            /// <summary>
            /// Every combination that finished, in completion order rather than sorted.
            /// </summary>
            public List<ParameterSetResult> AllResults { get; set; }
            /// <summary>
            /// Only the full-dataset optimizers set this; callers treat a null here as flat.
            /// </summary>
            public PositionState FinalPositionState { get; set; } // Final position after train optimization
            public double InheritedPL { get; set; } // P&L from inherited trade
            public double OptimizedPL { get; set; } // P&L from optimized parameters
        }

        // Result of trade simulation with inheritance separation
        public class TradeSimulationResult
        {
            /// <summary>
            /// Both inheritance simulators fill this type, and in each of them TotalPL is
            /// InheritedPL plus OptimizedPL.
            /// </summary>
            public double InheritedPL { get; set; }
            public double OptimizedPL { get; set; }
            public double TotalPL { get; set; }
            /// <summary>
            /// Side and entry price that the next window starts from.
            /// </summary>
            public PositionState FinalPositionState { get; set; }
        }

        /// <summary>
        /// Optimizes parameters using full dataset indicators with warmup period validation (1-bar skip approach)
        /// Uses slicing to ensure indicators are properly calculated even for the first train date
        /// </summary>
        private OptimizationResult OptimizeParametersWithFullDataset(
            IWfoIndicatorRule strategy,
            List<MarketData> trainData,
            List<MarketData> fullData,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // Generate parameter combinations
            var parameterSets = GenerateParameterGrid(strategy.GetParameterDefinitions());

            // Full-dataset grid search without inheritance. Each combination computes indicators
            // over fullData and cuts them to the train bars, and any combination whose slice fails
            // validation is skipped. P&L and the final position come from the rule's
            // SimulateProfitLossWithoutFinalClose.
            if (!parameterSets.Any())
            {
                return null;
            }

            // Try all parameter sets to find the best one
            var allResults = new List<ParameterSetResult>();
            var lockObj = new object();
            
            // Track best result across all parameter sets for complete state info
            OptimizationResult bestOverall = null;

            // Process all parameter sets using Parallel.ForEach with thread safety
            Parallel.ForEach(parameterSets, paramSet =>
            {
                try
                {
                    // Calculate indicators for FULL dataset, then slice to training data
                    var fullIndicators = strategy.CalculateIndicatorsForFullDataset(fullData, paramSet);
                    // Indicators are computed once over fullData and then cut to the train bars,
                    // so values near the start of the window can rest on bars before it.
                    var indicators = IndicatorSlicer.SliceIndicators(fullIndicators, fullData, trainData);
                    
                    // Check if sliced indicators are valid (not all null/empty)
                    if (!IndicatorSlicer.ValidateSlice(indicators, trainData))
                    {
                        // Skip this parameter set - sliced indicators are invalid
                        return;
                    }

                    // Evaluate this parameter set using the full dataset simulation pattern
                    var result = strategy.SimulateProfitLossWithoutFinalClose(trainData, indicators,
                                                                             paramSet, entryTime, exitTime);

                    var profitLoss = result.ProfitLoss;
                    var score = profitLoss; // Simple scoring based purely on profit/loss
                    
                    // Create the result object
                    var paramResult = new ParameterSetResult
                    {
                        Parameters = new Dictionary<string, object>(paramSet),
                        Score = score,
                        ProfitLoss = result.ProfitLoss,
                        TradeCount = CountTrades(strategy, trainData, indicators, paramSet)
                    };
                    
                    // Thread-safe result storage
                    lock (lockObj)
                    {
                        // The best pick is updated inside the same lock as the list, so two
                        // threads cannot replace it at once. The strict > keeps the first finisher
                        // among equal scores.
                        allResults.Add(paramResult);
                        
                        // Track best result with complete state info
                        if (bestOverall == null || profitLoss > bestOverall.Score)
                        {
                            // AllResults is set here and set again before returning; both
                            // assignments refer to the same list.
                            bestOverall = new OptimizationResult
                            {
                                Parameters = new Dictionary<string, object>(paramSet),
                                Score = profitLoss,
                                ProfitLoss = result.ProfitLoss,
                                TradeCount = paramResult.TradeCount,
                                FinalPositionState = result.FinalPositionState, // Capture actual final state
                                AllResults = allResults
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Error processing parameter set
                }
            });

            // Null when every combination threw or failed slice validation.
            if (bestOverall == null)
            {
                return null;
            }
            
            bestOverall.AllResults = allResults;
            return bestOverall;
        }

        /// <summary>
        /// Evaluates parameters using full dataset indicators with position continuity and trade inheritance
        /// Uses slicing to ensure indicators are properly calculated for the test period
        /// </summary>
        private ParameterSetResult EvaluateParametersWithFullDataset(
            IWfoIndicatorRule strategy,
            List<MarketData> testData,
            List<MarketData> fullData,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime,
            ref int currentPosition,
            ref double entryPrice)
        {
            // Calculate indicators for FULL dataset, then slice to test period
            var fullIndicators = strategy.CalculateIndicatorsForFullDataset(fullData, parameters);
            // Test replay with full-data indicators cut to the test bars. A carried position is
            // closed at the first test bar's close and its entry price is reset to 0. Simulation
            // then resumes at bar 1, and whatever is open at the end goes back through the ref
            // parameters without being booked.
            var indicators = IndicatorSlicer.SliceIndicators(fullIndicators, fullData, testData);
            
            // Check if sliced indicators are valid
            if (!IndicatorSlicer.ValidateSlice(indicators, testData))
            {
                // A slice that fails validation yields a zero result and leaves the ref position
                // and entry price untouched.
                return new ParameterSetResult
                {
                    Parameters = parameters,
                    Score = 0,
                    ProfitLoss = 0,
                    TradeCount = 0
                };
            }

            // Handle open position from previous period with inheritance tracking
            double inheritedTradeProfit = 0;
            
            // Example: a long carried from 20 with a first close of 18 gives -2 and leaves the
            // window flat.
            if (currentPosition != 0 && testData.Count > 0)
            {
                // Close any open position from previous period at the first bar
                if (currentPosition == 1) // Long position
                {
                    inheritedTradeProfit = testData[0].Close - entryPrice;
                    currentPosition = 0; // Position closed at beginning of test
                    entryPrice = 0;
                }
                else if (currentPosition == -1) // Short position
                {
                    inheritedTradeProfit = entryPrice - testData[0].Close;
                    currentPosition = 0; // Position closed at beginning of test
                    entryPrice = 0;
                }
            }

            // Simulate with position continuity
            var testResult = SimulateTradingWithContinuity(strategy, testData, indicators, parameters,
                                                       entryTime, exitTime, ref currentPosition, ref entryPrice);

            // Return including inherited trade P&L
            double totalProfit = inheritedTradeProfit + testResult;
            return new ParameterSetResult
            {
                Parameters = parameters,
                Score = totalProfit,
                ProfitLoss = totalProfit,
                TradeCount = CountTrades(strategy, testData, indicators, parameters)
            };
        }

        /// <summary>
        /// Enhanced optimization with trade inheritance using full dataset approach
        /// </summary>
        private OptimizationResult OptimizeParametersWithFullDatasetAndInheritance(
            IWfoIndicatorRule strategy,
            List<MarketData> trainData,
            List<MarketData> fullData,
            TimeSpan entryTime,
            TimeSpan exitTime,
            InheritedTradeInfo inheritedTrade = null)
        {
            // Generate parameter combinations
            var parameterSets = GenerateParameterGrid(strategy.GetParameterDefinitions());

            // Grid search used by both analysis loops. For each combination, full-data indicators
            // are cut to the train bars and SimulateTrainingWithInheritedTrade replays the signals
            // from any inherited position. Inherited P&L, the remaining P&L and the final position
            // are kept separately. The winner's inherited-trade outcome is written back onto the
            // caller's inheritedTrade object.
            if (!parameterSets.Any())
            {
                return null;
            }

            // Try all parameter sets to find the best one
            var allResults = new List<ParameterSetResult>();
            var lockObj = new object();
            // Maps each result to the inherited-trade copy its run filled in, so the winner's PL
            // and ClosedDate can be copied back after the parallel loop; entries exist only when a
            // trade was inherited.
            var inheritedByResult = new Dictionary<ParameterSetResult, InheritedTradeInfo>();

            // Process all parameter sets using Parallel.ForEach with thread safety
            Parallel.ForEach(parameterSets, paramSet =>
            {
                try
                {
                    // Calculate indicators for FULL dataset, then slice to training data
                    var fullIndicators = strategy.CalculateIndicatorsForFullDataset(fullData, paramSet);
                    var indicators = IndicatorSlicer.SliceIndicators(fullIndicators, fullData, trainData);
                    
                    // Check if sliced indicators are valid
                    if (!IndicatorSlicer.ValidateSlice(indicators, trainData))
                    {
                        // Skip this parameter set - sliced indicators are invalid
                        return;
                    }

                    // Enhanced simulation with trade inheritance and P&L separation
                    var tradeCopy = inheritedTrade == null ? null : new InheritedTradeInfo
                    {
                        Position = inheritedTrade.Position,
                        InheritedDate = inheritedTrade.InheritedDate
                    };
                    // Each combination gets its own InheritedTradeInfo copy because the simulator
                    // writes PL and ClosedDate onto it; sharing the caller's object across threads
                    // would let runs overwrite each other. Position still refers to the same
                    // PositionState object, which the simulator only reads.
                    var tradeResult = SimulateTrainingWithInheritedTrade(strategy, trainData, indicators, paramSet,
                                                                        entryTime, exitTime, tradeCopy);

                    // The score is the total P&L, so an inherited trade closed at a loss counts
                    // against a combination just like its own trades do.
                    var profitLoss = tradeResult.TotalPL;
                    var score = profitLoss; // Simple scoring based purely on profit/loss

                    // Create the result object
                    var result = new ParameterSetResult
                    {
                        Parameters = new Dictionary<string, object>(paramSet),
                        Score = score,
                        ProfitLoss = profitLoss,
                        TradeCount = CountTrades(strategy, trainData, indicators, paramSet),
                        InheritedPL = tradeResult.InheritedPL,
                        OptimizedPL = tradeResult.OptimizedPL,
                        FinalPositionState = tradeResult.FinalPositionState // Capture actual final state
                    };
                    
                    // Thread-safe result storage
                    lock (lockObj)
                    {
                        allResults.Add(result);
                        if (tradeCopy != null) inheritedByResult[result] = tradeCopy;
                    }
                }
                catch (Exception ex)
                {
                    // Error processing parameter set
                }
            });

            // The empty grid has already returned by now, so this means every combination threw or
            // failed validation.
            if (!allResults.Any())
            {
                return null;
            }

            // Sort by score descending
            var sortedResults = allResults.OrderByDescending(r => r.Score).ToList();
            
            // Find the best result based on score (first one after sorting)
            var bestResult = sortedResults.First();

            // Ties on score keep the order in which results were added, and that order can vary
            // between runs. TryGetValue finds the copy filled in by the winning run; for example,
            // an inherited long from 100 that the winner closes at 98 leaves PL at -2 on the
            // caller's object.
            if (inheritedTrade != null && inheritedByResult.TryGetValue(bestResult, out var bestTrade))
            {
                inheritedTrade.PL = bestTrade.PL;
                inheritedTrade.ClosedDate = bestTrade.ClosedDate;
            }

            // FinalPositionState is the winner's end state, which both analysis loops use to open
            // the test window.
            return new OptimizationResult
            {
                Parameters = bestResult.Parameters,
                Score = bestResult.Score,
                ProfitLoss = bestResult.ProfitLoss,
                TradeCount = bestResult.TradeCount,
                AllResults = allResults,
                InheritedPL = bestResult.InheritedPL,
                OptimizedPL = bestResult.OptimizedPL,
                FinalPositionState = bestResult.FinalPositionState // Pass actual final state
            };
        }

        /// <summary>
        /// Enhanced evaluation with trade inheritance using full dataset approach
        /// </summary>
        private ParameterSetResult EvaluateParametersWithFullDatasetAndInheritance(
            IWfoIndicatorRule strategy,
            List<MarketData> testData,
            List<MarketData> fullData,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime,
            PositionState inheritedPosition = null,
            List<TestTrade> testTrades = null,
            int periodIndex = -1,
            DateTime periodStartDate = default,
            DateTime periodEndDate = default,
            List<MarketData> trainData = null)
        {
            // Calculate indicators for FULL dataset, then slice to test period
            var fullIndicators = strategy.CalculateIndicatorsForFullDataset(fullData, parameters);
            // Test replay used by both loops. Full-data indicators are cut to the test bars, and
            // SimulateTestingWithInheritedTrade runs the winning parameters from the position the
            // training run ended in, appending trades to testTrades when a list is given.
            var indicators = IndicatorSlicer.SliceIndicators(fullIndicators, fullData, testData);
            
            // Check if sliced indicators are valid
            if (!IndicatorSlicer.ValidateSlice(indicators, testData))
            {
                // A slice that fails validation returns zero P&L and a flat final state, so the
                // caller drops any carried position, and no trades are appended.
                return new ParameterSetResult
                {
                    Parameters = parameters,
                    Score = 0,
                    ProfitLoss = 0,
                    TradeCount = 0,
                    FinalPositionState = new PositionState { Position = 0, EntryPrice = 0 }
                };
            }

            // Enhanced simulation with trade inheritance and P&L separation
            var tradeResult = SimulateTestingWithInheritedTrade(strategy, testData, indicators, parameters,
                                                               entryTime, exitTime, inheritedPosition, 
                                                               testTrades, periodIndex, periodStartDate, periodEndDate, trainData);

            // Calculate trade count using the same indicators used for simulation
            int tradeCount = CountTrades(strategy, testData, indicators, parameters);

            // Return including inherited trade P&L
            return new ParameterSetResult
            {
                Parameters = parameters,
                Score = tradeResult.TotalPL,
                ProfitLoss = tradeResult.TotalPL,
                TradeCount = tradeCount,
                InheritedPL = tradeResult.InheritedPL,
                OptimizedPL = tradeResult.OptimizedPL,
                FinalPositionState = tradeResult.FinalPositionState
            };
        }

        /// <summary>
        /// Simulates training data including trade inheritance
        /// </summary>
        private TradeSimulationResult SimulateTrainingWithInheritedTrade(
            IWfoIndicatorRule strategy,
            List<MarketData> trainData,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime,
            InheritedTradeInfo inheritedTrade)
        {
            // Replays one combination over the train bars from an inherited position, splitting
            // P&L into the inherited trade and the trades opened here. The inherited trade closes
            // on the first bar, from index 1, that carries any of the four signals, or at the last
            // bar's close if none does. Its PL and ClosedDate are then written onto
            // inheritedTrade. A trade opened here and still open at the end is not booked and
            // comes back in FinalPositionState.
            double inheritedPL = 0; // P&L from inherited trade
            double optimizedPL = 0; // P&L from optimized parameters
            DateTime? tradeClosedDate = null;
            
            // Initialize position state from inherited trade
            int currentPosition = 0;
            double entryPrice = 0;
            
            // The callers build inheritedTrade only for a nonzero carried position; its Position
            // supplies both the side and the entry price.
            if (inheritedTrade != null)
            {
                currentPosition = inheritedTrade.Position.Position;
                entryPrice = inheritedTrade.Position.EntryPrice;
            }

            // True means no inherited trade is pending; with no inheritance it starts true and the
            // loop runs only the normal logic.
            bool inheritedTradInitialized = inheritedTrade == null;
            
            // Bar 0 produces no signal, so an inherited trade can close at bar 1 at the earliest.
            for (int i = 1; i < trainData.Count; i++)
            {
                var bar = trainData[i];
                var signal = strategy.GenerateSignals(trainData, indicators, parameters, i);

                // Check for inherited trade exit signals first
                if (!inheritedTradInitialized)
                {
                    // Any signal closes the inherited trade, even an entry on the same side.
                    // Example: an inherited long from 100 with the first signal at a close of 103
                    // gives inheritedPL +3. The normal logic below then runs on the same bar from
                    // flat, so an entry signal there opens a new trade at 103. Any side other than
                    // 1 is priced as a short.
                    if (signal.EnterLong || signal.EnterShort || signal.ExitLong || signal.ExitShort)
                    {
                        // Force exit the inherited trade at this signal
                        inheritedPL = currentPosition == 1 ? bar.Close - entryPrice : entryPrice - bar.Close;
                        tradeClosedDate = bar.DateTime;
                        inheritedTradInitialized = true;
                        currentPosition = 0;
                        entryPrice = 0;
                    }
                }

                // Normal trading logic
                if (currentPosition == 0)
                {
                    if (signal.EnterLong)
                    {
                        currentPosition = 1;
                        entryPrice = bar.Close;
                    }
                    else if (signal.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = bar.Close;
                    }
                }
                else if (currentPosition == 1)
                {
                    if (signal.ExitLong || signal.EnterShort)
                    {
                        // Closing or flipping books only into optimizedPL; a flip reopens at the
                        // same close.
                        optimizedPL += bar.Close - entryPrice;
                        currentPosition = signal.EnterShort ? -1 : 0;
                        if (currentPosition == -1)
                        {
                            entryPrice = bar.Close;
                        }
                    }
                }
                else if (currentPosition == -1)
                {
                    if (signal.ExitShort || signal.EnterLong)
                    {
                        optimizedPL += entryPrice - bar.Close;
                        currentPosition = signal.EnterLong ? 1 : 0;
                        if (currentPosition == 1)
                        {
                            entryPrice = bar.Close;
                        }
                    }
                }
            }
            
            // At the end of training, force exit any open position
            if (!inheritedTradInitialized && inheritedTrade != null)
            {
                // Reached only when the inherited trade saw no signal at all, including when there
                // is a single train bar. It is closed at the last train close, so an inherited
                // short from 40 with a last close of 42 gives -2, and the final state becomes
                // flat.
                var forceExitBar = trainData.Last();
                inheritedPL = currentPosition == 1 ? forceExitBar.Close - entryPrice : entryPrice - forceExitBar.Close;
                tradeClosedDate = forceExitBar.DateTime;
                currentPosition = 0;
                entryPrice = 0;
            }
            
            // Update inherited trade info
            if (inheritedTrade != null)
            {
                // Written even when the trade closed inside the loop, so the copy always reflects
                // this run's outcome.
                inheritedTrade.PL = inheritedPL;
                inheritedTrade.ClosedDate = tradeClosedDate;
            }
            
            // The optimizer uses TotalPL as this combination's score.
            return new TradeSimulationResult
            {
                InheritedPL = inheritedPL,
                OptimizedPL = optimizedPL,
                TotalPL = inheritedPL + optimizedPL,
                FinalPositionState = new PositionState { Position = currentPosition, EntryPrice = entryPrice }
            };
        }

        /// <summary>
        /// Simulates testing data including position inheritance
        /// </summary>
        private TradeSimulationResult SimulateTestingWithInheritedTrade(
            IWfoIndicatorRule strategy,
            List<MarketData> testData,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime,
            PositionState inheritedPosition,
            List<TestTrade> testTrades = null,
            int periodIndex = -1,
            DateTime periodStartDate = default,
            DateTime periodEndDate = default,
            List<MarketData> trainData = null) // Train data for the inherited entry price
        {
            // Replays the chosen parameters over the test bars and logs each entry and exit to
            // testTrades when a list is given. A carried position is re-entered at the first test
            // bar, priced at the last train close, and is closed by the first opposing signal; its
            // P&L is kept in inheritedPL, and all other trades go to optimizedPL. A position still
            // open at the end is booked at the last close but stays open in the returned state,
            // re-priced at that close.
            double inheritedPL = 0; // P&L from inherited position
            double optimizedPL = 0; // P&L from optimized parameters in test
            
            // Track current position - carry forward from previous periods
            int currentPosition = 0;
            double entryPrice = 0;
            // Starts true so that, with no inherited position, the loop goes straight to the
            // normal logic.
            bool inheritedTradeExited = true;
            double actualInheritedEntryPrice = 0; // Train close used as entry price for inherited trades
            
            // Log inherited position entry if a position was inherited
            if (inheritedPosition != null && inheritedPosition.Position != 0 && testData.Count > 0)
            {
                // Set only for a nonzero carried position with at least one test bar; otherwise
                // the window starts flat and the carried position is dropped.
                inheritedTradeExited = false;
                currentPosition = inheritedPosition.Position;
                
                // Use train close as actual inherited entry price
                if (trainData != null && trainData.Count > 0)
                {
                    // The carried EntryPrice is replaced by the last train close, so inherited P&L
                    // in the test window measures only moves after training ended. Example: a long
                    // carried from 90, a last train close of 95 and a first exit at 97 give +2,
                    // not +7.
                    actualInheritedEntryPrice = trainData.Last().Close;
                }
                else
                {
                    // Fallback to carried entry price if no train data
                    actualInheritedEntryPrice = inheritedPosition.EntryPrice;
                }
                // entryPrice mirrors the inherited price so the end-of-window booking sees the
                // same value if the trade is still open.
                entryPrice = actualInheritedEntryPrice;
                
                if (testTrades != null)
                {
                    string inheritedEntryType = currentPosition == 1 ? "Long Entry" : "Short Entry";
                    
                    // The inherited entry is logged at the first test bar's time with zero P&L and
                    // the inherited price.
                    testTrades.Add(new TestTrade
                    {
                        PeriodIndex = periodIndex,
                        PeriodStartDate = periodStartDate,
                        PeriodEndDate = periodEndDate,
                        TradeType = inheritedEntryType,
                        TradeDate = testData[0].DateTime,
                        Price = actualInheritedEntryPrice,
                        PL = 0,
                        Notes = "Inherited",
                        PeriodParameters = new Dictionary<string, object>(parameters)
                    });
                }
            }

            // Simulate test period with continuity
            for (int i = 1; i < testData.Count; i++)
            {
                var bar = testData[i];
                var signal = strategy.GenerateSignals(testData, indicators, parameters, i);

                // Check for inherited trade exit on first signal
                if (!inheritedTradeExited && currentPosition != 0)
                {
                    // Check if strategy generates an exit signal for the inherited position
                    bool shouldExitInherited = false;
                    string inheritedExitType = "";
                    
                    if (currentPosition == 1) // Carried over long from previous test
                    {
                        // Unlike training, only an opposing signal closes the inherited trade
                        // here: ExitLong or EnterShort for a long, ExitShort or EnterLong for a
                        // short.
                        if (signal.ExitLong || signal.EnterShort)
                        {
                            shouldExitInherited = true;
                            inheritedExitType = "Long Exit";
                        }
                    }
                    else if (currentPosition == -1) // Carried over short from previous test
                    {
                        if (signal.ExitShort || signal.EnterLong)
                        {
                            shouldExitInherited = true;
                            inheritedExitType = "Short Exit";
                        }
                    }
                    
                    if (shouldExitInherited)
                    {
                        // Calculate inherited P&L from the inherited entry price
                        double exitPL;
                        if (currentPosition == 1)
                        {
                            exitPL = bar.Close - actualInheritedEntryPrice;
                        }
                        else
                        {
                            exitPL = actualInheritedEntryPrice - bar.Close;
                        }
                        
                        // Assigned rather than added, because at most one inherited trade is
                        // closed per window.
                        inheritedPL = exitPL; // Set inherited P&L directly, not additive
                        
                        if (testTrades != null)
                        {
                            testTrades.Add(new TestTrade
                            {
                                PeriodIndex = periodIndex,
                                PeriodStartDate = periodStartDate,
                                PeriodEndDate = periodEndDate,
                                TradeType = inheritedExitType,
                                TradeDate = bar.DateTime,
                                Price = bar.Close,
                                PL = exitPL,
                                Notes = "Inherited",
                                PeriodParameters = new Dictionary<string, object>(parameters)
                            });
                        }
                        
                        // Mark as exited
                        inheritedTradeExited = true;
                        
                        // If the exit signal was EnterShort (flip from long to short), immediately start new short position
                        if (signal.EnterShort && currentPosition == 1)
                        {
                            // When the closing signal was EnterShort, the long flips to a short at
                            // the same close, and the branch below mirrors this for EnterLong. The
                            // new position is a normal trade whose later close goes to
                            // optimizedPL.
                            currentPosition = -1;
                            entryPrice = bar.Close;
                            
                            if (testTrades != null)
                            {
                                    testTrades.Add(new TestTrade
                                {
                                    PeriodIndex = periodIndex,
                                    PeriodStartDate = periodStartDate,
                                    PeriodEndDate = periodEndDate,
                                    TradeType = "Short Entry",
                                    TradeDate = bar.DateTime,
                                    Price = bar.Close,
                                    PL = 0,
                                    Notes = "",
                                    PeriodParameters = new Dictionary<string, object>(parameters)
                                });
                            }
                        }
                        // If the exit signal was EnterLong (flip from short to long), immediately start new long position
                        else if (signal.EnterLong && currentPosition == -1)
                        {
                            currentPosition = 1;
                            entryPrice = bar.Close;
                            
                            if (testTrades != null)
                            {
                                    testTrades.Add(new TestTrade
                                {
                                    PeriodIndex = periodIndex,
                                    PeriodStartDate = periodStartDate,
                                    PeriodEndDate = periodEndDate,
                                    TradeType = "Long Entry",
                                    TradeDate = bar.DateTime,
                                    Price = bar.Close,
                                    PL = 0,
                                    Notes = "",
                                    PeriodParameters = new Dictionary<string, object>(parameters)
                                });
                            }
                        }
                        // Otherwise go flat
                        else
                        {
                            currentPosition = 0;
                            entryPrice = 0;
                        }
                        // Skipping the normal logic keeps the same signal from being acted on
                        // twice on this bar.
                        continue; // Skip normal position processing
                    }
                }
                
                // Normal position logic (either no inherited trade or inherited already exited)
                if (currentPosition == 0)
                {
                    // EnterLong takes precedence when both entry signals fire on one bar.
                    if (signal.EnterLong)
                    {
                        currentPosition = 1;
                        entryPrice = bar.Close;
                        
                        if (testTrades != null)
                        {
                                testTrades.Add(new TestTrade
                            {
                                PeriodIndex = periodIndex,
                                PeriodStartDate = periodStartDate,
                                PeriodEndDate = periodEndDate,
                                TradeType = "Long Entry",
                                TradeDate = bar.DateTime,
                                Price = bar.Close,
                                PL = 0,
                                Notes = "",
                                PeriodParameters = new Dictionary<string, object>(parameters)
                            });
                        }
                    }
                    else if (signal.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = bar.Close;
                        
                        if (testTrades != null)
                        {
                                testTrades.Add(new TestTrade
                            {
                                PeriodIndex = periodIndex,
                                PeriodStartDate = periodStartDate,
                                PeriodEndDate = periodEndDate,
                                TradeType = "Short Entry",
                                TradeDate = bar.DateTime,
                                Price = bar.Close,
                                PL = 0,
                                Notes = "",
                                PeriodParameters = new Dictionary<string, object>(parameters)
                            });
                        }
                    }
                }
                else if (currentPosition == 1) // Long position
                {
                    if (signal.ExitLong || signal.EnterShort)
                    {
                        // Example: a long from 200 with ExitLong at 196 records a Long Exit with
                        // PL -4 and leaves the position flat with entryPrice 0.
                        double tradePL = bar.Close - entryPrice;
                        optimizedPL += tradePL;
                        
                        if (testTrades != null)
                        {
                                testTrades.Add(new TestTrade
                            {
                                PeriodIndex = periodIndex,
                                PeriodStartDate = periodStartDate,
                                PeriodEndDate = periodEndDate,
                                TradeType = "Long Exit",
                                TradeDate = bar.DateTime,
                                Price = bar.Close,
                                PL = tradePL,
                                Notes = "",
                                PeriodParameters = new Dictionary<string, object>(parameters)
                            });
                        }
                        
                        // The exit record is logged before any flip entry, so testTrades keeps
                        // exit-then-entry order on the same bar.
                        currentPosition = signal.EnterShort ? -1 : 0;
                        if (currentPosition == -1)
                        {
                            entryPrice = bar.Close;
                            
                            if (testTrades != null)
                            {
                                    testTrades.Add(new TestTrade
                                {
                                    PeriodIndex = periodIndex,
                                    PeriodStartDate = periodStartDate,
                                    PeriodEndDate = periodEndDate,
                                    TradeType = "Short Entry",
                                    TradeDate = bar.DateTime,
                                    Price = bar.Close,
                                    PL = 0,
                                    Notes = "",
                                    PeriodParameters = new Dictionary<string, object>(parameters)
                                });
                            }
                        }
                        else
                        {
                            entryPrice = 0;
                        }
                    }
                }
                else if (currentPosition == -1) // Short position
                {
                    if (signal.ExitShort || signal.EnterLong)
                    {
                        // Example: a short from 30 with EnterLong at 27 books +3, logs the Short
                        // Exit, then logs a Long Entry at 27.
                        double tradePL = entryPrice - bar.Close;
                        optimizedPL += tradePL;
                        
                        if (testTrades != null)
                        {
                                testTrades.Add(new TestTrade
                            {
                                PeriodIndex = periodIndex,
                                PeriodStartDate = periodStartDate,
                                PeriodEndDate = periodEndDate,
                                TradeType = "Short Exit",
                                TradeDate = bar.DateTime,
                                Price = bar.Close,
                                PL = tradePL,
                                Notes = "",
                                PeriodParameters = new Dictionary<string, object>(parameters)
                            });
                        }
                        
                        currentPosition = signal.EnterLong ? 1 : 0;
                        if (currentPosition == 1)
                        {
                            entryPrice = bar.Close;
                            
                            if (testTrades != null)
                            {
                                    testTrades.Add(new TestTrade
                                {
                                    PeriodIndex = periodIndex,
                                    PeriodStartDate = periodStartDate,
                                    PeriodEndDate = periodEndDate,
                                    TradeType = "Long Entry",
                                    TradeDate = bar.DateTime,
                                    Price = bar.Close,
                                    PL = 0,
                                    Notes = "",
                                    PeriodParameters = new Dictionary<string, object>(parameters)
                                });
                            }
                        }
                        else
                        {
                            entryPrice = 0;
                        }
                    }
                }
            }
            
            // Book any open position at the end of the test period; the position itself is carried forward
            if (currentPosition != 0 && testData.Count > 0)
            {
                // The open position's P&L to the last close is recorded with a Last Bar Close
                // note. The position itself stays open, and its entry price moves to that close so
                // the next window counts only later moves. Example: a short from 80 with a last
                // close of 78 books +2 and returns short at 78.
                var lastBar = testData[testData.Count - 1];
                double forceExitPL = 0;
                string forceExitType = "";
                string forceExitNotes = "Last Bar Close";
                
                // An inherited trade still open here books into inheritedPL from the
                // last-train-close price. A flip on the last bar opens at that close, so its
                // booked P&L is 0.
                if (!inheritedTradeExited)
                {
                    // Inherited position still open: P&L from the inherited entry price
                    if (currentPosition == 1)
                    {
                        forceExitPL = lastBar.Close - actualInheritedEntryPrice;
                        forceExitType = "Long Exit";
                    }
                    else if (currentPosition == -1)
                    {
                        forceExitPL = actualInheritedEntryPrice - lastBar.Close;
                        forceExitType = "Short Exit";
                    }
                    
                    // Counts as inherited P&L instead of optimized P&L
                    inheritedPL = forceExitPL;
                    forceExitNotes = "Inherited + Last Bar Close";
                }
                else
                {
                    // Regular position
                    if (currentPosition == 1)
                    {
                        forceExitPL = lastBar.Close - entryPrice;
                        forceExitType = "Long Exit";
                    }
                    else if (currentPosition == -1)
                    {
                        forceExitPL = entryPrice - lastBar.Close;
                        forceExitType = "Short Exit";
                    }
                    
                    // Add to optimized P&L
                    optimizedPL += forceExitPL;
                }
                
                if (testTrades != null)
                {
                        testTrades.Add(new TestTrade
                    {
                        PeriodIndex = periodIndex,
                        PeriodStartDate = periodStartDate,
                        PeriodEndDate = periodEndDate,
                        TradeType = forceExitType,
                        TradeDate = lastBar.DateTime,
                        Price = lastBar.Close,
                        PL = forceExitPL,
                        Notes = forceExitNotes,
                        PeriodParameters = new Dictionary<string, object>(parameters)
                    });
                }
                
                // Carry the open position forward from the last close
                entryPrice = lastBar.Close;
            }
            
            // The returned state is the open side at the re-priced entry price, or flat with 0
            // when the window ends without a position.
            return new TradeSimulationResult
            {
                InheritedPL = inheritedPL,
                OptimizedPL = optimizedPL,
                TotalPL = inheritedPL + optimizedPL,
                FinalPositionState = new PositionState { Position = currentPosition, EntryPrice = entryPrice }
            };
        }
    }
}
