using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
namespace BrivaNex.Backtest.WFO.Rules
{
    /// <summary>
    /// WFO rule that uses the Adaptive Cosine Indicator for direction change signals
    /// </summary>
    public class AdaptiveCosineIndicatorRule : IWfoIndicatorRule
    {
        public string RuleName => "Adaptive Cosine";

        /// <summary>
        /// 12 × 8 = 96 combinations. The values are boxed ints, which CalculateIndicators unboxes
        /// with (int).
        /// </summary>
        public List<ParameterDefinition> GetParameterDefinitions()
        {
            return new List<ParameterDefinition>
            {
                ParameterDefinition.List("bars_in_cycle", new object[] { 20, 25, 30, 35, 41, 45, 50, 60, 70, 80, 90, 100 }),
                ParameterDefinition.List("est_delta", new object[] { 1, 2, 3, 4, 5, 6, 8, 10 })
            };
        }

        // Cache of indicator calculations to avoid recalculation
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, List<double?>>>> _cosineCache = new();

        /// <summary>
        /// Results are cached per rule instance and never evicted. The cache holds one entry per
        /// distinct data window and parameter pair for the rule's lifetime.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicators(List<MarketData> data, Dictionary<string, object> parameters)
        {
            // Unboxing throws InvalidCastException if a value arrives as any other type, such as
            // long or double.
            var barsInCycle = (int)parameters["bars_in_cycle"];
            var estDelta = (int)parameters["est_delta"];

            // CACHE KEY: data signature + parameter values
            var dataKey = WfoDataKey.For(data);
            // data must be non-empty, because First() throws on an empty list. The data key uses
            // the bar count, the first and last timestamps to the minute and a hash of the closes.
            var paramKey = $"{barsInCycle}_{estDelta}";

            // CACHE HIT: Return cached results
            if (_cosineCache.ContainsKey(dataKey) && _cosineCache[dataKey].ContainsKey(paramKey))
            {
                // The cached dictionary and its lists are returned directly, not copied, so a
                // caller changing them changes later hits.
                return _cosineCache[dataKey][paramKey];
            }
            
            var closePrices = data.Select(d => d.Close).ToList();

            var results = IndicatorCalculator.CalculateAdaptiveCosine(closePrices, barsInCycle, estDelta, 1.0);

            // Extract cosine value - use CosineUp if available, otherwise CosineDown for directional signals
            var cosine = new List<double?>();
            if (results.ContainsKey("CosineUp") && results.ContainsKey("CosineDown"))
            {
                var cosineUp = results["CosineUp"];
                var cosineDown = results["CosineDown"];

                for (int i = 0; i < cosineUp.Count; i++)
                {
                    // Where CosineUp is NaN the CosineDown value is used, and if both are NaN the
                    // bar becomes null. cosineDown is read at cosineUp's indices, so it must be at
                    // least as long.
                    var cosineValue = !double.IsNaN(cosineUp[i]) ? cosineUp[i] : cosineDown[i];
                    cosine.Add(!double.IsNaN(cosineValue) ? cosineValue : (double?)null);
                }
            }
            else
            {
                // Fallback if cosine calculation fails or insufficient data
                cosine = Enumerable.Repeat((double?)null, data.Count).ToList();
            }

            // Calculate direction series once for efficiency
            var direction = CalculateDirectionSeries(cosine, estDelta);

            // Direction is computed once per cache entry, so GenerateSignals only looks values up
            // per bar.
            var result = new Dictionary<string, List<double?>>
            {
                ["Cosine"] = cosine,
                ["Direction"] = direction
            };

            // Initialize cache structure if needed
            if (!_cosineCache.ContainsKey(dataKey))
                _cosineCache[dataKey] = new Dictionary<string, Dictionary<string, List<double?>>>();

            _cosineCache[dataKey][paramKey] = result;
            return result;
        }
        
