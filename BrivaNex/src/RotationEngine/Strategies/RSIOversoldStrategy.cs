using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Strategies.Base;
using BrivaNex.RotationEngine.Utilities;

namespace BrivaNex.RotationEngine.Strategies;

/// <summary>
/// RSI Oversold strategy - selects symbols with lowest P-period RSI
/// </summary>
public class RSIOversoldStrategy : RebalancingStrategyBase
{
    public override List<(string Symbol, double Ranking)> RankSymbols(
        Dictionary<string, List<PriceData>> prices, 
        DateTime date, 
        List<string> symbols, 
        int lookback)
    {
        var rankings = new List<(string Symbol, double Ranking)>();
        
        // The RSI period is the lookback period, capped at 30
        int rsiPeriod = Math.Min(lookback, 30); // Cap at 30 for performance
        
        foreach (var symbol in symbols)
        {
            if (!prices.ContainsKey(symbol)) continue;
            
            var priceHistory = prices[symbol];
            // Requires more than rsiPeriod + 10 bars up to the date, which is one more than the
            // window actually fetched below.
            if (!HasSufficientData(priceHistory, date, rsiPeriod + 10))
                continue;
            
            // Get price series up to current date
            var priceSeries = priceHistory
                .Where(p => p.Date.Date <= date.Date)
                .OrderByDescending(p => p.Date)
                .Take(rsiPeriod + 10)
                .Select(p => p.Close)
                .Reverse()
                .ToList();
            
            if (priceSeries.Count >= rsiPeriod + 1)
            {
                var rsi = TechnicalIndicators.CalculateRSI(priceSeries.ToList(), rsiPeriod);
                // Negative RSI ranking so the descending sort puts the lowest RSI first
                rankings.Add((symbol, -rsi));
            }
        }
        
        // Rankings that come back NaN or infinite are dropped before sorting.
        return FilterAndSortSymbols(rankings);
    }
    
    public override string GetName() => "RSI Oversold";
}
