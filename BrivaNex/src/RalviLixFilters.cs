/*
 * Provides detrending filters and cycle measurements over arrays of doubles. Detrend selects a
 * method by integer code and builds a new filter object on each call, so each series starts from
 * an empty history. The two nested filters keep short histories of past inputs and outputs and
 * must receive samples in order. CS_CycleAmplitude and CS_AutoCorPerCustom read the tail of the
 * array they get. skt_XAverage_Dynamic chains its EMA through a static cache shared by every
 * caller, which ClearEmaCache empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex
{
    /// <summary>
    /// Cycle analysis filters and helper functions
    /// </summary>
    public static class RalviLixFilters
    {
        #region ButterBand37 Filter

        // Local instance of ButterBand37 filter with instance state
        private sealed class ButterBand370Filter
        {
            /// <summary>
            /// Slot 0 holds the newest scaled input and slot k the value from k updates ago; all
            /// slots start at zero.
            /// </summary>
            private readonly double[] _x = new double[5];
            private readonly double[] _y = new double[5];

            public double Update(double xin)
            {
                // Shift arrays
                Array.Copy(_x, 0, _x, 1, 4);
                // Array.Copy treats overlapping ranges as if copied through a temporary buffer, so
                // shifting right by one ages every slot by one step and drops the oldest.
                Array.Copy(_y, 0, _y, 1, 4);

                // Butterworth filter coefficients
                _x[0] = 0.432 * xin;

                const double gain = 1.275774365;
                // The feed-forward part x0 - 2·x2 + x4 sums to zero for a constant input, so a
                // steady level is removed; the y terms feed back the previous four outputs, y[1]
                // being the last one.
                double val = _x[0] + -2.0 * _x[2] + 1.0 * _x[4] +
                             (-0.2178710494 * _y[4]) + (-0.0632804442 * _y[3]) +
                             (-0.0093017054 * _y[2]) + (gain * _y[1]);

                _y[0] = val;
                return val;
            }
        }

        #endregion

        #region J_Ehlers_Butter48 Filter

        /// <summary>
        /// Helper class for stateful J_Ehlers_Butter48 filter
        /// </summary>
        private sealed class JEhlersButter48Filter
        {
            private const double Deg2Rad = Math.PI / 180.0;

            // Angles in radians
            private const double AlphaAngle = 0.09254608358699931;
            private const double PoleAngle = 0.44422120121759673;

            // Coefficients
            private static readonly double alpha1 = (Math.Cos(AlphaAngle) + Math.Sin(AlphaAngle) - 1.0)
                            / Math.Cos(AlphaAngle);

            private static readonly double a1 = Math.Exp(-PoleAngle);
            private static readonly double b1 = 2.0 * a1 * Math.Cos(PoleAngle);
            private static readonly double c2 = b1;
            private static readonly double c3 = -(a1 * a1);
            /// <summary>
            /// This makes the smoothing stage pass a steady input unchanged: with hp and filt
            /// steady at h and f, f = c1·h + (c2 + c3)·f gives f = h.
            /// </summary>
            private static readonly double c1 = 1.0 - c2 - c3;

            private readonly double[] _x = new double[3];
            private readonly double[] _hp = new double[3];
            private readonly double[] _filt = new double[3];

            public double Update(double xin)
            {
                Array.Copy(_x, 0, _x, 1, 2);
                Array.Copy(_hp, 0, _hp, 1, 2);
                Array.Copy(_filt, 0, _filt, 1, 2);

                _x[0] = xin;

                // The second difference x0 - 2x1 + x2 is zero for both constant and straight-line
                // input, so level and linear trend are removed before smoothing.
                _hp[0] = Math.Pow(1.0 - alpha1 / 2.0, 2) * (_x[0] - 2.0 * _x[1] + _x[2]) +
                         2.0 * (1.0 - alpha1) * _hp[1] - Math.Pow(1.0 - alpha1, 2) * _hp[2];

                // Smooths the average of the two newest high-pass values with two feedback terms.
                _filt[0] = c1 * (_hp[0] + _hp[1]) * 0.5 + c2 * _filt[1] + c3 * _filt[2];

                return _filt[0];
            }
        }

        #endregion

        #region J_Detrend - Detrending Filter

        /// <summary>
        /// General detrending function supporting multiple filter types
        /// </summary>
        /// <param name="src">Source price series (Close prices)</param>
        /// <param name="detrendType">Index: 0=None, 1=Difference, 2=Butter370, 3=Butter48, 4=Linear</param>
        internal static double[] Detrend(double[] src, int detrendType)
        {
            int len = src.Length;
            var result = new double[len];

            // Always returns a new array of the same length; unknown codes copy src like code 0.
            switch (detrendType)
            {
                case 0: // None
                    Array.Copy(src, result, len);
                    break;

                // First difference with 0 at index 0, so [10, 12, 11] becomes [0, 2, -1].
                case 1: // Log Diff (would use log diff in chart context, but raw data here)
                    // Simulate detrending without log diff
                    for (int i = 0; i < len; i++)
                        result[i] = i == 0 ? 0 : src[i] - src[i - 1];
                    break;

                case 2: // Butter370
                    var butter370 = new ButterBand370Filter();
                    for (int i = 0; i < len; i++)
                        result[i] = butter370.Update(src[i]);
                    break;

                case 3: // Butter48
                    var butter48 = new JEhlersButter48Filter();
                    for (int i = 0; i < len; i++)
                        result[i] = butter48.Update(src[i]);
                    break;

                case 4: // Linear Regression Residuals
                    // The window is half the length, clamped to at least 5 and at most len. Twenty
                    // values give 10 and six give 5. Three values give 3, and then every result is
                    // 0 because no index reaches the window.
                    int window = Math.Min(Math.Max(5, len / 2), len);

                    for (int i = 0; i < len; i++)
                    {
                        if (i < window)
                        {
                            result[i] = 0;
                        }
                        else
                        {
                            double xSum = 0, ySum = 0, xySum = 0, xxSum = 0;
                            for (int j = 0; j < window; j++)
                            {
                                // x counts back from the current bar, so x = 0 is src[i] and the
                                // intercept is the fitted line's value at that bar.
                                double xVal = j;
                                double yVal = src[i - j];
                                xSum += xVal;
                                ySum += yVal;
                                xySum += xVal * yVal;
                                xxSum += xVal * xVal;
                            }
                            // Nonzero whenever window is at least 2, since the x values
                            // 0..window-1 are distinct.
                            double slope = (window * xySum - xSum * ySum) / (window * xxSum - xSum * xSum);
                            double intercept = (ySum - slope * xSum) / window;
                            result[i] = src[i] - (slope * 0 + intercept);
                        }
                    }
                    break;

                default:
                    Array.Copy(src, result, len);
                    break;
            }

            return result;
        }

        #endregion

        #region Cycle Analysis Functions

        /// <summary>
        /// CS_CycleAmplitude - Cycle power amplitude estimation using DFT calculation
        /// </summary>
        internal static double CS_CycleAmplitude(double[] series, int period)
        {
            // Once past this check, series.Length >= period, so actualPeriod equals period and the
            // sum covers exactly the last period values.
            if (series == null || series.Length < period || period < 1)
                return 0.0;

            double re = 0.0;
            double im = 0.0;
            
            // Calculate DFT
            int n = series.Length;
            int actualPeriod = Math.Min(period, n);
            int startIdx = Math.Max(0, n - actualPeriod);
            
            for (int i = startIdx; i < n; i++)
            {
                double angle = 2 * Math.PI * (i - startIdx) / period;
                re += series[i] * Math.Cos(angle);
                im += series[i] * Math.Sin(angle);
            }

            double power = Math.Sqrt(re * re + im * im);
            // For period 3 or more, a pure cosine of amplitude A aligned with the window gives re
            // = A·period/2 and im = 0, so this returns A.
            return 2.0 * power / actualPeriod;
        }

        /// <summary>
        /// skt_XAverage_Dynamic - Simple XAverage approximation with persistent state
        /// </summary>
        internal static double skt_XAverage_Dynamic(double[] series, int index, int length)
        {
            // This check runs before the length check, so a negative length throws only for a
            // valid index.
            if (series == null || index < 0 || index >= series.Length)
                return 0.0;

            string key = $"{length}_{index}";
            double alpha;

            if (length < 0)
                throw new System.ArgumentException("The Length input of the XAverage function must be greater than or equal to 0.");

            // Example: length 9 gives alpha 0.2.
            alpha = 2.0 / (length + 1.0);

            double result;
            if (index == 0)
            {
                result = series[index];
            }
            else
            {
                string prevKey = $"{length}_{index - 1}";
                // Chains to the value cached for the same length at index - 1, so each length must
                // be visited in increasing index order; a missing entry falls back to series[0].
                // The key carries no series identity, so another series' values with the same
                // length are reused until ClearEmaCache runs.
                double prev = _emaCache.ContainsKey(prevKey) ? _emaCache[prevKey] : series[0];
                result = prev + alpha * (series[index] - prev);
            }

            _emaCache[key] = result;
            return result;
        }

        // Persistent state for XAverage_Dynamic
        private static readonly Dictionary<string, double> _emaCache = new Dictionary<string, double>();

        /// <summary>
        /// Clear the EMA cache (call at start of calculation)
        /// </summary>
        internal static void ClearEmaCache()
        {
            _emaCache.Clear();
        }

        /// <summary>
        /// CS_AutoCorPerCustom - Autocorrelation periodogram calculation
        /// </summary>
        /// <param name="series">Time series data</param>
        /// <param name="windowSize">Window size for calculation</param>
        /// <returns>Dominant cycle period, or -1 if invalid</returns>
        public static int CS_AutoCorPerCustom(double[] series, int windowSize)
        {
            // Needs windowSize >= 13 and at least windowSize values, otherwise it returns -1. That
            // floor keeps the lag loop non-empty and leaves at least four candidate periods.
            if (series == null || series.Length < windowSize || windowSize < 13)
                return -1;

            int n = series.Length;
            var ac = new double[windowSize];

            // Compute auto-correlation at lags 0 to windowSize-10
            for (int lag = 0; lag <= windowSize - 10; lag++)
            {
                // Pairs the newest values with those lag bars earlier. The oldest index read is n
                // - windowSize, so only the last windowSize values matter.
                int m = windowSize - lag;
                double sumX = 0.0, sumX2 = 0.0;
                double sumY = 0.0, sumY2 = 0.0;
                double sumXY = 0.0;

                // Calculate statistics
                for (int i = 0; i < m; i++)
                {
                    double x = series[n - 1 - i];
                    double y = series[n - 1 - (lag + i)];
                    sumX += x;
                    sumY += y;
                    sumX2 += x * x;
                    sumXY += x * y;
                    sumY2 += y * y;
                }

                double meanX = sumX / m;
                double meanY = sumY / m;
                double varX = sumX2 / m - meanX * meanX;
                double varY = sumY2 / m - meanY * meanY;

                // A flat segment has zero variance, and its correlation is set to 1 instead of
                // dividing by zero.
                if (varX <= 0.0 || varY <= 0.0)
                {
                    ac[lag] = 1.0;
                }
                else
                {
                    double stdX = Math.Sqrt(varX);
                    double stdY = Math.Sqrt(varY);
                    ac[lag] = (sumXY / m - meanX * meanY) / (stdX * stdY);
                }
            }

            // Spectral density estimate (periodogram)
            int min = 3;
            // ac entries beyond windowSize - 10 stay 0. Example: windowSize 48 fills lags 0..38
            // and tests periods 3..24, which is 22 candidates.
            int max = windowSize / 2;
            int nPeriods = max - min + 1;

            var period = new int[nPeriods];
            var pwr = new double[nPeriods];

            for (int p = 0; p < nPeriods; p++)
            {
                int per = p + min;
                period[p] = per;
                double cos = 0.0, sin = 0.0;
                // Uses whole cycles only. For period 10 and windowSize 48, bars is 4 and lags
                // 0..39 are summed, lag 39 being 0.
                int bars = windowSize / per;

                for (int i = 0; i < bars * per; i++)
                {
                    double angle = 360.0 * i / per;
                    cos += ac[i] * Math.Cos(angle * Math.PI / 180.0);
                    sin += ac[i] * Math.Sin(angle * Math.PI / 180.0);
                }

                double power = Math.Sqrt(cos * cos + sin * sin) / (bars * per);
                pwr[p] = power * power;
            }

            // Find period with maximum power
            int cyclePer = period[0];
            double maxPower = pwr[0];

            for (int p = 1; p < nPeriods; p++)
            {
                // Strict comparison keeps the shorter period when powers tie.
                if (pwr[p] > maxPower)
                {
                    cyclePer = period[p];
                    maxPower = pwr[p];
                }
            }

            return cyclePer;
        }

        #endregion
    }
}
