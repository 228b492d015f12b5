/*
 * Trades at most one opening-range breakout per calendar date. On each bar, GenerateSignals first
 * clears the session fields when the latest bar's date changes. It then builds the range from
 * today's bars between RangeStart and RangeEnd. Once the range is final and nothing is open, it
 * signals a long on a close above the range high or a short on a close below the range low, as LSB
 * allows, and seeds an AtrTrailingStop at the opposite edge. While a position is open, that stop
 * or, with HoldToEOD, the exit time closes it, and GetStopLoss reports the same stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest.Functions;
using BrivaNex.Indicators;
using BrivaNex.Models;
using Microsoft.Extensions.DependencyInjection;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class ORBStrategy : StrategyBase
    {
        /// <summary>
        /// These times are kept as integers and converted by TimeHelpers.GGMMToTimeSpan on every
        /// read of the three properties below.
        /// </summary>
        private readonly int _rangeStartGGMM;
        private readonly int _rangeEndGGMM;
        private readonly int _exitGGMM;
        private readonly int _atrPeriod;
        private readonly double _atrMultiple;
        private readonly bool _holdToEOD;
        private readonly int _lsb;
        private readonly double _stopLossPercent;

        private TimeSpan RangeStart => TimeHelpers.GGMMToTimeSpan(_rangeStartGGMM);
        private TimeSpan RangeEnd => TimeHelpers.GGMMToTimeSpan(_rangeEndGGMM);
        private TimeSpan ExitTime => TimeHelpers.GGMMToTimeSpan(_exitGGMM);

        /// <summary>
        /// This per-session state is cleared whenever the latest bar's date differs from
        /// _lastSessionDate. _tradeDone limits entry signals to one per date.
        /// </summary>
        private double _rangeHigh;
        private double _rangeLow;
        private bool _rangeSet;
        private AtrTrailingStop? _trailingStop;
        private bool _tradeDone;
        private List<Skender.Stock.Indicators.AtrResult>? _atrResults;
        /// <summary>
        /// Starting at MinValue makes the very first bar count as a new session.
        /// </summary>
        private DateTime _lastSessionDate = DateTime.MinValue;

        public ORBStrategy(
            int RangeStart, int RangeEnd, int ExitTime,
            int ATRPeriod, double ATRMultiple,
            bool HoldToEOD, int LSB, double StopLossPercent) : base()
        {
            _rangeStartGGMM= RangeStart;
            _rangeEndGGMM = RangeEnd;
            _exitGGMM     = ExitTime;
            _atrPeriod    = ATRPeriod;
            _atrMultiple  = ATRMultiple;
            _holdToEOD    = HoldToEOD;
            _lsb          = LSB;
            _stopLossPercent = StopLossPercent;
        }

        public override int     LSB              => _lsb;
        public override bool    EntryAtClose     => false;
        public override bool    ExitAtClose      => false;
        public override int     MinimumHoldBars  => 0;
        /// <summary>
        /// Both end-of-day settings follow HoldToEOD. When it is false there is no trading end time
        /// and no time-based exit.
        /// </summary>
        public override TimeSpan? TradingEndTime => _holdToEOD ? ExitTime : null;

        public override bool    ExitAtEndOfDay   => _holdToEOD;

        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            ResetSessionState();
            _atrResults = null;
        }

        public override void Initialize(List<MarketData> fullData)
        {
            var quotes  = fullData.ToQuote();
            _atrResults = quotes.GetAtr(_atrPeriod).ToList();
            ResetSessionState();
        }

        private void ResetSessionState()
        {
            _tradeDone    = false;
            _rangeSet     = false;
            _trailingStop = null;
            _rangeHigh    = 0;
            _rangeLow     = 0;
            _lastSessionDate = DateTime.MinValue;
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
        {
            // This runs before the count guard, so the session date tracks every bar, including
            // the first. A position still open from an earlier day keeps its trailing stop.
            var carriedStop = _trailingStop;
            CheckForNewSession(history);
            // The session reset above nulls the stop, so it is put back only when a trade is open.
            if (openTrade != null) _trailingStop = carriedStop;

            if (history.Count < 2) 
            {
                // This returns null rather than an empty packet, and the session date has already
                // been recorded for this bar.
                return null;
            }

            var signals = new SignalPacket();
            int i = history.Count - 1;

            SetRangeIfNeeded(history);

            if (openTrade != null)
            {
                bool trailHit = CheckTrailingStop(history, currentBar, openTrade);
                // Both checks run on every bar, but the trailing stop takes priority when both
                // hold, which decides the exit reason.
                bool timeExit = CheckTimeExit(currentBar, openTrade);

                if (openTrade.PositionType == PositionType.Long)
                {
                    if (trailHit)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = "ATR trailing stop hit";
                    }
                    else if (timeExit)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = "Exit time reached";
                    }
                }
                else
                {
                    if (trailHit)
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = "ATR trailing stop hit";
                    }
                    else if (timeExit)
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = "Exit time reached";
                    }
                }
            }
            else
            {
                // With HoldToEOD, bars at or after the exit time open nothing.
                bool isExitBar = _holdToEOD && currentBar.DateTime.TimeOfDay >= ExitTime;
                // Entries wait until the range is final. If a filter rejects the breakout,
                // _tradeDone stays false, so a later bar on the same date may still enter.
                if (!_tradeDone && _rangeSet && !isExitBar)
                {
                    if (_lsb != -1 && currentBar.Close > _rangeHigh)
                    {
                        if (!CheckLongFilter(i)) { return signals; }
                        signals.LongEntry = true;
                        signals.LongEntryReason = $"Breakout above range high ({_rangeHigh:F2})";
                        // This is set as the signal is emitted, so no second breakout signal is
                        // produced on this date.
                        _tradeDone = true;
                        // A long's first stop sits at the range low and a short's at the range
                        // high. For example, a range of 100 to 104 and a close of 105 gives a long
                        // from 105 with an initial stop of 100.
                        InitializeTrailingStop(currentBar.Close, _rangeLow, isLong: true);
                    }
                    if (_lsb != 1 && currentBar.Close < _rangeLow)
                    {
                        if (!CheckShortFilter(i)) { return signals; }
                        signals.ShortEntry = true;
                        signals.ShortEntryReason = $"Breakout below range low ({_rangeLow:F2})";
                        _tradeDone = true;
                        InitializeTrailingStop(currentBar.Close, _rangeHigh, isLong: false);
                    }
                }
            }
            return signals;
        }

        private void CheckForNewSession(List<MarketData> history)
        {
            if (history.Count == 0) return;
            // Only calendar dates are compared, so a gap of several days counts as a single
            // change.
            var today = history.Last().DateTime.Date;
            if (today != _lastSessionDate)
            {
                _tradeDone    = false;
                _rangeSet     = false;
                _trailingStop = null;
                _rangeHigh    = 0;
                _rangeLow     = 0;
                _lastSessionDate = today;
            }
        }

        private void InitializeTrailingStop(double entryPrice, double initialStop, bool isLong)
        {
            _trailingStop = new AtrTrailingStop(entryPrice, initialStop, _atrPeriod, _atrMultiple, isLong);
        }

        private bool CheckTrailingStop(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            // No trailing exit is signalled until the stop object reports an active trail, and
            // Update runs only after that.
            if (_trailingStop == null || !_trailingStop.IsTrailActive) return false;
            var index = history.Count - 1;
            _trailingStop.Update(history, index);

            // Use Low for long SL check, High for short SL check (intra-bar wick detection)
            return openTrade.PositionType == PositionType.Long
                ? currentBar.Low  <= _trailingStop.GetStopPrice()
                : currentBar.High >= _trailingStop.GetStopPrice();
        }

        private bool CheckTimeExit(MarketData currentBar, Trade openTrade)
        {
            // The time exit applies only on the entry date, so this check never closes a position
            // held past midnight on later days.
            return _holdToEOD && currentBar.DateTime.Date == openTrade.EntryTime.Date
                && IsExitTime(currentBar);
        }

        public override double? GetStopLoss(MarketData bar, PositionType positionType)
        {
            // The bar and position type are ignored. The result is null until a breakout this
            // session creates a stop, unless one was carried over with an open trade.
            if (_trailingStop == null) return null;

            return _trailingStop.GetStopPrice();
        }

        private void SetRangeIfNeeded(List<MarketData> history)
        {
            if (_rangeSet) return;

            var today            = history.Last().DateTime.Date;
            // The window includes RangeStart, excludes RangeEnd and covers only the latest bar's
            // date.
            var rangeBars = history
                .Where(b => b.DateTime.Date == today && 
                           b.DateTime.TimeOfDay >= RangeStart && 
                           b.DateTime.TimeOfDay < RangeEnd)
                .ToList();

            // High and low are recomputed on every bar while the window fills, but _rangeSet turns
            // true only once the latest bar is at or past RangeEnd. For example, with a 09:30 to
            // 10:00 range and five-minute bars, the 10:00 bar fixes the range from the 09:30
            // through 09:55 bars. If no bar falls in the window, the range stays unset and that
            // date has no entries.
            if (rangeBars.Count > 0)
            {
                _rangeHigh = rangeBars.Max(b => b.High);
                _rangeLow  = rangeBars.Min(b => b.Low);

                if (history.Last().DateTime.TimeOfDay >= RangeEnd)
                    _rangeSet = true;
            }
        }

        private bool IsExitTime(MarketData bar) => bar.DateTime.TimeOfDay >= ExitTime;

        /// <summary>
        /// Every per-direction hook returns false, so all decisions come from GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar)                    => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)    => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar)                   => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)   => false;
    }
}
