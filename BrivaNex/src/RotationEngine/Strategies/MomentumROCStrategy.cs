/*
 * Scores each requested symbol by the ratio of its close on the date to its close lookback periods
 * earlier, then passes the scores to the base class with ascending set to false so the strongest
 * risers come first. A symbol is left out if it is missing from the price map, fails the base
 * class data check, or has no close for either date.
 */
using System;
using System.Collections.Generic;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Utilities;
using BrivaNex.RotationEngine.Strategies.Base;

namespace BrivaNex.RotationEngine.Strategies
{
    /// <summary>
    /// Momentum strategy using Rate of Change (ROC)
    /// </summary>
    public class MomentumROCStrategy : RebalancingStrategyBase
    {
        public override List<(string Symbol, double Ranking)> RankSymbols(
            Dictionary<string, List<PriceData>> prices,
            DateTime date,
            List<string> symbols,
            int lookback)
        {
            var scores = new List<(string Symbol, double Score)>();

            foreach (var symbol in symbols)
            {
                if (!prices.ContainsKey(symbol))
                    continue;

                var history = prices[symbol];
                if (!HasSufficientData(history, date, lookback))
                    continue;

                var currentPrice = GetPriceOnDate(history, date);
                var pastPrice = GetPriceNDaysAgo(history, date, lookback);

                if (currentPrice == null || pastPrice == null)
                    continue;

                // The score is a plain ratio, not a percent: a close of 110 against 100 scores
                // 1.1, and a zero past close scores a neutral 1.0.
                var roc = TechnicalIndicators.CalculateROC(currentPrice.Close, pastPrice.Close);
                scores.Add((symbol, roc));
            }

            return FilterAndSortSymbols(scores, ascending: false); // MomentumROC: No penalties - higher ROC wins
        }

        public override string GetName() => "Momentum (ROC)";
    }
}
