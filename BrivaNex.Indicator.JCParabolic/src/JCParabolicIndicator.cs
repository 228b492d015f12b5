/*
 * Builds a trend-following overlay from bar highs, lows and closes. GetDefinition describes the
 * indicator's parameters, defaults, single plot and one signal preset. Calculate runs JurikFilter
 * separately over highs and lows, then at each bar picks the smoothed low, the smoothed high, or
 * the previous level, depending on whether the close crossed the prior bar's smoothed high or low.
 * It returns that level, or NaN when the line is hidden, together with a +1/-1/0 trend series.
 * Calculate indexes lows and closes by the count of highs, so all three lists need at least that
 * many items.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.JCParabolic
{
    /// <summary>
    /// Only static members, so no state survives between Calculate calls.
    /// </summary>
    public class JCParabolicIndicator
    {
        // Returns the indicator definition
        public static IndicatorFinalObject GetDefinition()
        {
            var def = new IndicatorFinalObject("JC Parabolic")
            {
                Description = "Jurik-Filtered Gann HiLo Activator (JFGHLA) - A trend-following overlay that applies Jurik smoothing to high/low prices and switches between them based on price crossovers. Acts as a dynamic support/resistance and trend direction indicator.",
                Category = IndicatorCategory.Trend,
                PrimaryTag = IndicatorPrimaryTag.LaguerreFamily,
                SecondaryTags = IndicatorSecondaryTag.FIR,
                Creator = "scriptauthor (Pine Script), Plugin by BrivaNex",
                Version = "1.0",
                BriefDescription = "Jurik-smoothed Gann HiLo Activator overlay",
                CalcOptions = new List<string> { "High", "Low", "Close" },
                Parameters = new List<string> { "Length", "Phase", "ShowLine", "ColorBars", "BullColor", "BearColor" },
                InputTypes = new Dictionary<string, string>
                {
                    { "Length", "Numeric" },
                    { "Phase", "Numeric" },
                    { "ShowLine", "Numeric" },
                    { "ColorBars", "Numeric" },
                    { "BullColor", "Numeric" },
                    { "BearColor", "Numeric" }
                },
                DefaultSettings = new Dictionary<string, object>
                {
                    { "Length", 10 },
                    { "Phase", 0.0 },
                    { "ShowLine", 1 },
                    { "ColorBars", 1 },
                    { "BullColor", 0 },
                    { "BearColor", 0 }
                },
                UsesLibrary = false,
                Plots = new List<IndicatorFinalPlot>()
            };

            // The JFGHLA plot (the main output)
            var jfghla = new IndicatorFinalPlot("JFGHLA", 2.0, 0, "Main")
            {
                DisplayName = "JC Parabolic",
                ColorMode = PlotColorMode.Single,
                ThemeColorIndex = 0
            };
            // The plot name matches the "JFGHLA" key that Calculate returns; the "Trend" series it
            // also returns has no plot here.
            def.Plots.Add(jfghla);

            // Signal method presets
            def.SignalMethodPresets = new List<SignalMethodPreset>
            {
                new SignalMethodPreset
                {
                    // ShowLine is pinned to 1 because Calculate fills JFGHLA with NaN when it is
                    // 0, which would leave the main series empty.
                    PresetKey = "JCParabolic_Direction",
                    StyleHint = "Trend",
                    Direction = SignalDirection.Both,
                    MainSeriesPlot = "JFGHLA",
                    Tunables = new List<MethodParamMeta>
                    {
                        new MethodParamMeta("Length", 5, 55, 1),
                        new MethodParamMeta("Phase", -50, 50, 25)
                    },
                    Fixed = new Dictionary<string, object>
                    {
                        { "ShowLine", 1 },
                        { "ColorBars", 0 },
                        { "BullColor", 0 },
                        { "BearColor", 0 }
                    },
                    RuleNames = new[] { "Direction" }
                }
            };

            return def;
        }

        // Calculation method
        public static Dictionary<string, List<double>> Calculate(
            List<double> highs, 
            List<double> lows, 
            List<double> closes, 
            int length,
            double phase,
            int showLine,
            int colorBars,
            int bullColor,
            int bearColor)
        {
            // The bar count comes from highs alone; lows and closes are read with the same
            // indexes.
            int n = highs.Count;
            // Both lists get exactly one value per bar, so their length is n.
            var jfghlaValues = new List<double>(n);
            var trendValues = new List<double>(n);

            // Apply Jurik filter to high and low prices
            var jfghlaHigh = JurikFilter(highs, length, phase);
            // Highs and lows use the same length and phase, so the two smoothed series stay
            // comparable bar by bar.
            var jfghlaLow = JurikFilter(lows, length, phase);

            // Calculate the JFGHLA (Gann HiLo Activator with Jurik smoothing)
            double hlcAvg = 0.0;

            for (int i = 0; i < n; i++)
            {
                var currentClose = closes[i];
                // A close above the previous smoothed high switches to the smoothed low, and a
                // close below the previous smoothed low switches to the smoothed high; otherwise
                // the last level is kept. For example, a close of 105 against a prior smoothed
                // high of 104 selects this bar's smoothed low. The first bar starts on the
                // smoothed low.
                var jfghlav1 = i == 0 ? 
                    jfghlaLow[i] : 
                    (currentClose > jfghlaHigh[i - 1] ? 
                        jfghlaLow[i] : 
                        (currentClose < jfghlaLow[i - 1] ? 
                            jfghlaHigh[i] : 
                            hlcAvg));

                // Carries the chosen level into the next bar, where it is reused when the close
                // stays between the bands.
                hlcAvg = jfghlav1;

                // Determine trend direction
                double trend;
                // Trend compares the close with the level just chosen, and an exact tie gives 0.
                if (currentClose > jfghlav1)
                    trend = 1.0;
                else if (currentClose < jfghlav1)
                    trend = -1.0;
                else
                    trend = 0.0;

                // Trend is recorded whether or not the line is shown.
                trendValues.Add(trend);

                // Output value (only if showLine is enabled)
                if (showLine == 0)
                {
                    jfghlaValues.Add(double.NaN);
                }
                else
                {
                    jfghlaValues.Add(jfghlav1);
                }
            }

            return new Dictionary<string, List<double>>
            {
                { "JFGHLA", jfghlaValues },
                { "Trend", trendValues }
            };
        }

        // Jurik Filter - Advanced low-pass smoothing with adaptive parameters
        private static List<double> JurikFilter(List<double> prices, int length, double phase)
        {
            // Returns an empty list when there is no data; with n at 0, Calculate's loop then
            // never reads it.
            if (prices == null || prices.Count == 0)
                return new List<double>();

            int n = prices.Count;
            var output = new List<double>(n);
            var avgChangesList = new List<double>();

            // Jurik-specific state variables
            double avgChangePrev = 0.0;
            double avgChange = 0.0;
            double changeRatioPrev = 0.0;
            double paramB = 0.0;
            double prevMaL = 0.0;
            double prevOutput = 0.0;
            double prevMaP = 0.0;
            double prevC2 = 0.0;

            // Calculate Jurik constants
            double power = Math.Max(Math.Log(Math.Sqrt(0.5 * (length - 1))) / Math.Log(2.0) + 2.0, 0.0);
            // With length 10: sqrt(4.5) is about 2.121, power is about 3.085 and vPA is about
            // 6.54. Length 1 drives the log to negative infinity, so power clamps to 0.
            double vPA = Math.Sqrt(0.5 * (length - 1)) * power;
            double power1 = Math.Max(power - 2.0, 0.5);
            // beta is about 0.669 for length 10 and 0 for length 1.
            double beta = 0.45 * (length - 1) / (0.45 * (length - 1) + 2.0);
            // mod1 falls from 1/10 at length 10 or less to 1/20 at length 110 or more, linearly in
            // between.
            double mod1 = 1.0 / (10.0 + 10.0 * Math.Min(Math.Max(length - 10, 0), 100) / 100.0);
            // Phase is clamped to ±100, which maps to a multiplier between 0.5 and 2.5, with 1.5
            // at phase 0.
            double phaserRatio = phase < -100 ? 0.5 : (phase > 100 ? 2.5 : 1.5 + phase * 0.01);
            double ratio = vPA / (vPA + 1.0);

            for (int i = 0; i < n; i++)
            {
                double src = prices[i];

                // The first bar seeds both bands and every smoother with the price and is output
                // unchanged.
                if (i == 0)
                {
                    // Initialize state variables for first bar
                    paramB = src;
                    changeRatioPrev = src;
                    prevMaL = src;
                    prevOutput = src;
                    prevMaP = 0.0;
                    prevC2 = 0.0;

                    avgChangesList.Add(0.0);
                    output.Add(src);
                }
                else
                {
                    double price = src;
                    double prevPrice = paramB;
                    double prevPriceLower = changeRatioPrev;

                    // Calculate price change
                    double priceDiff = price - prevPrice;
                    double priceDiffReversed = price - prevPriceLower;
                    double maxChangeAbs = Math.Abs(priceDiff);
                    double maxChangeNeg = Math.Abs(priceDiffReversed);
                    // The change is the larger distance from price to the upper band (paramB) or
                    // the lower band (changeRatioPrev).
                    double change = maxChangeAbs > maxChangeNeg ? maxChangeAbs : maxChangeNeg;

                    // Stored by bar index, so entry i-10 is the change from ten bars ago. Entry 0
                    // is 0, and before bar 10 nothing is subtracted, so avgChange behaves as a
                    // ten-bar sum scaled by mod1, which is a ten-bar mean when mod1 is 0.1.
                    avgChangesList.Add(change);

                    // Get historical change value (bar 10 ago)
                    double changeLagged = i >= 10 ? avgChangesList[i - 10] : 0.0;
                    
                    // Calculate average change using exponential smoothing
                    avgChange += mod1 * (change - changeLagged);
                    double avgChangeDiff = avgChange - avgChangePrev;
                    // Exponentially smooths avgChange with alpha 2/(max(4·length, 30)+1), which is
                    // 2/41 for length 10 and 2/31 for length 5 or less.
                    avgChangePrev = avgChangePrev + 2.0 / (Math.Max(4.0 * length, 30.0) + 1.0) * avgChangeDiff;

                    // Calculate change ratio
                    double changeRatio = avgChangePrev > 0 ? change / avgChangePrev : 0.0;
                    // Clamps the ratio to between 1 and power^(1/power1), about 1 to 2.82 for
                    // length 10. While avgChangePrev is still 0, the ratio is forced to 1.
                    changeRatio = Math.Max(1.0, Math.Min(Math.Pow(power, 1.0 / power1), changeRatio));

                    // Calculate power correction
                    double powerCorrection = Math.Pow(changeRatio, power1);

                    // Calculate ratio correction
                    double ratioCorrection = Math.Pow(ratio, Math.Sqrt(powerCorrection));

                    // Update jump value
                    paramB = priceDiff > 0 ? src : src - ratioCorrection * priceDiff;
                    // Each band snaps to the price when the price breaks through it and otherwise
                    // decays toward the price by ratioCorrection. Higher volatility lowers
                    // ratioCorrection and speeds that decay.
                    changeRatioPrev = priceDiffReversed < 0 ? src : src - ratioCorrection * priceDiffReversed;

                    // Calculate term factor
                    double termFactor = Math.Pow(beta, powerCorrection);

                    // Calculate prevMaL
                    double prevMaLPreviousValue = prevMaL;
                    // This is an adaptive EMA whose weight on the old value is
                    // beta^powerCorrection. At a change ratio of 1 and length 10, that weight is
                    // about 0.669; bigger changes shrink it and make the filter follow price
                    // faster.
                    prevMaL = (1 - termFactor) * src + termFactor * prevMaLPreviousValue;

                    // Calculate prevMaP
                    double prevMaPPreviousValue = prevMaP;
                    // Smooths the gap between price and prevMaL with a fixed beta. The next line
                    // adds it back, scaled by the phase multiplier, to lead or lag the result.
                    prevMaP = (src - prevMaL) * (1 - beta) + beta * prevMaPPreviousValue;

                    // Calculate outputValue
                    double outputValue = prevMaL + phaserRatio * prevMaP;

                    // Calculate prevC2 and prevC1
                    double prevOutputValue = prevOutput;
                    // Smooths the step from the previous output using weights (1-termFactor)² and
                    // termFactor², and adding that to the previous output gives this bar's value.
                    prevC2 = (outputValue - prevOutputValue) * Math.Pow(1 - termFactor, 2) + Math.Pow(termFactor, 2) * prevC2;
                    double prevC1 = prevC2 + prevOutputValue;

                    // The result becomes the base for the next bar's step.
                    prevOutput = prevC1;
                    output.Add(prevC1);
                }
            }

            // The output holds one value per input price.
            return output;
        }
    }
}
