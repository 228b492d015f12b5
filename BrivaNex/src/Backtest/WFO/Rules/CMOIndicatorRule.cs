/*
 * Backtests a Chande Momentum Oscillator strategy that trades when the oscillator crosses back
 * inside its Oversold or Overbought level. Series for every grid Period are computed together on
 * the first CalculateIndicators call for a data key and cached per instance. GenerateSignals turns
 * the prior and current values into entry and exit flags. SimulateProfitLossCore walks the bars
 * with those flags, holds at most one position and fills at closes. SimulateProfitLoss closes
 * whatever is open at the last bar, while SimulateProfitLossWithoutFinalClose returns it instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest.WFO.Rules
{
    /// <summary>
    /// CMO indicator-based position logic
    /// Generates signals based on CMO crossing above/below threshold levels
    /// CMO is returned as oscillator value with historical data
    /// </summary>
    public class CMOIndicatorRule : IWfoIndicatorRule
    {
        // Create the cache dictionary
        private readonly Dictionary<string, Dictionary<int, List<double?>>> _cmoCache =
            new Dictionary<string, Dictionary<int, List<double?>>>();

        public string RuleName => "CMO Support/Resistance";

        /// <summary>
        /// CMO lies between −100 and +100, so these thresholds sit inside its range; the grid holds
        /// 10 × 6 × 6 = 360 combinations, and the Period list also fixes which periods the cache
        /// holds.
        /// </summary>
        public List<ParameterDefinition> GetParameterDefinitions()
        {
            var result = new List<ParameterDefinition>
            {
                ParameterDefinition.List("Period", 5, 8, 10, 14, 20, 25, 30, 35, 40, 50),
                ParameterDefinition.List("Oversold", -70, -60, -50, -40, -30, -20),
                ParameterDefinition.List("Overbought", 20, 30, 40, 50, 60, 70)
            };

            return result;
        }

        public Dictionary<string, List<double?>> CalculateIndicators(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            // Period must be a boxed int to unbox; a Period not listed in the grid passes here but
            // throws KeyNotFoundException when the cached series is looked up below.
            int period = (int)parameters["Period"];

            // Create cache key
            string cacheKey = WfoDataKey.For(data);

            // Check if we have cached results
            if (!_cmoCache.ContainsKey(cacheKey))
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

                // Calculate CMO for all optimizable periods
                var periodParams = GetParameterDefinitions()
                    .First(p => p.Name == "Period");

                // Stored under a key of bar count, first/last timestamp and a hash of the closes,
                // so series with the same length and endpoints but different prices get separate entries.
                Dictionary<int, List<double?>> periodCache = new Dictionary<int, List<double?>>();

                // Each listed period gets its own series under the one data key, so switching
                // Period between optimizer runs on the same data costs only a lookup.
                foreach (int p in periodParams.ValueList.Cast<int>())
                {
                    var cmoResults = Skender.Stock.Indicators.Indicator.GetCmo(quotes, p);
                    var cmoValues = new List<double?>();

                    // Add nulls for the initial lookback period
                    for (int i = 0; i < p; i++)
                    {
                        // The loop pads p nulls and the library's first p results are dropped, so
                        // the series length equals the result count; for 60 bars and p = 20, slots
                        // 0–19 are null and 20–59 carry CMO.
                        cmoValues.Add(null);
                    }

                    // Add CMO values
                    foreach (var cmoResult in cmoResults.Skip(p))
                    {
                        cmoValues.Add(cmoResult.Cmo);
                    }

                    periodCache[p] = cmoValues;
                }

                // Store all calculated periods in the cache
                _cmoCache[cacheKey] = periodCache;

            }

            // Return the cached CMO for the requested period
            var result = new Dictionary<string, List<double?>>
            {
                ["CMO"] = _cmoCache[cacheKey][period]
            };

            return result;
        }

        public SignalResult GenerateSignals(
            List<MarketData> data,
            Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters,
            int barIndex)
        {
            // Bar 0 has no predecessor to compare against and yields an empty result.
            if (barIndex < 1)      // Need at least 1 prior cycle to detect crossover
            {
                return new SignalResult();
            }

            var cmo = indicators["CMO"];
            double oversold = Convert.ToDouble(parameters["Oversold"]);
            double overbought = Convert.ToDouble(parameters["Overbought"]);

            // Warm-up nulls on this or the previous bar, or an index past the series, give no
            // signal; for p = 20, bar 21 is the earliest that can fire.
            if (barIndex >= cmo.Count ||
                !cmo[barIndex].HasValue ||
                !cmo[barIndex - 1].HasValue)
            {
                return new SignalResult();
            }

            double currentCMO = cmo[barIndex].Value;
            double priorCMO = cmo[barIndex - 1].Value;

            // Crossover signals
            bool crossAboveOversold = (priorCMO < oversold && currentCMO > oversold);
            // The inequalities are strict: with Oversold −50, a move from −55 to −45 is a cross
            // but −50 to −45 is not. Every listed Oversold level is below every Overbought level,
            // so one bar never sets both.
            bool crossBelowOverbought = (priorCMO > overbought && currentCMO < overbought);

            // The flags are paired, so the same cross that exits one side also enters the other.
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
            // Set before the guard below, which returns 0 and reports a flat position when an
            // indicator or threshold is missing.
            finalPosition = 0;
            finalPrice = 0;
            double totalProfitLoss = 0;
            // 0 means flat, 1 long, −1 short; only one position is ever held.
            int position = 0;
            double entryPrice = 0;
            int totalTrades = 0;
            List<double> tradeResults = new List<double>();

            // A missing "CMO", "Oversold" or "Overbought" key returns 0 instead of throwing.
            if (!indicators.ContainsKey("CMO") ||
                !parameters.ContainsKey("Oversold") || !parameters.ContainsKey("Overbought"))
            {
                return 0;
            }

            var cmo = indicators["CMO"];
            double oversold = Convert.ToDouble(parameters["Oversold"]);
            double overbought = Convert.ToDouble(parameters["Overbought"]);

            // Starts at bar 1 so every bar has a predecessor; each fill is at the signalling bar's
            // close, and P/L is one unit in price points, without costs.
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
                    // Closing a long also opens a short when EnterShort is set: entered at 50 and
                    // exited at 53, it books +3 and leaves a short at 53.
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
                    // Short P/L is entry minus close; that short, reversed at 51, books +2 and
                    // goes long at 51.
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
                // Only reached when closeAtEnd is true; the open trade is marked to the last
                // close, so a long from 51 ending at 54 adds +3.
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

            // The final close leaves position untouched, so these describe the last trade even
            // after it was closed above.
            finalPosition = position;
            finalPrice = position != 0 ? entryPrice : 0;
            return totalProfitLoss;
        }

        /// <summary>
        /// Shares the CalculateIndicators cache, so full-dataset calls do not recompute CMO for a
        /// known data key.
        /// </summary>
        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(
            List<MarketData> data,
            Dictionary<string, object> parameters)
        {
            // Simple wrapper around the existing CalculateIndicators method
            return CalculateIndicators(data, parameters);
        }

        /// <summary>
        /// ProfitLoss excludes the open trade; FinalPositionState carries its side and entry price,
        /// or 0 and 0 when flat.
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
