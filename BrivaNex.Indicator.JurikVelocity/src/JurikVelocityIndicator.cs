/*
 * Defines and computes a smoothed velocity oscillator over a list of prices. GetDefinition
 * describes the settings and two plots, and the plot names match the keys of the dictionary that
 * Calculate returns. For each bar, Calculate subtracts a linearly weighted average of the last
 * length+1 prices from a square-weighted one. It also returns a constant zero series alongside.
 * GetBullColor and GetBearColor turn an integer setting into a palette color and fall back to the
 * first entry when the index is out of range.
 */
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace BrivaNex.Indicator.JurikVelocity
{
    public class JurikVelocityIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            var definition = new IndicatorFinalObject("JC Velocity")
            {
                Description = "JC Velocity (\"smoother moment\") - A smoothed momentum/velocity oscillator using JC weighted calculation scheme. Oscillates around zero with positive values indicating upward momentum and negative values indicating downward momentum.",
                Category = IndicatorCategory.Oscillator,
                PrimaryTag = IndicatorPrimaryTag.Reversal,
                SecondaryTags = IndicatorSecondaryTag.VolatilityIndicators,
                Creator = "sample-author (Pine Script), Converted to C#",
                Version = "1.0",
                BriefDescription = "Smoothed momentum oscillator using weighted velocity"
            };
            // These three names also key InputTypes and DefaultSettings below.
            definition.Parameters = new List<string> { "Length", "BullColor", "BearColor" };
            definition.InputTypes = new Dictionary<string, string>
            {
                { "Length", "Numeric" },
                { "BullColor", "Numeric" },
                { "BearColor", "Numeric" }
            };
            definition.DefaultSettings = new Dictionary<string, object>
            {
                { "Length", 25 },
                { "BullColor", 0 },
                { "BearColor", 0 }
            };
            definition.CalcOptions = new List<string> { "Close" };
            definition.UsesLibrary = false;
            definition.Plots = new List<IndicatorFinalPlot>();

            var velocityColors = new ConditionalColorConfig(0.0, 0.0, Colors.Green, Colors.Red, Colors.Gray);
            // The name "JurikVelocity" matches the key Calculate uses for the oscillator series.
            var velocityPlot = new IndicatorFinalPlot("JurikVelocity", 2.0, velocityColors, "Oscillator");
            velocityPlot.DisplayName = "JC Velocity";
            definition.Plots.Add(velocityPlot);

            // The name "ZeroLine" matches the key Calculate uses for its all-zero series.
            var zeroLinePlot = new IndicatorFinalPlot("ZeroLine", 1.0, 1, "Oscillator");
            zeroLinePlot.DisplayName = "Zero Line";
            zeroLinePlot.ColorMode = PlotColorMode.Custom;
            zeroLinePlot.CustomColor = Colors.Gray;
            zeroLinePlot.ShowInTooltip = false;
            definition.Plots.Add(zeroLinePlot);

            return definition;
        }

        /// <summary>
        /// The trailing comments give the index that GetBullColor expects for each entry.
        /// </summary>
        private static readonly Color[] BullColors = new[]
        {
            Colors.Green,   // 0
            Colors.Blue,    // 1
            Colors.Cyan,    // 2
            Colors.Lime,    // 3
            Colors.Yellow,  // 4
            Colors.White    // 5
        };

        private static readonly Color[] BearColors = new[]
        {
            Colors.Red,        // 0
            Colors.Magenta,    // 1
            Colors.Orange,     // 2
            Colors.DarkRed,    // 3
            Colors.Maroon,     // 4
            Colors.Brown       // 5
        };

        public static Dictionary<string, List<double>> Calculate(List<double> prices, int length, int bullColor, int bearColor)
        {
            int count = prices.Count;
            var jurikVelocity = new List<double>(count);
            var zeroLine = new List<double>(count);

            // Calculate JC Velocity for each bar
            for (int index = 0; index < count; index++)
            {
                // For the first length bars, velocity is NaN and the zero line is still 0, so both
                // lists stay count long and aligned with prices. With length 0 or less, no bar is
                // skipped.
                if (index < length)
                {
                    jurikVelocity.Add(double.NaN);
                    zeroLine.Add(0.0);
                    continue;
                }

                // Calculate weighted values from lag 0 to length (inclusive, so length+1 iterations)
                double sumPrice = 0.0;
                double sumPriceSquared = 0.0;
                double sumWeights = 0.0;
                double sumWeightsSquared = 0.0;

                // Weights fall from length at the current bar to 0 at the oldest bar, so the
                // oldest of the length+1 prices adds nothing. sumPriceSquared holds price times
                // weight squared, not price squared.
                for (int k = 0; k <= length; k++)
                {
                    int lookbackIndex = index - k;
                    if (lookbackIndex >= 0 && lookbackIndex < count)
                    {
                        double weight = length - k;
                        double price = prices[lookbackIndex];

                        sumPrice += price * weight;
                        sumPriceSquared += price * weight * weight;
                        sumWeights += weight;
                        sumWeightsSquared += weight * weight;
                    }
                }

                // Formula: sumPriceSquared/sumWeightsSquared - sumPrice/sumWeights
                double value = 0.0;
                // With length 0, the only weight is 0, so both sums are zero and the value stays
                // 0.
                if (sumWeightsSquared != 0.0 && sumWeights != 0.0)
                {
                    // The square-weighted mean leans harder on recent prices, so the difference is
                    // positive while prices rise. For example, with length 2 and prices 10 then
                    // 13: (4·13+10)/5 = 12.4, minus (2·13+10)/3 = 12, gives 0.4.
                    value = (sumPriceSquared / sumWeightsSquared) - (sumPrice / sumWeights);
                }

                jurikVelocity.Add(value);
                zeroLine.Add(0.0);
            }

            return new Dictionary<string, List<double>>
            {
                { "JurikVelocity", jurikVelocity },
                { "ZeroLine", zeroLine }
            };
        }

        public static Color GetBullColor(int index)
        {
            // Any index below 0 or above 5 gives Green instead of throwing.
            if (index < 0 || index >= BullColors.Length)
                return BullColors[0];
            return BullColors[index];
        }

        public static Color GetBearColor(int index)
        {
            // Any index below 0 or above 5 gives Red, the same fallback as the bull palette.
            if (index < 0 || index >= BearColors.Length)
                return BearColors[0];
            return BearColors[index];
        }
    }
}
