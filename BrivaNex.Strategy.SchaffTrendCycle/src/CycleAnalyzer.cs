/*
 * Estimates the dominant cycle length of a price series at a given bar, and caches a recursively
 * filtered typical price for each bar so that a call only filters the bars added since the last
 * call. TFWB_SmartCycle sizes a window from the previous period estimate and takes the latest
 * filtered values. It gets one period from a DFT scan and one from an autocorrelation-spectrum
 * scan, scores each with a signal-to-noise ratio and keeps the higher-scoring one. If that period
 * exceeds 50 bars, both scans are repeated on bar-to-bar typical-price changes. The filter state,
 * the cache and the window size persist across calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Strategy.SchaffTrendCycle
{
    public class PlaceholderClass
    {
    }

    public class CycleAnalyzer
    {
        /// <summary>
        /// Recent scaled inputs of the running filter, with index 0 the newest; together with
        /// _butterY this is the state that carries the filter from one call to the next.
        /// </summary>
        private readonly double[] _butterX = new double[5];
        /// <summary>
        /// Recent filter outputs, with index 0 the newest output.
        /// </summary>
        private readonly double[] _butterY = new double[5];
        /// <summary>
        /// Filtered value for each bar, indexed like fullData. Values already stored are never
        /// recomputed, so one instance should follow a single data series.
        /// </summary>
        private readonly List<double> _filteredSeries = new List<double>();
        /// <summary>
        /// Persists between calls: it starts at 80 and is kept whenever neither an explicit size
        /// nor an in-range period guess replaces it.
        /// </summary>
        private int _winSize = 80;


        /// <summary>
        /// Returns an estimated cycle period in bars and writes the winning signal-to-noise ratio
        /// into signalNNoise. When currentIndex is below 10 it returns 20 and leaves signalNNoise
        /// unchanged.
        /// </summary>
        public double TFWB_SmartCycle(List<MarketData> fullData, int currentIndex, double winMult, ref double signalNNoise, double prevDCPeriod, int myWinSize = -1)
        {
            double oneThird = 1.0 / 3.0;

            // 1. Update Filtered Series (Inline Butterworth Update)
            while (_filteredSeries.Count <= currentIndex)
            {
                int idx = _filteredSeries.Count;
                double value = (fullData[idx].High + fullData[idx].Low + fullData[idx].Close) * oneThird;

                double val_metric = 0.432 * value;

                double co = -2;
                double c1 = 1;
                double c2 = -0.0093017054;
                double c3 = -0.0632804442;
                double c4 = -0.2178710494;
                double a1 = 1.275774365;

                // The shift happens only after this line, so here index k of each state array
                // holds the value from k+1 bars back. _butterY[0] is therefore the previous
                // output.
                double newBar = (1 * _butterX[3] + co * _butterX[1] + c1 * val_metric + c4 * _butterY[3] + c3 * _butterY[2] + c2 * _butterY[1] + a1 * _butterY[0]);

                // Update Shift
                Array.Copy(_butterX, 0, _butterX, 1, 4);
                Array.Copy(_butterY, 0, _butterY, 1, 4);

                _butterX[0] = val_metric;
                // Each shift moves the older values up one slot and drops the oldest of the five.
                _butterY[0] = newBar; // Set new output at 0 (Index 0 is most recent)

                _filteredSeries.Add(newBar);
            }

            // 2. Analysis
            if (currentIndex < 10) return 20.0;

            // Dynamic Window Scaling
            double period_guess = (prevDCPeriod > 0) ?prevDCPeriod : 20.0;
            // An explicit window size wins. Otherwise a guess in [10, 60) scales the window, e.g.
            // a guess of 25 with winMult 2 gives 50. Any other guess keeps the previous _winSize.
            if (myWinSize > 0)
            {
                _winSize = myWinSize;
            }
            else
            {
                if (period_guess >= 10 && period_guess < 60)
                    _winSize = (int)(period_guess * winMult);
            }

            // Window Data Extraction
            int availableCount = currentIndex + 1;
            // With currentIndex 100 and _winSize 50, length is 50, startIndex is 51 and the window
            // covers cache indexes 51 to 100.
            int length = Math.Min(_winSize, availableCount);

            // At this point currentIndex is at least 10, so this fallback gives 20 bars, or every
            // available bar if fewer, e.g. 16 when currentIndex is 15.
            if (length < 10)
            {
                // Fallback for start
                length = Math.Min(20, availableCount);
            }

            // Start index in _filteredSeries
            int startIndex = Math.Max(0, (currentIndex + 1) - length);

            // The window's count equals length, so inside both estimators the effective size is
            // length.
            List<double> window = _filteredSeries.Skip(startIndex).Take(currentIndex + 1 - startIndex).ToList();

            // The DFT scan can return at most length/2 and the autocorrelation scan at most
            // (length-10)/2. A first-pass result above 50 therefore needs a window of at least 102
            // bars.
            double periodD = CS_DFTCycleCustom(window, length);
            double periodA = CS_AutoCorPerCustom(window, length);

            // The estimators return whole numbers, so these casts lose nothing.
            double snrD = CS_SignalToNoise(window, (int)periodD);
            double snrA = CS_SignalToNoise(window, (int)periodA);

            // A tie goes to the autocorrelation estimate.
            if (snrD > snrA)
            {
                signalNNoise = snrD;
                period_guess = periodD;
            }
            else
            {
                signalNNoise = snrA;
                period_guess = periodA;
            }

            if (period_guess > 50)
            {
                // Re-calc on the bar-to-bar change of the typical price
                List<double> subsetMetric = new List<double>();
                // Covers the same bar range as the window. Bar 0 has no predecessor and
                // contributes 0.
                for (int k = startIndex; k <= currentIndex; k++)
                {
                    if (k == 0)
                    {
                        subsetMetric.Add(0.0);
                    }
                    else
                    {
                        double val = (fullData[k].High + fullData[k].Low + fullData[k].Close) * oneThird;
                        double prevVal = (fullData[k - 1].High + fullData[k - 1].Low + fullData[k - 1].Close) * oneThird;
                        subsetMetric.Add(val - prevVal);
                    }
                }

                // length is passed unchanged, and subsetMetric holds exactly length values.
                double periodD_R = CS_DFTCycleCustom(subsetMetric, length);
                double periodA_R = CS_AutoCorPerCustom(subsetMetric, length);

                double snrD_R = CS_SignalToNoise(subsetMetric, (int)periodD_R);
                double snrA_R = CS_SignalToNoise(subsetMetric, (int)periodA_R);

                if (snrD_R > snrA_R)
                {
                    signalNNoise = snrD_R;
                    period_guess = periodD_R;
                }
                else
                {
                    signalNNoise = snrA_R;
                    period_guess = periodA_R;
                }
            }

            return period_guess;
        }

        /// <summary>
        /// Maps a type code to a series transform: 1 takes first differences starting with 0, 2 and
        /// 3 run fixed filters, 4 removes a rolling linear trend, and 0 or any unknown code returns
        /// a copy. windowSize matters only for code 4.
        /// </summary>
        private List<double> CS_Detrender(List<double> data, int windowSize, int detrendType)
        {
            List<double> result = new List<double>();
            switch (detrendType)
            {
                case 0: // Raw (No Filter)
                    result = new List<double>(data);
                    break;
                case 1: // Differencing
                    result.Add(0);
                    for (int i = 1; i < data.Count; i++) result.Add(data[i] - data[i - 1]);
                    break;
                case 2: // BP 3:70
                    result = CS_ButterBand_3_70(data);
                    break;
                case 3: // John Ehlers Butter 48
                    result = CS_JEhlersButter48(data);
                    break;
                case 4: // Regression Detrend
                    result = CS_RegressionDetrendCust(data, windowSize);
                    break;
                default:
                    result = new List<double>(data);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Runs the same coefficients as the cached filter, but starts from zero state on every
        /// call. Because the shift happens first, bx[k] and by[k] here are the values k bars back,
        /// and by[0] becomes the new output.
        /// </summary>
        private List<double> CS_ButterBand_3_70(List<double> data)
        {
            List<double> result = new List<double>();
            if (data.Count == 0) return result;

            double[] bx = new double[5];
            double[] by = new double[5];

            for (int i = 0; i < data.Count; i++)
            {
                // Shift
                Array.Copy(bx, 0, bx, 1, 4);
                Array.Copy(by, 0, by, 1, 4);

                bx[0] = 0.432 * data[i]; // Input is scaled by 0.432
                double newVal = bx[0] + -2 * bx[2] + 1 * bx[4] - 0.2178710494 * by[4] - 0.0632804442 * by[3] - 0.0093017054 * by[2] + 1.275774365 * by[1];
                by[0] = newVal;
                result.Add(newVal);
            }
            return result;
        }

        private List<double> CS_JEhlersButter48(List<double> data)
        {
            // High-pass followed by 2-pole Butterworth low-pass
            List<double> result = new List<double>();
            if (data.Count == 0) return result;

            double PI = 3.14159265358979323846;
            // Despite its name, this value is the coefficient of a two-pole high-pass, derived
            // from a 48-bar constant. The smoothing coefficients below are derived from 10.
            double period = (Math.Cos(1.414 * PI / 48) + Math.Sin(1.414 * PI / 48) - 1) / Math.Cos(1.414 * PI / 48);
            double a1 = Math.Exp(-1.414 * PI / 10);
            double b1 = 2 * a1 * Math.Cos(1.414 * PI / 10);
            double c1 = -a1 * a1;
            double c2 = 1 - b1 - c1;

            // State arrays: index 0 = t, 1 = t-1, 2 = t-2
            double[] jx = new double[3];
            double[] hp = new double[3];
            double[] wbs = new double[3];

            for (int i = 0; i < data.Count; i++)
            {
                // Shift
                Array.Copy(jx, 0, jx, 1, 2);
                Array.Copy(hp, 0, hp, 1, 2);
                Array.Copy(wbs, 0, wbs, 1, 2);
                jx[0] = data[i];

                // Calc HP
                hp[0] = Math.Pow(1.0 - period / 2.0, 2) * (jx[0] - 2.0 * jx[1] + jx[2]) + 2 * (1 - period) * hp[1] - Math.Pow(1 - period, 2) * hp[2];

                // Calc WBS
                wbs[0] = c2 * (hp[0] + hp[1]) / 2.0 + b1 * wbs[1] + c1 * wbs[2];

                // Store result
                result.Add(wbs[0]);
            }
            return result;
        }


        /// <summary>
        /// Before a full window exists, each point is the first difference from its predecessor,
        /// with 0 for the first. After that, each point is its distance from a least-squares line
        /// fitted to the last windowSize points and evaluated at the newest one. windowSize must be
        /// at least 1, because an empty window makes Average throw.
        /// </summary>
        private List<double> CS_RegressionDetrendCust(List<double> data, int windowSize)
        {
            List<double> result = new List<double>();
            if (data.Count == 0) return result;

            // First filling
            for (int i = 0; i < data.Count; i++)
            {
                if (i < windowSize - 1)
                {
                    result.Add(i > 0 ? data[i] - data[i - 1] : 0.0);
                    continue;
                }

                // Window: i - winSize + 1 ... i
                List<double> window = data.Skip(i - windowSize + 1).Take(windowSize).ToList();

                // Linear Regression
                // X: 0...winSize-1
                // Y: window
                // b = Σ(xi - x̄)(yi - ȳ) / Σ(xi - x̄)^2

                double xMean = (windowSize - 1) / 2.0;
                double yMean = window.Average();

                double num = 0;
                double den = 0;
                for (int j = 0; j < windowSize; j++)
                {
                    double xDiff = j - xMean;
                    double yDiff = window[j] - yMean;
                    num += xDiff * yDiff;
                    den += xDiff * xDiff;
                }

                // For window [1, 2, 3]: xMean is 1, yMean is 2, b is 1 and a is 1, so pred is 3
                // and the residual is 0. A windowSize of 1 makes den 0, which gives b = 0 and a
                // residual of 0.
                double b = den != 0 ? num / den : 0;
                double a = yMean - b * xMean;

                // Predicted value at last point (xLast = windowSize - 1)
                double pred = a + b * (windowSize - 1);
                result.Add(data[i] - pred);
            }

            return result;
        }

        #region Cycle Estimation

        /// <summary>
        /// Scans whole periods from 3 up to half the usable length and returns the one with the
        /// largest spectral power. If there are fewer than 10 points, or fewer than two candidates,
        /// it returns 20.
        /// </summary>
        private double CS_DFTCycleCustom(List<double> series, int windowSize)
        {
            if (series.Count < 10) return 20.0;

            // Start at 3 (skip 1, 2)
            int TFfrom = 3;
            // With a window size of 50 and 50 values, this scans periods 3 to 25, which is 23
            // candidates.
            int TFto = Math.Min(windowSize / 2, series.Count / 2);

            if (TFto <= TFfrom) return 20.0; // Fallback

            List<int> cycles = new List<int>();
            List<double> scatters = new List<double>();

            for (int TF = 0; TF <= TFto - TFfrom; TF++)
            {
                int period = TF + TFfrom;
                cycles.Add(period);

                double cosSum = 0;
                double sinSum = 0;

                int DFTLength = Math.Min(windowSize, series.Count);

                // i = 0 is the newest value, so the transform is phased from the latest bar
                // backwards.
                for (int i = 0; i < DFTLength; i++)
                {
                    double angle = 360.0 * i / period * Math.PI / 180.0;
                    int idx = series.Count - 1 - i;
                    cosSum += series[idx] * Math.Cos(angle);
                    sinSum += series[idx] * Math.Sin(angle);
                }

                // Power Density
                double power = (sinSum * sinSum + cosSum * cosSum) / (DFTLength * DFTLength);

                scatters.Add(power);
            }

            // Select MAX
            double maxVal = scatters[0];
            int bestPeriod = cycles[0];

            // The comparison is strict, so on equal power the shorter period is kept.
            for (int k = 1; k < scatters.Count; k++)
            {
                if (scatters[k] > maxVal)
                {
                    maxVal = scatters[k];
                    bestPeriod = cycles[k];
                }
            }

            return bestPeriod;
        }

        /// <summary>
        /// Correlates the newest samples with copies shifted by each lag, then picks the period
        /// whose Fourier power over that correlation curve is largest. It returns 20 on short input
        /// or when the candidate range is empty.
        /// </summary>
        private double CS_AutoCorPerCustom(List<double> series, int windowSize)
        {
            if (series.Count < 10) return 20.0;

            // 1. Autocorrelation
            int maxLag = Math.Min(windowSize, series.Count);
            List<double> autoCor = new List<double>();

            // The 10 longest lags are skipped, so autoCor holds maxLag-10 entries. Each lag
            // compares maxLag-lag pairs, which keeps idxB at or above Count-maxLag.
            for (int lag = 0; lag < maxLag - 10; lag++)
            {
                int N = maxLag - lag;

                double sumA = 0, sumB = 0;
                double sumA2 = 0, sumB2 = 0;
                double sumAB = 0;

                for (int i = 0; i < N; i++)
                {
                    int idxA = series.Count - 1 - i;
                    int idxB = series.Count - 1 - (lag + i);

                    double valA = series[idxA];
                    double valB = series[idxB];

                    sumA += valA;
                    sumB += valB;
                    sumA2 += valA * valA;
                    sumB2 += valB * valB;
                    sumAB += valA * valB;
                }

                double meanA = sumA / N;
                double meanB = sumB / N;

                double varA = sumA2 / N - meanA * meanA;
                double varB = sumB2 / N - meanB * meanB;

                // A flat stretch has no defined correlation and is recorded as a perfect one.
                if (varA <= 0 || varB <= 0)
                {
                    autoCor.Add(1.0);
                    continue;
                }

                double sdA = Math.Sqrt(varA);
                double sdB = Math.Sqrt(varB);

                // Pearson Correlation Coefficient
                double corr = (sumAB / N - meanA * meanB) / (sdA * sdB);
                autoCor.Add(corr);
            }

            // 2. Spectral
            int TFfrom = 3;
            // Because autoCor.Count is maxLag-10, this limit is (maxLag-10)/2. For example, maxLag
            // 50 gives periods 3 to 20.
            int TFto = Math.Min(maxLag / 2, autoCor.Count / 2);

            if (TFto <= TFfrom) return 20.0;

            List<int> cycles = new List<int>();
            List<double> scatters = new List<double>();

            for (int TF = 0; TF <= TFto - TFfrom; TF++)
            {
                int period = TF + TFfrom;
                cycles.Add(period);

                double cosSum = 0;
                double sinSum = 0;

                // Only whole cycles of the candidate period are summed, e.g. 40 lags at period 6
                // use 36 values.
                int loops = (int)Math.Floor((double)autoCor.Count / period);

                for (int i = 0; i < loops * period; i++)
                {
                    if (i >= autoCor.Count) break;

                    double angle = 360.0 * i / period * Math.PI / 180.0;

                    cosSum += autoCor[i] * Math.Cos(angle);
                    sinSum += autoCor[i] * Math.Sin(angle);
                }

                double amp = Math.Sqrt(sinSum * sinSum + cosSum * cosSum);
                if (loops * period > 0) amp /= (loops * period);

                // Dividing by the number of summed values and squaring gives a power figure. As in
                // the DFT scan, on a tie the shorter period wins.
                scatters.Add(amp * amp);
            }

            // Argmax
            double maxVal = scatters[0];
            int bestPeriod = cycles[0];

            for (int k = 1; k < scatters.Count; k++)
            {
                if (scatters[k] > maxVal)
                {
                    maxVal = scatters[k];
                    bestPeriod = cycles[k];
                }
            }

            return bestPeriod;
        }

        /// <summary>
        /// Treats a sinusoid of amplitude A as having power A²/2 and counts the rest of the
        /// variance of the last period values as noise. It returns 0 for an unusable period and
        /// 9999.99 when the signal explains all of the variance.
        /// </summary>
        private double CS_SignalToNoise(List<double> series, int period)
        {
            if (period <= 0 || series.Count < period) return 0;

            double A = CS_CycleAmplitude(series, period);
            double signal = (A * A) / 2.0;

            // Noise: Variance of window
            int noiseLen = Math.Min(period, series.Count);
            List<double> noiseWindow = series.Skip(series.Count - noiseLen).Take(noiseLen).ToList();

            double mean = noiseWindow.Average();
            double stdDev = Math.Sqrt(noiseWindow.Sum(x => (x - mean) * (x - mean)) / noiseLen);

            double noise = stdDev * stdDev - signal;
            if (noise <= 0) return 9999.99;

            return signal / noise;
        }

        /// <summary>
        /// Correlates the last period values with one cosine and sine cycle, starting from the
        /// newest value. Scaling by 2/period turns the result into an amplitude, so a cosine of
        /// amplitude A aligned with the newest bar gives back A.
        /// </summary>
        private double CS_CycleAmplitude(List<double> series, int period)
        {
            if (period <= 0 || series.Count < period) return 0;
            double cos = 0, sin = 0;

            for (int i = 0; i < period; i++)
            {
                int idx = series.Count - 1 - i;
                // The guard above ensures at least period values, so idx stays non-negative here.
                if (idx < 0) break;

                double angle = (i * 360.0 / period) * Math.PI / 180.0;
                cos += series[idx] * Math.Cos(angle);
                sin += series[idx] * Math.Sin(angle);
            }
            return Math.Sqrt(sin * sin + cos * cos) * 2.0 / period;
        }
        #endregion
    }
}
