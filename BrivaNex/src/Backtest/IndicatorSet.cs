/*
 * Computes an ADX with its +DI and -DI lines, plus a one-step linear-regression projection of the
 * ADX, from a bar list. Directional movement and true range are built from consecutive bar pairs,
 * smoothed, and turned into DI and DX values. DX is then smoothed again into ADX. Each result is
 * shifted by a leading zero so that index i refers to data[i].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    public class IndicatorSet
    {
        /// <summary>
        /// When data holds more than adxPeriod bars, all four lists have data.Count entries, and
        /// the warm-up entries are zero.
        /// </summary>
        public List<double> ADX;
        public List<double> PlusDI;
        public List<double> MinusDI;
        public List<double> ADXForecast;

        public static IndicatorSet Calculate(List<MarketData> data, int adxPeriod, int regressionLength)
        {
            int count = data.Count;
            var trList = new List<double>();
            var plusDM = new List<double>();
            var minusDM = new List<double>();

            // Starts at 1 because each entry compares bar i with bar i-1, so these lists hold
            // count - 1 values.
            for (int i = 1; i < count; i++)
            {
                double upMove = data[i].High - data[i - 1].High;
                double downMove = data[i - 1].Low - data[i].Low;

                plusDM.Add((upMove > downMove && upMove > 0) ? upMove : 0);
                minusDM.Add((downMove > upMove && downMove > 0) ? downMove : 0);

                double highLow = data[i].High - data[i].Low;
                double highClose = Math.Abs(data[i].High - data[i - 1].Close);
                double lowClose = Math.Abs(data[i].Low - data[i - 1].Close);
                trList.Add(Math.Max(highLow, Math.Max(highClose, lowClose)));
            }

            var smoothedTR = Smooth(trList, adxPeriod);
            var smoothedPlusDM = Smooth(plusDM, adxPeriod);
            var smoothedMinusDM = Smooth(minusDM, adxPeriod);

            var plusDI = new List<double>();
            var minusDI = new List<double>();
            var dx = new List<double>();

            for (int i = 0; i < smoothedTR.Count; i++)
            {
                double tr = smoothedTR[i];
                plusDI.Add(tr == 0 ? 0 : 100 * smoothedPlusDM[i] / tr);
                minusDI.Add(tr == 0 ? 0 : 100 * smoothedMinusDM[i] / tr);
                var diff = Math.Abs(plusDI[i] - minusDI[i]);
                var sum = plusDI[i] + minusDI[i];
                dx.Add(sum == 0 ? 0 : 100 * diff / sum);
            }

            var adx = Smooth(dx, adxPeriod);

            // Shift by 1 for alignment (optional: depends on how you want indexing)
            plusDI.Insert(0, 0);
            minusDI.Insert(0, 0);
            adx.Insert(0, 0);

            var forecast = LinearRegressionForecast(adx, regressionLength);

            return new IndicatorSet
            {
                ADX = adx,
                PlusDI = plusDI,
                MinusDI = minusDI,
                ADXForecast = forecast
            };
        }

        /// <summary>
        /// Seeds with the plain mean of the first period inputs, then applies
        /// (prev*(period-1)+x)/period to each later input, and front-pads zeros so the output
        /// length matches the input. For example, input length 9 with period 3 gives 7 computed
        /// values plus 2 leading zeros, with the seed at index 2.
        /// </summary>
        private static List<double> Smooth(List<double> input, int period)
        {
            var smoothed = new List<double>();
            var firstSum = input.Take(period).Sum();
            smoothed.Add(firstSum / period);

            for (int i = period; i < input.Count; i++)
            {
                var next = (smoothed.Last() * (period - 1) + input[i]) / period;
                smoothed.Add(next);
            }

            while (smoothed.Count < input.Count) smoothed.Insert(0, 0);

            return smoothed;
        }

        /// <summary>
        /// For each i from length on, fits a least-squares line to the length values before i,
        /// using x = 0..length-1, and evaluates it at x = length, so forecast[i] uses only earlier
        /// values. For example, 1, 2, 3 gives slope 1, intercept 1 and forecast 4. Entries before
        /// index length stay zero.
        /// </summary>
        private static List<double> LinearRegressionForecast(List<double> series, int length)
        {
            int count = series.Count;
            var forecast = new List<double>(new double[count]);

            for (int i = length; i < count; i++)
            {
                double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;

                for (int j = 0; j < length; j++)
                {
                    double x = j;
                    double y = series[i - length + j];
                    sumX += x;
                    sumY += y;
                    sumXY += x * y;
                    sumXX += x * x;
                }

                double slope = (length * sumXY - sumX * sumY) / (length * sumXX - sumX * sumX);
                double intercept = (sumY - slope * sumX) / length;
                forecast[i] = slope * length + intercept;
            }

            return forecast;
        }
    }
}
