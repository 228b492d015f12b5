/*
 * Turns price data into named indicator series for charting. Each public method takes quotes,
 * MarketData or plain price lists and computes one indicator, either through the Skender or
 * OoplesFinance libraries or with its own loop. It returns a dictionary from series name to a list
 * of doubles, with NaN marking bars that have no value. Most methods catch exceptions and return
 * an empty dictionary, so callers see a failure and too-short input the same way. Several methods
 * chain: CalculateRSI and CalculateRSI_Generic wrap the two RSI cores, NATR smoothing goes through
 * ApplyMovingAverageNATR, and CalculateSchaffHiLite converts MarketData before handing off to
 * CalculateSchaffHiLiteCore. These methods keep no state between calls and work only on locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Models;
using OoplesFinance.StockIndicators.Enums;
using BrivaNex.Models;
using BrivaNex.Services;
namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        // Money Flow Index (MFI)
        public static Dictionary<string, List<double>> CalculateMoneyFlowIndex_Generic(IEnumerable<Quote> quotes, int period, int resistanceLevel = 80, int supportLevel = 20, int midlineLevel = 50)
        {
            // Any exception from the library or the level helper ends in an empty dictionary, so
            // an empty result is the only failure signal callers get.
            try
            {
                // Bars where the library reports no MFI (the warm-up bars) become 0 rather than
                // NaN, so the start of the series plots at zero instead of leaving a gap.
                var mfiResults = Skender.Stock.Indicators.Indicator.GetMfi(quotes, period).Select(r => r.Mfi ?? 0).ToList();
                // After ToList the list is never null; the useful check is for empty input.
                if (mfiResults == null || mfiResults.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }
                // The count sizes the constant Support, Resistance and Midline series so that they
                // line up with the MFI series bar for bar.
                int count = mfiResults.Count;
                
                // Create level series using AreaFillHelper
                var levelSeries = AreaFillHelper.CreateLevelSeries(new Dictionary<string, double>
                {
                    ["Support"] = supportLevel,
                    ["Resistance"] = resistanceLevel,
                    ["Midline"] = midlineLevel
                }, count);
                
                // MFI is added first; the loop below then copies in each level series, overwriting
                // any key with the same name.
                var result = new Dictionary<string, List<double>>
                {
                    ["MFI"] = mfiResults
                };
                foreach (var kvp in levelSeries) { result[kvp.Key] = kvp.Value; }
                return result;
            }
            catch (Exception)
            {
                // Shares the empty-dictionary answer with the too-short case above.
                return new Dictionary<string, List<double>>();
            }
        }
        // Murrey Math Oscillator (MMOsc)
        public static Dictionary<string, List<double>> CalculateMurreyMathOsc(List<double> prices, int length, double mult)
        {
            // The MMOsc key is always present, even when the input is rejected, so callers can
            // index it without checking.
            var result = new Dictionary<string, List<double>>();
            var oscillatorValues = new List<double>();
            // Fewer prices than length gives an empty MMOsc list rather than an all-NaN one.
            if (prices == null || prices.Count < length)
            {
                result["MMOsc"] = oscillatorValues;
                return result;
            }
            // One output per input price, so the result lines up with prices index for index.
            for (int index = 0; index < prices.Count; index++)
            {
                if (index < length - 1)
                {
                    // The first length - 1 bars cannot fill a full window and are marked NaN.
                    oscillatorValues.Add(double.NaN);
                }
                else
                {
                    // The window is the trailing length bars including the current one; with
                    // length 3 at index 4, GetRange(2, 3) takes indices 2, 3 and 4.
                    var window = prices.GetRange(index - length + 1, length);
                    double highest = window.Max();
                    double lowest = window.Min();
                    double range = highest - lowest;
                    if (range == 0)
                    {
                        // A flat window has no range, and writing 0 avoids dividing by zero below.
                        oscillatorValues.Add(0);
                    }
                    else
                    {
                        // Calculate Y1 (Murrey Math scale or moving average component)
                        double y1 = lowest + mult * 4 * range; // Murrey Math multiplier
                        // Calculate MMOsc
                        double mmOscValue = (prices[index] - y1) / (range / 2);
                        // Example: with lowest 10, highest 20 and mult 0.125, y1 is 10 + 0.125 * 4
                        // * 10 = 15, the middle of the range, and a price of 18 gives (18 - 15) /
                        // 5 = 0.6. With that mult the value runs from -1 at the window low to +1
                        // at the high.
                        oscillatorValues.Add(mmOscValue);
                    }
                }
            }
            // The key is set again here because the early-return branch set it on a different
            // list.
            result["MMOsc"] = oscillatorValues;
            return result;
        }
        // Normalized Average True Range (NormalizedATR)
        public static Dictionary<string, List<double>> CalculateNormalizedATR(List<double> opens, List<double> highs, List<double> lows, 
            List<double> closes, int averageLength, string averageType, int smooth, string smoothAverageType, 
            double lowerPercentile = 0.12, double upperPercentile = 0.88, int lookbackLower = 60, int lookbackUpper = 0)
        {
            // Any exception, including a missing key in the helper results, ends in an empty
            // dictionary.
            try
            {
                // Only closes is length-checked; the other price lists are passed straight on to
                // the ATR calculation.
                if (closes == null || closes.Count < averageLength)
                {
                    return new Dictionary<string, List<double>>();
                }
                
                // Calculate ATR first
                var atrResult = CalculateAverageTrueRange(opens, highs, lows, closes, averageLength, averageType, 0, smoothAverageType);
                // Without an "ATR" series there is nothing to normalise, so the result is empty.
                if (atrResult == null || !atrResult.ContainsKey("ATR"))
                {
                    return new Dictionary<string, List<double>>();
                }
                
                // The ATR list drives the loop below and is indexed against closes, so it must not
                // be longer than closes.
                var atrValues = atrResult["ATR"];
                
                // Normalize ATR: (ATR / Close) * 100
                var normalizedATR = new List<double>();
                for (int i = 0; i < atrValues.Count; i++)
                {
                    // NaN ATR (warm-up) and a zero close both give NaN; the zero check avoids
                    // division by zero.
                    if (double.IsNaN(atrValues[i]) || closes[i] == 0)
                    {
                        normalizedATR.Add(double.NaN);
                    }
                    else
                    {
                        // Expresses ATR as a percentage of price; ATR 2 on a close of 50 gives 4.
                        double nATR = (atrValues[i] / closes[i]) * 100.0;
                        normalizedATR.Add(nATR);
                    }
                }
                
                // Apply smoothing if requested
                List<double> smoothedNATR = new List<double>();
                // Smoothing runs only for a positive smooth and more NATR values than the
                // smoothing period; otherwise SmoothedNATR is an all-NaN list of the same length,
                // not a copy of NATR.
                if (smooth > 0 && normalizedATR.Count > smooth)
                {
                    // Apply moving average smoothing
                    smoothedNATR = ApplyMovingAverageNATR(normalizedATR, smooth, smoothAverageType);
                }
                else
                {
                    // Keeps SmoothedNATR the same length as NATR so all four output series line
                    // up.
                    smoothedNATR = Enumerable.Repeat(double.NaN, normalizedATR.Count).ToList();
                }
                
                // Calculate dynamic zones using percentile
                var dynamicZones = CalculateDynamicZones(normalizedATR, lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);
                
                // The bands come from the raw NATR, not the smoothed one. If the zone dictionary
                // lacks either band key, the indexer throws and the catch returns an empty
                // dictionary.
                return new Dictionary<string, List<double>>
                {
                    ["NATR"] = normalizedATR,
                    ["SmoothedNATR"] = smoothedNATR,
                    ["LowerBand"] = dynamicZones["LowerBand"],
                    ["UpperBand"] = dynamicZones["UpperBand"]
                };
            }
            catch (Exception)
            {
                // Same empty answer as the too-short and missing-ATR cases.
                return new Dictionary<string, List<double>>();
            }
        }

        // Helper method for smoothing NATR values
        private static List<double> ApplyMovingAverageNATR(List<double> values, int period, string averageType)
        {
            // Used only by the simple moving average path; the Hull path builds and returns its
            // own list.
            var smoothed = new List<double>();
            
            // Use Hull MA for Hull smoothing
            if (averageType == "Hull")
            {
                // Create quotes for HMA calculation
                var quotes = new List<Quote>();
                // Skender needs dated quotes, so each value becomes one daily quote ending
                // yesterday, with open, high, low and close all equal, making the HMA of the close
                // the HMA of the values.
                var startDate = DateTime.Today.AddDays(-values.Count);
                for (int i = 0; i < values.Count; i++)
                {
                    // NaN cannot be cast to decimal, so it becomes 0 here; those zeros enter the
                    // Hull average like real values.
                    double val = double.IsNaN(values[i]) ? 0 : values[i];
                    quotes.Add(new Quote
                    {
                        Date = startDate.AddDays(i),
                        Open = (decimal)val,
                        High = (decimal)val,
                        Low = (decimal)val,
                        Close = (decimal)val,
                        Volume = 1000
                    });
                }
                
                // Skender returns one HMA result per quote, so the output matches values in
                // length.
                var hmaResults = Skender.Stock.Indicators.Indicator.GetHma(quotes, period).ToList();
                var result = new List<double>();
                foreach (var hmaResult in hmaResults)
                {
                    // Warm-up bars without an HMA come back as NaN.
                    result.Add(hmaResult.Hma.HasValue ? hmaResult.Hma.Value : double.NaN);
                }
                return result;
            }
            
            // Simple moving average otherwise
            for (int i = 0; i < period - 1; i++)
            {
                // Any averageType other than exactly "Hull" lands here. The first period - 1
                // positions are NaN because no full window exists yet.
                smoothed.Add(double.NaN);
            }
            
            for (int i = period - 1; i < values.Count; i++)
            {
                // NaN values inside the window are dropped before averaging; with period 3 and a
                // window of NaN, 2, 4 the result is 3.
                var window = values.Skip(i - period + 1).Take(period).Where(v => !double.IsNaN(v)).ToList();
                if (window.Count > 0)
                {
                    smoothed.Add(window.Average());
                }
                else
                {
                    // A window made up only of NaN values stays NaN.
                    smoothed.Add(double.NaN);
                }
            }
            
            // For period of at least 1, the list is as long as values.
            return smoothed;
        }
        // Parabolic SAR (SAR)
        public static Dictionary<string, List<double>> CalculateParabolicSAR_Prev(IEnumerable<Quote> quotes, double accelerationStep, double maxAccelerationFactor)
        {
            // Single series calculation (mixed uptrend/downtrend dots)
            var sarResults = Skender.Stock.Indicators.Indicator.GetParabolicSar(quotes, accelerationStep, maxAccelerationFactor);
            // A single series with one value per library result; uptrend and downtrend dots share
            // it.
            var sarValues = new List<double>();
            foreach (var sar in sarResults)
            {
                // Bars with no SAR value (warm-up) become NaN so indexes stay aligned with the
                // quotes.
                if (sar.Sar.HasValue)
                {
                    sarValues.Add((double)sar.Sar.Value);
                }
                else
                {
                    sarValues.Add(double.NaN);
                }
            }
            // Only the "SAR" key is returned; callers wanting split trend series use
            // CalculateParabolicSAR.
            return new Dictionary<string, List<double>> { { "SAR", sarValues } };
        }
        // Parabolic SAR: Returns separate uptrend and downtrend series
        public static Dictionary<string, List<double>> CalculateParabolicSAR(IEnumerable<Quote> quotes, double accelerationStep, double maxAccelerationFactor)
        {
            // Results are listed so they can be paired by index with the quotes list below.
            var sarResults = Skender.Stock.Indicators.Indicator.GetParabolicSar(quotes, accelerationStep, maxAccelerationFactor).ToList();
            var quotesList = quotes.ToList();
            
            var uptrendSarValues = new List<double>();
            var downtrendSarValues = new List<double>();
            
            for (int i = 0; i < sarResults.Count; i++)
            {
                var sar = sarResults[i];
                // The null guards the case where there are more results than quotes, which would
                // otherwise index past the end.
                var quote = i < quotesList.Count ? quotesList[i] : null;
                
                if (!sar.Sar.HasValue || quote == null)
                {
                    // Both series get NaN so they stay the same length as the results.
                    uptrendSarValues.Add(double.NaN);
                    downtrendSarValues.Add(double.NaN);
                    continue;
                }
                
                // Trend is judged against this bar's own low and high, not against the close.
                double sarValue = (double)sar.Sar.Value;
                double lowPrice = (double)quote.Low;
                double highPrice = (double)quote.High;
                
                // Determine trend: SAR below price = uptrend, SAR above price = downtrend
                if (sarValue < lowPrice)
                {
                    // Uptrend: SAR is below the low price
                    uptrendSarValues.Add(sarValue);
                    // Example: with low 100 and high 105, a SAR of 98 goes to the uptrend series
                    // only.
                    downtrendSarValues.Add(double.NaN);
                }
                else if (sarValue > highPrice)
                {
                    // Downtrend: SAR is above the high price
                    uptrendSarValues.Add(double.NaN);
                    // Example: with low 100 and high 105, a SAR of 107 goes to the downtrend
                    // series only.
                    downtrendSarValues.Add(sarValue);
                }
                else
                {
                    // SAR is within the price range (transition period)
                    uptrendSarValues.Add(double.NaN);
                    // A SAR equal to or inside the bar's range, such as 102 on a 100 to 105 bar,
                    // is left out of both series.
                    downtrendSarValues.Add(double.NaN);
                }
            }
            
            // Both lists have one entry per SAR result, and at each index at most one of them is
            // not NaN.
            return new Dictionary<string, List<double>>
            {
                { "UptrendSAR", uptrendSarValues },
                { "DowntrendSAR", downtrendSarValues }
            };
        }
        // Price Volume Trend (PVT)
        public static Dictionary<string, List<double>> CalculatePriceVolumeTrend(IEnumerable<Quote> quotes, string maType = "ExponentialMovingAverage", int length = 14)
        {
            // Failures such as a null quotes sequence, an unknown maType name or a library
            // exception all end in an empty dictionary.
            try
            {
                // Convert quotes to StockData
                var quotesList = quotes.ToList();
                // After ToList the list cannot be null; the check that matters is fewer quotes
                // than the signal length.
                if (quotesList == null || quotesList.Count < length)
                {
                    return new Dictionary<string, List<double>>();
                }

                // Decimal quote fields are converted to double, because the OoplesFinance
                // StockData built below takes lists of doubles.
                var openPrices = quotesList.Select(q => (double)q.Open).ToList();
                var highPrices = quotesList.Select(q => (double)q.High).ToList();
                var lowPrices = quotesList.Select(q => (double)q.Low).ToList();
                var closePrices = quotesList.Select(q => (double)q.Close).ToList();
                var volumes = quotesList.Select(q => (double)q.Volume).ToList();
                var dates = quotesList.Select(q => q.Date).ToList();

                // The lists are parallel and the same length, since all come from the same quotes.
                // maType must match a MovingAvgType member name exactly, or Enum.Parse throws and
                // the catch returns empty.
                var stockData = new StockData(openPrices, highPrices, lowPrices, closePrices, volumes, dates);

                // Parse MA type
                var maTypeEnum = Enum.Parse<MovingAvgType>(maType);

                // Calculate PVT using OoplesFinance
                var pvtResult = Calculations.CalculatePriceVolumeTrend(stockData, maTypeEnum, length);

                // Extract PVT and Signal values
                var pvtValues = new List<double>();
                var signalValues = new List<double>();

                // Each output key is read only if the library produced it; a missing "Signal"
                // leaves an empty Signal list beside a full PVT list.
                if (pvtResult.OutputValues.ContainsKey("Pvt"))
                {
                    pvtValues = pvtResult.OutputValues["Pvt"].Select(v => (double)v).ToList();
                }

                if (pvtResult.OutputValues.ContainsKey("Signal"))
                {
                    signalValues = pvtResult.OutputValues["Signal"].Select(v => (double)v).ToList();
                }

                // Without a PVT series the whole result is treated as a failure.
                if (pvtValues.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }

                // Signal may be shorter than PVT (even empty), so callers should not assume the
                // two align.
                return new Dictionary<string, List<double>>
                {
                    ["PVT"] = pvtValues,
                    ["Signal"] = signalValues
                };
            }
            catch (Exception)
            {
                return new Dictionary<string, List<double>>();
            }
        }
        // RSI
        public static Dictionary<string, List<double>> CalculateRSI(List<double> prices, int period, int resistanceLevel, int supportLevel, int midlineLevel)
        {
            // The outer try covers the level and fill building; the inner one covers the RSI
            // calculation.
            try
            {
                List<double> rsiValue = null;
                // CalculateRSI_Skender already returns an empty list on its own failure; this
                // catch handles anything that escapes it.
                try
                {
                    rsiValue = CalculateRSI_Skender(prices, period);
                }
                catch (Exception)
                {
                    return new Dictionary<string, List<double>>();
                }
                // Empty RSI (for example null prices) gives an empty dictionary.
                if (rsiValue == null || rsiValue.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }
                // The Skender path gives one RSI per price, so all series below align with prices.
                int count = rsiValue.Count;
                // Constant level lines, one value per bar, for plotting the horizontal guides.
                var support = Enumerable.Repeat((double)supportLevel, count).ToList();
                var resistance = Enumerable.Repeat((double)resistanceLevel, count).ToList();
                var midline = Enumerable.Repeat((double)midlineLevel, count).ToList();
                // Fill area above resistance line
                var rsiFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                // Each fill pair is NaN except where RSI is beyond its level, so shading the band
                // between lower and upper covers only the overbought or oversold parts.
                var rsiFillUpper = Enumerable.Repeat(double.NaN, count).ToList();
                // Fill area below support line
                var rsiSupportFillLower = Enumerable.Repeat(double.NaN, count).ToList();
                var rsiSupportFillUpper = Enumerable.Repeat(double.NaN, count).ToList();
                // NaN RSI values fail both comparisons, so warm-up bars get no fill.
                for (int i = 0; i < count; i++)
                {
                    double rsi = rsiValue[i];
                    // Strictly above resistance: the fill runs from the resistance line up to the
                    // RSI.
                    if (rsi > resistanceLevel)
                    {
                        rsiFillLower[i] = resistanceLevel;
                        rsiFillUpper[i] = rsi;
                    }
                    // Strictly below support: the fill runs from the RSI up to the support line.
                    if (rsi < supportLevel)
                    {
                        rsiSupportFillLower[i] = rsi;
                        rsiSupportFillUpper[i] = supportLevel;
                    }
                }
                // Handle transition points (crossing the lines) for both fills
                for (int i = 1; i < count; i++)
                {
                    // The second pass pins the bar just inside the line at a crossing to zero
                    // height, so each shaded shape starts and ends on the level line.
                    double prevRsi = rsiValue[i - 1];
                    double currRsi = rsiValue[i];
                    // Entering overbought: with resistance 70 and RSI going from 65 to 75, index i
                    // - 1 becomes 70/70 while index i keeps 70/75.
                    if (prevRsi <= resistanceLevel && currRsi > resistanceLevel)
                    {
                        rsiFillLower[i - 1] = resistanceLevel;
                        rsiFillUpper[i - 1] = resistanceLevel;
                    }
                    // Leaving overbought: the first bar back at or below the line is set to 70/70,
                    // closing the shape.
                    if (prevRsi > resistanceLevel && currRsi <= resistanceLevel)
                    {
                        rsiFillLower[i] = resistanceLevel;
                        rsiFillUpper[i] = resistanceLevel;
                    }
                    // Mirror of the resistance rules, with >= and < to match the strict < used for
                    // the support fill.
                    if (prevRsi >= supportLevel && currRsi < supportLevel)
                    {
                        rsiSupportFillLower[i - 1] = supportLevel;
                        rsiSupportFillUpper[i - 1] = supportLevel;
                    }
                    // Leaving oversold: the first bar back at or above support closes the shape on
                    // the line.
                    if (prevRsi < supportLevel && currRsi >= supportLevel)
                    {
                        rsiSupportFillLower[i] = supportLevel;
                        rsiSupportFillUpper[i] = supportLevel;
                    }
                }
                // Fill lists are always the full count long, with NaN wherever no shading applies.
                return new Dictionary<string, List<double>>
                {
                    ["RSI"] = rsiValue,
                    ["Support"] = support,
                    ["Resistance"] = resistance,
                    ["Midline"] = midline,
                    ["RSI_FillLower"] = rsiFillLower, ["RSI_FillUpper"] = rsiFillUpper,
                    ["RSI_SupportFillLower"] = rsiSupportFillLower, ["RSI_SupportFillUpper"] = rsiSupportFillUpper
                };
            }
            catch (Exception)
            {
                // Any other failure also ends in an empty dictionary.
                return new Dictionary<string, List<double>>();
            }
        }
        /// <summary>
        /// Wilder-style RSI computed directly from closes, seeded by a simple average of the first
        /// period changes.
        /// </summary>
        public static List<double> CalculateRSI_prev(List<double> closePrices, int period)
        {
            // Needs more than period prices. The result holds Count - period values and does
            // not line up index-for-index with closePrices.
            if (closePrices == null || closePrices.Count <= period)
            {
                return new List<double>();
            }
            var rsiValues = new List<double>();
            double averageGain = 0;
            double averageLoss = 0;
            // Sums the first period price changes into gains and losses; a zero change takes the
            // loss branch but adds nothing.
            for (int i = 1; i <= period; i++)
            {
                double change = closePrices[i] - closePrices[i - 1];
                if (change > 0)
                {
                    averageGain += change; // Sum for initial average gain
                }
                else
                {
                    averageLoss -= change; // Sum for initial average loss
                }
            }
            // Turns the sums into simple averages for the seed value.
            averageGain /= period; // Simple average for the first period
            averageLoss /= period;
            // With no losses, rs is set to 100, so the RSI is 100 - 100 / 101, about 99.01, rather
            // than 100; a flat seed window also gets this value.
            double rs = averageLoss == 0 ? 100 : averageGain / averageLoss;
            rsiValues.Add(100 - (100 / (1 + rs)));
            // Each later bar applies Wilder smoothing: with period 14, an average gain of 1.0 and
            // a change of +2, the new average gain is (13 + 2) / 14, about 1.071.
            for (int i = period + 1; i < closePrices.Count; i++)
            {
                double change = closePrices[i] - closePrices[i - 1];
                if (change > 0)
                {
                    // A rising bar adds to the gain average and only decays the loss average.
                    averageGain = ((averageGain * (period - 1)) + change) / period;
                    averageLoss = (averageLoss * (period - 1)) / period;
                }
                else
                {
                    // A falling or flat bar decays the gain average.
                    averageGain = (averageGain * (period - 1)) / period;
                    averageLoss = ((averageLoss * (period - 1)) - change) / period; // change is negative, so this adds to loss
                }
                rs = averageLoss == 0 ? 100 : averageGain / averageLoss;
                rsiValues.Add(100 - (100 / (1 + rs)));
            }
            // The first value belongs to closePrices[period], so output index k matches input
            // index k + period.
            return rsiValues;
        }
        public static List<double> CalculateRSI_Skender(List<double> prices, int period)
        {
            // Any failure, including a null prices list or a NaN or out-of-range value that cannot
            // be cast to decimal, returns an empty list.
            try
            {
                // Builds one synthetic daily quote per price, ending yesterday, with all four
                // prices equal, so Skender computes RSI on the raw series.
                var quotes = new List<Quote>();
                DateTime startDate = DateTime.Today.AddDays(-prices.Count);
                for (int i = 0; i < prices.Count; i++)
                {
                    quotes.Add(new Quote
                    {
                        Date = startDate.AddDays(i),
                        Open = (decimal)prices[i],
                        High = (decimal)prices[i],
                        Low = (decimal)prices[i],
                        Close = (decimal)prices[i],
                        Volume = 1000
                    });
                }
                // Skender gives one RSI result per quote, keeping the output aligned with prices.
                var rsiResults = Skender.Stock.Indicators.Indicator.GetRsi(quotes, period).ToList();
                var rsiValues = new List<double>();
                foreach (var rsiResult in rsiResults)
                {
                    // Warm-up bars without an RSI become NaN.
                    rsiValues.Add(rsiResult.Rsi.HasValue ? (double)rsiResult.Rsi.Value : double.NaN);
                }
                return rsiValues;
            }
            catch
            {
                // An empty list is how CalculateRSI detects failure.
                return new List<double>();
            }
        }

        /// <summary>
        /// Uses CalculateRSI_prev, so the RSI series is period values shorter than prices and the
        /// level series are sized to that shorter length.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateRSI_Generic(List<double> prices, int period, int resistanceLevel, int supportLevel, int midlineLevel)
        {
            try
            {
                // Fewer than period + 1 prices gives an empty list and so an empty dictionary
                // below.
                var rsiValue = CalculateRSI_prev(prices, period);
                if (rsiValue == null || rsiValue.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }
                // Level series take the RSI count, not the price count, so all returned series
                // share one length.
                int count = rsiValue.Count;
                
                // Create level series using AreaFillHelper
                var levelSeries = AreaFillHelper.CreateLevelSeries(new Dictionary<string, double>
                {
                    ["Support"] = supportLevel,
                    ["Resistance"] = resistanceLevel,
                    ["Midline"] = midlineLevel
                }, count);
                
                var result = new Dictionary<string, List<double>>
                {
                    ["RSI"] = rsiValue
                };
                // Level series are added after RSI and overwrite any key of the same name.
                foreach (var kvp in levelSeries) { result[kvp.Key] = kvp.Value; }
                return result;
            }
            catch (Exception)
            {
                // Same empty answer as the too-short case.
                return new Dictionary<string, List<double>>();
            }
        }
        
        /// <summary>
        /// Converts each MarketData bar into a Skender Quote lazily; the core lists the sequence
        /// once. A null marketData makes Select throw, and nothing here catches it.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateSchaffHiLite(
            List<MarketData> marketData,
            double RatioX,
            int SmoothPeriod,
            double SupportLevel,
            double ResistanceLevel,
            int UpShape,
            int DownShape,
            int UpColor,
            int DownColor)
        {
            // Convert MarketData to Quote
            var quotes = marketData.Select(md => new Skender.Stock.Indicators.Quote
            {
                Date = md.DateTime,
                High = (decimal)md.High,
                Low = (decimal)md.Low,
                Close = (decimal)md.Close,
                Open = (decimal)md.Open,
                Volume = (decimal)md.Volume
            });

            // Every argument is passed explicitly, so the core's defaults do not apply on this
            // path.
            return CalculateSchaffHiLiteCore(quotes,
                RatioX,
                SmoothPeriod,
                SupportLevel,
                ResistanceLevel,
                UpShape,
                DownShape,
                UpColor,
                DownColor);
        }

        /// <summary>
        /// Computes a Schaff-style trend cycle with a period that adapts to the Hilbert dominant
        /// cycle, then turns turning points of that cycle into price-level markers.
        /// </summary>
        private static Dictionary<string, List<double>> CalculateSchaffHiLiteCore(IEnumerable<Quote> quotes,
            double RatioX = 0.5,
            int SmoothPeriod = 3,
            double SupportLevel = 25,
            double ResistanceLevel = 75,
            int UpShape = 1,
            int DownShape = 2,
            int UpColor = 1,
            int DownColor = 1)
        {
            // Use generic names like HiLite that the dynamic column generation expects
            string upColumn = $"HiLiteUp_{UpShape}_{UpColor}";
            // Shape and color numbers go into the key names; the two prefixes differ, so the keys
            // never collide.
            string downColumn = $"HiLiteDown_{DownShape}_{DownColor}";
            
            // Both keys exist even on the early return, each holding an empty list.
            var result = new Dictionary<string, List<double>>
            {
                [upColumn] = new List<double>(),
                [downColumn] = new List<double>()
            };

            var bars = quotes != null ? quotes.ToList() : null;
            // Fewer than 120 bars, or null quotes, returns the two empty series.
            if (bars == null || bars.Count < 120)
            {
                return result;
            }

            // Get HTTrendline dominant cycle periods for adaptive period detection
            var htResults = Skender.Stock.Indicators.Indicator.GetHtTrendline(bars).ToList();

            // Working lists grow by one entry per bar, so index i in each refers to bar i.
            var stcValues = new List<double>();
            var macdLine = new List<double>();
            var smoothedStochA = new List<double>();
            var stochA = new List<double>();
            var stochB = new List<double>();
            // The smoothing accumulators are seeded from the first stochastic values below.
            double accA = double.NaN;
            double accB = double.NaN;
            
            // Starting lengths are used until a dominant cycle of 3 or more is reported.
            var length = 16;     // STC Cycle
            var fastLength = 5;  // Fast EMA
            var slowLength = 8;  // Slow EMA
            var stcStoch = 16;   // Stochastic period
            // The adaptive period starts at the default cycle length of 16 and is moved towards
            // the reported cycle.
            double adaptivePeriod = length; // Cache smoothed adaptive period

            // Holds only the calendar date of the last period update.
            DateTime? lastUpdateBar = null; // Track last update by DATE, not index!
            // Price arrays are read by index in both loops.
            double[] closes = bars.Select(q => (double)q.Close).ToArray();
            double[] highs = bars.Select(q => (double)q.High).ToArray();
            double[] lows = bars.Select(q => (double)q.Low).ToArray();

            // Recursive EMA state variables
            double accFast = closes[0];
            // Both EMAs start at the first close, so the MACD is 0 on bar 0.
            double accSlow = closes[0];

            // One pass computes the MACD, both stochastic stages and the final value per bar in
            // order, because each step reads the previous bar's results.
            for (int i = 0; i < bars.Count; i++)
            {
                // ADAPTIVE DYNAMIC STC PERIOD - Update ONCE PER DATE
                DateTime currentDate = bars[i].Date;
                // Stripping the time makes intraday bars of the same day compare equal.
                DateTime currentDateOnly = currentDate.Date; // Extract date without time
                
                // Only update ONCE per calendar date - check DATE ONLY, ignore time variations!
                // This means multiple intraday timeframes on the same date share the same adaptive period
                if (lastUpdateBar == null || currentDateOnly != lastUpdateBar.Value)
                {
                    // Skender returns one HT Trendline result per quote, so index i matches bar i.
                    var dcPeriods = htResults[i].DcPeriods; // Dominant Cycle period from HTTrendline
                    // The pattern is false for a null value, so warm-up bars and cycles under 3
                    // leave all lengths unchanged.
                    if (dcPeriods is >= 3)
                    {
                        // SMOOTH THE ADAPTIVE PERIOD to prevent wild jagged swings
                        // Apply EMA smoothing only to stable values in the 10-60 range
                        if (dcPeriods > 10 && dcPeriods < 60)
                        {
                            // Moves halfway to the new cycle: from 16 with a cycle of 24 the
                            // period becomes 20. Cycles outside 10 to 60 leave it unchanged,
                            // except on bar 0 where a value of 3 or more replaces it.
                            double smoothingFactor = 0.5; // Moderate smoothing - balanced responsiveness and stability
                            adaptivePeriod = adaptivePeriod + smoothingFactor * (dcPeriods.Value - adaptivePeriod);
                        }
                        else if (i == 0)
                        {
                            // For first bar, use raw value to initialize
                            adaptivePeriod = dcPeriods.Value;
                        }
                        
                        // Lengths are recomputed from the smoothed period on every update, even
                        // when the period did not move.
                        length = (int)Math.Round(adaptivePeriod);
                        
                        // Cap at 50 to prevent extreme values
                        if (length > 50)
                            length = 50;
                        
                        // Scale fast/slow periods proportionally to tempo ratio
                        fastLength = (int)Math.Floor(length * RatioX);
                        // Example: length 20 and RatioX 0.5 give fast floor(10) = 10, slow
                        // floor(16.67) = 16 and stochastic floor(33.33) = 33.
                        slowLength = (int)Math.Floor(length * (RatioX * 1.0 / 0.6));
                        stcStoch = (int)Math.Floor(length * (RatioX * 2.0 / 0.6));
                        
                        // The minimums keep each alpha below 1 or at most 1 and keep every
                        // lookback meaningful when RatioX or the length is small.
                        fastLength = Math.Max(fastLength, 1);  // Ensure at least 1
                        slowLength = Math.Max(slowLength, 2);  // Ensure at least 2
                        stcStoch = Math.Max(stcStoch, 3);      // Ensure at least 3 for Stoch
                    }
                    
                    // Later bars on the same date skip the update and keep this date's lengths.
                    lastUpdateBar = currentDateOnly; // Track date for next iteration (date only, no time)
                }

                // Calculate EMAs with dynamic lengths - RECURSIVELY as EMA of previous EMA
                if (i > 0)
                {
                    // Alphas are recomputed each bar from the current lengths, so a period change
                    // shifts the weighting without resetting the accumulators.
                    double alphaFast = 2.0 / (fastLength + 1);
                    double alphaSlow = 2.0 / (slowLength + 1);
                    accFast = accFast + alphaFast * (closes[i] - accFast);
                    accSlow = accSlow + alphaSlow * (closes[i] - accSlow);
                }
                
                // MACD is the gap between the fast and slow EMA.
                double macdValue = accFast - accSlow; // Calculate MACD line
                macdLine.Add(macdValue);

                // Stochastic of MACD (A)
                double macdLow = Lowest(macdValue, i, stcStoch, macdLine);
                double macdRange = Highest(macdValue, i, stcStoch, macdLine) - macdLow;
                // Scales the MACD to 0 to 100 inside its range: a MACD of 0.3 with low -0.1 and
                // range 0.8 gives 50. A zero range repeats the previous value, or 50 on the first
                // bar.
                double stochValueA = macdRange > 0 ? (macdValue - macdLow) / macdRange * 100.0 : (i > 0 ? stochA[i - 1] : 50.0);
                stochA.Add(stochValueA);

                // Smooth Stochastic (A)
                accA = (i <= 1) ? stochValueA : accA + 0.5 * (stochValueA - accA);
                // Bars 0 and 1 take the raw value; afterwards each bar moves halfway, so 40 then
                // 60 gives 50.
                smoothedStochA.Add(accA);

                // Stochastic of smoothed A (B)
                double aLow = Lowest(accA, i, stcStoch, smoothedStochA);
                double aRange = Highest(accA, i, stcStoch, smoothedStochA) - aLow;
                // The second stage repeats the scaling on the smoothed first stage; a zero range
                // repeats the previous value, or the smoothed A value on the first bar.
                double stochValueB = aRange > 0 ? (accA - aLow) / aRange * 100.0 : (i > 0 ? stochB[i - 1] : accA);
                stochB.Add(stochValueB);

                // Smooth Stochastic (B) - final STC value
                accB = (i <= 1) ? stochValueB : accB + 0.5 * (stochValueB - accB);
                // The halfway-smoothed second stage is the final cycle value for this bar.
                stcValues.Add(accB);
            }

            // Markers are placed at price levels, not on the 0 to 100 cycle scale.
            var upSignals = new List<double>();
            var downSignals = new List<double>();
            
            for (int i = 0; i < stcValues.Count; i++)
            {
                double upValue = double.NaN; // No marker by default
                double downValue = double.NaN;
                // Markers sit 30 percent of the bar's range away from it: for high 110 and low 100
                // the offset is 3, putting a down marker at 113 and an up marker at 97.
                double offset = (highs[i] - lows[i]) * 0.3;
                
                // Peak: previous bar was rising, current bar is falling
                if (i >= 2 && 
                    stcValues[i - 1] > stcValues[i - 2] &&
                    stcValues[i] < stcValues[i - 1])
                {
                    // Strict comparisons mean a flat top produces no peak marker.
                    downValue = highs[i] + offset; // Marker above the high
                }
                
                // Trough: previous bar was falling, current bar is rising
                if (i >= 2 && 
                    stcValues[i - 1] < stcValues[i - 2] &&
                    stcValues[i] > stcValues[i - 1])
                {
                    // A bar cannot be both a peak and a trough, so at most one marker is set per
                    // bar.
                    upValue = lows[i] - offset; // Marker below the low
                }
                
                // One entry per bar; the first two bars are always NaN because they lack two
                // earlier values.
                upSignals.Add(upValue);
                downSignals.Add(downValue);
            }

            // Store the values using the generic column names
            result[upColumn] = upSignals;
            result[downColumn] = downSignals;

            return result;
        }
    }
}
