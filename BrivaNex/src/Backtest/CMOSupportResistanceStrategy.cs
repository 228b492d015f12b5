/*
 * Backtests CMO crossings of two fixed levels. The CMO series is computed once over all bars in
 * Initialize, then read by index on each bar through a helper that returns the current and
 * previous values. A long opens when CMO rises through the support level and a short when it falls
 * through the resistance level. A long closes when CMO falls through resistance and a short when
 * it rises through support, or either closes on an optional percentage stop. Initialize must run
 * before any signal method.
 */
using BrivaNex.Backtest;
using BrivaNex.Models;
using Skender.Stock.Indicators;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest
{
    public class CMOSupportResistanceStrategy : StrategyBase
    {
        private readonly int _cmoLength;
        private readonly double _supportLevel;
        private readonly double _resistanceLevel;
        /// <summary>
        /// Direction switch: -1 means short-only, 1 means long-only, and any other value allows
        /// both.
        /// </summary>
        private readonly int _lsb;
        private readonly TradeSignalsStopLoss? _sl;

        private List<double>? _cmoValues;

        public CMOSupportResistanceStrategy(
            int CMOLength,
            double SupportLevel,
            double ResistanceLevel,
            int LSB,
            double StopLossPercent)
        {
            _cmoLength = CMOLength;
            _supportLevel = SupportLevel;
            _resistanceLevel = ResistanceLevel;
            _lsb = LSB;

            // With a percentage of zero or less the stop stays null, so no stop is triggered or
            // returned.
            _sl = StopLossPercent > 0 ? new TradeSignalsStopLoss(
                StopLossType.Percentage,
                StopLossMethod.CloseOnly,
                StopLossPercent, 0.0) : null;
        }

        public override bool EntryAtClose
            => false; // signals evaluated at this bar's close, entries happen at next bar's open
        public override bool ExitAtClose
            => false; // signals from this bar's close are deferred to next bar's open
        public override bool RescheduleOnExitAtClose
            => false;// flip signals: defer reverse signal to next bar's open
        public override int MinimumHoldBars
            => 0; // spacing between trades

        public override void Initialize(List<MarketData> fullData)
        {
            var quotes = fullData.Select(bar => new Quote
            {
                Date = bar.DateTime,
                Open = (decimal)bar.Open,
                High = (decimal)bar.High,
                Low = (decimal)bar.Low,
                Close = (decimal)bar.Close,
                Volume = (decimal)bar.Volume
            }).ToList();

            
            // The calculator receives the levels cast to int, which truncates them (40.5 becomes
            // 40). The crossing tests below compare against the unrounded doubles.
            var cmoDict = IndicatorCalculator.CalculateCMO(quotes, _cmoLength, (int)_resistanceLevel, (int)_supportLevel, 0);

            // A missing "CMO" key leaves an empty list, which makes every lookup fail and disables
            // all signals.
            _cmoValues  = cmoDict.ContainsKey("CMO") ? cmoDict["CMO"] : new List<double>();
        }

        /// <summary>
        /// Returns true only for i from 1 to the last CMO index with neither value NaN, so the
        /// first bar and the indicator's warm-up bars never signal.
        /// </summary>
        private bool TryGetCMOValues(int i, out double cmo0, out double cmo1)
        {
            cmo0 = cmo1 = 0;

            if(_cmoValues is null) return false;
            if (i < 1 || i >= _cmoValues.Count)
                return false;

            cmo0 = _cmoValues[i];
            cmo1 = _cmoValues[i - 1];

            return !double.IsNaN(cmo0) &&
                   !double.IsNaN(cmo1)
                  ;
        }

        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == -1) return false; // short-only

            // The last position in hist is taken as the current bar's index in the series built
            // from fullData.
            int i = hist.Count - 1;
            if (!TryGetCMOValues(i, out double cmo0, out double cmo1))
                return false;

            if (!CheckLongFilter(i)) return false;

            // This tests for a rise through support. For example, with support at -50, cmo1 = -55
            // and cmo0 = -45 give true; cmo1 = -50 also counts because the prior-bar test is
            // inclusive.
            return (cmo0 > _supportLevel && cmo1 <= _supportLevel);
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false; // long-only

            int i = hist.Count - 1;
            if (!TryGetCMOValues(i, out double cmo0, out double cmo1))
                return false;

            if (!CheckShortFilter(i)) return false;

            // Short when crossing below resistance
            return (cmo0 < _resistanceLevel && cmo1 >= _resistanceLevel);
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            // Trades that are not long are ignored. The stop is tested before the CMO lookup, so
            // it can fire on bars without valid values.
            if (open.PositionType != PositionType.Long) return false;

            // SL check
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true)
                return true;

            int i = hist.Count - 1;
            if (!TryGetCMOValues(i, out double cmo0, out double cmo1))
                return false;

            // Flip or exit if crossing below resistance
            return (cmo0 < _resistanceLevel && cmo1 >= _resistanceLevel);
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (open.PositionType != PositionType.Short) return false;

            // SL check
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true)
                return true;

            int i = hist.Count - 1;
            if (!TryGetCMOValues(i, out double cmo0, out double cmo1))
                return false;

            // Flip or exit if crossing above support
            return (cmo0 > _supportLevel && cmo1 <= _supportLevel);
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // Delegates entirely to the shared SL engine
            return _sl?.GetInitialStopLoss(bar, pos);
        }
    }
}
