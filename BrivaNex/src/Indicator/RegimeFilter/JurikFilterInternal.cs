// Indicator/_IndicatorRegimeFilter_Internal/JurikFilterInternal.cs

using System;
using System.Collections.Generic;

namespace BrivaNex.Indicator.RegimeFilter
{
    // ── Jurik moving average ────────────────────────────────────────────────
    internal static class JurikFilterInternal
    {
        /// <summary>
        /// Returns one value per input, with the first price passed through unchanged, and an empty
        /// list for null or empty input.
        /// </summary>
        public static List<double> Calculate(List<double> prices, int length, double phase = 0)
        {
            if (prices == null || prices.Count == 0)
                return new List<double>();

            int n = prices.Count;
            var result = new List<double>(n);
            var voltyHistory = new List<double>();

            double valC = 0, msc = 0, vSum = 0;
            double upperBand = 0, lowerBand = 0;
            double ma1 = 0, det0 = 0, det1 = 0, jma = 0;

            // Example: length 7 gives len ≈ 2.79, pow1 ≈ 0.79, len1 ≈ 0.83 and Kv ≈ 0.57.
            double len = Math.Max(Math.Log(Math.Sqrt(0.5 * (length - 1))) / Math.Log(2) + 2, 0);
            double pow1 = Math.Max(len - 2, 0.5);
            double len1 = len * Math.Sqrt(0.5 * (length - 1)) / (len * Math.Sqrt(0.5 * (length - 1)) + 1);

            double Kv = 0.45 * (length - 1) / (0.45 * (length - 1) + 2);

            // vSum is this factor times the last ten volatility values. The factor is 1/10 up to
            // length 10 and falls to 1/20 from length 110, so vSum is a true ten-bar mean only for
            // short lengths.
            double length5 = 1.0 / (10 + 10 * (Math.Min(Math.Max(length - 10, 0), 100)) / 100.0);

            // Phase is clamped to -100..100 and mapped onto 0.5..2.5, so phase 0 gives 1.5.
            double phaseRatio = phase < -100 ? 0.5 :
                                phase > 100 ? 2.5 : 1.5 + phase * 0.01;

            for (int i = 0; i < n; i++)
            {
                double price = prices[i];

                if (i == 0)
                {
                    upperBand = price;
                    lowerBand = price;
                    ma1 = price;
                    jma = price;
                    voltyHistory.Add(0);
                    result.Add(price);
                }
                else
                {
                    double BsmaxC = price - upperBand;
                    double UbminC = price - lowerBand;

                    valC = Math.Abs(BsmaxC) > Math.Abs(UbminC) ? Math.Abs(BsmaxC) : Math.Abs(UbminC);
                    voltyHistory.Add(valC);

                    double b = i >= 10 ? voltyHistory[i - 10] : 0;
                    vSum += length5 * (valC - b);

                    msc += 2.0 / (Math.Max(4.0 * length, 30) + 1) * (vSum - msc);

                    // sc compares this bar's volatility with its slow average, and the next line
                    // clamps it between 1 and len^(1/pow1).
                    double sc = msc > 0 ? valC / msc : 0.0;

                    sc = Math.Max(1, Math.Min(Math.Pow(len, 1 / pow1), sc));
                    double pow_val = Math.Pow(sc, pow1);
                    double len1_powval = Math.Pow(len1, Math.Sqrt(pow_val));

                    // Each band jumps to the price on a breakout past it, and otherwise moves
                    // toward the price by a volatility-dependent factor.
                    upperBand = BsmaxC > 0 ? price : price - len1_powval * BsmaxC;
                    lowerBand = UbminC < 0 ? price : price - len1_powval * UbminC;

                    // Since Kv is below 1, higher relative volatility lowers alpha, so ma1 follows
                    // the price more closely. det0 tracks the remaining error, and jma moves
                    // toward ma1 + phaseRatio·det0.
                    double alpha = Math.Pow(Kv, pow_val);
                    double d = ma1;
                    ma1 = (1 - alpha) * price + alpha * d;

                    double e = det0;
                    det0 = (price - ma1) * (1 - Kv) + Kv * e;

                    double i48 = ma1 + phaseRatio * det0;
                    double h = jma;
                    double g = det1;
                    det1 = (i48 - h) * Math.Pow(1 - alpha, 2) + Math.Pow(alpha, 2) * g;
                    jma = det1 + h;

                    result.Add(jma);
                }
            }

            return result;
        }
    }
}
