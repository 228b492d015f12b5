/*
 * Scores each symbol by RSI over its most recent closes up to the date, with the RSI period capped
 * at 30, and passes the scores to the base class with ascending set to false so the highest RSI
 * ranks first. Symbols that are missing from the price map, fail the data check or have too few
 * closes are not scored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Utilities;
using BrivaNex.RotationEngine.Strategies.Base;

namespace BrivaNex.RotationEngine.Strategies
{
    /// <summary>
    /// RSI Overbought/Oversold rotation strategy
    /// </summary>
    public class RSIOverboughtStrategy : RebalancingStrategyBase
    {
        public override List<(string Symbol, double Ranking)> RankSymbols(
            Dictionary<string, List<PriceData>> prices,
            DateTime date,
            List<string> symbols,
            int lookback)
        {
            var scores = new List<(string Symbol, double Score)>();
            // The lookback becomes the RSI period but is capped at 30: a lookback of 60 uses 30,
            // and a lookback of 14 uses 14.
            var rsiPeriod = Math.Min(lookback, 30);

            foreach (var symbol in symbols)
            {
                if (!prices.ContainsKey(symbol))
                    continue;

                var history = prices[symbol];
                // Ten extra bars beyond the period are asked for so the RSI averages get a few
                // smoothing steps after the first seed.
                if (!HasSufficientData(history, date, rsiPeriod + 10))
                    continue;

                // Takes the newest rsiPeriod + 10 bars on or before the date, then reverses them
                // so the closes run oldest to newest, which CalculateRSI needs to compute its
                // changes in order.
                var recentPrices = history
                    .Where(p => p.Date.Date <= date.Date)
                    .OrderByDescending(p => p.Date)
                    .Take(rsiPeriod + 10)
                    .Select(p => p.Close)
                    .Reverse()
                    .ToList();

                // RSI needs one more close than its period, because it works from the change
                // between each pair of closes.
                if (recentPrices.Count < rsiPeriod + 1)
                    continue;

                var rsi = TechnicalIndicators.CalculateRSI(recentPrices, rsiPeriod);
                scores.Add((symbol, rsi));
            }

            // For RSI, we want higher values (overbought)
            return FilterAndSortSymbols(scores, ascending: false);
        }

        public override string GetName() => "RSI Overbought";
    }
}
