/*
 * Runs a walk-forward optimization once over the whole bar series, then answers the entry and exit
 * questions from the parameters chosen for each day. Initialize stores the data. For each
 * re-optimization date it scores every parameter combination on an in-sample window ending that
 * day. It can limit how far integer values move from the previous winner, and it files copies of
 * the winner under each following trading day. The Enter and Exit overrides look up the bar's day
 * and ask the rule for signals. Initialize must run first: with an empty table only the stop-loss
 * and time exits can fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Generic base class for all WFO strategy implementations
    /// Eliminates the need for separate indicator-specific strategy classes
    /// </summary>
    public abstract class GenericWfoStrategyBase : StrategyBase
    {
        /// <summary>
        /// The rule is used in two places: during optimization (parameter definitions, indicator
        /// calculation, profit-and-loss simulation) and during trading (signal generation).
        /// </summary>
        protected readonly IWfoIndicatorRule _indicatorRule;
        protected readonly WfoConfiguration _config;
        /// <summary>
        /// Null when stop loss is disabled; the null-conditional calls below then make stop checks
        /// false and GetStopLoss return null.
        /// </summary>
        protected readonly TradeSignalsStopLoss _stopLoss;
        
        // Store best parameters by date for fast lookup
        private readonly Dictionary<DateTime, Dictionary<string, object>> _bestParametersByDate = new Dictionary<DateTime, Dictionary<string, object>>();
        /// <summary>
        /// In-sample windows are cut by list position, so they hold the bars before the anchor only
        /// when this list is in time order.
        /// </summary>
        private List<MarketData> _data;

        protected GenericWfoStrategyBase(IWfoIndicatorRule indicatorRule, WfoConfiguration config)
        {
            _indicatorRule = indicatorRule;
            _config = config;
            // Built only when EnableStopLoss is set, as a percentage stop checked within the bar
            // at StopLossPercent.
            _stopLoss = config.EnableStopLoss ? new TradeSignalsStopLoss(BrivaNex.Backtest.StopLossType.Percentage, StopLossMethod.IntraBar, config.StopLossPercent, 0) : null;
        }

        #region StrategyBase Implementation
        
        public override bool EntryAtClose => false; // Use next bar open for realistic trading
        public override bool ExitAtClose => false;
        /// <summary>
        /// The trading window comes straight from the configuration, so every profile in the
        /// factory sets its own session bounds.
        /// </summary>
        public override TimeSpan? TradingStartTime => _config.EntryTime;
        public override TimeSpan? TradingEndTime => _config.EndTradeTime;
        public override bool ExitAtEndOfDay => true;

        /// <summary>
        /// A second call rewrites the entries for dates it touches but does not clear the table, so
        /// dates from earlier data stay in place.
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            _data = fullData;

            // Perform walk-forward optimization
            RunWalkForwardOptimization();
        }

        /// <summary>
        /// A LongShortBias of -1 blocks longs, and no entry is taken at or after LastTradeTime. For
        /// example, with 14:00 a bar at 14:00 is refused and one at 13:59 is allowed.
        /// </summary>
        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            // Check trading direction bias
            if (_config.LongShortBias == -1 || bar.DateTime.TimeOfDay >= _config.LastTradeTime)
                return false;

            // Null when the day has no stored parameters or the rule threw; the null-conditional
            // and ?? then turn that into no entry.
            var signals = GetIndicatorSignals(hist, bar);
            return signals?.Item2.EnterLong ?? false;
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            // Check trading direction bias
            if (_config.LongShortBias == 1 || bar.DateTime.TimeOfDay >= _config.LastTradeTime)
                return false;

            var signals = GetIndicatorSignals(hist, bar);
            return signals?.Item2.EnterShort ?? false;
        }

        /// <summary>
        /// The order is stop loss, then the time exit, then the indicator exit, so the first two
        /// close a position even on days without parameters.
        /// </summary>
        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade openTrade)
        {
            // Check stop loss first if enabled
            if (_stopLoss?.IsStopLossTriggered(hist, bar, openTrade) == true)
                return true;

            // Time-based exit
            if (bar.DateTime.TimeOfDay >= _config.ExitTime)
                return true;

            // The indicator exit is read at the last bar of hist with that day's parameters; a
            // null result means stay in.
            var signals = GetIndicatorSignals(hist, bar);
            return signals?.Item2.ExitLong ?? false;
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade openTrade)
        {
            // Check stop loss first if enabled
            if (_stopLoss?.IsStopLossTriggered(hist, bar, openTrade) == true)
                return true;

            // Time-based exit
            if (bar.DateTime.TimeOfDay >= _config.ExitTime)
                return true;

            var signals = GetIndicatorSignals(hist, bar);
            return signals?.Item2.ExitShort ?? false;
        }

        /// <summary>
        /// Only an initial stop is offered, and it is null when stop loss is disabled.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            return _stopLoss?.GetInitialStopLoss(bar, pos);
        }

        #endregion

        #region Walk-Forward Optimization

        /// <summary>
        /// First() and Last() throw on an empty series, so Initialize needs at least one bar.
        /// </summary>
        private void RunWalkForwardOptimization()
        {
            // Get all unique trading days
            var tradingDays = _data.Select(b => b.DateTime.Date).Distinct().OrderBy(d => d).ToList();
            var dataStartDate = tradingDays.First();
            var dataEndDate = tradingDays.Last();

            // Get re-optimization dates using WfoAnchorCalculator
            var reoptimizationDates = WfoAnchorCalculator.GetReoptimizationDates(_config, tradingDays, dataStartDate, dataEndDate);
            
            // With no re-optimization dates the table stays empty, and the strategy never produces
            // indicator signals.
            if (reoptimizationDates.Count == 0)
            {
                return;
            }

            Dictionary<string, object> previousParameters = null;

            for (int i = 0; i < reoptimizationDates.Count; i++)
            {
                var reoptDate = reoptimizationDates[i];
                // The last period runs to one day past the data end, so the final trading day
                // falls inside d <= nextReoptDate. For example, with dates Mon and Wed and data
                // ending Fri, Mon's winner covers Tue and Wed, and Wed's covers Thu and Fri.
                var nextReoptDate = i < reoptimizationDates.Count - 1 ? reoptimizationDates[i + 1] : dataEndDate.AddDays(1);

                // Find data up to this re-optimization point
                var reoptTimeBar = _data.Where(b => b.DateTime.Date == reoptDate && b.DateTime.TimeOfDay <= _config.EndTradeTime)
                                      .OrderByDescending(b => b.DateTime.TimeOfDay)
                                      .FirstOrDefault();

                // With no bar on that date at or before EndTradeTime, the days up to the next date
                // get no parameters and therefore no indicator signals.
                if (reoptTimeBar == null) continue; // Skip if no valid data

                // IndexOf scans _data, so each anchor costs a linear pass over the series.
                var reoptIndex = _data.IndexOf(reoptTimeBar);
                // The window must fit before the anchor. With InSampleBars 100, index 99 gives
                // start 0 and is kept, while index 98 is skipped.
                if (reoptIndex < _config.InSampleBars - 1) continue; // Need enough historical data

                // Get in-sample data for optimization
                var inSampleStartIndex = reoptIndex - _config.InSampleBars + 1;
                // The window includes the anchor bar itself, so it ends at the bar used to pick
                // this date.
                var inSampleData = _data.GetRange(inSampleStartIndex, _config.InSampleBars);

                // Perform optimization for this period
                var bestParams = OptimizeParameters(inSampleData);
                
                // Empty when every combination threw, none scored above double.MinValue, or there
                // are no parameter definitions (the single empty combination copies to an empty
                // set). Any of these skips the period.
                if (bestParams.Count == 0)
                {
                    continue;
                }

                // Apply parameter throttling if enabled
                if (_config.EnableParameterThrottling && previousParameters != null)
                {
                    bestParams = ApplyParameterThrottling(bestParams, previousParameters);
                }

                // Store parameters for all dates until next re-optimization
                var backtestDates = tradingDays.Where(d => d > reoptDate && d <= nextReoptDate).ToList();
                foreach (var date in backtestDates)
                {
                    // Each date gets its own copy, so changing one day's dictionary leaves the
                    // others untouched.
                    _bestParametersByDate[date] = new Dictionary<string, object>(bestParams);
                }

                // The throttled set is kept, so the next limit is measured from the values
                // actually used rather than the raw optimum.
                previousParameters = bestParams;
            }
        }

        /// <summary>
        /// This is an exhaustive grid search. The strict &gt; keeps the first combination in
        /// enumeration order when totals tie, and a combination that throws is simply passed over.
        /// </summary>
        private Dictionary<string, object> OptimizeParameters(List<MarketData> data)
        {
            var paramDefs = _indicatorRule.GetParameterDefinitions();
            var paramCombinations = GenerateParameterCombinations(paramDefs);
            
            Dictionary<string, object> bestParams = new Dictionary<string, object>();
            // Starting at double.MinValue lets the first finite total win.
            double bestPL = double.MinValue;

            foreach (var combination in paramCombinations)
            {
                try
                {
                    var indicators = _indicatorRule.CalculateIndicators(data, combination);
                    var totalPL = _indicatorRule.SimulateProfitLoss(data, indicators, combination, _config.EntryTime, _config.ExitTime);

                    if (totalPL > bestPL)
                    {
                        bestPL = totalPL;
                        bestParams = new Dictionary<string, object>(combination);
                    }
                }
                catch (Exception)
                {
                }
            }

            return bestParams;
        }

        /// <summary>
        /// This builds the cartesian product one definition at a time. Earlier parameters vary
        /// fastest: A{1,2} with B{x,y} gives A1Bx, A2Bx, A1By, A2By, which decides ties. A
        /// parameter yielding no values empties the whole product.
        /// </summary>
        private IEnumerable<Dictionary<string, object>> GenerateParameterCombinations(List<ParameterDefinition> paramDefs)
        {
            // With no definitions there is one empty combination, so the rule is still scored
            // once.
            if (paramDefs.Count == 0)
            {
                yield return new Dictionary<string, object>();
                yield break;
            }

            var combinations = new List<Dictionary<string, object>> { new Dictionary<string, object>() };

            foreach (var paramDef in paramDefs)
            {
                var newCombinations = new List<Dictionary<string, object>>();
                
                foreach (var value in GenerateParameterValues(paramDef))
                {
                    foreach (var combination in combinations)
                    {
                        var newCombination = new Dictionary<string, object>(combination);
                        newCombination[paramDef.Name] = value;
                        newCombinations.Add(newCombination);
                    }
                }
                
                combinations = newCombinations;
            }

            foreach (var combination in combinations)
            {
                yield return combination;
            }
        }

        /// <summary>
        /// A value list takes precedence over the range. Ranges are produced only for int and
        /// double, and any other type yields nothing.
        /// </summary>
        private IEnumerable<object> GenerateParameterValues(ParameterDefinition paramDef)
        {
            if (paramDef.UseValueList)
            {
                // Use discrete value list
                foreach (var value in paramDef.ValueList)
                {
                    yield return value;
                }
            }
            else if (paramDef.ValueType == typeof(int))
            {
                var min = (int)paramDef.MinValue;
                var max = (int)paramDef.MaxValue;
                var step = (int)paramDef.StepSize;

                // The bounds are inclusive when the step lands on max: 10 to 20 step 5 gives 10,
                // 15, 20, while 10 to 22 step 5 stops at 20.
                for (int value = min; value <= max; value += step)
                {
                    yield return value;
                }
            }
            else if (paramDef.ValueType == typeof(double))
            {
                var min = (double)paramDef.MinValue;
                var max = (double)paramDef.MaxValue;
                var step = (double)paramDef.StepSize;
                // The count comes from the rounded quotient, and each value is min + k*step, so
                // error does not build up from repeated adding. For example, 0.5 to 1.0 step 0.1
                // gives 6 values.
                var count = (int)Math.Round((max - min) / step) + 1;

                for (int k = 0; k < count; k++)
                {
                    var value = min + k * step;
                    // This guards against a count rounded up too far. For example, 0 to 1 step 0.6
                    // gives round(1.67)+1 = 3, and the third value 1.2 exceeds 1.001, so the loop
                    // stops.
                    if (value > max + 0.001)
                        break;

                    // Values are rounded to two decimals, so steps finer than 0.01 can repeat
                    // values.
                    yield return Math.Round(value, 2);
                }
            }
        }

        /// <summary>
        /// Only int values are clamped, to within MaxParameterChange of the previous value; for
        /// example, previous 14, new 20 and limit 3 give 17. The stored set can therefore be a
        /// combination the optimizer never scored, and keys found only in the previous set are
        /// dropped.
        /// </summary>
        private Dictionary<string, object> ApplyParameterThrottling(Dictionary<string, object> newParams, Dictionary<string, object> prevParams)
        {
            var throttledParams = new Dictionary<string, object>();

            foreach (var kvp in newParams)
            {
                var paramName = kvp.Key;
                var newValue = kvp.Value;

                // A name absent from the previous set has nothing to limit against, so it is taken
                // as found.
                if (!prevParams.ContainsKey(paramName))
                {
                    throttledParams[paramName] = newValue;
                    continue;
                }

                // Apply change limits for numeric parameters
                if (newValue.GetType() == typeof(int))
                {
                    var newIntValue = (int)newValue;
                    var prevIntValue = (int)prevParams[paramName];
                    var maxChange = _config.MaxParameterChange;

                    if (newIntValue > prevIntValue + maxChange)
                        newIntValue = prevIntValue + maxChange;
                    if (newIntValue < prevIntValue - maxChange)
                        newIntValue = prevIntValue - maxChange;

                    throttledParams[paramName] = newIntValue;
                }
                else
                {
                    // For non-numeric parameters, use new value as-is
                    throttledParams[paramName] = newValue;
                }
            }

            return throttledParams;
        }

        #endregion

        #region Signal Generation

        /// <summary>
        /// Lookup is by calendar day, since the time is stripped before the dictionary read.
        /// </summary>
        protected Dictionary<string, object> GetParametersForDate(DateTime date)
        {
            return _bestParametersByDate.TryGetValue(date.Date, out var parameters) ? parameters : null;
        }

        /// <summary>
        /// Indicators are recomputed over all of hist on every call, and the signal is read at
        /// hist's last index; bar only selects the day's parameters.
        /// </summary>
        protected (Dictionary<string, List<double?>>, SignalResult)? GetIndicatorSignals(List<MarketData> hist, MarketData bar)
        {
            var parameters = GetParametersForDate(bar.DateTime);
            
            if (parameters == null)
                return null;

            try
            {
                var indicators = _indicatorRule.CalculateIndicators(hist, parameters);
                // Any exception from the rule becomes null, which the callers treat as no signal.
                var signals = _indicatorRule.GenerateSignals(hist, indicators, parameters, hist.Count - 1);
                return (indicators, signals);
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
