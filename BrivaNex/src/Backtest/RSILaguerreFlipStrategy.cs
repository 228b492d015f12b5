/*
 * Produces long and short entry and exit signals from a Laguerre RSI of closing prices, plus an
 * ATR-sized exit. Initialize must run first to fill both series. Each signal method then reads
 * them at the index of its history's last bar, so that history must start at the same bar as the
 * data given to Initialize. _invert swaps which threshold jump opens which side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class RSILaguerreFlipStrategy : StrategyBase
    {
        private readonly double _gamma;
        private readonly int _atrPeriod;
        private readonly double _atrMultiple;
        /// <summary>
        /// -1 blocks longs, 1 blocks shorts, and any other value allows both sides.
        /// </summary>
        private readonly int _lsb;
        private readonly bool _invert;
        private List<double>? _lagRsi;
        private List<AtrResult>? _atrSeries;

        public RSILaguerreFlipStrategy(double Gamma = 0.6, int AtrPeriod = 14, double AtrMultiple = 0.7, int LSB = 0, bool InvertSignals = false)
        {
            _gamma = Gamma;
            _atrPeriod = AtrPeriod;
            _atrMultiple = AtrMultiple;
            _lsb = LSB;
            _invert = InvertSignals;
        }

        public override bool EntryAtClose => false;

        public override bool ExitAtClose => false;

        public override int MinimumHoldBars => 0;

        public override void Initialize(List<MarketData> fullData)
        {
            _lagRsi = ComputeLaguerreRsi(fullData.Select(b => (double)b.Close).ToList(), _gamma);
            _atrSeries = MarketDataExtensions.ToQuote(fullData).GetAtr(_atrPeriod).ToList();
        }

        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == -1) return false;
            int i = hist.Count - 1;
            // A previous value is needed, so bar 0 never enters, and a history longer than the
            // precomputed series returns false.
            if (i < 1 || _lagRsi == null || _lagRsi.Count <= i) return false;
            if (!CheckLongFilter(i)) return false;

            // The thresholds leave a gap, so a signal needs a one-bar jump across the band. For
            // example, 0.04 then 0.20 sets cross01, but 0.04 then 0.12 does not.
            bool cross01 = _lagRsi[i - 1] <= 0.05 && _lagRsi[i] > 0.15;
            bool cross99 = _lagRsi[i - 1] >= 0.85 && _lagRsi[i] < 0.75;

            return _invert ? cross99 : cross01;
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false;
            int i = hist.Count - 1;
            if (i < 1 || _lagRsi == null || _lagRsi.Count <= i) return false;
            if (!CheckShortFilter(i)) return false;

            bool cross01 = _lagRsi[i - 1] <= 0.05 && _lagRsi[i] > 0.15;
            bool cross99 = _lagRsi[i - 1] >= 0.85 && _lagRsi[i] < 0.75;

            return _invert ? cross01 : cross99;
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade t)
        {
            if (_lsb == -1 || t.PositionType != PositionType.Long) return false;
            int i = hist.Count - 1;
            if (_lagRsi == null || _lagRsi.Count <= i) return false;

            // At exactly 0.5 both flags are true, so the position exits whichever way _invert
            // points.
            bool exitToMid = _lagRsi[i] >= 0.5;
            bool exitToMidUp = _lagRsi[i] <= 0.5;

            // This is set when the close has risen from the entry price by at least _atrMultiple
            // times the bar's ATR. With 0.7 and an ATR of 2.0, a long entered at 100 exits at a
            // close of 101.4 or more. Bars whose ATR is still null never set it.
            bool stopLoss = _atrSeries != null && _atrSeries[i].Atr.HasValue &&
                            (bar.Close - t.EntryPrice) >= _atrMultiple * _atrSeries[i].Atr!.Value;

            return (_invert ? exitToMidUp : exitToMid) || stopLoss;
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade t)
        {
            if (_lsb == 1 || t.PositionType != PositionType.Short) return false;
            int i = hist.Count - 1;
            if (_lagRsi == null || _lagRsi.Count <= i) return false;

            bool exitToMid = _lagRsi[i] >= 0.5;
            bool exitToMidUp = _lagRsi[i] <= 0.5;

            bool stopLoss = _atrSeries != null && _atrSeries[i].Atr.HasValue &&
                            (t.EntryPrice - bar.Close) >= _atrMultiple * _atrSeries[i].Atr!.Value;

            return (_invert ? exitToMid : exitToMidUp) || stopLoss;
        }

        /// <summary>
        /// Four filter stages start at zero, so early outputs carry warm-up. Rising steps between
        /// adjacent stages add to cu and falling steps add to cd, giving a value from 0 to 1, or
        /// 0.5 when all stages are equal. With g = 0.6 and a first close of 100, l0 = 40, l1 = -24,
        /// l2 = 14.4 and l3 = -8.64, so cu = 87.04, cd = 38.4, and the output is about 0.694.
        /// </summary>
        private static List<double> ComputeLaguerreRsi(IList<double> price, double g)
        {
            var outList = new List<double>(price.Count);
            double l0 = 0, l1 = 0, l2 = 0, l3 = 0;

            foreach (var p in price)
            {
                // Each stage needs its own previous output, and the next stage's previous output,
                // from before this bar's update, so they are saved before being overwritten.
                double prev0 = l0, prev1 = l1, prev2 = l2, prev3 = l3;
                l0 = (1 - g) * p + g * prev0;
                l1 = -g * l0 + prev0 + g * prev1;
                l2 = -g * l1 + prev1 + g * prev2;
                l3 = -g * l2 + prev2 + g * prev3;

                double cu = 0, cd = 0;
                if (l0 >= l1) cu += l0 - l1; else cd += l1 - l0;
                if (l1 >= l2) cu += l1 - l2; else cd += l2 - l1;
                if (l2 >= l3) cu += l2 - l3; else cd += l3 - l2;

                outList.Add(cu + cd > 0 ? cu / (cu + cd) : 0.5);
            }
            return outList;
        }
    }
}
