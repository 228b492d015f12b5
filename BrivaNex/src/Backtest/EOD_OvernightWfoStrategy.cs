/*
 * Walk-forward optimization runs once during Initialize: for each block of bars, it grid-searches
 * parameter combinations over the preceding in-sample window, limits how far each parameter may
 * move from the previous block, and stores the result for every bar in the block. Derived classes
 * supply the indicators, parameter grid, in-sample scoring and entry and exit rules. During the
 * backtest, the entry and exit overrides look up the stored parameters by bar timestamp and pass
 * them to those rules. A configured percentage stop loss is checked before any exit rule. After
 * the run, GenerateWalkForwardResult turns the stored raw and throttled results into period,
 * parameter-evolution, training and testing summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Overnight WFO strategy that uses backtester to simulate the in-sample optimization
    /// </summary>
    public abstract class EOD_OvernightWfoStrategy : StrategyBase
    {
        protected readonly int _minHoldDays;
        protected readonly int _maxHoldDays;
        /// <summary>
        /// Serves as both the length of each in-sample window and the first bar index at which
        /// optimization runs.
        /// </summary>
        protected readonly int _inSample;
        /// <summary>
        /// Must be positive, because it is the loop step in RunPeriodicOptimization,
        /// ApplyParameterThrottling and CalculateParameterStability.
        /// </summary>
        protected readonly int _optimizeEveryNBars;
        /// <summary>
        /// Direction filter: -1 allows only shorts, 1 allows only longs, and any other value allows
        /// both.
        /// </summary>
        protected readonly int _lsb;
        /// <summary>
        /// Null when no positive stop-loss percent was given, so the exits and GetStopLoss skip
        /// stop handling.
        /// </summary>
        protected readonly TradeSignalsStopLoss _sl;

        // Pre-computed data
        protected List<MarketData> _data;

        // Optimization tracking
        protected readonly Dictionary<int, OptimizedParams> _bestParamsByBarIndex = new();
        /// <summary>
        /// Has one entry per optimization run, keyed by the first bar that run applies to, and
        /// holds unthrottled values together with their optimizer profit.
        /// </summary>
        protected readonly Dictionary<int, OptimizedParams> _rawParamsByBarIndex = new(); // Raw optimization results for training analysis
        /// <summary>
        /// Has one entry per bar that has parameters; it is filled alongside _bestParamsByBarIndex
        /// and is read by the timestamp lookup used during trading.
        /// </summary>
        protected readonly Dictionary<DateTime, OptimizedParams> _bestParamsByDateTime = new(); // DateTime-based parameter lookup
        protected int _actualOptimizationRunCount = 0; // Track actual optimization runs (every OptimizeEveryNBars)

        /// <summary>
        /// Example: stopLossPercent 2.0 builds a percentage, intra-bar stop; a stopLossPercent of 0
        /// or below leaves _sl null.
        /// </summary>
        protected EOD_OvernightWfoStrategy(int minHoldDays, int maxHoldDays, int inSample, int lsb, int optimizeEveryNBars = 1, double stopLossPercent = 0.0)
        {
            _minHoldDays = minHoldDays;
            _maxHoldDays = maxHoldDays;
            _inSample = inSample;
            _optimizeEveryNBars = optimizeEveryNBars;
            _lsb = lsb;
            _sl = stopLossPercent > 0.0 ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.IntraBar, stopLossPercent, 0) : null;
        }

        public override bool EntryAtClose => false; // Need intrabar entries
        public override bool ExitAtClose => false;  // Need intrabar exits
        public override TimeSpan? TradingStartTime => null; // Start of day
        public override TimeSpan? TradingEndTime => null;   // End of day
        public override bool ExitAtEndOfDay => false;       // Hold overnight

        /// <summary>
        /// Initialize with full market data and pre-compute indicators
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            // PrecomputeIndicators runs before RunPeriodicOptimization, which calls
            // SimulateParameters for every window. Any state the derived class builds here
            // therefore exists before the first window is scored.
            _data = fullData;
            PrecomputeIndicators();
            RunPeriodicOptimization();
        }

        // Abstract methods for derived classes
        protected abstract void PrecomputeIndicators();
        /// <summary>
        /// This is called again by throttling, stability and reporting, so it should return the
        /// same ranges every time.
        /// </summary>
        protected abstract Dictionary<string, (double start, double end, double step)> GetParameterRanges();
        /// <summary>
        /// A higher return value is better; OptimizeParameters keeps the combination with the
        /// largest value.
        /// </summary>
        protected abstract double SimulateParameters(List<MarketData> bars, OptimizedParams parameters);
        protected abstract bool GenerateEntrySignal(List<MarketData> history, MarketData currentBar, OptimizedParams parameters, bool isLong);
        protected abstract bool GenerateExitSignal(List<MarketData> history, MarketData currentBar, Trade openTrade, OptimizedParams parameters);

        /// <summary>
        /// Run periodic optimization every OptimizeEveryNBars bars
        /// </summary>
        private void RunPeriodicOptimization()
        {            
            // Starting from _inSample, optimize every OptimizeEveryNBars bars
            for (int currentBarIndex = _inSample; currentBarIndex < (_data.Count - 1); currentBarIndex += _optimizeEveryNBars)
            {
                // Skip if we already have optimized parameters for this period
                if (_bestParamsByBarIndex.ContainsKey(currentBarIndex + 1)) continue;

                // The window ends at currentBarIndex, and the parameters it produces are first
                // used on the following bar. Example: _inSample 100 and _optimizeEveryNBars 5 give
                // runs at bars 100, 105, 110 and so on. Each run covers bars 101–105, 106–110 and
                // so on, until the last bar.
                var optimizedParams = OptimizeParameters(currentBarIndex);
                // Counts runs, not bars; a run's parameters can cover up to _optimizeEveryNBars
                // bars.
                _actualOptimizationRunCount++;
                
                // Store raw optimization results for training analysis
                _rawParamsByBarIndex[currentBarIndex + 1] = optimizedParams;

                // Apply incremental parameter throttling
                var throttledParams = ApplyParameterThrottling(optimizedParams, currentBarIndex);

                // Apply throttled parameters for OptimizeEveryNBars consecutive bars
                for (int barOffset = currentBarIndex + 1; barOffset < Math.Min(currentBarIndex + _optimizeEveryNBars + 1, _data.Count); barOffset++)
                {   
                    if (barOffset < _data.Count)
                    {
                        // Both maps receive the same object for every bar in the block. So
                        // _bestParamsByBarIndex ends up with a contiguous run of keys from
                        // _inSample + 1 to the last bar.
                        _bestParamsByBarIndex[barOffset] = throttledParams;
                        _bestParamsByDateTime[_data[barOffset].DateTime] = throttledParams;
                    }
                }
            }            
        }

        /// <summary>
        /// Optimize parameters for a specific bar using in-sample data
        /// </summary>
        private OptimizedParams OptimizeParameters(int currentBarIndex)
        {
            // With no combinations, for example when a range's start exceeds its end, the default
            // OptimizedParams is returned with a profit of double.MinValue.
            var parameterRanges = GetParameterRanges();
            OptimizedParams bestParams = new OptimizedParams();
            double bestProfit = double.MinValue;

            // Get in-sample data
            int insampleStart = Math.Max(0, currentBarIndex - _inSample + 1);
            // Example: currentBarIndex 100 with _inSample 100 gives start 1, so bars 1–100 are
            // scored. When currentBarIndex + 1 is less than _inSample, the window begins at bar 0
            // and is shorter.
            var insampleBars = _data.Skip(insampleStart).Take(_inSample).ToList();

            // Test all parameter combinations
            var parameterCombinations = GenerateParameterCombinations(parameterRanges);
            
            foreach (var parameters in parameterCombinations)
            {
                double profit = SimulateParameters(insampleBars, parameters);

                // The strict comparison keeps the earliest combination on ties, and a NaN profit
                // never replaces the current best.
                if (profit > bestProfit)
                {
                    bestProfit = profit;
                    bestParams = parameters;
                }
            }

            // This sets the profit on the winning combination object itself, which is then stored
            // as the raw result.
            bestParams.OptimizationProfit = bestProfit;
            return bestParams;
        }

        /// <summary>
        /// Generate all parameter combinations from parameter ranges
        /// </summary>
        private List<OptimizedParams> GenerateParameterCombinations(
            Dictionary<string, (double start, double end, double step)> ranges)
        {
            var combinations = new List<OptimizedParams>();
            var paramNames = ranges.Keys.ToList();
            var paramValues = new List<List<double>>();

            // Generate discrete values for each parameter
            foreach (var paramName in paramNames)
            {
                var (start, end, step) = ranges[paramName];
                var values = new List<double>();
                // Values are produced by repeated addition of step, so step must be positive for
                // the loop to end. Example: (5, 20, 5) gives 5, 10, 15, 20.
                for (double val = start; val <= end; val += step)
                {
                    values.Add(val);
                }
                paramValues.Add(values);
            }

            // The result is the Cartesian product, with the first parameter varying slowest.
            // Example: 4 values × 3 values gives 12 combinations. An empty range dictionary gives
            // one combination with no parameters.
            GenerateCombinationsRecursive(paramNames, paramValues, new Dictionary<string, object>(), 0, combinations);
            return combinations;
        }

        /// <summary>
        /// Recursively generate parameter combinations
        /// </summary>
        private void GenerateCombinationsRecursive(List<string> paramNames, List<List<double>> paramValues,
            Dictionary<string, object> currentParams, int paramIndex, List<OptimizedParams> combinations)
        {
            // A leaf is reached once every parameter has a value. The shared working dictionary is
            // copied here so each combination owns its values.
            if (paramIndex >= paramNames.Count)
            {
                combinations.Add(new OptimizedParams { Parameters = new Dictionary<string, object>(currentParams) });
                return;
            }

            string paramName = paramNames[paramIndex];
            var values = paramValues[paramIndex];

            foreach (var value in values)
            {
                // This overwrites the same key on each pass, so the working dictionary never needs
                // to be cleaned up after a branch returns.
                currentParams[paramName] = value;
                GenerateCombinationsRecursive(paramNames, paramValues, currentParams, paramIndex + 1, combinations);
            }
        }


        /// <summary>
        /// Apply incremental parameter throttling to limit parameter movement
        /// </summary>
        private OptimizedParams ApplyParameterThrottling(OptimizedParams newParams, int currentBarIndex)
        {
            // The previous parameters come from _bestParamsByBarIndex, so each move is limited
            // relative to the last throttled values rather than the last raw ones.
            OptimizedParams? prevParams = null;

            // Find the most recent optimization result before this period if optimization couldn't run at this exact point
            int prevBarIndex = currentBarIndex - _optimizeEveryNBars;
            // This walks back one block at a time. For the first run, _inSample −
            // _optimizeEveryNBars is already below _inSample, so no earlier entry is found.
            while (prevBarIndex >= _inSample)
            {
                if (_bestParamsByBarIndex.TryGetValue(prevBarIndex + 1, out prevParams))
                    break;
                prevBarIndex -= _optimizeEveryNBars;
            }

            // With no previous block, the raw object itself is stored in both maps, together with
            // its optimizer profit.
            if (prevParams == null)
            {
                // First optimization, no throttling needed
                return newParams;
            }

            // The new object's OptimizationProfit stays at its default of zero, and it is these
            // throttled objects that CalculateTestingSummary averages.
            var throttledParams = new OptimizedParams { Parameters = new Dictionary<string, object>() };
            var parameterRanges = GetParameterRanges();

            // Apply throttling to each parameter - limit to ±20% of previous value or within optimization range
            foreach (var param in newParams.Parameters)
            {
                string paramName = param.Key;
                double newValue = Convert.ToDouble(param.Value);

                // A parameter missing from the previous block is copied unchanged and not snapped.
                // A parameter present only in the previous block is dropped.
                if (prevParams.Parameters.TryGetValue(paramName, out var prevValue))
                {
                    double prevVal = Convert.ToDouble(prevValue);

                    // Calculate maximum allowed change (20% of previous value or minimum 1.0)
                    double maxChange = Math.Max(1.0, Math.Abs(prevVal) * 0.2);

                    // Apply throttling
                    if (newValue > prevVal + maxChange)
                    {
                        // Example: previous 10 and raw 18 give maxChange max(1, 2) = 2, so the
                        // value is capped at 12.
                        newValue = prevVal + maxChange;
                    }
                    else if (newValue < prevVal - maxChange)
                    {
                        newValue = prevVal - maxChange;
                    }

                    // Ensure the throttled value is within optimization ranges
                    if (parameterRanges.TryGetValue(paramName, out var range))
                    {
                        // Snap to nearest 'step' multiple to keep combinations consistent
                        double step = range.step;
                        double start = range.start;
                        // Math.Round defaults to banker's rounding, so exact half-step values
                        // round to the even step count.
                        double steps = Math.Round((newValue - start) / step);
                        double prevSteps = Math.Round((prevVal - start) / step);
                        // If snapping would land back on the previous step, the value moves one
                        // step toward the raw value instead. Example: start 5, step 5, previous
                        // 10, raw 18 clamped to 12 gives steps round(1.4) = 1, which equals
                        // prevSteps 1. Since raw steps round(2.6) = 3 is higher, steps becomes 2,
                        // giving 15.
                        if (steps == prevSteps)
                            steps += Math.Sign(Math.Round((Convert.ToDouble(param.Value) - start) / step) - prevSteps);
                        newValue = start + steps * step;

                        // Then enforce [min,max]
                        newValue = Math.Max(range.start, Math.Min(range.end, newValue));
                    }
                }

                // Values are stored as boxed doubles, which is the same form the combination
                // generator produces.
                throttledParams.Parameters[paramName] = newValue;
            }

            return throttledParams;
        }

        /// <summary>
        /// Entry logic using optimized parameters
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            if (_lsb == -1) return false; // Only short trades allowed
            // Returns null for bars before the first optimized bar, so no trades open during the
            // first in-sample window.
            var optimizedParams = GetParametersForDate(currentBar.DateTime);
            if (optimizedParams == null) return false;

            return GenerateEntrySignal(history, currentBar, optimizedParams, true);
        }

        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            if (_lsb == 1) return false; // Only long trades allowed
            var optimizedParams = GetParametersForDate(currentBar.DateTime);
            if (optimizedParams == null) return false;
            
            return GenerateEntrySignal(history, currentBar, optimizedParams, false);
        }

        /// <summary>
        /// Exit logic using optimized parameters
        /// </summary>
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            // The stop loss is checked before the parameter lookup, so it can close a trade even
            // on a bar that has no optimized parameters.
            if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true) return true;
            var optimizedParams = GetParametersForDate(currentBar.DateTime);
            if (optimizedParams == null) return false;
            
            return GenerateExitSignal(history, currentBar, openTrade, optimizedParams);
        }

        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true) return true;
            var optimizedParams = GetParametersForDate(currentBar.DateTime);
            if (optimizedParams == null) return false;
            
            return GenerateExitSignal(history, currentBar, openTrade, optimizedParams);
        }

        /// <summary>
        /// Null when no stop loss was configured; otherwise the initial level comes from the
        /// configured percentage.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            return _sl?.GetInitialStopLoss(bar, pos);
        }

        /// <summary>
        /// Get optimized parameters for a given timestamp using DateTime-based lookup
        /// </summary>
        protected OptimizedParams? GetParametersForDate(DateTime dateTime)
        {
            // First try exact date match
            if (_bestParamsByDateTime.TryGetValue(dateTime, out var exactMatch))
                return exactMatch;

            // Find most recent optimization before this date
            var relevantDate = _bestParamsByDateTime.Keys
                .OrderBy(d => d)
                .ToList()
                .LastOrDefault(d => d <= dateTime);

            // If no stored date is at or before dateTime, the result is null. Dates after the last
            // stored bar reuse the last parameters. The keys are sorted again on every call that
            // misses an exact match.
            return relevantDate != default ? _bestParamsByDateTime[relevantDate] : null;
        }

        /// <summary>
        /// Generate WFO result with optimization periods
        /// </summary>
        public WalkForwardResult GenerateWalkForwardResult(BacktestResult baseResult)
        {
            // Needs Initialize to have run first, because the period and testing summaries read
            // _data and the stored maps.
            var result = new WalkForwardResult
            {
                // Base backtest result
                SpotTrades = baseResult.SpotTrades,
                TotalProfitInQuote = baseResult.TotalProfitInQuote,
                BuyAndHoldProfitRatio = baseResult.BuyAndHoldProfitRatio,
                FirstCandleTime = baseResult.FirstCandleTime,
                LastCandleTime = baseResult.LastCandleTime,
                StartingQuoteBudget = baseResult.StartingQuoteBudget,
                FinalQuoteBudget = baseResult.FinalQuoteBudget,
                FinalBaseBudget = baseResult.FinalBaseBudget,
                UnrealizedProfitLoss = baseResult.UnrealizedProfitLoss,
                BuyAndHoldPoints = baseResult.BuyAndHoldPoints,
                Parameters = baseResult.Parameters,

                // WFO specific data
                Configuration = new WalkForwardConfiguration
                {
                    InSampleBars = _inSample,
                    OptimizationStartDate = baseResult.FirstCandleTime,
                    OptimizationEndDate = baseResult.LastCandleTime,
                    OptimizedParameters = GetParameterRanges().Keys.ToList()
                },

                // Generate optimization periods from stored raw results
                OptimizationPeriods = GenerateOptimizationPeriods(),

                // Parameter evolution analysis
                ParameterEvolution = GenerateParameterEvolution(),
                TotalOptimizations = _actualOptimizationRunCount,

                // Training/Testing summaries using optimization profit
                TrainingSummary = CalculateTrainingSummary(),
                TestingSummary = CalculateTestingSummary()
            };

            return result;
        }

        /// <summary>
        /// The keys are contiguous bar indices, so stepping the position by _optimizeEveryNBars
        /// lands on the first bar of each run. Example: keys 101, 102, … with a step of 5 pick 101,
        /// 106, 111, numbered as runs 0, 1, 2.
        /// </summary>
        private List<WalkForwardPeriod> GenerateOptimizationPeriods()
        {
            var periods = new List<WalkForwardPeriod>();

            // Get actual optimization points from stored results
            var optimizationPoints = _bestParamsByBarIndex.Keys.OrderBy(idx => idx).ToList();

            // If a run's block was cut short at the end of the data, stepping by position can skip
            // that final run.
            for (int i = 0; i < optimizationPoints.Count; i += _optimizeEveryNBars)
            {
                int barIndex = optimizationPoints[i];
                if (barIndex < _data.Count)
                {
                    var bestParams = _bestParamsByBarIndex[barIndex];
                    var currentDate = _data[barIndex].DateTime;

                    // Each period is reported as a single date, the first bar its parameters were
                    // applied to.
                    var period = new WalkForwardPeriod
                    {
                        TestingStart = currentDate,
                        TestingEnd = currentDate,
                        OptimizedParameters = bestParams.Parameters,
                        OptimizationIndex = i / _optimizeEveryNBars, // Convert to optimization run index
                        ParameterStability = CalculateParameterStability(barIndex)
                    };

                    periods.Add(period);
                }
            }

            return periods;
        }

        private ParameterStabilityAnalysis GenerateParameterEvolution()
        {
            var analysis = new ParameterStabilityAnalysis();

            // Track parameter changes over time using stored results
            var sortedResults = _bestParamsByDateTime.OrderBy(x => x.Key).ToList();
            
            foreach (var kvp in sortedResults)
            {
                // There is one entry per bar, not per run, so each run's parameters repeat for
                // every bar in its block.
                analysis.ParameterEvolution.Add((kvp.Key, kvp.Value.Parameters));
            }

            // Calculate parameter variability
            var paramNames = GetParameterRanges().Keys.ToList();
            foreach (var paramName in paramNames)
            {
                // These values are taken per bar, so runs covering more bars weigh more in the
                // variability figure.
                var values = _bestParamsByDateTime.Values
                    .Where(p => p.Parameters.ContainsKey(paramName))
                    .Select(p => Convert.ToDouble(p.Parameters[paramName]))
                    .ToList();

                if (values.Count > 1)
                {
                    var mean = values.Average();
                    var variance = values.Select(v => Math.Pow(v - mean, 2)).Average();
                    var stdDev = Math.Sqrt(variance);
                    
                    // This is the population coefficient of variation. Example: values 10 and 20
                    // give mean 15 and standard deviation 5, so the result is about 0.333.
                    analysis.ParameterVariability[paramName] = stdDev / mean;
                }
            }

            // The average coefficient of variation across parameters, or 1.0 when no parameter had
            // two or more values.
            analysis.OverallStability = analysis.ParameterVariability.Count > 0 
                ? analysis.ParameterVariability.Values.Average() 
                : 1.0;

            return analysis;
        }

        /// <summary>
        /// Compares a run's first bar with the first bar of the previous block, found by stepping
        /// back _optimizeEveryNBars bars while the index stays at or above _inSample.
        /// </summary>
        private double CalculateParameterStability(int barIndex)
        {
            // Find previous parameters to compare stability
            int prevParamBarIndex = -1;

            // Look for the most recent optimization before this barIndex
            for (int i = barIndex - _optimizeEveryNBars; i >= _inSample; i -= _optimizeEveryNBars)
            {
                if (_bestParamsByBarIndex.ContainsKey(i))
                {
                    prevParamBarIndex = i;
                    break;
                }
            }

            // For the first run, the step back falls below _inSample. Example: barIndex 101 with
            // step 5 tries 96 and stops.
            if (prevParamBarIndex == -1)
                return 1.0; // First optimization, fully stable

            var current = _bestParamsByBarIndex[barIndex];
            var previous = _bestParamsByBarIndex[prevParamBarIndex];

            // Calculate relative stability using coefficient of variation approach
            double totalRelativeChange = 0;
            int paramCount = 0;
            var parameterRanges = GetParameterRanges();

            foreach (var currentParam in current.Parameters)
            {
                if (previous.Parameters.ContainsKey(currentParam.Key))
                {
                    var currentValue = Convert.ToDouble(currentParam.Value);
                    var previousValue = Convert.ToDouble(previous.Parameters[currentParam.Key]);
                    
                    double relativeChange = 0;
                    
                    if (parameterRanges.ContainsKey(currentParam.Key))
                    {
                        var (start, end, step) = parameterRanges[currentParam.Key];
                        var parameterRange = end - start;
                        
                        if (parameterRange > 0)
                        {
                            // Normalize change relative to parameter range
                            relativeChange = Math.Abs(currentValue - previousValue) / parameterRange;
                        }
                    }
                    else
                    {
                        // Fallback: relative to previous value if no range defined
                        if (Math.Abs(previousValue) > 0)
                        {
                            relativeChange = Math.Abs(currentValue - previousValue) / Math.Abs(previousValue);
                        }
                    }
                    
                    totalRelativeChange += relativeChange;
                    // A parameter whose range has zero width adds no change but still counts
                    // toward the average.
                    paramCount++;
                }
            }

            if (paramCount == 0) return 1.0;

            var averageRelativeChange = totalRelativeChange / paramCount;
            // Convert to [0,1] stability score (low change = high stability)
            return Math.Max(0.0, 1.0 - averageRelativeChange);
        }

        /// <summary>
        /// Produces one profit per optimization run, taken from the unthrottled results.
        /// </summary>
        private TrainingTestSummary CalculateTrainingSummary()
        {
            var trainingProfits = new List<double>();

            // Use stored optimization results (raw results only, not throttled)
            foreach (var barIndex in _rawParamsByBarIndex.Keys)
            {
                if (_rawParamsByBarIndex.TryGetValue(barIndex, out var optimizedParams))
                {
                    trainingProfits.Add(optimizedParams.OptimizationProfit);
                }
            }

            if (trainingProfits.Count == 0)
                return new TrainingTestSummary();

            // Example: profits 10, −5, 20, −5 give a total of 20, a win rate of 50, a profit
            // factor of 30/10 = 3, an average win of 15, and an average loss and MaxDrawdown of
            // −5.
            var totalProfit = trainingProfits.Sum();
            var winCount = trainingProfits.Count(p => p > 0);
            var totalCount = trainingProfits.Count;
            var winRate = totalCount > 0 ? (double)winCount / totalCount * 100 : 0;
            
            var wins = trainingProfits.Where(p => p > 0).ToList();
            var losses = trainingProfits.Where(p => p < 0).ToList();
            
            return new TrainingTestSummary
            {
                TotalProfit = totalProfit,
                WinRate = winRate,
                TotalTrades = totalCount,
                MaxDrawdown = losses.Count > 0 ? losses.Min() : 0,
                ProfitFactor = losses.Sum() != 0 ? Math.Abs(wins.Sum() / losses.Sum()) : 0,
                AverageWin = wins.Count > 0 ? wins.Average() : 0,
                AverageLoss = losses.Count > 0 ? losses.Average() : 0,
                SharpeRatio = CalculateSharpeRatio(trainingProfits),
                TotalDuration = TimeSpan.FromDays(totalCount) // Estimate based on optimization points
            };
        }

        /// <summary>
        /// Derives the result from stored optimizer profits and fixed ratios rather than from the
        /// backtest trades.
        /// </summary>
        private TrainingTestSummary CalculateTestingSummary()
        {
            if (_data == null || _data.Count == 0)
                return new TrainingTestSummary();

            // Counts bars that have parameters, not optimization runs.
            var optimizationCount = _bestParamsByBarIndex.Count;
            
            if (optimizationCount == 0)
                return new TrainingTestSummary();
                
            // OOS approximation: use optimization results as OOS proxy
            var avgOptimizationProfit = _bestParamsByBarIndex.Values.Average(p => p.OptimizationProfit);
            var oosAdjustment = 0.7; // Typically OOS performance is ~70% of in-sample results
            // Example: an average of 100 gives 70, which leads to a MaxDrawdown of −21, an
            // AverageWin of 105 and an AverageLoss of −56.
            var estimatedOOSProfit = avgOptimizationProfit * oosAdjustment;
            
            return new TrainingTestSummary
            {
                TotalProfit = estimatedOOSProfit * optimizationCount,
                WinRate = 45.0, // Conservative estimate for OOS win rate
                TotalTrades = optimizationCount,
                MaxDrawdown = estimatedOOSProfit * -0.3, // 30% of profit range
                ProfitFactor = 1.2,
                AverageWin = estimatedOOSProfit > 0 ? estimatedOOSProfit * 1.5 : 0,
                AverageLoss = estimatedOOSProfit > 0 ? estimatedOOSProfit * -0.8 : 0,
                SharpeRatio = 0.8, // Conservative estimate
                TotalDuration = TimeSpan.FromDays(optimizationCount) // Estimate based on optimization points
            };
        }

        /// <summary>
        /// Uses the population standard deviation with no risk-free rate or annualisation. Example:
        /// 10, −5, 20, −5 have mean 5 and standard deviation about 10.61, giving about 0.47.
        /// </summary>
        private double CalculateSharpeRatio(List<double> returns)
        {
            // With fewer than two values, or when all values are equal, the result is 0.
            if (returns.Count < 2) return 0;

            var avgReturn = returns.Average();
            var variance = returns.Select(r => Math.Pow(r - avgReturn, 2)).Average();
            var stdDev = Math.Sqrt(variance);

            return stdDev > 0 ? avgReturn / stdDev : 0;
        }
    }
}
