using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Functions;

namespace BrivaNex.Backtest.WFO.Rules
{
    /// <summary>
    /// Example implementation: Trend indicator crossing midline
    /// Demonstrates SSoT principle with simple trend-following strategy
    /// </summary>
    public class TrendAdaptiveIndicatorRule : IWfoIndicatorRule
    {
        // Cache all possible TrendFlex indicators for efficiency
        
        // Per-instance cache keyed by dataset
        private readonly Dictionary<string, Dictionary<int, List<double?>>> _trendFlexCache = new();
        
        /// <summary>
        /// Gets the human-readable name of this indicator rule for display purposes.
        /// </summary>
        public string RuleName => "Trend Adaptive";

        /// <summary>
        /// Defines the adjustable parameters for this rule and their value ranges.
        /// </summary>
        public List<ParameterDefinition> GetParameterDefinitions()
        {
            // Every trendflex_length listed here is computed up front for each new dataset, so
            // each added length adds one full series per dataset. Midline values never enter the
            // cached series; they only set the threshold in GenerateSignals.
            return new List<ParameterDefinition>
            {
                ParameterDefinition.List("trendflex_length", new object[] { 3, 5, 8, 10, 12, 15, 20, 25, 30, 35, 40, 45, 50 }),
                ParameterDefinition.List("midline", new object[] { -40, -30, -20, -15, -10, -5, 0, 5, 10, 15, 20, 30, 40 })
            };
        }

        /// <summary>
        /// Calculates indicator values for all data points using the provided parameters.
        /// Uses caching to pre-compute all possible values once for efficiency.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicators(List<Models.MarketData> data, Dictionary<string, object> parameters)
        {
            // Extract current parameters
            var trendFlexLength = (int)parameters["trendflex_length"];
            var midline = Convert.ToDouble(parameters["midline"]);
            
            // Create cache key for current data set
            var cacheKey = WfoDataKey.For(data);
            
            // Check if we already calculated all indicators for this dataset
            if (!_trendFlexCache.ContainsKey(cacheKey))
            {
                // Extract close prices for calculation
                var closePrices = data.Select(d => d.Close).ToArray();
                
                // Pre-calculate ALL possible TrendFlex lengths once (expensive operation)
                var trendFlexDefinitions = GetParameterDefinitions();
                // First throws if no definition carries this exact name, so it must match the name
                // used in GetParameterDefinitions.
                var trendFlexDef = trendFlexDefinitions.First(p => p.Name == "trendflex_length");
                
                // One series per length, keyed without midline because midline only matters when
                // signals are generated. Lengths are read with Cast<int>, so every listed value
                // must be a boxed int; a boxed long or double would throw.
                var allTrendFlexValues = new Dictionary<int, List<double?>>();
                
                // Extract ALL possible TrendFlex lengths from parameter definitions
                var allTrendFlexLengths = trendFlexDef.ValueList.Cast<int>().ToList();
                
                foreach (var length in allTrendFlexLengths)
                {
                    var trendFlexSeries = TrendflexFunction.CalculateSeries(closePrices, length);
                    // NaN values become null so that GenerateSignals, which needs HasValue on both
                    // bars, gives no signal there.
                    var trendFlexList = new List<double?>();
                    foreach (var v in trendFlexSeries)
                        trendFlexList.Add(double.IsNaN(v) ? (double?)null : v);
                    allTrendFlexValues[length] = trendFlexList;
                }
                
                // The dataset key holds bar count, the first and last timestamps to the minute and a
                // hash of the closes. Entries are never removed while the instance lives.
                _trendFlexCache[cacheKey] = allTrendFlexValues;
            }
            
            // Return pre-calculated TrendFlex values for current parameter
            if (!_trendFlexCache.ContainsKey(cacheKey) || !_trendFlexCache[cacheKey].ContainsKey(trendFlexLength))
            {
                // Fallback calculation (shouldn't happen with proper caching)
                var closePrices = data.Select(d => d.Close).ToArray();
                // Reached only for a length outside the listed values, since the block above
                // always fills the cache for this key. The result is not stored, so it is
                // recomputed on every call.
                var trendFlexSeries = TrendflexFunction.CalculateSeries(closePrices, trendFlexLength);
                var fallbackTrendFlexList = new List<double?>();
                foreach (var v in trendFlexSeries)
                    fallbackTrendFlexList.Add(double.IsNaN(v) ? (double?)null : v);
                
                return new Dictionary<string, List<double?>>
                {
                    ["TrendFlex"] = fallbackTrendFlexList
                };
            }
            
            // Returns the cached list itself, so changing it alters what later calls receive.
            return new Dictionary<string, List<double?>>
            {
                ["TrendFlex"] = _trendFlexCache[cacheKey][trendFlexLength]
            };
        }

        /// <summary>
        /// Generates trading signals for a specific bar based on this rule's strategy logic.
        /// </summary>
        public SignalResult GenerateSignals(List<Models.MarketData> data, Dictionary<string, List<double?>> indicators, 
                                          Dictionary<string, object> parameters, int barIndex)
        {
            // Bar 0 has no previous value to compare against.
            if (barIndex < 1) // Need at least 2 bars for crossing detection
                return new SignalResult();

            // Get indicator values
            if (!indicators.ContainsKey("TrendFlex") || !parameters.ContainsKey("midline"))
                return new SignalResult();

            var trendFlexLine = indicators["TrendFlex"];
            var midline = Convert.ToDouble(parameters["midline"]);

            // Check if we have valid values for current and previous bars
            if (barIndex >= trendFlexLine.Count || 
                !trendFlexLine[barIndex].HasValue || !trendFlexLine[barIndex - 1].HasValue)
                return new SignalResult();

            var currentTrendFlex = trendFlexLine[barIndex].Value;
            var previousTrendFlex = trendFlexLine[barIndex - 1].Value;

            // Strategy Logic: TrendFlex midline crossing
            bool enterLong = previousTrendFlex <= midline && currentTrendFlex > midline;
            // Equality on the previous bar counts toward a cross, but the current bar must be
            // strictly past the midline. With midline 0: -2 then 0 gives nothing, then 0 then 3
            // enters long. ExitLong equals EnterShort and ExitShort equals EnterLong.
            bool exitLong = previousTrendFlex >= midline && currentTrendFlex < midline;
            bool enterShort = previousTrendFlex >= midline && currentTrendFlex < midline;
            bool exitShort = previousTrendFlex <= midline && currentTrendFlex > midline;

            return new SignalResult
            {
                EnterLong = enterLong,
                ExitLong = exitLong,
                EnterShort = enterShort,
                ExitShort = exitShort
            };
        }

