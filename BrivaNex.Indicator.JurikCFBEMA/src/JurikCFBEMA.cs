/*
 * Computes an adaptive exponential moving average whose period moves between two limits according
 * to a multi-scale price-efficiency measure, and also publishes the indicator's metadata for the
 * host. Calculate runs in passes: for each bar it scores up to 20 lookback depths with
 * CalculateJCFBAux, keeps a rolling mean of each score over cfbSmoothLength bars, and combines
 * those means into one weighted depth per bar (unisig). That series is smoothed twice by
 * JurikFilterInternal.Calculate. It is then normalised within a cfbNormalLength window to choose
 * an integer period, and the period drives the EMA. GetDefinition's plot name "JCFB_EMA" matches
 * the key under which Calculate returns the line.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;


namespace BrivaNex.Indicator.JurikCFBEMA
{
    
    /// <summary>
    /// Stateless: both public members are static, and Calculate rebuilds all its state from the
    /// price list on every call.
    /// </summary>
    public class JurikCFBEMAIndicator
    {
        /// <summary>
        /// The parameter names here match the keys of InputTypes and DefaultSettings one for one,
        /// and their order matches the integer and double arguments of Calculate.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var definition = new IndicatorFinalObject(
                name: "JC CFB Adaptive EMA"
            )
            {
                Description = "JC Composite Fractal Behavior (CFB) Adaptive EMA - An exponential moving average with a period that dynamically adjusts based on market fractal complexity. Uses JC smoothing for the CFB calculation. Supports both line display and bar coloring modes.",
                Category = IndicatorCategory.PriceBased,
                PrimaryTag = IndicatorPrimaryTag.Smoothing,
                SecondaryTags = IndicatorSecondaryTag.Price,
                
                Creator = "quantdev (Pine Script), Plugin by BrivaNex",
                Version = "1.0",
                BriefDescription = "Adaptive EMA using JC CFB for dynamic period",
            };
            
            // Calculation inputs - candle element used for calculation
            definition.CalcOptions = new List<string> { "Close" };
            
            // Algorithm parameters - indicator-specific settings
            definition.Parameters = new List<string> { 
                "CFBNormalLength", "CFBDepth", "CFBSmoothLength", 
                "CFBShortLimit", "CFBLongLimit", "CFBJCSmoothLen", "CFBJCSmoothPhase",
                "ShowLine", "ColorBars", "BullColor", "BearColor"
            };
            
            // Define widget types for each parameter in the UI
            definition.InputTypes = new Dictionary<string, string>
            {
                { "CFBNormalLength", "Numeric" },
                { "CFBDepth", "Numeric" },
                { "CFBSmoothLength", "Numeric" },
                { "CFBShortLimit", "Numeric" },
                { "CFBLongLimit", "Numeric" },
                { "CFBJCSmoothLen", "Numeric" },
                { "CFBJCSmoothPhase", "Numeric" },
                { "ShowLine", "Numeric" },
                { "ColorBars", "Numeric" },
                { "BullColor", "Numeric" },
                { "BearColor", "Numeric" }
            };
            
            
            // Default values - ensures consistent initialization
            definition.DefaultSettings = new Dictionary<string, object>
            {
                { "CFBNormalLength", 50 },
                { "CFBDepth", 10 },
                { "CFBSmoothLength", 8 },
                { "CFBShortLimit", 10 },
                { "CFBLongLimit", 20 },
                { "CFBJCSmoothLen", 10 },
                { "CFBJCSmoothPhase", 0.0 },
                { "ShowLine", 1 },
                { "ColorBars", 1 },
                { "BullColor", 0 },
                { "BearColor", 0 }
            };
            
            // Mark libraries used in this indicator
            definition.UsesLibrary = false;
            
            // Define plots
            definition.Plots = new List<IndicatorFinalPlot>
            {
                new IndicatorFinalPlot(
                    name: "JCFB_EMA",
                    lineThickness: 3,
                    themeColorIndex: 0,
                    panel: "Main"
                )
                {
                    DisplayName = "JC CFB EMA",
                    ColorMode = PlotColorMode.ThemeWithFocus,
                    ThemeColorIndex = 0
                }
            };
            
            return definition;
        }
        
        /// <summary>
        /// For an empty price list every loop is skipped, and both returned lists are empty. Only
        /// "JCFB_EMA" and "Trend" are returned.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> prices,
            int cfbNormalLength,
            int cfbDepth,
            int cfbSmoothLength,
            int cfbShortLimit,
            int cfbLongLimit,
            int cfbJurikSmoothLen,
            double cfbJurikSmoothPhase,
            int showLine,
            int colorBars,
            int bullColor,
            int bearColor)
        {
            // Validate cfbDepth
            cfbDepth = Math.Min(cfbDepth, 10);
            
            int count = prices.Count;
            var jcfbEmaOutput = new List<double>(count);
            var cfbOutputList = new List<double>(count);
            
            // JC CFB smoothing - maintain rolling state
            int cfbSpan = cfbDepth * 2;
            // divider holds each power of two twice, so with cfbDepth 3 it is [1,1,2,2,4,4].
            var divider = new double[cfbSpan];
            var depth = new double[cfbSpan];
            
            for (int i = 0; i < cfbDepth; i++)
            {
                divider[i * 2] = Math.Pow(2, i);
                divider[i * 2 + 1] = Math.Pow(2, i);
            }
            
            // depth accumulates divider from 2, so cfbDepth 3 gives depths [2,3,4,6,8,12], and the
            // cap of 10 gives 20 depths from 2 up to 1536.
            double depthValue = 2.0;
            for (int i = 0; i < cfbSpan; i++)
            {
                depth[i] = depthValue;
                depthValue += divider[i];
            }
            
            // Storage for smoothed values
            var smoothedValues = new List<double[]>();
            // Holds one weighted depth per bar, index-aligned with prices; this is the input to
            // the two filter passes.
            var unisig = new List<double>();
            
            // Initialize MA accumulator
            var jcMAs = new double[cfbSpan];
            
            // JC CFB smoothing pass
            double prevEma = 0.0;
            
            for (int bar = 0; bar < count; bar++)
            {
                // Calculate JCFB for all depths at this bar
                var rawValues = new double[cfbSpan];
                for (int ind = 0; ind < cfbSpan; ind++)
                {
                    // Each depth scans depth bars, so one bar costs about the sum of all depths
                    // (about 3070 steps at cfbDepth 10). A depth scores 0 until the bar index
                    // reaches it.
                    rawValues[ind] = CalculateJCFBAux(prices, bar, (int)depth[ind]);
                }
                smoothedValues.Add(rawValues);
                
                // Rolling average of each depth over cfbSmoothLength bars
                if (bar < cfbSmoothLength)
                {
                    // Warmup phase - use all available bars
                    for (int ind = 0; ind < cfbSpan; ind++)
                    {
                        double sum = 0.0;
                        int valueCount = 0;
                        // During warm-up, the mean is recomputed from scratch over bars 0..bar, so
                        // at bar cfbSmoothLength-1 jcMAs holds the exact mean of the first
                        // cfbSmoothLength scores.
                        for (int i = 0; i <= bar; i++)
                        {
                            sum += smoothedValues[i][ind];
                            valueCount++;
                        }
                        jcMAs[ind] = valueCount > 0 ? sum / valueCount : 0.0;
                    }
                }
                else
                {
                    // Efficient sliding window - add new value, remove old value
                    for (int ind = 0; ind < cfbSpan; ind++)
                    {
                        // From here the window slides by one: with cfbSmoothLength 8, bar 8 adds
                        // score 8 and drops score 0, so the mean covers bars 1..8.
                        double newValue = smoothedValues[bar][ind];
                        double oldValue = smoothedValues[bar - cfbSmoothLength][ind];
                        // Update state: moving_avg = moving_avg + (new - old) / length
                        jcMAs[ind] = jcMAs[ind] + (newValue - oldValue) / cfbSmoothLength;
                    }
                }
                
                // Calculate JC weighted average
                double uniSigRaw = 0.0;
                // unisig stays 0 for bars 0 to 5.
                if (bar > 5)
                {
                    var jcdivider = new double[cfbSpan];
                    double e = 1.0;
                    double t = 1.0;
                    
                    // Even and odd indexes form two separate chains, and each entry is its mean
                    // scaled by what earlier entries in its chain left over. With even means 0.5
                    // and 0.4, jcdivider[0]=0.5, t becomes 0.5, then jcdivider[2]=0.2 and t
                    // becomes 0.4.
                    for (int ind = 0; ind < cfbSpan; ind++)
                    {
                        if (ind % 2 == 0)
                        {
                            jcdivider[ind] = t * jcMAs[ind];
                            t *= (1.0 - jcdivider[ind]);
                        }
                        else
                        {
                            jcdivider[ind] = e * jcMAs[ind];
                            e *= (1.0 - jcdivider[ind]);
                        }
                    }
                    
                    double hi = 0.0;
                    double lo = 0.0;
                    // The result is a mean of the depths weighted by the squared chain entries.
                    // Weights 0.5 at depth 2 and 0.2 at depth 4 give hi=0.66, lo=0.29 and a value
                    // of about 2.28. If every weight is 0, the result is 0.
                    for (int ind = 0; ind < cfbSpan; ind++)
                    {
                        hi += jcdivider[ind] * jcdivider[ind] * depth[ind];
                        lo += jcdivider[ind] * jcdivider[ind];
                    }
                    
                    uniSigRaw = lo == 0 ? 0.0 : hi / lo;
                }
                unisig.Add(uniSigRaw);
            }
            
            // Apply JurikFilter twice to unisig (like Pine Script)
            var unisig2 = JurikFilterInternal.Calculate(unisig, cfbJurikSmoothLen, cfbJurikSmoothPhase);
            // The second pass filters the first pass's output with the same length and phase.
            var unisig3 = JurikFilterInternal.Calculate(unisig2, cfbJurikSmoothLen, cfbJurikSmoothPhase);
            
            // Final pass - calculate EMA with variable alpha
            // Store trend direction for each bar
            var trendDirections = new List<double>(count);
            for (int bar = 0; bar < count; bar++)
            {
                double src = prices[bar];
                
                // Compute CFB limit using sliding window over unisig3
                double highest = GetHighest(unisig3, bar, cfbNormalLength);
                double lowest = GetLowest(unisig3, bar, cfbNormalLength);
                double range = highest - lowest;
                // rratio is the position of the current value within the window, from 0 to 1. A
                // flat window, as on bar 0, gives the midpoint 0.5.
                double rratio = range > 0 ? (unisig3[bar] - lowest) / range : 0.5;
                // The period is rounded up to a whole number. With limits 10 and 20, rratio 0.25
                // gives 12.5, which becomes 13, and rratio 0.5 gives 15.
                double cfblimit = (int)Math.Ceiling(cfbShortLimit + rratio * (cfbLongLimit - cfbShortLimit));
                cfbOutputList.Add(cfblimit);
                
                // EMA calculation with variable period (alpha = 2 / (period + 1))
                double jdznema;
                // The first bar seeds the average with the price itself, because there is no
                // earlier value to blend.
                if (bar == 0)
                {
                    jdznema = src;
                }
                else
                {
                    // Alpha varies based on CFB limit
                    double emaAlpha = 2.0 / (cfblimit + 1);
                    // A period of 13 gives alpha 2/14, so a previous value of 100 and a price of
                    // 107 give 101.
                    jdznema = (src - prevEma) * emaAlpha + prevEma;
                }
                
                // Determine trend direction for coloring
                double trendDir;
                if (bar == 0)
                {
                    trendDir = 0; // Neutral on first bar
                }
                else if (jdznema >= prevEma)
                {
                    trendDir = 1; // Up/bullish
                }
                else
                {
                    trendDir = -1; // Down/bearish
                }
                trendDirections.Add(trendDir);
                
                // Store EMA value (only if showLine is enabled)
                if (showLine == 0)
                {
                    jcfbEmaOutput.Add(double.NaN);
                }
                else
                {
                    jcfbEmaOutput.Add(jdznema);
                }
                prevEma = jdznema;
            }
            
            return new Dictionary<string, List<double>>
            {
                { "JCFB_EMA", jcfbEmaOutput },
                { "Trend", trendDirections }
            };
        }
        
        /// <summary>
        /// Measures how far the price at bar has moved from the average of the previous depth
        /// prices, relative to a weighted sum of the bar-to-bar moves in that span. Older moves
        /// carry larger weights, from depth up to 2*depth-1. With depth 2 and prices 10, 11, 13 at
        /// bar 2, lo=3*1+2*2=7 and the sum of previous prices is 21, so the result is |26-21|/7,
        /// about 0.714.
        /// </summary>
        private static double CalculateJCFBAux(
            List<double> prices,
            int bar,
            int depth)
        {
            // This guard keeps bar-depth at 0 or above, so for any bar inside prices the bounds
            // test below holds for every i.
            if (bar < depth) return 0.0;
            
            double hi = 0.0;
            double lo = 0.0;
            double mean = 0.0;
            
            for (int i = depth - 1; i >= 0; i--)
            {
                int barIdx = bar - i;
                int barIdxMinus1 = bar - i - 1;
                
                if (barIdx >= 0 && barIdxMinus1 >= 0 && barIdx < prices.Count && barIdxMinus1 < prices.Count)
                {
                    double price = prices[barIdx];
                    double pricePrev = prices[barIdxMinus1];
                    hi += Math.Abs(price - pricePrev);
                    lo += (depth + i) * Math.Abs(price - pricePrev);
                    mean += pricePrev;
                }
            }
            
            double output = Math.Abs(depth * prices[bar] - mean);
            
            // A flat span makes lo 0, and it scores 0.
            if (lo != 0.0)
            {
                return output / lo;
            }
            
            return 0.0;
        }
        
        /// <summary>
        /// Returns the largest value in the lookback bars ending at currentBar. The window starts
        /// at index 0 when fewer bars exist.
        /// </summary>
        private static double GetHighest(List<double> values, int currentBar, int lookback)
        {
            double maxVal = double.MinValue;
            int start = Math.Max(0, currentBar - lookback + 1);
            for (int i = start; i <= currentBar; i++)
            {
                if (values[i] > maxVal)
                    maxVal = values[i];
            }
            return maxVal;
        }
        
        /// <summary>
        /// This mirrors GetHighest and returns the smallest value in the same window.
        /// </summary>
        private static double GetLowest(List<double> values, int currentBar, int lookback)
        {
            double minVal = double.MaxValue;
            int start = Math.Max(0, currentBar - lookback + 1);
            for (int i = start; i <= currentBar; i++)
            {
                if (values[i] < minVal)
                    minVal = values[i];
            }
            return minVal;
        }
    }
    
    /// <summary>
    /// JurikFilter internal implementation for CFB calculations (Pine Script style).
    /// </summary>
    internal static class JurikFilterInternal
    {
        /// <summary>
        /// A null or empty input yields an empty list. Otherwise the output has one value per
        /// input, and the first value equals the first input.
        /// </summary>
        public static List<double> Calculate(List<double> prices, int length, double phase = 0.0)
        {
            if (prices == null || prices.Count == 0)
            {
                return new List<double>();
            }

            int count = prices.Count;
            var output = new List<double>(count);
            var tRecord = new List<double>();
            
            double hprice = 0.0, lprice = 0.0, del1 = 0.0, del2 = 0.0, del3 = 0.0, del4 = 0.0, det1 = 0.0, jma = 0.0;
            
            // Pre-calculate constants
            double wLengthRaw = 0.5 * (length - 1);
            double sqrtLen = Math.Sqrt(wLengthRaw);
            double logLen = Math.Log(sqrtLen) / Math.Log(2) + 2;
            if (logLen < 0) logLen = 0;
            double ss = sqrtLen * logLen;
            
            double powerExp = logLen - 2;
            if (powerExp < 0.5) powerExp = 0.5;
            
            // With length 10, this gives about 0.669, the base of the adaptive smoothing factor.
            double wLength = 0.45 * (length - 1) / (0.45 * (length - 1) + 2.0);
            // This falls from 1/10 to 1/20 as length goes from 10 to 110, and stays there beyond
            // that range.
            double wPhase = 1.0 / (10.0 + 10.0 * Math.Min(Math.Max(length - 10, 0), 100) / 100.0);
            
            // Phase 0 gives 1.5. Values are clamped so the ratio stays from 0.5 to 2.5.
            double phaseRatio;
            if (phase < -100)
                phaseRatio = 0.5;
            else if (phase > 100)
                phaseRatio = 2.5;
            else
                phaseRatio = 1.5 + phase * 0.01;
            
            // Pre-calculate base for the band adjustment ratio
            double ssAlpha = ss / (ss + 1.0);

            for (int bar = 0; bar < count; bar++)
            {
                double newBar = prices[bar];
                
                // Bar 0 seeds the bands and the smoother with the first value. tRecord gets a 0,
                // so its indexes stay aligned with bars.
                if (bar == 0)
                {
                    // Initialize first values - tRecord starts with 0.0 on bar 0
                    hprice = newBar;
                    lprice = newBar;
                    del3 = newBar;
                    jma = newBar;
                    tRecord.Add(0.0);
                    output.Add(newBar);
                    continue;
                }

                double deltaHigh = newBar - hprice;
                double deltaLow = newBar - lprice;

                // Volatility: larger distance to the upper or lower band
                double tDif = Math.Abs(deltaHigh) > Math.Abs(deltaLow) ? Math.Abs(deltaHigh) : Math.Abs(deltaLow);
                tRecord.Add(tDif);

                // Subtracting the entry from 10 bars back makes del1 telescope: it equals wPhase
                // times the sum of the last 10 tDif values, which is their average when wPhase is
                // 0.1.
                double tRecordClip = bar >= 10 ? tRecord[bar - 10] : 0.0;
                double volty = tDif - tRecordClip;

                del1 = del1 + wPhase * volty;
                // del2 is an EMA of del1 with alpha 2/(max(4*length,30)+1), which is 2/41 for
                // length 10.
                del2 = del2 + 2.0 / (Math.Max(4.0 * length, 30.0) + 1.0) * (del1 - del2);

                double vt = del2 > 0 ? tDif / del2 : 0.0;
                // vt compares the current move with its average, clamped between 1 and
                // logLen^(1/powerExp), about 2.82 for length 10. If del2 is not positive, vt falls
                // to 1.
                vt = Math.Max(1, Math.Min(Math.Pow(logLen, 1.0 / powerExp), vt));

                double powVt = Math.Pow(vt, powerExp);
                // A larger vt raises the exponent on ssAlpha, which is below 1, so the bands are
                // pulled harder toward the price.
                double newRatio = Math.Pow(ssAlpha, Math.Sqrt(powVt));

                // A price beyond a band moves the band onto it. Otherwise the band becomes
                // (1-newRatio)*price + newRatio*band, a decay toward the price.
                hprice = deltaHigh > 0 ? newBar : newBar - newRatio * deltaHigh;
                lprice = deltaLow < 0 ? newBar : newBar - newRatio * deltaLow;

                // A higher vt shrinks powL, so the stages below follow the price faster during
                // large moves.
                double powL = Math.Pow(wLength, powVt);

                double prevDel3 = del3;
                del3 = (1 - powL) * newBar + powL * prevDel3;

                double prevDel4 = del4;
                del4 = (newBar - del3) * (1 - wLength) + wLength * prevDel4;

                // del4 follows the price's distance from del3, and phaseRatio scales it to push
                // the estimate ahead of or behind del3.
                double price = del3 + phaseRatio * del4;

                double prevJma = jma;
                double prevDet1 = det1;
                // det1 carries a smoothed correction from the previous output toward the
                // phase-shifted price. Adding it to the previous output gives the new value.
                det1 = (price - prevJma) * Math.Pow(1 - powL, 2) + Math.Pow(powL, 2) * prevDet1;
                jma = det1 + prevJma;
                output.Add(jma);
            }

            return output;
        }
    }
}
