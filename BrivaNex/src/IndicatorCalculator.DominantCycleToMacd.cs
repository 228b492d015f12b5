/*
 * Computes oscillator series for charting from quote or price lists and returns each as a
 * dictionary of named, bar-aligned lists of doubles. The dominant-cycle RSI is delegated to the
 * OoplesFinance library, while the double-smoothed RSI is computed here. Both pass their main
 * series to CalculateDynamicZones, which builds rolling percentile bands through
 * CalculatePercentile. The IFT path builds a chosen base oscillator, rescales it to a -5..+5
 * range, EMA-smooths it and squashes it with the inverse Fisher transform; CalculateIFTPaint
 * reuses that result to label each bar +1, 0 or -1. MACD and the double-smoothed RSI share the
 * SMA-seeded CalculateEMA helper, which pads its warm-up with zeros; CalculateDynamicZones throws
 * on bad arguments, while several other public methods catch failures and return an empty or
 * NaN-filled dictionary.
 */
using System;
using System.Collections.Generic;
using Skender.Stock.Indicators;
using System.Linq;
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        // ==================== DOMINANT CYCLE TUNED RSI ====================
        
        /// <summary>
        /// Calculates Dominant Cycle Tuned RSI using OoplesFinance library
        /// Adaptive RSI implementation based on Ehlers' Dominant Cycle Tuned principles
        /// </summary>
        public static Dictionary<string, List<double>> CalculateDominantCycleTunedRSI(
            IEnumerable<Skender.Stock.Indicators.Quote> quotes,
            int length = 5,
            double lowerPercentile = 0.12,
            double upperPercentile = 0.88,
            int lookbackLower = 60,
            int lookbackUpper = 0)
        {
            try
            {
                var quotesList = quotes.ToList();

                // Check for minimum bar requirement (100 bars minimum for cycle detection)
                var minBars = Math.Max(100, length * 10);
                // With the default length of 5, minBars is max(100, 50) = 100; a length of 15
                // raises it to 150.
                if (quotesList == null || quotesList.Count < minBars)
                {
                    MessageBox.Show($"Dominant Cycle Tuned RSI requires at least {minBars} bars of data for accurate cycle detection.\n\nCurrent data: {quotesList?.Count ?? 0} bars\n\nPlease load more historical data.",
                        "Insufficient Data", MessageBoxButton.OK, MessageBoxImage.Information);
                    // An empty dictionary is the failure result, so callers must check for keys
                    // before reading any series.
                    return new Dictionary<string, List<double>>();
                }

                // Convert quotes to arrays
                var openArray = quotesList.Select(q => (double)q.Open).ToList();
                var highArray = quotesList.Select(q => (double)q.High).ToList();
                var lowArray = quotesList.Select(q => (double)q.Low).ToList();
                var closeArray = quotesList.Select(q => (double)q.Close).ToList();
                var volumeArray = quotesList.Select(q => (double)q.Volume).ToList();
                // Every list is projected from quotesList in the same order, so index i refers to
                // the same bar in each of them.
                var dateArray = quotesList.Select(q => q.Date).ToList();
                
                // Create StockData object
                var stockData = new OoplesFinance.StockIndicators.Models.StockData(
                    openArray,
                    highArray,
                    lowArray,
                    closeArray,
                    volumeArray,
                    dateArray);
                
                // Calculate Dominant Cycle Tuned RSI
                var result = OoplesFinance.StockIndicators.Calculations.CalculateDominantCycleTunedRelativeStrengthIndex(stockData, length);
                
                // Convert to List - try the known output names in order
                List<double> dcRsi = new List<double>();

                // The keys are probed in a fixed order and the first one found wins, so a result
                // containing both "Rsi" and "Signal" yields the "Rsi" series.
                if (result.OutputValues.ContainsKey("Rsi"))
                {
                    dcRsi = result.OutputValues["Rsi"].Select(v => (double)v).ToList();
                }
                else if (result.OutputValues.ContainsKey("Signal"))
                {
                    dcRsi = result.OutputValues["Signal"].Select(v => (double)v).ToList();
                }
                else if (result.OutputValues.ContainsKey("DctRsi"))
                {
                    dcRsi = result.OutputValues["DctRsi"].Select(v => (double)v).ToList();
                }
                else if (result.OutputValues.Count > 0)
                {
                    // Fallback: use first available property
                    var firstKey = result.OutputValues.Keys.First();
                    // The fallback takes whichever key the dictionary enumerates first.
                    dcRsi = result.OutputValues[firstKey].Select(v => (double)v).ToList();
                }
                
                // An empty series is returned early; CalculateDynamicZones would otherwise throw
                // on an empty array.
                if (dcRsi.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }
                
                // Calculate dynamic bands using percentiles
                var bands = CalculateDynamicZones(
                    dcRsi.ToArray(),
                    lowerPercentile,
                    upperPercentile,
                    lookbackLower,
                    lookbackUpper
                );
                
                // CalculateDynamicZones returns one band entry per RSI value, so all three lists
                // share the same length; with the default lookbackLower of 60, the first 59 band
                // entries are NaN.
                return new Dictionary<string, List<double>>
                {
                    ["DominantCycleTunedRSI"] = dcRsi,
                    ["UpperBand"] = bands["UpperBand"],
                    ["LowerBand"] = bands["LowerBand"]
                };
            }
            catch (Exception ex)
            {
                // Argument errors thrown by CalculateDynamicZones, such as lowerPercentile not
                // below upperPercentile, also end up in this dialog.
                MessageBox.Show($"Dominant Cycle Tuned RSI calculation failed:\n\n{ex.Message}\n\nThis indicator may require more data points (try loading more bars).",
                    "Calculation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return new Dictionary<string, List<double>>();
            }
        }
        
        // ==================== DOUBLE SMOOTHED RSI ====================
        
        /// <summary>
        /// Calculates Double Smoothed RSI (Matrix indicator)
        /// Double EMA smoothing of the distances to the recent high and low
        /// </summary>
        public static Dictionary<string, List<double>> CalculateDoubleSmoothedRSI(
            IEnumerable<Skender.Stock.Indicators.Quote> quotes,
            string maType = "ExponentialMovingAverage",
            int length1 = 2,
            int length2 = 5,
            int length3 = 25,
            double lowerPercentile = 0.12,
            double upperPercentile = 0.88,
            int lookbackLower = 60,
            int lookbackUpper = 0)
        {
            // Unlike the dominant-cycle version, failures here return an empty dictionary
            // silently, with no dialog.
            try
            {
                var quotesList = quotes.ToList();
                
                // CalculateEMA sums the first period values, so the outer smoothing at length3
                // needs at least length3 bars.
                if (quotesList == null || quotesList.Count < length3)
                {
                    return new Dictionary<string, List<double>>();
                }
                
                // Calculate Smoothed RSI natively
                var closeData = quotesList.Select(q => (double)q.Close).ToList();
                int n = closeData.Count;

                // distances to the low and high over length1 bars
                var preSmoothLower = new List<double>();
                var preSmoothUpper = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    double cur = closeData[i];
                    // The window covers up to length1 closes ending at bar i and shrinks near the
                    // start: with length1 = 2, bar 0 sees only itself and bar 5 sees bars 4 and 5.
                    int start1 = Math.Max(0, i - length1 + 1);
                    double win1Max = System.Linq.Enumerable.Max(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(closeData, start1), i - start1 + 1));
                    double win1Min = System.Linq.Enumerable.Min(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(closeData, start1), i - start1 + 1));
                    // Both distances are never negative: the close minus the window low, and the
                    // window high minus the close.
                    preSmoothLower.Add(cur - win1Min);
                    preSmoothUpper.Add(win1Max - cur);
                }

                // double EMA smoothing at length2, then length3 bars
                var smoothedLower = CalculateEMA(CalculateEMA(preSmoothLower, length2), length3);
                // Each smoothed list has n entries. Because both EMA passes pad their warm-up with
                // zeros, entries before index length3 - 1 are 0, and the outer EMA's seed average
                // includes the inner EMA's zero padding.
                var smoothedUpper = CalculateEMA(CalculateEMA(preSmoothUpper, length2), length3);

                var result = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    double sLower = smoothedLower[i];
                    double sUpper = smoothedUpper[i];
                    // The formula reduces to 100 * sLower / (sLower + sUpper): sLower = 3 and
                    // sUpper = 1 give a ratio of 3 and an RSI of 75.
                    double ratio = sUpper != 0.0 ? sLower / sUpper : 0.0;
                    double rsi;
                    // sUpper is tested first, so when both are zero, including every warm-up bar,
                    // the value is 100; with length3 = 25, the first 24 outputs are 100.
                    if (sUpper == 0.0) rsi = 100.0;
                    else if (sLower == 0.0) rsi = 0.0;
                    else rsi = Math.Min(100.0, Math.Max(0.0, 100.0 - 100.0 / (1.0 + ratio)));
                    result.Add(rsi);
                }

                // The signal's SMA seed averages the first length3 RSI values, most of which are
                // the warm-up 100s, and its own first length3 - 1 entries are 0.
                var signal = CalculateEMA(result, length3); // signal line at length3
                
                // Calculate dynamic bands using percentiles
                var bands = CalculateDynamicZones(
                    result.ToArray(),
                    lowerPercentile,
                    upperPercentile,
                    lookbackLower,
                    lookbackUpper
                );
                    
                return new Dictionary<string, List<double>>
                {
                    ["DoubleSmoothedRSI"] = result,
                    ["Signal"] = signal,
                    ["UpperBand"] = bands["UpperBand"],
                    ["LowerBand"] = bands["LowerBand"]
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Calculates dynamic upper and lower bands using rolling percentiles
        /// </summary>
        /// <param name="indicatorValues">Array of indicator values to analyze</param>
        /// <param name="lowerPercentile">Percentile for lower band (e.g., 0.12 for 12th percentile)</param>
        /// <param name="upperPercentile">Percentile for upper band (e.g., 0.88 for 88th percentile)</param>
        /// <param name="lookbackLower">Lookback period for lower band calculation</param>
        /// <param name="lookbackUpper">Lookback period for upper band calculation (optional)</param>
        /// <returns>Dictionary containing LowerBand and UpperBand lists</returns>
        public static Dictionary<string, List<double>> CalculateDynamicZones(
            double[] indicatorValues,
            double lowerPercentile,
            double upperPercentile,
            int lookbackLower = 60,
            int lookbackUpper = 0)
        {
            // Validate parameters
            if (indicatorValues == null)
                throw new ArgumentNullException(nameof(indicatorValues), "Indicator values array cannot be null");
                
            // Validation runs outside the try block below, so these argument exceptions reach the
            // caller unwrapped.
            if (indicatorValues.Length == 0)
                throw new ArgumentException("Indicator values array cannot be empty", nameof(indicatorValues));
                
            if (lowerPercentile < 0 || lowerPercentile > 1)
                throw new ArgumentException("Lower percentile must be between 0 and 1", nameof(lowerPercentile));
                
            if (upperPercentile < 0 || upperPercentile > 1)
                throw new ArgumentException("Upper percentile must be between 0 and 1", nameof(upperPercentile));
                
            // Equal percentiles are rejected; the lower one must be strictly smaller.
            if (lowerPercentile >= upperPercentile)
                throw new ArgumentException("Lower percentile must be less than upper percentile");
                
            // lookbackUpper is not validated; any value of 0 or less makes the upper band reuse
            // lookbackLower.
            if (lookbackLower <= 0)
                throw new ArgumentException("Lower lookback period must be positive", nameof(lookbackLower));
            
            // Use lookbackLower if lookbackUpper is 0 or negative
            int upperLookback = (lookbackUpper <= 0) ? lookbackLower : lookbackUpper;
            
            // Anything thrown inside the band loop is rethrown as InvalidOperationException, with
            // the original as the inner exception.
            try
            {
                int arrayLength = indicatorValues.Length;
                var lowerBand = new List<double>(arrayLength);
                var upperBand = new List<double>(arrayLength);

                // Each index adds exactly one lower and one upper entry, so both bands match the
                // input length. With a lookback of 60, indices 0..58 are NaN and index 59 is the
                // first to use values 0..59.
                for (int i = 0; i < arrayLength; i++)
                {
                    // Calculate lower band for this point
                    if (i < lookbackLower - 1)
                    {
                        lowerBand.Add(double.NaN);
                    }
                    else
                    {
                        int windowStart = i - lookbackLower + 1;
                        double[] window = new double[lookbackLower];
                        // If the lookback exceeds the array length, this branch is never reached;
                        // 50 values with a lookback of 60 produce an all-NaN band.
                        Array.Copy(indicatorValues, windowStart, window, 0, lookbackLower);

                        // Keep only valid (non-NaN, non-Infinity) values
                        double[] validValues = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();

                        // A window holding only NaN or infinite values yields NaN rather than a
                        // percentile.
                        if (validValues.Length == 0)
                        {
                            lowerBand.Add(double.NaN);
                        }
                        else
                        {
                            // The percentile is taken over valid values only, so NaN entries
                            // shrink the sample rather than counting as values.
                            double lowerValue = CalculatePercentile(validValues, lowerPercentile);
                            lowerBand.Add(lowerValue);
                        }
                    }

                    // Calculate upper band for this point
                    if (i < upperLookback - 1)
                    {
                        upperBand.Add(double.NaN);
                    }
                    else
                    {
                        // This is the same windowing as the lower band, using its own lookback, so
                        // the two bands can start at different indices.
                        int windowStart = i - upperLookback + 1;
                        double[] window = new double[upperLookback];
                        Array.Copy(indicatorValues, windowStart, window, 0, upperLookback);

                        // Keep only valid (non-NaN, non-Infinity) values
                        double[] validValues = window.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();

                        if (validValues.Length == 0)
                        {
                            upperBand.Add(double.NaN);
                        }
                        else
                        {
                            double upperValue = CalculatePercentile(validValues, upperPercentile);
                            upperBand.Add(upperValue);
                        }
                    }
                }

                return new Dictionary<string, List<double>>
                {
                    ["LowerBand"] = lowerBand,
                    ["UpperBand"] = upperBand
                };
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error calculating dynamic zones", ex);
            }
        }
        
        /// <summary>
        /// Calculates a percentile from an array of values
        /// </summary>
        /// <param name="values">Values to analyze</param>
        /// <param name="percentile">Percentile to calculate (0.0 to 1.0)</param>
        /// <returns>Calculated percentile value</returns>
        private static double CalculatePercentile(double[] values, double percentile)
        {
            if (values == null || values.Length == 0)
                return double.NaN;

            // The window is sorted on a copy, so the caller's array keeps its order.
            double[] sorted = (double[])values.Clone();
            Array.Sort(sorted);
            // For example, with count 60 and percentile 0.12: 0.12 * 60 = 7.2, which rounds up to
            // 8, giving index 7 (the 8th smallest value); 0.88 gives 52.8, which rounds up to 53,
            // giving index 52.
            int count = sorted.Length;

            // Calculate percentile index (using ceiling approach)
            int index = (int)Math.Ceiling(percentile * count) - 1;

            // Ensure index is within bounds
            if (index < 0)
                index = 0;
            // A percentile of 0 computes -1 and is clamped to 0; the upper clamp keeps the index
            // within the array.
            if (index >= count)
                index = count - 1;

            // The result is always one of the sample values; no interpolation between neighbours
            // is done.
            return sorted[index];
        }
        
        /// <summary>
        /// Alternate method to calculate dynamic zones using List<double> instead of arrays
        /// Useful if your indicator values are already in a List
        /// </summary>
        public static Dictionary<string, List<double>> CalculateDynamicZones(
            List<double> indicatorValues,
            double lowerPercentile,
            double upperPercentile,
            int lookbackLower = 60,
            int lookbackUpper = 0)
        {
            // A null list is rejected here, before ToArray would be called on it.
            if (indicatorValues == null)
                throw new ArgumentNullException(nameof(indicatorValues));
            
            // Convert List to array and call main method
            return CalculateDynamicZones(
                indicatorValues.ToArray(),
                lowerPercentile,
                upperPercentile,
                lookbackLower,
                lookbackUpper
            );
        }

        
        // ---------- HULL MA ----------
        public static List<double> CalculateHullMA(IEnumerable<Quote> quotes, int lookbackPeriods)
        {
            // GetValueOrDefault turns the null warm-up results into 0, so early bars plot as 0
            // rather than as gaps.
            return Skender.Stock.Indicators.Indicator.GetHma(quotes, lookbackPeriods)
                        .Select(r => r.Hma.GetValueOrDefault())
                        .ToList();
        }

        // Calculate IFT (Inverse Fisher Transform) Oscillator
        public static Dictionary<string, List<double>> CalculateIFTOscillator(
            List<double> prices, int oscType, int length, int smooth)
        {
            // On any failure the returned dictionary has no "IFT" key, which CalculateIFTPaint
            // checks for.
            try
            {
                // Convert prices to MarketData format for our oscillator
                var marketData = new List<BrivaNex.Models.MarketData>();
                // Only closes are known, so each bar gets open = high = low = close; any high/low
                // range the oscillator uses is therefore the range of the closes.
                for (int i = 0; i < prices.Count; i++)
                {
                    marketData.Add(new BrivaNex.Models.MarketData
                    {
                        Close = prices[i],
                        High = prices[i],
                        Low = prices[i],
                        Open = prices[i],
                        Volume = 1000 // Dummy volume
                    });
                }

                // Build the base oscillator
                var oscillator = BuildOscillatorForIFT(marketData, oscType, length);

                // Apply IFT transformation with smoothing
                var iftSmooth = BuildIftTransform(oscillator, length, smooth);

                // Convert to List<double> for chart display
                var iftResult = new List<double>();
                foreach (var val in iftSmooth)
                {
                    iftResult.Add(val ?? double.NaN);
                }

                // Create overbought/oversold levels for coloring
                var obLine = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(0.5, prices.Count));
                var osLine = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(-0.5, prices.Count));
                var zeroLine = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Repeat(0.0, prices.Count));

                return new Dictionary<string, List<double>>
                {
                    { "IFT", iftResult },
                    { "OBLine", obLine },
                    { "OSLine", osLine },
                    { "ZeroLine", zeroLine }
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Build oscillator with double-nullable values
        /// </summary>
        private static List<double?> BuildOscillatorForIFT(List<BrivaNex.Models.MarketData> data, int typ, int len)
        {
            int n = data.Count;
            // Every entry starts as null; entries left null mark warm-up bars that
            // BuildIftTransform skips when finding the range.
            var osc = new List<double?>(new double?[n]);

            switch (typ)
            {
                case 1: // RSI
                {
                    var quotes = data.ToQuote();
                    // Skender returns one RSI result per quote, with a null Rsi during warm-up, so
                    // rsi[i] lines up with data[i].
                    var rsi = quotes.GetRsi(len).ToList();
                    for (int i = 0; i < n; i++)
                        osc[i] = rsi[i].Rsi;
                    break;
                }
                case 2: // Stochastic
                {
                    var quotes = data.ToQuote();
                    // Null stochastic values become NaN so the EMA helper can carry them; they are
                    // turned back into null below.
                    var stoch = quotes.GetStoch(len, 1, 1).Select(r => r.Oscillator.GetValueOrDefault(double.NaN)).ToList();
                    var smoothed = ApplyEmaForIFT(stoch, 3); // Light EMA smoothing
                    for (int i = 0; i < n; i++)
                        osc[i] = double.IsNaN(smoothed[i]) ? (double?)null : smoothed[i];
                    break;
                }
                case 3: // Momentum
                {
                    // This is the percentage change over len bars: with len = 10, osc[10] = 100 *
                    // (close10 - close0) / close0. The first len entries stay null.
                    for (int i = len; i < n; i++)
                        osc[i] = 100.0 * (data[i].Close - data[i - len].Close) / data[i - len].Close;
                    break;
                }
                case 4: // MACD-Lines (simplified)
                {
                    // The 12/26 periods are scaled by len/10 with integer division: len 10 gives
                    // 12 and 26, and len 5 gives 6 and 13.
                    int e1 = (12 * len) / 10;
                    int e2 = (26 * len) / 10;
                    var ema1 = ComputeEmaForIFT(data, e1);
                    var ema2 = ComputeEmaForIFT(data, e2);
                    for (int i = 0; i < n; i++)
                    {
                        osc[i] = (ema1[i] is not null && ema2[i] is not null)
                                 ? ema1[i]!.Value - ema2[i]!.Value : (double?)null;
                    }
                    break;
                }
                default:
                    // Any unknown type falls back to RSI by recursing with type 1.
                    return BuildOscillatorForIFT(data, 1, len); // RSI default
            }
            return osc;
        }

        /// <summary>
        /// Build IFT transformation: scale oscillator to +/-5, smooth it, then apply the inverse Fisher transform
        /// </summary>
        private static List<double?> BuildIftTransform(List<double?> osc, int len, int smooth)
        {
            int n = osc.Count;
            // The range lookback is five times the oscillator length; len 14 gives 70 bars.
            int ht = 5 * len;
            var amp = new double[n];
            var v1 = new double[n];
            var vFisher = new double[n];
            var fisher = new List<double?>(new double?[n]);

            double prev = 0.0;

            for (int i = 0; i < n; ++i)
            {
                int s = Math.Max(0, i - ht + 1);
                double maxH = double.MinValue, minL = double.MaxValue;

                // find max/min of the oscillator over ht bars
                for (int k = s; k <= i; ++k)
                {
                    // Null warm-up values are skipped. When every value in the window is null,
                    // osc[i] is also null, so v1[i] keeps its initial 0.
                    if (osc[k] is not null)
                    {
                        maxH = Math.Max(maxH, osc[k]!.Value);
                        minL = Math.Min(minL, osc[k]!.Value);
                    }
                }

                double range = maxH - minL;
                // amp maps the window range onto 10 units: with min 30 and max 70, amp is 0.25,
                // and osc 60 gives (60 - 30) * 0.25 - 5 = 2.5. A flat window reuses the previous
                // amp, which is 0 at the start.
                amp[i] = range != 0 ? 10.0 / range : prev;
                prev = amp[i];

                // v1 = amp * (osc - minL) - 5.0
                if (osc[i] is not null)
                    v1[i] = (osc[i]!.Value - minL) * amp[i] - 5;

                // The first smoothed value is seeded directly with v1[0], with no warm-up.
                if (i == 0)
                    vFisher[i] = v1[i]; // Initialize first value
                else
                {
                    // Apply EMA smoothing
                    double alpha = 2.0 / (smooth + 1.0);
                    // alpha is 2 / (smooth + 1); smooth 9 gives 0.2, so each new value carries a
                    // 20% weight.
                    vFisher[i] = alpha * v1[i] + (1.0 - alpha) * vFisher[i - 1];
                }

                // Inverse Fisher: (exp(2*v) - 1) / (exp(2*v) + 1)
                double expVal = Math.Exp(2 * vFisher[i]);
                // This expression equals tanh(vFisher), which lies within -1..1; a value of 2.5
                // maps to about 0.987.
                fisher[i] = (expVal + 1) != 0 ? (expVal - 1) / (expVal + 1) : 0.0;
            }

            return fisher;
        }

        /// <summary>
        /// Helper method to compute EMA for MarketData
        /// </summary>
        private static List<double?> ComputeEmaForIFT(List<BrivaNex.Models.MarketData> data, int len)
        {
            int n = data.Count;
            var result = new List<double?>(new double?[n]);
            // Unlike CalculateEMA, this EMA is seeded with the first close rather than an SMA, so
            // every entry is set from index 0 on.
            double alpha = 2.0 / (len + 1.0);
            
            for (int i = 0; i < n; i++)
            {
                double close = data[i].Close;
                if (i == 0)
                    result[i] = close;
                else if (result[i - 1] is not null)
                    result[i] = alpha * close + (1 - alpha) * result[i - 1];
            }
            
            return result;
        }

        /// <summary>
        /// Helper method to apply EMA to a series of double values
        /// </summary>
        private static List<double> ApplyEmaForIFT(List<double> values, int len)
        {
            int n = values.Count;
            var result = new List<double>(new double[n]);
            double alpha = 2.0 / (len + 1.0);
            
            for (int i = 0; i < n; i++)
            {
                // A NaN input gives a NaN output, and the next valid value restarts the EMA from
                // itself instead of blending with the gap.
                if (double.IsNaN(values[i]))
                    result[i] = double.NaN;
                else if (i == 0 || double.IsNaN(result[i - 1]))
                    result[i] = values[i];
                else
                    result[i] = alpha * values[i] + (1 - alpha) * result[i - 1];
            }
            
            return result;
        }

        /// <summary>
        /// Calculate IFT with trend detection (PaintBars indicator)
        /// Returns IFT values and trend colors for coloring
        /// </summary>
        public static Dictionary<string, List<double>> CalculateIFTPaint(
            List<double> closeData, int oscType, int length, int smooth, 
            double upperThreshold, double lowerThreshold, int obOs, int obColor, int osColor)
        {
            try
            {
                // Calculate base IFT oscillator
                var iftResult = CalculateIFTOscillator(closeData, oscType, length, smooth);
                
                // A missing "IFT" key means CalculateIFTOscillator failed; only the NaN base line
                // is returned, with no "Trend" list.
                if (!iftResult.TryGetValue("IFT", out var iftValues))
                {
                    return new Dictionary<string, List<double>> 
                    { 
                        { "IFTPaint", System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(closeData, c => double.NaN)) }
                    };
                }

                // Create trend colors based on overbought/oversold + mode
                var trendColors = new List<double>(closeData.Count);
                // In threshold mode (obOs == 0) both comparisons are inclusive; any other obOs
                // value uses the zero line with strict comparisons, so exactly 0 stays neutral.
                for (int i = 0; i < iftValues.Count; i++)
                {
                    double ift = iftValues[i];
                    double color;
                    
                    if (double.IsNaN(ift))
                    {
                        color = 0; // Neutral
                    }
                    else if (obOs == 0) // OC mode (Overbought/Oversold)
                    {
                        if (ift >= upperThreshold)
                            color = 1; // Bullish (overbought = bullish in momentum indicators)
                        else if (ift <= lowerThreshold)
                            color = -1; // Bearish (oversold)
                        else
                            color = 0; // Neutral
                    }
                    else // ZL mode (Zero Line)
                    {
                        if (ift > 0)
                            color = 1; // Bullish (above zero line)
                        else if (ift < 0)
                            color = -1; // Bearish (below zero line)
                        else
                            color = 0; // Neutral
                    }
                    
                    trendColors.Add(color);
                }

                return new Dictionary<string, List<double>> 
                { 
                    { "IFTPaint", System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(closeData, c => double.NaN)) }, // Transparent base line
                    { "Trend", trendColors }
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>> 
                { 
                    { "IFTPaint", System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(closeData, c => double.NaN)) }
                };
            }
        }
        
        /// <summary>
        /// Calculate MACD (Moving Average Convergence Divergence)
        /// </summary>
        public static Dictionary<string, List<double>> CalculateMACD(List<double> values, int fastLength, int slowLength, int signalLength)
        {
            // CalculateEMA throws when there are fewer values than a period, and that failure
            // yields an empty dictionary here.
            try
            {
                // Calculate EMAs
                var fastEma = CalculateEMA(values, fastLength);
                var slowEma = CalculateEMA(values, slowLength);
                
                // Calculate MACD line (0 until the slow EMA is available)
                var macdLine = new List<double>();
                for (int i = 0; i < values.Count; i++)
                {
                    // The slow EMA is zero-padded before index slowLength - 1, so MACD is forced
                    // to 0 there; with periods 12/26, indices 0..24 are 0 and index 25 is the
                    // first real value.
                    if (i < slowLength - 1)
                        macdLine.Add(0);
                    else
                        macdLine.Add(fastEma[i] - slowEma[i]);
                }
                
                // Calculate signal line (EMA of MACD)
                var signalLine = CalculateEMA(macdLine, signalLength);
                
                // Calculate histogram (MACD - Signal), 0 until the signal line is available
                var histogram = new List<double>();
                for (int i = 0; i < macdLine.Count; i++)
                {
                    // The signal's SMA seed includes those forced zeros; with 26 and 9, the
                    // histogram stays 0 through index 32 and starts at index 33.
                    if (i < slowLength + signalLength - 2)
                        histogram.Add(0);
                    else
                        histogram.Add(macdLine[i] - signalLine[i]);
                }
                
                return new Dictionary<string, List<double>>
                {
                    ["MACD"] = macdLine,
                    ["Signal"] = signalLine,
                    ["Histogram"] = histogram
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }
        
        /// <summary>
        /// Helper method to calculate EMA
        /// </summary>
        private static List<double> CalculateEMA(List<double> values, int period)
        {
            var result = new List<double>();
            // The smoothing weight is 2 / (period + 1); a period of 10 gives about 0.1818.
            double multiplier = 2.0 / (period + 1);
            double ema = 0;
            
            // Calculate SMA for initial value
            double sum = 0;
            // The seed sum reads values[0..period-1], so a list shorter than period throws an
            // index exception.
            for (int i = 0; i < period; i++)
            {
                sum += values[i];
            }
            
            // Fill initial values with 0 up to where EMA starts
            for (int i = 0; i < period - 1; i++)
            {
                // period - 1 zeros are padded so the result has the same length as values and
                // index i stays aligned with the input.
                result.Add(0);
            }
            
            // Calculate initial EMA (SMA)
            ema = sum / period;
            result.Add(ema);
            
            // Calculate EMA for remaining values
            for (int i = period; i < values.Count; i++)
            {
                // This is the standard EMA update, equal to multiplier * value + (1 - multiplier)
                // * previous EMA.
                ema = (values[i] - ema) * multiplier + ema;
                result.Add(ema);
            }
            
            return result;
        }
    }
}