        /// <summary>
        /// Simulates trading with this rule's logic and calculates total profit/loss.
        /// </summary>
        public double SimulateProfitLoss(List<Models.MarketData> data, Dictionary<string, List<double?>> indicators, 
                                       Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            return SimulateProfitLossCore(data, indicators, parameters, true, out _, out _);
        }

        private double SimulateProfitLossCore(List<Models.MarketData> data, Dictionary<string, List<double?>> indicators,
                                              Dictionary<string, object> parameters, bool closeAtEnd, out int finalPosition, out double finalPrice)
        {
            finalPosition = 0;
            finalPrice = 0.0;
            // Initialize trading state
            double totalProfitLoss = 0.0;
            int currentPosition = 0; // 0: flat, 1: long, -1: short
            double entryPrice = 0.0;
            int totalTrades = 0;
            
            if (!indicators.ContainsKey("TrendFlex") || !parameters.ContainsKey("midline"))
                return 0.0;
            
            var trendFlexLine = indicators["TrendFlex"];
            var midline = Convert.ToDouble(parameters["midline"]);
            
            var tradeProfitLosses = new List<double>();
            
            for (int i = 1; i < data.Count; i++)
            {
                var currentData = data[i];
                var signals = GenerateSignals(data, indicators, parameters, i);
                
                // Enhanced signal processing with full position transitions
                if (currentPosition == 0)
                {
                    // EnterLong needs the current value above midline and EnterShort below it, so
                    // they never fire together and the check order does not matter.
                    if (signals.EnterLong)
                    {
                        currentPosition = 1;
                        // Fills at the signal bar's close with no costs; profit is in price units
                        // for one unit held.
                        entryPrice = currentData.Close;
                        totalTrades++;
                    }
                    else if (signals.EnterShort)
                    {
                        currentPosition = -1;
                        entryPrice = currentData.Close;
                        totalTrades++;
                    }
                }
                else if (currentPosition == 1) // Currently Long
                {
                    // Because ExitLong and EnterShort are the same condition, leaving a long
                    // always reverses into a short.
                    if (signals.ExitLong || signals.EnterShort)
                    {
                        // Example: entry 100, close 103 gives +3.
                        double tradePL = currentData.Close - entryPrice;
                        totalProfitLoss += tradePL;
                        tradeProfitLosses.Add(tradePL);
                        
                        // Check for immediate short entry
                        if (signals.EnterShort)
                        {
                            currentPosition = -1;
                            entryPrice = currentData.Close;
                            totalTrades++;
                        }
                        else
                        {
                            currentPosition = 0;
                        }
                    }
                }
                else if (currentPosition == -1) // Currently Short
                {
                    if (signals.ExitShort || signals.EnterLong)
                    {
                        // Short profit is inverted: entry 100, close 97 gives +3.
                        double tradePL = entryPrice - currentData.Close;
                        totalProfitLoss += tradePL;
                        tradeProfitLosses.Add(tradePL);
                        
                        // Check for immediate long entry
                        if (signals.EnterLong)
                        {
                            currentPosition = 1;
                            entryPrice = currentData.Close;
                            totalTrades++;
                        }
                        else
                        {
                            currentPosition = 0;
                        }
                    }
                }

            }
            
            // Close any remaining position at the end of data
            if (closeAtEnd && currentPosition != 0 && data.Count > 0)
            {
                // If a reversal happened on the last bar, that position opened at this same close,
                // so closing it adds 0.
                var lastBar = data.Last();
                double finalTradePL = currentPosition == 1 
                    ? lastBar.Close - entryPrice 
                    : entryPrice - lastBar.Close;
                totalProfitLoss += finalTradePL;
                tradeProfitLosses.Add(finalTradePL);
            }
            
            finalPosition = currentPosition;
            finalPrice = currentPosition != 0 ? entryPrice : 0.0;
            return totalProfitLoss;
        }


        /// <summary>
        /// Pre-calculates all indicator values for the entire dataset once for WFO optimization.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(List<Models.MarketData> data, Dictionary<string, object> parameters)
        {
            // For TrendFlex indicator, this is the same as CalculateIndicators since it doesn't use sliding windows
            return CalculateIndicators(data, parameters);
        }
        
        /// <summary>
        /// Simulates profit/loss without closing an open position at the end, and reports that
        /// position as the final state so it can be carried forward.
        /// </summary>
        public ProfitLossResult SimulateProfitLossWithoutFinalClose(List<Models.MarketData> data, Dictionary<string, List<double?>> indicators,
                                                                    Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
        {
            var profitLoss = SimulateProfitLossCore(data, indicators, parameters, false, out int finalPosition, out double finalPrice);
            return new ProfitLossResult
            {
                ProfitLoss = profitLoss,
                FinalPositionState = new PositionState { Position = finalPosition, EntryPrice = finalPrice }
            };
        }
    }
}
