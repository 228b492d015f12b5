using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Adaptive R Strategy – implements multiple entry/exit modes based on the AR indicator.
    /// </summary>
    public class AdaptiveRStrategy : StrategyBase
    {
        // ---------- parameters ----------
        private readonly int _period;                 // AR lookback period
        private readonly int _lsb;
        private readonly TradeSignalsStopLoss? _sl;

        // Trend filter
        private readonly int _trendBars;              // Number of consecutive rising bars for long entry (0 = disabled)

        // Moving average crossover of AR
        private readonly int _maCrossPeriod;

        // Price crosses AR (optional entry/exit)
        private readonly bool _rCrossClose;

        // Dual AR (fast/slow)
        private readonly int _dualRPeriod;            // second AR period (0 = disabled)

        // ---------- indicator ----------
        private List<double>? _ar;                    // main AR (period)
        private List<double>? _arMA;                  // AR moving average (if enabled)
        private List<double>? _arDual;                // slow AR (if dual mode)

        public AdaptiveRStrategy(
            int Period, int LSB, int TrendBars, int MaCrossPeriod,
            bool RCrossClose, int DualRPeriod, double StopLossPercent)
        {
            _period = Period;
            _lsb = LSB;
            _trendBars = TrendBars;
            _maCrossPeriod = MaCrossPeriod;
            _rCrossClose = RCrossClose;
            _dualRPeriod = DualRPeriod;
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0)
                : null;
        }

        // ---------- runtime flags ----------
        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars => 0;

        // ---------- initialisation ----------
        public override void Initialize(List<MarketData> fullData)
        {
            // Calculate main AR
            var closes = new List<double>(fullData.Count);
            foreach (var bar in fullData) closes.Add(bar.Close);
            var arDict = IndicatorCalculator.CalculateAdaptiveR(closes, _period);
            // The dictionary indexer throws if the key is absent.
            _ar = arDict["AdaptiveR"];

            // Calculate AR moving average if needed
            if (_maCrossPeriod > 0)
            {
                _arMA = new List<double>(_ar.Count);
                for (int i = 0; i < _ar.Count; i++)
                {
                    // Simple moving average of the last _maCrossPeriod AR values; the first
                    // _maCrossPeriod - 1 entries are NaN. Example: period 3 at index 2 gives
                    // (ar[0] + ar[1] + ar[2]) / 3.
                    if (i < _maCrossPeriod - 1)
                    {
                        _arMA.Add(double.NaN);
                        continue;
                    }
                    double sum = 0;
                    for (int j = 0; j < _maCrossPeriod; j++)
                        sum += _ar[i - j];
                    _arMA.Add(sum / _maCrossPeriod);
                }
            }

            // Calculate dual AR if needed
            if (_dualRPeriod > 0)
            {
                var arDictDual = IndicatorCalculator.CalculateAdaptiveR(closes, _dualRPeriod);
                _arDual = arDictDual["AdaptiveR"];
            }
        }

        // ---------- entry / exit (mode‑dependent) ----------
        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            // _lsb -1 allows shorts only and 1 longs only; any other value allows both.
            if (_lsb == -1) return false;               // short‑only mode

            int i = hist.Count - 1;
            if (_ar == null) return false;

            // Determine required lookback for the selected mode
            int requiredLookback = Math.Max(1, Math.Max(_trendBars, Math.Max(_maCrossPeriod, _dualRPeriod)));
            if (i < requiredLookback) return false;

            // External long filter
            if (!CheckLongFilter(i)) return false;

            // If no special mode is selected beyond basic rise, return rising condition
            bool anySpecialMode = (_trendBars > 0) || (_maCrossPeriod > 0) || _rCrossClose || (_dualRPeriod > 0);
            // With no mode enabled, a single rise of AR is the whole entry rule.
            if (!anySpecialMode)
                return _ar[i] > _ar[i-1]; // basic long condition

            // Mode‑specific conditions
            bool condition = false;

            // Trend: _trendBars consecutive rising bars
            if (_trendBars > 0)
            {
                bool allRising = true;
                for (int k = 0; k < _trendBars; k++)
                {
                    // Rising must be strict; an equal value ends the streak.
                    if (_ar[i - k] <= _ar[i - k - 1])
                    { allRising = false; break; }
                }
                if (!allRising) return false; // trend mode is a hard filter
                condition = true;
            }

            // MA crossover: AR crosses above its moving average
            if (_maCrossPeriod > 0 && _arMA != null)
            {
                // A NaN average blocks the entry, while in the exits a NaN average only skips that
                // mode.
                if (double.IsNaN(_arMA[i]) || double.IsNaN(_arMA[i-1])) return false;
                bool crossUp = (_ar[i] > _arMA[i]) && (_ar[i-1] <= _arMA[i-1]);
                if (!crossUp) return false;
                condition = true;
            }

            // Price crosses AR upward
            if (_rCrossClose)
            {
                // Current close is measured against this bar's AR and the previous close against
                // the previous AR; a cross needs the gap to go from at most zero to above zero.
                double upApp = bar.Close - _ar[i];
                double upAppPrev = hist[i-1].Close - _ar[i-1];
                bool cross = (upApp > 0) && (upAppPrev <= 0);
                if (!cross) return false;
                condition = true;
            }

            // Dual AR: fast AR crosses above slow AR
            if (_dualRPeriod > 0 && _arDual != null)
            {
                // Comparisons with NaN are false, so a NaN in either AR series means no cross.
                bool cross = (_ar[i] > _arDual[i]) && (_ar[i-1] <= _arDual[i-1]);
                if (!cross) return false;
                condition = true;
            }

            return condition;
        }

        /// <summary>
        /// Mirror of EnterLong with every comparison reversed.
        /// </summary>
        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false;               // long‑only mode

            int i = hist.Count - 1;
            if (_ar == null) return false;

            int requiredLookback = Math.Max(1, Math.Max(_trendBars, Math.Max(_maCrossPeriod, _dualRPeriod)));
            if (i < requiredLookback) return false;

            if (!CheckShortFilter(i)) return false;

            bool anySpecial = (_trendBars > 0) || (_maCrossPeriod > 0) || _rCrossClose || (_dualRPeriod > 0);
            if (!anySpecial)
                return _ar[i] < _ar[i-1];

            bool condition = false;

            // Trend short: _trendBars consecutive falling bars
            if (_trendBars > 0)
            {
                bool allFalling = true;
                for (int k = 0; k < _trendBars; k++)
                {
                    if (_ar[i - k] >= _ar[i - k - 1])
                    { allFalling = false; break; }
                }
                if (!allFalling) return false;
                condition = true;
            }

            // MA crossover down
            if (_maCrossPeriod > 0 && _arMA != null)
            {
                if (double.IsNaN(_arMA[i]) || double.IsNaN(_arMA[i-1])) return false;
                bool crossDown = (_ar[i] < _arMA[i]) && (_ar[i-1] >= _arMA[i-1]);
                if (!crossDown) return false;
                condition = true;
            }

            // Price crosses AR downward
            if (_rCrossClose)
            {
                double downApp = bar.Close - _ar[i];
                double downAppPrev = hist[i-1].Close - _ar[i-1];
                bool cross = (downApp < 0) && (downAppPrev >= 0);
                if (!cross) return false;
                condition = true;
            }

            // Dual AR fast below slow
            if (_dualRPeriod > 0 && _arDual != null)
            {
                bool cross = (_ar[i] < _arDual[i]) && (_ar[i-1] >= _arDual[i-1]);
                if (!cross) return false;
                condition = true;
            }

            return condition;
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            // With _lsb at -1, or for a non-long trade, this returns false before the stop loss is
            // checked.
            if (_lsb == -1 || open.PositionType != PositionType.Long) return false;

            // Stop loss hit?
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;

            int i = hist.Count - 1;
            if (_ar == null) return false;

            int requiredLookback = Math.Max(1, Math.Max(_trendBars, Math.Max(_maCrossPeriod, _dualRPeriod)));
            if (i < requiredLookback) return false;

            // No special mode → exit when AR starts falling (default reversal)
            bool anySpecial = (_trendBars > 0) || (_maCrossPeriod > 0) || _rCrossClose || (_dualRPeriod > 0);
            if (!anySpecial)
                return _ar[i] < _ar[i-1];   // AR falling → exit long

            // Mode‑specific exit conditions
            bool exitCondition = false;

            // Trend exit: AR falling for _trendBars consecutive bars
            if (_trendBars > 0)
            {
                bool notRising = true;
                for (int k = 0; k < _trendBars; k++)
                {
                    // A trend exit needs _trendBars strict falls in a row; a flat bar cancels it.
                    if (_ar[i - k] >= _ar[i - k - 1])
                    { notRising = false; break; }
                }
                if (notRising) exitCondition = true;
            }

            // MA crossover down → exit
            if (_maCrossPeriod > 0 && _arMA != null && !double.IsNaN(_arMA[i]) && !double.IsNaN(_arMA[i-1]))
            {
                bool crossDown = (_ar[i] < _arMA[i]) && (_ar[i-1] >= _arMA[i-1]);
                if (crossDown) exitCondition = true;
            }

            // Price crosses below AR → exit
            if (_rCrossClose)
            {
                double downApp = bar.Close - _ar[i];
                double downAppPrev = hist[i-1].Close - _ar[i-1];
                bool cross = (downApp < 0) && (downAppPrev >= 0);
                if (cross) exitCondition = true;
            }

            // Dual AR fast crosses below slow → exit
            if (_dualRPeriod > 0 && _arDual != null)
            {
                bool cross = (_ar[i] < _arDual[i]) && (_ar[i-1] >= _arDual[i-1]);
                if (cross) exitCondition = true;
            }

            return exitCondition;
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (_lsb == 1 || open.PositionType != PositionType.Short) return false;

            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;

            int i = hist.Count - 1;
            if (_ar == null) return false;

            int requiredLookback = Math.Max(1, Math.Max(_trendBars, Math.Max(_maCrossPeriod, _dualRPeriod)));
            if (i < requiredLookback) return false;

            bool anySpecial = (_trendBars > 0) || (_maCrossPeriod > 0) || _rCrossClose || (_dualRPeriod > 0);
            if (!anySpecial)
                return _ar[i] > _ar[i-1];   // AR rising → exit short

            bool exitCond = false;

            // Trend exit: AR rising for _trendBars consecutive bars
            if (_trendBars > 0)
            {
                bool notFalling = true;
                for (int k = 0; k < _trendBars; k++)
                {
                    if (_ar[i - k] <= _ar[i - k - 1])
                    { notFalling = false; break; }
                }
                if (notFalling) exitCond = true;
            }

            // MA crossover up → exit short
            if (_maCrossPeriod > 0 && _arMA != null && !double.IsNaN(_arMA[i]) && !double.IsNaN(_arMA[i-1]))
            {
                bool crossUp = (_ar[i] > _arMA[i]) && (_ar[i-1] <= _arMA[i-1]);
                if (crossUp) exitCond = true;
            }

            // Price crosses above AR
            if (_rCrossClose)
            {
                double upApp = bar.Close - _ar[i];
                double upAppPrev = hist[i-1].Close - _ar[i-1];
                bool cross = (upApp > 0) && (upAppPrev <= 0);
                if (cross) exitCond = true;
            }

            // Dual AR: fast AR crosses above slow AR
            if (_dualRPeriod > 0 && _arDual != null)
            {
                bool cross = (_ar[i] > _arDual[i]) && (_ar[i-1] <= _arDual[i-1]);
                if (cross) exitCond = true;
            }

            return exitCond;
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos) =>
            _sl?.GetInitialStopLoss(bar, pos);
    }
}
