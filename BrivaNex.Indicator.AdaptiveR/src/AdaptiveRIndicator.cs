using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Indicator.AdaptiveR;

public class AdaptiveRIndicator
{
    /// <summary>
    /// Builds the metadata the host reads for this indicator; the plot names registered here are
    /// the keys Calculate returns, so renaming one side means renaming the other.
    /// </summary>
    public static IndicatorFinalObject GetDefinition()
    {
        var indicatorObj = new IndicatorFinalObject("Adaptive R")
        {
            Description = "TSM's Adaptive R-Squared Moving Average. Uses exponential smoothing with adaptive factor based on directional correlation between price and time. Becomes responsive in trends (high R2) and smooth in choppy markets (low R2). Based on Trading Systems and Methods by Perry Kaufman.",
            Category = IndicatorCategory.Indicator,
            PrimaryTag = IndicatorPrimaryTag.Moving_Averages,
            SecondaryTags = IndicatorSecondaryTag.Adaptive,
            Creator = "Perry Kaufman (TSM), C# Implementation",
            Version = "1.0",
            BriefDescription = "Adaptive moving average with R-squared smoothing factor"
        };

        indicatorObj.CalcOptions = new List<string> { "Close" };
        indicatorObj.Parameters = new List<string> { "Period", "BullColor", "BearColor" };
        indicatorObj.InputTypes = new Dictionary<string, string>
        {
            { "Period", "Numeric" },
            { "BullColor", "Numeric" },
            { "BearColor", "Numeric" }
        };
        indicatorObj.DefaultSettings = new Dictionary<string, object>
        {
            { "Period", 9 },
            { "BullColor", 0 },
            { "BearColor", 0 }
        };
        indicatorObj.UsesLibrary = false;

        // Register plots
        indicatorObj.Plots = new List<IndicatorFinalPlot>();
        // Both lines share the main panel; at most bars only one holds a value, so together they
        // draw one line colored by slope.
        var bullishPlot = new IndicatorFinalPlot("BullishLine", System.Windows.Media.Colors.Green, 2, "Main");
        bullishPlot.DisplayName = "AR2 Rising";
        indicatorObj.Plots.Add(bullishPlot);
        var bearishPlot = new IndicatorFinalPlot("BearishLine", System.Windows.Media.Colors.Red, 2, "Main");
        bearishPlot.DisplayName = "AR2 Falling";
        indicatorObj.Plots.Add(bearishPlot);

        return indicatorObj;
    }

    /// <summary>
    /// Splits the smoothed series into a rising and a falling line, each as long as closes, by
    /// comparing each smoothed value with the one before it.
    /// </summary>
    public static Dictionary<string, List<double>> Calculate(
        List<double> closes, int period, int bullColor, int bearColor)
    {
        int count = closes.Count;

        var ar2 = CalculateAR2(closes, period);

        var bullLine = new List<double>(count);
        var bearLine = new List<double>(count);

        int prevTrend = 0;

        for (int i = 0; i < count; i++)
        {
            double currentValue = ar2[i];

            // Index 0 has no earlier value to compare, so both lines start with NaN.
            if (double.IsNaN(currentValue) || i == 0)
            {
                bullLine.Add(double.NaN);
                bearLine.Add(double.NaN);
                continue;
            }

            double previousValue = ar2[i - 1];

            int currentTrend;
            // A flat bar keeps the previous direction; at i = 1 with no direction yet, the trend
            // stays 0 and falls into the falling branch.
            if (currentValue > previousValue) currentTrend = 1;
            else if (currentValue < previousValue) currentTrend = -1;
            else currentTrend = prevTrend;

            // A flip is only counted once a direction exists, so the first classified bar never
            // counts as one.
            bool hasTrendChanged = (prevTrend != 0) && (currentTrend != prevTrend);

            if (currentTrend == 1) // Bullish
            {
                bullLine.Add(currentValue);
                bearLine.Add(hasTrendChanged ? currentValue : double.NaN);
            }
            else // Bearish
            {
                bearLine.Add(currentValue);
                bullLine.Add(hasTrendChanged ? currentValue : double.NaN);
            }

            prevTrend = currentTrend;
        }

        return new Dictionary<string, List<double>>
        {
            { "BullishLine", bullLine },
            { "BearishLine", bearLine }
        };
    }

    /// <summary>
    /// Adaptive R-Squared Moving Average (TSM reference implementation)
    /// Uses directional correlation as smoothing factor alpha, then applies exponential smoothing.
    /// </summary>
    private static List<double> CalculateAR2(List<double> prices, int period)
    {
        var result = new List<double>();

        if (prices == null || prices.Count == 0)
            return result;

        // The first two outputs copy the first two prices, seeding the smoothing before any window
        // is counted.
        double value = prices[0];
        result.Add(value);

        for (int i = 1; i < prices.Count; i++)
        {
            if (i > 1)
            {
                double r2 = ComputeDirectionalCorrelation(prices, period, i);
                // Squaring makes alpha depend on how one-sided the window is, not its direction:
                // all up (r = 1) or no ups (r = -1) gives alpha 1 and the value jumps to the
                // price, while 4 ups in 9 gives r = -0.111 and alpha about 0.012.
                double alpha = r2 * r2; // alpha in [0, 1]
                value += alpha * (prices[i] - value);
            }
            else
            {
                value = prices[i];
            }

            result.Add(value);
        }

        return result;
    }

    /// <summary>
    /// Directional correlation in [-1, 1] (TSM implementation).
    /// Returns 2 * (fraction of up moves) - 1.
    /// </summary>
    private static double ComputeDirectionalCorrelation(List<double> prices, int length, int endIndex)
    {
        if (length <= 0)
            return -2;

        int numUp = 0;
        // Indices at or below zero are skipped but the divisor stays length. Example: period 9 at
        // endIndex 2 with both moves up gives 2*2/9-1 = -0.556.
        for (int i = endIndex - length + 1; i <= endIndex; i++)
        {
            // An unchanged price counts as an up move.
            if (i > 0 && prices[i] >= prices[i - 1])
                numUp++;
        }

        return 2.0 * numUp / length - 1.0;
    }
}
