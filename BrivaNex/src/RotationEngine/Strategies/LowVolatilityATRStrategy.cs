using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Utilities;
using BrivaNex.RotationEngine.Strategies.Base;
using Skender.Stock.Indicators;

namespace BrivaNex.RotationEngine.Strategies
{
    /// <summary>
    /// Ranks symbols by ATR% over the lookback: the calmest stock (lowest ATR%) ranks first
    /// </summary>
    public class LowVolatilityATRStrategy : RebalancingStrategyBase
    {
        public override List<(string Symbol, double Ranking)> RankSymbols(
            Dictionary<string, List<PriceData>> prices,
            DateTime date,
            List<string> symbols,
            int lookback)
        {
            var scores = new List<(string Symbol, double Ranking)>();

            foreach (var symbol in symbols)
            {
                if (!prices.ContainsKey(symbol) || !HasSufficientData(prices[symbol], date, lookback))
                    continue;

                // Bars after the ranking date, by calendar day, are excluded, so the score never
                // uses later prices.
                var history = prices[symbol].Where(p => p.Date.Date <= date.Date).OrderBy(p => p.Date).ToList();
                // GetAtr gives one result per quote. The last one is the ATR at the latest bar,
                // and it is null when there are too few bars.
                double? atr = TechnicalIndicators.ToQuotes(history).GetAtr(lookback).Last().Atr;
                // ATR as a percentage of the last close, e.g. ATR 2 on a close of 50 gives 4. A
                // null ATR or a non-positive close gives NaN.
                scores.Add((symbol, atr.HasValue && history[^1].Close > 0 ? atr.Value / history[^1].Close * 100 : double.NaN));
            }

            // Ascending, so the lowest ATR% comes first.
            return FilterAndSortSymbols(scores, ascending: true);
        }

        public override string GetName() => "Low Volatility (ATR%)";
    }
}
