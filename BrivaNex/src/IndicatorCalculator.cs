using System;
using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;
using BrivaNex.IndicatorCalculations; // for AdaptiveCosineHelpers
using OoplesFinance.StockIndicators.Models;
using OoplesFinance.StockIndicators.Enums;

namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        /// <summary>
        /// Adaptive R moving average
        /// directionalCorrelation = fraction of up-moves over the lookback * 2 - 1  => here result is in [-1..1]
        /// trendStrength = directionalCorrelation * directionalCorrelation
        /// ae = AdaptiveR[1] + (trendStrength * (price - AdaptiveR[1]))
        /// </summary>
        public static Dictionary<string, List<double>> CalculateAdaptiveR(List<double> prices, int period)
        {
            var result = new Dictionary<string, List<double>>();
            var adaptiveR = new List<double>();

            if (prices == null || prices.Count == 0)
            {
                result["AdaptiveR"] = adaptiveR;
                return result;
            }

            // Start with first price as seed
            double ae = prices[0];
            adaptiveR.Add(ae);

            for (int i = 1; i < prices.Count; i++)
            {
                if (i > 1)
                {
                    // For length above zero, trendStrength lies in 0..1, and ae moves that
                    // fraction of the way toward the price. Example: length 10 with 7 up moves
                    // gives 0.4 and strength 0.16; ae 100 and price 110 give 101.6.
                    double directionalCorrelation = ComputeDirectionalCorrelation(prices, period, i);
                    double trendStrength = directionalCorrelation * directionalCorrelation;
                    ae = ae + trendStrength * (prices[i] - ae);
                }
                else
                {
                    // Bar 1 copies its price instead of blending.
                    ae = prices[i];
                }

                adaptiveR.Add(ae);
            }

            result["AdaptiveR"] = adaptiveR;
            return result;
        }

        /// <summary>
        /// Compute directional correlation: fraction of up-moves over lookback window times 2 - 1
        /// </summary>
        // Helper: compute the directional correlation in [-1..1]
        private static double ComputeDirectionalCorrelation(List<double> prices, int length, int endIndex)
        {
            if (length <= 0) return -2.0;

            int upCount = 0;
            for (int i = endIndex - length + 1; i <= endIndex; i++)
            {
                // Window indexes below 1 are skipped but still count in the divisor length.
                // Windows reaching before bar 1 therefore lean toward -1.
                if (i > 0 && prices[i] >= prices[i - 1])  // upTick if close >= previous close
                    upCount++;
            }

            // fraction of up candles
            return (2.0 * upCount / length) - 1.0;
        }

        /// <summary>
        /// Schaff trend cycle whose periods follow the dominant cycle period from HtTrendline,
        /// updated once per day. Every output has one value per quote.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateAdaptiveSchaffTrend(
            IEnumerable<Quote> quotes,
            double RatioX = 0.50,
            int SmoothPeriod = 3,
            double SupportLevel = 25,
            double ResistanceLevel = 75
        )
        {
            var results = new Dictionary<string, List<double>>
            {
                ["SchTrend"] = new List<double>(),
                ["Support"] = new List<double>(),
                ["Resistance"] = new List<double>(),
                ["SchTrend_FillLower"] = new List<double>(),
                ["SchTrend_FillUpper"] = new List<double>(),
                ["SchTrend_SupportFillLower"] = new List<double>(),
                ["SchTrend_SupportFillUpper"] = new List<double>()
            };
            var quotesList = quotes?.ToList();
            // Require at least 120 bars for stability (this mirrors a warmup expectation typical for adaptive STC)
            const int requiredBars = 120;
            // Fewer than 120 bars returns every key with an empty list.
            if (quotesList == null || quotesList.Count < requiredBars)
            {
                return results;
            }

            // compute the adaptive DC via HtTrendline (client computes DC series)
            var htResults = Skender.Stock.Indicators.Indicator.GetHtTrendline(quotesList).ToList();

            var stoches2 = new List<double>();
            var fastMAs = new List<double>();  // smoothed stPrice
            var stoches1 = new List<double>(); // internal stc[] equivalent
            var stc = new List<double>();
            var schTrend = new List<double>();

            // Defaults mirrored from MQ5
            int cycleLength = 16;

            int STC_LENGTH = 16;
            // Recompute length-dependent periods based on cycleLength
            int SCPER_current = 8;
            int STC_LENGTH_current = 16;
            int MINPER_current = 5;
            
            double rawCycleLengthEMA = STC_LENGTH;

            // EMA factor for smoothing: 2/(SmoothPeriod+1)
            double maSmoothAlpha = 2.0 / (SmoothPeriod + 1.0);
            {
                DateTime? day = null;
                // Initialize per-bar fast MAs (seeded on first bar, similar to MQ5 behavior)
                var closesArr = quotesList.Select(q => (double)q.Close).ToArray();
                double fastMA1 = closesArr[0];
                double fastMA2 = closesArr[0];
                for (int i = 0; i < quotesList.Count; i++)
                {
                    var q = quotesList[i];
                    // Determine if this bar starts a new day
                    {
                        var qDay = q.Date.Date;
                        bool isNewDay = day == null || qDay != day.Value;
                        if (isNewDay)
                        {
                            // Use the daily updated DC_Period computed via HtTrendline (HtResult.DcPeriods)
                            // DC_Period updates only at the start of each day in the MQ5 version.
                            var dcp = htResults[i].DcPeriods;
                            // htResults is read by bar index, so it must hold one result per quote
                            // in quotesList order. A missing DC, or one below 3, leaves
                            // cycleLength 16, MINPER 5, SCPER 8 and STC_LENGTH 16, or the last
                            // values set. Bars later in the same day reuse them.
                            if (dcp.HasValue && dcp.Value >= 3)
                            {
                                // Optional EMA smoothing of DC (more stable vs raw jumps)
                                if (dcp.Value > 10 && dcp.Value < 60)
                                {
                                    rawCycleLengthEMA =
                                        rawCycleLengthEMA +
                                        maSmoothAlpha * (dcp.Value - rawCycleLengthEMA);
                                }
                                else if (i == 0 || rawCycleLengthEMA == 16)
                                {
                                    // Values outside 10..60 replace the average only while it
                                    // still equals its seed of 16 (or on bar 0). After that they
                                    // are ignored and the last cycle is kept.
                                    rawCycleLengthEMA = dcp.Value;
                                }

                                // Convert to integer lookback
                                cycleLength = (int)Math.Round(rawCycleLengthEMA);

                                // Clip to 50 (MQ5 does this exactly)
                                if (cycleLength > 50) cycleLength = 50;

                                // Recompute per-period parameters EXACTLY like MQ5
                                MINPER_current = (int)Math.Floor(cycleLength * RatioX);
                                // Example with RatioX 0.5 and cycleLength 16: MINPER 8, SCPER
                                // floor(13.33) = 13, STC_LENGTH floor(26.67) = 26. The fast MA
                                // alphas are then 2/9 and 2/14.
                                SCPER_current = (int)Math.Floor(cycleLength * (RatioX * 1.0 / 0.6));
                                STC_LENGTH_current = (int)Math.Floor(cycleLength * (RatioX * 2.0 / 0.6));

                                // MQ5 logic ensures none go below their minimums
                                MINPER_current = Math.Max(MINPER_current, 1);
                                SCPER_current = Math.Max(SCPER_current, 2);
                                STC_LENGTH_current = Math.Max(STC_LENGTH_current, 3);
                            }

                            day = qDay;
                        }
                    }

                    if (i > 0)
                    {
                        // Recompute the fast MAs on each bar (MQ5 behavior)
                        double smaoPeriod = MINPER_current + 1.0;

                        double masoPeriod = SCPER_current + 1.0;

                        // Calculate the EMA multipliers exactly like MQ5
                        double alpha = 2.0 / smaoPeriod;
                        double beta = 2.0 / masoPeriod;

                        // Update the fast moving averages using the alphas above
                        fastMA1 += alpha * (closesArr[i] - fastMA1); // MINPER-based fast MA 
                        fastMA2 += beta * (closesArr[i] - fastMA2); // SCPER-based fast MA
                    }

                    // PSTC: difference between fastMA1 and fastMA2 (the AK.PSTC in MQ5)
                    double pstc = fastMA1 - fastMA2;
                    // Appended before the min/max scan below, so the window always includes the
                    // current bar; appending after the scan would leave the newest value out.
                    fastMAs.Add(pstc);

                    // Compute Min and Max over last STC_LENGTH (STC_LENGTH_current semantics)
                    double vmin = Lowest(pstc, i, STC_LENGTH_current, fastMAs);
                    double vmax = Highest(pstc, i, STC_LENGTH_current, fastMAs);
                    double range = vmax - vmin;

                    // val1 = (pstc - Min) / (Max - Min) * 100.0
                    double val1 = (range > 0.0) ? (pstc - vmin) / range * 100.0 : (i > 0 ? stoches1[i - 1] : 50.0);
                    // A flat window holds the previous val1. Bar 0 always has a one-value window
                    // and gets 50.
                    stoches1.Add(val1);

                    // stc computed with smoothed val1: stc = stc[i-1] + 0.5*(val1 - stc[i-1])
                    double stcVal = (i <= 1) ? val1 : (stc[i - 1] + 0.5 * (val1 - stc[i - 1]));
                    // Appended before its own min/max scan for the same reason. Bars 0 and 1 take
                    // val1 unsmoothed, and later bars move halfway toward it.
                    stc.Add(stcVal);

                    // STC Min and Max over last STC_LENGTH (STC_LENGTH_current semantics)
                    double smin = Lowest(stcVal, i, STC_LENGTH_current, stc);
                    double smax = Highest(stcVal, i, STC_LENGTH_current, stc);
                    double srange = smax - smin;

                    // val2 = (stc - Min)/(Max - Min) * 100.0
                    double val2 = (srange > 0.0) ? (stcVal - smin) / srange * 100.0 : (i > 0 ? stoches2[i - 1] : stcVal);
                    // A flat window holds the previous val2. On bar 0 val2 equals stcVal, which is
                    // 50.
                    stoches2.Add(val2);

                    // SchTrend = SchTrend[i-1] + 0.5 * (val2 - SchTrend[i-1]) (apply smoothing to the STC output)
                    double smoothedSchTrend = (i <= 1) ? val2 : (schTrend[i - 1] + 0.5 * (val2 - schTrend[i - 1]));
                    schTrend.Add(smoothedSchTrend);
                }

                int n = schTrend.Count;
                results["SchTrend"] = schTrend;
                // Support and Resistance are fixed horizontal lines; not date-dependent
                results["Support"] = Enumerable.Repeat(SupportLevel, n).ToList();
                results["Resistance"] = Enumerable.Repeat(ResistanceLevel, n).ToList();

                // Fill to resistance level for overbought and support level for oversold (oscillator fills)
                var fillLower_Resistance = Enumerable.Repeat(double.NaN, n).ToList();
                var fillUpper_Resistance = Enumerable.Repeat(double.NaN, n).ToList();
                var fillLower_Support = Enumerable.Repeat(double.NaN, n).ToList();
                var fillUpper_Support = Enumerable.Repeat(double.NaN, n).ToList();
                for (int i = 0; i < n; i++)
                {
                    double s = schTrend[i];
                    if (s > ResistanceLevel)
                    {
                        fillLower_Resistance[i] = ResistanceLevel;
                        fillUpper_Resistance[i] = s;
                    }
                    if (s < SupportLevel)
                    {
                        fillLower_Support[i] = s;
                        fillUpper_Support[i] = SupportLevel;
                    }
                }
                results["SchTrend_FillLower"] = fillLower_Resistance;
                results["SchTrend_FillUpper"] = fillUpper_Resistance;
                results["SchTrend_SupportFillLower"] = fillLower_Support;
                results["SchTrend_SupportFillUpper"] = fillUpper_Support;
                return results;
            }
        }

        private static double Lowest(double value, int idx, int len, List<double> series)
        {
            return SlidingWindowMin(idx, len, series);
        }

        private static double Highest(double value, int idx, int len, List<double> series)
        {
            return SlidingWindowMax(idx, len, series);
        }

        // Helper for sliding window min
        private static double SlidingWindowMin(int idx, int len, List<double> series)
        {
            double minVal = double.MaxValue;
            int start = Math.Max(0, idx - len + 1);
            for (int i = start; i <= idx && i < series.Count; i++)
                minVal = Math.Min(minVal, series[i]);
            return minVal;
        }
        // Helper for sliding window max
        private static double SlidingWindowMax(int idx, int len, List<double> series)
        {
            double maxVal = double.MinValue;
            int start = Math.Max(0, idx - len + 1);
            for (int i = start; i <= idx && i < series.Count; i++)
                maxVal = Math.Max(maxVal, series[i]);
            return maxVal;
        }

        /// <summary>
        /// Adaptive Cosine Indicator calculation (MQ5: AdaptiveCosine.mq5 port)
        /// Returns dictionary with:
        ///   CosineUp/CosineDown: multi-color histogram values
        /// </summary>
        // NOTE: 'barsInCycle' semantic:
        //   o > 0: fixed cycle length
        //   o < 0: adaptive (CycleLeng) - needs prices, recalculated per bar
        // Handles all calculations per bar, just like the MQ5.
        public static Dictionary<string, List<double>> CalculateAdaptiveCosine(
            List<double> closes, int barsInCycle = 41, int estDelta = 2, double cycleAmpl = 6.0)
        {
            var result = new Dictionary<string, List<double>>();
            // Needs at least twice |barsInCycle| closes; otherwise the result has no keys at all.
            if (closes == null || closes.Count < Math.Abs(barsInCycle) * 2)
                return result;

            int n = closes.Count;

            // Output buffers
            var downCosine = new List<double>(new double[n]);
            var upCosine = new List<double>(new double[n]);
            // Analog to MQ5 buffers: 'Swing', 'Up_Cosine', 'Down_Cosine'

            // -- XAverage2 manual buffer state, must persist between calls
            BrivaNex.IndicatorCalculations.AdaptiveCosineHelpers.ResetXAverage2State();

            // Track last cycle for adaptive mode
            int lastCycle = Math.Abs(barsInCycle);

            // XAverage2 state is reset once before this loop. Each key, "CycleLeng" and
            // "AmplCosine", is then fed one value per bar, in bar order.
            for (int cb = 0; cb < n; cb++)
            {
                // cb == current bar. We want to recreate MQ5's behavior at each bar,
                // using all prior data up to and including current bar
                int cbIdx = cb;
                // Newest first: closeSeries[0] is bar cb. The list is rebuilt every bar, so the
                // cost grows with the square of the bar count.
                var closeSeries = closes.Take(cb + 1).Reverse().ToList(); // series[0]=current bar, series[1]=prev, etc.

                // Bars are NaN until twice the current cycle is available. In adaptive mode
                // lastCycle changes, so this threshold moves with it.
                if (closeSeries.Count < lastCycle * 2)
                {
                    downCosine[cb] = double.NaN;
                    upCosine[cb] = double.NaN;
                    continue;
                }

                // BarsInCycle logic: adaptive mode is barsInCycle < 0 (same as MQ5)
                if (barsInCycle < 0 && cbIdx > 0)
                {
                    // "1;0.8;1.2": |x|=1, |dx1|=(int)(|x|*0.8), |dx2|=(int)(|x|*1.2)
                    int barsInCycleAbs = Math.Abs(barsInCycle);
                    // Cycle search range: 41 gives 32 to 49.
                    int cyDx1 = (int)(barsInCycleAbs * 0.8);
                    int cyDx2 = (int)(barsInCycleAbs * 1.2);
                    int minLength = cyDx1;
                    int maxLength = cyDx2;

                    double tmpCycle;
                    // Calculation core: FourPeriod_Plus(series, minLength, maxLength, 2, out tmpCycle)
                    int adaptiveCycle = (int)Math.Round(
                        BrivaNex.IndicatorCalculations.AdaptiveCosineHelpers.XAverage2(
                            BrivaNex.IndicatorCalculations.AdaptiveCosineHelpers.FourPeriod_Plus(closeSeries, minLength, maxLength, 2, out tmpCycle),
                            3, "CycleLeng")
                    );
                    lastCycle = cbIdx > 0 ? adaptiveCycle : lastCycle;
                } 

                // -- Calculate cosine amplitude for this bar
                double swing = BrivaNex.IndicatorCalculations.AdaptiveCosineHelpers.XAverage2(
                    BrivaNex.IndicatorCalculations.AdaptiveCosineHelpers.FourEstCurrentAmpl2(closeSeries, lastCycle, 2, 0, cycleAmpl, 0.0),
                    3, "AmplCosine");

                // -- Color logic
                // The MQ5 logic here is to color green (Up) if the new value is greater than the previous, otherwise color red (Down)
                // We need to keep track of where the colors shift: i.e., draw a segment to connect the current and previous values
                if (cb > 0)
                {
                    // prev buffer value may be NaN (ie no color on last bar) so we need to check for NaN
                    double prevBufVal = !double.IsNaN(upCosine[cb - 1]) ? upCosine[cb - 1] : downCosine[cb - 1];
                    // Equal counts as rising. When both previous buffers are NaN, as on the first
                    // bar after warm-up, the bar goes to the down buffer and up stays NaN.
                    bool prevBarIsUp = !double.IsNaN(upCosine[cb - 1]);
                    // If up vs down mismatch, draw a connecting segment (standard MQ5 approach)
                    if (!double.IsNaN(prevBufVal) && swing >= prevBufVal) // rising
                    {
                        upCosine[cb] = swing;
                        // On a color switch both buffers get the value, so the two segments meet.
                        downCosine[cb] = !prevBarIsUp ? swing : double.NaN; // Up color means previous may be down, so overlap

                    } else // falling or flat assumes falling
                    {
                        downCosine[cb] = swing;
                        upCosine[cb] = prevBarIsUp ? swing : double.NaN;
                    }
                }
                else {
                    // Bar 0 always starts in the up buffer.
                    upCosine[cb] = swing;
                    downCosine[cb] = double.NaN;
                } 
            }
            // Map buffers to output dictionary
            result["CosineUp"] = upCosine;
            result["CosineDown"] = downCosine;
            return result;
        }

        // Same calculation with a cycle amplitude of 1
        public static Dictionary<string, List<double>> CalculateAdaptiveCosineSimple(List<double> closes, int barsInCycle = 41, int estDelta = 2)
        {
            // Only the amplitude differs from CalculateAdaptiveCosine.
            return CalculateAdaptiveCosine(closes, barsInCycle, estDelta, 1.0);
        }

        public static Dictionary<string, List<double>> CalculateAdaptiveRSI(IEnumerable<Quote> quotes,
                                                                  string maType = "WildersSmoothingMethod",
                                                                  int length = 14)
        {
            try
            {
                // Get lists of OHLC
                var qList = quotes.ToList();
                // Fewer quotes than length gives an empty dictionary. So does any exception,
                // including null quotes or a maType that is not an exact, case-sensitive
                // MovingAvgType member name.
                if (qList == null || qList.Count < length) return new Dictionary<string, List<double>>();

                var open = qList.Select(q => (double)q.Open).ToList();
                var high = qList.Select(q => (double)q.High).ToList();
                var low = qList.Select(q => (double)q.Low).ToList();
                var close = qList.Select(q => (double)q.Close).ToList();
                var volume = qList.Select(q => (double)q.Volume).ToList();
                var dates = qList.Select(q => q.Date).ToList();

                // Must convert to double
                var stockData = new OoplesFinance.StockIndicators.Models.StockData(
                    open, high, low, close, volume, dates, OoplesFinance.StockIndicators.Enums.InputName.Close);

                // Ensure valid MA type
                var smoothingType = Enum.Parse<OoplesFinance.StockIndicators.Enums.MovingAvgType>(maType);

                var results = OoplesFinance.StockIndicators.Calculations.CalculateAdaptiveRelativeStrengthIndex(stockData, smoothingType, length);

                // Plotting library expects output column names for Ooples indicators
                List<double> valueSet = new();
                // Falls back to the first output series when "Arsi" is absent.
                if (results.OutputValues.ContainsKey("Arsi"))
                    valueSet = results.OutputValues["Arsi"].Select(v => (double)v).ToList();
                else if (results.OutputValues.Count > 0)
                    valueSet = results.OutputValues.First().Value.Select(v => (double)v).ToList();

                if (valueSet.Count == 0)
                    return new Dictionary<string, List<double>>();
                return new Dictionary<string, List<double>>
                {
                    { "AdaptiveRSI", valueSet }
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        public static Dictionary<string, List<double>> CalculateAdaptiveSupertrend(
            List<double> highs, List<double> lows, List<double> closes,
            int baseAtrLength, double baseMultiplier,
            int adaptivePeriod, int volRegimeLength, int smoothingPeriod,
            int maxAtrLength, int minAtrLength, double maxMultiplier, double minMultiplier)
        {
            try
            {
                int n = closes?.Count ?? 0;

                // --- WARM-UP FIX (mirror MQ5: start EA output after sufficient history) ---
                int startIndex = Math.Max(
                    Math.Max(baseAtrLength, adaptivePeriod),
                    Math.Max(volRegimeLength, smoothingPeriod)) + 1;

                // Example: lengths 10, 20, 50 and 5 need at least 51 bars. Shorter or mismatched
                // inputs return an empty "AdaptiveSupertrend" list.
                if (highs == null || lows == null || closes == null ||
                    highs.Count != n || lows.Count != n || n < startIndex)
                    return new Dictionary<string, List<double>> { { "AdaptiveSupertrend", new List<double>() } };

                // 2. Compute ATR and TR
                double[] tr = new double[n];
                double[] src = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Bar 0 uses its own close, so its TR is just high minus low.
                    double prevClose = i > 0 ? closes[i - 1] : closes[i];
                    tr[i] = Math.Max(highs[i] - lows[i],
                                     Math.Max(Math.Abs(highs[i] - prevClose),
                                     Math.Abs(lows[i] - prevClose)));
                    // src is the bar midpoint that the bands are built around.
                    src[i] = (highs[i] + lows[i]) * 0.5;
                }

                // 3. Simple Moving Ave ATR (Wilder replacement)
                double[] atr = SMA(tr, baseAtrLength);

                // 4. Kaufman Efficiency Ratio (ER)
                double[] er = new double[n];
                for (int i = 0; i < n; i++)
                {
                    if (i >= adaptivePeriod)
                    {
                        double net = 0, chop = 0;
                        for (int j = 0; j < adaptivePeriod && i - j >= 0 && i - j - 1 >= 0; j++)
                        {
                            net += Math.Abs(closes[i - j] - closes[i - j - 1]);
                            chop += tr[i - j];
                        }
                        double directional = Math.Abs(closes[i] - closes[i - adaptivePeriod]);
                        // ER is the net close change over adaptivePeriod bars divided by the
                        // summed TR. It is 0.5 before enough history or when TR sums to zero.
                        er[i] = chop > 0 ? directional / chop : 0.5;
                    }
                    else er[i] = 0.5;
                }

                // 5. Volatility regime ratio (ATR / avgATR)
                double[] volRegime = new double[n];
                for (int i = 0; i < n; i++)
                {
                    int regimeStart = Math.Max(0, i - volRegimeLength + 1);
                    double regimeSum = 0;
                    for (int r = regimeStart; r <= i; r++) regimeSum += atr[r];
                    double avgRegime = regimeSum / ((i - regimeStart + 1));
                    // Above 1 means ATR is above its mean over up to volRegimeLength bars; 1.0
                    // when that mean is zero.
                    volRegime[i] = avgRegime > 0 ? atr[i] / avgRegime : 1.0;
                }

                // 6. Directional Consistency (ADX-like)
                double[] dirConsistency = new double[n];
                for (int i = 0; i < n; i++)
                {
                    if (i >= adaptivePeriod)
                    {
                        double sumPlus = 0, trSum = 0;
                        for (int j = 0; j < adaptivePeriod && i - j >= 0 && i - j - 1 >= 0; j++)
                        {
                            // Both branches add the signed close change, so sumPlus equals
                            // closes[i] - closes[i - adaptivePeriod].
                            if (closes[i - j] > closes[i - j - 1])
                                sumPlus += closes[i - j] - closes[i - j - 1];
                            else
                                sumPlus -= closes[i - j - 1] - closes[i - j]; // as negative
                            trSum += tr[i - j];
                        }
                        dirConsistency[i] = trSum > 0 ? Math.Abs(sumPlus) / trSum : 0;
                    }
                    else dirConsistency[i] = 0;
                }
                // 7. Trend continuity (adaptation to the number of consecutive segments)
                double[] trendContinuity = new double[n];
                for (int i = 0; i < n; i++)
                {
                    if (i >= adaptivePeriod)
                    {
                        double trendDirection = 0;
                        for (int j = 0; j < adaptivePeriod && i - j >= 0 && i - j - 1 >= 0; j++)
                        {
                            if (closes[i - j] > closes[i - j - 1])
                                trendDirection += closes[i - j] - closes[i - j - 1];
                            else
                                trendDirection -= closes[i - j - 1] - closes[i - j];
                        }
                        int consistentMoves = 0;
                        for (int j = 0; j < adaptivePeriod && i - j >= 0 && i - j - 1 >= 0; j++)
                        {
                            // Flat steps never count as consistent. Example: 7 of 10 steps
                            // matching the net direction gives 0.7, above the 0.65 trend
                            // threshold.
                            bool isConsistent = closes[i - j] > closes[i - j - 1] && trendDirection > 0 || closes[i - j] < closes[i - j - 1] && trendDirection < 0;
                            if (isConsistent)
                                consistentMoves += 1;
                        }
                        // If all segments are consistent, the value is 1.0, if half of them are consistent, it is 0.5
                        trendContinuity[i] = adaptivePeriod > 0 ? (double)consistentMoves / adaptivePeriod : 0;
                    }
                    else trendContinuity[i] = 0;
                }

                // Smoothing key metrics
                var smoothedER = SMA(er, smoothingPeriod);
                var smoothedVol = SMA(volRegime, smoothingPeriod);
                var smoothedDir = SMA(dirConsistency, smoothingPeriod);
                // 8. Regime indicator + continuity
                int[] regime = new int[n];
                for (int i = 0; i < n; i++)
                {
                    // 1 is trending, -1 choppy, 0 neutral. The trend test wins when both
                    // conditions hold.
                    regime[i] = smoothedDir[i] > 0.4 && trendContinuity[i] > 0.65 ? 1 :
                               (smoothedER[i] < 0.25 && smoothedVol[i] > 1.3) ? -1 : 0;
                }

                // 8.5 Adaptive ATR length using continuity
                double[] adaptiveAtrLength = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Example in a trend with base 14, min 7 and smoothedDir 0.5: 14 - round(7 *
                    // 0.5 * 0.3) = 14 - 1 = 13.
                    double adaptedLen = regime[i] == 1
                        ? baseAtrLength - Math.Round((baseAtrLength - minAtrLength) * smoothedDir[i] * 0.3)
                        : (regime[i] == -1
                            ? baseAtrLength + Math.Round((maxAtrLength - baseAtrLength) * (1 - smoothedER[i]) * 0.3)
                            : baseAtrLength);
                    adaptiveAtrLength[i] = Math.Clamp(adaptedLen, minAtrLength, maxAtrLength);
                }
                var smoothedAtrLength = SMA(adaptiveAtrLength, smoothingPeriod);
                // 9. Volatility multiplier with continuity
                double[] multiplier = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Example: base 3 and smoothedVol 1 give 3.3, then 3.465 in the neutral
                    // regime, before clamping.
                    double m = baseMultiplier * (0.9 + 0.2 * smoothedVol[i]);
                    if (regime[i] == 1) m *= 0.9 + 0.1 * (1 - trendContinuity[i]); // more sensitive for unstable trends
                    else if (regime[i] == -1) m *= 1.0 + 0.15 * (1 - smoothedER[i]); // more conservative in a choppy market
                    else m *= 0.95 + 0.1 * smoothedVol[i];
                    multiplier[i] = Math.Clamp(m, minMultiplier, maxMultiplier);
                }
                var smoothedMultiplier = SMA(multiplier, smoothingPeriod);

                // 10. Adaptive Supertrend Calculation (IMITATE THE MQ5 FILLING)
                double[] bandHigh = new double[n];
                double[] bandLow = new double[n];
                double[] supertrend = new double[n];

                for (int i = 0; i < n; i++)
                {
                    // The used atr length is updated based on the regime
                    int usedAtrLen = (i >= smoothingPeriod)
                                      ? Math.Max(1, (int)Math.Round(smoothedAtrLength[i]))
                                      : baseAtrLength;

                    // Before smoothingPeriod bars, both the ATR length and the multiplier fall
                    // back to their base values, because the SMAs still cover short windows.
                    int localStart = Math.Max(0, i - usedAtrLen + 1);
                    double localSum = 0;
                    for (int t = localStart; t <= i; t++)
                        localSum += tr[t];
                    // This ATR is a plain mean of TR over usedAtrLen bars, recomputed per bar
                    // rather than taken from atr.
                    double localAtr = localSum / ((i - localStart + 1));

                    // Multiplier
                    double usedMultiplier = (i >= smoothingPeriod) ? smoothedMultiplier[i] : baseMultiplier;

                    double candidateBandHigh = src[i] + usedMultiplier * localAtr;
                    double candidateBandLow = src[i] - usedMultiplier * localAtr;

                    if (i == 0)
                    {
                        bandHigh[i] = candidateBandHigh;
                        bandLow[i] = candidateBandLow;
                        supertrend[i] = candidateBandHigh;
                    }
                    else
                    {
                        // --- IMITATING THE RE-CALCULATION LOGIC OF THE MQ5 ---
                        bandHigh[i] = (candidateBandHigh < bandHigh[i - 1] || closes[i - 1] > bandHigh[i - 1]) ? candidateBandHigh : bandHigh[i - 1];
                        // The lower band only rises and the upper band above only falls, unless
                        // the previous close broke through it. In that case the band resets to the
                        // fresh candidate.
                        bandLow[i] = (candidateBandLow > bandLow[i - 1] || closes[i - 1] < bandLow[i - 1]) ? candidateBandLow : bandLow[i - 1];

                        // "Trend Direction": refreshed according to the color from the previous bar
                        double prevTrend = supertrend[i - 1];

                        // The side is read by exact equality with the previous band value. This
                        // holds because supertrend[i - 1] is always copied from one of the two
                        // bands. Bar 0 starts on the upper band.
                        if (prevTrend == bandHigh[i - 1] && closes[i] <= bandHigh[i])
                            supertrend[i] = bandHigh[i]; // Band prolongation
                        else if (prevTrend == bandHigh[i - 1] && closes[i] > bandHigh[i])
                            supertrend[i] = bandLow[i];  // Reorganization due to breakout
                        else if (prevTrend == bandLow[i - 1] && closes[i] >= bandLow[i])
                            supertrend[i] = bandLow[i];
                        else
                            supertrend[i] = bandHigh[i];
                    }
                }

                // Final processing for warm-up and display only tail
                var highResults = new List<double>(n);
                var lowResults = new List<double>(n);
                var trendResults = new List<double>(n);
                // The first max(baseAtrLength, smoothingPeriod) + 10 values are NaN; the list
                // still has one entry per bar.
                int warmup = Math.Max(baseAtrLength, smoothingPeriod) + 10; // Extended warmup for adaptation
                for (int i = 0; i < n; i++)
                {
                    if (i < warmup)
                    {
                        highResults.Add(double.NaN);
                        lowResults.Add(double.NaN);
                        trendResults.Add(double.NaN);
                    }
                    else
                    {
                        highResults.Add(bandHigh[i]);
                        lowResults.Add(bandLow[i]);
                        trendResults.Add(supertrend[i]);
                    }
                }

                return new Dictionary<string, List<double>>
                {
                    { "AdaptiveSupertrend", trendResults }
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>
        {
            { "AdaptiveSupertrend", new List<double>() }
        };
            }
        }

        /// <summary>
        /// Early entries average the values seen so far. Example with period 3: [2, 4, 6, 8] gives
        /// 2, 3, 4, 6. Period must be at least 1, since 0 makes every entry divide by zero.
        /// </summary>
        private static double[] SMA(double[] values, int period)
        {
            int n = values.Length;
            double[] sma = new double[n];
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                sum += values[i];
                if (i >= period) sum -= values[i - period];
                sma[i] = sum / Math.Min(period, i + 1);
            }
            return sma;
        }

        // Params: quotes (IEnumerable<Quote>), lookbackPeriods (int)
        // Returns: Dictionary with keys "ADX", "PlusDI", "MinusDI"
        public static Dictionary<string, List<double>> CalculateADX(
            IEnumerable<Quote> quotes, int lookbackPeriods)
        {
            try
            {
                var results = Skender.Stock.Indicators.Indicator.GetAdx(quotes, lookbackPeriods);
                // Null warm-up values become 0.0, so those bars plot at zero rather than as gaps.
                var adxValues = results.Select(r => r.Adx ?? 0.0).ToList();
                var plusDI = results.Select(r => r.Pdi ?? 0.0).ToList();
                var minusDI = results.Select(r => r.Mdi ?? 0.0).ToList();

                if (adxValues == null || adxValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                int n = adxValues.Count;

                var plusFillLower = Enumerable.Repeat(double.NaN, n).ToList();
                var plusFillUpper = Enumerable.Repeat(double.NaN, n).ToList();
                var minusFillLower = Enumerable.Repeat(double.NaN, n).ToList();
                var minusFillUpper = Enumerable.Repeat(double.NaN, n).ToList();

                for (int i = 0; i < n; i++)
                {
                    double pdi = plusDI[i];
                    double mdi = minusDI[i];
                    // Equal DIs leave both fills NaN.
                    if (pdi > mdi)
                    {
                        plusFillLower[i] = mdi;
                        plusFillUpper[i] = pdi;
                    }
                    else if (mdi > pdi)
                    {
                        minusFillLower[i] = pdi;
                        minusFillUpper[i] = mdi;
                    }
                }

                // Insert a nearly-instant intermediate value at the crossing point
                for (int i = 1; i < n; i++)
                {
                    // Touching counts as a cross on the current bar, but the previous bar must be
                    // strictly apart.
                    double pdi = plusDI[i], mdi = minusDI[i];
                    double prevPlus = plusDI[i - 1], prevMinus = minusDI[i - 1];
                    // Only insert if actual cross
                    if ((prevPlus > prevMinus && pdi <= mdi) || (prevPlus < prevMinus && pdi >= mdi))
                    {
                        double frac = 0.5; // middle, but you could compute the crossing fraction exactly for more rigor
                        // Example: PlusDI going from 20 to 14 gives 17. The last bar of the old
                        // fill and the first bar of the new one collapse to this value, so the
                        // fills pinch together at the cross.
                        double interpValue = prevPlus + frac * (pdi - prevPlus); // interpolate PlusDI
                        if (prevPlus > prevMinus)
                        {
                            plusFillLower[i - 1] = interpValue;
                            plusFillUpper[i - 1] = interpValue;
                            minusFillLower[i] = interpValue;
                            minusFillUpper[i] = interpValue;
                        }
                        else
                        {
                            minusFillLower[i - 1] = interpValue;
                            minusFillUpper[i - 1] = interpValue;
                            plusFillLower[i] = interpValue;
                            plusFillUpper[i] = interpValue;
                        }
                    }
                }


                return new Dictionary<string, List<double>>
                {
                    ["ADX"] = adxValues,
                    ["PlusDI"] = plusDI,
                    ["MinusDI"] = minusDI,
                    ["DI_PlusFillLower"] = plusFillLower,
                    ["DI_PlusFillUpper"] = plusFillUpper,
                    ["DI_MinusFillLower"] = minusFillLower,
                    ["DI_MinusFillUpper"] = minusFillUpper
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Same ADX and DI values as CalculateADX, without the fill series.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateADX_Generic(
            IEnumerable<Quote> quotes, int lookbackPeriods)
        {
            try
            {
                var results = Skender.Stock.Indicators.Indicator.GetAdx(quotes, lookbackPeriods);
                var adxValues = results.Select(r => r.Adx ?? 0.0).ToList();
                var plusDI = results.Select(r => r.Pdi ?? 0.0).ToList();
                var minusDI = results.Select(r => r.Mdi ?? 0.0).ToList();

                if (adxValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                return new Dictionary<string, List<double>>
                {
                    ["ADX"] = adxValues,
                    ["PlusDI"] = plusDI,
                    ["MinusDI"] = minusDI
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }
    }
}
