/*
 * Builds an adaptive Jurik-style moving average whose period is picked bar by bar from a
 * fractal-complexity measure of price, and publishes the indicator's metadata for the host.
 * Calculate walks the bars once, in order. For each bar it blends the prices into one value and
 * compares the net move with the path travelled over a ladder of lookback lengths. It averages and
 * weights those ratios into one preferred length, smooths that length with two chained Jurik-style
 * filters, and rescales it within its recent range into a period between the short and long
 * limits. That period drives a final filter over the blended price, whose state carries across
 * bars, and the direction of that filter gives the trend series.
 */
using System;
using BrivaNex.Models;

namespace BrivaNex.Indicator.JurikCFBJMA
{
    public class JurikCFBJMAIndicator
    {
        /// <summary>
        /// Describes the indicator to the host. The Parameters list follows the order of
        /// Calculate's parameters after the three price series, and every input is declared
        /// Numeric. The single plot is named JCFB_JMA, the same key under which Calculate returns
        /// the line. The default depth of 10 equals the cap that Calculate applies.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            return new IndicatorFinalObject("JC-MA-Adaptive")
            {
                Description = "JC Composite Fractal Behavior (CFB) Adaptive JMA - A Jurik Moving Average with a period that dynamically adjusts based on market fractal complexity. Uses dual-pass Jurik smoothing for the CFB calculation. Provides less lag than standard EMA-based adaptive indicators.",
                Category = IndicatorCategory.Indicator,
                PrimaryTag = IndicatorPrimaryTag.Moving_Averages,
                SecondaryTags = IndicatorSecondaryTag.Adaptive,
                Creator = "welvezo (Pine Script/MultiCharts), C# Plugin by BrivaNex",
                Version = "1.0",
                BriefDescription = "Adaptive JMA using CFB for dynamic period",
                CalcOptions = new System.Collections.Generic.List<string> { "Close", "High", "Low" },
                Parameters = new System.Collections.Generic.List<string> {
                    "CFBNormalLength",
                    "CFBDepth",
                    "CFBSmoothLength",
                    "CFBShortLimit",
                    "CFBLongLimit",
                    "CFBJurikSmoothLen",
                    "CFBJurikSmoothPhase",
                    "JMAPhase",
                    "ShowLine",
                    "ColorBars",
                    "BullColor",
                    "BearColor"
                },
                InputTypes = new System.Collections.Generic.Dictionary<string, string> {
                    { "CFBNormalLength", "Numeric" },
                    { "CFBDepth", "Numeric" },
                    { "CFBSmoothLength", "Numeric" },
                    { "CFBShortLimit", "Numeric" },
                    { "CFBLongLimit", "Numeric" },
                    { "CFBJurikSmoothLen", "Numeric" },
                    { "CFBJurikSmoothPhase", "Numeric" },
                    { "JMAPhase", "Numeric" },
                    { "ShowLine", "Numeric" },
                    { "ColorBars", "Numeric" },
                    { "BullColor", "Numeric" },
                    { "BearColor", "Numeric" }
                },
                DefaultSettings = new System.Collections.Generic.Dictionary<string, object> {
                    { "CFBNormalLength", 50 },
                    { "CFBDepth", 10 },
                    { "CFBSmoothLength", 8 },
                    { "CFBShortLimit", 8 },
                    { "CFBLongLimit", 34 },
                    { "CFBJurikSmoothLen", 10 },
                    { "CFBJurikSmoothPhase", 0.0 },
                    { "JMAPhase", 0.0 },
                    { "ShowLine", 1 },
                    { "ColorBars", 1 },
                    { "BullColor", 0 },
                    { "BearColor", 0 }
                },
                UsesLibrary = false,
                Plots = new System.Collections.Generic.List<IndicatorFinalPlot>
                {
                    new IndicatorFinalPlot("JCFB_JMA", 3.0, 0, "Main") { DisplayName = "JC-MA-Adaptive", ColorMode = PlotColorMode.ThemeColor, ThemeColorIndex = 0 }
                }
            };
        }

