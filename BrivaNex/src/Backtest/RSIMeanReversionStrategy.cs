/*
 * Trades RSI threshold crossings for mean reversion. A long opens when RSI drops into oversold and
 * closes when RSI rises into overbought, and shorts mirror this. Initialize builds one bar-aligned
 * RSI list, and every signal method compares the values at the last bar of its history and the bar
 * before it. A percentage stop, created only for a positive StopLossPercent, is checked before the
 * RSI exit. InitializeMetadata discards the list, so no entry or RSI exit fires until Initialize
 * runs again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.Models;
using static BrivaNex.IndicatorCalculator;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class RSIMeanReversionStrategy : StrategyBase
    {
        private readonly int _rsiLength;
        private readonly double _oversoldThreshold;
        private readonly double _overboughtThreshold;
        private readonly int _lsb; // 0=both, 1=long only, -1=short only
        private readonly TradeSignalsStopLoss? _sl;
        private List<double>? _rsiValues;

        public RSIMeanReversionStrategy(int RSILength, double OversoldThreshold, double OverboughtThreshold, int LSB, double StopLossPercent)
        {
            _rsiLength = RSILength;
            _oversoldThreshold = OversoldThreshold;
            _overboughtThreshold = OverboughtThreshold;
            _lsb = LSB;
            // When StopLossPercent is 0 or less, _sl stays null. The ?. checks then give null,
            // which is not == true, so exits fall through to RSI and GetStopLoss returns null.
            _sl = StopLossPercent > 0 ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0) : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;

        public override int MinimumHoldBars => 0; // Pure mean reversion - fastest possible exits

        [Obsolete("Use InitializeMetadata instead")]
        public override void Initialize(List<MarketData> fullData)
        {
            // Keep existing data conversion for editor compatibility
            var quotes = fullData.Select(bar => new Quote
            {
                Date = bar.DateTime,
                Open = (decimal)bar.Open,
                High = (decimal)bar.High,
                Low = (decimal)bar.Low,
                Close = (decimal)bar.Close,
                Volume = (decimal)bar.Volume
            }).ToList();

            var closes = fullData.Select(d => d.Close).ToList();
            var rsiResult = IndicatorCalculator.CalculateRSI_prev(closes, _rsiLength);

            // Align with quotes (pad at start with NaN for the warm-up period)
            _rsiValues = new List<double>();
            // The first _rsiLength slots are NaN, which TryGetRSIValues rejects, so nothing fires
            // during warm-up.
            for (int i = 0; i < _rsiLength; i++)
                _rsiValues.Add(double.NaN);
            _rsiValues.AddRange(rsiResult);
        }

        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            // Clear optimization lists (editor compatibility)
            _rsiValues?.Clear();
            _rsiValues = null;
        }

        private bool TryGetRSIValues(int i, out double rsi0, out double rsi1)
        {
            // Returns false if the list is missing, i is 0 or past the end, or either value is
            // NaN. rsi0 is bar i and rsi1 is the bar before it.
            rsi0 = rsi1 = 0;
            if (_rsiValues == null) return false;
            if (i < 1 || i >= _rsiValues.Count) return false;

            rsi0 = _rsiValues[i];
            rsi1 = _rsiValues[i - 1];
            return !double.IsNaN(rsi0) && !double.IsNaN(rsi1);
        }

        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            if (!ShouldAllowLong(_lsb)) return false;

            int i = history.Count - 1;
            if (!TryGetRSIValues(i, out double rsi0, out double rsi1)) return false;

            // Optional filter check first
            if (!CheckLongFilter(i)) return false;

            // With a threshold of 30, a previous value of 32 and a current value of 29 enters. A
            // previous value of exactly 30 does not, because it must be strictly above the
            // threshold.
            return rsi1 > _oversoldThreshold && rsi0 <= _oversoldThreshold;
        }

        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            if (!ShouldAllowShort(_lsb)) return false;

            int i = history.Count - 1;
            if (!TryGetRSIValues(i, out double rsi0, out double rsi1)) return false;

            // Optional filter check first
            if (!CheckShortFilter(i)) return false;

            return rsi1 < _overboughtThreshold && rsi0 >= _overboughtThreshold;
        }

        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            // 1) SL first
            if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true) return true;

            // 2) Profit target
            int i = history.Count - 1;
            // The stop was already checked, so a trade can still close on the stop while RSI is
            // unavailable.
            if (!TryGetRSIValues(i, out double rsi0, out double rsi1)) return false;

            return rsi1 < _overboughtThreshold && rsi0 >= _overboughtThreshold; // Exit when crossing up into overbought
        }

        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
              if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true) return true;

            int i = history.Count - 1;
            if (!TryGetRSIValues(i, out double rsi0, out double rsi1)) return false;

             // This mirrors the long entry: a short closes when RSI falls from above oversold to
             // at or below it.
             return rsi1 > _oversoldThreshold && rsi0 <= _oversoldThreshold; // Exit when crossing down into oversold
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _sl?.GetInitialStopLoss(bar, pos);
    }
}
