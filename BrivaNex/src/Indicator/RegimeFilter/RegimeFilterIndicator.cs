/*
 * Scores each bar from 0 to 100 for how trending the market is, and publishes the plot layout that
 * shows that score. Calculate takes the adaptive length and adaptive EMA from
 * CFBCalculatorInternal, then builds a Hull moving average and an ATR with the private helpers. It
 * adds four per-bar parts: up to 40 points for a short adaptive length, 30 for Hull slope measured
 * in ATR units, 20 for how price, EMA and Hull line up, and 10 for how long price has stayed on
 * one side of the EMA. The only state carried from bar to bar is that side-of-EMA streak. The
 * RegimeScore, TrendThreshold and ChopThreshold series that Calculate returns use the same names
 * as the three plots defined here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using BrivaNex.Models;

namespace BrivaNex.Indicator.RegimeFilter
{
    /// <summary>
    /// Market Regime Filter - Objectively identifies TREND vs CHOP conditions
    /// Uses CFB adaptive behavior + Hull MA slope to score market regime
    /// Score > 60 = Trend, Score < 40 = Chop, 40-60 = Neutral
    /// </summary>
    public class RegimeFilterIndicator
    {
        /// <summary>
        /// Builds the metadata the host uses to list, configure and draw the indicator; nothing
        /// here reads prices.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            // The same ten parameter names appear in Parameters, InputTypes and DefaultSettings,
            // and they follow the order of Calculate's arguments, so keep all four in step when
            // changing one.
            var definition = new IndicatorFinalObject("Market Regime Filter")
            {
                Description = "Market Regime Filter - Objectively identifies TREND vs CHOP conditions using CFB adaptive behavior and Hull MA slope. Score > 60 = Trend, < 40 = Chop, 40-60 = Neutral. Removes subjective judgment from regime identification.",
                Category = IndicatorCategory.TrendDirection,
                Creator = "Based on CFB by sample_author, C# implementation",
                Version = "1.0",
                BriefDescription = "Trend vs Chop regime detector"
            };

            // Input options
            definition.CalcOptions = new List<string> { "Close", "High", "Low" };

            // Parameters with defaults
            definition.Parameters = new List<string>
            {
                "CFBNormalLength", "CFBDepth", "CFBSmoothLength", 
                "CFBShortLimit", "CFBLongLimit", "CFBJurikSmoothLen", "CFBJurikSmoothPhase",
                "HullLength", "ATRLength", "SlopeLookback"
            };

            // Input types
            definition.InputTypes = new Dictionary<string, string>
            {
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

            // Default settings
            definition.DefaultSettings = new Dictionary<string, object>
            {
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

            definition.UsesLibrary = false;

            // Plots
            definition.Plots = new List<IndicatorFinalPlot>();

            // Plot 1: Regime Score (0-100) - THE CORE OUTPUT
            var regimeScorePlot = new IndicatorFinalPlot("RegimeScore", 3, 0, "Regime")
            {
                DisplayName = "Regime Score",
                ColorMode = PlotColorMode.ThemeBased,
                ThemeColorIndex = 0
            };
            definition.Plots.Add(regimeScorePlot);

            // Plot 2: Reference Line at 60 (Trend threshold)
            var trendThresholdPlot = new IndicatorFinalPlot("TrendThreshold", 1, 1, "Regime")
            {
                DisplayName = "Trend Line (60)",
                ColorMode = PlotColorMode.Fixed,
                CustomColor = Colors.Green,
                ShowInTooltip = false
            };
            // The two threshold plots only draw the constant 60 and 40 series that Calculate
            // fills, which are the same cut-offs used for the Signal value.
            definition.Plots.Add(trendThresholdPlot);

            // Plot 3: Reference Line at 40 (Chop threshold)
            var chopThresholdPlot = new IndicatorFinalPlot("ChopThreshold", 1, 2, "Regime")
            {
                DisplayName = "Chop Line (40)",
                ColorMode = PlotColorMode.Fixed,
                CustomColor = Colors.Red,
                ShowInTooltip = false
            };
            definition.Plots.Add(chopThresholdPlot);

            return definition;
        }

        /// <summary>
        /// The series built here have one entry per price. highs, lows and both CFB result lists
        /// are indexed up to prices.Count - 1, so each must be at least that long.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> prices,
            List<double> highs,
            List<double> lows,
            int cfbNormalLength,
            int cfbDepth,
            int cfbSmoothLength,
            int cfbShortLimit,
            int cfbLongLimit,
            int cfbJurikSmoothLen,
            double cfbJurikSmoothPhase,
            int hullLength,
            int atrLength,
            int slopeLookback)
        {
            int count = prices.Count;
            
            // Step 1: Calculate CFB components (adaptive length and adaptive EMA)
            var cfbResult = CFBCalculatorInternal.Calculate(
                prices, prices, cfbNormalLength, cfbDepth, cfbSmoothLength,
                cfbShortLimit, cfbLongLimit, cfbJurikSmoothLen, cfbJurikSmoothPhase);
            
            var adaptiveLength = cfbResult.AdaptiveLength;
            var adaptiveEMA = cfbResult.AdaptiveEMA;
            
            // Step 2: Calculate Hull MA
            var hullMA = CalculateHullMA(prices, hullLength);
            
            // Step 3: Calculate ATR for normalization
            var atr = CalculateATR(highs, lows, prices, atrLength);
            
            // Step 4: Calculate component scores
            var regimeScore = new List<double>(count);
            // Signal is returned to callers but has no plot in GetDefinition.
            var signal = new List<double>(count);
            var trendThreshold = new List<double>(count);
            var chopThreshold = new List<double>(count);
            
            // These two values persist across bars. lastSignalSign starts at 0, so the first bar
            // always counts as a cross: its streak becomes 1 and it earns no stability points.
            int priceAboveEMAStreak = 0;
            int lastSignalSign = 0;
            
            for (int i = 0; i < count; i++)
            {
                double score = 0;
                
                // === Component 1: CFB Adaptive Length (Shorter = Trending) ===
                // Scale: 0-40 points
                double lengthScore = 0;
                double currentAdaptiveLength = adaptiveLength[i];
                
                // Lengths within 2 of either limit take the full 40 or 0 points; between them the
                // score falls linearly. With the defaults 8 and 34, an adaptive length of 21 gives
                // 40*(34-21)/26 = 20, a length of 10 or less gives 40, and 32 or more gives 0.
                if (currentAdaptiveLength <= cfbShortLimit + 2)
                {
                    lengthScore = 40; // Strong trend - lowest period adaptation
                }
                else if (currentAdaptiveLength >= cfbLongLimit - 2)
                {
                    lengthScore = 0; // Strong chop - highest period adaptation
                }
                else
                {
                    // Linear interpolation between short and long limits
                    lengthScore = 40 * (cfbLongLimit - currentAdaptiveLength) / (cfbLongLimit - cfbShortLimit);
                }
                
                score += lengthScore;
                
                // === Component 2: Hull MA Slope (Steeper = Trending) ===
                // Scale: 0-30 points
                double slopeScore = 0;
                // The first slopeLookback bars have no earlier Hull value to compare with, so they
                // get no slope points.
                if (i >= slopeLookback)
                {
                    // Only the size of the Hull change counts, so a steep fall scores the same as
                    // a steep rise.
                    double hullSlope = Math.Abs(hullMA[i] - hullMA[i - slopeLookback]);
                    double currentATR = atr[i];
                    
                    // A zero ATR leaves the slope score at 0. Otherwise, with an ATR of 2, a Hull
                    // change of 1.2 beats half the ATR (1.0) and scores 30, while a change of 0.3
                    // clears only the 0.2 tenth and scores 10.
                    if (currentATR > 0)
                    {
                        // Normalize slope by ATR
                        if (hullSlope > currentATR * 0.5)
                        {
                            slopeScore = 30; // Strong slope
                        }
                        else if (hullSlope > currentATR * 0.25)
                        {
                            slopeScore = 20; // Moderate slope
                        }
                        else if (hullSlope > currentATR * 0.1)
                        {
                            slopeScore = 10; // Weak slope
                        }
                        else
                        {
                            slopeScore = 0; // Flat - chop
                        }
                    }
                }
                
                score += slopeScore;
                
                // === Component 3: Spatial Position (Price Relative to MAs) ===
                // Scale: 0-20 points
                double spatialScore = 0;
                // Full alignment means price, EMA and Hull are stacked in order on one side. Price
                // 105, EMA 102 and Hull 100 score 20; price 105, EMA 100 and Hull 102 sit above
                // both lines but are not stacked, so they score 10. Equal values count as the
                // bullish side.
                double price = prices[i];
                double emaValue = adaptiveEMA[i];
                double hull = hullMA[i];
                
                // All aligned (bullish or bearish)
                if ((price >= emaValue && price >= hull && emaValue >= hull) ||
                    (price < emaValue && price < hull && emaValue < hull))
                {
                    spatialScore = 20; // All aligned - trending
                }
                else if ((price >= emaValue && price >= hull) || 
                         (price < emaValue && price < hull))
                {
                    spatialScore = 10; // Partially aligned
                }
                else
                {
                    spatialScore = 0; // Mixed - chop
                }
                
                score += spatialScore;
                
                // === Component 4: Stability (Consistent Signal) ===
                // Scale: 0-10 points
                double stabilityScore = 0;
                // A price exactly on the EMA counts as above it.
                int currentSign = (price >= emaValue) ? 1 : -1;
                
                // The streak counts consecutive bars on one side, including the bar of the cross.
                // The 5th such bar is the first to earn 5 points and the 10th the first to earn
                // 10.
                if (currentSign == lastSignalSign)
                {
                    priceAboveEMAStreak++;
                    if (priceAboveEMAStreak >= 10)
                    {
                        stabilityScore = 10; // Very stable
                    }
                    else if (priceAboveEMAStreak >= 5)
                    {
                        stabilityScore = 5; // Stable
                    }
                }
                else
                {
                    priceAboveEMAStreak = 1;
                    lastSignalSign = currentSign;
                    stabilityScore = 0; // Reset on cross
                }
                
                score += stabilityScore;
                
                // Store results
                regimeScore.Add(score);
                
                // Signal: 1 = Trend, 0 = Neutral, -1 = Chop
                double signalValue = score > 60 ? 1 : (score >= 40 ? 0 : -1);
                // Scores above 60 give 1 (trend), 40 through 60 inclusive give 0, and below 40
                // give -1. The maximum score is 100.
                signal.Add(signalValue);
                
                // Threshold lines (constant reference)
                trendThreshold.Add(60);
                chopThreshold.Add(40);
            }
            
            // The CFB and Hull inputs behind the score are returned as well, so callers can plot
            // them.
            return new Dictionary<string, List<double>>
            {
                { "RegimeScore", regimeScore },
                { "Signal", signal },
                { "TrendThreshold", trendThreshold },
                { "ChopThreshold", chopThreshold },
                { "AdaptiveLength", adaptiveLength },
                { "CFBEMA", adaptiveEMA },
                { "HullMA", hullMA }
            };
        }

        /// <summary>
        /// The Hull average is a WMA over floor(sqrt(length)) of 2*WMA(half length) - WMA(length);
        /// a length of 34 uses 17 and 5. Each WMA passes raw values through during its warm-up, so
        /// the earliest Hull values are partly raw prices. A length of 1 or less returns a copy of
        /// the prices.
        /// </summary>
        private static List<double> CalculateHullMA(List<double> prices, int length)
        {
            if (length <= 1) return new List<double>(prices);

            int halfLength = (int)Math.Floor(length * 0.5);
            int sqrtLength = (int)Math.Floor(Math.Sqrt(length));

            var wma1 = CalculateWMA(prices, halfLength);
            var wma2 = CalculateWMA(prices, length);

            var rawHMA = new List<double>(prices.Count);
            for (int i = 0; i < prices.Count; i++)
            {
                rawHMA.Add(2 * wma1[i] - wma2[i]);
            }

            return CalculateWMA(rawHMA, sqrtLength);
        }

        /// <summary>
        /// The newest bar weighs length and the oldest weighs 1. For length 3 and prices 10, 11, 12
        /// (oldest first), the result is (12*3 + 11*2 + 10*1)/6 = 11.33.
        /// </summary>
        private static List<double> CalculateWMA(List<double> prices, int length)
        {
            var result = new List<double>(prices.Count);
            
            for (int i = 0; i < prices.Count; i++)
            {
                // The first length-1 bars lack a full window, so they pass the input through
                // unchanged.
                if (i < length - 1)
                {
                    result.Add(prices[i]);
                    continue;
                }

                double sum = 0;
                double weightSum = 0;
                
                for (int j = 0; j < length; j++)
                {
                    int idx = i - j;
                    if (idx >= 0)
                    {
                        double weight = length - j;
                        sum += prices[idx] * weight;
                        weightSum += weight;
                    }
                }
                
                // With a length of 0 or less the inner loop never runs, weightSum stays 0, and the
                // input value is returned.
                double wma = weightSum > 0 ? sum / weightSum : prices[i];
                result.Add(wma);
            }
            
            return result;
        }

        private static List<double> CalculateATR(List<double> highs, List<double> lows, 
            List<double> closes, int length)
        {
            var result = new List<double>(closes.Count);
            var trueRanges = new List<double>();
            
            for (int i = 0; i < closes.Count; i++)
            {
                double tr;
                
                // The first bar has no previous close, so its true range is just high minus low.
                if (i == 0)
                {
                    tr = highs[i] - lows[i];
                }
                else
                {
                    double tr1 = highs[i] - lows[i];
                    double tr2 = Math.Abs(highs[i] - closes[i - 1]);
                    double tr3 = Math.Abs(lows[i] - closes[i - 1]);
                    tr = Math.Max(tr1, Math.Max(tr2, tr3));
                }
                
                trueRanges.Add(tr);
                
                // Before the first full window, the raw true range is reported as the ATR.
                if (i < length - 1)
                {
                    result.Add(tr);
                }
                else if (i == length - 1)
                {
                    // First ATR value is SMA
                    double sum = 0;
                    // At index length-1, the ATR is the simple mean of the first length true
                    // ranges.
                    for (int j = 0; j <= i; j++)
                    {
                        sum += trueRanges[j];
                    }
                    result.Add(sum / length);
                }
                else
                {
                    // Wilder's smoothing
                    double prevATR = result[i - 1];
                    // Wilder smoothing: with length 14, a previous ATR of 2.0 and a true range of
                    // 3.4 give (2.0*13 + 3.4)/14 = 2.1.
                    double currentATR = (prevATR * (length - 1) + tr) / length;
                    result.Add(currentATR);
                }
            }
            
            return result;
        }
    }

    /// <summary>
    /// Holds two per-bar series, the adaptive EMA and the adaptive length, each starting as an
    /// empty list.
    /// </summary>
    internal class CFBResultInternal
    {
        public List<double> AdaptiveEMA { get; set; } = new List<double>();
        public List<double> AdaptiveLength { get; set; } = new List<double>();
    }
}
