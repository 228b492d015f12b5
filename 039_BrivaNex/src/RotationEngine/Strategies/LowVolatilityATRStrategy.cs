using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Utilities;
using BrivaNex.RotationEngine.Strategies.Base;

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

                var history = prices[symbol].Where(p => p.Date.Date <= date.Date).OrderBy(p => p.Date).ToList();
                scores.Add((symbol, TechnicalIndicators.CalculateATRPercent(history, lookback)));
            }

            return FilterAndSortSymbols(scores, ascending: true);
        }

        public override string GetName() => "Low Volatility (ATR%)";
    }
}
