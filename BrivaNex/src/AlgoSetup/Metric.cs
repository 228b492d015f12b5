/*
 * Scores a list of trades by the mean of per-trade profit or loss divided by its standard
 * deviation, with a null profit counted as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
namespace BrivaNex.AlgoSetup;

public static class Metric
{
    public static double Sqn(List<Trade> trades)
    {
        int n = trades.Count;
        if (n < 30) return 0;          // statistically invalid
        var pnlPerTrade = trades.Select(t => (t.ProfitLoss ?? 0) / 100).ToList(); // normalise
        double mean = pnlPerTrade.Average();
        // Sample deviation (divides by n - 1), unlike Sharpe's population deviation.
        double std = Math.Sqrt(pnlPerTrade.Sum(x => Math.Pow(x - mean, 2)) / (n - 1));
        return std < 1e-6 ? 0 : mean / std * Math.Sqrt(n);
    }

    public static double Sharpe(List<Trade> trades)
    {
        if (trades.Count == 0) return 0;
        var returns = trades.Select(t => t.ProfitLoss ?? 0).ToList();
        double mean = returns.Average();
        double std = Math.Sqrt(returns.Sum(x => Math.Pow(x - mean, 2)) / returns.Count);
        // Near-zero spread returns 0 instead of dividing, so identical profits on every trade give
        // 0.
        return std < 1e-6 ? 0 : mean / std * Math.Sqrt(252);   // annualise
    }
}
