/*
 * Builds a relative-strength line for a symbol against an index and smooths it with three simple
 * moving averages. GetDefinition describes the indicator: its settings, their defaults and three
 * plots whose names match the keys Calculate returns. Calculate loads the index bars, lines them
 * up with the end of the symbol's closes, takes the ratio times 100, and runs ComputeSMA once per
 * period. If the index data is missing or empty, or an exception is thrown inside the try, the
 * result is NaNResult, so the output keeps the same three keys and the length of closes.
 */
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.RSComparative;

public class RSComparativeIndicator
{
    /// <summary>
    /// The Parameters list follows the same order as Calculate's arguments after closes. The plot
    /// names "MA5", "MA10" and "MA20" are the keys of the result dictionary.
    /// </summary>
    public static IndicatorFinalObject GetDefinition()
    {
        var obj = new IndicatorFinalObject("RS Comparative")
        {
            Description = "Calculates the ratio of the primary symbol close to an index symbol close, multiplies by 100, then plots three simple moving averages of the ratio. Based on Edwards & Magee relative strength comparative method.",
            Category = IndicatorCategory.Advanced,
            PrimaryTag = IndicatorPrimaryTag.Trend,
            SecondaryTags = IndicatorSecondaryTag.None,
            BriefDescription = "Relative Strength Comparative — symbol vs index ratio, smoothed with 3 MAs",
            Version = "1.0",
            CalcOptions = new List<string> { "Close" },
            Parameters = new List<string> { "IndexSymbol", "DataSource", "Compression", "MA1", "MA2", "MA3" },
            InputTypes = new Dictionary<string, string>
            {
                { "IndexSymbol", "Symbol" },
                { "DataSource", "Hidden" },
                { "Compression", "Hidden" },
                { "MA1", "Numeric" },
                { "MA2", "Numeric" },
                { "MA3", "Numeric" }
            },
            DefaultSettings = new Dictionary<string, object>
            {
                { "IndexSymbol", "NIFTY" },
                { "DataSource", "WebEOD" },
                { "Compression", 0 },
                { "MA1", 5 },
                { "MA2", 10 },
                { "MA3", 20 }
            },
            UsesLibrary = false,
            Plots = new List<IndicatorFinalPlot>
            {
                new IndicatorFinalPlot("MA5", 2.0, 0, "RSC") { DisplayName = "RSC MA5" },
                new IndicatorFinalPlot("MA10", 1.5, 1, "RSC") { DisplayName = "RSC MA10" },
                new IndicatorFinalPlot("MA20", 1.5, 2, "RSC") { DisplayName = "RSC MA20" }
            },
        };
        return obj;
    }

    /// <summary>
    /// The result keys stay "MA5", "MA10" and "MA20" whatever periods are passed. count is read
    /// before the try, so a null closes list is not caught here.
    /// </summary>
    public static Dictionary<string, List<double>> Calculate(List<double> closes, string indexSymbol, string dataSource, int compression, int ma1, int ma2, int ma3)
    {
        var count = closes.Count;
        try
        {
            // 1. Load index market data
            var indexData = MarketDataLoader.ReadMarketData(dataSource + ":" + indexSymbol, count, compression);
            // Empty or missing index data gives all-NaN series rather than an exception.
            if (indexData == null || indexData.Count == 0)
                return NaNResult(count);

            // 2. Build index close array aligned to symbol's array
            var indexCloses = new List<double>(count);
            // The last bars of each series are aligned. For example, 120 index bars and 100 closes
            // give an offset of 20, so closes[0] pairs with indexData[20]. With only 80 index bars
            // the offset is -20, so the first 20 slots get NaN.
            var indexOffset = indexData.Count - count;
            for (int i = 0; i < count; i++)
            {
                var idx = indexOffset + i;
                if (idx >= 0 && idx < indexData.Count)
                    indexCloses.Add(indexData[idx].Close);
                else
                    indexCloses.Add(double.NaN);
            }

            // 3. Compute ratio: (symbol_close / index_close) * 100
            var ratio = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                var sc = closes[i];
                var ic = indexCloses[i];
                // A non-finite or non-positive close on either side gives NaN. This avoids
                // division by zero and ratios with a flipped sign.
                if (double.IsNaN(sc) || double.IsNaN(ic) || double.IsInfinity(sc) || double.IsInfinity(ic) || sc <= 0 || ic <= 0)
                {
                    ratio.Add(double.NaN);
                }
                else
                {
                    // For example, a close of 250 against an index close of 20000 gives 250 /
                    // 20000 * 100 = 1.25.
                    ratio.Add(sc / ic * 100.0);
                }
            }

            // 4. Compute SMAs
            var ma5 = ComputeSMA(ratio, ma1);
            var ma10 = ComputeSMA(ratio, ma2);
            var ma20 = ComputeSMA(ratio, ma3);

            return new Dictionary<string, List<double>>
            {
                { "MA5", ma5 },
                { "MA10", ma10 },
                { "MA20", ma20 }
            };
        }
        catch
        {
            return NaNResult(count);
        }
    }

    /// <summary>
    /// Computes a trailing average over the window ending at i, so the output has the same length
    /// as data. With period 5, index 4 is the first value, averaging data[0..4].
    /// </summary>
    private static List<double> ComputeSMA(List<double> data, int period)
    {
        var count = data.Count;
        var result = new List<double>(count);
        for (int i = 0; i < count; i++)
        {
            // The window is not yet full, so no average exists for this bar.
            if (i < period - 1)
            {
                result.Add(double.NaN);
            }
            else
            {
                double sum = 0;
                bool hasNaN = false;
                for (int j = 0; j < period; j++)
                {
                    var val = data[i - j];
                    if (double.IsNaN(val))
                    {
                        hasNaN = true;
                        // Any NaN in the window makes the whole average NaN. A single gap
                        // therefore blanks the next period outputs.
                        break;
                    }
                    sum += val;
                }
                result.Add(hasNaN ? double.NaN : sum / period);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds three separate all-NaN lists under the same keys as a normal result. Callers can then
    /// read any plot without checking for failure.
    /// </summary>
    private static Dictionary<string, List<double>> NaNResult(int count)
    {
        var nullList = new List<double>(count);
        var nullList2 = new List<double>(count);
        var nullList3 = new List<double>(count);
        for (int i = 0; i < count; i++)
        {
            nullList.Add(double.NaN);
            nullList2.Add(double.NaN);
            nullList3.Add(double.NaN);
        }
        return new Dictionary<string, List<double>>
        {
            { "MA5", nullList },
            { "MA10", nullList2 },
            { "MA20", nullList3 }
        };
    }
}
