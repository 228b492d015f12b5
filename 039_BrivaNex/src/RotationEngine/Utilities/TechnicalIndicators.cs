using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.RotationEngine.Interfaces;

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
            // Returns 1.0, meaning no change, when the past price is zero, to avoid dividing by
            // zero. The value is a ratio, e.g. 110/100 = 1.1.
            if (pastPrice == 0) return 1.0;
            return currentPrice / pastPrice;
        }

        /// <summary>
        /// Calculate RSI (14-period default)
        /// </summary>
        public static double CalculateRSI(List<double> prices, int period = 14)
        {
            // Returns a neutral 50 when there are too few prices, e.g. fewer than 15 for period
            // 14.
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

            // The first period changes are seeded with a simple average. Later changes use Wilder
            // smoothing: avg = (avg*(p-1) + x)/p.
            var avgGain = gains.Take(period).Average();
            var avgLoss = losses.Take(period).Average();

            // Smooth the averages
            for (int i = period; i < gains.Count; i++)
            {
                avgGain = ((avgGain * (period - 1)) + gains[i]) / period;
                avgLoss = ((avgLoss * (period - 1)) + losses[i]) / period;
            }

            // With no losses the RSI is 100. This also covers a flat series, where both averages
            // are zero.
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
            if (returns.Count < 2) return 0;

            var mean = returns.Average();
            var sumSquaredDeviations = returns.Sum(r => Math.Pow(r - mean, 2));
            // Uses the sample standard deviation, dividing by n-1.
            return Math.Sqrt(sumSquaredDeviations / (returns.Count - 1));
        }

        /// <summary>
        /// Calculate CAGR (Compound Annual Growth Rate)
        /// </summary>
        public static double CalculateCAGR(double startValue, double endValue, double years)
        {
            if (startValue <= 0 || endValue <= 0 || years <= 0) return 0;
            // Example: 100 growing to 121 over 2 years gives 0.10.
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

                // Drawdown is measured as a fraction of the running peak. A peak of 0 would divide
                // by zero.
                var drawdown = (peak - equityCurve[i]) / peak;
                if (drawdown > maxDrawdown)
                    maxDrawdown = drawdown;
            }

            return maxDrawdown * 100; // Return as percentage
        }

        /// <summary>
        /// Simple moving average of the last period values (NaN when fewer)
        /// </summary>
        public static double CalculateSMA(IList<double> values, int period)
        {
            if (period <= 0 || values.Count < period) return double.NaN;
            return values.Skip(values.Count - period).Average();
        }

        /// <summary>
        /// Exponential moving average at the last value, seeded with the SMA of the first period values
        /// </summary>
        public static double CalculateEMA(IList<double> values, int period)
        {
            if (period <= 0 || values.Count < period) return double.NaN;
            double k = 2.0 / (period + 1);
            double ema = values.Take(period).Average();
            for (int i = period; i < values.Count; i++)
                ema = values[i] * k + ema * (1 - k);
            return ema;
        }

        /// <summary>
        /// Linearly weighted moving average of the last period values
        /// </summary>
        public static double CalculateWMA(IList<double> values, int period)
        {
            if (period <= 0 || values.Count < period) return double.NaN;
            double sum = 0, weights = 0;
            for (int i = 0; i < period; i++)
            {
                sum += values[values.Count - period + i] * (i + 1);
                weights += i + 1;
            }
            return sum / weights;
        }

        /// <summary>
        /// Hull moving average: WMA(2*WMA(n/2) - WMA(n), sqrt(n))
        /// </summary>
        public static double CalculateHMA(IList<double> values, int period)
        {
            int sqrtPeriod = Math.Max(1, (int)Math.Round(Math.Sqrt(period)));
            if (period < 2 || values.Count < period + sqrtPeriod - 1) return double.NaN;
            var raw = new List<double>();
            for (int end = values.Count - sqrtPeriod + 1; end <= values.Count; end++)
            {
                var prefix = values.Take(end).ToList();
                raw.Add(2 * CalculateWMA(prefix, period / 2) - CalculateWMA(prefix, period));
            }
            return CalculateWMA(raw, sqrtPeriod);
        }

        /// <summary>
        /// Wilder's ADX with +DI and -DI at the last bar (NaN when fewer than 2*period+1 bars)
        /// </summary>
        public static (double Adx, double PlusDI, double MinusDI) CalculateADX(IList<PriceData> bars, int period)
        {
            if (period <= 0 || bars.Count < 2 * period + 1) return (double.NaN, double.NaN, double.NaN);
            double trS = 0, plusS = 0, minusS = 0, adx = 0, plusDI = 0, minusDI = 0;
            var dx = new List<double>();
            for (int i = 1; i < bars.Count; i++)
            {
                double up = bars[i].High - bars[i - 1].High, down = bars[i - 1].Low - bars[i].Low;
                double plusDM = up > down && up > 0 ? up : 0, minusDM = down > up && down > 0 ? down : 0;
                double tr = Math.Max(bars[i].High - bars[i].Low,
                    Math.Max(Math.Abs(bars[i].High - bars[i - 1].Close), Math.Abs(bars[i].Low - bars[i - 1].Close)));
                if (i <= period) { trS += tr; plusS += plusDM; minusS += minusDM; }
                else { trS = trS - trS / period + tr; plusS = plusS - plusS / period + plusDM; minusS = minusS - minusS / period + minusDM; }
                if (i < period) continue;
                plusDI = trS > 0 ? 100 * plusS / trS : 0;
                minusDI = trS > 0 ? 100 * minusS / trS : 0;
                double d = plusDI + minusDI > 0 ? 100 * Math.Abs(plusDI - minusDI) / (plusDI + minusDI) : 0;
                dx.Add(d);
                if (dx.Count == period) adx = dx.Average();
                else if (dx.Count > period) adx = (adx * (period - 1) + d) / period;
            }
            return (adx, plusDI, minusDI);
        }

        /// <summary>
        /// Average true range of the last period bars as a percent of the last close
        /// </summary>
        public static double CalculateATRPercent(IList<PriceData> bars, int period)
        {
            if (period <= 0 || bars.Count < period + 1) return double.NaN;
            double sum = 0;
            for (int i = bars.Count - period; i < bars.Count; i++)
                sum += Math.Max(bars[i].High - bars[i].Low,
                    Math.Max(Math.Abs(bars[i].High - bars[i - 1].Close), Math.Abs(bars[i].Low - bars[i - 1].Close)));
            var close = bars[bars.Count - 1].Close;
            return close > 0 ? sum / period / close * 100 : double.NaN;
        }
    }
}