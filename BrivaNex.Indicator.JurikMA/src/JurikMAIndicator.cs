/*
 * Provides the metadata for an adaptive moving-average overlay and the calculation that produces
 * its values from a list of closes. GetDefinition describes the three numeric inputs, their
 * defaults and the single plot. Calculate is stateless: it runs a chain of recursive filters over
 * the closes in order and returns one value per input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Indicator.JurikMA
{
    public class JurikMAIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            // The defaults here (7, 50.0, 2.0) match the length, phase and power arguments that
            // Calculate takes.
            var definition = new IndicatorFinalObject("JC Moving Average")
            {
                Description = "JC Moving Average - A smooth and responsive moving average developed by Mark Jurik",
                Category = IndicatorCategory.TrendIndicator,
                PrimaryTag = IndicatorPrimaryTag.Cycle,
                SecondaryTags = IndicatorSecondaryTag.Directional,
                Creator = "Mark Jurik (Clone implementation)",
                Version = "1.0",
                BriefDescription = "JC Moving Average overlay",
                
                // Indicator-specific fields
                Parameters = new List<string> { "Length", "Phase", "Power" },
                InputTypes = new Dictionary<string, string>
                {
                    { "Length", "Numeric" },
                    { "Phase", "Numeric" },
                    { "Power", "Numeric" }
                },
                DefaultSettings = new Dictionary<string, object>
                {
                    { "Length", 7 },
                    { "Phase", 50.0 },
                    { "Power", 2.0 }
                },
                CalcOptions = new List<string> { "Close" },
                UsesLibrary = false,
                
                Plots = new List<IndicatorFinalPlot>()
            };

            // Add JMA plot
            var jmaPlot = new IndicatorFinalPlot("JMA", 2.0, 0, "Main")
            {
                DisplayName = "JC MA",
                ColorMode = PlotColorMode.PaletteColor,
                ThemeColorIndex = 0
            };
            // Plots starts empty in the initializer, so this single plot is the whole plot list.
            definition.Plots.Add(jmaPlot);

            return definition;
        }

        /// <summary>
        /// Returns a list the same length as closes, or an empty list when closes is empty.
        /// </summary>
        public static List<double> Calculate(List<double> closes, int length, double phase, double power)
        {
            var jmaValues = new List<double>();
            var det0Values = new List<double>();
            var det1Values = new List<double>();
            var det2Values = new List<double>();

            // Convert phase from percentage (-100 to +100)
            double phaseRatio = phase < -100 ? 0.5 : phase > 100 ? 2.5 : (phase / 100.0) + 1.5;

            // Calculate beta
            double sum = 0.45 * (length - 1);
            // With length 7, sum is 2.7 and beta is 2.7 / 4.7, about 0.574. Squaring it with power
            // 2 gives an alpha of about 0.330. Length 1 gives beta 0.
            double beta = sum / (sum + 2);

            // Calculate alpha
            double alpha = Math.Pow(beta, power);

            for (int i = 0; i < closes.Count; i++)
            {
                double close = closes[i];
                
                // Get previous values
                double prevJMA = jmaValues.Count > 0 ? jmaValues[^1] : 0;
                // Every filter state starts at zero, so the first smoothed value is (1 - alpha) *
                // close rather than the close itself.
                double prevDet0 = det0Values.Count > 0 ? det0Values[^1] : 0;
                double prevDet1 = det1Values.Count > 0 ? det1Values[^1] : 0;
                double prevDet2 = det2Values.Count > 0 ? det2Values[^1] : 0;

                // Calculate JMA
                double currentJMA = (1 - alpha) * close + alpha * prevJMA;
                jmaValues.Add(currentJMA);

                // Calculate Det0 (error correction)
                double currentDet0 = (close - currentJMA) * (1 - beta) + beta * prevDet0;
                // Det0 is the beta-smoothed gap between the close and the smoothed value. The next
                // step scales it by phaseRatio.
                det0Values.Add(currentDet0);

                // Calculate Det1 and Det2
                double currentDet1 = (currentJMA + phaseRatio * currentDet0 - prevDet2) * 
                               Math.Pow(1 - alpha, 2) + 
                               Math.Pow(alpha, 2) * prevDet1;
                // Subtracting prevDet2 makes det1 the step that moves the output toward the
                // phase-adjusted target. For length 1, alpha is 0, so det1 is close - prevDet2 and
                // the output equals the close.
                det1Values.Add(currentDet1);

                // Final JMA value
                double currentDet2 = currentDet1 + prevDet2;
                det2Values.Add(currentDet2);
            }

            // Only the det2 series is returned. The other lists exist just to hold the previous
            // values.
            return det2Values;
        }
    }
} 