        /// <summary>
        /// Calculate direction series once to avoid O(n²) recalculation
        /// </summary>
        private List<double?> CalculateDirectionSeries(List<double?> cosineValues, int estDelta)
        {
            var direction = new List<double?>();
            
            // Example with estDelta 3: entry 5 is Math.Sign(cosine[5] - cosine[2]), and entries 0
            // to 2 are always null. The i < estDelta test short-circuits first, which keeps i -
            // estDelta from going negative. A null cosine on either bar also gives null. Values
            // are -1, 0 or +1.
            for (int i = 0; i < cosineValues.Count; i++)
            {
                // Need at least estDelta bars to calculate direction
                if (i < estDelta || !cosineValues[i].HasValue || !cosineValues[i - estDelta].HasValue)
                {
                    direction.Add(null);
                    continue;
                }
                
                // Direction = sign of (Current - Previous)
                var current = (double)cosineValues[i]!;
                var previous = (double)cosineValues[i - estDelta]!;
                var change = current - previous;

                // Use Math.Sign for consistent -1, 0, +1 values
                direction.Add(Math.Sign(change));
            }
            
            return direction;
        }

        public SignalResult GenerateSignals(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            int barIndex)
        {
            // Bar 0 never signals, having no previous direction.
            if (barIndex < 1) // Need previous bar for direction change
                return new SignalResult();

            if (!indicators.ContainsKey("Direction"))
                return new SignalResult();

            var directionList = indicators["Direction"];
            // barIndex is bounds-checked before either index is read. A null on either bar means
            // no signal.
            if (barIndex >= directionList.Count ||
                !directionList[barIndex].HasValue ||
                !directionList[barIndex - 1].HasValue)
                return new SignalResult();

            var currentDirection = directionList[barIndex]!.Value;
            var previousDirection = directionList[barIndex - 1]!.Value;

            // Only process when direction actually changes
            if (currentDirection == previousDirection)
                return new SignalResult(); // No signal change
            
            // DIRECTION CHANGE LOGIC: 
            // - Previous <= 0, Current > 0 = Enter LONG, Exit SHORT
            // - Previous >= 0, Current < 0 = Enter SHORT, Exit LONG
            bool enterLong = previousDirection <= 0 && currentDirection > 0;
            // exitLong equals enterShort and enterLong equals exitShort. A move from either side
            // to 0 sets no flag, so an open position is held through flat stretches. A move from 0
            // to +1 or -1 enters.
            bool exitLong = previousDirection >= 0 && currentDirection < 0;
            bool enterShort = previousDirection >= 0 && currentDirection < 0;
            bool exitShort = previousDirection <= 0 && currentDirection > 0;

            return new SignalResult
            {
                EnterLong = enterLong,
                ExitLong = exitLong,
                EnterShort = enterShort,
                ExitShort = exitShort
            };
        }
        
        
        /// <summary>
        /// Simulation that includes the unrealized P&amp;L of a position still open at the end
        /// </summary>
        public double SimulateProfitLoss(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // P&L is in price points for a single unit, with every entry and exit at the bar
            // close.
            double totalProfit = 0;
            int currentPosition = 0; // 0 = no position, 1 = long, -1 = short
            double entryPrice = 0;

            if (!indicators.ContainsKey("Direction"))
                return 0.0; // Cannot simulate without directional bias indicator

            // Starts at 1 because GenerateSignals never signals bar 0.
            for (int i = 1; i < data.Count; i++) // Need previous bar for indicator calculation
            {
                var barData = data[i];
                var signals = GenerateSignals(data, indicators, parameters, i);
                
                // State machine to track entry/exit
                if (currentPosition == 0) // No position
                {
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        entryPrice = barData.Close;
                    }
                    else if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = barData.Close;
                    }
                }
                else if (currentPosition == 1) // Long position
                {
                    // Check for exit signal or reverse signal
                    if (signals.ExitLong || signals.EnterShort)
                    {
                        // Exit long position
                        var profit = barData.Close - entryPrice;
                        totalProfit += profit;

                        // Check for new position
                        if (signals.EnterShort)
                        {
                            currentPosition = -1;
                            entryPrice = barData.Close;
                        }
                        else
                        {
                            currentPosition = 0;
                        }
                    }
                }
                else if (currentPosition == -1) // Short position
                {
                    // Check for exit signal or reverse signal
                    if (signals.ExitShort || signals.EnterLong)
                    {
                        // Exit short position
                        var profit = entryPrice - barData.Close;
                        totalProfit += profit;

                        // Check for new position
                        if (signals.EnterLong)
                        {
                            currentPosition = 1;
                            entryPrice = barData.Close;
                        }
                        else
                        {
                            currentPosition = 0;
                        }
                    }
                }
            }

