/*
 * Computes oscillator and trend series for charting from Skender Quote sequences. Each method
 * calls one library indicator and turns its nullable results into plain double lists keyed by
 * series name. The STC, SMI, Stochastic RSI and Stochastics methods without the _Generic suffix
 * also build horizontal level lines and paired Lower/Upper fill lists in two passes: first shading
 * bars inside a zone, then adding zero-height cushion bars where a zone is entered or left. The
 * _Generic variants hand only the levels and the bar count to AreaFillHelper.CreateLevelSeries and
 * merge its series into the result. The methods share no state, and all but CalculateSMA and
 * CalculateSuperTrend catch every exception and return an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;
using System.Windows;
using Newtonsoft.Json;

namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        /// <summary>
        /// Calculates the Schaff Trend Cycle (STC) indicator using the Skender library.
        /// Creates area fill values for overbought/oversold regions, aligning colors with the main STC line.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateSchaffTrendCycle(
            IEnumerable<Quote> quotes,
            int cyclePeriods,
            int fastPeriods,
            int slowPeriods,
            double overboughtLevel = 75,
            double oversoldLevel = 25)
        {
            // Any exception from the library call or the loops below, such as Skender rejecting an
            // out-of-range period, is swallowed and returned as an empty dictionary, so callers
            // cannot tell a failure from empty input.
            try
            {
                // Skender yields one result per quote, with a null Stc during warmup. Nulls become
                // 0 here, so with the default levels those warmup bars sit below oversoldLevel and
                // receive oversold fill in the passes below.
                List<double> stcValues = quotes.GetStc(cyclePeriods, fastPeriods, slowPeriods)
                    .Select(r => r.Stc ?? 0).ToList();

                // Empty quotes give an empty STC list; returning here keeps every list built below
                // at the same nonzero count.
                if (!stcValues.Any()) return new Dictionary<string, List<double>>();

                int count = stcValues.Count;

                // The constant level lines span every bar, so they are aligned index for index
                // with stcValues.
                var resistanceLine = Enumerable.Repeat(overboughtLevel, count).ToList();
                var supportLine = Enumerable.Repeat(oversoldLevel, count).ToList();

                // These lists will be filled with values only when the STC line is within the respective zones.
                var overboughtFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                var overboughtFillUpper = Enumerable.Repeat(double.NaN, count).ToList();
                var oversoldFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                var oversoldFillUpper = Enumerable.Repeat(double.NaN, count).ToList();


                // 1. Create a perfect color fill for bars currently in the zones.
                for (int i = 0; i < count; i++)
                {
                    // Pass 1 treats each Lower/Upper pair as one band: for overbought the band
                    // runs from the level up to the value, for oversold from the value up to the
                    // level, so Lower never exceeds Upper. A value exactly on a level gets no fill
                    // because the tests are strict, and bars outside a zone keep NaN.
                    double currentStc = stcValues[i];

                    // If the current STC value is overbought...
                    if (currentStc > overboughtLevel)
                    {
                        overboughtFillLower[i] = overboughtLevel; // Fill between the overbought level and STC value
                        overboughtFillUpper[i] = currentStc;
                    }

                    // If the current STC value is oversold...
                    if (currentStc < oversoldLevel)
                    {
                        oversoldFillLower[i] = currentStc;
                        oversoldFillUpper[i] = oversoldLevel; // Fill between STC value and the oversold level
                    }
                }

                // 2. Add one-bar "cushions" ONLY at the edges of zones to ensure fluid transitions.
                // This loop does not touch bars in the middle of an existing zone.
                for (int i = 1; i < count; i++)
                {
                    // Pass 2 must run after pass 1 because it overwrites bars with a zero-height
                    // band at the level. Example with overbought 75 and STC 70, 80, 90, 72: pass 1
                    // fills bar 1 with 75..80 and bar 2 with 75..90. Here bar 0 becomes 75..75 on
                    // entry and bar 3 becomes 75..75 on exit, so the shaded area starts and ends
                    // at the level.
                    double prevStc = stcValues[i - 1];
                    double currentStc = stcValues[i];

                    // Entering Overbought Zone
                    if (prevStc <= overboughtLevel && currentStc > overboughtLevel)
                    {
                        // The cushion bar satisfied prevStc <= overboughtLevel, so pass 1 left it
                        // NaN and this write never replaces a real fill.
                        overboughtFillLower[i - 1] = overboughtLevel; // Cushion on previous bar
                        overboughtFillUpper[i - 1] = overboughtLevel;
                    }
                    // Exiting Overbought Zone
                    if (prevStc > overboughtLevel && currentStc <= overboughtLevel)
                    {
                        // A bar that both ends one run and precedes the next entry, as in 80, 70,
                        // 80, is written twice with the same level values, so the order of these
                        // checks does not change the result.
                        overboughtFillLower[i] = overboughtLevel; // Cushion on current bar
                        overboughtFillUpper[i] = overboughtLevel;
                    }

                    // Entering Oversold Zone
                    if (prevStc >= oversoldLevel && currentStc < oversoldLevel)
                    {
                        // The oversold checks mirror the overbought ones with the inequalities
                        // reversed. They write to separate lists, so overbought and oversold
                        // cushions never overwrite each other.
                        oversoldFillLower[i - 1] = oversoldLevel; // Cushion on previous bar
                        oversoldFillUpper[i - 1] = oversoldLevel;
                    }
                    // Exiting Oversold Zone
                    if (prevStc < oversoldLevel && currentStc >= oversoldLevel)
                    {
                        oversoldFillLower[i] = oversoldLevel; // Cushion on current bar
                        oversoldFillUpper[i] = oversoldLevel;
                    }
                }


                // Each Fill key pairs a Lower with an Upper series of the same zone. All seven
                // lists have count entries, one per quote.
                return new Dictionary<string, List<double>>
                {
                    ["Stc"] = stcValues,
                    ["Resistance"] = resistanceLine,
                    ["Support"] = supportLine,
                    // These are the special lines for the STC zone filling
                    ["Stc_OverboughtFillLower"] = overboughtFillLower,
                    ["Stc_OverboughtFillUpper"] = overboughtFillUpper,
                    ["Stc_OversoldFillLower"] = oversoldFillLower,
                    ["Stc_OversoldFillUpper"] = oversoldFillUpper
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Returns the same STC series as CalculateSchaffTrendCycle, including nulls mapped to 0.
        /// Level lines and fills come from AreaFillHelper.CreateLevelSeries, which receives only
        /// the two levels and the bar count, not the STC values.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateSchaffTrendCycle_Generic(
            IEnumerable<Quote> quotes,
            int cyclePeriods,
            int fastPeriods,
            int slowPeriods,
            double overboughtLevel = 75,
            double oversoldLevel = 25)
        {
            try
            {
                List<double> stcValues = quotes.GetStc(cyclePeriods, fastPeriods, slowPeriods)
                    .Select(r => r.Stc ?? 0).ToList();

                if (!stcValues.Any()) return new Dictionary<string, List<double>>();

                int count = stcValues.Count;

                // Settings to be used in CreateLevelSeries
                var fillSettings = new Dictionary<string, double>
                {
                    ["Resistance"] = overboughtLevel,
                    ["Support"] = oversoldLevel
                };

                // Use the generic helper method to create all lines and fills automatically
                var fillLines = AreaFillHelper.CreateLevelSeries(fillSettings, count);

                // Combine all results into the final dictionary.
                var result = new Dictionary<string, List<double>> { ["Stc"] = stcValues };
                // Helper series are copied in after Stc by indexer assignment, so a helper key
                // named Stc would replace the STC values rather than throw.
                foreach (var line in fillLines)
                {
                    result[line.Key] = line.Value;
                }

                return result;
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Converts quotes into an OoplesFinance StockData, runs its self-adjusting RSI, and
        /// derives percentile bands from the resulting series through CalculateDynamicZones. The
        /// percentiles and both lookbacks are passed through unchanged.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateSelfAdjustingRSI(
            IEnumerable<Quote> quotes, string maType = "SimpleMovingAverage", int length = 14,
            int smoothingLength = 21, double mult = 2.0, double lowerPercentile = 0.12,
            double upperPercentile = 0.88, int lookbackLower = 60, int lookbackUpper = 0)
        {
            try
            {
                var quoteList = quotes.ToList();
                // Fewer quotes than length returns an empty dictionary before any library work.
                // ToList materializes the quotes once, so the projections below do not enumerate
                // the source again.
                if (quoteList == null || quoteList.Count < length)
                    return new Dictionary<string, List<double>>();

                // Prepare data for OoplesFinance
                var open = quoteList.Select(q => (double)q.Open).ToList();
                // Quote prices and volume are decimal; each is cast to double. The six lists stay
                // index-aligned, one entry per quote.
                var high = quoteList.Select(q => (double)q.High).ToList();
                var low = quoteList.Select(q => (double)q.Low).ToList();
                var close = quoteList.Select(q => (double)q.Close).ToList();
                var volume = quoteList.Select(q => (double)q.Volume).ToList();
                var dateList = quoteList.Select(q => q.Date).ToList();

                var stockData = new OoplesFinance.StockIndicators.Models.StockData(
                    open, high, low, close, volume, dateList, OoplesFinance.StockIndicators.Enums.InputName.Close);

                // Call the SARSI calculation
                var movingAvgTypeEnum = (OoplesFinance.StockIndicators.Enums.MovingAvgType)
                    Enum.Parse(typeof(OoplesFinance.StockIndicators.Enums.MovingAvgType), maType);

                // maType must match a MovingAvgType member name exactly, because Enum.Parse with a
                // type and a string is case-sensitive. An unknown name throws ArgumentException,
                // which the catch turns into an empty result.
                var ooplesResult = OoplesFinance.StockIndicators.Calculations.CalculateSelfAdjustingRelativeStrengthIndex(
                    stockData, movingAvgTypeEnum, length, smoothingLength, mult);

                // Extract the SARSI result
                List<double> sarsiValues = new List<double>();
                // The Signal output is used when present; otherwise the first entry of
                // OutputValues is taken. With no outputs at all, sarsiValues stays empty.
                if (ooplesResult.OutputValues.ContainsKey("Signal"))
                {
                    sarsiValues = ooplesResult.OutputValues["Signal"].Select(v => (double)v).ToList();
                }
                else if (ooplesResult.OutputValues.Count > 0)
                {
                    sarsiValues = ooplesResult.OutputValues.First().Value.Select(v => (double)v).ToList();
                }

                // An empty series from either branch ends the call before CalculateDynamicZones
                // runs. The zones result must then provide LowerBand and UpperBand entries for the
                // dictionary below.
                if (sarsiValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                // Calculate adaptive zones (CalculateDynamicZones)
                var zones = CalculateDynamicZones(sarsiValues, lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);

                // Prepare the result dictionary
                return new Dictionary<string, List<double>>
                {
                    ["SelfAdjustingRSI"] = sarsiValues,
                    ["LowerBand"] = zones["LowerBand"],
                    ["UpperBand"] = zones["UpperBand"]
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Calculates a Simple Moving Average (SMA) from a list of closing prices.
        /// </summary>
        public static List<double> CalculateSMA(List<double> closes, int period)
        {
            // Fewer closes than period gives an empty list rather than an all-NaN one. Otherwise
            // the result has exactly one entry per close.
            if (closes == null || closes.Count < period)
                return new List<double>();

            var result = new List<double>();
            for (int i = 0; i < closes.Count; i++)
            {
                // The first period - 1 entries are NaN. Example: closes 1, 2, 3, 4 with period 3
                // give NaN, NaN, 2, 3. With period 0 every window is empty and the division is
                // 0/0, so every entry is NaN.
                if (i < period - 1)
                {
                    result.Add(double.NaN); // Not enough data for an average yet.
                }
                else
                {
                    // Calculate the average for the current window of 'period'.
                    double sum = closes.Skip(i - period + 1).Take(period).Sum();
                    // Each window is summed again from scratch through Skip and Take, so the work
                    // grows with closes.Count times period.
                    result.Add(sum / period);
                }
            }
            return result;
        }

        /// <summary>
        /// Calculates the Stochastic Momentum Index (SMI) indicator.
        /// Creates area fill values for overbought/oversold regions, with one-bar cushions at zone edges.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateSMI(
            IEnumerable<Quote> quotes,
            int lookbackPeriods,
            int firstSmoothPeriods,
            int secondSmoothPeriods,
            int signalPeriod,
            double overboughtLevel = 40,
            double oversoldLevel = -40)
        {
            try
            {
                var smiResultsObject = quotes.GetSmi(lookbackPeriods, firstSmoothPeriods, secondSmoothPeriods, signalPeriod);

                // Unlike the STC path, null warmup values become NaN here. Every comparison with
                // NaN is false, so those bars receive neither zone fill nor cushions.
                List<double> smiValues = smiResultsObject.Select(r => r.Smi ?? double.NaN).ToList();
                List<double> signalValues = smiResultsObject.Select(r => r.Signal ?? double.NaN).ToList();

                if (!smiValues.Any()) return new Dictionary<string, List<double>>();

                int count = smiValues.Count;
                var resistanceLine = Enumerable.Repeat(overboughtLevel, count).ToList();
                var supportLine = Enumerable.Repeat(oversoldLevel, count).ToList();

                var overboughtFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                var overboughtFillUpper = Enumerable.Repeat(double.NaN, count).ToList();
                var oversoldFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                var oversoldFillUpper = Enumerable.Repeat(double.NaN, count).ToList();

                // 1. Create perfect color fill for bars in main zones.
                for (int i = 0; i < count; i++)
                {
                    // Uses the same two-pass fill as CalculateSchaffTrendCycle, applied to the SMI
                    // line. The signal line plays no part in the zones.
                    double currentSmi = smiValues[i];
                    if (currentSmi > overboughtLevel)
                    {
                        overboughtFillLower[i] = overboughtLevel;
                        overboughtFillUpper[i] = currentSmi;
                    }
                    if (currentSmi < oversoldLevel)
                    {
                        oversoldFillLower[i] = currentSmi;
                        oversoldFillUpper[i] = oversoldLevel;
                    }
                }

                // 2. Add one-bar "cushions" ONLY at the edges of zones to ensure fluid transitions.
                for (int i = 1; i < count; i++)
                {
                    // Example with oversold -40 and SMI -30, -50, -45, -35: pass 1 gives bar 1 the
                    // band -50..-40 and bar 2 the band -45..-40. This pass sets bars 0 and 3 to
                    // -40..-40.
                    double prevSmi = smiValues[i - 1];
                    double currentSmi = smiValues[i];

                    // Entering Overbought Zone
                    if (prevSmi <= overboughtLevel && currentSmi > overboughtLevel)
                    {
                        overboughtFillLower[i - 1] = overboughtLevel;
                        overboughtFillUpper[i - 1] = overboughtLevel;
                    }
                    // Exiting Overbought Zone
                    if (prevSmi > overboughtLevel && currentSmi <= overboughtLevel)
                    {
                        overboughtFillLower[i] = overboughtLevel;
                        overboughtFillUpper[i] = overboughtLevel;
                    }

                    // Entering Oversold Zone
                    if (prevSmi >= oversoldLevel && currentSmi < oversoldLevel)
                    {
                        oversoldFillLower[i - 1] = oversoldLevel;
                        oversoldFillUpper[i - 1] = oversoldLevel;
                    }
                    // Exiting Oversold Zone
                    if (prevSmi < oversoldLevel && currentSmi >= oversoldLevel)
                    {
                        oversoldFillLower[i] = oversoldLevel;
                        oversoldFillUpper[i] = oversoldLevel;
                    }
                }

                // The keys here use an upper-case SMI and an SMI_ prefix, while
                // CalculateSMI_Generic returns the line under Smi.
                return new Dictionary<string, List<double>>
                {
                    ["SMI"] = smiValues,
                    ["Signal"] = signalValues,
                    ["Resistance"] = resistanceLine,
                    ["Support"] = supportLine,
                    ["SMI_OverboughtFillLower"] = overboughtFillLower,
                    ["SMI_OverboughtFillUpper"] = overboughtFillUpper,
                    ["SMI_OversoldFillLower"] = oversoldFillLower,
                    ["SMI_OversoldFillUpper"] = oversoldFillUpper
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Nulls become 0 here rather than NaN as in CalculateSMI. The fill series come from
        /// AreaFillHelper.CreateLevelSeries, which is given only the two levels and the count.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateSMI_Generic(
            IEnumerable<Quote> quotes,
            int lookbackPeriods,
            int firstSmoothPeriods,
            int secondSmoothPeriods,
            int signalPeriod,
            double overboughtLevel = 40,
            double oversoldLevel = -40)
        {
            try
            {
                var smiResultsObject = quotes.GetSmi(lookbackPeriods, firstSmoothPeriods, secondSmoothPeriods, signalPeriod);

                List<double> smiValues = smiResultsObject.Select(r => r.Smi ?? 0).ToList();
                List<double> signalValues = smiResultsObject.Select(r => r.Signal ?? 0).ToList();

                if (!smiValues.Any()) return new Dictionary<string, List<double>>();

                int count = smiValues.Count;

                // Settings to be used in CreateLevelSeries
                var fillSettings = new Dictionary<string, double>
                {
                    ["Support"] = oversoldLevel,
                    ["Resistance"] = overboughtLevel
                };

                // Use the generic helper method to create all lines and fills automatically
                var fillLines = AreaFillHelper.CreateLevelSeries(fillSettings, count);

                // Combine all results into the final dictionary.
                var result = new Dictionary<string, List<double>> { ["Smi"] = smiValues, ["Signal"] = signalValues };
                // Helper keys overwrite on collision, so a helper series named Smi or Signal would
                // replace the oscillator or signal values.
                foreach (var line in fillLines)
                {
                    result[line.Key] = line.Value;
                }

                return result;
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Calculates the Stochastic RSI indicator.
        /// Creates area fill values for regions above resistance and below support, with one-bar cushions at zone edges.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateStochasticRSI(
            IEnumerable<Quote> quotes,
            int rsiPeriod,
            int stochPeriod,
            int signalPeriod,
            int smoothPeriod,
            int resistanceLevel = 80,
            int supportLevel = 20,
            int midlineLevel = 50)
        {
            try
            {
                // Skender returns one result per quote. Null warmup values become 0, so with the
                // default support of 20 those bars fall into the below-support fill.
                var stochRsiResults = quotes.GetStochRsi(rsiPeriod, stochPeriod, signalPeriod, smoothPeriod);

                List<double> stochRsiValues = stochRsiResults.Select(r => r.StochRsi ?? 0).ToList();
                List<double> signalValues = stochRsiResults.Select(r => r.Signal ?? 0).ToList();

                if (!stochRsiValues.Any()) return new Dictionary<string, List<double>>();

                int count = stochRsiValues.Count;
                // The integer levels are widened to double for the constant lines. The comparisons
                // and fill writes below promote them the same way, so fills use exactly these
                // values.
                var resistanceLine = Enumerable.Repeat((double)resistanceLevel, count).ToList();
                var supportLine = Enumerable.Repeat((double)supportLevel, count).ToList();
                var midlineLine = Enumerable.Repeat((double)midlineLevel, count).ToList();

                var fillAboveLower = Enumerable.Repeat(double.NaN, count).ToList();
                var fillAboveUpper = Enumerable.Repeat(double.NaN, count).ToList();
                var fillBelowLower = Enumerable.Repeat(double.NaN, count).ToList();
                var fillBelowUpper = Enumerable.Repeat(double.NaN, count).ToList();

                // 1. Create perfect color fill for bars in main zones.
                for (int i = 0; i < count; i++)
                {
                    // Uses Above/Below names instead of overbought/oversold, but both passes
                    // follow the same rules as in CalculateSchaffTrendCycle. The midline is drawn
                    // only as a line and gets no fill.
                    double currentVal = stochRsiValues[i];
                    if (currentVal > resistanceLevel)
                    {
                        fillAboveLower[i] = resistanceLevel;
                        fillAboveUpper[i] = currentVal;
                    }
                    if (currentVal < supportLevel)
                    {
                        fillBelowLower[i] = currentVal;
                        fillBelowUpper[i] = supportLevel;
                    }
                }

                // 2. Add one-bar "cushions" ONLY at the edges of zones for fluid transitions.
                for (int i = 1; i < count; i++)
                {
                    double currentVal = stochRsiValues[i];
                    double prevVal = stochRsiValues[i - 1];

                    // Entering Resistance Zone (Fill Above)
                    if (prevVal <= resistanceLevel && currentVal > resistanceLevel)
                    {
                        fillAboveLower[i - 1] = resistanceLevel;
                        fillAboveUpper[i - 1] = resistanceLevel;
                    }
                    // Exiting Resistance Zone (Fill Above)
                    if (prevVal > resistanceLevel && currentVal <= resistanceLevel)
                    {
                        fillAboveLower[i] = resistanceLevel;
                        fillAboveUpper[i] = resistanceLevel;
                    }

                    // Entering Support Zone (Fill Below)
                    if (prevVal >= supportLevel && currentVal < supportLevel)
                    {
                        fillBelowLower[i - 1] = supportLevel;
                        fillBelowUpper[i - 1] = supportLevel;
                    }
                    // Exiting Support Zone (Fill Below)
                    if (prevVal < supportLevel && currentVal >= supportLevel)
                    {
                        fillBelowLower[i] = supportLevel;
                        fillBelowUpper[i] = supportLevel;
                    }
                }

                // Holds nine series, counting the extra Midline line, and every list has count
                // entries.
                var result = new Dictionary<string, List<double>>
                {
                    ["StochRsi"] = stochRsiValues,
                    ["Signal"] = signalValues,
                    ["Resistance"] = resistanceLine,
                    ["Support"] = supportLine,
                    ["Midline"] = midlineLine,
                    ["StochRsi_FillAboveLower"] = fillAboveLower,
                    ["StochRsi_FillAboveUpper"] = fillAboveUpper,
                    ["StochRsi_FillBelowLower"] = fillBelowLower,
                    ["StochRsi_FillBelowUpper"] = fillBelowUpper
                };

                return result;
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Calculates the Stochastics Oscillator indicator.
        /// Creates area fill values for overbought/oversold regions, with one-bar cushions at zone edges.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateStochastics(
            IEnumerable<Quote> quotes,
            int lookbackPeriod,
            int smoothK,
            int signalPeriod,
            double overboughtLevel = 80,
            double oversoldLevel = 20)
        {
            try
            {
                // Arguments follow Skender's GetStoch order of lookback, signal, then smoothing.
                // This differs from this method's own parameter order of lookback, smoothK,
                // signal.
                var stochResults = quotes.GetStoch(lookbackPeriod, signalPeriod, smoothK);

                // Null K and D values during warmup become 0. That lies below the default oversold
                // level of 20, so those bars receive oversold fill.
                List<double> kValues = stochResults.Select(r => r.K ?? 0).ToList();
                List<double> dValues = stochResults.Select(r => r.D ?? 0).ToList();

                if (!kValues.Any()) return new Dictionary<string, List<double>>();

                int count = kValues.Count;
                var resistanceLine = Enumerable.Repeat(overboughtLevel, count).ToList();
                var supportLine = Enumerable.Repeat(oversoldLevel, count).ToList();

                var overboughtFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                var overboughtFillUpper = Enumerable.Repeat(double.NaN, count).ToList();
                var oversoldFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                var oversoldFillUpper = Enumerable.Repeat(double.NaN, count).ToList();

                // 1. Create perfect color fill for bars in main zones.
                for (int i = 0; i < count; i++)
                {
                    // Zones are driven by K only. D is returned but never compared against the
                    // levels.
                    double currentK = kValues[i];
                    if (currentK > overboughtLevel)
                    {
                        overboughtFillLower[i] = overboughtLevel;
                        overboughtFillUpper[i] = currentK;
                    }
                    if (currentK < oversoldLevel)
                    {
                        oversoldFillLower[i] = currentK;
                        oversoldFillUpper[i] = oversoldLevel;
                    }
                }

                // 2. Add one-bar "cushions" ONLY at the edges of zones for fluid transitions.
                for (int i = 1; i < count; i++)
                {
                    double currentK = kValues[i];
                    double prevK = kValues[i - 1];

                    // Entering Overbought Zone
                    if (prevK <= overboughtLevel && currentK > overboughtLevel)
                    {
                        overboughtFillLower[i - 1] = overboughtLevel;
                        overboughtFillUpper[i - 1] = overboughtLevel;
                    }
                    // Exiting Overbought Zone
                    if (prevK > overboughtLevel && currentK <= overboughtLevel)
                    {
                        overboughtFillLower[i] = overboughtLevel;
                        overboughtFillUpper[i] = overboughtLevel;
                    }

                    // Entering Oversold Zone
                    if (prevK >= oversoldLevel && currentK < oversoldLevel)
                    {
                        oversoldFillLower[i - 1] = oversoldLevel;
                        oversoldFillUpper[i - 1] = oversoldLevel;
                    }
                    // Exiting Oversold Zone
                    if (prevK < oversoldLevel && currentK >= oversoldLevel)
                    {
                        oversoldFillLower[i] = oversoldLevel;
                        oversoldFillUpper[i] = oversoldLevel;
                    }
                }

                // Keys use the Stoch_ prefix for the fills, and all eight lists have count
                // entries.
                return new Dictionary<string, List<double>>
                {
                    ["K"] = kValues,
                    ["D"] = dValues,
                    ["Resistance"] = resistanceLine,
                    ["Support"] = supportLine,
                    ["Stoch_OverboughtFillLower"] = overboughtFillLower,
                    ["Stoch_OverboughtFillUpper"] = overboughtFillUpper,
                    ["Stoch_OversoldFillLower"] = oversoldFillLower,
                    ["Stoch_OversoldFillUpper"] = oversoldFillUpper
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Returns the same K and D as CalculateStochastics, with the same argument order passed to
        /// GetStoch. Levels and fills come from AreaFillHelper.CreateLevelSeries, given only the
        /// two levels and the count.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateStochastics_Generic(
            IEnumerable<Quote> quotes,
            int lookbackPeriod,
            int smoothK,
            int signalPeriod,
            double overboughtLevel = 80,
            double oversoldLevel = 20)
        {
            try
            {
                var stochResults = quotes.GetStoch(lookbackPeriod, signalPeriod, smoothK);

                List<double> kValues = stochResults.Select(r => r.K ?? 0).ToList();
                List<double> dValues = stochResults.Select(r => r.D ?? 0).ToList();

                if (!kValues.Any()) return new Dictionary<string, List<double>>();

                int count = kValues.Count;

                // Settings to be used in CreateLevelSeries
                var fillSettings = new Dictionary<string, double>
                {
                    ["Support"] = oversoldLevel,
                    ["Resistance"] = overboughtLevel
                };

                // Use the generic helper method to create all lines and fills automatically
                var fillLines = AreaFillHelper.CreateLevelSeries(fillSettings, count);

                // Combine all results into the final dictionary.
                var result = new Dictionary<string, List<double>> { ["K"] = kValues, ["D"] = dValues };
                // Copied in after K and D by indexer assignment, so a helper series with either
                // name would replace it.
                foreach (var line in fillLines)
                {
                    result[line.Key] = line.Value;
                }

                return result;
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Splits Skender's SuperTrend results into two lists with one entry per quote. With no
        /// try/catch here, invalid arguments or library errors reach the caller instead of
        /// producing an empty dictionary.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateSuperTrend(IEnumerable<Quote> quotes, int period, double multiplier)
        {
            var superTrendResults = quotes.GetSuperTrend(period, multiplier);
            List<double> upperBand = new List<double>();
            List<double> lowerBand = new List<double>();

            // Each result adds exactly one entry to each list: the band that has a value goes to
            // its own list and the other list gets NaN, leaving gaps wherever the other band is
            // active. UpperBand is checked first, so a result carrying both bands would appear
            // only in upperBand.
            foreach (var result in superTrendResults)
            {
                if (result.UpperBand.HasValue)
                {
                    // The decimal band values are cast to double to fit the shared List<double>
                    // result type.
                    upperBand.Add((double)result.UpperBand.Value);
                    lowerBand.Add(double.NaN);
                }
                else if (result.LowerBand.HasValue)
                {
                    upperBand.Add(double.NaN);
                    lowerBand.Add((double)result.LowerBand.Value);
                }
                else
                {
                    // Results with neither band, such as warmup bars, add NaN to both lists, which
                    // keeps both lists index-aligned with the quotes.
                    upperBand.Add(double.NaN);
                    lowerBand.Add(double.NaN);
                }
            }

            // Return the bands as a dictionary
            return new Dictionary<string, List<double>>
    {
        { "UpperBand", upperBand },
        { "LowerBand", lowerBand }
    };
        }
    }
}
