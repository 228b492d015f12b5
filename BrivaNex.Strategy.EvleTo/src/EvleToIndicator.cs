/*
 * Builds volatility bands for a price series. An EMA of highs and an EMA of lows are pushed
 * outward by a multiple of a 30-bar ATR, then smoothed with a 3-bar average. The bands are turned
 * into a midline, the close's position inside the bands (PercentC) and the band width as a
 * percentage of a simple moving average of closes (WidthC). Calculate fills five public lists with
 * one entry per input bar, aligned by index with the history passed in, so callers read a bar's
 * values by its position. Entries that cannot be computed are NaN, except PercentC, which falls
 * back to 50.
 */
using BrivaNex.Models;
using Skender.Stock.Indicators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Strategy.EvleTo
{
    /// <summary>
    /// EvleTo indicator calculated using Skender.Stock.Indicators.
    /// Volatility bands based on ATR applied to EMAs of Highs and Lows.
    /// </summary>
    public class EvleToIndicator
    {
        /// <summary>
        /// Period for both EMAs and the closing SMA, and also the first index at which a raw band
        /// may be produced.
        /// </summary>
        private readonly int _lookback;
        private readonly double _multiplier;

        /// <summary>
        /// Each output list is replaced with a new instance on every Calculate call rather than
        /// cleared, so a reference taken earlier keeps the old values.
        /// </summary>
        public List<double> UpperBand { get; private set; } = new List<double>();
        public List<double> LowerBand { get; private set; } = new List<double>();
        public List<double> MidBand { get; private set; } = new List<double>();
        public List<double> PercentC { get; private set; } = new List<double>();
        public List<double> WidthC { get; private set; } = new List<double>();

        public EvleToIndicator(int lookback, double multiplier)
        {
            _lookback = lookback;
            _multiplier = multiplier;
        }

        public void Calculate(List<MarketData> history)
        {
            // Too few bars yields placeholder lists of the input's length; lookback 20, for
            // example, needs at least 21 bars. A null history gives empty lists.
            if (history == null || history.Count < _lookback + 1)
            {
                InitializeEmpty(history?.Count ?? 0);
                return;
            }

            // 1. Calculate ATR (30-period)
            var atr = history.ToQuote().GetAtr(30).ToList();
            // The library returns a nullable value per bar, and missing ones become NaN so later
            // steps can test with double.IsNaN. The ATR period is fixed at 30 and does not follow
            // the lookback.
            var atrValues = atr.Select(r => r.Atr.HasValue ? (double)r.Atr.Value : double.NaN).ToList();

            // 2. Calculate EMAs of Highs and Lows
            var highQuotes = history.Select(h => new Quote { Date = h.DateTime, Open = (decimal)h.High, High = (decimal)h.High, Low = (decimal)h.High, Close = (decimal)h.High, Volume = (decimal)h.Volume }).ToList();
            // Every OHLC field is set to the low here, and to the high in the line above, so the
            // library's close-based EMA becomes an EMA of lows or of highs.
            var lowQuotes = history.Select(h => new Quote { Date = h.DateTime, Open = (decimal)h.Low, High = (decimal)h.Low, Low = (decimal)h.Low, Close = (decimal)h.Low, Volume = (decimal)h.Volume }).ToList();

            var emaHigh = highQuotes.GetEma(_lookback).Select(r => r.Ema.HasValue ? (double)r.Ema.Value : double.NaN).ToList();
            var emaLow = lowQuotes.GetEma(_lookback).Select(r => r.Ema.HasValue ? (double)r.Ema.Value : double.NaN).ToList();

            // 3. Calculate Raw Bands
            // Upper = EMAHigh + (ATR * Multiplier)
            // Lower = EMALow - (ATR * Multiplier)
            var rawUpperBand = new List<double>();
            var rawLowerBand = new List<double>();

            for (int i = 0; i < history.Count; i++)
            {
                // A raw band exists only from index lookback onward and only where ATR and both
                // EMAs have values, so it starts at whichever of these comes later.
                if (i >= _lookback && !double.IsNaN(atrValues[i]) && !double.IsNaN(emaHigh[i]) && !double.IsNaN(emaLow[i]))
                {
                    // For example, EMA high 105, EMA low 95, ATR 2 and multiplier 1.25 give an
                    // upper band of 107.5 and a lower band of 92.5.
                    rawUpperBand.Add(emaHigh[i] + (atrValues[i] * _multiplier));
                    rawLowerBand.Add(emaLow[i] - (atrValues[i] * _multiplier));
                }
                else
                {
                    rawUpperBand.Add(double.NaN);
                    rawLowerBand.Add(double.NaN);
                }
            }

            // 4. Smooth Bands with 3-period SMA
            UpperBand = ApplySMA(rawUpperBand, 3);
            LowerBand = ApplySMA(rawLowerBand, 3);

            // 5. Calculate Mid, PercentC, and WidthC
            MidBand = new List<double>();
            PercentC = new List<double>();
            WidthC = new List<double>();

            // SMA of closes over the lookback, used only as the denominator for WidthC.
            var sma = history.ToQuote().GetSma(_lookback).Select(r => r.Sma.HasValue ? (double)r.Sma.Value : double.NaN).ToList();

            for (int i = 0; i < history.Count; i++)
            {
                // The smoothed bands and the SMA each have history.Count entries, so index i is
                // valid in all of them.
                var up = UpperBand[i];
                var lo = LowerBand[i];
                var close = history[i].Close;

                // Mid Band = (Upper + Lower) / 2
                if (!double.IsNaN(up) && !double.IsNaN(lo))
                {
                    MidBand.Add((up + lo) / 2.0);
                }
                else
                {
                    MidBand.Add(double.NaN);
                }

                // PercentC = ((Close - Lower) / (Upper - Lower)) * 100
                if (!double.IsNaN(up) && !double.IsNaN(lo) && (up - lo) != 0)
                {
                    // Example: lower 95, upper 105 and close 102 give 70; a close below the lower
                    // band gives a negative value, and one above the upper band gives more than
                    // 100.
                    PercentC.Add(((close - lo) / (up - lo)) * 100.0);
                }
                else
                {
                    PercentC.Add(50.0); // Neutral fallback
                }

                // WidthC = ((Upper - Lower) / SMA) * 100  (Percentage of SMA)
                if (!double.IsNaN(up) && !double.IsNaN(lo) && !double.IsNaN(sma[i]) && sma[i] != 0)
                {
                    // Example: bands at 105 and 95 over an SMA of 100 give a width of 10.
                    WidthC.Add(((up - lo) / sma[i]) * 100.0);
                }
                else
                {
                    WidthC.Add(double.NaN);
                }
            }
        }

        /// <summary>
        /// Trailing average over the period values ending at i. The first period - 1 positions are
        /// NaN, and NaN inputs inside a window are skipped so only valid values are averaged. The
        /// result is NaN only when the whole window is NaN.
        /// </summary>
        private List<double> ApplySMA(List<double> values, int period)
        {
            var result = new List<double>();
            for (int i = 0; i < values.Count; i++)
            {
                if (i < period - 1)
                {
                    result.Add(double.NaN);
                    continue;
                }

                double sum = 0;
                int validCount = 0;
                for (int j = 0; j < period; j++)
                {
                    var val = values[i - j];
                    if (!double.IsNaN(val))
                    {
                        sum += val;
                        validCount++;
                    }
                }

                // Because of the skipping, the first smoothed band equals its raw value: the two
                // raw entries before the first valid one are NaN, so a window of [NaN, NaN, 107.5]
                // gives 107.5.
                result.Add(validCount > 0 ? sum / validCount : double.NaN);
            }
            return result;
        }

        /// <summary>
        /// Fills every output list with count entries so lookups by bar index still succeed;
        /// PercentC uses the same 50 fallback as Calculate.
        /// </summary>
        private void InitializeEmpty(int count)
        {
            UpperBand = Enumerable.Repeat(double.NaN, count).ToList();
            LowerBand = Enumerable.Repeat(double.NaN, count).ToList();
            MidBand = Enumerable.Repeat(double.NaN, count).ToList();
            PercentC = Enumerable.Repeat(50.0, count).ToList();
            WidthC = Enumerable.Repeat(double.NaN, count).ToList();
        }
    }
}
