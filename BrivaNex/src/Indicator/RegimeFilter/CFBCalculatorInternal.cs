// Indicator/_IndicatorRegimeFilter_Internal/CFBCalculatorInternal.cs

using System;
using System.Collections.Generic;

namespace BrivaNex.Indicator.RegimeFilter
{
    // ── Jurik's Continuous Fractal Barometer ─────────────────────────────────
    internal static class CFBCalculatorInternal
    {
        /// <summary>
        /// Jurik Continuous Fractal Barometer.
        /// Output: adaptive EMA (value) + adaptive length (ALength, in shortLimit..longLimit range).
        /// </summary>
        public static CFBResultInternal Calculate(
            List<double> prices,
            List<double>? cfbPrices,
            int normalLength,
            int depth,
            int smoothLength,
            int shortLimit,
            int longLimit,
            int jurikSmoothLen,
            double jurikSmoothPhase)
        {
            // A supplied cfbPrices must hold at least as many values as prices, because
            // CalculateJCFBAux reads cfbPrices[bar] with no bounds check once bar reaches a lag.
            if (cfbPrices == null) cfbPrices = prices;
            // The cap keeps the lag table at 20 slots at most, and the largest lag at 1536 bars.
            depth = Math.Min(depth, 10);

            int n = prices.Count;
            var adaptiveEMA = new List<double>(n);
            var adaptiveLength = new List<double>(n);

            int maxLen = depth * 2;
            var len_v = new double[maxLen];
            var lag = new double[maxLen];
            for (int i = 0; i < depth; i++)
            {
                len_v[i * 2] = Math.Pow(2, i);
                len_v[i * 2 + 1] = Math.Pow(2, i);
            }
            // Lags are a running total that starts at 2 and adds paired steps 1,1,2,2,4,4 and so
            // on. Example with depth 3: the steps give lags 2,3,4,6,8,12.
            double cumSum = 2;
            for (int i = 0; i < maxLen; i++)
            {
                lag[i] = cumSum;
                cumSum += len_v[i];
            }

            var cfbValues = new List<double[]>();
            var baroTemp = new List<double>();
            var dSums = new double[maxLen];

            double lastEma = 0;

            for (int bar = 0; bar < n; bar++)
            {
                _ = prices[bar];

                var jcfb = new double[maxLen];
                for (int i = 0; i < maxLen; i++)
                    jcfb[i] = CalculateJCFBAux(cfbPrices!, bar, (int)lag[i]);
                cfbValues.Add(jcfb);

                // For the first smoothLength bars each slot holds the mean of all values so far.
                // After that it is a rolling mean that adds the newest value and drops the one
                // smoothLength bars back, so it tracks the last smoothLength values.
                if (bar < smoothLength)
                {
                    for (int i = 0; i < maxLen; i++)
                    {
                        double sum = 0;
                        for (int j = 0; j <= bar; j++)
                            sum += cfbValues[j][i];
                        dSums[i] = bar + 1 > 0 ? sum / (bar + 1) : 0;
                    }
                }
                else
                {
                    for (int i = 0; i < maxLen; i++)
                        dSums[i] = dSums[i] + (cfbValues[bar][i] - cfbValues[bar - smoothLength][i]) / smoothLength;
                }

                var adp = 0.0;
                // The barometer stays 0 for bars 0 through 5.
                if (bar > 5)
                {
                    var averages = new double[maxLen];
                    double y = 1, x1 = 1;
                    // Even and odd slots form two chains. Each slot's weight is its mean times the
                    // product of (1 - weight) over the earlier slots in its chain, so a longer lag
                    // gets weight only to the extent that the shorter ones left some.
                    for (int i = 0; i < maxLen; i++)
                    {
                        if (i % 2 == 0)
                        {
                            averages[i] = x1 * dSums[i];
                            x1 *= (1 - averages[i]);
                        }
                        else
                        {
                            averages[i] = y * dSums[i];
                            y *= 1 - averages[i];
                        }
                    }

                    double tempSum = 0, tempDenom = 0;
                    for (int i = 0; i < maxLen; i++)
                    {
                        tempSum += averages[i] * averages[i] * lag[i];
                        tempDenom += averages[i] * averages[i];
                    }
                    // Squared weights are never negative, so adp is a lag average lying between
                    // the smallest and largest lag. It falls back to 0 when every weight is zero.
                    adp = tempDenom == 0 ? 0 : tempSum / tempDenom;
                }

                baroTemp.Add(adp);
            }

            // Double-pass Jurik EMA on the barometer series
            var smoothedBaro = JurikFilterInternal.Calculate(baroTemp, jurikSmoothLen, jurikSmoothPhase);
            smoothedBaro = JurikFilterInternal.Calculate(smoothedBaro, jurikSmoothLen, jurikSmoothPhase);

            for (int bar = 0; bar < n; bar++)
            {
                double price = prices[bar];
                double adaptiveMa = GetHighest(smoothedBaro, bar, normalLength);
                double adaptiveMi = GetLowest(smoothedBaro, bar, normalLength);
                double adaptiveRange = adaptiveMa - adaptiveMi;
                // The barometer is placed within its own min–max over the last normalLength bars,
                // so percentLen runs from 0 to 1, and a flat window takes 0.5. Example: shortLimit
                // 10, longLimit 60 and percentLen 0.31 give 25.5, rounded up to 26.
                double percentLen = adaptiveRange > 0 ? (smoothedBaro[bar] - adaptiveMi) / adaptiveRange : 0.5;
                int currentLen = (int)Math.Ceiling(shortLimit + percentLen * (longLimit - shortLimit));
                adaptiveLength.Add(currentLen);

                double currentEma;
                // Bar 0 seeds the EMA with its price. Later bars take alpha from that bar's own
                // length (26 gives 2/27 ≈ 0.074), so the smoothing speed changes bar by bar.
                if (bar == 0)
                    currentEma = price;
                else
                {
                    double cAlpha = 2.0 / (currentLen + 1);
                    currentEma = (price - lastEma) * cAlpha + lastEma;
                }

                adaptiveEMA.Add(currentEma);
                lastEma = currentEma;
            }

            return new CFBResultInternal { AdaptiveEMA = adaptiveEMA, AdaptiveLength = adaptiveLength };
        }

