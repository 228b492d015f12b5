/*
 * Backtests a CCI threshold-crossover strategy for walk-forward optimization. CalculateIndicators
 * computes CCI for every Period in the grid on the first call per data key and serves later calls
 * from a per-instance cache. GenerateSignals compares two neighbouring CCI values against the
 * Oversold and Overbought levels. SimulateProfitLossCore steps through the bars, asks
 * GenerateSignals about each one, and opens, reverses or closes a single position at bar closes.
 * The two public simulations differ only in whether a position still open after the last bar is
 * closed there or handed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest.WFO.Rules
{
    /// <summary>
    /// CCI indicator-based signal method (Indicator 2 type)
    /// Generates signals based on CCI crossing above/below threshold levels
    /// CCI is returned as oscillator value with historical data
    /// </summary>
    public class CCISignalMethod : IWfoIndicatorRule
    {
        // Create the cache dictionary
        private readonly Dictionary<string, Dictionary<int, List<double?>>> _cciCache =
            new Dictionary<string, Dictionary<int, List<double?>>>();

        public string RuleName => "CCI Crossover";

        /// <summary>
        /// These Period values are the only ones CalculateIndicators precomputes, so any other
        /// Period fails the cache lookup; the grid has 10 × 7 × 7 = 490 combinations.
        /// </summary>
        public List<ParameterDefinition> GetParameterDefinitions()
        {
            var result = new List<ParameterDefinition>
            {
                ParameterDefinition.List("Period", 5, 8, 10, 14, 20, 25, 30, 35, 40, 50),
                ParameterDefinition.List("Oversold", -200, -175, -150, -125, -100, -75, -50),
                ParameterDefinition.List("Overbought", 50, 75, 100, 125, 150, 175, 200)
            };

            return result;
        }

        public Dictionary<string, List<double?>> CalculateIndicators(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            int period = (int)parameters["Period"];

            // Create cache key
            string cacheKey = WfoDataKey.For(data);

            // Check if we have cached results
            if (!_cciCache.ContainsKey(cacheKey))
            {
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

                // Calculate CCI for all optimizable periods
                var periodParams = GetParameterDefinitions()
                    .First(p => p.Name == "Period");

                // The cache key holds no period, so the first call for a series computes all ten
                // periods and later calls for any listed period only index this map.
                Dictionary<int, List<double?>> periodCache = new Dictionary<int, List<double?>>();

                foreach (int p in periodParams.ValueList.Cast<int>())
                {
                    var cciResults = Skender.Stock.Indicators.Indicator.GetCci(quotes, p);
                    var cciValues = new List<double?>();

                    // Add nulls for the initial lookback period
                    for (int i = 0; i < p; i++)
                    {
                        // The first p slots are null and the first p library results are skipped,
                        // so the list keeps the length of the result sequence: with 100 bars and p
                        // = 14, indices 0–13 are null and 14–99 hold CCI.
                        cciValues.Add(null);
                    }

                    // Add CCI values
                    foreach (var cciResult in cciResults.Skip(p))
                    {
                        cciValues.Add(cciResult.Cci);
                    }

                    periodCache[p] = cciValues;
                }

                // The key is the bar count, the first and last timestamps and a hash of the closes,
                // so two series with equal length and endpoints but different prices get separate entries.
                _cciCache[cacheKey] = periodCache;
            }

            // Throws KeyNotFoundException for a Period not in the list; the list handed out is the
            // cached instance itself, so mutating it alters every later result for that key.
            var result = new Dictionary<string, List<double?>>
            {
                ["CCI"] = _cciCache[cacheKey][period]
            };

            return result;
        }

        public SignalResult GenerateSignals(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            int barIndex)
        {
            if (barIndex < 1) // Need at least 1 prior cycle to detect crossover
            {
                return new SignalResult();
            }

            var cci = indicators["CCI"];
            double oversold = Convert.ToDouble(parameters["Oversold"]);
            double overbought = Convert.ToDouble(parameters["Overbought"]);

            // Bars past the end of the list, and bars whose own or prior value is a warm-up null,
            // give no signal; with p = 14 the first bar that can signal is 15.
            if (barIndex >= cci.Count ||
                !cci[barIndex].HasValue ||
                !cci[barIndex - 1].HasValue)
            {
                return new SignalResult();
            }

            double currentCCI = cci[barIndex].Value;
            double priorCCI = cci[barIndex - 1].Value;

            // Crossover signals
            bool crossAboveOversold = (priorCCI < oversold && currentCCI > oversold);
            // Both tests are strict, so touching a level is not a cross: with Oversold −100, a
            // move from −110 to −90 counts but −100 to −90 does not. Every listed Oversold is
            // negative and every Overbought positive, so both flags can't be set on one bar.
            bool crossBelowOverbought = (priorCCI > overbought && currentCCI < overbought);

            // Each cross sets two flags, so an upward Oversold cross closes a short and opens a
            // long on the same bar, which the simulation treats as a reversal.
            return new SignalResult
            {
                EnterLong = crossAboveOversold,  // Bounce from oversold = long
                ExitLong = crossBelowOverbought,
                EnterShort = crossBelowOverbought,  // Decline from overbought = short
                ExitShort = crossAboveOversold
            };
        }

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
            // Assigned up front because the early return below must leave the out values set; that
            // path reports a flat position.
            finalPosition = 0;
            finalPrice = 0;
            double totalProfitLoss = 0;
            int position = 0; // 0 = no position, 1 = long, -1 = short
            double entryPrice = 0;
            int totalTrades = 0;
            List<double> tradeResults = new List<double>();

            if (!indicators.ContainsKey("CCI") ||
                !parameters.ContainsKey("Oversold") || !parameters.ContainsKey("Overbought"))
            {
                return 0;
            }

            var cci = indicators["CCI"];
            double oversold = Convert.ToDouble(parameters["Oversold"]);
            double overbought = Convert.ToDouble(parameters["Overbought"]);

            // Starts at 1 because GenerateSignals needs a prior bar. Fills use the close of the
            // signalling bar, and P/L is summed in raw price units for one unit with no costs.
            for (int i = 1; i < data.Count; i++)
            {
                var currentBar = data[i];
                var signal = GenerateSignals(data, indicators, parameters, i);

                // No position - check for entries
                if (position == 0)
                {
                    if (signal.EnterLong)
                    {
                        position = 1;
                        entryPrice = currentBar.Close;
                        totalTrades++;
                    }
                    else if (signal.EnterShort)
                    {
                        position = -1;
                        entryPrice = currentBar.Close;
                        totalTrades++;
                    }
                }
                // Holding long position
                else if (position == 1)
                {
                    // ExitLong and EnterShort come from the same cross in this rule; a long from
                    // 100 crossed down at 105 books +5 and reopens short at 105.
                    if (signal.ExitLong || signal.EnterShort)
                    {
                        double tradeResult = currentBar.Close - entryPrice;
                        totalProfitLoss += tradeResult;
                        tradeResults.Add(tradeResult);

                        // Reverse or close
                        if (signal.EnterShort)
                        {
                            position = -1;
                            entryPrice = currentBar.Close;
                            totalTrades++;
                        }
                        else
                        {
                            position = 0;
                        }
                    }
                }
                // Holding short position
                else if (position == -1)
                {
                    // Mirror of the long branch: that short, crossed up at 98, books 105 − 98 = +7
                    // and goes long at 98.
                    if (signal.ExitShort || signal.EnterLong)
                    {
                        double tradeResult = entryPrice - currentBar.Close;
                        totalProfitLoss += tradeResult;
                        tradeResults.Add(tradeResult);

                        // Reverse or close
                        if (signal.EnterLong)
                        {
                            position = 1;
                            entryPrice = currentBar.Close;
                            totalTrades++;
                        }
                        else
                        {
                            position = 0;
                        }
                    }
                }
            }

            // Close any open position at the end
            if (closeAtEnd && position != 0 && data.Count > 0)
            {
                // Values the open trade at the final close; a short from 105 ending at 102 adds
                // +3.
                var lastBar = data.Last();
                double finalTradeResult = 0;

                if (position == 1)
                {
                    finalTradeResult = lastBar.Close - entryPrice;
                }
                else
                {
                    finalTradeResult = entryPrice - lastBar.Close;
                }

                totalProfitLoss += finalTradeResult;
                tradeResults.Add(finalTradeResult);
            }


            // The final close does not reset position, so with closeAtEnd true these still report
            // the side and entry price of the trade just closed.
            finalPosition = position;
            finalPrice = position != 0 ? entryPrice : 0;
            return totalProfitLoss;
        }

        /// <summary>
        /// Returns the same cached series as CalculateIndicators, so CCI is computed once per data
        /// key.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            // Simple wrapper around the existing CalculateIndicators method
            // This is required by IWfoIndicatorRule interface
            return CalculateIndicators(data, parameters);
        }

        /// <summary>
        /// ProfitLoss holds only closed trades; a trade still open after the last bar adds nothing
        /// and appears in FinalPositionState as 1 or −1 with its entry price, or as 0 and 0 when
        /// flat.
        /// </summary>
        public ProfitLossResult SimulateProfitLossWithoutFinalClose(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            TimeSpan entryTime,
            TimeSpan exitTime)
        {
            // Runs the simulation without a final close and reports the open position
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
