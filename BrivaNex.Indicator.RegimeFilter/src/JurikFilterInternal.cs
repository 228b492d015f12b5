using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Indicator.RegimeFilter
{
    /// <summary>
    /// Internal Jurik Moving Average (JMA) Calculator for RegimeFilterIndicator.
    /// </summary>
    internal static class JurikFilterInternal
    {
        /// <summary>
        /// Calculates Jurik Moving Average for the given price series.
        /// </summary>
        /// <param name="prices">List of prices (time series, oldest first)</param>
        /// <param name="length">Smoothing period</param>
        /// <param name="phase">Phase adjustment (-100 to +100)</param>
        /// <returns>List of JMA values corresponding to input prices</returns>
        public static List<double> Calculate(List<double> prices, int length, double phase = 0.0)
        {
            // Null or empty input returns an empty list.
            if (prices == null || prices.Count == 0)
                return new List<double>();

            int count = prices.Count;
            var result = new List<double>(count);
            var volatilityHistory = new List<double>();

            // Initialize state variables
            double volatility = 0.0;
            double avgVolatility = 0.0;
            double volatilitySum = 0.0;
            double upperBand = 0.0;
            double lowerBand = 0.0;
            double ma1 = 0.0;
            double det0 = 0.0;
            double det1 = 0.0;
            double jma = 0.0;

            // Jurik MA parameters
            double len1 = Math.Max(Math.Log(Math.Sqrt(0.5 * (length - 1))) / Math.Log(2.0) + 2.0, 0);
            // For length 21: len1 ≈ log2(3.162) + 2 ≈ 3.661, len2 ≈ 11.58, pow1 ≈ 1.661, beta =
            // 9/11 ≈ 0.818, and pr2 = 1/11.1 ≈ 0.0901.
            double len2 = Math.Sqrt(0.5 * (length - 1)) * len1;
            double pow1 = Math.Max(len1 - 2.0, 0.5);
            double beta = 0.45 * (length - 1) / (0.45 * (length - 1) + 2.0);
            double pr2 = 1.0 / (10.0 + 10.0 * Math.Min(Math.Max(length - 10, 0), 100) / 100.0);

            double phaseRatio;
            // Phase is clamped to the range -100 to 100, and that range maps linearly onto ratios
            // from 0.5 to 2.5.
            if (phase < -100)
            {
                phaseRatio = 0.5;
            }
            else if (phase > 100)
            {
                phaseRatio = 2.5;
            }
            else
            {
                phaseRatio = 1.5 + (phase * 0.01);
            }

            double bandRatio = len2 / (len2 + 1.0);

            for (int i = 0; i < count; i++)
            {
                double x = prices[i];

                // First bar initialization
                if (i == 0)
                {
                    upperBand = x;
                    lowerBand = x;
                    ma1 = x;
                    jma = x;
                    volatilityHistory.Add(0.0);
                    // The first output equals the input, and every later bar adds exactly one
                    // value, so the output length matches the input length.
                    result.Add(x);  // First value is the price itself
                    continue;
                }

                double del1 = x - upperBand;
                double del2 = x - lowerBand;

                volatility = Math.Abs(del1) > Math.Abs(del2) ? Math.Abs(del1) : Math.Abs(del2);
                volatilityHistory.Add(volatility);

                // Rolling volatility over the last 10 bars and its average
                double oldVolatility = i >= 10 ? volatilityHistory[i - 10] : 0.0;
                // Adding and dropping scaled values keeps volatilitySum as a scaled sum of the
                // last 10 volatilities. The scale pr2 is 1/10 for lengths of 10 or less.
                volatilitySum += pr2 * (volatility - oldVolatility);
                avgVolatility += 2.0 / (Math.Max(4.0 * length, 30.0) + 1.0) * (volatilitySum - avgVolatility);

                // Relative volatility
                double relativeVolatility = avgVolatility > 0.0 ? volatility / avgVolatility : 0.0;
                // Relative volatility is clamped to between 1 and len1^(1/pow1), so
                // volatilityPower stays between 1 and len1.
                relativeVolatility = Math.Max(1.0, Math.Min(Math.Pow(len1, 1.0 / pow1), relativeVolatility));

                double volatilityPower = Math.Pow(relativeVolatility, pow1);
                double bandCoefficient = Math.Pow(bandRatio, Math.Sqrt(volatilityPower));

                // Jurik bands
                upperBand = del1 > 0.0 ? x : x - bandCoefficient * del1;
                lowerBand = del2 < 0.0 ? x : x - bandCoefficient * del2;

                // Since beta is below 1 and the power is at least 1, alpha never exceeds beta.
                // Higher volatility lowers alpha, so the filter follows price faster.
                double alpha = Math.Pow(beta, volatilityPower);

                // Stage 1: adaptive EMA
                ma1 = (1.0 - alpha) * x + alpha * ma1;

                // Stage 2: Kalman-style correction with phase
                det0 = (x - ma1) * (1.0 - beta) + beta * det0;
                double ma2 = ma1 + phaseRatio * det0;

                // Stage 3: Jurik adaptive filter
                det1 = (ma2 - jma) * Math.Pow(1.0 - alpha, 2.0) + Math.Pow(alpha, 2.0) * det1;
                jma = det1 + jma;

                result.Add(jma);
            }

            return result;
        }
    }
}
