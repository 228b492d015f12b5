/*
 * Scores backtest trades by the ratio of mean to spread of their profit/loss, returning 0 when
 * there is too little data or no spread.
 */
using BrivaNex.Backtest;

namespace BrivaNex.BestFit;

public static class Metric
{
    public static double Sqn(List<Trade> trades)
    {
        var n = trades.Count;
        // Fewer than 30 trades score 0.
        if (n < 30) return 0;

        // A null profit counts as 0, and each value is divided by 100.
        var returns = trades.Select(t => t.ProfitLoss.GetValueOrDefault() / 100.0).ToList();
        var mean = returns.Average();
        // Sample spread, dividing by n-1.
        var stdDev = Math.Sqrt(returns.Sum(x => Math.Pow(x - mean, 2)) / (n - 1));

        // Example: mean 0.5, spread 1 and 36 trades give 0.5 × 6 = 3.
        return stdDev < 0.000001 ? 0 : mean / stdDev * Math.Sqrt(n);
    }

    public static double Sharpe(List<Trade> trades)
    {
        if (trades.Count == 0) return 0;
        var returns = trades.Select(t => t.ProfitLoss.GetValueOrDefault()).ToList();
        var mean = returns.Average();
        // Population spread, dividing by the count, and the result is scaled by the square root of
        // 252.
        var stdDev = Math.Sqrt(returns.Sum(x => Math.Pow(x - mean, 2)) / trades.Count);
        return stdDev < 0.000001 ? 0 : mean / stdDev * Math.Sqrt(252);
    }
}
