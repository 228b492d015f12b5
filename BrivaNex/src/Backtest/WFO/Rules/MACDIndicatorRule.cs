using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest.WFO.Rules
{
    /// <summary>
    /// MACD indicator-based signal method (Indicator 2 type)
    /// Generates signals based on crossovers between MACD and Signal line
    /// MACD is returned as oscillator value with historical data
    /// </summary>
    public class MACDIndicatorRule : IWfoIndicatorRule
    {
        // Create a cache dictionary to store completed indicator calculations
        // Key: data count, first/last date, close hash and periods, Value: dictionary of MACD, Signal, and Histogram values
        private readonly Dictionary<string, Dictionary<string, List<double?>>> _macdCache =
                new Dictionary<string, Dictionary<string, List<double?>>>();

        public string RuleName => "MACD Signal Line Crossover";

        public List<ParameterDefinition> GetParameterDefinitions()
        {
            var result = new List<ParameterDefinition>
            {
                ParameterDefinition.List("FastPeriod", 8, 10, 12, 14, 16),
                ParameterDefinition.List("SlowPeriod", 22, 26, 30, 35, 40),
                ParameterDefinition.List("SignalPeriod", 6, 9, 12, 15),
                ParameterDefinition.List("SignalType", 0, 1)
            };

            return result;
        }

        /// <summary>
        /// Computes MACD, signal line and histogram for one fast/slow/signal combination and caches
        /// them under a key that also carries the three periods. An empty list throws at
        /// First/Last. Each period must be a boxed int, or the cast fails.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicators(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            int fastPeriod = (int)parameters["FastPeriod"];
            int slowPeriod = (int)parameters["SlowPeriod"];
            int signalPeriod = (int)parameters["SignalPeriod"];

            // Validate that fast period is less than slow period for MACD calculation
            if (fastPeriod >= slowPeriod)
            {
                // With the listed values the largest fast period is 16 and the smallest slow
                // period 22, so grid combinations never reach this throw; only parameters supplied
                // another way can.
                throw new ArgumentException($"Fast period ({fastPeriod}) must be less than slow period ({slowPeriod}) for MACD calculation.");
            }

            // Create a unique key for the cache, data count, first date, last date, and fast and slow periods
            string cacheKey = $"{WfoDataKey.For(data)}_{fastPeriod}_{slowPeriod}_{signalPeriod}";

            // Check if we have cached results first
            if (_macdCache.ContainsKey(cacheKey))
            {
                // The cached dictionary itself is returned, so its lists are shared between calls.
                // The key ignores prices between the first and last bar.
                return _macdCache[cacheKey];
            }

            // Convert to Quote objects for Skender.Stock.Indicators
            List<Quote> quotes = data.Select(d => new Quote
            {
                Date = d.DateTime,
                Open = (decimal)d.Open,
                High = (decimal)d.High,
                Low = (decimal)d.Low,
                Close = (decimal)d.Close,
                Volume = (decimal)d.Volume
            }).ToList();

            // Get MACD results
            var macdResults = Skender.Stock.Indicators.Indicator.GetMacd(quotes, fastPeriod, slowPeriod, signalPeriod);

            // Extract values into lists
            var macdValues = new List<double?>();
            var signalValues = new List<double?>();
            var histogramValues = new List<double?>();

            // Convert to list for indexed access
            var macdResultsList = macdResults.ToList();

            // Align values with the data, using null where MACD is not yet available
            for (int i = 0; i < data.Count; i++)
            {
                // Check that macd indicator has been calculated
                if (i < macdResultsList.Count() && macdResultsList[i].Macd.HasValue)
                {
                    // All three lists stay data.Count long and aligned by index with the bars. A
                    // bar whose MACD is null gets null in all three lists.
                    macdValues.Add(macdResultsList[i].Macd);
                    signalValues.Add(macdResultsList[i].Signal ?? null);
                    histogramValues.Add(macdResultsList[i].Histogram ?? null);
                }
                else
                {
                    // Add null if no Macd value is present
                    macdValues.Add(null);
                    signalValues.Add(null);
                    histogramValues.Add(null);
                }
            }

            var result = new Dictionary<string, List<double?>>
            {
                ["MACD"] = macdValues,
                ["Signal"] = signalValues,
                ["Histogram"] = histogramValues
            };

            _macdCache[cacheKey] = result;

            return result;
        }

        /// <summary>
        /// SignalType 0 trades histogram zero crossings, and any other value trades MACD against
        /// the signal line. Either way MACD must exist at barIndex and barIndex - 1, plus the
        /// series being compared.
        /// </summary>
        public SignalResult GenerateSignals(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            int barIndex)
        {
            // Require at least two cycles for indicator
            if (barIndex < 1)
            {
                return new SignalResult();
            }

            var macd = indicators["MACD"];
            var signal = indicators["Signal"];
            var histogram = indicators["Histogram"];
            // Must be a boxed int; another numeric type fails this cast.
            int signalType = (int)parameters["SignalType"];

            // Check for valid indicator values
            if (barIndex >= macd.Count || !macd[barIndex].HasValue || !macd[barIndex - 1].HasValue)
            {

                return new SignalResult();
            }

            // Signal Type 0: Zero Crossover (using Histogram)
            if (signalType == 0)
            {
                if (!histogram[barIndex].HasValue || !histogram[barIndex - 1].HasValue)
                {
                    return new SignalResult();
                }

                double currentHistogram = histogram[barIndex].Value;
                double priorHistogram = histogram[barIndex - 1].Value;

                // The <= and >= count a bar exactly at zero on the prior side. Histogram -0.2 then
                // 0.3 raises EnterLong and ExitShort. Histogram 0 then -0.1 raises EnterShort but
                // not ExitLong.
                return new SignalResult
                {
                    EnterLong = (priorHistogram <= 0 && currentHistogram > 0),  // Zero line cross up
                    EnterShort = (priorHistogram >= 0 && currentHistogram < 0), // Zero line cross down
                    ExitLong = (priorHistogram > 0 && currentHistogram <= 0),   // Exit on zero cross down
                    ExitShort = (priorHistogram < 0 && currentHistogram >= 0)   // Exit on zero cross up
                };
            }
            // Other signal types: MACD vs Signal Crossover
            else
            {
                if (!signal[barIndex].HasValue || !signal[barIndex - 1].HasValue)
                {
                    return new SignalResult();
                }
                double currentMACD = macd[barIndex].Value;
                double priorMACD = macd[barIndex - 1].Value;
                double currentSignal = signal[barIndex].Value;
                double priorSignal = signal[barIndex - 1].Value;

                // Same boundary rule as the zero-line case, with MACD minus signal in place of the
                // histogram.
                return new SignalResult
                {
                    EnterLong = (priorMACD <= priorSignal && currentMACD > currentSignal),  // MACD crosses above Signal
                    EnterShort = (priorMACD >= priorSignal && currentMACD < currentSignal), // MACD crosses below Signal
                    ExitLong = (priorMACD > priorSignal && currentMACD <= currentSignal),    // Exit on reverse cross
                    ExitShort = (priorMACD < priorSignal && currentMACD >= currentSignal)   // Exit on reverse cross
                };
            }
        }

        /// <summary>
        /// Holds one unit at bar closes with no costs, summed in price points. Returns 0 if any of
        /// the three series is missing. An exit here only goes flat, so an entry signal on the same
        /// bar is not taken; a new position can open on a later bar at the earliest.
        /// </summary>
        public double SimulateProfitLoss(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            return SimulateProfitLossCore(data, indicators, parameters, true, out _, out _);
        }

        private double SimulateProfitLossCore(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            bool closeAtEnd,
            out int finalPosition,
            out double finalPrice)
        {
            finalPosition = 0;
            finalPrice = 0;
            double totalProfitLoss = 0;
            int position = 0; // 0 = no position, 1 = long, -1 = short
            double entryPrice = 0;
            int totalTrades = 0;
            List<double> tradeResults = new List<double>();


            // Validate indicator availability
            if (!indicators.ContainsKey("MACD") || !indicators.ContainsKey("Signal") || !indicators.ContainsKey("Histogram"))
            {
                return 0;
            }

            // Starts at 1 because GenerateSignals needs the previous bar.
            for (int i = 1; i < data.Count; i++)
            {
                var currentBar = data[i];

                // Check for trading signals using current indicator state
                var signal = GenerateSignals(data, indicators, parameters, i);

                if (position == 0)  // No position
                {
                    if (signal.EnterLong)
                    {
                        // Open long position at CLOSE price
                        position = 1;
                        entryPrice = currentBar.Close;
                        totalTrades++;
                    }
                    else if (signal.EnterShort)
                    {
                        // Open short position at CLOSE price
                        position = -1;
                        entryPrice = currentBar.Close;
                        totalTrades++;
                    }
                }
                else if (position == 1)  // Currently long
                {
                    // Only ExitLong closes a long; an EnterShort without ExitLong on the same bar
                    // leaves the long open.
                    if (signal.ExitLong)
                    {
                        // Close long position at current CLOSE
                        double tradeResult = (currentBar.Close - entryPrice);
                        totalProfitLoss += tradeResult;
                        tradeResults.Add(tradeResult);
                        position = 0;
                    }
                }
                else if (position == -1)  // Currently short
                {
                    if (signal.ExitShort)
                    {
                        // Close short position at current CLOSE
                        double tradeResult = (entryPrice - currentBar.Close);
                        totalProfitLoss += tradeResult;
                        tradeResults.Add(tradeResult);
                        position = 0;
                    }
                }
            }

            // Close any open position at the end of the data
            if (closeAtEnd && position != 0 && data.Count > 0)
            {
                // An open position is marked to the last close and added to the total.
                var lastBar = data.Last();
                double finalTradeResult = 0;

                if (position == 1)  // Long position
                {
                    finalTradeResult = (lastBar.Close - entryPrice);
                }
                else  // Short position
                {
                    finalTradeResult = (entryPrice - lastBar.Close);
                }

                totalProfitLoss += finalTradeResult;
                tradeResults.Add(finalTradeResult);
            }

            finalPosition = position;
            finalPrice = position != 0 ? entryPrice : 0;
            return totalProfitLoss;
        }

        /// <summary>
        /// Shares the per-combination cache through CalculateIndicators.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            // Simple wrapper around the existing CalculateIndicators method
            // This is required by IWfoIndicatorRule interface
            return CalculateIndicators(data, parameters);
        }

        public ProfitLossResult SimulateProfitLossWithoutFinalClose(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // Same trading logic as SimulateProfitLoss, but an open position is carried, not closed
            double mainPL = SimulateProfitLossCore(data, indicators, parameters, false, out int position, out double entryPrice);

            return new ProfitLossResult
            {
                ProfitLoss = mainPL,
                FinalPositionState = new PositionState
                {
                    Position = position,
                    EntryPrice = entryPrice
                }
            };
        }
    }
}
