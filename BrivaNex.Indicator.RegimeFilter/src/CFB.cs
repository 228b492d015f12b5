using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Indicator.RegimeFilter
{
    /// <summary>
    /// Internal CFB (Composite Fractal Behavior) Calculator for RegimeFilterIndicator.
    /// </summary>
    internal class CFBResultInternal
    {
        public List<double> AdaptiveEMA { get; set; } = new();
        public List<double> AdaptiveLength { get; set; } = new();
    }

    /// <summary>
    /// Produces, for each bar, an adaptive length and an EMA run at that length. Both lists have
    /// prices.Count entries.
    /// </summary>
    internal static class CFBCalculatorInternal
    {
        public static CFBResultInternal Calculate(
            List<double> prices, List<double> cfbPrices,
            int normalLength, int depth, int smoothLength,
            int shortLimit, int longLimit, int jurikSmoothLen, double jurikSmoothPhase)
        {
            // A null measurement series falls back to prices.
            if (cfbPrices == null)
                cfbPrices = prices;

            // Limit depth to avoid excessive computation
            depth = Math.Min(depth, 10);

            int count = prices.Count;
            var ema = new List<double>(count);
            var adaptiveLength = new List<double>(count);

            // Initialize cycle lengths and weight factors
            // cycleLengths stores the cycle length for each depth level
            // weightFactors stores the cumulative lookback for each level, starting at 2
            int accessCount = depth * 2;
            // Each depth level takes two slots, so the arrays hold 2*depth entries.
            var cycleLengths = new double[accessCount];
            var weightFactors = new double[accessCount];

            for (int i = 0; i < depth; i++)
            {
                // The two slots of level i both hold 2^i.
                cycleLengths[i * 2] = Math.Pow(2.0, i);
                cycleLengths[i * 2 + 1] = Math.Pow(2.0, i);
            }

            // Build cumulative cycle length array
            double cumulativeSum = 2.0;
            for (int i = 0; i < accessCount; i++)
            {
                // Each lookback starts at 2 and grows by the earlier cycle lengths. For depth 3
                // the cycle lengths 1,1,2,2,4,4 give lookbacks 2,3,4,6,8,12. At depth 10 the last
                // lookback is 1536, so that level stays 0 until bar 1536.
                weightFactors[i] = cumulativeSum;
                cumulativeSum += cycleLengths[i];
            }

            // Calculate CFB raw values for each bar
            var cfbRaw = new List<List<double>>();
            var cfbSmooth = new List<double>();
            var cSmooth = new double[accessCount];

            for (int bar = 0; bar < count; bar++)
            {
                // Calculate CFB aux for all depth levels
                var cfbAux = new double[accessCount];
                for (int i = 0; i < accessCount; i++)
                {
                    // A level contributes 0 until the bar index reaches its lookback.
                    cfbAux[i] = CalculateJCFBAux(cfbPrices, bar, (int)weightFactors[i]);
                }

                cfbRaw.Add(new List<double>(cfbAux));

                // Smooth the aux values
                if (bar < smoothLength)
                {
                    // Not enough data, average
                    for (int i = 0; i < accessCount; i++)
                    {
                        // During warm-up each level's smoothed value is the mean of all bars so
                        // far.
                        double sum = 0.0;
                        for (int j = 0; j <= bar; j++)
                        {
                            sum += cfbRaw[j][i];
                        }
                        cSmooth[i] = bar + 1 > 0 ? sum / (bar + 1) : 0.0;
                    }
                }
                else
                {
                    // Rolling average: add newest, drop oldest
                    for (int i = 0; i < accessCount; i++)
                    {
                        // This running update is only correct because cSmooth already holds the
                        // mean of exactly the previous smoothLength raw values. The warm-up branch
                        // guarantees that from bar smoothLength-1 onward.
                        cSmooth[i] = cSmooth[i] + (cfbRaw[bar][i] - cfbRaw[bar - smoothLength][i]) / smoothLength;
                    }
                }

                // Calculate the CFB output for this bar
                double cfbOut = 0.0;
                // The first six bars output 0.
                if (bar > 5)
                {
                    // Determine cycle length selection based on price deviation
                    var cfbTotal = new double[accessCount];
                    double rev1 = 1.0;
                    double rev0 = 1.0;

                    for (int j = 0; j < accessCount; j++)
                    {
                        // Even and odd slots form two separate chains. Each level takes its share
                        // of whatever the earlier levels in its own chain left over.
                        if (j % 2 == 0)
                        {
                            cfbTotal[j] = rev0 * cSmooth[j];
                            rev0 *= (1.0 - cfbTotal[j]);
                        }
                        else
                        {
                            cfbTotal[j] = rev1 * cSmooth[j];
                            rev1 *= (1.0 - cfbTotal[j]);
                        }
                    }

                    // Weighted average of cycle lengths
                    double weightedSum = 0.0;
                    double totalWeight = 0.0;

                    for (int j = 0; j < accessCount; j++)
                    {
                        // Weights are squared, so the strongest levels pull the output toward
                        // their own lookback.
                        weightedSum += cfbTotal[j] * cfbTotal[j] * weightFactors[j];
                        totalWeight += cfbTotal[j] * cfbTotal[j];
                    }

                    // If every weight is zero the output is 0.
                    cfbOut = totalWeight != 0.0 ? weightedSum / totalWeight : 0.0;
                }

                cfbSmooth.Add(cfbOut);
            }

            // Apply JurikMA to CFB output
            var cfbJuriked = JurikFilterInternal.Calculate(
                JurikFilterInternal.Calculate(cfbSmooth, jurikSmoothLen, jurikSmoothPhase),
                jurikSmoothLen, jurikSmoothPhase);

            // Find highest/lowest of CFB output over normalLength
            for (int bar = 0; bar < count; bar++)
            {
                double price = prices[bar];

                // Get highest and lowest in lookback period
                double upper = GetHighest(cfbJuriked, bar, normalLength);
                double lower = GetLowest(cfbJuriked, bar, normalLength);

                // A flat range, which includes the first bar, sets the position to the midpoint
                // 0.5. With limits 8 and 34 that gives ceil(8 + 13) = 21.
                double range = upper - lower;

                // Position of the current CFB value within its range (0.5 when flat)
                double powerFactor = range > 0 ? (cfbJuriked[bar] - lower) / range : 0.5;

                // Calculate adaptive length between shortLimit and longLimit
                int length = (int)Math.Ceiling(shortLimit + powerFactor * (longLimit - shortLimit));

                // For example, a position of 0.3 gives 8 + 0.3*26 = 15.8, which rounds up to 16.
                adaptiveLength.Add(length);

                // Calculate EMA with this dynamic length
                double currentEMA;
                if (bar == 0)
                {
                    currentEMA = price;
                }
                else
                {
                    // A length of 16 gives k = 2/17 ≈ 0.118.
                    var k = 2.0 / (length + 1.0);
                    currentEMA = (price - ema[bar - 1]) * k + ema[bar - 1];
                }

                ema.Add(currentEMA);
            }

            return new CFBResultInternal
            {
                AdaptiveEMA = ema,
                AdaptiveLength = adaptiveLength
            };
        }

        /// <summary>
        /// Calculates the CFB auxiliary value for a single bar at a specific depth.
        /// Measures net price displacement relative to weighted sub-cycle distance traveled.
        /// </summary>
        private static double CalculateJCFBAux(List<double> prices, int bar, int depth)
        {
            // Returns 0 until there are depth earlier bars to measure.
            if (bar < depth)
                return 0.0;

            double numerator = 0.0;      // Sum of |price[i] - price[i-1]| (total distance)
            double denominator = 0.0;    // Sum of (depth + i) * |price[i] - price[i-1]| (weighted distance)
            double priorSum = 0.0;       // Sum of prior prices

            for (int i = depth - 1; i >= 0; i--)
            {
                int currBar = bar - i;
                int priorBar = bar - i - 1;

                if (currBar >= 0 && priorBar >= 0 && currBar < prices.Count && priorBar < prices.Count)
                {
                    double currPrice = prices[currBar];
                    double priorPrice = prices[priorBar];

                    double difference = Math.Abs(currPrice - priorPrice);

                    numerator += difference;
                    denominator += (depth + i) * difference;  // Linear weighting: depth for most recent, 2 * depth - 1 for least recent
                    priorSum += priorPrice;
                }
            }

            // Net displacement (measuring cycle strength)
            double total = Math.Abs((double)depth * prices[bar] - priorSum);

            // Normalize and return
            return denominator != 0.0 ? total / denominator : 0.0;
        }

        /// <summary>
        /// The window includes currentBar and is shorter near the start of the series. A lookback
        /// below 1 leaves the loop empty, so the sentinel double.MinValue is returned.
        /// </summary>
        private static double GetHighest(List<double> values, int currentBar, int lookback)
        {
            double highest = double.MinValue;
            int start = Math.Max(0, currentBar - lookback + 1);

            for (int i = start; i <= currentBar; i++)
            {
                if (values[i] > highest)
                    highest = values[i];
            }

            return highest;
        }

        /// <summary>
        /// Same window rule as GetHighest; a lookback below 1 returns double.MaxValue.
        /// </summary>
        private static double GetLowest(List<double> values, int currentBar, int lookback)
        {
            double lowest = double.MaxValue;
            int start = Math.Max(0, currentBar - lookback + 1);

            for (int i = start; i <= currentBar; i++)
            {
                if (values[i] < lowest)
                    lowest = values[i];
            }

            return lowest;
        }
    }
}
