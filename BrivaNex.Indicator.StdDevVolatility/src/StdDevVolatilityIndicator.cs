/*
 * Describes a standard-deviation volatility indicator and computes it. GetDefinition builds the
 * metadata: one "Length" setting defaulting to 20, close prices as input, and a single plot named
 * "StdDev". Calculate runs the closes through the OoplesFinance library and returns its "StdDev"
 * series under that same name. The two methods share no state and can be called in either order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Models;
using OoplesFinance.StockIndicators.Enums;
using BrivaNex.Models;

namespace BrivaNex.Indicator.StdDevVolatility
{
    public class StdDevVolatilityIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            var indicatorFinalObject = new IndicatorFinalObject("Standard Deviation Volatility")
            {
                Description = "Measures price volatility using standard deviation from a moving average. Higher values indicate higher volatility.",
                Category = IndicatorCategory.Volatility,
                PrimaryTag = IndicatorPrimaryTag.Volatility,
                SecondaryTags = IndicatorSecondaryTag.None,
                Creator = "OoplesFinance (via IndicLib.dll)",
                Version = "1.0",
                BriefDescription = "Measures price volatility using standard deviation from a moving average. Higher values indicate higher volatility.",
            };

            // The same "Length" key appears in Parameters, InputTypes and DefaultSettings, so
            // renaming it means changing all three.
            indicatorFinalObject.Parameters = new List<string> { "Length" };
            indicatorFinalObject.InputTypes = new Dictionary<string, string>
            {
                { "Length", "Numeric" }
            };
            indicatorFinalObject.DefaultSettings = new Dictionary<string, object>
            {
                { "Length", 20 }
            };
            indicatorFinalObject.CalcOptions = new List<string> { "Close" };
            indicatorFinalObject.UsesLibrary = false;

            // The plot name "StdDev" matches the dictionary key that Calculate returns.
            indicatorFinalObject.Plots = new List<IndicatorFinalPlot>
            {
                new IndicatorFinalPlot("StdDev", 2.0, 0, "StdDev Volatility")
                {
                    DisplayName = "StdDev",
                    ColorMode = PlotColorMode.ThemeColorIndex,
                    ThemeColorIndex = 0
                }
            };

            return indicatorFinalObject;
        }

        /// <summary>
        /// Length is passed straight to the library as the moving-average period. An empty closes
        /// list yields empty date and volume lists.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(List<double> closes, int length)
        {
            // create dummy dates for each close
            var dates = Enumerable.Range(0, closes.Count).Select(i => DateTime.Now.AddDays(i)).ToList();

            // Only closes are available, so the same list is passed for all four price series, and
            // volume is all zeros.
            var stockData = new StockData(closes, closes, closes, closes, Enumerable.Repeat(0.0, closes.Count), dates);
            // The standard deviation is measured around a simple moving average over length bars.
            var result = Calculations.CalculateStandardDeviationVolatility(stockData, MovingAvgType.SimpleMovingAverage, length);
            var stdDevValues = result.OutputValues["StdDev"];

            return new Dictionary<string, List<double>>
            {
                { "StdDev", stdDevValues }
            };
        }
    }
}
