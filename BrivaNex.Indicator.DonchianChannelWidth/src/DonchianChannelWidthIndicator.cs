/*
 * Describes a Donchian Channel Width indicator and computes it from a series of closes by handing
 * the work to the OoplesFinance library. GetDefinition returns the metadata, the two parameters
 * and the single plot. Calculate takes Length and SmoothLength and returns one series, keyed by
 * the plot's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Models;
using OoplesFinance.StockIndicators.Enums;

namespace BrivaNex.Indicator.DonchianChannelWidth
{
    public class DonchianChannelWidthIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            var indicator = new IndicatorFinalObject("Donchian Channel Width")
            {
                Description = "Measures the width of the Donchian Channel (highest high - lowest low)",
                Category = IndicatorCategory.Momentum,
                PrimaryTag = IndicatorPrimaryTag.Others,
                SecondaryTags = IndicatorSecondaryTag.Volatility,
                Creator = "OoplesFinance (via IndicLib.dll)",
                Version = "1.0",
                BriefDescription = "Measures the width of the Donchian Channel (highest high - lowest low)"
            };

            indicator.Parameters = new List<string> { "Length", "SmoothLength" };
            indicator.InputTypes = new Dictionary<string, string> { { "Length", "Numeric" }, { "SmoothLength", "Numeric" } };
            indicator.DefaultSettings = new Dictionary<string, object> { { "Length", 20 }, { "SmoothLength", 22 } };
            indicator.CalcOptions = new List<string> { "Close" };
            indicator.UsesLibrary = false;

            indicator.Plots = new List<IndicatorFinalPlot>
            {
                new IndicatorFinalPlot("DCW", 2, 0, "Donchian Width") { DisplayName = "DCW", ColorMode = PlotColorMode.ThemeColor, ThemeColorIndex = 0 }
            };

            return indicator;
        }

        public static Dictionary<string, List<double>> Calculate(List<double> closes, int length, int smoothlength)
        {
            // These dates carry no market meaning: there is one per close, a day apart, starting
            // from the current time.
            var dates = closes.Select((v, i) => DateTime.Now.AddDays(i)).ToList();
            // The closes fill open, high, low and close, and volume is all zeros, so the channel's
            // highs and lows come from the closes alone.
            var stockData = new StockData(closes, closes, closes, closes, Enumerable.Repeat(0.0, closes.Count), dates);
            // SmoothLength is paired with a simple moving average, and the result is read from the
            // library's "Dcw" output.
            var dcw = stockData.CalculateDonchianChannelWidth(MovingAvgType.SimpleMovingAverage, length, smoothlength).OutputValues["Dcw"];

            // The key "DCW" matches the plot name declared in GetDefinition.
            return new Dictionary<string, List<double>> { { "DCW", dcw } };
        }
    }
}
