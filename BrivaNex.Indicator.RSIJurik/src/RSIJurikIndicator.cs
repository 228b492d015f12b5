/*
 * Computes a smoothed 0–100 momentum oscillator from closing prices and places two rolling
 * percentile bands around it. It also builds the indicator definition the host reads. The plot
 * names RSX, UpperBand and LowerBand declared by GetDefinition are the same keys Calculate
 * returns. Calculate runs every close through two parallel three-stage smoothing chains, one on
 * price change and one on its absolute value, and takes their ratio per bar. It then hands the
 * finished series to CalculateDynamicZones, which slides a trailing window over it and asks
 * CalculatePercentile for a nearest-rank value at each index. All working state is local to one
 * call, so calls do not affect each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Indicator.RSIJurik;

/// <summary>
/// Holds only static members; nothing is kept between calls.
/// </summary>
public class RSIJurikIndicator
{
    /// <summary>
    /// Builds the metadata object (parameters, defaults, plots and presets) without doing any
    /// calculation, returning a new object on each call.
    /// </summary>
    public static IndicatorFinalObject GetDefinition()
    {
        var indicator = new IndicatorFinalObject(name: "RSI JC")
        {
            Description =
                "RSI JC - A smoothed RSI oscillator using JC Moving Average technology for reduced lag and noise. Values range from 0-100 with overbought/oversold levels at 70/30.",
            Category = IndicatorCategory.Panel, // Goes in separate panel below chart
            PrimaryTag = IndicatorPrimaryTag.Momentum, // Momentum oscillator that tracks market momentum
            SecondaryTags = IndicatorSecondaryTag.SmoothingBased | IndicatorSecondaryTag.VolatilityBased,
            Creator = "Mark Jurik (Clone implementation)",
            Version = "1.0",
            BriefDescription = "Smoothed RSI with JC technology",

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
                { "Length", 14 },
                { "LowerPercentile", 0.12 },
                { "UpperPercentile", 0.88 },
                { "LookbackLower", 60 },
                { "LookbackUpper", 0 } // 0 = use same as LookbackLower
            },
            CalcOptions = new List<string> { "Close" },
            UsesLibrary = false,

            Plots = new List<IndicatorFinalPlot>()
        };

        // Add the RSI plot
        var rsiPlot = new IndicatorFinalPlot("RSX", lineThickness: 2, themeColorIndex: 0, panel: "RSI JC")
        {
            DisplayName = "RSI JC",
            ColorMode = PlotColorMode.Dynamic,
            ThemeColorIndex = 0
        };
        // The plot name RSX matches the key Calculate uses for the oscillator series.
        indicator.Plots.Add(rsiPlot);

        // Add dynamic upper zone boundary plot
        var upperZonePlot = new IndicatorFinalPlot("UpperBand", lineThickness: 1, themeColorIndex: 1, panel: "RSI JC")
        {
            DisplayName = "Upper Band",
            ColorMode = PlotColorMode.Custom,
            CustomColor = System.Windows.Media.Colors.Red,
            ShowInTooltip = false // Hide from tooltip
        };
        // UpperBand matches both the key Calculate returns and the UpperBandPlot name the presets
        // refer to.
        indicator.Plots.Add(upperZonePlot);

        // Add dynamic lower zone boundary plot
        var lowerZonePlot = new IndicatorFinalPlot("LowerBand", lineThickness: 1, themeColorIndex: 2, panel: "RSI JC")
        {
            DisplayName = "Lower Band",
            ColorMode = PlotColorMode.Custom,
            CustomColor = System.Windows.Media.Colors.Green,
            ShowInTooltip = false // Hide from tooltip
        };
        // LowerBand likewise matches the returned key and the presets' LowerBandPlot name.
        indicator.Plots.Add(lowerZonePlot);

        // Each preset pairs tunable parameters with pinned values and names the plots its rule
        // reads; both pin LookbackUpper to 0, so the upper band reuses the lower band's window.
        indicator.BestFitPresets = new List<BestFitPreset>
                {
                    new BestFitPreset
                    {
                        // This preset lets both Length and LookbackLower vary, while the second
                        // one below pins LookbackLower at 60 and varies only Length.
                        PresetKey  = "RSIJC_AdaptiveOBOS",
                        StyleHint  = "MeanReversion",
                        Direction  = BestFitTradeDirection.Both,
                        Tunables   = new List<BestFitParamMeta>
                        {
                            new BestFitParamMeta("Length", 5, 30, 5),
                            new BestFitParamMeta("LookbackLower", 30, 90, 15),
                        },
                        Fixed = new Dictionary<string, object>
                        {
                            ["LowerPercentile"] = 0.12,
                            ["UpperPercentile"] = 0.88,
                            ["LookbackUpper"]   = 0
                        },
                        RuleNames = new[] { "OBOSAdaptive" }
                        ,
                        MainPlot = "RSX",
                        UpperBandPlot = "UpperBand",
                        LowerBandPlot = "LowerBand"
                    },
                    new BestFitPreset
                    {
                        PresetKey  = "RSIJC_AdaptiveMidline",
                        StyleHint  = "Momentum",
                        Direction  = BestFitTradeDirection.Both,
                        Tunables   = new List<BestFitParamMeta>
                        {
                            new BestFitParamMeta("Length", 5, 30, 5)
                        },
                        Fixed = new Dictionary<string, object>
                        {
                            ["LowerPercentile"] = 0.12,
                            ["UpperPercentile"] = 0.88,
                            ["LookbackLower"]   = 60,
                            ["LookbackUpper"]   = 0
                        },
                        RuleNames = new[] { "ZeroCrossAdaptive" }
                        ,
                        MainPlot = "RSX",
                        UpperBandPlot = "UpperBand",
                        LowerBandPlot = "LowerBand"
                    }
                };

        return indicator;
    }

    /// <summary>
    /// Calculate RSI JC indicator
    /// </summary>
    /// <param name="closes">List of closing prices</param>
    /// <param name="length">RSI period</param>
    /// <param name="lowerPercentile">LHL - percentile for lower boundary (default 0.12)</param>
    /// <param name="upperPercentile">HL - percentile for upper boundary (default 0.88)</param>
    /// <param name="lookbackLower">Lookback period for LL calculation - used for BOTH LowerBand AND UpperBand if LookbackUpper = 0</param>
    /// <param name="lookbackUpper">Lookback period for HL calculation - if 0, uses lookbackLower</param>
    public static Dictionary<string, List<double>> Calculate(List<double> closes,
        int length,
        double lowerPercentile = 0.12,
        double upperPercentile = 0.88,
        int lookbackLower = 60,
        int lookbackUpper = 0)
    {
        // Gets one value per close, so an empty input yields an empty RSX and empty bands.
        var rsx = new List<double>();

        // Scaled price history
        var scaledPrices = new List<double>();

        // Momentum smoothing chain (three double-smoothing stages)
        var momentum1 = new List<double>();
        var momentum2 = new List<double>();
        var momentum3 = new List<double>();
        var momentum4 = new List<double>();
        var momentum5 = new List<double>();
        var momentum6 = new List<double>();

        // Absolute momentum smoothing chain (three double-smoothing stages)
        var absMomentum1 = new List<double>();
        var absMomentum2 = new List<double>();
        var absMomentum3 = new List<double>();
        var absMomentum4 = new List<double>();
        var absMomentum5 = new List<double>();
        var absMomentum6 = new List<double>();

        // Warm-up state tracking across iterations
        var periodHistory = new List<double>();
        var counterHistory = new List<double>();

        // Smoothing weight constants
        double alpha = 3.0 / (length + 2);
        // alpha is the weight each EMA step gives its new input and beta the weight kept from its
        // previous output; for length 14, alpha = 3/16 = 0.1875 and beta = 0.8125, so a larger
        // length smooths more.
        double beta = 1.0 - alpha;

        // Each bar reads only the previous bar's stage values, so a bar's result depends on every
        // close up to it and none after it.
        for (int i = 0; i < closes.Count; i++)
        {
            var close = closes[i];

            // Get previous values for each list (0 before the first bar)
            var prevScaled = scaledPrices.Count > 0 ? scaledPrices[scaledPrices.Count - 1] : 0.0;
            // Every chain starts from 0 instead of a seeded value.
            var prevMomentum1 = momentum1.Count > 0 ? momentum1[momentum1.Count - 1] : 0.0;
            var prevMomentum2 = momentum2.Count > 0 ? momentum2[momentum2.Count - 1] : 0.0;
            var prevMomentum3 = momentum3.Count > 0 ? momentum3[momentum3.Count - 1] : 0.0;
            var prevMomentum4 = momentum4.Count > 0 ? momentum4[momentum4.Count - 1] : 0.0;
            var prevMomentum5 = momentum5.Count > 0 ? momentum5[momentum5.Count - 1] : 0.0;
            var prevMomentum6 = momentum6.Count > 0 ? momentum6[momentum6.Count - 1] : 0.0;
            var prevAbsMomentum1 = absMomentum1.Count > 0 ? absMomentum1[absMomentum1.Count - 1] : 0.0;
            var prevAbsMomentum2 = absMomentum2.Count > 0 ? absMomentum2[absMomentum2.Count - 1] : 0.0;
            var prevAbsMomentum3 = absMomentum3.Count > 0 ? absMomentum3[absMomentum3.Count - 1] : 0.0;
            var prevAbsMomentum4 = absMomentum4.Count > 0 ? absMomentum4[absMomentum4.Count - 1] : 0.0;
            var prevAbsMomentum5 = absMomentum5.Count > 0 ? absMomentum5[absMomentum5.Count - 1] : 0.0;
            var prevAbsMomentum6 = absMomentum6.Count > 0 ? absMomentum6[absMomentum6.Count - 1] : 0.0;
            var prevPeriod = periodHistory.Count > 0 ? periodHistory[periodHistory.Count - 1] : 0.0;
            var prevCounter = counterHistory.Count > 0 ? counterHistory[counterHistory.Count - 1] : 0.0;

            // Scaling multiplies the signed and absolute chains by the same factor, so it cancels
            // in their ratio.
            var scaled = 100.0 * close; // Scale by 100
            scaledPrices.Add(scaled);

            // With the previous scaled price starting at 0, the first change is the whole scaled
            // close (close 10 gives 1000), and that jump enters every smoothing stage.
            var change = scaled - prevScaled;

            // Momentum smoothing
            var m1 = beta * prevMomentum1 + alpha * change;
            momentum1.Add(m1);

            // m1 is an EMA of the change and m2 an EMA of m1; with alpha 0.1875 and a first change
            // of 1000, m1 = 187.5 and m2 = 35.15625.
            var m2 = alpha * m1 + beta * prevMomentum2;
            momentum2.Add(m2);

            // 1.5·m1 − 0.5·m2 offsets part of the lag that double smoothing adds; from the numbers
            // above, stage1 = 281.25 − 17.578125 = 263.671875. The same EMA, EMA, combine step
            // repeats twice more on its own output.
            var stage1 = m1 * 1.5 - m2 * 0.5;
            var m3 = beta * prevMomentum3 + alpha * stage1;
            momentum3.Add(m3);

            var m4 = alpha * m3 + beta * prevMomentum4;
            momentum4.Add(m4);

            var stage2 = m3 * 1.5 - m4 * 0.5;
            var m5 = beta * prevMomentum5 + alpha * stage2;
            momentum5.Add(m5);

            var m6 = alpha * m5 + beta * prevMomentum6;
            momentum6.Add(m6);

            // The signed result of the third combine step, used as the numerator below.
            var smoothedMomentum = m5 * 1.5 - m6 * 0.5;

            // Absolute momentum smoothing
            var a1 = beta * prevAbsMomentum1 + alpha * Math.Abs(change);
            // This chain repeats the identical six-stage structure on |change|, so when every
            // change is non-negative it equals the signed chain and the ratio is 1.
            absMomentum1.Add(a1);

            var a2 = alpha * a1 + beta * prevAbsMomentum2;
            absMomentum2.Add(a2);

            var absStage1 = a1 * 1.5 - a2 * 0.5;
            var a3 = beta * prevAbsMomentum3 + alpha * absStage1;
            absMomentum3.Add(a3);

            var a4 = alpha * a3 + beta * prevAbsMomentum4;
            absMomentum4.Add(a4);

            var absStage2 = a3 * 1.5 - a4 * 0.5;
            var a5 = beta * prevAbsMomentum5 + alpha * absStage2;
            absMomentum5.Add(a5);

            var a6 = alpha * a5 + beta * prevAbsMomentum6;
            absMomentum6.Add(a6);

            // The denominator: the ratio is near +1 on steadily rising closes and near −1 on
            // steadily falling ones.
            var smoothedAbsMomentum = a5 * 1.5 - a6 * 0.5;

            // Warm-up period handling
            double counter = prevCounter == 0.0
                ? 1.0
                : (prevPeriod <= prevCounter
                    ? prevPeriod + 1.0
                    : prevCounter + 1.0);
            // counter depends only on bar position: it runs 1, 2, 3, 4, 5 on the first five bars
            // and then stays at 6, because once prevCounter reaches the period of 5, the
            // prevPeriod + 1 branch is taken.
            counterHistory.Add(counter);

            // period is length − 1 (or 5, if that is larger) on the first bar only, and 5 on every
            // later bar; the first-bar value only meets a counter of 1, so the warm-up comes out
            // the same for any length.
            double period = prevCounter == 0.0 && length - 1 >= 5 ? length - 1 : 5;
            periodHistory.Add(period);

            // changed can be 1 only while counter has not passed the period and the scaled close
            // moved; effectiveCounter drops to 0 when counter equals 5 on an unchanged close,
            // which still keeps that bar in warm-up.
            int changed = (period >= counter && scaled != prevScaled) ? 1 : 0;
            double effectiveCounter = (period == counter && changed == 0) ? 0.0 : counter;

            double value;
            // The condition first holds at index 5, so indices 0–4 are always 50; later bars also
            // fall back to 50 when the absolute chain is not positive, avoiding a zero or negative
            // denominator.
            if (period < effectiveCounter && smoothedAbsMomentum > 0.0)
            {
                // Maps the ratio from −1..1 onto 0..100: smoothedMomentum 20 over
                // smoothedAbsMomentum 40 gives (0.5 + 1) × 50 = 75.
                value = (smoothedMomentum / smoothedAbsMomentum + 1.0) * 50.0;
                // The combine steps use a negative weight, so the ratio is not held to ±1 by
                // construction; this holds the result to 0–100.
                value = Math.Max(0.0, Math.Min(100.0, value));
            }
            else
            {
                value = 50.0;
            }

            // Every stored RSX value therefore lies in 0–100, including the 50 fill-ins.
            double clamped = value > 100.0 ? 100.0 : value < 0.0 ? 0.0 : value;
            rsx.Add(clamped);
        }

        // Calculate dynamic boundaries using the RSI values
        var dynamicZones = CalculateDynamicZones(rsx.ToArray(), lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);

        // Return all data in a single dictionary
        return new Dictionary<string, List<double>>
        {
            { "RSX", rsx },
            { "LowerBand", dynamicZones["LowerBand"] },
            { "UpperBand", dynamicZones["UpperBand"] }
        };
    }

    /// <summary>
    /// Slides a fixed-size trailing window over the oscillator and takes a nearest-rank percentile
    /// at each index; each band has the input's count, with NaN until its window is full.
    /// </summary>
    private static Dictionary<string, List<double>> CalculateDynamicZones(double[] indicatorValues,
        double lowerPercentile,
        double upperPercentile,
        int lookbackLower = 60,
        int lookbackUpper = 0)
    {
        // If lookbackUpper is 0 or not specified, use lookbackLower for both zones
        int lookbackForUpper = (lookbackUpper <= 0) ? lookbackLower : lookbackUpper;

        int length = indicatorValues.Length;
        var lowerZone = new List<double>(length);
        var upperZone = new List<double>(length);

        // Each index copies a fresh window, so the cost grows with length × lookback; with the
        // defaults, both bands rank the same 60 values and differ only in percentile, since a
        // lookbackUpper of 0 or below falls back to lookbackLower.
        for (int i = 0; i < length; i++)
        {
            // Calculate lower boundary using lookbackLower
            if (i < lookbackLower - 1)
            {
                // With lookbackLower 60, indices 0–58 get NaN and index 59 is the first full
                // window, which still includes the five warm-up values of 50.
                lowerZone.Add(double.NaN);
            }
            else
            {
                // The window covers indices i − lookback + 1 through i inclusive, ending at the
                // current bar.
                int startIdx = i - lookbackLower + 1;
                var window = new double[lookbackLower];
                Array.Copy(indicatorValues, startIdx, window, 0, lookbackLower);

                // Non-finite values are dropped, so the percentile is ranked over however many
                // finite values remain, not the full lookback.
                var cleanWindow = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();

                if (cleanWindow.Length == 0)
                {
                    // If nothing finite remains, the band is NaN at this index.
                    lowerZone.Add(double.NaN);
                }
                else
                {
                    double lowValue = CalculatePercentile(cleanWindow, lowerPercentile);
                    lowerZone.Add(lowValue);
                }
            }

            // Calculate upper boundary using lookbackForUpper
            if (i < lookbackForUpper - 1)
            {
                // The same fill rule as the lower band, using lookbackForUpper.
                upperZone.Add(double.NaN);
            }
            else
            {
                int startIdx = i - lookbackForUpper + 1;
                var window = new double[lookbackForUpper];
                Array.Copy(indicatorValues, startIdx, window, 0, lookbackForUpper);

                var cleanWindow = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();

                if (cleanWindow.Length == 0)
                {
                    upperZone.Add(double.NaN);
                }
                else
                {
                    // When both bands share a window and upperPercentile exceeds lowerPercentile,
                    // this picks a later sorted index, so the upper band is not below the lower
                    // one.
                    double highValue = CalculatePercentile(cleanWindow, upperPercentile);
                    upperZone.Add(highValue);
                }
            }
        }

        return new Dictionary<string, List<double>>
        {
            { "LowerBand", lowerZone },
            { "UpperBand", upperZone }
        };
    }

    /// <summary>
    /// Returns the ceil(percentile × N)-th smallest value, with no interpolation between
    /// neighbours; null or empty input gives NaN.
    /// </summary>
    private static double CalculatePercentile(double[] values, double percentile)
    {
        if (values == null || values.Length == 0)
            return double.NaN;

        // Work on a sorted copy of the input values
        var sortedData = (double[])values.Clone();
        // Sorting a clone leaves the caller's window order untouched.
        Array.Sort(sortedData);

        int N_param = sortedData.Length; // This 'N_param' is used for percentIndex calculation

        // For N = 60, 0.12 × 60 = 7.2 rounds up to 8, giving index 7 (the eighth smallest), and
        // 0.88 × 60 = 52.8 gives index 52.
        int percentIndex = (int)Math.Ceiling(percentile * N_param) - 1;

        // Add clamping for safety
        if (percentIndex < 0) percentIndex = 0;
        // Clamping maps a percentile of 0 (index −1) to the smallest value and any percentile
        // above 1 to the largest.
        if (percentIndex >= N_param) percentIndex = N_param - 1;

        return sortedData[percentIndex];
    }
}
