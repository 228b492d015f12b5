/*
 * Computes three excess-return lines that compare a symbol's closes with an index's closes, plus a
 * constant zero line, and describes them to a host through an indicator definition. Calculate
 * loads the index series for the configured data source, compresses it when a compression is set,
 * and aligns its last bars with the symbol's closes. It then runs ComputeExcessReturn once per
 * period. Any load or compression failure, and any exception, yields NaNResult, which has the same
 * four keys and lengths as a normal result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Common;
using BrivaNex.Helpers;
using BrivaNex.Models;

namespace BrivaNex.Indicator.RSReturn
{
    /// <summary>
    /// RS Return Indicator — Excess Return Over Market.
    ///
    /// Lines: Short (default RS20), Medium (default RS60), Long (default RS120) — plus ZeroLine.
    ///   RS_N = (Close/Close[N]) - (Index/Index[N]) in percentage points.
    ///   Positive = outperforming, negative = underperforming.
    /// </summary>
    public class RSReturnIndicator
    {
        /// <summary>
        /// Builds a new definition on every call. The names in Parameters follow the order of
        /// Calculate's arguments after closes, and DefaultSettings supplies a value for each of
        /// them. DataSource and Compression are typed Hidden, while the three periods are Numeric.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var def = new IndicatorFinalObject("RS Return")
            {
                Description = "Calculates relative strength as excess return in percentage points. " +
                              "Each line shows how much the symbol has outperformed or underperformed the index " +
                              "over its lookback period. Positive = outperforming. Directly comparable across different symbols.",
                Category = IndicatorCategory.RelativePerformance,
                PrimaryTag = IndicatorPrimaryTag.Chart,
                SecondaryTags = IndicatorSecondaryTag.None,
                BriefDescription = "RS Excess Return — symbol vs index % gain over short/medium/long periods",
                Version = "1.0",
                CalcOptions = new List<string> { "Close" },
                Parameters = new List<string> { "IndexSymbol", "DataSource", "Compression", "ShortPeriod", "MediumPeriod", "LongPeriod" },
                InputTypes = new Dictionary<string, string>
                {
                    { "IndexSymbol",  "Symbol" },
                    { "DataSource",   "Hidden" },
                    { "Compression",  "Hidden" },
                    { "ShortPeriod",  "Numeric" },
                    { "MediumPeriod", "Numeric" },
                    { "LongPeriod",   "Numeric" }
                },
                DefaultSettings = new Dictionary<string, object>
                {
                    { "IndexSymbol",  "NIFTY" },
                    { "DataSource",   "WebEOD" },
                    { "Compression",   0      },
                    { "ShortPeriod",   20     },
                    { "MediumPeriod",  60     },
                    { "LongPeriod",    120    }
                },
                UsesLibrary = false
            };

            // The plot names Short, Medium, Long and ZeroLine match the dictionary keys that
            // Calculate and NaNResult return, and all four plots share the "RSR" group argument.
            def.Plots = new List<IndicatorFinalPlot>
            {
                new IndicatorFinalPlot("Short",  2.0, 0, "RSR") { DisplayName = "RS Short"  },
                new IndicatorFinalPlot("Medium", 1.5, 1, "RSR") { DisplayName = "RS Medium" },
                new IndicatorFinalPlot("Long",   1.5, 2, "RSR") { DisplayName = "RS Long"   },
                new IndicatorFinalPlot("ZeroLine", System.Windows.Media.Colors.Gray, 1.0, "RSR")
                {
                    DisplayName  = "Zero",
                    ShowInTooltip = false,
                    ColorMode    = PlotColorMode.CustomColor,
                    CustomColor  = System.Windows.Media.Colors.Gray
                }
            };

            // Each preset tunes ShortPeriod (10 to 40, step 5) and fixes the period parameters it
            // does not tune at their defaults. TwoLineCross also tunes MediumPeriod, and Sustain
            // adds SustainBars with a fixed SustainLevel of 0.
            def.SignalMethodPresets = new List<SignalMethodPreset>
            {
                new SignalMethodPreset
                {
                    PresetKey      = "RSReturn_ZeroCross",
                    StyleHint      = "Zero Cross — Short line vs zero",
                    Direction      = SignalDirection.Both,
                    MainSeriesPlot = "Short",
                    Tunables       = new List<MethodParamMeta>
                    {
                        new MethodParamMeta("ShortPeriod", 10, 40, 5)
                    },
                    Fixed = new Dictionary<string, object>
                    {
                        { "MediumPeriod", 60 },
                        { "LongPeriod",  120 }
                    },
                    RuleNames = new[] { "ZeroCross" }
                },
                new SignalMethodPreset
                {
                    PresetKey     = "RSReturn_TwoLineCross",
                    StyleHint     = "Two Line Cross — Short vs Medium",
                    Direction     = SignalDirection.Both,
                    MainPlot      = "Short",
                    UpperBandPlot = "Medium",
                    LowerBandPlot = "Short",
                    Tunables      = new List<MethodParamMeta>
                    {
                        new MethodParamMeta("ShortPeriod",  10,  40, 5),
                        new MethodParamMeta("MediumPeriod", 40, 100, 10)
                    },
                    Fixed = new Dictionary<string, object>
                    {
                        { "LongPeriod", 120 }
                    },
                    RuleNames = new[] { "TwoLineCross" }
                },
                new SignalMethodPreset
                {
                    PresetKey      = "RSReturn_Sustain",
                    StyleHint      = "Sustain — Short line above zero for N bars",
                    Direction      = SignalDirection.Both,
                    MainSeriesPlot = "Short",
                    Tunables       = new List<MethodParamMeta>
                    {
                        new MethodParamMeta("ShortPeriod", 10, 40, 5),
                        new MethodParamMeta("SustainBars",  2,  8, 1)
                    },
                    Fixed = new Dictionary<string, object>
                    {
                        { "MediumPeriod",  60 },
                        { "LongPeriod",   120 },
                        { "SustainLevel",   0 }
                    },
                    RuleNames = new[] { "Sustain" }
                }
            };

            return def;
        }

        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            string indexSymbol,
            string dataSource,
            int compression,
            int shortPeriod,
            int mediumPeriod,
            int longPeriod)
        {
            // The count is read before the try block, so the catch can size its NaN output from
            // it. A null closes list therefore throws out of this method instead of reaching the
            // catch.
            int n = closes.Count;

            try
            {
                // With the default settings, this joins the source and symbol as "WebEOD:NIFTY".
                string symbol  = dataSource + ":" + indexSymbol;
                // Integer division sets how many index bars to request. With compression 60 and n
                // = 100, this is 100 * (60/30 + 1) = 300. Any compression from 1 to 29 gives n *
                // 1, and zero or a negative value requests exactly n.
                int tempBars   = compression > 0 ? n * (compression / 30 + 1) : n;

                var indexData = MarketDataLoader.ReadMarketData(symbol, tempBars, 0);
                // A missing or empty index series gives all-NaN lines rather than an error.
                if (indexData == null || indexData.Count == 0)
                    return NaNResult(n);

                // Any non-zero compression, including a negative one, goes through the compressor.
                // The day range is taken from the earliest and latest bar dates, truncated to
                // midnight.
                if (compression != 0)
                {
                    var compressor   = new DataCompressor();
                    DateTime startDate = indexData.Min(d => d.DateTime).Date;
                    DateTime endDate   = indexData.Max(d => d.DateTime).Date;
                    // The session start and end times are passed only to the general CompressData
                    // branch.
                    string startTime   = ChartDisplayConfig.StartTime;
                    string endTime     = ChartDisplayConfig.LastTime;

                    if (compression == Compression.Daily)
                        indexData = compressor.CompressToDaily(indexData, startDate, endDate);
                    else if (compression == Compression.Weekly)
                        indexData = compressor.CompressToWeekly(indexData, startDate, endDate);
                    else if (compression == Compression.Monthly)
                        indexData = compressor.CompressToMonthly(indexData, startDate, endDate);
                    else
                        indexData = compressor.CompressData(indexData, startDate, endDate, startTime, endTime, compression);

                    // Compression can also produce an empty series, and that case is handled the
                    // same way as an empty load.
                    if (indexData == null || indexData.Count == 0)
                        return NaNResult(n);
                }

                var indexCloses = new List<double>(n);
                // Index bars are matched to closes by position from the end, so the last index bar
                // pairs with the last close. With n = 5 and 3 index bars, offset is -2, so
                // positions 0 and 1 get NaN and position 2 takes index bar 0.
                int offset = indexData.Count - n;
                for (int i = 0; i < n; i++)
                {
                    int idx = offset + i;
                    indexCloses.Add(idx >= 0 && idx < indexData.Count ? indexData[idx].Close : double.NaN);
                }

                var shortLine  = ComputeExcessReturn(closes, indexCloses, shortPeriod);
                var medLine    = ComputeExcessReturn(closes, indexCloses, mediumPeriod);
                var longLine   = ComputeExcessReturn(closes, indexCloses, longPeriod);
                // Fills a constant 0.0 for every bar, the level that separates outperformance from
                // underperformance.
                var zeroLine   = new List<double>(n);
                for (int i = 0; i < n; i++) zeroLine.Add(0.0);

                return new Dictionary<string, List<double>>
                {
                    { "Short",    shortLine },
                    { "Medium",   medLine   },
                    { "Long",     longLine  },
                    { "ZeroLine", zeroLine  }
                };
            }
            catch
            {
                // Any exception becomes an all-NaN result, including an out-of-range index that a
                // negative period would cause in ComputeExcessReturn.
                return NaNResult(n);
            }
        }

        /// <summary>
        /// Returns one value per close. The first period entries are NaN because they have no bar
        /// that far back, and a period larger than the count makes the whole line NaN.
        /// </summary>
        private static List<double> ComputeExcessReturn(
            List<double> closes, List<double> indexCloses, int period)
        {
            int n = closes.Count;
            var result = new List<double>(n);

            for (int i = 0; i < n; i++)
            {
                if (i < period)
                {
                    result.Add(double.NaN);
                    continue;
                }

                double pC    = closes[i];
                double pC_N  = closes[i - period];
                double pI    = indexCloses[i];
                double pI_N  = indexCloses[i - period];

                // If any of the four prices is NaN, infinite, zero or negative, this bar becomes
                // NaN. A zero base price would otherwise divide by zero.
                if (double.IsNaN(pC) || double.IsNaN(pC_N) || double.IsNaN(pI) || double.IsNaN(pI_N) ||
                    double.IsInfinity(pC) || double.IsInfinity(pC_N) || double.IsInfinity(pI) || double.IsInfinity(pI_N) ||
                    pC <= 0 || pC_N <= 0 || pI <= 0 || pI_N <= 0)
                {
                    result.Add(double.NaN);
                    continue;
                }

                // Both returns are percentages over the same lookback. With a close of 110 against
                // 100 and an index of 105 against 100, the returns are 10 and 5, so the line reads
                // 5 percentage points.
                double symbolReturn = (pC - pC_N) / pC_N * 100.0;
                double indexReturn  = (pI - pI_N) / pI_N * 100.0;

                result.Add(symbolReturn - indexReturn);
            }

            return result;
        }

        /// <summary>
        /// Short, Medium and Long are all NaN, while ZeroLine stays at 0.0, so a failed calculation
        /// keeps the successful result's keys and length. A count of zero gives four empty lists.
        /// </summary>
        private static Dictionary<string, List<double>> NaNResult(int count)
        {
            var nan = new List<double>(count);
            var idx = new List<double>(count);
            var med = new List<double>(count);
            var lng = new List<double>(count);
            for (int i = 0; i < count; i++) { nan.Add(double.NaN); idx.Add(double.NaN); med.Add(double.NaN); lng.Add(0.0); }

            return new Dictionary<string, List<double>>
            {
                { "Short",    nan },
                { "Medium",   idx },
                { "Long",     med },
                { "ZeroLine", lng }
            };
        }
    }
}
