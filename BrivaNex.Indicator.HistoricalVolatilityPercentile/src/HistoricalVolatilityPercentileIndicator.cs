/*
 * Computes, for a list of closing prices, how the current annualized historical volatility ranks
 * against the volatility of the bars just before it, and supplies the indicator's descriptive
 * metadata. GetDefinition declares three numeric parameters with defaults and a single plot named
 * "HVP". Calculate takes the matching values and makes three passes over the closes: log returns,
 * a rolling population standard deviation scaled to an annual percentage, then a percentile rank
 * against the preceding window. Bars without enough history hold zero at each stage.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.HistoricalVolatilityPercentile
{
    public class HistoricalVolatilityPercentileIndicator
    {
        public static IndicatorFinalObject GetDefinition()
        {
            var indicator = new IndicatorFinalObject("Historical Volatility Percentile")
            {
                Description = "Shows the percentile rank of current volatility compared to historical volatility",
                Category = IndicatorCategory.Oscillator,
                PrimaryTag = IndicatorPrimaryTag.Oscillator,
                SecondaryTags = IndicatorSecondaryTag.Oscillator,
                Creator = "Custom Implementation",
                Version = "1.1",
                BriefDescription = "Percentile rank of current HV over lookback period"
            };

            indicator.Parameters = new List<string> { "HVLength", "PercentileLength", "AnnualFactor" };
            indicator.InputTypes = new Dictionary<string, string> {
                { "HVLength", "Numeric" },
                { "PercentileLength", "Numeric" },
                { "AnnualFactor", "Numeric" }
            };
            indicator.DefaultSettings = new Dictionary<string, object> { 
                { "HVLength", 21 }, 
                { "PercentileLength", 252 }, 
                { "AnnualFactor", 252 } 
            };
            indicator.CalcOptions = new List<string> { "Close" };
            indicator.UsesLibrary = false;
            
            // Define plot
            indicator.Plots = new List<IndicatorFinalPlot>();
            // The plot name "HVP" is the same key under which Calculate returns its series.
            var hvpPlot = new IndicatorFinalPlot("HVP", 2, 0, "HV Percentile")
            {
                DisplayName = "HVP",
                ColorMode = PlotColorMode.ThemeColor,
                ThemeColorIndex = 0
            };
            indicator.Plots.Add(hvpPlot);

            return indicator;
        }
        public static Dictionary<string, List<double>> Calculate(
            List<double> closes,
            int hvlength,
            int percentilelength,
            int annualfactor
        )
        {
            int size = closes.Count;
            
            // Calculate daily log returns
            var logReturns = new List<double>(size);
            // The leading zero keeps logReturns index-aligned with closes, so logReturns[i] is the
            // return from bar i-1 into bar i.
            logReturns.Add(0); // First value has no previous close
            for (int i = 1; i < size; i++)
            {
                // A non-positive price would make the logarithm undefined or infinite, so such a
                // bar contributes a zero return instead.
                if (closes[i] > 0 && closes[i - 1] > 0)
                {
                    logReturns.Add(Math.Log(closes[i] / closes[i - 1]));
                }
                else
                {
                    logReturns.Add(0);
                }
            }

            // Calculate HV for each bar
            var hvValues = new List<double>(size);
            var annualizeFactor = Math.Sqrt(annualfactor);
            
            for (int i = 0; i < size; i++)
            {
                // The window runs from i-hvlength+1 to i and must skip the placeholder return at
                // index 0, so the first HV falls at i = hvlength; with hvlength 21, bars 0–20 are
                // 0 and bar 21 uses returns 1–21.
                if (i < hvlength)
                {
                    hvValues.Add(0);
                    continue;
                }

                // Calculate variance for the rolling window
                double sum = 0;
                double sumSquared = 0;
                for (int j = i - hvlength + 1; j <= i; j++)
                {
                    sum += logReturns[j];
                    sumSquared += logReturns[j] * logReturns[j];
                }

                double mean = sum / hvlength;
                // This is population variance computed as mean of squares minus squared mean;
                // rounding can leave it slightly negative, which the next line turns into zero.
                double variance = (sumSquared / hvlength) - (mean * mean);
                
                // Annualized steady HV % - no Bessel correction for steady volatility measure
                double hv = variance > 0 ? Math.Sqrt(variance) * annualizeFactor * 100 : 0;
                hvValues.Add(hv);
            }

            // Calculate percentile rank over lookback period
            var hvpValues = new List<double>(size);
            // Starting here makes the lookback i-percentilelength..i-1 begin at hvlength, so it
            // holds only computed HV values; with 21 and 252, bar 273 is compared with bars
            // 21–272.
            int startIndex = hvlength + percentilelength; // Need enough HV data points
            
            for (int i = 0; i < size; i++)
            {
                if (i < startIndex)
                {
                    hvpValues.Add(0);
                    continue;
                }

                double currentHV = hvValues[i];
                int lessThanCount = 0;

                // Count how many HV values in the lookback period are less than current
                for (int j = i - percentilelength; j < i; j++)
                {
                    // Ties do not count, so a flat volatility history ranks 0, and 100 is reached
                    // only when every lookback value is below the current one.
                    if (hvValues[j] < currentHV)
                        lessThanCount++;
                }

                // Calculate percentile rank (0-100)
                double percentile = ((double)lessThanCount / percentilelength) * 100;
                hvpValues.Add(percentile);
            }

            return new Dictionary<string, List<double>>
            {
                { "HVP", hvpValues }
            };
        }
    }
}
