/*
 * Provides cycle math for an adaptive cosine oscillator: a detrended single-frequency Fourier
 * estimate of amplitude and phase, a scan over periods built on it, a linear-regression value, a
 * swing counter and an exponential average. FourPeriod_Plus calls FourLine once per candidate
 * period to pick a dominant cycle, which FourEstCurrentAmpl2 passes to Fourline_2 to project a
 * cosine value forward. Every list is read from index 0 upward, over the first numBars or length
 * items. XAverage2 keeps state in a per-thread dictionary keyed by a caller string, and
 * Swing_Solravio_Any keeps it in a caller-owned SwingState.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.IndicatorCalculations
{
    /// <summary>
    /// PURE MATHEMATICAL ADAPTIVE COSINE ENGINE
    /// EXPOSES ALL KEY MATHEMATICAL FUNCTIONS: FourLine, FourPeriod_Plus, Fourline_2, Swing_Solravio_Any, XAverage2
    /// NO CHART RENDERING, NO BAR LOGIC - JUST PURE MATH THAT WORKS WITH ANY DATA
    /// </summary>
    public static class AdaptiveCosineHelpers
    {
        #region Core Mathematical State (Thread-Safe)

        /// <summary>
        /// Each thread gets its own dictionary, starting null, so GetXAvgStates creates it lazily,
        /// and averages built on one thread are not visible on another.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, XAverage2State> _xavgStates;

        #endregion

        #region Adaptive Cosine Engine (ACIEA 1996) - Raw Mathematical Functions

        /// <summary>
        /// 1:1 port of FourLine() for dominant cycle detection
        /// Returns amplitude or phase of dominant cycle
        /// </summary>
        public static double FourLine(List<double> price, int period, int numBars, bool doPhase)
        {
            // numBars above 1 keeps the slope division below finite; any rejected input yields 0
            // for both amplitude and phase.
            if (price == null || price.Count < numBars || period <= 0 || numBars <= 1)
                return 0;

            // Phase step per bar in degrees: a period of 20 advances the rotation 18 degrees per
            // bar.
            double k = 360.0 / period;
            double cosK = Math.Cos(k * Math.PI / 180);
            double sinK = Math.Sin(k * Math.PI / 180);

            double fa = 0;

            // The straight line from price[numBars-1] to price[0] is the trend that gets removed;
            // od walks along it by sp per bar, so the detrended value is zero at both ends of the
            // window.
            double si = price[numBars - 1];
            double od = si;
            double sp = (price[0] - si) / (numBars - 1);
            si = 0;

            for (int i = numBars - 2; i >= 0; i--)
            {
                double temp = si;
                od += sp;
                // Rotates the (si, fa) pair by k degrees and adds the detrended price, a recursive
                // single-frequency transform; after the loop the pair holds the cosine and sine
                // sums.
                si = (temp * cosK) - (fa * sinK) + (price[i] - od);
                fa = (temp * sinK) + (fa * cosK);
            }

            // Scaling by 2/numBars turns the sums into the amplitude of the fitted cycle.
            si = 2.0 * si / numBars;
            fa = 2.0 * fa / numBars;
            double amplitude = Math.Sqrt(Math.Abs((si * si) + (fa * fa)));

            // Calculate phase
            double phase = 0;
            // Atan covers only -90 to 90 degrees, so the sign tests move the result into the right
            // quadrant: si=-1, fa=1 gives -45+180=135; si=1, fa=-1 gives -45+360=315. When si is
            // exactly 0 the phase stays 0.
            if (si != 0)
                phase = Math.Atan(fa / si) * 180 / Math.PI;
            if (fa < 0 && si > 0)
                phase += 360;
            if (si < 0)
                phase += 180;
            while (phase > 360)
                phase -= 360;
            while (phase < 0)
                phase += 360;

            return doPhase ? phase : amplitude;
        }

        /// <summary>
        /// 1:1 port of Fourline_2() for current amplitude estimation
        /// </summary>
        public static int Fourline_2(List<double> price, int period, int numPer, out double ampl, out double phas)
        {
            ampl = 0;
            phas = 0;

            if (price == null || period <= 0)
                return 1;

            int numBars;
            // The window spans numPer cycles, capped at 3 once numPer reaches 9: period 20 with
            // numPer 4 uses 80 bars, with numPer 10 uses 60.
            if (numPer < 9)
                numBars = period * numPer;
            else
                numBars = period * 3;

            if (price.Count < numBars)
                return 1;

            double k = 360.0 / period;
            double cosK = Math.Cos(k * Math.PI / 180);
            double sinK = Math.Sin(k * Math.PI / 180);

            double fa = 0;
            double si = price[numBars - 1];
            double od = si;
            double sp = (price[0] - od) / (numBars - 1);
            // si starts at zero, and od is advanced only after it is subtracted, so bar i is
            // measured against the trend value for bar i+1.
            si -= od;

            for (int i = numBars - 2; i >= 0; i--)
            {
                double temp = si;
                si = (temp * cosK) - (fa * sinK) + price[i] - od;
                fa = (temp * sinK) + (fa * cosK);
                od += sp;
            }

            si = 2.0 * si / numBars;
            fa = 2.0 * fa / numBars;
            double amplitude = Math.Sqrt((si * si) + (fa * fa));

            // Calculate phase
            double phase = 0;
            if (si != 0)
                phase = Math.Atan(fa / si) * 180 / Math.PI;
            if (fa < 0 && si > 0)
                phase += 360;
            if (si < 0)
                phase += 180;
            while (phase > 360)
                phase -= 360;
            while (phase < 0)
                phase += 360;

            ampl = amplitude;
            phas = phase;

            return 1;
        }

        /// <summary>
        /// 1:1 port of FourPeriod_Plus() for adaptive period selection
        /// </summary>
        public static int FourPeriod_Plus(List<double> price, int begPer, int endPer, int nPeriod, out double maxAmpl)
        {
            maxAmpl = 0;
            int bestPeriod = 0;

            if (price == null || begPer <= 0)
                return (begPer + endPer) / 2;

            // Only scans when the list holds more than endPer*nPeriod+1 values, enough for the
            // longest window FourLine will request.
            int maxPeriods = endPer * nPeriod + 1;
            if (price.Count > maxPeriods)
            {
                double max = 0;
                double ampl = 0;
                double ampl_1 = 0;
                double ampl_2 = 0;

                for (int p = endPer; p >= begPer; p--)
                {
                    ampl_2 = ampl_1;
                    ampl_1 = ampl;
                    // Dividing by the square root of p puts long and short periods on a comparable
                    // scale before they are compared.
                    ampl = FourLine(price, p, p * nPeriod, false) / Math.Sqrt(p);

                    // Accepts period p+1 when its amplitude is a local peak (not below either
                    // neighbour) and beats every earlier peak; p < endPer-1 waits until both
                    // neighbours hold real values, so candidates lie from begPer+1 to endPer-1.
                    // Example: amplitudes 0.5, 0.8, 0.6 at periods 22, 21, 20 select 21.
                    if (p < endPer - 1 && ampl <= ampl_1 && ampl_1 >= ampl_2 && ampl_1 > max)
                    {
                        max = ampl_1;
                        bestPeriod = p + 1;
                        maxAmpl = ampl_1;
                    }
                }
            }

            // Without a peak the midpoint is used, with integer division: 10 and 25 give 17.
            if (bestPeriod == 0)
                bestPeriod = (begPer + endPer) / 2;

            return bestPeriod;
        }

        #endregion

        #region XAverage2 (exponential smoothing)

        private class XAverage2State
        {
            public double PredPrice { get; set; }
            public int HoldLength { get; set; }
            public double Factor { get; set; }
            public double Factor2 { get; set; }
        }

        private static Dictionary<string, XAverage2State> GetXAvgStates()
        {
            if (_xavgStates == null)
                _xavgStates = new Dictionary<string, XAverage2State>();
            return _xavgStates;
        }

        /// <summary>
        /// 1:1 port of XAverage2() for exponential smoothing
        /// </summary>
        public static double XAverage2(double price, int length, string stateKey)
        {
            if (length == 0) 
                return price;

            var states = GetXAvgStates();

            if (!states.ContainsKey(stateKey))
            {
                states[stateKey] = new XAverage2State
                {
                    PredPrice = price,
                    HoldLength = 0,
                    Factor = 0,
                    Factor2 = 0
                };
            }

            var state = states[stateKey];
            int len = Math.Abs(length);
            if (len < 1) 
                len = 1;

            // Initialize/reinitialize if length changed
            if (state.HoldLength != length)
            {
                // A newly created key has HoldLength 0, so its first value seeds the average and
                // the first result equals the input price.
                if (state.HoldLength == 0)
                    state.PredPrice = price;
                    
                state.HoldLength = len;
                // Length 9 gives Factor 0.2 and Factor2 0.8; from 100 with a new price of 110 the
                // average moves to 102. A changed length keeps PredPrice and swaps only the
                // factors, and a negative length recomputes the factors on every call because
                // HoldLength stores its absolute value.
                state.Factor = 2.0 / (state.HoldLength + 1);
                state.Factor2 = 1 - state.Factor;
            }

            // Calculate smoothed value
            state.PredPrice = state.Factor * price + state.Factor2 * state.PredPrice;
            
            return state.PredPrice;
        }

        /// <summary>
        /// Reset XAverage2 state - call when starting new calculations
        /// </summary>
        public static void ResetXAverage2State()
        {
            // Clears only the calling thread's keys.
            GetXAvgStates().Clear();
        }

        #endregion

        #region Adaptive Cosine Oscillator Calculation Functions

        /// <summary>
        /// Calculate the estimated current amplitude (ampCurrent) from FourLine_2
        /// </summary>
        public static double FourEstCurrentAmpl2(List<double> price, double domCycle, int nCycles,
                                                 int predict, double amplMul, double phasShift)
        {
            if (price == null || domCycle <= 0)
                return 0;

            // Math.Round uses banker's rounding (20.5 becomes 20); the rounded cycle sets the
            // Fourier window, while kk uses the unrounded value.
            int intDomCycle = (int)Math.Round(domCycle);
            double kk = 360d / domCycle;
            Fourline_2(price, intDomCycle, nCycles, out double ampCurrent, out double phCurrent);

            // Each predicted bar advances the phase by kk degrees, so a 20-bar cycle with predict
            // 5 is shifted 90 degrees; if Fourline_2 rejects its input the amplitude is 0 and so
            // is the result.
            return amplMul * ampCurrent * Math.Cos((phCurrent + kk * predict + phasShift) * Math.PI / 180d);
        }

        /// <summary>
        /// Linear regression calculation - from LR calculations
        /// </summary>
        public static double LinearRegValue_Solravio(List<double> price, int length, int targetB)
        {
            if (price == null || length <= 0 || price.Count < length)
                return 0;

            int iLength = Math.Abs(length);
            double sumx = 0;
            double sumy = 0;
            double sumx2 = 0;
            double sumxy = 0;

            for (int i = 0; i < iLength; i++)
            {
                double p = price[i];
                sumx += i;
                sumy += p;
                sumx2 += i * i;
                sumxy += i * p;
            }

            // The denominator has the opposite sign of the usual least-squares form, so slope is
            // the change per step from index length-1 toward index 0.
            var numSlope = (iLength * sumxy) - (sumx * sumy);
            var denSlope = (sumx * sumx) - (iLength * sumx2);
            var slope = 0.0d;
            if (denSlope != 0)
                slope = numSlope / denSlope;

            // Returns the fitted line's value at index targetB; negative targetB extrapolates past
            // index 0. Example: prices 3, 2, 1 give slope 1 and value 3 for targetB 0. With length
            // 1 the slope is 0 and price[0] is returned.
            return ((sumy - (slope * sumx)) / iLength) + (slope * (iLength - 1 - targetB));
        }

        /// <summary>
        /// Swing detection with adaptive follow-through for static swings
        /// </summary>
        /// <remarks>
        /// Returns:
        ///   +n = uptrend: absolute value is bar when current direction started
        ///   -n = downtrend: absolute value is bar when current direction started
        ///   0 = could not be calculated
        /// </remarks>
        public static int Swing_Solravio_Any(List<double> price, int nDays, SwingState state)
        {
            if (price == null || nDays == 0 || price.Count <= nDays)
                return 0;

            int bh = HighestBar(price, nDays);
            int bl = LowestBar(price, nDays);

            // Initialize direction if not set
            if (state.Direct == 0)
            {
                // Seeds the count from the extreme positions; a result of 0 falls back to the
                // bh<=bl test for the sign. Trace bh=3, bl=7: Return -2 and Direct -1, stepped to
                // -3, then the check below flips to up and returns 7.
                state.Return = (bh <= bl) ? -bh + 1 : bl - 1;
                state.Direct = state.Return != 0 ? Math.Sign(state.Return) : ((bh <= bl) ? -1 : 1);
            }

            // Update direction count (add follow-through)
            if (state.Direct > 0)
                state.Return = state.Return + 1;
            else
                state.Return = state.Return - 1;

            // Check for direction change
            if (bl < bh && state.Direct > 0)
            {
                // A reversal restarts the count at the bar index of the extreme that caused it,
                // with the new direction's sign.
                state.Direct = -1;
                state.Return = -bh;
            }
            else if (bh < bl && state.Direct < 0)
            {
                state.Direct = 1;
                state.Return = bl;
            }

            return state.Return;
        }

        /// <summary>
        /// Find highest bar in lookback period
        /// </summary>
        private static int HighestBar(List<double> price, int length)
        {
            if (price == null || length <= 0 || price.Count < length)
                return 0;

            // Ties keep the lowest index; rejected input also returns 0, the same as a high at
            // index 0.
            double max = price[0];
            int iHighest = 0;
            for (int i = 1; i < length && i < price.Count; i++)
            {
                if (price[i] > max)
                {
                    max = price[i];
                    iHighest = i;
                }
            }
            return iHighest;
        }

        /// <summary>
        /// Find lowest bar in lookback period
        /// </summary>
        private static int LowestBar(List<double> price, int length)
        {
            if (price == null || length <= 0 || price.Count < length)
                return 0;

            double min = price[0];
            int iLowest = 0;
            for (int i = 1; i < length && i < price.Count; i++)
            {
                if (price[i] < min)
                {
                    min = price[i];
                    iLowest = i;
                }
            }
            return iLowest;
        }

        /// <summary>
        /// Direct is 0 until the first call, then -1 or 1; Return is the last signed count. A fresh
        /// instance restarts the swing.
        /// </summary>
        public class SwingState
        {
            public int Direct { get; set; }
            public int Return { get; set; }
        }

        #endregion
    }
}
