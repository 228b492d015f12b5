using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Indicator.RegimeFilter
{
    /// <summary>
    /// Market Regime Filter Indicator
    /// 
    /// Purpose: Objectively identifies TREND vs CHOP conditions using CFB (Composite Fractal Behavior)
    /// This removes subjective judgment from regime identification.
    /// 
    /// Core Logic: Combines CFB adaptive behavior with Hull MA slope to create a regime score (0-100)
    /// - Score > 60 = Trend regime (green zone)
    /// - Score &lt; 40 = Chop regime (red zone)
    /// - Score 40-60 = Neutral/transition (gray zone)
    /// 
    /// Components:
    /// - CFB (Composite Fractal Behavior) adaptive length and adaptive EMA
    /// - Hull Moving Average
    /// - ATR for volatility assessment
    /// </summary>
    public class RegimeFilterIndicator
    {
        /// <summary>
        /// Builds the metadata the host uses to list and configure this indicator. The names in
        /// Parameters are also the keys of InputTypes and DefaultSettings, so the three must be
        /// kept in step.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var def = new IndicatorFinalObject("Market Regime Filter")
            {
                Description = "Market Regime Filter - Objectively identifies TREND vs CHOP conditions using CFB adaptive behavior and Hull MA slope. Score > 60 = Trend, < 40 = Chop, 40-60 = Neutral. Removes subjective judgment from regime identification.",
                Category = IndicatorCategory.Indicator,
                PrimaryTag = IndicatorPrimaryTag.Trend,
                SecondaryTags = IndicatorSecondaryTag.None,
                Creator = "Based on CFB by chartsmith, C# implementation",
                Version = "1.0",
                BriefDescription = "Trend vs Chop regime detector"
            };
            
            // Calculation source options
            def.CalcOptions = new List<string> { "Close", "High", "Low" };
            
            // Parameters - CFB uses specific ranges typical for this indicator
            def.Parameters = new List<string> {
                "CFBNormalLength", "CFBDepth", "CFBSmoothLength",
                "CFBShortLimit", "CFBLongLimit", "CFBJurikSmoothLen", "CFBJurikSmoothPhase",
                "HullLength", "ATRLength", "SlopeLookback"
            };
            
            // Input types - CFB parameters
            def.InputTypes = new Dictionary<string, string> {
                { "CFBNormalLength", "Numeric" },
                { "CFBDepth", "Numeric" },
                { "CFBSmoothLength", "Numeric" },
                { "CFBShortLimit", "Numeric" },
                { "CFBLongLimit", "Numeric" },
                { "CFBJurikSmoothLen", "Numeric" },
                { "CFBJurikSmoothPhase", "Numeric" },
                { "HullLength", "Numeric" },
                { "ATRLength", "Numeric" },
                { "SlopeLookback", "Numeric" }
            };
            
            // Default settings based on CFB typical values
            def.DefaultSettings = new Dictionary<string, object> {
                { "CFBNormalLength", 50 },
                { "CFBDepth", 10 },
                { "CFBSmoothLength", 8 },
                { "CFBShortLimit", 8 },
                { "CFBLongLimit", 34 },
                { "CFBJurikSmoothLen", 21 },
                { "CFBJurikSmoothPhase", 0.0 },
                { "HullLength", 34 },
                { "ATRLength", 14 },
                { "SlopeLookback", 5 }
            };
            
            def.UsesLibrary = false;
            
            // Plots: Regime Score as primary, with reference lines
            def.Plots = new List<IndicatorFinalPlot>();
            
            // The plot names RegimeScore, TrendThreshold and ChopThreshold are also keys in the
            // dictionary Calculate returns, so renaming one side alone breaks the match.
            var scorePlot = new IndicatorFinalPlot("RegimeScore", 3.0, 0, "Regime");
            scorePlot.DisplayName = "Regime Score";
            scorePlot.ColorMode = PlotColorMode.Directional;
            scorePlot.ThemeColorIndex = 0;  // Uses first theme color as base
            def.Plots.Add(scorePlot);
            
            // Reference lines for regime thresholds
            var trendLine = new IndicatorFinalPlot("TrendThreshold", 1.0, 1, "Regime");
            trendLine.DisplayName = "Trend Line (60)";
            trendLine.ColorMode = PlotColorMode.Custom;
            trendLine.CustomColor = System.Windows.Media.Colors.Green;
            trendLine.ShowInTooltip = false;
            def.Plots.Add(trendLine);
            
            var chopLine = new IndicatorFinalPlot("ChopThreshold", 1.0, 2, "Regime");
            chopLine.DisplayName = "Chop Line (40)";
            chopLine.ColorMode = PlotColorMode.Custom;
            chopLine.CustomColor = System.Windows.Media.Colors.Red;
            chopLine.ShowInTooltip = false;
            def.Plots.Add(chopLine);
            
            return def;
        }
        
        /// <summary>
        /// All input lists are indexed by the same bar, and highs and lows must be at least as long
        /// as prices. Every returned series has prices.Count entries, and an empty prices list
        /// yields empty series.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> prices, 
            List<double> highs, 
            List<double> lows,
            int cfbNormalLength, int cfbDepth, int cfbSmoothLength,
            int cfbShortLimit, int cfbLongLimit, int cfbJurikSmoothLen, double cfbJurikSmoothPhase,
            int hullLength, int atrLength, int slopeLookback)
        {
            int count = prices.Count;
            
            // Calculate CFB (Composite Fractal Behavior)
            var cfbResult = CFBCalculatorInternal.Calculate(
                prices, prices, cfbNormalLength, cfbDepth, cfbSmoothLength,
                cfbShortLimit, cfbLongLimit, cfbJurikSmoothLen, cfbJurikSmoothPhase);
            
            // Each adaptive length is the ceiling of a point between cfbShortLimit and
            // cfbLongLimit, so it is a whole number within those limits.
            var adaptiveLength = cfbResult.AdaptiveLength;
            var cfbEMA = cfbResult.AdaptiveEMA;  // The adaptive EMA from CFB
            
            // Calculate Hull MA
            List<double> hullMA = CalculateHullMA(prices, hullLength);
            
            // Calculate ATR for volatility
            List<double> atr = CalculateATR(highs, lows, prices, atrLength);
            
            // Calculate momentum/slope of Hull MA
            var hullSlope = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                // The first slopeLookback bars have no earlier Hull value to compare against, so
                // their slope is 0 and Factor 2 also skips them.
                if (i < slopeLookback)
                {
                    hullSlope.Add(0.0);
                }
                else
                {
                    double current = hullMA[i];
                    // With slopeLookback 5, bar 12 compares hullMA[12] with hullMA[7]. The
                    // difference is in price units, which is why Factor 2 measures it against ATR
                    // rather than a fixed number.
                    double past = hullMA[i - slopeLookback];
                    hullSlope.Add(current - past);
                }
            }
            
            // Calculate Regime Score (0-100)
            var regimeScore = new List<double>(count);
            var signal = new List<double>(count);  // 1 = Trend, 0 = Neutral, -1 = Chop
            var trendThreshold = new List<double>(count);
            var chopThreshold = new List<double>(count);
            
            int persistenceCount = 0;      // Consecutive bars on the same side of the CFB EMA
            int persistenceDirection = 0;  // 1 = at or above, -1 = below
            
            for (int i = 0; i < count; i++)
            {
                // Factor 1: CFB Adaptive Behavior (0-40 points)
                // Low adaptive length = trend points
                // High adaptive length = no trend points
                double cfbScore = 0.0;
                double currentCFBLength = adaptiveLength[i];
                // With the defaults 8 and 34, a length of 10 or less scores 40 and a length of 32
                // or more scores 0. In between the score is linear, so 21 gives 40*13/26 = 20. The
                // bands are not continuous: 11 gives about 35.4, and 31 gives about 4.6 before the
                // score drops to 0.
                if (currentCFBLength <= cfbShortLimit + 2)
                {
                    // Very low length
                    cfbScore = 40;
                }
                else if (currentCFBLength >= cfbLongLimit - 2)
                {
                    // Very high length
                    cfbScore = 0;  // 0 points for trend
                }
                else
                {
                    // Scale between limits
                    cfbScore = 40.0 * (cfbLongLimit - currentCFBLength) / (cfbLongLimit - cfbShortLimit);
                }
                
                // Factor 2: Hull MA Slope (0-30 points)
                // Steep slope = trend, flat slope = chop
                double slopeValue = Math.Abs(hullSlope[i]);
                double slopeScore = 0.0;
                // The slope only scores after the lookback and while ATR is positive, so a run of
                // bars with zero range scores 0 here. For example, with ATR 2.0 a slope of 1.2
                // exceeds 1.0 and scores 30, while 0.6 exceeds 0.5 and scores 20.
                if (i >= slopeLookback)
                {
                    double atrValue = atr[i];
                    if (atrValue > 0)
                    {
                        // Compare slope with fractions of ATR
                        if (slopeValue > atrValue * 0.5)  // Steep slope
                            slopeScore = 30;
                        else if (slopeValue > atrValue * 0.25)
                            slopeScore = 20;
                        else if (slopeValue > atrValue * 0.1)
                            slopeScore = 10;
                        else
                            slopeScore = 0;  // Flat slope
                    }
                }
                
                // Factor 3: CFB EMA vs Hull MA Alignment (0-20 points)
                // When CFB (adaptive) and Hull agree on direction = trend
                double alignmentScore = 0.0;
                double currentPrice = prices[i];
                double cfbValue = cfbEMA[i];
                double hullValue = hullMA[i];
                
                // Check if price is above both (bullish trend) or below both (bearish trend)
                bool cfbBullish = currentPrice >= cfbValue;
                bool hullBullish = currentPrice >= hullValue;
                
                // Strong alignment needs price on the same side of both averages and the two
                // averages ordered the same way. With price 105, CFB 103 and Hull 101 the bar
                // scores 20. With CFB 100 and Hull 102 it scores only 10.
                if ((cfbBullish && hullBullish && cfbValue >= hullValue) ||
                    (!cfbBullish && !hullBullish && cfbValue < hullValue))
                {
                    alignmentScore = 20;  // Strong alignment
                }
                else if ((cfbBullish && hullBullish) || (!cfbBullish && !hullBullish))
                {
                    alignmentScore = 10;  // Partial alignment
                }
                else
                {
                    alignmentScore = 0;  // Divergence
                }
                
                // Factor 4: Momentum Persistence (0-10 points)
                // Count consecutive bars with price on the same side of the CFB EMA
                if (cfbBullish)
                {
                    // Crossing to the other side restarts the count at 1. A price exactly equal to
                    // the CFB EMA counts as above, since cfbBullish uses >=.
                    persistenceCount = persistenceDirection == 1 ? persistenceCount + 1 : 1;
                    persistenceDirection = 1;
                }
                else
                {
                    persistenceCount = persistenceDirection == -1 ? persistenceCount + 1 : 1;
                    persistenceDirection = -1;
                }
                
                // Consistent persistence = trend
                double persistenceScore = 0.0;
                // A run of 5 to 9 bars scores 5, and a run of 10 or more scores 10.
                if (persistenceCount >= 10)
                    persistenceScore = 10;
                else if (persistenceCount >= 5)
                    persistenceScore = 5;
                
                // Calculate total regime score (0-100)
                double totalScore = cfbScore + slopeScore + alignmentScore + persistenceScore;
                // The four factors together lie between 0 and 40+30+20+10 = 100.
                regimeScore.Add(totalScore);
                
                // Determine signal
                double sig = (totalScore > 60) ? 1 : (totalScore >= 40) ? 0 : -1;
                // A score of exactly 60 or exactly 40 is Neutral (0), because only the trend test
                // is strict.
                signal.Add(sig);
                
                // Threshold lines for visual reference
                trendThreshold.Add(60.0);
                // Constant series make the threshold plots line up bar for bar with the score.
                chopThreshold.Add(40.0);
            }
            
            // RegimeScore, TrendThreshold and ChopThreshold must match the plot names in
            // GetDefinition.
            return new Dictionary<string, List<double>> {
                { "RegimeScore", regimeScore },
                { "Signal", signal },
                { "TrendThreshold", trendThreshold },
                { "ChopThreshold", chopThreshold },
                { "AdaptiveLength", adaptiveLength },
                { "CFBEMA", cfbEMA },
                { "HullMA", hullMA }
            };
        }
        
        /// <summary>
        /// Calculates Hull Moving Average.
        /// Hull MA = WMA(2 * WMA(price, floor(length/2)) - WMA(price, length), floor(sqrt(length)))
        /// </summary>
        private static List<double> CalculateHullMA(List<double> prices, int length)
        {
            // A length of 1 or less, including zero and negatives, returns a copy of prices
            // unchanged.
            if (length <= 1)
                return new List<double>(prices);
            
            // For length 34 this gives a half length of 17 and a final smoothing length of 5.
            int halfLength = (int)Math.Floor(length * 0.5);
            int sqrtLength = (int)Math.Floor(Math.Sqrt(length));
            
            // Calculate WMA(halfLength)
            var wma2 = CalculateWMA(prices, halfLength);
            
            // Calculate WMA(length)
            var wmaLength = CalculateWMA(prices, length);
            
            // Calculate (2 * WMA(half) - WMA(length))
            var rawHull = new List<double>(prices.Count);
            for (int i = 0; i < prices.Count; i++)
            {
                rawHull.Add(2.0 * wma2[i] - wmaLength[i]);
            }
            
            // Final smoothing with WMA(sqrtLength)
            return CalculateWMA(rawHull, sqrtLength);
        }
        
        /// <summary>
        /// Calculates Weighted Moving Average.
        /// </summary>
        private static List<double> CalculateWMA(List<double> prices, int length)
        {
            var wma = new List<double>(prices.Count);
            
            for (int i = 0; i < prices.Count; i++)
            {
                // Bars before a full window pass the raw value through, so early Hull values track
                // price. Once the window is full the newest bar weighs length and the oldest 1;
                // for length 3 the result is (3*p[i] + 2*p[i-1] + p[i-2]) / 6.
                if (i < length - 1)
                {
                    wma.Add(prices[i]);
                }
                else
                {
                    double weightedSum = 0.0;
                    double weightSum = 0.0;
                    
                    for (int j = 0; j < length; j++)
                    {
                        int barIndex = i - j;
                        if (barIndex >= 0)
                        {
                            double weight = length - j;
                            weightedSum += prices[barIndex] * weight;
                            weightSum += weight;
                        }
                    }
                    
                    double wmaValue = weightSum > 0 ? weightedSum / weightSum : prices[i];
                    wma.Add(wmaValue);
                }
            }
            
            return wma;
        }
        
        /// <summary>
        /// Calculates Average True Range (ATR).
        /// Seeded with the SMA of True Range, then smoothed with Wilder's method.
        /// True Range = max(high - low, abs(high - previous close), abs(low - previous close))
        /// </summary>
        private static List<double> CalculateATR(List<double> highs, List<double> lows, List<double> closes, int length)
        {
            var atr = new List<double>(closes.Count);
            var trueRange = new List<double>();
            
            for (int i = 0; i < closes.Count; i++)
            {
                // Calculate True Range
                double tr;
                // The first bar has no previous close, so its true range is high minus low only.
                if (i == 0)
                {
                    tr = highs[i] - lows[i];
                }
                else
                {
                    double hl = highs[i] - lows[i];
                    double hc = Math.Abs(highs[i] - closes[i - 1]);
                    double lc = Math.Abs(lows[i] - closes[i - 1]);
                    tr = Math.Max(hl, Math.Max(hc, lc));
                }
                
                trueRange.Add(tr);
                
                // Calculate ATR
                if (i < length - 1)
                {
                    // Until the window fills, each ATR value is simply that bar's true range.
                    atr.Add(tr);
                }
                else if (i == length - 1)
                {
                    // Seed with SMA of True Range
                    double sum = 0.0;
                    for (int j = 0; j <= i; j++)
                    {
                        sum += trueRange[j];
                    }
                    // At bar length-1 the seed is the mean of the first length true ranges.
                    atr.Add(sum / length);
                }
                else
                {
                    // Wilder's smoothing (RMA)
                    double value = ((atr[i - 1] * (length - 1)) + tr) / length;
                    // For length 14, a previous ATR of 2.0 and a true range of 3.0 give (2.0*13 +
                    // 3.0) / 14 ≈ 2.071.
                    atr.Add(value);
                }
            }
            
            return atr;
        }
    }
}
