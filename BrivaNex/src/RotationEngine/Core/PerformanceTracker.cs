/*
 * Turns an equity curve and a list of closed trades into one PerformanceMetrics summary.
 * CalculateMetrics derives the total return, CAGR, win statistics, drawdown and its date, then
 * feeds CalculateDailyReturns into CalculateSharpeRatio. Drawdown depth, CAGR and volatility come
 * from TechnicalIndicators. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Utilities;

namespace BrivaNex.RotationEngine.Core
{
    /// <summary>
    /// Calculates performance metrics from equity curve and trades
    /// </summary>
    public class PerformanceTracker : IPerformanceTracker
    {
        public PerformanceMetrics CalculateMetrics(List<(DateTime date, double equity)> equityCurve, List<PairedTrade> pairedTrades, double initialCash)
        {
            // An empty curve returns a newly constructed PerformanceMetrics without looking at the
            // trades.
            if (equityCurve.Count == 0)
            {
                return new PerformanceMetrics();
            }

            var finalEquity = equityCurve.Last().equity;
            var totalReturn = ((finalEquity - initialCash) / initialCash) * 100;

            var startDate = equityCurve.First().date;
            var endDate = equityCurve.Last().date;
            // Years are measured in 365.25-day units between the first and last dates. One point,
            // or identical dates, gives 0 years and a CAGR of 0.
            var years = (endDate - startDate).TotalDays / 365.25;
            var cagr = years > 0 ? TechnicalIndicators.CalculateCAGR(initialCash, finalEquity, years) * 100 : 0;

            // Zero-PnL trades count toward TotalTrades and the win-rate denominator but are
            // neither winners nor losers; for example, 6 winners out of 10 trades give a win rate
            // of 60.
            var winners = pairedTrades.Where(t => t.Pnl > 0).ToList();
            var losers = pairedTrades.Where(t => t.Pnl < 0).ToList();
            var winRate = pairedTrades.Count > 0 ? (double)winners.Count / pairedTrades.Count * 100 : 0;

            var totalGains = winners.Sum(t => t.Pnl);
            var totalLosses = Math.Abs(losers.Sum(t => t.Pnl));

            var maxDrawdown = TechnicalIndicators.CalculateMaxDrawdown(equityCurve.Select(e => e.equity).ToList());
            // Date of the deepest fall below the running peak (null when equity never fell)
            DateTime? maxDrawdownDate = null;
            // The peak starts at double.MinValue so the first equity sets it, and the peak > 0
            // check guards the division. A fall from 100 to 80 records a depth of 0.2 and that
            // point's date. A later fall of equal depth keeps the earlier date, because the test
            // is strict.
            double peak = double.MinValue, deepest = 0;
            foreach (var (date, equity) in equityCurve)
            {
                peak = Math.Max(peak, equity);
                if (peak > 0 && (peak - equity) / peak > deepest)
                {
                    deepest = (peak - equity) / peak;
                    maxDrawdownDate = date;
                }
            }

            // Calculate daily returns for Sharpe ratio
            var dailyReturns = CalculateDailyReturns(equityCurve);
            var sharpeRatio = CalculateSharpeRatio(dailyReturns);

            return new PerformanceMetrics
            {
                TotalReturn = totalReturn,
                CAGR = cagr,
                WinRate = winRate,
                TotalTrades = pairedTrades.Count,
                Winners = winners.Count,
                Losers = losers.Count,
                TotalGains = totalGains,
                TotalLosses = totalLosses,
                MaxDrawdown = maxDrawdown,
                MaxDrawdownDate = maxDrawdownDate,
                SharpeRatio = sharpeRatio
            };
        }

        private List<double> CalculateDailyReturns(List<(DateTime date, double equity)> equityCurve)
        {
            var returns = new List<double>();
            for (int i = 1; i < equityCurve.Count; i++)
            {
                var prev = equityCurve[i - 1].equity;
                var curr = equityCurve[i].equity;
                // Steps from non-positive equity are skipped, so the list can hold fewer than
                // Count-1 returns.
                if (prev > 0)
                {
                    var ret = (curr - prev) / prev;
                    returns.Add(ret);
                }
            }
            return returns;
        }

        private double CalculateSharpeRatio(List<double> dailyReturns, double riskFreeRate = 0.02)
        {
            if (dailyReturns.Count < 2)
                return 0.0;

            var avgReturn = dailyReturns.Average();
            // Example: a mean daily return of 0.0005 annualizes to 0.126, and a daily volatility
            // of 0.01 annualizes to about 0.159, giving (0.126 - 0.02)/0.159 ≈ 0.67. riskFreeRate
            // is an annual fraction.
            var annualizedReturn = avgReturn * 252; // Assume 252 trading days per year
            var volatility = TechnicalIndicators.CalculateVolatility(dailyReturns);
            var annualizedVolatility = volatility * Math.Sqrt(252);

            if (annualizedVolatility == 0)
                return 0.0;

            return (annualizedReturn - riskFreeRate) / annualizedVolatility;
        }
    }
}
