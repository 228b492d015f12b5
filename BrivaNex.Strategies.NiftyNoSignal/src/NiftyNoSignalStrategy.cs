/*
 * Trades intraday bars on days that its own scoring marks as non-trend days. It builds an opening
 * range (OR) between two configured times, then scores the day as bearish and as bullish from four
 * inputs measured against ATR: where the OR closes, the opening gap, the OR size, and the weekday.
 * Only if neither score qualifies does it allow an entry: at or after the entry time, a close
 * above the OR high signals a long and a close below the OR low signals a short. GenerateSignals
 * is the single per-bar entry point and keeps all day state in fields. It treats an entry or
 * pyramid add as filled only when a later bar arrives with an open trade of the matching side, and
 * only after that do stops, profit targets, pyramiding and the end-of-session exit apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.Strategies.NiftyNoSignal
{
    public class NiftyNoSignalStrategy : StrategyBase
    {
        /// <summary>
        /// All session times are held as time-of-day spans, converted from HHMM integers in the
        /// constructor.
        /// </summary>
        private readonly TimeSpan _orStartTime;
        private readonly TimeSpan _orEndTime;
        /// <summary>
        /// A bullish or bearish score at or above this marks a trend day, and a trend day blocks
        /// entry.
        /// </summary>
        private readonly int _minTrendScore;
        private readonly TimeSpan _entryTime;
        private readonly int _atrLength;
        private readonly double _stopAtrMultiple;
        private readonly TimeSpan _sessionEndTime;
        /// <summary>
        /// Side filter as used at entry: 1 allows only longs, -1 allows only shorts, and any other
        /// value allows both, because the entry tests are `_lsb != -1` and `_lsb != 1`.
        /// </summary>
        private readonly int _lsb;
        private readonly int _numContracts;
        private readonly bool _allowPyramid;
        private readonly int _maxPositions;
        /// <summary>
        /// Value 1 adds at fixed price steps and value 2 adds after a pullback from a new extreme;
        /// both branches test the mode explicitly, so any other value never adds.
        /// </summary>
        private readonly int _pyramidMode;
        private readonly double _pyramidAtrTrigger;
        private readonly double _pullbackAtr;
        private readonly bool _useProfitTarget;
        /// <summary>
        /// Added to or subtracted from the average entry price in price units to form the target.
        /// </summary>
        private readonly double _profitTargetRupees;

        /// <summary>
        /// Per-day state. ResetDailyState clears it, and the new-day block in GenerateSignals
        /// clears it again on the first bar of each date.
        /// </summary>
        private DateTime _currentDate;
        /// <summary>
        /// _orHigh starts at 0 and _orLow at double.MaxValue, so the first bar inside the OR window
        /// replaces both.
        /// </summary>
        private double _orHigh;
        private double _orLow;
        private double _orClose;
        private bool _orComplete;
        /// <summary>
        /// ATR over _atrLength bars ending at the first bar of the day; it stays fixed for the
        /// whole day.
        /// </summary>
        private double _dailyATR;
        private double _prevClose;
        private int _bearishScore;
        private int _bullishScore;
        private bool _isNoSignalDay;
        /// <summary>
        /// _entryAttempted makes the entry test run once per day. _entrySignaled records that an
        /// entry was requested, and _entryExecuted that a later bar showed the matching open trade.
        /// </summary>
        private bool _entryAttempted;
        private bool _entrySignaled;
        private bool _entryExecuted;
        /// <summary>
        /// Timestamp of the bar on which the fill was detected; stop and target checks are skipped
        /// on that bar.
        /// </summary>
        private DateTime _entryExecutionBar;
        private double _actualEntryPrice;
        private int _tradeDirection;
        private double _stopLoss;
        private double _profitTarget;
        /// <summary>
        /// Set when an add is requested and cleared when a later bar sees the open trade; while it
        /// is set, no further add is signaled.
        /// </summary>
        private bool _pyramidSignaled;
        private DateTime _pyramidExecutionBar;
        /// <summary>
        /// Contract count kept by this strategy's own bookkeeping; adds stop once it reaches
        /// _maxPositions * _numContracts.
        /// </summary>
        private int _currentContracts;
        private double _avgEntryPrice;
        private double _lastEntryPrice;
        private int _pyramidCount;
        private double _dayHigh;
        private double _dayLow;
        /// <summary>
        /// Best price since the entry or the last add: the high for a long, the low for a short.
        /// _pullbackPrice holds the farthest retreat from it since the extreme last moved.
        /// </summary>
        private double _extremePrice;
        private double _pullbackPrice;
        private bool _readyForPullback;
        /// <summary>
        /// Trigger level for the next mode-1 add.
        /// </summary>
        private double _nextPyramidPrice;

        public NiftyNoSignalStrategy(
            int ORStartTime, int OREndTime, int MinTrendScore, int EntryTime,
            int ATRLength, double StopATRMultiple, int SessionEndTime, int LSB,
            int NumContracts, bool AllowPyramid, int MaxPositions,
            int PyramidMode, double PyramidATRTrigger, double PullbackATR,
            bool UseProfitTarget, double ProfitTargetRupees)
        {
            // HHMM decoding by integer division: 935 gives 9 hours plus 35 minutes, which is
            // 09:35.
            _orStartTime = TimeSpan.FromHours(ORStartTime / 100) + TimeSpan.FromMinutes(ORStartTime % 100);
            _orEndTime = TimeSpan.FromHours(OREndTime / 100) + TimeSpan.FromMinutes(OREndTime % 100);
            _minTrendScore = MinTrendScore;
            _entryTime = TimeSpan.FromHours(EntryTime / 100) + TimeSpan.FromMinutes(EntryTime % 100);
            _atrLength = ATRLength;
            _stopAtrMultiple = StopATRMultiple;
            _sessionEndTime = TimeSpan.FromHours(SessionEndTime / 100) + TimeSpan.FromMinutes(SessionEndTime % 100);
            _lsb = LSB;
            _numContracts = NumContracts;
            _allowPyramid = AllowPyramid;
            _maxPositions = MaxPositions;
            _pyramidMode = PyramidMode;
            _pyramidAtrTrigger = PyramidATRTrigger;
            _pullbackAtr = PullbackATR;
            _useProfitTarget = UseProfitTarget;
            _profitTargetRupees = ProfitTargetRupees;
        }

        /// <summary>
        /// Warm-up bar count for the base class: ATR length plus 5, at least 1. The default length
        /// of 14 gives 19.
        /// </summary>
        public override int LSB => Math.Max(1, _atrLength + 5);
        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;

        /// <summary>
        /// The run arguments are unused; it only clears the day state.
        /// </summary>
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            ResetDailyState();
        }

        /// <summary>
        /// Like InitializeMetadata, this only clears state and does no pre-calculation over
        /// fullData.
        /// </summary>
        [Obsolete("Using obsolete Initialize for pre-calculation")]
        public override void Initialize(List<MarketData> fullData)
        {
            ResetDailyState();
        }

        /// <summary>
        /// Unlike the new-day block in GenerateSignals, this also zeroes _prevClose and _dailyATR.
        /// </summary>
        private void ResetDailyState()
        {
            _currentDate = DateTime.MinValue;
            _orHigh = 0;
            _orLow = double.MaxValue;
            _orClose = 0;
            _orComplete = false;
            _dailyATR = 0;
            _prevClose = 0;
            _bearishScore = 0;
            _bullishScore = 0;
            _isNoSignalDay = false;
            _entryAttempted = false;
            _entrySignaled = false;
            _entryExecuted = false;
            _entryExecutionBar = DateTime.MinValue;
            _actualEntryPrice = 0;
            _tradeDirection = 0;
            _stopLoss = 0;
            _profitTarget = 0;
            _pyramidSignaled = false;
            _pyramidExecutionBar = DateTime.MinValue;
            _currentContracts = 0;
            _avgEntryPrice = 0;
            _lastEntryPrice = 0;
            _pyramidCount = 0;
            _dayHigh = 0;
            _dayLow = double.MaxValue;
            _extremePrice = 0;
            _pullbackPrice = 0;
            _readyForPullback = false;
            _nextPyramidPrice = 0;
        }

        /// <summary>
        /// Simple mean of true range over `period` bars ending at currentIndex inclusive, with no
        /// Wilder smoothing. It returns 0 when there are too few bars, and callers treat 0 as no
        /// ATR, so the gap and range ratios become 0.
        /// </summary>
        private double CalculateATR(List<MarketData> history, int currentIndex, int period)
        {
            if (currentIndex < period) return 0;
            double sum = 0;
            for (int i = 0; i < period; i++)
            {
                int idx = currentIndex - i;
                double tr;
                if (idx == 0)
                    tr = history[idx].High - history[idx].Low;
                else
                {
                    double h = history[idx].High, l = history[idx].Low, pc = history[idx - 1].Close;
                    // True range is the widest of the bar's range and its distances from the prior
                    // close. For example, H 105, L 100 and prior close 108 give max(5, 3, 8) = 8.
                    tr = Math.Max(h - l, Math.Max(Math.Abs(h - pc), Math.Abs(l - pc)));
                }
                sum += tr;
            }
            return sum / period;
        }

        private TimeSpan GetBarTime(MarketData bar) => bar.DateTime.TimeOfDay;

        /// <summary>
        /// A null previous bar counts as a new day; otherwise only calendar dates are compared, not
        /// times.
        /// </summary>
        private bool IsNewDay(MarketData currentBar, MarketData previousBar)
        {
            if (previousBar == null) return true;
            return currentBar.DateTime.Date != previousBar.DateTime.Date;
        }

        /// <summary>
        /// Adds four parts. A low OR close scores up to 50, a gap down in ATR up to 20, a wide OR
        /// in ATR up to 15, and Tuesday 15 or Thursday 10. The total is capped at 100. For example,
        /// close position 0.25 gives 40, gap -0.15 gives 15, range 0.6 gives 10 and Tuesday gives
        /// 15, for 80.
        /// </summary>
        private int CalculateBearishScore(double orClosePct, double gapPctATR, double orRangeATR, DayOfWeek dow)
        {
            int score = 0;
            // Close bands are inclusive (<=), so a close position of exactly 0.2 scores 50.
            if (orClosePct <= 0.2) score += 50;
            else if (orClosePct <= 0.3) score += 40;
            else if (orClosePct <= 0.4) score += 25;
            else if (orClosePct <= 0.5) score += 10;

            int gapScore = 0;
            // Gap bands are strict, so a gap of exactly -0.2 ATR scores 15, not 20.
            if (gapPctATR < -0.2) gapScore = 20;
            else if (gapPctATR < -0.1) gapScore = 15;
            else if (gapPctATR < 0) gapScore = 10;
            else if (gapPctATR < 0.1) gapScore = 5;
            score += gapScore;

            // The range part is the same in both scores, so a wide OR raises the bearish and the
            // bullish score alike.
            int rangeScore = 0;
            if (orRangeATR > 0.7) rangeScore = 15;
            else if (orRangeATR > 0.5) rangeScore = 10;
            else if (orRangeATR > 0.4) rangeScore = 5;
            score += rangeScore;

            int dowScore = 0;
            if (dow == DayOfWeek.Tuesday) dowScore = 15;
            else if (dow == DayOfWeek.Thursday) dowScore = 10;
            score += dowScore;

            return Math.Min(score, 100);
        }

        /// <summary>
        /// Mirror of the bearish score: a close near the OR high, a gap up, and Monday 15 or
        /// Wednesday 10. For example, close position 0.5 gives 10, gap 0 gives 5 (since 0 &gt;
        /// -0.1), range 0.3 gives 0 and Friday gives 0, for 15.
        /// </summary>
        private int CalculateBullishScore(double orClosePct, double gapPctATR, double orRangeATR, DayOfWeek dow)
        {
            int score = 0;
            if (orClosePct >= 0.8) score += 50;
            else if (orClosePct >= 0.7) score += 40;
            else if (orClosePct >= 0.6) score += 25;
            else if (orClosePct >= 0.5) score += 10;

            int gapScore = 0;
            if (gapPctATR > 0.2) gapScore = 20;
            else if (gapPctATR > 0.1) gapScore = 15;
            else if (gapPctATR > 0) gapScore = 10;
            else if (gapPctATR > -0.1) gapScore = 5;
            score += gapScore;

            int rangeScore = 0;
            if (orRangeATR > 0.7) rangeScore = 15;
            else if (orRangeATR > 0.5) rangeScore = 10;
            else if (orRangeATR > 0.4) rangeScore = 5;
            score += rangeScore;

            int dowScore = 0;
            if (dow == DayOfWeek.Monday) dowScore = 15;
            else if (dow == DayOfWeek.Wednesday) dowScore = 10;
            score += dowScore;

            return Math.Min(score, 100);
        }

        /// <summary>
        /// Monday can never be a trend-short day, whatever the score.
        /// </summary>
        private bool IsTrendShortDay(int bearScore, DayOfWeek dow) =>
            bearScore >= _minTrendScore && dow != DayOfWeek.Monday;

        /// <summary>
        /// Tuesday and Thursday can never be trend-long days, so on those weekdays only the bearish
        /// score can block entry.
        /// </summary>
        private bool IsTrendLongDay(int bullScore, DayOfWeek dow) =>
            bullScore >= _minTrendScore && dow != DayOfWeek.Tuesday && dow != DayOfWeek.Thursday;

        /// <summary>
        /// Steps run in a fixed order: new-day reset, OR building, OR classification, fill
        /// detection, entry, extreme tracking, pyramid signals, then exits. Fills are detected
        /// before exits, so the stop exists before it is checked; each exit returns early.
        /// </summary>
        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            SignalPacket signals = new SignalPacket();
            // history[n] is treated as the current bar: prevBar is history[n-1], and ATR ends at
            // index n.
            int n = history.Count - 1;

            // No signals until at least _atrLength + 1 bars exist, which also keeps CalculateATR
            // from returning its 0 guard value.
            if (n < _atrLength) return signals;

            MarketData prevBar = n > 0 ? history[n - 1] : null;
            TimeSpan barTime = GetBarTime(currentBar);

            // The scores are not cleared here; they are overwritten when the OR completes.
            if (IsNewDay(currentBar, prevBar))
            {
                _currentDate = currentBar.DateTime.Date;
                _orHigh = 0;
                _orLow = double.MaxValue;
                _orClose = 0;
                _orComplete = false;
                _isNoSignalDay = false;
                _entryAttempted = false;
                _entrySignaled = false;
                _entryExecuted = false;
                _entryExecutionBar = DateTime.MinValue;
                _actualEntryPrice = 0;
                _tradeDirection = 0;
                _stopLoss = 0;
                _profitTarget = 0;
                _pyramidSignaled = false;
                _pyramidExecutionBar = DateTime.MinValue;
                _currentContracts = 0;
                _avgEntryPrice = 0;
                _lastEntryPrice = 0;
                _pyramidCount = 0;
                _dayHigh = 0;
                _dayLow = double.MaxValue;
                _extremePrice = 0;
                _pullbackPrice = 0;
                _readyForPullback = false;
                _nextPyramidPrice = 0;
                // _prevClose is the last close of the prior day; with no previous bar it keeps its
                // old value.
                if (prevBar != null)
                    _prevClose = prevBar.Close;
                // This ATR includes the current first bar of the new day.
                _dailyATR = CalculateATR(history, n, _atrLength);

                // A position still open from the prior day (session ended before the configured
                // end time) is closed on the first bar of the new day.
                if (openTrade != null && openTrade.PositionType == PositionType.Long)
                {
                    signals.LongExit = true;
                    signals.LongExitReason = "EOD exit";
                }
                else if (openTrade != null && openTrade.PositionType == PositionType.Short)
                {
                    signals.ShortExit = true;
                    signals.ShortExitReason = "EOD exit";
                }
            }

            if (currentBar.High > _dayHigh) _dayHigh = currentBar.High;
            if (currentBar.Low < _dayLow) _dayLow = currentBar.Low;

            // Both ends are inclusive. With 09:20–09:35 and 5-minute bars, the bars stamped 09:20,
            // 09:25, 09:30 and 09:35 all count.
            if (barTime >= _orStartTime && barTime <= _orEndTime)
            {
                if (currentBar.High > _orHigh) _orHigh = currentBar.High;
                if (currentBar.Low < _orLow) _orLow = currentBar.Low;
            }

            // Runs once per day on the first bar at or after the OR end time. That bar has already
            // been added to the range by the block above. If no bar fell inside the window, the
            // range is negative, so the close position falls back to 0.5 and the range ratio
            // scores nothing.
            if (barTime >= _orEndTime && !_orComplete)
            {
                _orClose = currentBar.Close;
                _orComplete = true;
                double orRange = _orHigh - _orLow;
                // Position of the OR close within the range. An OR of 100–110 that closes at 102
                // gives 0.2.
                double orClosePct = orRange > 0 ? (_orClose - _orLow) / orRange : 0.5;
                // Scans history from the start for the first bar of the date; if none is found,
                // the current bar's open stands in for it.
                var firstBarOfDay = history.FirstOrDefault(b => b.DateTime.Date == _currentDate);
                double dayOpen = firstBarOfDay?.Open ?? currentBar.Open;
                // Gap in ATR units. An open of 22,050 against a prior close of 22,000 with ATR 100
                // gives 0.5.
                double gapPctATR = _dailyATR > 0 ? (dayOpen - _prevClose) / _dailyATR : 0;
                double orRangeATR = _dailyATR > 0 ? orRange / _dailyATR : 0;
                var dow = currentBar.DateTime.DayOfWeek;
                _bearishScore = CalculateBearishScore(orClosePct, gapPctATR, orRangeATR, dow);
                _bullishScore = CalculateBullishScore(orClosePct, gapPctATR, orRangeATR, dow);
                bool isTrendShort = IsTrendShortDay(_bearishScore, dow);
                bool isTrendLong = IsTrendLongDay(_bullishScore, dow);
                _isNoSignalDay = !isTrendShort && !isTrendLong;
            }

            // Long fill detection: the entry was signaled on an earlier bar, and the fill price is
            // read from the open trade. The stop is anchored to the OR high, not the fill price.
            // For example, OR high 22,100, ATR 120 and multiple 0.3 give a stop at 22,064.
            if (_entrySignaled && !_entryExecuted && _tradeDirection == 1 && openTrade != null && openTrade.PositionType == PositionType.Long)
            {
                _entryExecuted = true;
                _entryExecutionBar = currentBar.DateTime;
                _actualEntryPrice = openTrade.EntryPrice;
                _avgEntryPrice = _actualEntryPrice;
                _lastEntryPrice = _actualEntryPrice;
                _currentContracts = _numContracts;
                _extremePrice = currentBar.High;
                _pullbackPrice = currentBar.High;
                _stopLoss = _orHigh - _stopAtrMultiple * _dailyATR;
                if (_useProfitTarget)
                    _profitTarget = _actualEntryPrice + _profitTargetRupees;
                // The first mode-1 add level sits one trigger step above the fill. A fill at
                // 22,110 with a 0.5 trigger and ATR 120 gives 22,170.
                if (_allowPyramid && _maxPositions > 1 && _pyramidMode == 1)
                    _nextPyramidPrice = _actualEntryPrice + _pyramidAtrTrigger * _dailyATR;
            }
            // Short mirror: the stop is the OR low plus the ATR multiple, and the add level steps
            // below the fill.
            if (_entrySignaled && !_entryExecuted && _tradeDirection == -1 && openTrade != null && openTrade.PositionType == PositionType.Short)
            {
                _entryExecuted = true;
                _entryExecutionBar = currentBar.DateTime;
                _actualEntryPrice = openTrade.EntryPrice;
                _avgEntryPrice = _actualEntryPrice;
                _lastEntryPrice = _actualEntryPrice;
                _currentContracts = _numContracts;
                _extremePrice = currentBar.Low;
                _pullbackPrice = currentBar.Low;
                _stopLoss = _orLow + _stopAtrMultiple * _dailyATR;
                if (_useProfitTarget)
                    _profitTarget = _actualEntryPrice - _profitTargetRupees;
                if (_allowPyramid && _maxPositions > 1 && _pyramidMode == 1)
                    _nextPyramidPrice = _actualEntryPrice - _pyramidAtrTrigger * _dailyATR;
            }

            // Long add fill: the add is taken as filled at this bar's open, and the average entry
            // is reweighted. For example, 1 contract at 22,110 plus 1 at 22,170 averages 22,140,
            // and the target moves with the average. _readyForPullback is cleared, so mode 2 needs
            // a fresh run before another add.
            if (_pyramidSignaled && _tradeDirection == 1 && openTrade != null && openTrade.PositionType == PositionType.Long)
            {
                _pyramidSignaled = false;
                _pyramidExecutionBar = currentBar.DateTime;
                _pyramidCount++;
                double newEntryPrice = currentBar.Open;
                _avgEntryPrice = (_avgEntryPrice * _currentContracts + newEntryPrice * _numContracts) / (_currentContracts + _numContracts);
                _currentContracts += _numContracts;
                _lastEntryPrice = newEntryPrice;
                if (_useProfitTarget)
                    _profitTarget = _avgEntryPrice + _profitTargetRupees;
                // Once at the contract cap the old level is left in place, but the cap test in the
                // add-signal block stops further adds.
                if (_pyramidMode == 1 && _currentContracts < _maxPositions * _numContracts)
                    _nextPyramidPrice = newEntryPrice + _pyramidAtrTrigger * _dailyATR;
                _readyForPullback = false;
                _extremePrice = currentBar.High;
                _pullbackPrice = currentBar.High;
            }
            // Short mirror of the add fill, with the target below the new average.
            if (_pyramidSignaled && _tradeDirection == -1 && openTrade != null && openTrade.PositionType == PositionType.Short)
            {
                _pyramidSignaled = false;
                _pyramidExecutionBar = currentBar.DateTime;
                _pyramidCount++;
                double newEntryPrice = currentBar.Open;
                _avgEntryPrice = (_avgEntryPrice * _currentContracts + newEntryPrice * _numContracts) / (_currentContracts + _numContracts);
                _currentContracts += _numContracts;
                _lastEntryPrice = newEntryPrice;
                if (_useProfitTarget)
                    _profitTarget = _avgEntryPrice - _profitTargetRupees;
                if (_pyramidMode == 1 && _currentContracts < _maxPositions * _numContracts)
                    _nextPyramidPrice = newEntryPrice - _pyramidAtrTrigger * _dailyATR;
                _readyForPullback = false;
                _extremePrice = currentBar.Low;
                _pullbackPrice = currentBar.Low;
            }

            // Allowed only while flat on a no-signal day after the OR completes. If the entry time
            // falls before the OR end, the attempt happens on the bar that completes the OR.
            if (_orComplete && _isNoSignalDay && !_entryAttempted && !_entrySignaled && openTrade == null)
            {
                if (barTime >= _entryTime)
                {
                    // Marked as attempted before the price test, so a close still inside the OR at
                    // that bar means no trade that day.
                    _entryAttempted = true;
                    if (currentBar.Close > _orHigh && _lsb != -1)
                    {
                        _entrySignaled = true;
                        _tradeDirection = 1;
                        signals.LongEntry = true;
                        // The signal price is this bar's close; the actual fill is read from the
                        // trade on a later bar.
                        signals.LongEntryPrice = currentBar.Close;
                        signals.LongEntryReason = $"No-Signal day, price above OR at {_entryTime}";
                    }
                    else if (currentBar.Close < _orLow && _lsb != 1)
                    {
                        _entrySignaled = true;
                        _tradeDirection = -1;
                        signals.ShortEntry = true;
                        signals.ShortEntryPrice = currentBar.Close;
                        signals.ShortEntryReason = $"No-Signal day, price below OR at {_entryTime}";
                    }
                }
            }

            // Tracks the run for pullback adds. A new high resets the pullback to that high;
            // otherwise the pullback follows the lowest low since. Mode 2 is armed when the gain
            // from the first fill, not the last add, reaches the trigger times ATR.
            if (_entryExecuted && _tradeDirection == 1 && openTrade != null && openTrade.PositionType == PositionType.Long)
            {
                if (currentBar.High > _extremePrice)
                {
                    _extremePrice = currentBar.High;
                    _pullbackPrice = currentBar.High;
                    if (_pyramidMode == 2 && _allowPyramid && (_extremePrice - _actualEntryPrice >= _pyramidAtrTrigger * _dailyATR))
                        _readyForPullback = true;
                }
                if (currentBar.Low < _pullbackPrice)
                    _pullbackPrice = currentBar.Low;
            }
            if (_entryExecuted && _tradeDirection == -1 && openTrade != null && openTrade.PositionType == PositionType.Short)
            {
                // The `_extremePrice == 0` test seeds the low if the extreme was never set,
                // because 0 would otherwise never be beaten by a lower price.
                if (currentBar.Low < _extremePrice || _extremePrice == 0)
                {
                    _extremePrice = currentBar.Low;
                    _pullbackPrice = currentBar.Low;
                    if (_pyramidMode == 2 && _allowPyramid && (_actualEntryPrice - _extremePrice >= _pyramidAtrTrigger * _dailyATR))
                        _readyForPullback = true;
                }
                if (currentBar.High > _pullbackPrice)
                    _pullbackPrice = currentBar.High;
            }

            // Adds are allowed strictly after the entry time, before the session end, and below
            // the cap. With MaxPositions 2 and NumContracts 1 the cap is 2, which allows one add.
            if (_allowPyramid && _entryExecuted && !_pyramidSignaled && _tradeDirection == 1 &&
                openTrade != null && openTrade.PositionType == PositionType.Long &&
                barTime > _entryTime && barTime < _sessionEndTime && _currentContracts < _maxPositions * _numContracts)
            {
                if (_pyramidMode == 1 && currentBar.High >= _nextPyramidPrice)
                {
                    _pyramidSignaled = true;
                    signals.LongEntry = true;
                    signals.LongEntryPrice = _nextPyramidPrice;
                    signals.LongEntryReason = $"Pyramid Mode 1 (Breakout)";
                }
                else if (_pyramidMode == 2 && _readyForPullback && (_extremePrice - _pullbackPrice >= _pullbackAtr * _dailyATR))
                {
                    _pyramidSignaled = true;
                    signals.LongEntry = true;
                    signals.LongEntryPrice = currentBar.Close;
                    signals.LongEntryReason = $"Pyramid Mode 2 (Pullback)";
                }
            }
            // Short mirror: mode 1 adds when the low reaches the level, and mode 2 when the bounce
            // off the low is deep enough.
            if (_allowPyramid && _entryExecuted && !_pyramidSignaled && _tradeDirection == -1 &&
                openTrade != null && openTrade.PositionType == PositionType.Short &&
                barTime > _entryTime && barTime < _sessionEndTime && _currentContracts < _maxPositions * _numContracts)
            {
                if (_pyramidMode == 1 && currentBar.Low <= _nextPyramidPrice)
                {
                    _pyramidSignaled = true;
                    signals.ShortEntry = true;
                    signals.ShortEntryPrice = _nextPyramidPrice;
                    signals.ShortEntryReason = $"Pyramid Mode 1 (Breakdown)";
                }
                else if (_pyramidMode == 2 && _readyForPullback && (_pullbackPrice - _extremePrice >= _pullbackAtr * _dailyATR))
                {
                    _pyramidSignaled = true;
                    signals.ShortEntry = true;
                    signals.ShortEntryPrice = currentBar.Close;
                    signals.ShortEntryReason = $"Pyramid Mode 2 (Pullback)";
                }
            }

            // Stop and target are skipped on the fill bars. When both are touched in one bar, the
            // target wins because it is checked first. Exits are priced at the level itself. The
            // session-end exit still runs on fill bars and carries no price.
            if (openTrade != null && openTrade.PositionType == PositionType.Long && _entryExecuted)
            {
                bool isEntryBar = currentBar.DateTime == _entryExecutionBar;
                bool isPyramidBar = currentBar.DateTime == _pyramidExecutionBar;
                if (!isEntryBar && !isPyramidBar)
                {
                    if (_useProfitTarget && _profitTarget > 0 && currentBar.High >= _profitTarget)
                    {
                        signals.LongExit = true;
                        signals.LongExitPrice = _profitTarget;
                        signals.LongExitReason = $"Profit target ({_profitTargetRupees} rupees)";
                        return signals;
                    }
                    if (currentBar.Low <= _stopLoss)
                    {
                        signals.LongExit = true;
                        signals.LongExitPrice = _stopLoss;
                        signals.LongExitReason = "Stop loss";
                        return signals;
                    }
                }
                if (barTime >= _sessionEndTime)
                {
                    signals.LongExit = true;
                    signals.LongExitReason = "EOD exit";
                    return signals;
                }
            }
            // Short mirror: the target is checked against the low and the stop against the high.
            if (openTrade != null && openTrade.PositionType == PositionType.Short && _entryExecuted)
            {
                bool isEntryBar = currentBar.DateTime == _entryExecutionBar;
                bool isPyramidBar = currentBar.DateTime == _pyramidExecutionBar;
                if (!isEntryBar && !isPyramidBar)
                {
                    if (_useProfitTarget && _profitTarget > 0 && currentBar.Low <= _profitTarget)
                    {
                        signals.ShortExit = true;
                        signals.ShortExitPrice = _profitTarget;
                        signals.ShortExitReason = $"Profit target ({_profitTargetRupees} rupees)";
                        return signals;
                    }
                    if (currentBar.High >= _stopLoss)
                    {
                        signals.ShortExit = true;
                        signals.ShortExitPrice = _stopLoss;
                        signals.ShortExitReason = "Stop loss";
                        return signals;
                    }
                }
                if (barTime >= _sessionEndTime)
                {
                    signals.ShortExit = true;
                    signals.ShortExitReason = "EOD exit";
                    return signals;
                }
            }

            return signals;
        }

        /// <summary>
        /// Returns the day's stop for any bar and side, or null while it is 0, which is the case
        /// before a fill and after a reset.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            if (_stopLoss > 0) return _stopLoss;
            return null;
        }

        /// <summary>
        /// These all return false, so entries and exits come only from GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// Registration metadata plus the parameter list. Each parameter Name spells a constructor
        /// parameter name, and time values are HHMM integers.
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            var def = new StrategyDefinition
            {
                StrategyKey = "nifty_no_signal",
                DisplayName = "Nifty No-Signal Day",
                Description = "Nifty 50 No-Signal Day Strategy (V3 - Delayed Entry) with next-bar execution model.",
                StrategyClass = typeof(NiftyNoSignalStrategy),
                StrategyType = "Intraday",
                AvailableForScan = true
            };
            // Defaults: OR 09:20–09:35, entry at 10:30, session end at 15:25, ATR length 14. Only
            // the first three parameters carry optimization ranges.
            def.Parameters = new List<StrategyParameter>
            {
                new StrategyParameter { Name = "ORStartTime", Label = "OR Start Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 920, OptimizationRange = new ParameterOptimizationRange(900, 1030, 5) },
                new StrategyParameter { Name = "OREndTime", Label = "OR End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 935, OptimizationRange = new ParameterOptimizationRange(905, 1200, 5) },
                new StrategyParameter { Name = "MinTrendScore", Label = "Min Score for Trend Day", Type = ParameterType.Integer, DefaultValue = 65, OptimizationRange = new ParameterOptimizationRange(30, 100, 5) },
                new StrategyParameter { Name = "EntryTime", Label = "Entry Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 1030 },
                new StrategyParameter { Name = "ATRLength", Label = "ATR Length", Type = ParameterType.Integer, DefaultValue = 14 },
                new StrategyParameter { Name = "StopATRMultiple", Label = "Stop Loss (ATR Multiple)", Type = ParameterType.Double, DefaultValue = 0.3 },
                new StrategyParameter { Name = "SessionEndTime", Label = "Session End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 1525 },
                new StrategyParameter { Name = "LSB", Label = "Trade Side (1=Long, -1=Short, 0=Both)", Type = ParameterType.Integer, DefaultValue = 0 },
                new StrategyParameter { Name = "NumContracts", Label = "Number of Contracts", Type = ParameterType.Integer, DefaultValue = 1 },
                new StrategyParameter { Name = "AllowPyramid", Label = "Allow Pyramiding", Type = ParameterType.Boolean, DefaultValue = false },
                new StrategyParameter { Name = "MaxPositions", Label = "Max Positions", Type = ParameterType.Integer, DefaultValue = 2 },
                new StrategyParameter { Name = "PyramidMode", Label = "Pyramid Mode (1=Breakout, 2=Pullback)", Type = ParameterType.Integer, DefaultValue = 1 },
                new StrategyParameter { Name = "PyramidATRTrigger", Label = "Pyramid ATR Trigger", Type = ParameterType.Double, DefaultValue = 0.5 },
                new StrategyParameter { Name = "PullbackATR", Label = "Pullback ATR (Mode 2)", Type = ParameterType.Double, DefaultValue = 0.2 },
                new StrategyParameter { Name = "UseProfitTarget", Label = "Use Profit Target", Type = ParameterType.Boolean, DefaultValue = false },
                new StrategyParameter { Name = "ProfitTargetRupees", Label = "Profit Target (Rupees)", Type = ParameterType.Double, DefaultValue = 50.0 }
            };
            return def;
        }
    }
}
