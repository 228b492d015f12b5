/*
 * Backtests a crossover between a CCI series and a Hull moving average. Both series are computed
 * once over the full bar set in Initialize and then read by index on each bar. Entry and exit
 * checks take the current bar index as hist.Count - 1 and get the current and previous values of
 * both series from one shared helper, so Initialize must run before any signal method. A long
 * opens when CCI crosses above the Hull line and a short when it crosses below it. Each open side
 * closes on the opposite cross or on an optional percentage stop.
 */
using BrivaNex.Backtest;
using BrivaNex.Models;
using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class CCIHullMAStrategy : StrategyBase
    {
        private readonly int _cciLength;
        private readonly int _hullLength;
        /// <summary>
        /// Direction switch: -1 blocks long entries, 1 blocks short entries, and any other value
        /// allows both.
        /// </summary>
        private readonly int _lsb;
        private readonly TradeSignalsStopLoss? _sl;

        private List<double>? _cciValues;
        private List<double>? _hullMA;

        public CCIHullMAStrategy(int CCILength, int HullLength, int LSB, double StopLossPercent)
        {
            _cciLength  = CCILength;
            _hullLength = HullLength;
            _lsb        = LSB;

            // A percentage of zero or less leaves the stop null, so the ?. calls below yield null
            // and no stop is ever triggered or reported.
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
                Date   = bar.DateTime,
                Open   = (decimal)bar.Open,
                High   = (decimal)bar.High,
                Low    = (decimal)bar.Low,
                Close  = (decimal)bar.Close,
                Volume = (decimal)bar.Volume
            }).ToList();

            // If the calculator's result has no "CCI" key, the empty list makes the helper reject
            // every index, so no signal ever fires.
            var cciDict = IndicatorCalculator.CalculateCCI(quotes, _cciLength, 100, -100, 0);
            _cciValues = cciDict.ContainsKey("CCI") ? cciDict["CCI"] : new List<double>();

            _hullMA    = IndicatorCalculator.CalculateHullMA(quotes, _hullLength);
        }

        /// <summary>
        /// Returns true only when i runs from 1 to the last CCI index and none of the four values
        /// at i and i-1 is NaN. Warm-up bars that produce NaN give false, and callers ignore the
        /// out values in that case.
        /// </summary>
        private bool TryGetCCIHullValues(int i, out double cci0, out double cci1,
                                         out double hull0, out double hull1)
        {
            cci0 = cci1 = hull0 = hull1 = 0;
            if(_cciValues is null || _hullMA is null) return false;
            if (i < 1 || i >= _cciValues.Count)
                return false;

            cci0 = _cciValues[i];
            cci1 = _cciValues[i - 1];
            hull0 = _hullMA[i];
            hull1 = _hullMA[i - 1];

            return !double.IsNaN(cci0) && !double.IsNaN(cci1) &&
                   !double.IsNaN(hull0) && !double.IsNaN(hull1);
        }

        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == -1) return false;
            // Assumes hist ends with the current bar and lines up with the list given to
            // Initialize, so its last position is the series index.
            int i = hist.Count - 1;

            if (!TryGetCCIHullValues(i, out double cci0, out double cci1,
                                     out double hull0, out double hull1))
                return false;

            if (!CheckLongFilter(i)) return false;

            // This is a cross up: for example, cci1 = -5 at or below hull1 = 0, then cci0 = 12
            // above hull0 = 3, returns true.
            return (cci0 > hull0 && cci1 <= hull1);
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false;
            int i = hist.Count - 1;

            if (!TryGetCCIHullValues(i, out double cci0, out double cci1,
                                     out double hull0, out double hull1))
                return false;

            if (!CheckShortFilter(i)) return false;

            return (cci0 < hull0 && cci1 >= hull1);
        }


        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            // Trades that are not long are ignored. For a long, the stop test runs before the
            // indicator lookup, so it can close the trade even on bars where the series give no
            // valid values.
            if (open.PositionType != PositionType.Long) return false;

            // SL check
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true)
                return true;

            int i = hist.Count - 1;
            if (!TryGetCCIHullValues(i, out double cci0, out double cci1,
                                     out double hull0, out double hull1))
                return false;

            // Flip or exit: CCI crosses below Hull MA
            return (cci0 < hull0 && cci1 >= hull1);
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            if (open.PositionType != PositionType.Short) return false;

            // SL check
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true)
                return true;

            int i = hist.Count - 1;
            if (!TryGetCCIHullValues(i, out double cci0, out double cci1,
                                     out double hull0, out double hull1))
                return false;

            // Flip or exit: CCI crosses above Hull MA
            return (cci0 > hull0 && cci1 <= hull1);
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // Delegates entirely to the shared SL engine
            return _sl?.GetInitialStopLoss(bar, pos);
        }
    }
}
