/*
 * Turns a chosen oscillator (RSI, smoothed stochastic K, rate of change or a scaled MACD
 * difference) into a series bounded to [-1, 1] and trades crossings of fixed levels on it.
 * Initialize must run first: it builds both series once over the full data. The entry and exit
 * methods then index them by the last position of the history they receive, so that history must
 * begin at the same bar. Entries depend on the signal mode and the LSB side setting. Exits combine
 * an optional percentage stop, opposite crossings and, in mode 2, a take-profit level.
 */
using BrivaNex.Models;
using BrivaNex.Backtest.WFO;
using Skender.Stock.Indicators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest
{
    public class IftOscillatorStrategy : StrategyBase
    {
        /// <summary>
        /// _lsb sets the sides: -1 blocks long entries, 1 blocks short entries, and any other value
        /// allows both. _signalMode 1 or 2 picks the entry levels; any other value disables entries
        /// but not exits.
        /// </summary>
        private readonly int _oscType, _len, _smooth, _signalMode, _lsb;
        private readonly double _stopLossPercent;
        private List<double?> _osc;
        /// <summary>
        /// One value per bar of the data given to Initialize; while it is still null, every entry
        /// and exit method returns false.
        /// </summary>
        private List<double?> _ift;

        /// <summary>
        /// Take-profit threshold, used only in mode 2: a long closes once the series reaches 0.95,
        /// a short once it reaches -0.95.
        /// </summary>
        private readonly double _tpLevel = 0.95;

        public IftOscillatorStrategy(int OscType, int Length, int Smooth, int SignalMode, int LSB, double StopLossPercent)
        {
            _oscType = OscType;
            _len = Length;
            _smooth = Smooth;
            _signalMode = SignalMode;
            _lsb = LSB;
            _stopLossPercent = StopLossPercent;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override int MinimumHoldBars => 0;

        public override void Initialize(List<MarketData> full)
        {
            _osc = BuildOscillator(full, _oscType, _len);
            _ift = BuildIft(_osc, _len, _smooth);
        }

        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == -1 || _ift == null) return false;
            int i = hist.Count - 1;
            // Crossings compare bar i with bar i-1, so the first bar never signals.
            if (i < 1) return false;
            if (!CheckLongFilter(i)) return false;

            // Mode 1 waits for the series to clear +0.5; mode 2 enters earlier, on the climb back
            // through -0.5 (for example -0.6 followed by -0.4).
            return _signalMode switch
            {
                1 => CrossAbove(i, 0.5),
                2 => CrossAbove(i, -0.5),
                _ => false
            };
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1 || _ift == null) return false;
            int i = hist.Count - 1;
            if (i < 1) return false;
            if (!CheckShortFilter(i)) return false;

            // Mirror of the long case: mode 1 needs a drop through -0.5, mode 2 a drop through
            // +0.5.
            return _signalMode switch
            {
                1 => CrossBelow(i, -0.5),
                2 => CrossBelow(i, 0.5),
                _ => false
            };
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (_ift == null || open.PositionType != PositionType.Long) return false;
            int i = hist.Count - 1;
            if (i < 1) return false;

            // Stop loss check first
            if (_stopLossPercent > 0)
            {
                double currentPrice = bar.Close;
                double entryPrice = open.EntryPrice;
                // Positive when price is below entry: entry 100 and close 97 give 3, which exits
                // when StopLossPercent is 3 or lower.
                double lossPercent = (entryPrice - currentPrice) / entryPrice * 100;
                
                if (lossPercent >= _stopLossPercent)
                    return true;
            }

            // IFT signal exit
            bool exitLong = CrossBelow(i, -0.5) || CrossBelow(i, 0.5) || 
                           (_signalMode == 2 && _ift[i] >= _tpLevel);
            // Crossing exits ignore the signal mode: a drop through either +0.5 or -0.5 closes the
            // long, so a mode-1 long exits on its first fall back through +0.5.
            return exitLong;
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (_ift == null || open.PositionType != PositionType.Short) return false;
            int i = hist.Count - 1;
            if (i < 1) return false;

            // Stop loss check first
            if (_stopLossPercent > 0)
            {
                double currentPrice = bar.Close;
                double entryPrice = open.EntryPrice;
                // Sign flipped from the long case so that a rise counts as loss: entry 100 and
                // close 102 give 2.
                double lossPercent = (currentPrice - entryPrice) / entryPrice * 100;
                
                if (lossPercent >= _stopLossPercent)
                    return true;
            }

            // IFT signal exit
            bool exitShort = CrossAbove(i, 0.5) || CrossAbove(i, -0.5) || 
                            (_signalMode == 2 && _ift[i] <= -_tpLevel);
            // Any rise through -0.5 or +0.5 closes the short; in mode 2, reaching -0.95 or below
            // also does.
            return exitShort;
        }

        /// <summary>
        /// The previous value must be strictly below the level, so a series resting exactly on the
        /// level does not signal again on the next bar.
        /// </summary>
        private bool CrossAbove(int i, double level)
            => i > 0 && _ift[i - 1] < level && _ift[i] >= level;

        private bool CrossBelow(int i, double level)
            => i > 0 && _ift[i - 1] > level && _ift[i] <= level;

        private static List<double?> BuildOscillator(List<MarketData> data, int typ, int len)
        {
            int n = data.Count;
            // Pre-filled with nulls so every index exists; positions the indicator cannot fill yet
            // stay null.
            var osc = new List<double?>(new double?[n]);

            switch (typ)
            {
                case 1: // RSI
                    // Relies on the library returning one result per quote, so rsi[i] lines up
                    // with data[i]; warm-up values are null.
                    var rsi = data.ToQuote()
                                  .GetRsi(len)
                                  .ToList();
                    for (int i = 0; i < n; i++)
                        osc[i] = rsi[i].Rsi;
                    break;

                case 2: // Stochastic K
                  // Raw %K with no library smoothing, nulls turned into NaN so ApplyEma can smooth
                  // it with a length of 3; NaN results go back to null.
                  var kSeries = data.ToQuote()
                                      .GetStoch(len, 1, 1)
                                      .Select(r => r.Oscillator ?? double.NaN)
                                      .ToList();
                    var kSm = ApplyEma(kSeries, 3);
                    for (int i = 0; i < n; i++)
                        osc[i] = double.IsNaN(kSm[i]) ? null : kSm[i];
                    break;

                case 3: // ROC
                    // Percentage change over len bars, starting at index len: a close of 100
                    // followed by 105 len bars later gives 5.
                    for (int i = len; i < n; i++)
                        osc[i] = 100 * (data[i].Close - data[i - len].Close)
                                      / data[i - len].Close;
                    break;

                case 4: // MACD diff
                    // Periods scale with len by integer division: len 10 gives 12 and 26, len 5
                    // gives 6 and 13.
                    int fast = 12 * len / 10;
                    int slow = 26 * len / 10;
                    var emaFast = ComputeEma(data, fast);
                    var emaSlow = ComputeEma(data, slow);
                    // ComputeEma fills every index of non-empty data, so this difference has no
                    // null gap.
                    for (int i = 0; i < n; i++)
                        osc[i] = (emaFast[i] is null || emaSlow[i] is null)
                                 ? null
                                 : emaFast[i] - emaSlow[i];
                    break;

                default:
                    // Any unlisted type is built as RSI.
                    return BuildOscillator(data, 1, len);
            }
            return osc;
        }

        private static List<double?> BuildIft(List<double?> osc, int len, int smooth)
        {
            int n = osc.Count;
            // The normalisation window is five oscillator lengths, shorter near the start: len 14
            // gives 70 bars.
            int windowLen = 5 * len;

            var normed = new double[n];
            var ift = new double[n];
            var pf = new double[n];
            var outSeries = new List<double?>(new double?[n]);

            double lscale = 0;
            for (int i = 0; i < n; i++)
            {
                int start = Math.Max(0, i - windowLen + 1);
                // Only non-null oscillator values inside the window move hi and lo.
                double hi = double.MinValue, lo = double.MaxValue;
                for (int j = start; j <= i; j++)
                    if (osc[j].HasValue)
                    {
                        hi = Math.Max(hi, osc[j].Value);
                        lo = Math.Min(lo, osc[j].Value);
                    }

                double diff = hi - lo;
                // 10 / range makes (osc - lo) * scale span 0 to 10; a flat window reuses the
                // previous bar's scale.
                normed[i] = diff != 0 ? 10.0 / diff : lscale;
                lscale = normed[i];

                if (osc[i].HasValue)
                    pf[i] = diff != 0 ? (osc[i].Value - lo) * normed[i] - 5 : 0;

                double smoothPf;
                if (i == 0)
                {
                    smoothPf = pf[i];
                }
                else
                {
                    // pf[i - 1] already holds the previous smoothed value, so this is a recursive
                    // EMA with alpha 2 / (smooth + 1): smooth 5 gives alpha 1/3, turning a
                    // previous 0 and a raw 2.5 into 0.833.
                    double prev = i > 0 ? pf[i - 1] : pf[i];
                    smoothPf = ((2.0 / (smooth + 1)) * pf[i])
                               + ((1 - (2.0 / (smooth + 1))) * prev);
                }
                // Overwriting pf[i] is what makes the next bar's prev the smoothed value rather
                // than the raw one.
                pf[i] = smoothPf;

                double e = Math.Exp(2 * smoothPf);
                // (e^2x - 1) / (e^2x + 1) equals tanh(x), which lies in [-1, 1]: x = 2.5 gives
                // about 0.987, and x = 0.833 about 0.682.
                ift[i] = (e + 1) != 0 ? (e - 1) / (e + 1) : 0;
                outSeries[i] = (double?)ift[i];
            }
            return outSeries;
        }

        private static List<double?> ComputeEma(List<MarketData> data, int len)
        {
            int n = data.Count;
            var ema = new List<double?>(new double?[n]);
            // Seeded with the first close, so every later index has a predecessor and none stays
            // null.
            double alpha = 2d / (len + 1);
            for (int i = 0; i < n; i++)
            {
                double price = data[i].Close;
                if (i == 0) ema[i] = price;
                else if (ema[i - 1] is double prev)
                    ema[i] = alpha * price + (1 - alpha) * prev;
            }
            return ema;
        }

        private static List<double> ApplyEma(List<double> values, int len)
        {
            int n = values.Count;
            var outSeries = new List<double>(new double[n]);
            double alpha = 2d / (len + 1);

            for (int i = 0; i < n; i++)
            {
                // NaN in gives NaN out, and the first value after a NaN run restarts from the raw
                // input, so the warm-up gap never blends into the average.
                if (double.IsNaN(values[i]))
                    outSeries[i] = double.NaN;
                else if (i == 0 || double.IsNaN(outSeries[i - 1]))
                    outSeries[i] = values[i];
                else
                    outSeries[i] = alpha * values[i]
                                   + (1 - alpha) * outSeries[i - 1];
            }
            return outSeries;
        }



    }
}
