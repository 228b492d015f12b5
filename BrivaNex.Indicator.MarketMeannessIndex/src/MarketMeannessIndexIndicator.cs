/*
 * Computes the Market Meanness Index over a series of closing prices, adds two rolling percentile
 * bands around it, and describes the indicator for the host application. GetDefinition returns the
 * metadata: parameter names, defaults and three plots whose names match the keys Calculate
 * returns. Calculate wraps the closes in a StockData and asks the OoplesFinance library for the
 * MMI series. It then hands that series to CalculateDynamicZones, which, for each index with a
 * full trailing window, drops NaN and infinite entries and reads one percentile from what remains
 * through CalculatePercentile. All members are static and no state is kept between calls.
 */
using BrivaNex.Models;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Enums;
using OoplesFinance.StockIndicators.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaNex.Indicator.MarketMeannessIndex
{
    public class MarketMeannessIndexIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            // Parameters lists the settings in the same order as Calculate's optional arguments,
            // and DefaultSettings repeats their defaults, so a LookbackUpper of 0 here also means
            // the upper band reuses the lower lookback.
            return new IndicatorFinalObject("Market Meanness Index")
            {
                Description = "Measures the tendency of prices to revert to the mean. Values near 100 indicate mean-reverting market",
                Category = IndicatorCategory.Custom,
                PrimaryTag = IndicatorPrimaryTag.Oscillator,
                SecondaryTags = IndicatorSecondaryTag.None,
                Creator = "OoplesFinance (via IndicLib.dll)",
                Version = "1.0",
                BriefDescription = "Measures the tendency of prices to revert to the mean. Values near 100 indicate mean-reverting market",
                Parameters = new List<string> { "Length", "LowerPercentile", "UpperPercentile", "LookbackLower", "LookbackUpper" },
                InputTypes = new Dictionary<string, string>
                {
                    { "Length", "Numeric" },
                    { "LowerPercentile", "Numeric" },
                    { "UpperPercentile", "Numeric" },
                    { "LookbackLower", "Numeric" },
                    { "LookbackUpper", "Numeric" }
                },
                DefaultSettings = new Dictionary<string, object>
                {
                    { "Length", 100 },
                    { "LowerPercentile", 0.12 },
                    { "UpperPercentile", 0.88 },
                    { "LookbackLower", 60 },
                    { "LookbackUpper", 0 }
                },
                CalcOptions = new List<string> { "Close" },
                UsesLibrary = false,
                Plots = new List<IndicatorFinalPlot>
                {
                    new IndicatorFinalPlot("MMI", 2, 0, "MMI")
                    {
                        DisplayName = "MMI",
                        ColorMode = PlotColorMode.Theme,
                        ThemeColorIndex = 0
                    },
                    new IndicatorFinalPlot("UpperBand", 1, 1, "MMI")
                    {
                        DisplayName = "High Mean Reversion Band",
                        ColorMode = PlotColorMode.CustomColor,
                        CustomColor = Colors.Red,
                        ShowInTooltip = false
                    },
                    new IndicatorFinalPlot("LowerBand", 1, 2, "MMI")
                    {
                        DisplayName = "Low Mean Reversion Band",
                        ColorMode = PlotColorMode.CustomColor,
                        CustomColor = Colors.Green,
                        ShowInTooltip = false
                    }
                }
            };
        }

        /// <summary>
        /// Only length reaches the library; the percentile and lookback arguments are used solely
        /// for the bands computed afterwards in this class.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            int length,
            double lowerPercentile = 0.12, // Default 12th percentile
            double upperPercentile = 0.88, // Default 88th percentile
            int lookbackLower = 60, // Separate length for lower band
            int lookbackUpper = 0) // Separate length for upper band (0 means use lower length)
        {
            // Create dummy data structures
            var dates = Enumerable.Range(0, closes.Count).Select(i => DateTime.Now.AddDays(i)).ToList();

            // Create StockData object using proper constructor
            var stockData = new StockData(
                closes,
                closes,
                closes,
                closes,
                Enumerable.Repeat(0.0, closes.Count),
                dates,
                InputName.UserInput
            );

            // Calculate MMI
            var calculationsResults = Calculations.CalculateMarketMeannessIndex(
                stockData,
                MovingAvgType.SimpleMovingAverage,
                length
            );

            // The library's output key "Mmi" is republished below as "MMI", the name used by the
            // first plot in GetDefinition.
            List<double> mmiResult = calculationsResults.OutputValues["Mmi"];
            
            // Convert MMI result to array for CalculateDynamicZones
            double[] indicatorValues = mmiResult.ToArray();

            // Calculate dynamic zones based on MMI values, using separate lookback lengths
            var dynamicLevels = CalculateDynamicZones(indicatorValues, lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);

            // Return combined results
            return new Dictionary<string, List<double>>
            {
                { "MMI", mmiResult },
                { "LowerBand", dynamicLevels["LowerBand"] },
                { "UpperBand", dynamicLevels["UpperBand"] }
            };
        }

        // Helper method to calculate dynamic zones based on certain percentiles
        // Now with separate lookback periods for lower and upper bands
        private static Dictionary<string, List<double>> CalculateDynamicZones(
            double[] indicatorValues,
            double lowerPercentile,
            double upperPercentile,
            int lookbackLower = 60,
            int lookbackUpper = 0) // 0 means use the same as lookbackLower
        {
            // If lookbackUpper is 0, use the same value as lookbackLower
            int actualLookbackUpper = (lookbackUpper <= 0) ? lookbackLower : lookbackUpper;

            // Both band lists end with exactly count entries, one per MMI value, so the three
            // returned series stay index-aligned.
            int count = indicatorValues.Length;
            List<double> lowerBand = new List<double>(count);
            List<double> upperBand = new List<double>(count);

            // Calculate each point's lower band with its own lookback window
            for (int i = 0; i < count; i++)
            {
                // With lookbackLower = 60, indices 0 to 58 get NaN, and index 59 is the first
                // whose window, indices 0 through 59, is complete.
                if (i < lookbackLower - 1)
                {
                    lowerBand.Add(double.NaN);
                }
                else
                {
                    // The window is the lookbackLower values ending at and including i, so the
                    // band at i never looks at later MMI values.
                    int startIndex = i - lookbackLower + 1;
                    double[] window = new double[lookbackLower];
                    // Copying into a fresh array keeps the Where filter and the later sort from
                    // touching the MMI series that is also returned.
                    Array.Copy(indicatorValues, startIndex, window, 0, lookbackLower);
                
                    // Filter out NaN and infinite values
                    double[] validValues = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
                    // A window whose values are all NaN or infinite, as can happen during the MMI
                    // warm-up, yields NaN instead of a percentile.
                    lowerBand.Add(validValues.Length > 0 ? CalculatePercentile(validValues, lowerPercentile) : double.NaN);
                }

                // Calculate each point's upper band with its own lookback window
                if (i < actualLookbackUpper - 1)
                {
                    // When lookbackUpper was 0 or negative, actualLookbackUpper equals
                    // lookbackLower, so both bands start at the same index.
                    upperBand.Add(double.NaN);
                }
                else
                {
                    int startIndex = i - actualLookbackUpper + 1;
                    double[] window = new double[actualLookbackUpper];
                    // Same trailing-window rule as the lower band, but sized by
                    // actualLookbackUpper, so the two bands can react over different spans.
                    Array.Copy(indicatorValues, startIndex, window, 0, actualLookbackUpper);
                
                    // Filter out NaN and infinite values
                    double[] validValues = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
                    // Same NaN fallback as the lower band, applied to the upper percentile.
                    upperBand.Add(validValues.Length > 0 ? CalculatePercentile(validValues, upperPercentile) : double.NaN);
                }
            }

            return new Dictionary<string, List<double>>
            {
                { "LowerBand", lowerBand },
                { "UpperBand", upperBand }
            };
        }

        // Helper method to calculate percentile
        private static double CalculatePercentile(double[] values, double percentile)
        {
            // Unreachable from CalculateDynamicZones, which already checks for an empty array, but
            // it keeps the method from indexing an empty array.
            if (values == null || values.Length == 0)
                return double.NaN;

            // Sort values
            double[] sortedValues = (double[])values.Clone();
            // Sorting a clone leaves the caller's window order unchanged.
            Array.Sort(sortedValues);

            // Calculate index
            int index = (int)Math.Ceiling(percentile * sortedValues.Length) - 1;
            
            // Constrain index to valid range
            if (index < 0) index = 0;
            // The index is the nearest-rank position ceil(p·n) − 1: for n = 60, p = 0.12 gives
            // ceil(7.2) − 1 = 7, the 8th smallest value, and p = 0.88 gives ceil(52.8) − 1 = 52. A
            // percentile of 0 gives −1, which is clamped to 0, and a percentile above 1 is clamped
            // to the largest value.
            if (index >= sortedValues.Length) index = sortedValues.Length - 1;

            return sortedValues[index];
        }
    }
}