        /// <summary>
        /// Compares the distance of the price at bar from the mean of the depth prices before it
        /// with a weighted sum of the one-bar moves, where older moves get the larger weight depth
        /// + i. It returns 0 while fewer than depth earlier bars exist or when prices are flat.
        /// Example with depth 2 and prices 10, 11, 12 at bar 2: denom1 = 3 + 2 = 5, denom2 = 21,
        /// result |24 - 21| / 5 = 0.6.
        /// </summary>
        private static double CalculateJCFBAux(List<double> prices, int bar, int depth)
        {
            if (bar < depth) return 0;

            double range = 0, denom1 = 0, denom2 = 0;
            for (int i = depth - 1; i >= 0; i--)
            {
                int i1 = bar - i;
                int i2 = bar - i - 1;
                if (i1 >= 0 && i2 >= 0 && i1 < prices.Count && i2 < prices.Count)
                {
                    double p1 = prices[i1];
                    double p2 = prices[i2];
                    range += Math.Abs(p1 - p2);
                    denom1 += (depth + i) * Math.Abs(p1 - p2);
                    denom2 += p2;
                }
            }

            double normFactor = Math.Abs(depth * prices[bar] - denom2);
            return denom1 != 0 ? normFactor / denom1 : 0;
        }

        /// <summary>
        /// Both window helpers scan up to lookback values ending at currentBar, cut short at the
        /// start of the series.
        /// </summary>
        private static double GetHighest(List<double> values, int currentBar, int lookback)
        {
            double highest = double.MinValue;
            for (int i = Math.Max(0, currentBar - lookback + 1); i <= currentBar; i++)
                if (values[i] > highest) highest = values[i];
            return highest;
        }

        private static double GetLowest(List<double> values, int currentBar, int lookback)
        {
            double lowest = double.MaxValue;
            for (int i = Math.Max(0, currentBar - lookback + 1); i <= currentBar; i++)
                if (values[i] < lowest) lowest = values[i];
            return lowest;
        }
    }
}