            // Include the unrealized P&L of a position still open at the last bar
            if (currentPosition != 0 && data.Count > 0)
            {
                // Example: a long from 100 with a last close of 103 adds 3, and a short from 100
                // adds -3. This is the close the loop last processed, so a position opened on the
                // last bar adds 0.
                var lastBar = data.Last();
                
                var unrealizedProfit = currentPosition == 1
                    ? lastBar.Close - entryPrice
                    : entryPrice - lastBar.Close;
                totalProfit += unrealizedProfit; // Include unrealized P&L in total
            }

            return totalProfit;
        }

        /// <summary>
        /// Calculate all indicators for the full dataset at once - used by WFO optimization engine
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            // A direct pass-through, so it shares the cache of CalculateIndicators.
            return CalculateIndicators(data, parameters);
        }

        /// <summary>
        /// Raw simulation that does NOT close positions at the end - used by base class
        /// This allows positions to carry over between runs
        /// </summary>
        public ProfitLossResult SimulateProfitLossWithoutFinalClose(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // Same state machine as SimulateProfitLoss, but an open position is reported rather
            // than valued. Its P&L is left out of ProfitLoss.
            double totalProfit = 0;
            int currentPosition = 0; // 0 = no position, 1 = long, -1 = short
            double entryPrice = 0;

            // Without a Direction series the result is flat with no profit.
            if (!indicators.ContainsKey("Direction"))
                return new ProfitLossResult { ProfitLoss = 0.0, FinalPositionState = new PositionState { Position = 0, EntryPrice = 0.0 } };

            for (int i = 1; i < data.Count; i++) // Need previous bar for indicator calculation
            {
                var barData = data[i];
                var signals = GenerateSignals(data, indicators, parameters, i);
                // State machine to track entry/exit
                if (currentPosition == 0) // No position
                {
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        entryPrice = barData.Close;
                    }
                    else if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = barData.Close;
                    }
                }
                else if (currentPosition == 1) // Long position
                {
                    // Check for exit signal or reverse signal
                    if (signals.ExitLong || signals.EnterShort)
                    {
                        // Exit long position
                        totalProfit += (barData.Close - entryPrice);

                        // Check for new position
                        if (signals.EnterShort)
                        {
                            currentPosition = -1;
                            entryPrice = barData.Close;
                        }
                        else
                        {
                            currentPosition = 0;
                            // Entry price is zeroed whenever the position goes flat, so Position 0
                            // always comes with EntryPrice 0.
                            entryPrice = 0;
                        }
                    }
                }
                else if (currentPosition == -1) // Short position
                {
                    // Check for exit signal or reverse signal
                    if (signals.ExitShort || signals.EnterLong)
                    {
                        // Exit short position
                        totalProfit += (entryPrice - barData.Close);

                        // Check for new position
                        if (signals.EnterLong)
                        {
                            currentPosition = 1;
                            entryPrice = barData.Close;
                        }
                        else
                        {
                            currentPosition = 0;
                            entryPrice = 0;
                        }
                    }
                }
            }

            return new ProfitLossResult
            {
                ProfitLoss = totalProfit,
                FinalPositionState = new PositionState { Position = currentPosition, EntryPrice = entryPrice }
            };
        }
    }
}
