/*
 * Computes an adaptive-length exponential moving average whose length follows a composite slope of
 * the price series. Each bar scores a ladder of lookback steps with CalculateJCFBAux and averages
 * the scores over a rolling window. The averages then weight a squared-weighted mean of the step
 * sizes. That per-bar slope is run twice through JurikFilterCalculator, rescaled against its own
 * recent high and low, and mapped to a length between shortLimit and longLimit that drives the
 * EMA. Both result lists hold one value per input price.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex
{
    public class CFBResult
    {
        public List<double> AdaptiveEMA { get; set; } = new List<double>();
        public List<double> AdaptiveLength { get; set; } = new List<double>();
    }

    public static class CFBCalculator
    {
        /// <summary>
        /// Works in two passes: the first builds slopeHistory bar by bar, and the second needs the
        /// whole filtered slope series before it can produce any EMA value. cfbPrices must hold at
        /// least prices.Count values, because CalculateJCFBAux indexes it with every bar of prices.
        /// </summary>
        public static CFBResult Calculate(
            List<double> prices,
            List<double> cfbPrices = null,
            int normalLength = 50,
            int depth = 10,
            int smoothLength = 8,
            int shortLimit = 8,
            int longLimit = 34,
            int jurikSmoothLen = 21,
            double jurikSmoothPhase = 0.0)
        {
            // Use same prices for both if cfbPrices not provided
            if (cfbPrices == null) cfbPrices = prices;

            // Safety limits just for other non-pinescript uses that could cause overflows
            depth = Math.Min(depth, 10);

            int len = prices.Count;
            var adaptiveEMA = new List<double>(len);
            var adaptiveLength = new List<double>(len);

            // Setup arrays
            int arrayLength = depth * 2;
            double[] siArray = new double[arrayLength];
            double[] stepArray = new double[arrayLength];

            // siArray holds each power of two twice, so with depth 10 it reads 1, 1, 2, 2, 4, 4 up
            // to 512, 512.
            for (int i = 0; i < depth; i++)
            {
                siArray[i * 2] = Math.Pow(2.0, i);
                siArray[i * 2 + 1] = Math.Pow(2.0, i);
            }

            // stepArray is a running sum of siArray that starts at 2: 2, 3, 4, 6, 8, 12, 16, 24
            // and so on. Even slots are 2^(k+1) and odd slots are 3·2^k, so at depth 10 the last
            // step is 1536.
            double currentStep = 2.0;
            for (int i = 0; i < arrayLength; i++)
            {
                stepArray[i] = currentStep;
                currentStep += siArray[i];
            }

            // Calculate adaptive EMA
            var jcfbHistory = new List<double[]>(); // Store [jcfb0, jcfb1, ..., jcfb19] for each bar
            var slopeHistory = new List<double>();
            // Kept across bars because the rolling branch below updates it from its previous
            // value.
            double[] smoothedArray = new double[arrayLength];
            double lastEmaValue = 0.0;

            for (int bar = 0; bar < len; bar++)
            {
                double price = prices[bar];

                // Calculate all JCFB variables for this bar
                double[] currentJcfbArray = new double[arrayLength];
                for (int i = 0; i < arrayLength; i++)
                {
                    // Each step is the lookback for CalculateJCFBAux, which yields 0 until the bar
                    // index reaches that step, so long steps contribute nothing early on.
                    currentJcfbArray[i] = CalculateJCFBAux(cfbPrices, bar, (int)stepArray[i]);
                }
                jcfbHistory.Add(currentJcfbArray);

                // Calculate smoothed array
                if (bar < smoothLength)  // Early bars: simple average (growing window)
                {
                    for (int j = 0; j < arrayLength; j++)
                    {
                        double sum = 0.0;
                        // Averages every row seen so far; at bar smoothLength-1 this is exactly a
                        // smoothLength-bar mean, which the rolling branch then carries forward.
                        for (int k = 0; k <= bar; k++)
                        {
                            sum += jcfbHistory[k][j];
                        }
                        smoothedArray[j] = bar + 1 > 0 ? sum / (bar + 1) : 0.0;
                    }
                }
                else  // Use incremental calculation but ensure proper behavior
                {
                    for (int j = 0; j < arrayLength; j++)
                    {
                        // Adds the newest row and drops the one smoothLength bars back, keeping a
                        // moving mean without re-summing.
                        smoothedArray[j] = smoothedArray[j] +
                            (jcfbHistory[bar][j] - jcfbHistory[bar - smoothLength][j]) / smoothLength;
                    }
                }

                // Calculate slope as the weighted average of the step sizes
                double slope = 0.0;
                if (bar > 5)
                {
                    // Calculate weights[] from the smoothed values using two alternating running factors
                    double[] weights = new double[arrayLength];
                    double f1 = 1.0;
                    double f0 = 1.0;

                    // Even and odd slots form two separate chains, and each weight is the smoothed
                    // value scaled by the product of (1 - weight) of the earlier slots in its
                    // chain. Example: smoothed 0.5 at slot 0 and 0.4 at slot 2 give weights 0.5
                    // and 0.4·0.5 = 0.2.
                    for (int j = 0; j < arrayLength; j++)
                    {
                        if (j % 2 == 0) // even indices: f0
                        {
                            weights[j] = f0 * smoothedArray[j];
                            f0 *= (1.0 - weights[j]);
                        }
                        else // odd indices: f1
                        {
                            weights[j] = f1 * smoothedArray[j];
                            f1 *= (1.0 - weights[j]);
                        }
                    }

                    // Calculate slope = sum(weights^2 * stepArray) / sum(weights^2)
                    double sumNumerator = 0.0;
                    double sumDenominator = 0.0;
                    for (int j = 0; j < arrayLength; j++)
                    {
                        double weightSquared = weights[j] * weights[j];
                        sumNumerator += weightSquared * stepArray[j];
                        sumDenominator += weightSquared;
                    }

                    // Squared weights are never negative, so a nonzero denominator puts slope
                    // between the smallest and largest step (2 to 1536 at depth 10); all-zero
                    // weights give 0, as do bars 0 to 5.
                    slope = sumDenominator == 0.0 ? 0.0 : sumNumerator / sumDenominator;
                }
                slopeHistory.Add(slope);
            }

            // Apply Jurik filter twice in sequence (as in Pine Script)
            List<double> jurikFiltered = JurikFilterCalculator.Calculate(slopeHistory, jurikSmoothLen, jurikSmoothPhase);
            jurikFiltered = JurikFilterCalculator.Calculate(jurikFiltered, jurikSmoothLen, jurikSmoothPhase);

            for (int bar = 0; bar < len; bar++)
            {
                // Calculate adaptive EMA
                double price = prices[bar];

                // Takes the high and low over up to normalLength bars ending at the current bar,
                // fewer near the start. At bar 0 they coincide, so the range is 0 and the fallback
                // of 0.5 applies.
                double highest20 = GetHighest(jurikFiltered, bar, normalLength);
                double lowest20 = GetLowest(jurikFiltered, bar, normalLength);
                double range = highest20 - lowest20;

                double adaptiveLengthValue = range > 0
                    ? (jurikFiltered[bar] - lowest20) / range
                    : 0.5;

                // Rounds up the mapped length. With limits 8 and 34, a position of 0.5 gives 21
                // and alpha 2/22 ≈ 0.091; a position of 0.3 gives 15.8, which becomes 16.
                int lengthValue = (int)Math.Ceiling(shortLimit + adaptiveLengthValue * (longLimit - shortLimit));
                adaptiveLength.Add(lengthValue);

                // EMA calculation
                double ema;
                // The EMA is seeded with the first price, and its alpha may change on every bar.
                if (bar == 0)
                {
                    ema = price;
                }
                else
                {
                    double alpha = 2.0 / (lengthValue + 1);
                    ema = (price - lastEmaValue) * alpha + lastEmaValue;
                }
                adaptiveEMA.Add(ema);
                lastEmaValue = ema;
            }

            return new CFBResult
            {
                AdaptiveEMA = adaptiveEMA,
                AdaptiveLength = adaptiveLength
            };
        }

        /// <summary>
        /// Here depth is one entry of stepArray. The score is how far the current price sits from
        /// the mean of the previous depth prices, relative to a weighted sum of absolute bar-to-bar
        /// changes over that span.
        /// </summary>
        private static double CalculateJCFBAux(List<double> prices, int bar, int depth)
        {
            if (bar < depth) return 0.0;

            double g0 = 0.0, g1 = 0.0;
            double sum = 0.0;

            // Calculate differences and weighted sums
            for (int i = depth - 1; i >= 0; i--)
            {
                int currentBar = bar - i;
                int prevBar = bar - i - 1;

                if (currentBar >= 0 && prevBar >= 0 && currentBar < prices.Count && prevBar < prices.Count)
                {
                    double currentPrice = prices[currentBar];
                    double prevPrice = prices[prevBar];

                    g0 += Math.Abs(currentPrice - prevPrice);
                    // Older changes (larger i) are weighted more, from depth up to 2·depth - 1.
                    g1 += (depth + i) * Math.Abs(currentPrice - prevPrice);
                    sum += prevPrice;
                }
            }

            // Calculate JCFB value
            double numerator = Math.Abs(depth * prices[bar] - sum);
            // Example with depth 2 and prices 10, 11, 13: g1 = 3·1 + 2·2 = 7, sum = 21, numerator
            // = |26 - 21| = 5, result ≈ 0.714. Flat prices give g1 = 0 and a score of 0.
            return g1 != 0 ? numerator / g1 : 0.0;
        }

        /// <summary>
        /// Scans at most lookback values ending at currentBar; GetLowest mirrors this.
        /// </summary>
        private static double GetHighest(List<double> values, int currentBar, int lookback)
        {
            double highest = double.MinValue;
            for (int i = Math.Max(0, currentBar - lookback + 1); i <= currentBar; i++)
            {
                if (values[i] > highest)
                    highest = values[i];
            }
            return highest;
        }

        private static double GetLowest(List<double> values, int currentBar, int lookback)
        {
            double lowest = double.MaxValue;
            for (int i = Math.Max(0, currentBar - lookback + 1); i <= currentBar; i++)
            {
                if (values[i] < lowest)
                    lowest = values[i];
            }
            return lowest;
        }
    }
}
