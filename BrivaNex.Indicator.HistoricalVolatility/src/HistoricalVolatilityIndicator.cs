using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.HistoricalVolatility
{
    /// <summary>
    /// Historical Volatility Indicator.
    /// Single plot: HV - Annualized historical volatility (%)
    /// Computes log returns, local variance over a rolling window,
    /// and annualizes with sqrt(annualfactor).
    ///
    /// Logic:
    ///   logReturns[i] = ln(close[i] / close[i-1]) for i >= 1, else 0
    ///   ROC = sum(logReturns, length) over rolling window
    ///   HisClose = sum(logReturns^2, length) / length
    ///   localvariance = HisClose - (ROC / length)^2
    ///   sd = sqrt(max(localvariance, 0)) * sqrt(annualfactor) * 100
    /// </summary>
    public class HistoricalVolatilityIndicator
    {
        /// <summary>
        /// Returns the indicator definition model.
        /// </summary>
        public static IndicatorFinalObject GetDefinition()
        {
            var finalObject = new IndicatorFinalObject(
                name: "Historical Volatility"
            );

            // Basic information
            finalObject.Description = "Measures the rate of price change expressed as annualized volatility percentage";
            finalObject.Category = IndicatorCategory.Volatility;
            finalObject.PrimaryTag = IndicatorPrimaryTag.Volatility;
            finalObject.SecondaryTags = IndicatorSecondaryTag.HistoricalVolatility;
            finalObject.Creator = "Custom Implementation";
            finalObject.Version = "1.1";
            finalObject.BriefDescription = "Annualized historical volatility based on log returns";

            // Parameters
            finalObject.Parameters = new List<string>
            {
                "Length",
                "AnnualFactor"
            };

            finalObject.InputTypes = new Dictionary<string, string>
            {
                { "Length", "Numeric" },
                { "AnnualFactor", "Numeric" }
            };

            finalObject.DefaultSettings = new Dictionary<string, object>
            {
                { "Length", 20 },
                { "AnnualFactor", 252 }
            };

            // Calculation options
            finalObject.CalcOptions = new List<string> { "Close" };
            finalObject.UsesLibrary = false;

            // Plot definitions — single plot
            finalObject.Plots = new List<IndicatorFinalPlot>();

            var hvPlot = new IndicatorFinalPlot("HV", 2.0, 0, "Historical Volatility");
            hvPlot.DisplayName = "HV";
            hvPlot.ColorMode = PlotColorMode.Single;
            hvPlot.ThemeColorIndex = 0;
            finalObject.Plots.Add(hvPlot);

            return finalObject;
        }

        /// <summary>
        /// Calculates Historical Volatility using log returns and rolling variance.
        /// </summary>
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            int length,
            int annualfactor)
        {
            var hv = new List<double>();

            int count = closes.Count;

            // Pass 1: Compute log returns
            var logReturns = new List<double>(count);
            logReturns.Add(0.0); // first bar has no previous close
            for (int i = 1; i < count; i++)
            {
                // A zero or negative close on either side gives a return of 0 rather than a Log of
                // zero, infinity or NaN. Such bars therefore lower the volatility instead of
                // corrupting the window.
                if (closes[i] > 0 && closes[i - 1] > 0)
                {
                    logReturns.Add(Math.Log(closes[i] / (double)closes[i - 1]));
                }
                else
                {
                    logReturns.Add(0.0);
                }
            }

            // This is computed once outside the loop. An annualfactor below zero makes it NaN, and
            // every output bar after the warm-up then becomes NaN.
            double sqrtAnnual = Math.Sqrt(annualfactor);

            // Pass 2: Rolling variance and annualized volatility
            for (int i = 0; i < count; i++)
            {
                // Bars 0..length-1 output 0 rather than a partial-window value, so the first valid
                // bar is index length. With length 20, hv[0..19] are 0 and hv[20] uses returns
                // 1..20. A length of zero or less skips this guard and divides by it below.
                if (i < length)
                {
                    hv.Add(0);
                    continue;
                }

                double rocSum = 0;
                double sumSqReturns = 0;

                // The window ends at i and never reaches logReturns[0], the placeholder zero,
                // because i >= length makes the start index at least 1.
                for (int j = i - length + 1; j <= i; j++)
                {
                    rocSum += logReturns[j];
                    sumSqReturns += logReturns[j] * logReturns[j];
                }

                double hisClose = sumSqReturns / length;
                double meanRoc = rocSum / length;
                // This is the population variance, E[r^2] - (E[r])^2, dividing by length and not
                // length - 1. Rounding can make it slightly negative when the returns are nearly
                // constant.
                double localVariance = hisClose - (meanRoc * meanRoc);

                // A non-positive variance gives 0 rather than NaN from Math.Sqrt. For example, a
                // daily sd of 0.01 with factor 252 gives 0.01 * 15.87 * 100 ≈ 15.87%.
                double sd = (localVariance > 0 ? Math.Sqrt(localVariance) : 0) * sqrtAnnual * 100.0;
                hv.Add(sd);
            }

            return new Dictionary<string, List<double>>
            {
                { "HV", hv }
            };
        }
    }
}