        /// <summary>
        /// highs and lows are indexed up to the number of closes, so each must hold at least that
        /// many entries. Both returned lists have exactly one entry per bar, in input order. Empty
        /// input gives empty lists.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> Calculate(
            System.Collections.Generic.List<double> closes,
            System.Collections.Generic.List<double> highs,
            System.Collections.Generic.List<double> lows,
            int cfbNormalLength, 
            int cfbDepth, 
            int cfbSmoothLength, 
            int cfbShortLimit, 
            int cfbLongLimit, 
            int cfbJurikSmoothLen, 
            double cfbJurikSmoothPhase, 
            double jmaPhase, 
            int showLine, 
            int colorBars, 
            int bullColor, 
            int bearColor)
        {
            // Limit depth to 10 to avoid excessive computation
            cfbDepth = Math.Min(cfbDepth, 10);
            int count = closes.Count;
            var hlc3 = new System.Collections.Generic.List<double>(count);
            var hlc4 = new System.Collections.Generic.List<double>(count);
            for (int i = 0; i < count; i++)
            {
                // Blends the bar as (high + low + 2·close) / 4. For example, high 12, low 8 and
                // close 10 give 10. hlc3 feeds the final filter and hlc4 feeds the complexity
                // ratios, and both hold the same values.
                double hlc3Val = (highs[i] + lows[i] + closes[i] + closes[i]) / 4.0;
                hlc3.Add(hlc3Val);
                hlc4.Add(hlc3Val);
            }

            var jmaResult = new System.Collections.Generic.List<double>(count);
            var colorResult = new System.Collections.Generic.List<double>(count);

            // Each depth level adds two lookback lengths, so depth 10 gives 20 lengths.
            int maxAvg = cfbDepth * 2;
            double[] weights = new double[maxAvg];
            double[] lengths = new double[maxAvg];

            for (int i = 0; i < cfbDepth; i++)
            {
                // Weights come in equal pairs of powers of two: 1, 1, 2, 2, 4, 4, and so on.
                weights[i * 2] = Math.Pow(2, i);
                weights[i * 2 + 1] = Math.Pow(2, i);
            }

            // Lengths start at 2 and grow by the weights: 2, 3, 4, 6, 8, 12, 16, 24, and so on.
            // Even indices are powers of two and odd indices are three times a power of two, so
            // depth 10 ends at 1024 and 1536.
            double nextLength = 2;
            for (int i = 0; i < maxAvg; i++)
            {
                lengths[i] = nextLength;
                nextLength += weights[i];
            }

            // Per-bar arrays for CFB
            var cfbAuxvar1 = new System.Collections.Generic.List<double[]>();
            var cfbAvg = new System.Collections.Generic.List<double[]>();
            // cfbSum keeps the previous bar's moving averages, because the rolling update adjusts
            // it in place. cfbW is fully rewritten on each bar where it is used.
            var cfbSum = new double[maxAvg];
            var cfbW = new double[maxAvg];
            var cfb = new System.Collections.Generic.List<double>();

            // CFB Jurik vars (first pass)
            double up1 = 0, up2 = 0, up3 = 0, upy = 0;
            double hi1 = 0, hi2 = 0, hi3 = 0, hiy = 0;
            // sc keeps every bar's volatility so the sliding window can subtract the value from
            // ten bars back. iC keeps the first-pass output per bar.
            var sc = new System.Collections.Generic.List<double>();
            var iC = new System.Collections.Generic.List<double>();

            // CFB Jurik vars (second pass)
            double up1_2 = 0, up2_2 = 0, up3_2 = 0, upy_2 = 0;
            double hi1_2 = 0, hi2_2 = 0, hi3_2 = 0, hiy_2 = 0;
            var sc_2 = new System.Collections.Generic.List<double>();
            var iC_2 = new System.Collections.Generic.List<double>();

            // Final JMA state
            double up1_4 = 0, up2_4 = 0, up3_4 = 0, upy_4 = 0;
            double hi1_4 = 0, hi2_4 = 0, hi3_4 = 0, hiy_4 = 0;
            var uBandJMA = new System.Collections.Generic.List<double>();
            // Holds the previous bar's final average for the trend comparison.
            double ma_prev = 0;

            double sc_prev = 0;
            double sc_prev2 = 0;

            // JMA precomputed constants
            var det0JMA = Math.Max(Math.Log(Math.Sqrt(0.5 * (cfbJurikSmoothLen - 1))) / Math.Log(2) + 2, 0);
            var det1JMA = Math.Sqrt(0.5 * (cfbJurikSmoothLen - 1)) * det0JMA;
            var expoJMA = Math.Max(det0JMA - 2.0, 0.5);
            var betaJMA = 0.45 * (cfbJurikSmoothLen - 1) / (0.45 * (cfbJurikSmoothLen - 1) + 2);
            // pr0 is 1/10 for lengths up to 10 and falls linearly to 1/20 at length 110 and above.
            // It scales the ten-bar volatility sum.
            var pr0JMA = 1.0 / (10.0 + 10.0 * (Math.Min(Math.Max(cfbJurikSmoothLen - 10, 0), 100) / 100.0));

            double jmaPhaseRatio;
            // Maps phase -100..100 linearly onto a ratio of 0.5..2.5, so the default 0 gives 1.5.
            // Phases outside the range are clamped.
            if (cfbJurikSmoothPhase < -100)
                jmaPhaseRatio = 0.5;
            else if (cfbJurikSmoothPhase > 100)
                jmaPhaseRatio = 2.5;
            else
                jmaPhaseRatio = 1.5 + cfbJurikSmoothPhase * 0.01;

            double alphaBarJMA = det1JMA / (det1JMA + 1);

            for (int i = 0; i < count; i++)
            {
                double c = hlc3[i];

                // Fresh arrays are made for each bar, because cfbAvg keeps every row for the
                // moving-average lookback.
                var cfbAuxvar1Bar = new double[maxAvg];
                var cfbAvgBar = new double[maxAvg];
                for (int j = 0; j < maxAvg; j++)
                {
                    int length = (int)lengths[j];
                    // A length returns 0 until the bar index reaches it. With depth 10, the
                    // longest lengths (1024, 1536) contribute nothing on shorter histories.
                    cfbAuxvar1Bar[j] = CalculateJCFBAux(hlc4, i, length);
                    cfbAvgBar[j] = cfbAuxvar1Bar[j];
                }
                cfbAuxvar1.Add(cfbAuxvar1Bar);
                cfbAvg.Add(cfbAvgBar);

                // CFB SMA calculation: expanding average while warming up, rolling average afterwards
                if (i < cfbSmoothLength)
                {
                    // Sum from 0 to i (inclusive)
                    for (int j = 0; j < maxAvg; j++)
                    {
                        double sum = 0;
                        for (int k = 0; k <= i; k++)
                        {
                            sum += cfbAvg[k][j];
                        }
                        // Warm-up average: bar 0 is forced to 0, and bars 1..L-1 take the mean of
                        // all rows so far. At bar L-1 this is the exact L-row mean, which the
                        // rolling branch then carries forward.
                        cfbSum[j] = i > 0 ? sum / (i + 1) : 0;
                    }
                }
                else
                {
                    for (int j = 0; j < maxAvg; j++)
                    {
                        double sum = cfbAvg[i][j]; // current bar
                        double prevSum = cfbAvg[i - cfbSmoothLength][j]; // outgoing bar
                        // Rolling mean update: add the new row and drop the row L bars back, each
                        // divided by L. For example, with L = 8, a mean of 0.4, a new value of 0.8
                        // and an outgoing value of 0.0, the mean becomes 0.5.
                        cfbSum[j] = cfbSum[j] + (sum - prevSum) / cfbSmoothLength;
                    }
                }

                // Weighted CFB: odd and even averages are weighted separately
                double outCFB = 0;
                // Through bar 5, outCFB stays 0, so both smoothing passes start from zero.
                if (i > 5)
                {
                    double weightOdd = 1;
                    double weightEven = 1;
                    for (int j = 0; j < maxAvg; j++)
                    {
                        // Even and odd indices form separate chains. Each weight is the average
                        // times whatever the earlier weights of its chain left over. For example,
                        // even averages of 0.5 and 0.5 give weights of 0.5 and then 0.25.
                        if (j % 2 == 0)
                        {
                            cfbW[j] = weightEven * cfbSum[j];
                            weightEven *= (1 - cfbW[j]);
                        }
                        else
                        {
                            cfbW[j] = weightOdd * cfbSum[j];
                            weightOdd *= (1 - cfbW[j]);
                        }
                    }
                    double numerator = 0, denominator = 0;
                    for (int j = 0; j < maxAvg; j++)
                    {
                        numerator += cfbW[j] * cfbW[j] * lengths[j];
                        denominator += cfbW[j] * cfbW[j];
                    }
                    // A mean of the lengths weighted by the squared weights, so any nonzero result
                    // lies between the shortest and longest length. It is 0 when every weight is
                    // 0.
                    outCFB = denominator == 0 ? 0 : numerator / denominator;
                }
                cfb.Add(outCFB);

                // CFB Jurik Filtering (first pass)
                double realCFB;
                if (i == 0)
                {
                    // Seeds both bands and the smoother stages with the first value. The remaining
                    // stages keep their initial 0.
                    up1 = up3 = hi1 = hiy = outCFB;
                    sc.Add(0);
                    realCFB = outCFB;
                }
                else
                {
                    double diffCFB = outCFB - up1;
                    double diff2CFB = outCFB - up3;
                    // Volatility is the larger distance from the value to either the upper band
                    // (up1) or the lower band (up3).
                    sc_prev = Math.Abs(diffCFB) > Math.Abs(diff2CFB) ? Math.Abs(diffCFB) : Math.Abs(diff2CFB);
                    sc.Add(sc_prev);

                    // Adding the new volatility and removing the one from ten bars back keeps up2
                    // a sliding ten-bar sum scaled by pr0. Before bar 10, nothing is removed.
                    double wnoise_prev = i >= 10 ? sc[i - 10] : 0;
                    up2 = up2 + pr0JMA * (sc_prev - wnoise_prev);
                    // An exponential average of up2 with alpha 2/(max(4·length, 30) + 1), which is
                    // 2/41 for length 10.
                    upy = upy + 2.0 / (Math.Max(4.0 * cfbJurikSmoothLen, 30.0) + 1) * (up2 - upy);

                    double raw_ratio_prev = upy > 0 ? sc_prev / upy : 0;
                    // Clamps the volatility ratio so that pow1 lies between 1 and det0. This
                    // bounds how far the band decay and the smoothing factor can move.
                    raw_ratio_prev = Math.Max(1.0, Math.Min(Math.Pow(det0JMA, 1.0 / expoJMA), raw_ratio_prev));

                    double pow1_prev = Math.Pow(raw_ratio_prev, expoJMA);
                    double sqrt_dyn_prev = Math.Sqrt(pow1_prev);
                    double dyn_prev = Math.Pow(alphaBarJMA, sqrt_dyn_prev);

                    // A band jumps to the value when price breaks through it. Otherwise it moves
                    // toward the value, keeping the fraction dyn of the gap.
                    if (diffCFB > 0) up1 = outCFB;
                    else up1 = outCFB - dyn_prev * diffCFB;

                    if (diff2CFB < 0) up3 = outCFB;
                    else up3 = outCFB - dyn_prev * diff2CFB;

                    double pow2_prev = Math.Pow(betaJMA, pow1_prev);
                    // Three-stage smoother. hi1 is an adaptive exponential average, hi2 tracks the
                    // value's distance from hi1, and hi3 is the step that moves hiy toward hi1
                    // plus phase times hi2.
                    hi1 = (1 - pow2_prev) * outCFB + pow2_prev * hi1;
                    hi2 = (outCFB - hi1) * (1 - betaJMA) + betaJMA * hi2;
                    hi3 = (hi1 + jmaPhaseRatio * hi2 - hiy) * Math.Pow(1 - pow2_prev, 2) + Math.Pow(pow2_prev, 2) * hi3;
                    hiy = hi3 + hiy;

                    realCFB = hiy;
                }
                iC.Add(realCFB);

                // CFB Jurik Filtering (second pass)
                double smoothedCFB;
                if (i == 0)
                {
                    // The second pass repeats the same filter on the first pass's output, using
                    // the same constants and its own state.
                    up1_2 = up3_2 = hi1_2 = hiy_2 = realCFB;
                    sc_2.Add(0);
                    smoothedCFB = realCFB;
                }
                else
                {
                    double diffCFB2 = realCFB - up1_2;
                    double diff2CFB2 = realCFB - up3_2;
                    sc_prev2 = Math.Abs(diffCFB2) > Math.Abs(diff2CFB2) ? Math.Abs(diffCFB2) : Math.Abs(diff2CFB2);
                    sc_2.Add(sc_prev2);

                    double wnoise_2 = i >= 10 ? sc_2[i - 10] : 0;
                    up2_2 = up2_2 + pr0JMA * (sc_prev2 - wnoise_2);
                    upy_2 = upy_2 + 2.0 / (Math.Max(4.0 * cfbJurikSmoothLen, 30.0) + 1) * (up2_2 - upy_2);

                    double raw_ratio_2 = upy_2 > 0 ? sc_prev2 / upy_2 : 0;
                    raw_ratio_2 = Math.Max(1.0, Math.Min(Math.Pow(det0JMA, 1.0 / expoJMA), raw_ratio_2));

                    double pow1_2 = Math.Pow(raw_ratio_2, expoJMA);
                    double dyn_2 = Math.Pow(alphaBarJMA, Math.Sqrt(pow1_2));

                    if (diffCFB2 > 0) up1_2 = realCFB;
                    else up1_2 = realCFB - dyn_2 * diffCFB2;

                    if (diff2CFB2 < 0) up3_2 = realCFB;
                    else up3_2 = realCFB - dyn_2 * diff2CFB2;

                    double pow2_2 = Math.Pow(betaJMA, pow1_2);
                    hi1_2 = (1 - pow2_2) * realCFB + pow2_2 * hi1_2;
                    hi2_2 = (realCFB - hi1_2) * (1 - betaJMA) + betaJMA * hi2_2;
                    hi3_2 = (hi1_2 + jmaPhaseRatio * hi2_2 - hiy_2) * Math.Pow(1 - pow2_2, 2) + Math.Pow(pow2_2, 2) * hi3_2;
                    hiy_2 = hi3_2 + hiy_2;

                    smoothedCFB = hiy_2;
                }
                iC_2.Add(smoothedCFB);

                // Highest/Lowest window
                double highest = GetHighest(iC_2, i, cfbNormalLength);
                double lowest = GetLowest(iC_2, i, cfbNormalLength);

                // CFBCycle
                double range = highest - lowest;
                // Places the smoothed length within its high/low range over the last
                // cfbNormalLength bars, giving 0..1. A flat window gives 0.5.
                double realCFBCycle = range > 0 ? (smoothedCFB - lowest) / range : 0.5;
                // With the defaults of 8 and 34, a position of 0.5 gives period 21, and 0.3 gives
                // 15.8, rounded up to 16.
                int cleanCFBPeriod = (int)Math.Ceiling(cfbShortLimit + realCFBCycle * (cfbLongLimit - cfbShortLimit));
                // Keeps the period at least 2, so (period - 1) stays positive for the square root
                // and logarithm below.
                if (cleanCFBPeriod < 2) cleanCFBPeriod = 2;

                // Dynamic JMA calculation
                var det0 = Math.Max(Math.Log(Math.Sqrt(0.5 * (cleanCFBPeriod - 1))) / Math.Log(2) + 2, 0);
                // The final filter's constants are recomputed every bar from the adaptive period,
                // using the same formulas as the fixed-length ones.
                var det1 = Math.Sqrt(0.5 * (cleanCFBPeriod - 1)) * det0;
                var expo = Math.Max(det0 - 2.0, 0.5);
                var beta = 0.45 * (cleanCFBPeriod - 1) / (0.45 * (cleanCFBPeriod - 1) + 2);
                var pr0 = 1.0 / (10.0 + 10.0 * (Math.Min(Math.Max(cleanCFBPeriod - 10, 0), 100) / 100.0));

                double jurikPhase;
                if (jmaPhase < -100)
                    jurikPhase = 0.5;
                else if (jmaPhase > 100)
                    jurikPhase = 2.5;
                else
                    jurikPhase = 1.5 + jmaPhase * 0.01;

                var alphaBar = det1 / (det1 + 1);

                // Resets all final-filter state on the first bar, with the bands and smoother
                // seeded to the first blended price.
                if (i == 0)
                {
                    up1_4 = up3_4 = hi1_4 = hiy_4 = c;
                    up2_4 = upy_4 = hi2_4 = hi3_4 = 0;
                    uBandJMA.Add(0);
                }
                else
                {
                    double diff_4 = c - up1_4;
                    double diff2_4 = c - up3_4;
                    double sc_bar = Math.Abs(diff_4) > Math.Abs(diff2_4) ? Math.Abs(diff_4) : Math.Abs(diff2_4);
                    uBandJMA.Add(sc_bar);
                    double wnoise_5 = i >= 10 ? uBandJMA[i - 10] : 0;
                    // pr0 follows the current period, so successive additions to up2 can be scaled
                    // differently from the amounts later removed.
                    up2_4 = up2_4 + pr0 * (sc_bar - wnoise_5);
                    // Any period of 7 or less gives the floor alpha of 2/31.
                    upy_4 = upy_4 + 2.0 / (Math.Max(4.0 * cleanCFBPeriod, 30.0) + 1) * (up2_4 - upy_4);

                    double raw_ratio_4 = upy_4 > 0 ? sc_bar / upy_4 : 0;
                    raw_ratio_4 = Math.Max(1.0, Math.Min(Math.Pow(det0, 1.0 / expo), raw_ratio_4));

                    double pow1_4 = Math.Pow(raw_ratio_4, expo);
                    double sqrt_dyn_4 = Math.Sqrt(pow1_4);
                    double dyn_4 = Math.Pow(alphaBar, sqrt_dyn_4);

                    if (diff_4 > 0) up1_4 = c;
                    else up1_4 = c - dyn_4 * diff_4;

                    if (diff2_4 < 0) up3_4 = c;
                    else up3_4 = c - dyn_4 * diff2_4;

                    double pow2_4 = Math.Pow(beta, pow1_4);
                    hi1_4 = (1 - pow2_4) * c + pow2_4 * hi1_4;
                    hi2_4 = (c - hi1_4) * (1 - beta) + beta * hi2_4;
                    hi3_4 = (hi1_4 + jurikPhase * hi2_4 - hiy_4) * Math.Pow(1 - pow2_4, 2) + Math.Pow(pow2_4, 2) * hi3_4;
                    hiy_4 = hi3_4 + hiy_4;
                }

                // Trend: 1 when the average is rising or flat, -1 when falling, 0 on the first bar
                double trend;
                // A rise or an unchanged value both count as up.
                if (i == 0)
                    trend = 0;
                else if (hiy_4 >= ma_prev)
                    trend = 1;
                else
                    trend = -1;
                colorResult.Add(trend);
                ma_prev = hiy_4;

                if (showLine == 0)
                {
                    // Hiding the line leaves NaN gaps, but the trend series is still produced.
                    jmaResult.Add(double.NaN);
                }
                else
                {
                    jmaResult.Add(hiy_4);
                }
            }

            // The key JCFB_JMA matches the plot name declared in GetDefinition.
            return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>
            {
                { "JCFB_JMA", jmaResult },
                { "Trend", colorResult }
            };
        }

        // Helper: CFB_JCFBAux
        private static double CalculateJCFBAux(System.Collections.Generic.List<double> prices, int bar, int depth)
        {
            // Returns 0 until there are depth earlier prices, so every index read below is in
            // range.
            if (bar < depth)
                return 0;

            double sumAbsDiff = 0;
            double sumWeighted = 0;
            double sumPrices = 0;

            // Index i runs from depth-1 (the current bar) down to 0 (the bar depth-1 back).
            for (int i = depth - 1; i >= 0; i--)
            {
                int j = bar - (depth - 1 - i);
                int j1 = j - 1;
                if (j >= 0 && j1 >= 0 && j < prices.Count && j1 < prices.Count)
                {
                    double barValue = prices[j];
                    double prevValue = prices[j1];
                    sumAbsDiff += Math.Abs(barValue - prevValue);
                    // The multiplier runs from depth for the oldest move up to 2·depth-1 for the
                    // newest. Recent moves therefore count more in the path length.
                    sumWeighted += (depth + i) * Math.Abs(barValue - prevValue);
                    sumPrices += prevValue;
                }
            }

            // Ratio of the net move to the path. For example, depth 2 with prices 10, 11, 13 gives
            // |26 - 21| = 5 over 3·2 + 2·1 = 8, so 0.625.
            double numerator = Math.Abs(depth * prices[bar] - sumPrices);
            if (sumWeighted != 0)
                return numerator / sumWeighted;
            return 0;
        }

        // Helper: Highest over window of smoothed CFB values
        private static double GetHighest(System.Collections.Generic.List<double> values, int currentBar, int lookback)
        {
            double maxValue = double.MinValue;
            // The window includes the current bar and is cut off at bar 0. A lookback of 0 or less
            // gives an empty window.
            for (int i = Math.Max(0, currentBar - lookback + 1); i <= currentBar; i++)
            {
                if (values[i] > maxValue)
                    maxValue = values[i];
            }
            // An empty window returns 0.
            return maxValue != double.MinValue ? maxValue : 0;
        }

        // Helper: Lowest over window of smoothed CFB values
        private static double GetLowest(System.Collections.Generic.List<double> values, int currentBar, int lookback)
        {
            // Mirrors GetHighest. Together they make range 0 on an empty window, which gives the
            // 0.5 fallback.
            double minValue = double.MaxValue;
            for (int i = Math.Max(0, currentBar - lookback + 1); i <= currentBar; i++)
            {
                if (values[i] < minValue)
                    minValue = values[i];
            }
            return minValue != double.MaxValue ? minValue : 0;
        }
    }
}
