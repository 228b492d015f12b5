/*
 * Holds stateless numeric helpers used by the rotation strategies and by performance reporting: a
 * price ratio, RSI, percent change, mean return, sample volatility, CAGR and maximum drawdown. It
 * also converts price bars into quotes for the Skender indicator library. Each helper returns a
 * neutral value such as 0, 1.0 or 50 when its input is too short or would divide by zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;
using Skender.Stock.Indicators;

namespace BrivaNex.RotationEngine.Utilities
{
    /// <summary>
    /// Technical indicators for rotation strategies
    /// </summary>
    public static class TechnicalIndicators
    {
        /// <summary>
        /// Calculate Rate of Change (ROC)
        /// </summary>
        public static double CalculateROC(double currentPrice, double pastPrice)
        {
            // A zero past price gives a ratio of 1.0, so that symbol counts as flat and the
            // division is avoided.
            if (pastPrice == 0) return 1.0;
            return currentPrice / pastPrice;
        }

        /// <summary>
        /// Calculate RSI (14-period default)
        /// </summary>
        public static double CalculateRSI(List<double> prices, int period = 14)
        {
            // With n closes there are n − 1 changes, so the RSI period needs at least period + 1
            // closes. Shorter input returns the neutral 50.
            if (prices.Count < period + 1)
                return 50.0; // Neutral

            var gains = new List<double>();
            var losses = new List<double>();

            for (int i = 1; i < prices.Count; i++)
            {
                var change = prices[i] - prices[i - 1];
                gains.Add(change > 0 ? change : 0);
                losses.Add(change < 0 ? Math.Abs(change) : 0);
            }

            if (gains.Count < period)
                return 50.0;

            // The averages are seeded from the first period changes. Each later change is then
            // blended in with Wilder smoothing, where the new average is (old × (period − 1) +
            // value) / period.
            var avgGain = gains.Take(period).Average();
            var avgLoss = losses.Take(period).Average();

            // Smooth the averages
            for (int i = period; i < gains.Count; i++)
            {
                avgGain = ((avgGain * (period - 1)) + gains[i]) / period;
                avgLoss = ((avgLoss * (period - 1)) + losses[i]) / period;
            }

            // With no average loss the RSI is 100. This includes a flat series, where both
            // averages are 0. As a worked example, an average gain of 1 and an average loss of 0.5
            // give rs = 2 and an RSI of 100 − 100/3 ≈ 66.67.
            if (avgLoss == 0)
                return 100.0;

            var rs = avgGain / avgLoss;
            return 100.0 - (100.0 / (1.0 + rs));
        }

        /// <summary>
        /// Calculate percentage change
        /// </summary>
        public static double CalculatePercentageChange(double current, double previous)
        {
            // The result is in percent: 110 against 100 gives 10. A zero base returns 0 so the
            // division is avoided.
            if (previous == 0) return 0;
            return ((current - previous) / previous) * 100;
        }

        /// <summary>
        /// Calculate average return
        /// </summary>
        public static double CalculateAverageReturn(List<double> returns)
        {
            return returns.Count > 0 ? returns.Average() : 0;
        }

        /// <summary>
        /// Calculate standard deviation (volatility)
        /// </summary>
        public static double CalculateVolatility(List<double> returns)
        {
            // This is the sample standard deviation, which divides by n − 1. Fewer than two
            // returns have no spread and return 0.
            if (returns.Count < 2) return 0;

            var mean = returns.Average();
            var sumSquaredDeviations = returns.Sum(r => Math.Pow(r - mean, 2));
            return Math.Sqrt(sumSquaredDeviations / (returns.Count - 1));
        }

        /// <summary>
        /// Calculate CAGR (Compound Annual Growth Rate)
        /// </summary>
        public static double CalculateCAGR(double startValue, double endValue, double years)
        {
            if (startValue <= 0 || endValue <= 0 || years <= 0) return 0;
            // For example, growing from 100 to 121 over 2 years gives (1.21)^(1/2) − 1 = 0.10. The
            // result is a fraction, not a percent, and any non-positive input returns 0.
            return Math.Pow(endValue / startValue, 1.0 / years) - 1;
        }

        /// <summary>
        /// Calculate max drawdown
        /// </summary>
        public static double CalculateMaxDrawdown(List<double> equityCurve)
        {
            if (equityCurve.Count < 2) return 0;

            double maxDrawdown = 0;
            double peak = equityCurve[0];

            for (int i = 1; i < equityCurve.Count; i++)
            {
                if (equityCurve[i] > peak)
                    peak = equityCurve[i];

                // The drawdown is measured from the highest value seen so far. For the curve 100,
                // 120, 90 the peak is 120 and the drawdown is 30/120 = 0.25, which the method
                // returns as 25.
                var drawdown = (peak - equityCurve[i]) / peak;
                if (drawdown > maxDrawdown)
                    maxDrawdown = drawdown;
            }

            return maxDrawdown * 100; // Return as percentage
        }

        /// <summary>
        /// The bars as quotes for the indicator library
        /// </summary>
        public static List<Quote> ToQuotes(IEnumerable<PriceData> bars)
        {
            // The OHLC and volume values are cast from double to decimal because the library's
            // Quote type stores decimals.
            return bars.Select(b => new Quote { Date = b.Date, Open = (decimal)b.Open, High = (decimal)b.High, Low = (decimal)b.Low, Close = (decimal)b.Close, Volume = (decimal)b.Volume }).ToList();
        }
    }
}
