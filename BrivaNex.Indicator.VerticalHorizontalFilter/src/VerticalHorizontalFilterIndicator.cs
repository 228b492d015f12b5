/*
 * Turns a list of closing prices into a Vertical Horizontal Filter line plus two rolling
 * percentile bands, and describes that indicator to the charting host. GetDefinition declares the
 * parameters, their defaults and three plots, whose names match the keys of the dictionary that
 * Calculate returns. Calculate passes the closes to the OoplesFinance VHF calculation, then hands
 * the VHF series to CalculateDynamicZones. For each bar, CalculateDynamicZones takes a trailing
 * window, drops non-finite values and asks CalculatePercentile for a nearest-rank threshold. The
 * class keeps no state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Enums;
using OoplesFinance.StockIndicators.Models;
using System.Windows.Media; // For WPF colors

namespace BrivaNex.Indicator.VerticalHorizontalFilter
{
    public class VerticalHorizontalFilterIndicator
    {
        /// <summary>
        /// Builds a new definition object on every call; the default values here mirror the
        /// optional parameter defaults of Calculate.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var def = new IndicatorFinalObject("Vertical Horizontal Filter")
            {
                Description = "Identifies trending vs ranging markets. Higher values indicate stronger trends",
                Category = IndicatorCategory.Oscillator,
                PrimaryTag = IndicatorPrimaryTag.ProprietaryIndicators,
                SecondaryTags = IndicatorSecondaryTag.General,
                Creator = "OoplesFinance (via IndicLib.dll)",
                Version = "1.0",
                BriefDescription = "Identifies trending vs ranging markets. Higher values indicate stronger trends",

                // Declare parameters and corresponding defaults/types
                Parameters = new List<string> { "Length", "SignalLength", "LowerPercentile", "UpperPercentile", "LookbackLower", "LookbackUpper" },
                InputTypes = new Dictionary<string, string>
                {
                    { "Length", "Numeric" },
                    { "SignalLength", "Numeric" },
                    { "LowerPercentile", "Numeric" },
                    { "UpperPercentile", "Numeric" },
                    { "LookbackLower", "Numeric" },
                    { "LookbackUpper", "Numeric" }
                },
                DefaultSettings = new Dictionary<string, object>
                {
                    { "Length", 18 },
                    { "SignalLength", 6 },
                    { "LowerPercentile", 0.12 },
                    { "UpperPercentile", 0.88 },
                    { "LookbackLower", 60 },  // 60-period lookback for threshold calculation
                    { "LookbackUpper", 0 }    // 0 means use same as LookbackLower
                },
                CalcOptions = new List<string> { "Close" },
                UsesLibrary = false
            };

            // VHF line plus upper and lower threshold bands
            def.Plots = new List<IndicatorFinalPlot>
            {
                new IndicatorFinalPlot("VHF", 2, 0, "VHF")
                {
                    DisplayName = "VHF",
                    ColorMode = PlotColorMode.ThemeDependent,
                    ThemeColorIndex = 0
                }
                ,new IndicatorFinalPlot("UpperBand", 1, 1, "VHF")
                {
                    DisplayName = "High Trend Band",
                    ColorMode = PlotColorMode.Static,
                    CustomColor = Colors.Red,
                    ShowInTooltip = false  // Don't show threshold bands in tooltip
                },
                new IndicatorFinalPlot("LowerBand", 1, 2, "VHF")
                {
                    DisplayName = "Low Trend Band",
                    ColorMode = PlotColorMode.Static,
                    CustomColor = Colors.Green,
                    ShowInTooltip = false  // Don't show threshold bands in tooltip
                }
            };

            return def;
        }

        /// <summary>
        /// The keys of the returned dictionary must match the plot names in GetDefinition. Both
        /// band lists have one entry per VHF value, so they line up bar for bar with the VHF line.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            int length,
            int signallength,
            double lowerPercentile = 0.12,
            double upperPercentile = 0.88,
            int lookbackLower = 60,
            int lookbackUpper = 0)
        {
            // Create a properly aligned date range for the StockData
            var dates = Enumerable.Range(0, closes.Count).Select(i => DateTime.Now.AddDays(i)).ToList();

            // Only closes are known, so they fill the open, high, low and close slots, and volume
            // is all zeros. The dates exist only to give each bar a date. Smoothing is fixed to
            // SMMA and is not a user setting.
            var inPlaceResults = OoplesFinance.StockIndicators.Calculations.CalculateVerticalHorizontalFilter(
                new StockData(closes, closes, closes, closes, new List<double>(new double[closes.Count]), dates),
                MovingAvgType.Smma,
                length,
                signallength
            );

            // The library's VHF list is returned unchanged; the array copy is used only for the
            // windowed percentile work.
            var vhfList = inPlaceResults.OutputValues["Vhf"];
            var vhfArray = vhfList.ToArray();

            // Calculate dynamic zones using percentiles with fixed lookback
            var dynamicZones = CalculateDynamicZones(vhfArray, lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);

            // Return VHF plus the dynamic bands
            var dict = new Dictionary<string, List<double>>
            {
                { "VHF", vhfList },
                { "LowerBand", dynamicZones["LowerBand"] },
                { "UpperBand", dynamicZones["UpperBand"] }
            };

            return dict;
        }

        /// <summary>
        /// Runs two independent trailing windows, one per band, so the lower and upper bands can
        /// use different lookbacks. A lookbackUpper of zero or less falls back to lookbackLower.
        /// </summary>
        private static Dictionary<string, List<double>> CalculateDynamicZones(double[] indicatorValues, double lowerPercentile, double upperPercentile, int lookbackLower = 60, int lookbackUpper = 0)
        {
            // If lookbackUpper is 0, use same as lookbackLower
            int actualLookbackUpper = lookbackUpper <= 0 ? lookbackLower : lookbackUpper;
            
            int length = indicatorValues.Length;
            var lowerBand = new List<double>(length);
            var upperBand = new List<double>(length);

            // Each pass appends exactly one value to each band, which keeps both lists the same
            // length as indicatorValues.
            for (int i = 0; i < length; i++)
            {
                // Handle LowerBand calculation with lookbackLower
                if (i < lookbackLower - 1)
                {
                    // Warm-up: the first lookbackLower-1 bars have no full window. With the
                    // default of 60, indexes 0 to 58 are NaN.
                    lowerBand.Add(double.NaN);
                }
                else
                {
                    // Calculate percentile for lower band using lookbackLower
                    int startIndexLower = i - lookbackLower + 1;
                    // The window ends at and includes bar i. For example, with i=70 and a lookback
                    // of 60, it copies indexes 11 through 70.
                    double[] windowLower = new double[lookbackLower];
                    Array.Copy(indicatorValues, startIndexLower, windowLower, 0, lookbackLower);

                    // Filter out NaN and infinity values
                    var cleanWindowLower = windowLower.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
                    
                    // A window made up entirely of NaN or infinite values, such as the leading VHF
                    // bars if the library emits NaN there, yields a NaN band value.
                    if (cleanWindowLower.Length == 0)
                    {
                        lowerBand.Add(double.NaN);
                    }
                    else
                    {
                        // The percentile uses only the finite values, so a window that is partly
                        // NaN still produces a threshold from fewer than lookbackLower samples.
                        double lowerThreshold = CalculatePercentile(cleanWindowLower, lowerPercentile);
                        lowerBand.Add(lowerThreshold);
                    }
                }

                // Handle UpperBand calculation with actualLookbackUpper
                if (i < actualLookbackUpper - 1)
                {
                    // With the default lookbackUpper of 0, this warm-up matches the lower band's,
                    // so both bands start on the same bar.
                    upperBand.Add(double.NaN);
                }
                else
                {
                    // Calculate percentile for upper band using actualLookbackUpper
                    int startIndexUpper = i - actualLookbackUpper + 1;
                    // Same window rule as the lower band: it covers indexes
                    // i-actualLookbackUpper+1 through i.
                    double[] windowUpper = new double[actualLookbackUpper];
                    Array.Copy(indicatorValues, startIndexUpper, windowUpper, 0, actualLookbackUpper);

                    // Filter out NaN and infinity values
                    var cleanWindowUpper = windowUpper.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
                    
                    if (cleanWindowUpper.Length == 0)
                    {
                        upperBand.Add(double.NaN);
                    }
                    else
                    {
                        double upperThreshold = CalculatePercentile(cleanWindowUpper, upperPercentile);
                        upperBand.Add(upperThreshold);
                    }
                }
            }

            return new Dictionary<string, List<double>>
            {
                ["LowerBand"] = lowerBand,
                ["UpperBand"] = upperBand
            };
        }

        /// <summary>
        /// Nearest-rank percentile on a sorted copy, with no interpolation, so the result is always
        /// one of the input values.
        /// </summary>
        private static double CalculatePercentile(double[] values, double percentile)
        {
            // This guard matters only for direct callers; CalculateDynamicZones already handles
            // empty windows before calling.
            if (values == null || values.Length == 0)
                return double.NaN;

            // Sort values
            var sortedValues = (double[])values.Clone();
            // Array.Sort sorts in place; sorting the clone leaves the caller's array in its
            // original order.
            Array.Sort(sortedValues);

            // Calculate nearest-rank index
            int n = sortedValues.Length;
            // Example with n=60: 0.88 gives ceil(52.8)-1 = 52, the 53rd smallest value; 0.12 gives
            // ceil(7.2)-1 = 7, the 8th smallest.
            int index = (int)Math.Ceiling(percentile * n) - 1;

            // Clamp index to valid bounds
            if (index < 0) index = 0;
            // The clamps keep the index in range. A percentile of 0 gives -1, clamped to 0 (the
            // minimum); a percentile above 1 gives n or more, clamped to n-1 (the maximum).
            if (index >= n) index = n - 1;

            return sortedValues[index];
        }
    }
}
