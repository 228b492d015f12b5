/*
 * Describes a Choppiness Index indicator for the chart and computes its series together with two
 * rolling percentile bands. GetDefinition builds the metadata: parameter names, their numeric
 * input types, defaults and three plots whose keys match the keys Calculate returns. Calculate
 * wraps the closing prices as a StockData series, gets the CI series from the external library
 * with Wilder's smoothing, then hands it to CalculateDynamicZones. That method slides a trailing
 * window over the CI values and takes a percentile of each window's finite values through
 * CalculatePercentile. No state is kept between calls.
 */
namespace BrivaNex.Indicator.ChoppinessIndex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BrivaNex.Models;
    using OoplesFinance.StockIndicators.Enums;
    using OoplesFinance.StockIndicators.Models;
    using IndicLibCalc = OoplesFinance.StockIndicators.Calculations;

    /// <summary>
    /// Choppiness Index indicator implementation.
    /// </summary>
    public class ChoppinessIndexIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            var definition = new IndicatorFinalObject("Choppiness Index")
            {
                Description = "Determines if market is choppy (ranging) or trending. Values near 100 indicate choppy market, near 0 indicate strong trend",
                Category = IndicatorCategory.OscillatorMomentum,
                PrimaryTag = IndicatorPrimaryTag.Ranging,
                SecondaryTags = IndicatorSecondaryTag.MeanReversion,
                Creator = "OoplesFinance (via IndicLib.dll)",
                Version = "1.0",
                BriefDescription = "Determines if market is choppy (ranging) or trending. Values near 100 indicate choppy market, near 0 indicate strong trend"
            };

            // The names here, the InputTypes keys and the DefaultSettings keys must stay aligned.
            definition.Parameters = new List<string> { "Length", "LowerPercentile", "UpperPercentile", "LookbackLower", "LookbackUpper" };
            definition.InputTypes = new Dictionary<string, string>
            {
                { "Length", "Numeric" },
                { "LowerPercentile", "Numeric" },
                { "UpperPercentile", "Numeric" },
                { "LookbackLower", "Numeric" },
                { "LookbackUpper", "Numeric" }
            };
            // These defaults repeat the optional arguments of Calculate. LookbackUpper of 0 makes
            // the upper band reuse the LookbackLower window length.
            definition.DefaultSettings = new Dictionary<string, object>
            {
                { "Length", 14 },
                { "LowerPercentile", 0.12 },
                { "UpperPercentile", 0.88 },
                { "LookbackLower", 60 },
                { "LookbackUpper", 0 }
            };
            definition.CalcOptions = new List<string> { "Close" };
            definition.UsesLibrary = false;

            // Plots
            definition.Plots = new List<IndicatorFinalPlot>();
            // The plot keys "CI", "UpperBand" and "LowerBand" must match the dictionary keys
            // returned by Calculate.
            var ciPlot = new IndicatorFinalPlot("CI", 2.0, 0, "Choppiness Index") { DisplayName = "CI", ColorMode = PlotColorMode.ThemeAuto, ThemeColorIndex = 0 };
            definition.Plots.Add(ciPlot);
            var upperPlot = new IndicatorFinalPlot("UpperBand", 1.0, 1, "Choppiness Index") { DisplayName = "High Choppiness Band", ColorMode = PlotColorMode.CustomFixed, CustomColor = System.Windows.Media.Colors.Red, ShowInTooltip = false };
            var lowerPlot = new IndicatorFinalPlot("LowerBand", 1.0, 2, "Choppiness Index") { DisplayName = "Low Choppiness Band", ColorMode = PlotColorMode.CustomFixed, CustomColor = System.Windows.Media.Colors.Green, ShowInTooltip = false };
            definition.Plots.Add(upperPlot);
            definition.Plots.Add(lowerPlot);

            return definition;
        }

        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            int length,
            double lowerPercentile = 0.12,
            double upperPercentile = 0.88,
            int lookbackLower = 60,
            int lookbackUpper = 0)
        {
            // Use IndicLib for CI calculation
            var dummyDates = Enumerable.Range(0, closes.Count).Select(i => DateTime.Now.AddDays(i)).ToList();
            // The close series is passed as open, high, low and close, with zero volume, so the
            // only price data given is the closes. The dates are generated one day apart from the
            // current time, one per close.
            var stockData = new StockData(closes, closes, closes, closes, Enumerable.Repeat(0.0, closes.Count), dummyDates, InputName.Close);
            // Length is the CI period.
            var ciResult = IndicLibCalc.CalculateChoppinessIndex(stockData, MovingAvgType.WildersSmoothingMethod, length);
            var ciValues = ciResult.OutputValues["Ci"];

            // The bands are percentiles of the CI output itself, not of prices.
            var bands = CalculateDynamicZones(ciValues.ToArray(), lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);

            return new Dictionary<string, List<double>>
            {
                { "CI", ciValues },
                { "LowerBand", bands["LowerBand"] },
                { "UpperBand", bands["UpperBand"] }
            };
        }

        private static Dictionary<string, List<double>> CalculateDynamicZones(double[] indicatorValues, double lowerPercentile, double upperPercentile, int lookbackLower = 60, int lookbackUpper = 0)
        {
            // A non-positive upper lookback falls back to the lower one, so with the defaults (60,
            // 0) both windows span 60 values.
            int priorAmountUpper = (lookbackUpper <= 0) ? lookbackLower : lookbackUpper;
            int len = indicatorValues.Length;
            var lowerBand = new List<double>(len);
            var upperBand = new List<double>(len);

            for (int i = 0; i < len; i++)
            {
                // Lower band
                if (i < lookbackLower - 1)
                {
                    // With no full window behind index i the band is NaN. With a lookback of 60,
                    // indices 0 to 58 are NaN and index 59 is the first value, covering indices 0
                    // to 59.
                    lowerBand.Add(double.NaN);
                }
                else
                {
                    int windowStart = i - (lookbackLower - 1);
                    var window = new double[lookbackLower];
                    Array.Copy(indicatorValues, windowStart, window, 0, lookbackLower);
                    // NaN and infinite values, such as the CI warm-up values, are dropped, so
                    // early windows may hold fewer than lookbackLower samples.
                    var cleanWindow = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
                    if (cleanWindow.Length == 0)
                    {
                        // A window with no finite values yields NaN rather than a percentile.
                        lowerBand.Add(double.NaN);
                    }
                    else
                    {
                        double val = CalculatePercentile(cleanWindow, lowerPercentile);
                        lowerBand.Add(val);
                    }
                }

                // Upper band
                if (i < priorAmountUpper - 1)
                {
                    upperBand.Add(double.NaN);
                }
                else
                {
                    // This mirrors the lower band but uses priorAmountUpper for both the warm-up
                    // and the window size.
                    int windowStart = i - (priorAmountUpper - 1);
                    var window = new double[priorAmountUpper];
                    Array.Copy(indicatorValues, windowStart, window, 0, priorAmountUpper);
                    var cleanWindow = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
                    if (cleanWindow.Length == 0)
                    {
                        upperBand.Add(double.NaN);
                    }
                    else
                    {
                        double val = CalculatePercentile(cleanWindow, upperPercentile);
                        upperBand.Add(val);
                    }
                }
            }
            // Both lists have one entry per input value, so they line up index for index with the
            // CI series.
            return new Dictionary<string, List<double>>
            {
                ["LowerBand"] = lowerBand,
                ["UpperBand"] = upperBand
            };
        }

        /// <summary>
        /// Nearest-rank percentile with no interpolation: it returns an actual element of the
        /// sorted values.
        /// </summary>
        private static double CalculatePercentile(double[] values, double percentile)
        {
            if (values == null || values.Length == 0)
                return double.NaN;
            // Sorting a clone leaves the caller's array in its original order.
            var sorted = (double[])values.Clone();
            Array.Sort(sorted);
            int arraySize = sorted.Length;
            // For 60 values at 0.12, Math.Ceiling(7.2) is 8, giving index 7, the 8th smallest. At
            // 0.88, Math.Ceiling(52.8) is 53, giving index 52.
            int pos = (int)Math.Ceiling(percentile * arraySize) - 1;
            // Clamping maps a percentile of 0 or below to the smallest value and one above 1 to
            // the largest.
            if (pos < 0) pos = 0;
            if (pos >= arraySize) pos = arraySize - 1;
            return sorted[pos];
        }
    }
}
