/*
 * Adapts RegimeDetectorCore to the IndicatorFinalObject model from BrivaNex.Models. GetDefinition
 * describes the price inputs, parameters, defaults and three plots in the "Regime" pane. Calculate
 * runs a fresh core on the price lists and returns series keyed by the same names as those plots,
 * adding a constant 60 reference series. The two palette lookups turn a numeric colour setting
 * into a WPF colour, falling back to the first entry.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.RegimeDetector
{
    /// <summary>
    /// WPF-integrated Regime Detector Indicator.
    /// Dual line display: Uptrend (0-100%), Downtrend (0-100%)
    /// </summary>
    public class RegimeDetectorIndicator
    {
        // Color palettes
        private static readonly System.Windows.Media.Color[] UptrendColors = new[]
        {
            System.Windows.Media.Colors.Green,      // 0: Green
            System.Windows.Media.Colors.Blue,        // 1: Blue
            System.Windows.Media.Colors.Cyan,        // 2: Cyan
            System.Windows.Media.Colors.Lime,        // 3: Lime
            System.Windows.Media.Colors.Yellow,      // 4: Yellow
            System.Windows.Media.Colors.White,       // 5: White
        };

        /// <summary>
        /// Index 0 of each palette matches the default colour setting of 0 and the plot's default
        /// colour.
        /// </summary>
        private static readonly System.Windows.Media.Color[] DowntrendColors = new[]
        {
            System.Windows.Media.Colors.Red,         // 0: Red
            System.Windows.Media.Colors.Magenta,     // 1: Magenta
            System.Windows.Media.Colors.Orange,      // 2: Orange
            System.Windows.Media.Colors.DarkRed,     // 3: Dark Red
            System.Windows.Media.Colors.Maroon,      // 4: Maroon
            System.Windows.Media.Colors.Brown,       // 5: Brown
        };

        /// <summary>
        /// Get the indicator definition for the library.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var definition = new IndicatorFinalObject("Regime Detector")
            {
                Description = "Dual-line regime detector. Uptrend line = bullish strength, Downtrend line = bearish strength. Uses LinReg, EMA, Donchian, RSI, Breakout conditions.",
                Category = IndicatorCategory.TrendStrength,
                PrimaryTag = IndicatorPrimaryTag.Trend,
                SecondaryTags = IndicatorSecondaryTag.None,
                Creator = "Dual Line Implementation",
                Version = "5.2",
                BriefDescription = "Dual-line trend regime detector"
            };

            // Price inputs listed in the order Calculate takes them: closes, highs, then lows.
            definition.CalcOptions = new List<string> { "Close", "High", "Low" };
            // The colour parameters are numeric, and their default of 0 is index 0 of each
            // palette.
            definition.Parameters = new List<string> { "LookbackBars", "UptrendColor", "DowntrendColor" };

            // Input types
            definition.InputTypes = new Dictionary<string, string>
            {
                { "LookbackBars", "Numeric" },
                { "UptrendColor", "Numeric" },
                { "DowntrendColor", "Numeric" }
            };

            // Default settings
            definition.DefaultSettings = new Dictionary<string, object>
            {
                { "LookbackBars", 20 },
                { "UptrendColor", 0 },    // Green
                { "DowntrendColor", 0 }   // Red
            };

            definition.UsesLibrary = false;
            definition.Plots = new List<IndicatorFinalPlot>();

            // Uptrend plot (0-100 scale)
            var uptrendPlot = new IndicatorFinalPlot("Uptrend", 2, 0, "Regime");
            uptrendPlot.DisplayName = "Uptrend";
            uptrendPlot.ColorMode = PlotColorMode.Custom;
            // Green and Red are the defaults; the chart recolours them from UptrendColor and
            // DowntrendColor.
            uptrendPlot.CustomColor = System.Windows.Media.Colors.Green;
            definition.Plots.Add(uptrendPlot);

            // Downtrend plot (0-100 scale)
            var downtrendPlot = new IndicatorFinalPlot("Downtrend", 2, 1, "Regime");
            downtrendPlot.DisplayName = "Downtrend";
            downtrendPlot.ColorMode = PlotColorMode.Custom;
            downtrendPlot.CustomColor = System.Windows.Media.Colors.Red;
            definition.Plots.Add(downtrendPlot);

            // Mid line (60) reference
            var midLinePlot = new IndicatorFinalPlot("MidLine", 1, 2, "Regime");
            // On the score scale, 60 means three of the five tests pass.
            midLinePlot.DisplayName = "Reference (60)";
            midLinePlot.ColorMode = PlotColorMode.Custom;
            midLinePlot.CustomColor = System.Windows.Media.Colors.Gray;
            midLinePlot.ShowInTooltip = false;
            definition.Plots.Add(midLinePlot);

            return definition;
        }

        /// <summary>
        /// Calculate dual-line regime detector.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(List<double> closes, List<double> highs, List<double> lows, 
            int lookbackBars, int uptrendColor, int downtrendColor)
        {
            // Every output series has one entry per close, the same length as the core's score
            // arrays.
            int barCount = closes.Count;
            
            // A new core is built on each call, so no scores carry over between calculations.
            var core = new RegimeDetectorCore(lookbackBars);
            core.Calculate(closes, highs, lows);

            // Get scores
            var uptrendScores = core.GetAllUptrendScores();
            var downtrendScores = core.GetAllDowntrendScores();

            // Mid line (60) for reference
            var midLine = new List<double>(barCount);
            for (int i = 0; i < barCount; i++)
            {
                midLine.Add(60.0);
            }

            // Keys match the plot names declared in GetDefinition.
            return new Dictionary<string, List<double>>
            {
                { "Uptrend", uptrendScores },
                { "Downtrend", downtrendScores },
                { "MidLine", midLine }
            };
        }

        /// <summary>
        /// Get uptrend color from index.
        /// </summary>
        public static System.Windows.Media.Color GetUptrendColor(int index)
        {
            // Any index outside 0 to 5 falls back to Green.
            if (index < 0 || index >= UptrendColors.Length)
                return UptrendColors[0];
            return UptrendColors[index];
        }

        /// <summary>
        /// Get downtrend color from index.
        /// </summary>
        public static System.Windows.Media.Color GetDowntrendColor(int index)
        {
            // Any index outside 0 to 5 falls back to Red.
            if (index < 0 || index >= DowntrendColors.Length)
                return DowntrendColors[0];
            return DowntrendColors[index];
        }
    }
}
