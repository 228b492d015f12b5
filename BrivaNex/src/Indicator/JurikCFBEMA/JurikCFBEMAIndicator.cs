using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Indicator.JurikCFBEMA
{
    /// <summary>
    /// Jurik CFB (Composite Fractal Behavior) Adaptive EMA
    /// Exponential moving average with period that adapts to market fractal complexity.
    /// Uses Jurik smoothing for the CFB calculation.
    /// Converted from a Jurik CFB Adaptive EMA PineScript.
    /// </summary>
    public class JurikCFBEMAIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            var indicator = new IndicatorFinalObject("Jurik CFB Adaptive EMA")
            {
                Description = "Jurik Composite Fractal Behavior (CFB) Adaptive EMA - An exponential moving average with a period that dynamically adjusts based on market fractal complexity. Uses Jurik smoothing for the CFB calculation.",
                Category = IndicatorCategory.TrendDirection,
                Creator = "scriptauthor (Pine Script), Converted to C#",
                Version = "1.0",
                BriefDescription = "Adaptive EMA using Jurik CFB for dynamic period"
            };
            
            // These names are the keys used in InputTypes and DefaultSettings below, and the
            // defaults mirror Calculate's parameter defaults.
            indicator.Parameters = new List<string>
            {
                "CFBNormalLength",
                "CFBDepth",
                "CFBSmoothLength",
                "CFBShortLimit",
                "CFBLongLimit",
                "CFBJurikSmoothLen",
                "CFBJurikSmoothPhase"
            };
            
            indicator.InputTypes = new Dictionary<string, string>
            {
                { "CFBNormalLength", "Numeric" },
                { "CFBDepth", "Numeric" },
                { "CFBSmoothLength", "Numeric" },
                { "CFBShortLimit", "Numeric" },
                { "CFBLongLimit", "Numeric" },
                { "CFBJurikSmoothLen", "Numeric" },
                { "CFBJurikSmoothPhase", "Numeric" }
            };
            
            indicator.DefaultSettings = new Dictionary<string, object>
            {
                { "CFBNormalLength", 50 },
                { "CFBDepth", 10 },
                { "CFBSmoothLength", 8 },
                { "CFBShortLimit", 10 },
                { "CFBLongLimit", 20 },
                { "CFBJurikSmoothLen", 10 },
                { "CFBJurikSmoothPhase", 0.0 }
            };
            
            // Calculation options
            indicator.CalcOptions = new List<string> { "HLCC4", "Close", "Open", "High", "Low", "HL2", "HLC3", "OHLC4" };
            indicator.UsesLibrary = false;
            
            // Plot definitions
            indicator.Plots = new List<IndicatorFinalPlot>();
            
            // Main EMA line
            var mainPlot = new IndicatorFinalPlot("JCFB_EMA", 3, 0, "Main");
            mainPlot.DisplayName = "Jurik CFB EMA";
            mainPlot.ColorMode = PlotColorMode.Conditional;
            mainPlot.ThemeColorIndex = 0;
            indicator.Plots.Add(mainPlot);
            
            return indicator;
        }
        
        /// <summary>
        /// Calculate Jurik CFB Adaptive EMA indicator values
        /// </summary>
        /// <param name="prices">Price series (source for EMA calculation)</param>
        /// <param name="cfbPrices">Optional separate price series for CFB calculation (defaults to same as prices)</param>
        /// <param name="cfbNormalLength">Lookback period for CFB normalization</param>
        /// <param name="cfbDepth">Depth of fractal behavior analysis (max 10)</param>
        /// <param name="cfbSmoothLength">SMA smoothing period for CFB arrays</param>
        /// <param name="cfbShortLimit">Minimum adaptive period</param>
        /// <param name="cfbLongLimit">Maximum adaptive period</param>
        /// <param name="cfbJurikSmoothLen">Jurik smoothing length for CFB</param>
        /// <param name="cfbJurikSmoothPhase">Jurik smoothing phase (-100 to 100)</param>
        /// <returns>Dictionary containing "EMA", "Signal", and "AdaptiveLength" values lists</returns>
        public static Dictionary<string, List<double>> Calculate(
            List<double> prices,
            List<double> cfbPrices = null,
            int cfbNormalLength = 50,
            int cfbDepth = 10,
            int cfbSmoothLength = 8,
            int cfbShortLimit = 10,
            int cfbLongLimit = 20,
            int cfbJurikSmoothLen = 10,
            double cfbJurikSmoothPhase = 0.0)
        {
            // If cfbPrices not provided, use same as prices
            if (cfbPrices == null)
                cfbPrices = prices;
            
            // Pine Script clamps cfbDepth to 10
            cfbDepth = Math.Min(cfbDepth, 10);
            
            // cfbPrices is indexed by t, so it needs at least prices.Count entries. cfbDepth must
            // be at least 1, because depths[0] is written unconditionally.
            int n = prices.Count;
            var emaOut = new List<double>(n);
            var signal = new List<double>(n);
            var adaptiveLength = new List<double>(n);
            
            // Calculate depth-based step sizes (powers of two, each used twice)
            int arraySize = cfbDepth * 2;
            var depthStep = new double[arraySize];
            var depths = new double[arraySize];
            
            for (int s = 0; s < cfbDepth; s++)
            {
                // The steps run 1, 1, 2, 2, 4, 4, and so on.
                depthStep[s * 2] = Math.Pow(2, s);
                depthStep[s * 2 + 1] = Math.Pow(2, s);
            }
            
            depths[0] = 2;
            // Depths come out as 2, 3, 4, 6, 8, 12, 16, 24, and so on. At depth 10 the last depth
            // is 1536, and one bar walks about 5,115 price steps across all depths.
            for (int s = 1; s < arraySize; s++)
            {
                depths[s] = depths[s - 1] + depthStep[s - 1];
            }
            
            // JCFB history is stored as array of depth values per bar
            var jcfbHistory = new List<double[]>();
            // Carries the running SMA from bar to bar; the incremental branch below builds on its
            // previous value.
            var smoothedJcfbLines = new double[arraySize];
            
            // Jurik filter state for the first pass over the fractal energy
            double jcfb_volty = 0, jcfb_avolty = 0, jcfb_vsum = 0;
            // Each Jurik pass keeps its own state variables and volty history. Sharing them
            // between the two passes would mix the two filters.
            double jcfb_bsmax = 0, jcfb_bsmin = 0, jcfb_ma1 = 0, jcfb_det0 = 0;
            double jcfb_e2 = 0, jcfb_jma = 0;
            // Volty history list for Jurik calculation (tracks volty over time)
            var jcfb_voltyHistory = new List<double>();
            
            // Jurik filter state for the second pass over the JCFB value
            double fract_volty = 0, fract_avolty = 0, fract_vsum = 0;
            double fract_bsmax = 0, fract_bsmin = 0, fract_ma1 = 0, fract_det0 = 0;
            double fract_e2 = 0, fract_jma = 0;
            var fract_voltyHistory = new List<double>();
            
            // History of the twice-filtered values, used for normalization
            var filteredHistory = new List<double>();
            
            // Process each bar
            for (int t = 0; t < n; t++)
            {
                double price = prices[t];
                double cfbPrice = cfbPrices[t];
                
                // Calculate JCFB values at different depths
                var jcfbArray = new double[arraySize];
                // A line whose depth exceeds t stays 0 (see CalculateJCFBAux). At the default
                // depth, the deepest line contributes only from bar 1,536 on.
                for (int s = 0; s < arraySize; s++)
                {
                    jcfbArray[s] = CalculateJCFBAux(cfbPrices, t, (int)depths[s]);
                }
                
                // Store in history
                jcfbHistory.Add(jcfbArray);
                
                // Apply SMA smoothing to JCFB arrays
                if (t < cfbSmoothLength)
                {
                    // Not enough history for full lag - average what we have
                    for (int s = 0; s < arraySize; s++)
                    {
                        // While t < cfbSmoothLength, this averages all t + 1 entries seen so far.
                        double sum = 0;
                        int count = 0;
                        for (int j = 0; j <= t; j++)
                        {
                            sum += jcfbHistory[j][s];
                            count++;
                        }
                        smoothedJcfbLines[s] = count > 0 ? sum / count : 0;
                    }
                }
                else
                {
                    // Incremental update: previous + new - old
                    for (int s = 0; s < arraySize; s++)
                    {
                        double newValue = jcfbHistory[t][s];
                        double oldValue = jcfbHistory[t - cfbSmoothLength][s];
                        // At t = cfbSmoothLength − 1 each line holds a full cfbSmoothLength-entry
                        // mean, so adding the newest entry and dropping the oldest keeps a true
                        // moving average. Rounding error accumulates over bars. cfbSmoothLength
                        // must be at least 1.
                        smoothedJcfbLines[s] = smoothedJcfbLines[s] + (newValue - oldValue) / cfbSmoothLength;
                    }
                }
                
                // Calculate fractal energy once more than five bars are available
                double fractEnergy = 0;
                
                // Bars 0 to 5 feed an energy of 0 into the filter.
                if (t > 5)
                {
                    var tempDepthStep = new double[arraySize];
                    double tempSum2 = 1;
                    double tempSum = 1;
                    
                    for (int s = 0; s < arraySize; s++)
                    {
                        // Even and odd slots form two separate chains. Each term is scaled by what
                        // earlier terms of its chain left over, the running product of (1 − term).
                        if (s % 2 == 0)
                        {
                            tempDepthStep[s] = tempSum2 * smoothedJcfbLines[s];
                            tempSum2 *= (1.0 - tempDepthStep[s]);
                        }
                        else
                        {
                            tempDepthStep[s] = tempSum * smoothedJcfbLines[s];
                            tempSum *= (1.0 - tempDepthStep[s]);
                        }
                    }
                    
                    double tempSum6 = 0;
                    double tempSum3 = 0;
                    for (int s = 0; s < arraySize; s++)
                    {
                        double temp = tempDepthStep[s] * tempDepthStep[s] * depths[s];
                        tempSum6 += temp;
                        temp = tempDepthStep[s] * tempDepthStep[s];
                        tempSum3 += temp;
                    }
                    
                    // This is a mean of depths with squared weights, so whenever tempSum3 is
                    // nonzero the result lies between 2 and the largest depth.
                    fractEnergy = tempSum3 != 0 ? tempSum6 / tempSum3 : 0;
                }
                
                // Apply Jurik filter to fractal energy
                double jcfb = ApplyJurikFilter(
                    fractEnergy,
                    cfbJurikSmoothLen,
                    cfbJurikSmoothPhase,
                    ref jcfb_volty,
                    ref jcfb_avolty,
                    ref jcfb_vsum,
                    ref jcfb_bsmax,
                    ref jcfb_bsmin,
                    ref jcfb_ma1,
                    ref jcfb_det0,
                    ref jcfb_e2,
                    ref jcfb_jma,
                    jcfb_voltyHistory,
                    t
                );

                // Feed the JCFB value through a second Jurik run
                double filtered = ApplyJurikFilter(
                    jcfb,
                    cfbJurikSmoothLen,
                    cfbJurikSmoothPhase,
                    ref fract_volty,
                    ref fract_avolty,
                    ref fract_vsum,
                    ref fract_bsmax,
                    ref fract_bsmin,
                    ref fract_ma1,
                    ref fract_det0,
                    ref fract_e2,
                    ref fract_jma,
                    fract_voltyHistory,
                    t
                );
                
                // The index in filteredHistory equals t, and GetHighest and GetLowest rely on
                // that.
                filteredHistory.Add(filtered);
                
                // Calculate adaptive period from max and min over normalization period
                double maxJCFB = GetHighest(filteredHistory, t, cfbNormalLength);
                double minJCFB = GetLowest(filteredHistory, t, cfbNormalLength);
                double range = maxJCFB - minJCFB;
                
                // A zero range (the first bar, or a flat filter) puts the period at the midpoint.
                double normalized = range > 0 ? (filtered - minJCFB) / range : 0.5;
                // normalized stays in [0, 1], so the period stays within [cfbShortLimit,
                // cfbLongLimit]. With defaults, 0.5 → 15 and 0.31 → ceil(13.1) = 14. Period 15
                // gives alpha 2/16 = 0.125.
                int adaptivePeriod = (int)Math.Ceiling(cfbShortLimit + normalized * (cfbLongLimit - cfbShortLimit));
                
                adaptiveLength.Add(adaptivePeriod);
                
                // EMA calculation with adaptive period
                double alpha = 2.0 / (adaptivePeriod + 1.0);
                double ema;
                // The EMA is seeded with the first price. emaOut[t − 1] relies on exactly one Add
                // per bar.
                if (t == 0)
                {
                    ema = price;
                }
                else
                {
                    ema = (price - emaOut[t - 1]) * alpha + emaOut[t - 1];
                }
                
                // A price equal to the EMA counts as +1, so bar 0 is always +1.
                emaOut.Add(ema);
                
                // Signal generation (price vs EMA)
                double sig = price >= ema ? 1.0 : -1.0;
                signal.Add(sig);
            }
            
            return new Dictionary<string, List<double>>
            {
                { "EMA", emaOut },
                { "Signal", signal },
                { "AdaptiveLength", adaptiveLength }
            };
        }
        
        /// <summary>
        /// CalculatejCFBAux: Fractal Behavior Composite Index Calculator Function
        /// Calculates the Fractal Behavior Composite Index for the current bar.
        /// </summary>
        private static double CalculateJCFBAux(List<double> prices, int bar, int depth)
        {
            // Fewer than depth earlier bars gives 0.
            if (bar < depth)
                return 0.0;
                
            double sum2 = 0;
            double sum3 = 0;
            
            // Compares depth × price against the sum of the depth previous prices (sum3), scaled
            // by a weighted path length (sum2). The oldest step weighs 2·depth − 1 and the newest
            // weighs depth.
            for (int i = depth - 1; i >= 0; i--)
            {
                int currentBar = bar - i;
                int prevBar = bar - i - 1;
                
                if (currentBar >= 0 && prevBar >= 0 && currentBar < prices.Count && prevBar < prices.Count)
                {
                    double curr = prices[currentBar];
                    double prev = prices[prevBar];
                    
                    sum2 += (depth + i) * Math.Abs(curr - prev);
                    sum3 += prev;
                }
            }
            
            // Depth 2 with prices 10, 11, 13: sum2 = 3·1 + 2·2 = 7, sum3 = 21, and |26 − 21| / 7 ≈
            // 0.714. A flat series makes sum2 0, so the result is 0.
            double temp1 = Math.Abs(depth * prices[bar] - sum3);
            if (sum2 != 0)
            {
                return temp1 / sum2;
            }
            return 0;
        }
        
        /// <summary>
        /// Jurik Filter (jurik_filt function)
        /// Applies Jurik smoothing with adaptive volatility tracking.
        /// </summary>
        private static double ApplyJurikFilter(
            double src,
            int len,
            double phase,
            ref double volty,
            ref double avolty,
            ref double vsum,
            ref double bsmax,
            ref double bsmin,
            ref double ma1,
            ref double det0,
            ref double e2,
            ref double jma,
            List<double> voltyHistory,
            int bar)
        {
            // Jurik calculations
            double len1 = Math.Max(Math.Log(Math.Sqrt(0.5 * (len - 1))) / Math.Log(2) + 2.0, 0);
            // The coefficients depend only on len and phase. len 10 gives len1 ≈ 3.085, pow2 ≈
            // 1.085, del1 ≈ 0.669 and bet = 0.1. len 1 makes del1 and kv 0, so src passes straight
            // through.
            double pow1 = Math.Sqrt(0.5 * (len - 1)) * len1;
            double pow2 = Math.Max(len1 - 2.0, 0.5);
            double del1 = 0.45 * (len - 1) / (0.45 * (len - 1) + 2.0);
            double bet = 1.0 / (10.0 + 10.0 * Math.Min(Math.Max(len - 10, 0), 100) / 100.0);
            // Phase is clamped: −100 and below gives 0.5, 100 and above gives 2.5, and 0 gives
            // 1.5.
            double beta = phase < -100 ? 0.5 : (phase > 100 ? 2.5 : 1.5 + phase * 0.01);
            double tempBase = pow1 / (pow1 + 1.0);
            
            // The first call seeds the bands and averages with src and pads voltyHistory with 0,
            // so voltyHistory[k] is the volty of bar k. This holds only if the filter is called
            // exactly once per bar, starting at bar 0.
            if (bar == 0)
            {
                bsmax = src;
                bsmin = src;
                ma1 = src;
                jma = src;
                voltyHistory.Add(0.0);  // Initialize for first bar
                return src;
            }
            
            // Volatility calculation uses bsmax/bsmin from the previous bar
            double prevBsmax = bsmax;
            double prevBsmin = bsmin;
            
            double diffMax = src - prevBsmax;
            double diffMin = src - prevBsmin;
            
            // Volatility is the larger distance from src to the previous upper or lower band.
            volty = Math.Abs(diffMax) > Math.Abs(diffMin) ?
                Math.Abs(diffMax) : Math.Abs(diffMin);
            
            voltyHistory.Add(volty);  // Add current volty to history
            
            // Get volty from 10 bars ago from the voltyHistory list
            double voltyMinus10 = bar >= 10 ? voltyHistory[bar - 10] : 0;
            
            // Adding the newest volty and removing the one from 10 bars back keeps vsum = bet ×
            // (sum of the last 10 volty values). With bet 0.1, that is their mean.
            vsum = vsum + bet * (volty - voltyMinus10);
            // An EMA of vsum over max(4·len, 30) bars; len 10 gives alpha 2/41.
            avolty = avolty + (2.0 / (Math.Max(4.0 * len, 30) + 1.0)) * (vsum - avolty);
            
            // Relative volatility ratio
            double newDVolty = avolty > 0 ? volty / avolty : 0;
            // The ratio is clamped to [1, len1^(1/pow2)], which is about [1, 2.82] for len 10. A
            // zero avolty gives 1.
            if (newDVolty > Math.Pow(len1, 1.0 / pow2))
            {
                newDVolty = Math.Pow(len1, 1.0 / pow2);
            }
            if (newDVolty < 1)
            {
                newDVolty = 1;
            }
            
            // Because del1 < 1, a larger ratio shrinks the smoothing factor below, so ma1 follows
            // src faster. At ratio 1 the factor equals del1.
            double pow2_dvolty = Math.Pow(newDVolty, pow2);
            double kv = Math.Pow(tempBase, Math.Sqrt(pow2_dvolty));
            
            // Update bounds
            bsmax = src > bsmax ? src : src - kv * (src - bsmax);
            bsmin = src < bsmin ? src : src - kv * (src - bsmin);

            // Adaptive smoothing factor
            double pow1_ma1 = Math.Pow(del1, pow2_dvolty);
            
            // Baseline: ma1 = (1 - alpha) * src + alpha * ma1[1]
            double newMa1 = (1.0 - pow1_ma1) * src + pow1_ma1 * ma1;
            ma1 = newMa1;
            
            // Detrended component: det0 = (src - ma1) * (1 - del1) + del1 * det0[1]
            double newDet0 = (src - newMa1) * (1.0 - del1) + del1 * det0;
            det0 = newDet0;
            
            // Phase-adjusted target
            double newJma = newMa1 + beta * newDet0;
            
            // Final Jurik filtered value:
            // e2 = (target - jma[1]) * (1 - alpha)^2 + alpha^2 * e2[1]
            // jma = e2 + jma[1]
            double prevJma = jma;
            // prevJma is read before jma is overwritten, and e2 uses its own previous value.
            // Reordering these lines changes the result.
            e2 = (newJma - prevJma) * Math.Pow(1.0 - pow1_ma1, 2) + Math.Pow(pow1_ma1, 2) * e2;
            jma = e2 + prevJma;
            
            return jma;
        }
        
        /// <summary>
        /// Get highest value in a range
        /// </summary>
        private static double GetHighest(List<double> values, int currentBar, int lookback)
        {
            double highest = double.MinValue;
            // The window is the last lookback entries ending at currentBar, clipped at 0. With
            // lookback 50, bar 20 scans 0–20 and bar 100 scans 51–100. NaN entries never win a
            // comparison.
            int start = Math.Max(0, currentBar - lookback + 1);
            
            for (int i = start; i <= currentBar; i++)
            {
                if (values[i] > highest)
                {
                    highest = values[i];
                }
            }
            
            return highest;
        }
        
        /// <summary>
        /// Get lowest value in a range
        /// </summary>
        private static double GetLowest(List<double> values, int currentBar, int lookback)
        {
            double lowest = double.MaxValue;
            // Uses the same window as GetHighest.
            int start = Math.Max(0, currentBar - lookback + 1);
            
            for (int i = start; i <= currentBar; i++)
            {
                if (values[i] < lowest)
                {
                    lowest = values[i];
                }
            }
            
            return lowest;
        }
        
        /// <summary>
        /// Overload using a single price source for both the EMA and the CFB calculation
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> prices,
            int cfbNormalLength = 50,
            int cfbDepth = 10,
            int cfbSmoothLength = 8,
            int cfbShortLimit = 10,
            int cfbLongLimit = 20,
            int cfbJurikSmoothLen = 10,
            double cfbJurikSmoothPhase = 0.0)
        {
            // Passes prices as both the EMA source and the CFB source.
            return Calculate(
                prices,
                prices,
                cfbNormalLength,
                cfbDepth,
                cfbSmoothLength,
                cfbShortLimit,
                cfbLongLimit,
                cfbJurikSmoothLen,
                cfbJurikSmoothPhase
            );
        }
    }
}
