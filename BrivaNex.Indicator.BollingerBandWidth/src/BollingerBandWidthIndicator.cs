/*
 * Computes a volatility width series from closing prices and two rolling percentile thresholds
 * around it. GetDefinition describes the indicator's parameters, defaults and three plots, and the
 * keys that Calculate returns match those plot names. Calculate hands the closes to the
 * OoplesFinance moving-average band width calculation with McGinley Dynamic averages and reads
 * back its "Mabw" series. CalculateDynamicZones then slides a trailing window over that series and
 * asks CalculatePercentile for a low and a high cut-off at each bar. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Enums;
using OoplesFinance.StockIndicators.Models;
using BrivaNex.Models;

namespace BrivaNex.Indicator.BollingerBandWidth
{
    public class BollingerBandWidthIndicator
    {
        /// <summary>
        /// Builds a new definition on each call. The percentile and lookback defaults here match
        /// Calculate's optional parameters, and a LookbackUpper of 0 means the upper band reuses
        /// LookbackLower.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            return new IndicatorFinalObject("Bollinger Band Width")
            {
                Description = "Measures the width of Bollinger Bands as a percentage of the middle band",
                Category = IndicatorCategory.Volatility,
                PrimaryTag = IndicatorPrimaryTag.BB,
                SecondaryTags = IndicatorSecondaryTag.MA,
                Creator = "OoplesFinance (via IndicLib.dll)",
                Version = "1.0",
                BriefDescription = "Measures the width of Bollinger Bands as a percentage of the middle band",
                Parameters = new List<string>
                {
                    "FastLength","SlowLength","Mult","LowerPercentile","UpperPercentile","LookbackLower","LookbackUpper"
                },
                InputTypes = new Dictionary<string, string> {
                    {"FastLength","Numeric"},{"SlowLength","Numeric"},{"Mult","Numeric"},{"LowerPercentile","Numeric"},{"UpperPercentile","Numeric"},
                    {"LookbackLower","Numeric"},{"LookbackUpper","Numeric"}
                },
                DefaultSettings = new Dictionary<string, object> {
                    { "FastLength",10 },{ "SlowLength",50 },{ "Mult",1 },{ "LowerPercentile",0.12 },{ "UpperPercentile",0.88 },{ "LookbackLower",60 },{ "LookbackUpper",0 }
                },
                CalcOptions = new List<string>{"Close"},
                UsesLibrary = false,
                Plots = new List<IndicatorFinalPlot>
                {
                    new IndicatorFinalPlot("Width",2,0,"BB Width")
                    {
                        DisplayName="Width",
                        ColorMode=PlotColorMode.ThemeColor, ThemeColorIndex=0
                    },
                    new IndicatorFinalPlot("UpperBand",1,1,"BB Width")
                    {
                        DisplayName="High Volatility Band",
                        ColorMode=PlotColorMode.CustomColor, CustomColor=System.Windows.Media.Colors.Red,
                        ShowInTooltip=false
                    },
                    new IndicatorFinalPlot("LowerBand",1,2,"BB Width")
                    {
                        DisplayName="Low Volatility Band",
                        ColorMode=PlotColorMode.CustomColor, CustomColor=System.Windows.Media.Colors.Green,
                        ShowInTooltip=false
                    }
                }
            };
        }

        /// <summary>
        /// Returns three lists keyed "Width", "LowerBand" and "UpperBand", each the same length as
        /// closes. Calculate takes no default for mult, so the caller must pass it.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            int fastlength,
            int slowlength,
            double mult,
            double lowerPercentile = 0.12,
            double upperPercentile = 0.88,
            int lookbackLower = 60,
            int lookbackUpper = 0)
        {
            // StockData requires a date per bar, so one date per close is made, one day apart
            // starting from now; these dates do not come from the input.
            var date = Enumerable.Range(0, closes.Count).Select(i => DateTime.Now.AddDays(i)).ToList();

            // The same closes are used as open, high, low and close, with zero volume, because
            // only closing prices are supplied.
            var result = Calculations.CalculateMovingAverageBandWidth(
                new StockData(closes, closes, closes, closes, Enumerable.Repeat(0.0, closes.Count), date, InputName.Close),
                MovingAvgType.McginleyDynamic,
                fastlength,
                slowlength,
                mult
            );

            // The indexer throws KeyNotFoundException if the library result has no "Mabw" output.
            var bw = result.OutputValues["Mabw"];

            // Calculate dynamic zones
            var dynamicBands = CalculateDynamicZones(bw.ToArray(), lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);

            return new Dictionary<string, List<double>>
            {
                {"Width",bw},
                {"LowerBand", dynamicBands["LowerBand"]},
                {"UpperBand", dynamicBands["UpperBand"]}
            };
        }

        /// <summary>
        /// Calculate dynamic threshold zones for Bollinger Band Width using percentile-based methodology
        /// Uses separate lookback periods for lower and upper bands
        /// </summary>
        private static Dictionary<string, List<double>> CalculateDynamicZones(double[] indicatorValues, double lowerPercentile, double upperPercentile, int lookbackLower = 60, int lookbackUpper = 0)
        {
            // If lookbackUpper is not specified, use the same as lookbackLower
            int actualLookbackUpper = lookbackUpper > 0 ? lookbackUpper : lookbackLower;

            // Each loop pass adds exactly one value to each band, so both bands line up index for
            // index with the width series.
            int count = indicatorValues.Length;
            var lowerBand = new List<double>(count);
            var upperBand = new List<double>(count);

            for (int i = 0; i < count; i++)
            {
                // Calculate lower band using lookbackLower
                if (i < lookbackLower - 1)
                {
                    // A bar gets NaN until a full window fits. With lookbackLower 60, indices 0 to
                    // 58 are NaN, and index 59 is the first value, covering indices 0 to 59.
                    lowerBand.Add(double.NaN);
                }
                else
                {
                    // Get window of values for LOWER threshold calculation (lookbackLower period)
                    int startIndex = i - lookbackLower + 1;
                    var windowValues = new double[lookbackLower];
                    // The window runs from startIndex to i, both included, so it ends at the
                    // current bar and never looks ahead.
                    Array.Copy(indicatorValues, startIndex, windowValues, 0, lookbackLower);

                    // Filter out NaN values for percentile calculation
                    var validValues = windowValues.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();

                    // If every value in the window is NaN or infinite, the band is NaN at this bar
                    // rather than a percentile of nothing.
                    if (validValues.Length == 0)
                    {
                        lowerBand.Add(double.NaN);
                    }
                    else
                    {
                        // Calculate lower percentile
                        double lowerThreshold = CalculatePercentile(validValues, lowerPercentile);
                        lowerBand.Add(lowerThreshold);
                    }
                }

                // Calculate upper band using lookbackUpper (or lookbackLower if not specified)
                if (i < actualLookbackUpper - 1)
                {
                    upperBand.Add(double.NaN);
                }
                else
                {
                    // Get window of values for UPPER threshold calculation (lookbackUpper period)
                    int startIndex = i - actualLookbackUpper + 1;
                    // Mirrors the lower-band steps with actualLookbackUpper. With the default
                    // lookbackUpper of 0, both bands use the same window and start at the same
                    // index.
                    var windowValues = new double[actualLookbackUpper];
                    Array.Copy(indicatorValues, startIndex, windowValues, 0, actualLookbackUpper);

                    // Filter out NaN values for percentile calculation
                    var validValues = windowValues.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();

                    if (validValues.Length == 0)
                    {
                        upperBand.Add(double.NaN);
                    }
                    else
                    {
                        // Calculate upper percentile
                        double upperThreshold = CalculatePercentile(validValues, upperPercentile);
                        upperBand.Add(upperThreshold);
                    }
                }
            }

            // These key names are read back by Calculate and must stay in step with it.
            return new Dictionary<string, List<double>>
            {
                ["LowerBand"] = lowerBand,
                ["UpperBand"] = upperBand
            };
        }

        /// <summary>
        /// Calculate percentile value from an array (sorted internally)
        /// Uses ceiling(percentile * count) - 1 as the index
        /// </summary>
        private static double CalculatePercentile(double[] values, double percentile)
        {
            // CalculateDynamicZones already skips empty input, so this guard only matters for
            // other callers.
            if (values == null || values.Length == 0)
                return double.NaN;

            // Sorting a copy leaves the caller's array in its original order.
            var sortedValues = (double[])values.Clone();
            Array.Sort(sortedValues);

            int count = sortedValues.Length;
            // This is a nearest-rank percentile with no interpolation. For 60 values, 0.12 gives
            // ceiling(7.2) - 1 = 7, the eighth smallest value, and 0.88 gives ceiling(52.8) - 1 =
            // 52.
            int index = (int)Math.Ceiling(percentile * count) - 1;

            // A percentile of 0 gives -1, which is clamped to the minimum. Values above 1 are
            // clamped to the maximum, so the result is always one of the inputs.
            if (index < 0) index = 0;
            if (index >= count) index = count - 1;

            return sortedValues[index];
        }
    }
}
