using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.JurikCFBJMA
{
    /// <summary>
    /// JurikCFBJMA Indicator - Jurik Adaptive Moving Average with CFB
    /// An adaptive Jurik Moving Average (JMA) where the period is dynamically 
    /// calculated based on the Jurik CFB (Composite Fractal Behavior) value.
    /// 
    /// Algorithm:
    /// - CFB Normal Length (Normal Length): Lookback for the highest/lowest of the smoothed CFB (default: 50)
    /// - CFB Depth: Number of depth levels for calculation, at most 10 (default: 10)
    /// - CFB Smooth Length: Averaging period for the raw CFB values (default: 8)
    /// - CFB Short Limit: Minimum adaptive period (default: 8)
    /// - CFB Long Limit: Maximum adaptive period (default: 34)
    /// - CFB Jurik Smooth Length: Length of both JMA passes over the CFB signal (default: 10)
    /// - CFB Jurik Smooth Phase: Phase of both JMA passes over the CFB signal (default: 0)
    ///
    /// Dual Pass Structure:
    /// - The CFB signal is smoothed twice by JMA using CFBJurikSmoothLen and CFBJurikSmoothPhase
    /// - The output JMA runs on (High + Low + 2 * Close) / 4 with the adaptive period and JMAPhase
    ///
    /// Final period = ceiling(Short_Limit + (cfb_ma * (Long_Limit - Short_Limit))), minimum 2
    /// </summary>
    public class JurikCFBJMAIndicator
    {
        /// <summary>
        /// Gets the indicator definition with plots, parameters and calculation options.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            return new IndicatorFinalObject("JC CFB Adaptive JMA")
            {
                Description = "JC Composite Fractal Behavior (CFB) Adaptive JMA - A Jurik Moving Average with a period that dynamically adjusts based on market fractal complexity. Uses dual-pass Jurik smoothing for the CFB calculation. Provides less lag than standard EMA-based adaptive indicators.",
                Category = IndicatorCategory.TrendDirection,
                PrimaryTag = IndicatorPrimaryTag.Trend,
                SecondaryTags = IndicatorSecondaryTag.Jurik,
                Creator = "tvscripter (Pine Script/MultiCharts), C# Plugin by BrivaNex",
                Version = "1.0",
                BriefDescription = "Adaptive JMA using CFB for dynamic period",
                
                CalcOptions = new List<string> { "Close", "High", "Low" },
                Parameters = new List<string> { "CFBNormalLength", "CFBDepth", "CFBSmoothLength", "CFBShortLimit", "CFBLongLimit", "CFBJurikSmoothLen", "CFBJurikSmoothPhase", "JMAPhase", "ShowLine", "ColorBars", "BullColor", "BearColor" },
                InputTypes = new Dictionary<string, string>
                {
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
                DefaultSettings = new Dictionary<string, object>
                {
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
                
                // Plots - Main overlay line
                Plots = new List<IndicatorFinalPlot>
                {
                    new IndicatorFinalPlot("JCFB_JMA", 3.0, 0, "Main")
                    {
                        DisplayName = "JC CFB JMA",
                        ColorMode = PlotColorMode.Conditional,
                        ThemeColorIndex = 0
                    }
                }
            };
        }

        /// <summary>
        /// Calculates the JurikCFBJMA indicator values.
        /// </summary>
        /// <param name="closes">List of close prices</param>
        /// <param name="highs">List of high prices</param>
        /// <param name="lows">List of low prices</param>
        /// <param name="cfbNormalLength">Lookback for the highest/lowest of the smoothed CFB</param>
        /// <param name="cfbDepth">Depth levels for CFB calculation (at most 10)</param>
        /// <param name="cfbSmoothLength">Averaging length for the raw CFB values</param>
        /// <param name="cfbShortLimit">Minimum adaptive period</param>
        /// <param name="cfbLongLimit">Maximum adaptive period</param>
        /// <param name="cfbJurikSmoothLen">Length of both JMA passes over the CFB signal</param>
        /// <param name="cfbJurikSmoothPhase">Phase of both JMA passes over the CFB signal</param>
        /// <param name="jmaPhase">Phase adjustment (-100 to 100)</param>
        /// <param name="showLine">1 = show line, 0 = hide (NaN)</param>
        /// <param name="colorBars">1 = enable bar coloring</param>
        /// <param name="bullColor">0 = Theme color, 1 = Green, 2 = None</param>
        /// <param name="bearColor">0 = Theme color, 1 = Red, 2 = None</param>
        /// <returns>Dictionary with IndicatorName as key and value list as value</returns>
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            List<double> highs,
            List<double> lows,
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
            const int max_depth = 10;
            // Depth is capped at 10, giving 20 levels. A depth of 0 leaves no levels and the CFB
            // signal stays 0. A negative depth makes the array allocation below throw.
            cfbDepth = Math.Min(cfbDepth, max_depth);

            // highs and lows must hold at least as many values as closes.
            int n = closes.Count;

            // Compute TWEEK: (High + Low + 2 * Close) / 4
            var tweek = new List<double>(n);
            var cfbSource = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                // Close counts twice: H 12, L 8, C 11 gives (12 + 8 + 22) / 4 = 10.5.
                double val = (highs[i] + lows[i] + closes[i] + closes[i]) / 4.0;
                tweek.Add(val);
                // The same value feeds two lists: tweek drives the output JMA, and cfbSource
                // drives the CFB lookbacks.
                cfbSource.Add(val);
            }

            var results = new List<double>(n);
            var trend = new List<double>(n);
            var adaptiveLength = new List<double>(n);

            // CFB depth tables
            int depthCount = cfbDepth * 2;
            var realdepth = new double[depthCount];
            var fdepth = new double[depthCount];
            
            for (int i = 0; i < cfbDepth; i++)
            {
                // Levels come in pairs with equal steps 1, 1, 2, 2, 4, 4, and so on.
                realdepth[i * 2] = Math.Pow(2, i);
                realdepth[i * 2 + 1] = Math.Pow(2, i);
            }

            double depthSum = 2;
            for (int i = 0; i < depthCount; i++)
            {
                // fdepth is a running sum starting at 2: 2, 3, 4, 6, 8, 12, 16, 24, and so on, up
                // to 1536 for the twentieth level at depth 10. Each entry is a lookback length in
                // bars.
                fdepth[i] = depthSum;
                depthSum += realdepth[i];
            }

            // Jurik CFB storage
            var variabus_s = new List<double[]>();  // raw CFB values per bar
            // Holds one array per bar so the rolling average can drop the value cfbSmoothLength
            // bars old. Memory grows with bars times levels.
            var vali_s = new List<double[]>();      // CFB values used for the running average
            var newarray_s = new double[depthCount];
            var pwrarray_s = new double[depthCount];
            var cfbSignal = new List<double>();

            // First JMA pass state (smooths the CFB signal)
            double volty1_s = 0, avgVolty1_s = 0, vSum1_s = 0;
            double safp21_s = 0, safp11_s = 0, uu1_s = 0, losum1_s = 0, dtt1_s = 0, jump1_s = 0;
            var voltyHistory1_s = new List<double>();
            var v1_s = new List<double>();

            // Second JMA pass state (smooths the first pass output, source of cfb_ma)
            double volty1 = 0, avgVolty1 = 0, vSum1 = 0;
            double safp21 = 0, safp11 = 0, uu1 = 0, losum1 = 0, dtt1 = 0, jump1 = 0;
            var voltyHistory1 = new List<double>();
            var smooth = new List<double>();

            // Output JMA state (adaptive period over TWEEK)
            double volty = 0, avgVolty = 0, vSum = 0;
            double safp2 = 0, safp1 = 0, uu = 0, losum = 0, dtt = 0, jump = 0;
            var voltyHistory = new List<double>();

            // JMA calc parameters for both CFB passes (CFBJurikSmoothLen with phase=cfbJurikSmoothPhase)
            double powr1 = Math.Max(Math.Log(Math.Sqrt(0.5 * (cfbJurikSmoothLen - 1))) / Math.Log(2) + 2, 0);
            double len11 = Math.Sqrt(0.5 * (cfbJurikSmoothLen - 1)) * powr1;
            double pow11 = Math.Max(powr1 - 2.0, 0.5);
            double bet1 = 0.45 * (cfbJurikSmoothLen - 1) / (0.45 * (cfbJurikSmoothLen - 1) + 2);
            double lowdpas1 = 1.0 / (10.0 + 10.0 * (Math.Min(Math.Max(cfbJurikSmoothLen - 10, 0), 100.0)) / 100.0);

            double length1;
            if (cfbJurikSmoothPhase < -100)
                length1 = 0.5;
            else if (cfbJurikSmoothPhase > 100)
                length1 = 2.5;
            else
                length1 = 1.5 + cfbJurikSmoothPhase * 0.01;

            double beta1 = len11 / (len11 + 1);

            for (int i = 0; i < n; i++)
            {
                double tweek_t = tweek[i];

                // STEP 1: raw CFB value for every depth level
                var tt_vari_val_s = new double[depthCount];
                var tt_val_s = new double[depthCount];

                for (int j = 0; j < depthCount; j++)
                {
                    // Each level scans its own lookback, so at depth 10 one bar runs up to 5115
                    // inner iterations once every level has enough history. A level whose period
                    // exceeds the bar index returns 0.
                    int period = (int)fdepth[j];
                    tt_vari_val_s[j] = CalculateJCFBAux(cfbSource, i, period);
                    tt_val_s[j] = tt_vari_val_s[j];
                }

                variabus_s.Add(tt_vari_val_s);
                vali_s.Add(tt_val_s);

                // STEP 2: running average of the raw CFB values over cfbSmoothLength bars
                if (i < cfbSmoothLength)
                {
                    // Warm-up: a plain mean over all bars so far. At bar 0 every raw value is
                    // already 0, because no level has enough history.
                    for (int j = 0; j < depthCount; j++)
                    {
                        double smaSum = 0;
                        for (int k = 0; k <= i; k++)
                        {
                            smaSum += vali_s[k][j];
                        }
                        newarray_s[j] = i > 0 ? smaSum / (i + 1) : 0.0;
                    }
                }
                else
                {
                    // Rolling mean: adds the newest value and drops the one cfbSmoothLength bars
                    // old. The warm-up ends with a mean over exactly cfbSmoothLength bars, so the
                    // update continues from a matching window. cfbSmoothLength must be at least 1;
                    // a value of 0 makes every level NaN.
                    for (int j = 0; j < depthCount; j++)
                    {
                        double newest = vali_s[i][j];
                        double oldest = vali_s[i - cfbSmoothLength][j];
                        newarray_s[j] = newarray_s[j] + (newest - oldest) / cfbSmoothLength;
                    }
                }

                // STEP 3: CFB signal from the averaged values
                double cfbSignalSum = 0;
                // The signal stays 0 for the first six bars.
                if (i > 5)
                {
                    // Exponential decay weighting
                    double zx = 1.0;
                    double dx = 1.0;

                    for (int j = 0; j < depthCount; j++)
                    {
                        // Even and odd levels run separate decay chains. Each weight is the
                        // level's average times what earlier levels of the same chain left over.
                        // Averages 0.5 and 0.5 on two even levels give weights 0.5 and 0.25.
                        if (j % 2 == 0)
                        {
                            pwrarray_s[j] = dx * newarray_s[j];
                            dx *= (1.0 - pwrarray_s[j]);
                        }
                        else
                        {
                            pwrarray_s[j] = zx * newarray_s[j];
                            zx *= (1.0 - pwrarray_s[j]);
                        }
                    }

                    // Sum of weighted fdepth values
                    double sumnumerator = 0, sumdepth = 0;
                    for (int j = 0; j < depthCount; j++)
                    {
                        // This is a mean of fdepth weighted by squared weights, so the result lies
                        // between 2 and the largest lookback. All-zero weights give 0.
                        sumnumerator += pwrarray_s[j] * pwrarray_s[j] * fdepth[j];
                        sumdepth += pwrarray_s[j] * pwrarray_s[j];
                    }

                    cfbSignalSum = sumdepth == 0 ? 0 : sumnumerator / sumdepth;
                }

                cfbSignal.Add(cfbSignalSum);

                // STEP 4: first Jurik pass over the CFB signal
                double smoothedCFB1;
                // The first bar seeds the pass with its input. Steps 4, 5 and 7 repeat the same
                // JMA update with separate state variables, so a change to the filter must be made
                // in all three.
                if (i == 0)
                {
                    safp21_s = cfbSignalSum;
                    safp11_s = cfbSignalSum;
                    uu1_s = cfbSignalSum;
                    jump1_s = cfbSignalSum;
                    voltyHistory1_s.Add(0);
                    smoothedCFB1 = cfbSignalSum;
                }
                else
                {
                    double del1_s = cfbSignalSum - safp21_s;
                    double del2_s = cfbSignalSum - safp11_s;
                    volty1_s = Math.Abs(del1_s) > Math.Abs(del2_s) ? Math.Abs(del1_s) : Math.Abs(del2_s);
                    voltyHistory1_s.Add(volty1_s);

                    // The history holds one entry per bar, including the seed, so index i - 10 is
                    // ten bars back.
                    double lookback_s = i >= 10 ? voltyHistory1_s[i - 10] : 0.0;
                    vSum1_s += lowdpas1 * (volty1_s - lookback_s);
                    avgVolty1_s += 2.0 / (Math.Max(4.0 * cfbJurikSmoothLen, 30) + 1) * (vSum1_s - avgVolty1_s);

                    double d1_s = avgVolty1_s > 0 ? volty1_s / avgVolty1_s : 0.0;
                    d1_s = Math.Max(1.0, Math.Min(Math.Pow(powr1, 1.0 / pow11), d1_s));
                    double pow2_s = Math.Pow(d1_s, pow11);
                    double len2_s = Math.Pow(beta1, Math.Sqrt(pow2_s));

                    safp21_s = del1_s > 0 ? cfbSignalSum : cfbSignalSum - len2_s * del1_s;
                    safp11_s = del2_s < 0 ? cfbSignalSum : cfbSignalSum - len2_s * del2_s;

                    double bet_pow_s = Math.Pow(bet1, pow2_s);
                    uu1_s = (1.0 - bet_pow_s) * cfbSignalSum + bet_pow_s * uu1_s;
                    losum1_s = (cfbSignalSum - uu1_s) * (1.0 - bet1) + bet1 * losum1_s;
                    dtt1_s = (uu1_s + length1 * losum1_s - jump1_s) * Math.Pow(1.0 - bet_pow_s, 2) + Math.Pow(bet_pow_s, 2) * dtt1_s;
                    jump1_s = dtt1_s + jump1_s;
                    smoothedCFB1 = jump1_s;
                }

                v1_s.Add(smoothedCFB1);

                // STEP 5: second Jurik pass - this is cfb_ma
                double smoothedCFB;
                // The second pass applies the same length and phase constants to the first pass
                // output.
                if (i == 0)
                {
                    safp21 = smoothedCFB1;
                    safp11 = smoothedCFB1;
                    uu1 = smoothedCFB1;
                    jump1 = smoothedCFB1;
                    voltyHistory1.Add(0);
                    smoothedCFB = smoothedCFB1;
                }
                else
                {
                    double del1_cfb = smoothedCFB1 - safp21;
                    double del2_cfb = smoothedCFB1 - safp11;
                    volty1 = Math.Abs(del1_cfb) > Math.Abs(del2_cfb) ? Math.Abs(del1_cfb) : Math.Abs(del2_cfb);
                    voltyHistory1.Add(volty1);

                    double lookback_volty1 = i >= 10 ? voltyHistory1[i - 10] : 0.0;
                    vSum1 += lowdpas1 * (volty1 - lookback_volty1);
                    avgVolty1 += 2.0 / (Math.Max(4.0 * cfbJurikSmoothLen, 30) + 1) * (vSum1 - avgVolty1);

                    double z = avgVolty1 > 0 ? volty1 / avgVolty1 : 0.0;
                    z = Math.Max(1.0, Math.Min(Math.Pow(powr1, 1.0 / pow11), z));
                    double pow2 = Math.Pow(z, pow11);
                    double len2 = Math.Pow(beta1, Math.Sqrt(pow2));

                    safp21 = del1_cfb > 0 ? smoothedCFB1 : smoothedCFB1 - len2 * del1_cfb;
                    safp11 = del2_cfb < 0 ? smoothedCFB1 : smoothedCFB1 - len2 * del2_cfb;

                    double bet_pow1 = Math.Pow(bet1, pow2);
                    uu1 = (1.0 - bet_pow1) * smoothedCFB1 + bet_pow1 * uu1;
                    losum1 = (smoothedCFB1 - uu1) * (1.0 - bet1) + bet1 * losum1;
                    dtt1 = (uu1 + length1 * losum1 - jump1) * Math.Pow(1.0 - bet_pow1, 2) + Math.Pow(bet_pow1, 2) * dtt1;
                    jump1 = dtt1 + jump1;
                    smoothedCFB = jump1;
                }

                // Store smoothed CFB signal for cfb_ma (not final output)
                smooth.Add(smoothedCFB);

                // STEP 6: Calculate adaptive period from the SMOOTHED CFB signal
                double hh = GetHighest(smooth, i, cfbNormalLength);
                // The range covers the last cfbNormalLength smoothed values, including the current
                // one. A length of 0 or less gives an empty window: both extremes return 0 and
                // cfb_ma falls back to 0.5.
                double ll = GetLowest(smooth, i, cfbNormalLength);
                double rangeValue = hh - ll;

                // cfb_ma is the position of the current value within that range, 0 at the low and
                // 1 at the high. A flat window gives 0.5. With limits 8 and 34, cfb_ma 0.5 gives 8
                // + 13 = 21, and 0.3 gives ceiling(15.8) = 16.
                double cfb_ma = rangeValue > 0 ? (smoothedCFB - ll) / rangeValue : 0.5;
                int jurstrat = (int)Math.Ceiling(cfbShortLimit + (cfb_ma * (cfbLongLimit - cfbShortLimit)));
                // The period never drops below 2. At 2, powr = 1.5, pow1 = 0.5 and bet ≈ 0.18.
                if (jurstrat < 2) jurstrat = 2;

                adaptiveLength.Add(jurstrat);

                // STEP 7: JMA with adaptive period
                // Calculate JMA parameters
                double powr = Math.Max(Math.Log(Math.Sqrt(0.5 * (jurstrat - 1))) / Math.Log(2) + 2, 0);
                double len1 = Math.Sqrt(0.5 * (jurstrat - 1)) * powr;
                double pow1 = Math.Max(powr - 2.0, 0.5);
                double bet = 0.45 * (jurstrat - 1) / (0.45 * (jurstrat - 1) + 2);
                double lowdpas = 1.0 / (10.0 + 10.0 * (Math.Min(Math.Max(jurstrat - 10, 0), 100.0)) / 100.0);

                double length1_jma;
                if (jmaPhase < -100)
                    length1_jma = 0.5;
                else if (jmaPhase > 100)
                    length1_jma = 2.5;
                else
                    length1_jma = 1.5 + jmaPhase * 0.01;

                double beta = len1 / (len1 + 1);

                // Calculate JMA
                if (i == 0)
                {
                    // The first bar seeds the output filter with the weighted price.
                    safp2 = tweek_t;
                    safp1 = tweek_t;
                    uu = tweek_t;
                    jump = tweek_t;
                    volty = 0;
                    avgVolty = 0;
                    vSum = 0;
                    losum = 0;
                    dtt = 0;
                    voltyHistory.Add(0);
                }
                else
                {
                    double vol1_jma = tweek_t - safp2;
                    double vol2_jma = tweek_t - safp1;
                    volty = Math.Abs(vol1_jma) > Math.Abs(vol2_jma) ? Math.Abs(vol1_jma) : Math.Abs(vol2_jma);
                    voltyHistory.Add(volty);

                    // lowdpas changes with the period, so the old value subtracted here is scaled
                    // by the current lowdpas, not the one it was added with.
                    double lookback_volty = i >= 10 ? voltyHistory[i - 10] : 0.0;
                    vSum += lowdpas * (volty - lookback_volty);
                    // The EMA speed follows the current period: jurstrat 8 gives 2/33, and
                    // jurstrat 34 gives 2/137.
                    avgVolty += 2.0 / (Math.Max(4.0 * jurstrat, 30) + 1) * (vSum - avgVolty);

                    double z = avgVolty > 0 ? volty / avgVolty : 0.0;
                    z = Math.Max(1.0, Math.Min(Math.Pow(powr, 1.0 / pow1), z));
                    double pow2 = Math.Pow(z, pow1);
                    double len2 = Math.Pow(beta, Math.Sqrt(pow2));

                    safp2 = vol1_jma > 0 ? tweek_t : tweek_t - len2 * vol1_jma;
                    safp1 = vol2_jma < 0 ? tweek_t : tweek_t - len2 * vol2_jma;

                    double bet_pow = Math.Pow(bet, pow2);
                    uu = (1.0 - bet_pow) * tweek_t + bet_pow * uu;
                    losum = (tweek_t - uu) * (1.0 - bet) + bet * losum;
                    dtt = (uu + length1_jma * losum - jump) * Math.Pow(1.0 - bet_pow, 2) + Math.Pow(bet_pow, 2) * dtt;
                    jump = dtt + jump;
                }

                // Determine color
                int dir;

                // Trend is never 0 here. A weighted price equal to the line counts as up.
                if (tweek_t >= jump)
                    dir = 1;
                else
                    dir = -1;

                trend.Add(dir);

                // showLine only blanks the plotted line. Trend and AdaptiveLength are filled
                // either way.
                if (showLine == 0)
                    results.Add(double.NaN);
                else
                    results.Add(jump);
            }

            // Return dictionary with named series
            return new Dictionary<string, List<double>>
            {
                { "JCFB_JMA", results },
                { "Trend", trend },
                { "AdaptiveLength", adaptiveLength }
            };
        }

        /// <summary>
        /// Calculates the CFB auxiliary value for a given bar and depth.
        /// </summary>
        private static double CalculateJCFBAux(List<double> prices, int bar, int depth)
        {
            // Needs depth earlier prices plus the current one. Earlier bars return 0.
            if (bar < depth)
                return 0;

            // Ratio of the net move to the weighted path over the last depth price changes. Prices
            // 10, 11, 13 with depth 2 at bar 2: the weighted path is 3·2 + 2·1 = 8, the net is
            // |2·13 − (11 + 10)| = 5, and the result is 0.625.
            double sumOfNumerator = 0;
            double sumCenteredMA = 0;
            double sumOfAbsCenteredMA = 0;

            // Loop from depth-1 down to 0
            for (int dd = depth - 1; dd >= 0; dd--)
            {
                // dd = depth - 1 is the newest change (bar against bar - 1). dd = 0 is the oldest.
                int idx1 = bar - (depth - 1 - dd);     // current bar in virtual series
                int idx0 = idx1 - 1;                   // previous bar in virtual series

                if (idx1 >= 0 && idx0 >= 0 && idx1 < prices.Count && idx0 < prices.Count)
                {
                    double v1 = prices[idx1];          // current price
                    double v0 = prices[idx0];          // previous price

                    sumOfNumerator += Math.Abs(v1 - v0);
                    // The newest change weighs 2·depth − 1, and the oldest weighs depth.
                    sumOfAbsCenteredMA += (depth + dd) * Math.Abs(v1 - v0);
                    
                    // Using previous price for MA
                    sumCenteredMA += v0;
                }
            }

            // Centered MA calculation - uses CURRENT bar
            double absCenteredMA = Math.Abs((depth * prices[bar]) - sumCenteredMA);

            // Ratio
            if (sumOfAbsCenteredMA != 0)
                return absCenteredMA / sumOfAbsCenteredMA;
            else
                return 0;
        }

        /// <summary>
        /// Gets the highest value in a range of the values list.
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
            // An empty window (lookback 0 or less) returns 0.
            return highest != double.MinValue ? highest : 0;
        }

        /// <summary>
        /// Gets the lowest value in a range of the values list.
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
            // An empty window returns 0, matching GetHighest.
            return lowest != double.MaxValue ? lowest : 0;
        }
    }
}
