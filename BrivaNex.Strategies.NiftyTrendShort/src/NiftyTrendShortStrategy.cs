/*
 * Runs an intraday short-selling strategy over bar data passed one bar at a time to
 * GenerateSignals. Each calendar day it resets its state and builds an opening range from bars
 * inside a configured time window. At the window's end it scores the day from four inputs: where
 * price closed in that range, the opening gap and the range width (both scaled by an average true
 * range), and the weekday. On qualifying days a break below the range low raises a short entry
 * signal, and the open short that the engine reports on a later call is taken as the fill. From
 * that fill the stop, optional profit target and pyramid levels are derived, and GetStopLoss
 * exposes the same stop. State persists between calls, so results depend on every bar being passed
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.Strategies.NiftyTrendShort
{
    /// <summary>
    /// Drives all trading through GenerateSignals and GetStopLoss; the four per-side entry and exit
    /// overrides near the end return false.
    /// </summary>
    public class NiftyTrendShortStrategy : StrategyBase
    {
        // Strategy parameters
        private readonly TimeSpan _orStartTime;
        /// <summary>
        /// _orStartTime and _orEndTime bound the opening-range window as a time of day, and both
        /// ends are inclusive when the range high and low are collected.
        /// </summary>
        private readonly TimeSpan _orEndTime;
        private readonly int _minBearishScore;
        /// <summary>
        /// Scores from _skipScoreLow through _skipScoreHigh inclusive are excluded even when they
        /// reach _minBearishScore; if low is above high, no score is excluded.
        /// </summary>
        private readonly int _skipScoreLow;
        private readonly int _skipScoreHigh;
        private readonly bool _skipMonday;
        private readonly int _atrLength;
        private readonly double _stopAtrMultiple;
        private readonly TimeSpan _sessionEndTime;
        private readonly int _lsb;
        /// <summary>
        /// _lsb is the trade-side setting; the only value acted on is 1, which blocks the short
        /// entry.
        /// </summary>
        private readonly int _numContracts;
        private readonly bool _allowPyramid;
        private readonly int _maxPositions;
        /// <summary>
        /// _pyramidMode selects the add-on rule: 1 adds on a further drop of _pyramidAtrTrigger
        /// ATRs, and 2 waits for that drop and then a bounce of _pullbackAtr ATRs; any other value
        /// adds nothing.
        /// </summary>
        private readonly int _pyramidMode;
        private readonly double _pyramidAtrTrigger;
        private readonly double _pullbackAtr;
        private readonly bool _useProfitTarget;
        /// <summary>
        /// _profitTargetRupees is a price distance below the average entry, in the same units as
        /// bar prices.
        /// </summary>
        private readonly double _profitTargetRupees;

        // State variables
        private DateTime _currentDate;
        /// <summary>
        /// _orHigh starts at 0 and _orLow at double.MaxValue so the first bar inside the window
        /// replaces both.
        /// </summary>
        private double _orHigh;
        private double _orLow;
        private double _orClose;
        private bool _orComplete;
        /// <summary>
        /// _dailyATR is computed once, on the day's first bar, and scales the score inputs, the
        /// stop and the pyramid triggers for the rest of that day.
        /// </summary>
        private double _dailyATR;
        private double _prevClose;
        /// <summary>
        /// _bearishScore and _isSignalDay are set only when the opening range completes; until then
        /// _isSignalDay stays false, so no entry can fire.
        /// </summary>
        private int _bearishScore;
        private bool _isSignalDay;
        
        // Entry execution tracking
        private bool _entrySignaled;
        private bool _entryExecuted;
        private DateTime _entryExecutionBar;
        private double _actualEntryPrice;
        /// <summary>
        /// _stopLoss stays 0 until an entry fill is recorded, which makes GetStopLoss return null.
        /// </summary>
        private double _stopLoss;
        private double _profitTarget;
        
        // Pyramid execution tracking
        private bool _pyramidSignaled;
        /// <summary>
        /// _pyramidExecutionBar and _entryExecutionBar hold bar timestamps so the exit check can
        /// skip the bar on which a fill was recorded.
        /// </summary>
        private DateTime _pyramidExecutionBar;
        /// <summary>
        /// _currentContracts counts contracts as tracked here and is compared against _maxPositions
        /// times _numContracts to cap adds.
        /// </summary>
        private int _currentContracts;
        private double _avgEntryPrice;
        private double _lastEntryPrice;
        private int _pyramidCount;
        private double _dayLow;
        /// <summary>
        /// _nextPyramidPrice is the Mode 1 trigger, one step of _pyramidAtrTrigger ATRs below the
        /// latest entry price.
        /// </summary>
        private double _nextPyramidPrice;
        /// <summary>
        /// _lowestPrice, _pullbackHigh and _readyForPullback drive Mode 2. They hold the lowest low
        /// since entry, the highest high since that low, and whether the drop from the first entry
        /// has reached the trigger.
        /// </summary>
        private double _lowestPrice;
        private double _pullbackHigh;
        private bool _readyForPullback;

        public NiftyTrendShortStrategy(
            int ORStartTime,
            int OREndTime,
            int MinBearishScore,
            int SkipScoreLow,
            int SkipScoreHigh,
            bool SkipMonday,
            int ATRLength,
            double StopATRMultiple,
            int SessionEndTime,
            int LSB,
            int NumContracts,
            bool AllowPyramid,
            int MaxPositions,
            int PyramidMode,
            double PyramidATRTrigger,
            double PullbackATR,
            bool UseProfitTarget,
            double ProfitTargetRupees)
        {
            // Converts an HHMM integer to a time of day: 935 / 100 gives 9 hours and 935 % 100
            // gives 35 minutes, so 09:35.
            _orStartTime = TimeSpan.FromHours(ORStartTime / 100) + TimeSpan.FromMinutes(ORStartTime % 100);
            _orEndTime = TimeSpan.FromHours(OREndTime / 100) + TimeSpan.FromMinutes(OREndTime % 100);
            _minBearishScore = MinBearishScore;
            _skipScoreLow = SkipScoreLow;
            _skipScoreHigh = SkipScoreHigh;
            _skipMonday = SkipMonday;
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
        /// With the default ATR length of 14 this is 19 bars; it does not read the _lsb field,
        /// which only gates the short entry.
        /// </summary>
        public override int LSB => Math.Max(1, _atrLength + 5); // ATR length plus buffer
        public override bool EntryAtClose => false; // Next-bar execution
        public override bool ExitAtClose => false; // Stop loss handled via GetStopLoss

        /// <summary>
        /// Both initialization hooks only clear state, so a reused instance does not carry day
        /// state over from an earlier run.
        /// </summary>
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            // Reset state variables for new backtest
            ResetDailyState();
        }

        [Obsolete("Using obsolete Initialize for pre-calculation")]
        public override void Initialize(List<MarketData> fullData)
        {
            // Minimal initialization
            ResetDailyState();
        }

        /// <summary>
        /// Sets every state field to its start value. GenerateSignals repeats most of these on each
        /// new day, but there _prevClose is taken from the previous bar, _dailyATR is recomputed
        /// and _bearishScore is left for the range completion to overwrite.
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
            _isSignalDay = false;
            _entrySignaled = false;
            _entryExecuted = false;
            _entryExecutionBar = DateTime.MinValue;
            _actualEntryPrice = 0;
            _stopLoss = 0;
            _profitTarget = 0;
            _pyramidSignaled = false;
            _pyramidExecutionBar = DateTime.MinValue;
            _currentContracts = 0;
            _avgEntryPrice = 0;
            _lastEntryPrice = 0;
            _pyramidCount = 0;
            _dayLow = double.MaxValue;
            _nextPyramidPrice = 0;
            _lowestPrice = double.MaxValue;
            _pullbackHigh = 0;
            _readyForPullback = false;
        }

        /// <summary>
        /// Simple mean of the true range over the period bars ending at currentIndex, with the
        /// current bar included; it returns 0 when fewer than period bars precede it. Example with
        /// period 3 and true ranges 12, 8 and 10: (12 + 8 + 10) / 3 = 10. The bars are whatever
        /// interval history holds.
        /// </summary>
        private double CalculateATR(List<MarketData> history, int currentIndex, int period)
        {
            if (currentIndex < period)
                return 0;

            double sumTR = 0;
            for (int i = 0; i < period; i++)
            {
                int idx = currentIndex - i;
                double tr;
                
                if (idx == 0)
                    tr = history[idx].High - history[idx].Low;
                else
                {
                    double high = history[idx].High;
                    double low = history[idx].Low;
                    double prevClose = history[idx - 1].Close;
                    
                    // Takes the widest of the bar's own range and the distances from the prior
                    // close to its high and low, so gaps count. Example: high 105, low 101 and
                    // prior close 99 give max(4, 6, 2) = 6.
                    tr = Math.Max(high - low, 
                        Math.Max(Math.Abs(high - prevClose), 
                                 Math.Abs(low - prevClose)));
                }
                
                sumTR += tr;
            }

            return sumTR / period;
        }

        private TimeSpan GetBarTime(MarketData bar)
        {
            return bar.DateTime.TimeOfDay;
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are caught; any other exception from
        /// the write reaches the caller.
        /// </summary>
        private static void AppendDebugLog(string text)
        {
            try
            {
                System.IO.File.AppendAllText(@"C:\temp\nifty_debug.log", text);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // Debug logging is best-effort and does not interrupt the backtest.
            }
        }

        /// <summary>
        /// With no previous bar, the first bar of history counts as a new day.
        /// </summary>
        private bool IsNewDay(MarketData currentBar, MarketData previousBar)
        {
            if (previousBar == null) return true;
            return currentBar.DateTime.Date != previousBar.DateTime.Date;
        }

        /// <summary>
        /// Adds four banded parts worth up to 50, 20, 15 and 15 points. Example: a close at 25% of
        /// the range gives 40, a gap of -0.15 ATR gives 15, a range of 0.6 ATR gives 10 and Tuesday
        /// gives 15. The total is 80, which falls in the default skip range of 80 to 89.
        /// </summary>
        private int CalculateBearishScore(double orClosePct, double gapPctATR, double orRangeATR, DayOfWeek dow)
        {
            int score = 0;

            // OR close position points (0-50): where did price close in the OR range?
            if (orClosePct <= 0.2) score += 50;
            else if (orClosePct <= 0.3) score += 40;
            else if (orClosePct <= 0.4) score += 25;
            else if (orClosePct <= 0.5) score += 10;

            // Gap points (0-20): how did the day open relative to previous close (in ATR terms)?
            if (gapPctATR < -0.2) score += 20;
            else if (gapPctATR < -0.1) score += 15;
            else if (gapPctATR < 0.0) score += 10;
            else if (gapPctATR < 0.1) score += 5;

            // OR range points (0-15): how wide was the opening range relative to ATR?
            if (orRangeATR > 0.7) score += 15;
            else if (orRangeATR > 0.5) score += 10;
            else if (orRangeATR > 0.4) score += 5;

            // Day of week points (0-15): Tuesday and Thursday tend to have more bearish bias.
            if (dow == DayOfWeek.Tuesday) score += 15;
            else if (dow == DayOfWeek.Thursday) score += 10;

            // The band maxima add up to exactly 100, so with these bands the cap never lowers the
            // score.
            return Math.Min(score, 100);
        }

        private bool IsScoreInSkipRange(int score)
        {
            return score >= _skipScoreLow && score <= _skipScoreHigh;
        }

        /// <summary>
        /// Called once per bar, and the fields written here carry over to the next call. Entry and
        /// add signals are filled by the engine later, and a following call infers the fill from
        /// openTrade. The exit checks return as soon as one fires, so the session-end reason cannot
        /// overwrite a stop or target reason.
        /// </summary>
        public override SignalPacket GenerateSignals(
            List<MarketData> history,
            MarketData currentBar,
            Trade openTrade)
        {
            SignalPacket signals = new SignalPacket();
            int currentIndex = history.Count - 1;

            // Returns an empty packet until _atrLength bars precede the current one, the same
            // count CalculateATR needs before it stops returning 0.
            if (currentIndex < _atrLength)
                return signals;

            MarketData previousBar = currentIndex > 0 ? history[currentIndex - 1] : null;
            TimeSpan barTime = GetBarTime(currentBar);

            // New day detection
            if (IsNewDay(currentBar, previousBar))
            {
                // Clears all per-day range, entry and pyramid state so tracking of today's
                // position starts from zero.
                _currentDate = currentBar.DateTime.Date;
                _orHigh = 0;
                _orLow = double.MaxValue;
                _orClose = 0;
                _orComplete = false;
                _isSignalDay = false;
                _entrySignaled = false;
                _entryExecuted = false;
                _entryExecutionBar = DateTime.MinValue;
                _actualEntryPrice = 0;
                _stopLoss = 0;
                _profitTarget = 0;
                _pyramidSignaled = false;
                _pyramidExecutionBar = DateTime.MinValue;
                _currentContracts = 0;
                _avgEntryPrice = 0;
                _lastEntryPrice = 0;
                _pyramidCount = 0;
                _dayLow = double.MaxValue;
                _nextPyramidPrice = 0;
                _lowestPrice = double.MaxValue;
                _pullbackHigh = 0;
                _readyForPullback = false;

                // Set previous close
                if (previousBar != null)
                    _prevClose = previousBar.Close;

                // Calculate daily ATR
                _dailyATR = CalculateATR(history, currentIndex, _atrLength);

                // A short still open from the prior day (session ended before the configured end
                // time) is closed on the first bar of the new day.
                if (openTrade != null && openTrade.PositionType == PositionType.Short)
                {
                    // openTrade here is still yesterday's short, and this flag is the only exit
                    // for it in this class. The exit block below needs _entryExecuted, which was
                    // just cleared.
                    signals.ShortExit = true;
                    signals.ShortExitReason = "EOD exit";
                }
            }

            // Track day's low for pullback detection
            if (currentBar.Low < _dayLow)
                _dayLow = currentBar.Low;

            // Track OR High/Low during window
            if (barTime >= _orStartTime && barTime <= _orEndTime)
            {
                // The window test runs before the completion test below, so the bar at exactly the
                // OR end time joins the range before its close is locked.
                if (currentBar.High > _orHigh)
                    _orHigh = currentBar.High;
                if (currentBar.Low < _orLow)
                    _orLow = currentBar.Low;
            }

            // At OR End, lock OR close and calculate bearish score
            if (barTime >= _orEndTime && !_orComplete)
            {
                // The first bar at or after the OR end locks the range, once per day. If no bar
                // fell inside the window, _orHigh stays 0 and _orLow stays at double.MaxValue, so
                // the range is negative and the close position falls back to 0.5.
                _orClose = currentBar.Close;
                _orComplete = true;

                // Calculate OR range
                double orRange = _orHigh - _orLow;
                // Example: an OR high of 100, low of 90 and close of 92 give (92 - 90) / 10 = 0.2,
                // worth the full 50 points.
                double orClosePct = orRange > 0 ? (_orClose - _orLow) / orRange : 0.5;

                // Get today's open price
                double dayOpenPrice = history.FirstOrDefault(b => b.DateTime.Date == _currentDate)?.Open ?? currentBar.Open;

                // Calculate Gap% in ATR terms
                double gapPctATR = _dailyATR > 0 ? (dayOpenPrice - _prevClose) / _dailyATR : 0;

                // Calculate OR Range in ATR terms
                double orRangeATR = _dailyATR > 0 ? orRange / _dailyATR : 0;

                // Get day of week
                DayOfWeek dow = currentBar.DateTime.DayOfWeek;

                // Calculate bearish score
                _bearishScore = CalculateBearishScore(orClosePct, gapPctATR, orRangeATR, dow);

                // Check Monday skip
                bool isMonday = dow == DayOfWeek.Monday;
                // The day open comes from the earliest bar dated today, found by scanning history
                // from its start, with this bar's open as a fallback. Example for the gap: open
                // 99, previous close 100 and ATR 5 give -0.2, which is not below -0.2 and so earns
                // 15 points.
                bool skipMonday = _skipMonday && isMonday;

                // Check score range skip
                bool inSkipRange = IsScoreInSkipRange(_bearishScore);

                // Signal day conditions
                _isSignalDay = _bearishScore >= _minBearishScore && !skipMonday && !inSkipRange;
            }

            // NEXT-BAR ENTRY EXECUTION MODEL
            // Check if entry was signaled and is now executed
            if (_entrySignaled && !_entryExecuted && openTrade != null && openTrade.PositionType == PositionType.Short)
            {
                // Entry was just executed (this is the bar AFTER the signal bar)
                _entryExecuted = true;
                // Runs on the first call after the signal where the engine reports an open short.
                // The trade's own entry price, not the OR low requested in the signal, sets the
                // entry, average and last entry prices.
                _entryExecutionBar = currentBar.DateTime;
                _actualEntryPrice = openTrade.EntryPrice;
                _avgEntryPrice = _actualEntryPrice;
                _lastEntryPrice = _actualEntryPrice;
                _currentContracts = _numContracts;
                // The stop set next is the entry plus the ATR multiple: entry 100, ATR 5 and
                // multiple 2 give a stop at 110.
                _lowestPrice = currentBar.Low;

                // Calculate stop loss using ACTUAL entry price + ATR multiple
                _stopLoss = _actualEntryPrice + (_stopAtrMultiple * _dailyATR);
                
                // Calculate profit target
                if (_useProfitTarget)
                    _profitTarget = _actualEntryPrice - _profitTargetRupees;
                
                // Calculate next pyramid price for Mode 1
                if (_allowPyramid && _maxPositions > 1 && _pyramidMode == 1)
                {
                    // Example: entry 100, ATR 5 and trigger 0.75 put the first add level at 96.25.
                    _nextPyramidPrice = _actualEntryPrice - (_pyramidAtrTrigger * _dailyATR);
                }

                // Debug logging
                if (_currentDate.Day == 28 && _currentDate.Month == 8 && _currentDate.Year == 2025)
                {
                    // This log writes only on one fixed calendar day, one line per recorded entry
                    // fill.
                    AppendDebugLog(
                        $"[ENTRY EXECUTED] {currentBar.DateTime:dd-MM-yyyy HH:mm}, ActualEntry={_actualEntryPrice:F2}, Stop={_stopLoss:F2}, ATR={_dailyATR:F2}\r\n");
                }
            }

            // Handle pyramid entry execution (next bar after signal)
            if (_pyramidSignaled && openTrade != null && openTrade.PositionType == PositionType.Short)
            {
                // The add is assumed filled at this bar's open. The stop keeps its first-entry
                // level, while the profit target is recomputed from the new average.
                _pyramidSignaled = false;
                _pyramidExecutionBar = currentBar.DateTime;
                _pyramidCount++;

                double pyramidPrice = currentBar.Open; // Uses next bar's open
                // Contract-weighted average: 1 contract at 100 plus 1 at 96 gives (100 + 96) / 2 =
                // 98.
                _avgEntryPrice = ((_avgEntryPrice * _currentContracts) + (pyramidPrice * _numContracts)) / (_currentContracts + _numContracts);
                _currentContracts += _numContracts;
                _lastEntryPrice = pyramidPrice;

                if (_useProfitTarget)
                    _profitTarget = _avgEntryPrice - _profitTargetRupees;
                
                // With MaxPositions 2 and one contract per entry, the cap of 2 is reached after a
                // single add, so no further level is set.
                if (_pyramidMode == 1 && _currentContracts < _maxPositions * _numContracts)
                {
                    _nextPyramidPrice = pyramidPrice - (_pyramidAtrTrigger * _dailyATR);
                }

                // Mode 2 must see a fresh low that meets the trigger before another pullback add
                // can arm.
                _readyForPullback = false;
                _lowestPrice = currentBar.Low;
                _pullbackHigh = currentBar.Low;
            }

            // Entry logic - uses low-based breakout
            // Only enter once per day, uses low below OR_low
            if (_orComplete && _isSignalDay && !_entrySignaled && !_entryExecuted && 
                openTrade == null && barTime > _orEndTime && barTime < _sessionEndTime && 
                currentBar.Low < _orLow && _lsb != 1) // Skip if LSB=1 (Long Only)
            {
                // Requires all of the following: a completed range on a signal day, no entry yet
                // today, no open trade, a bar strictly after the OR end and before the session
                // end, and a low below the range low. The fill is picked up by the execution block
                // on a later call.
                _entrySignaled = true;
                signals.ShortEntry = true;
                signals.ShortEntryPrice = _orLow; // Will execute at next bar's open
                signals.ShortEntryReason = $"OR Low break (BearScore={_bearishScore})";

                // Debug logging
                if (_currentDate.Day == 28 && _currentDate.Month == 8 && _currentDate.Year == 2025)
                {
                    AppendDebugLog(
                        $"[ENTRY SIGNAL] {currentBar.DateTime:dd-MM-yyyy HH:mm}, OR_Low={_orLow:F2}, Low={currentBar.Low:F2}\r\n");
                }
            }

            // Track lowest price and check pullback for Mode 2
            if (_entryExecuted && openTrade != null && openTrade.PositionType == PositionType.Short)
            {
                // A new low restarts the bounce measurement from that low. The high check after it
                // then applies to the same bar, so one wide bar can both set the low and record a
                // bounce.
                if (currentBar.Low < _lowestPrice)
                {
                    _lowestPrice = currentBar.Low;
                    _pullbackHigh = currentBar.Low;

                    // Readiness is measured from the first entry price, not the latest add: entry
                    // 100, ATR 10 and trigger 0.75 arm it once a low reaches 92.5.
                    if (_pyramidMode == 2 && _allowPyramid && (_actualEntryPrice - _lowestPrice) >= (_pyramidAtrTrigger * _dailyATR))
                    {
                        _readyForPullback = true;
                    }
                }

                if (currentBar.High > _pullbackHigh)
                    _pullbackHigh = currentBar.High;
            }

            // Pyramid entry logic - Mode 1 (Breakdown)
            if (_allowPyramid && _pyramidMode == 1 && _entryExecuted && !_pyramidSignaled && 
                openTrade != null && openTrade.PositionType == PositionType.Short && 
                barTime > _orEndTime && barTime < _sessionEndTime && 
                _currentContracts < _maxPositions * _numContracts && 
                currentBar.Low <= _nextPyramidPrice)
            {
                // Fires when the low touches the level and requests that level as the price; the
                // execution block then records the add at the following bar's open.
                _pyramidSignaled = true;
                signals.ShortEntry = true;
                signals.ShortEntryPrice = _nextPyramidPrice;
                signals.ShortEntryReason = "Pyramid Mode 1 (Breakdown)";
            }

            // Pyramid entry logic - Mode 2 (Pullback)
            if (_allowPyramid && _pyramidMode == 2 && _entryExecuted && !_pyramidSignaled && 
                openTrade != null && openTrade.PositionType == PositionType.Short && 
                barTime > _orEndTime && barTime < _sessionEndTime && 
                _currentContracts < _maxPositions * _numContracts && 
                _readyForPullback && 
                (_pullbackHigh - _lowestPrice) >= (_pullbackAtr * _dailyATR))
            {
                // Example: a lowest low of 90, ATR 10 and PullbackATR 0.3 need a high of at least
                // 93 before the add, which is requested at this bar's close.
                _pyramidSignaled = true;
                signals.ShortEntry = true;
                signals.ShortEntryPrice = currentBar.Close;
                signals.ShortEntryReason = "Pyramid Mode 2 (Pullback)";
            }

            // Exit logic (take profit and stop out, EOD exit)
            if (openTrade != null && openTrade.PositionType == PositionType.Short && _entryExecuted)
            {
                // Skip exit checks on the execution bar to allow slippage to settle
                bool isEntryBar = currentBar.DateTime == _entryExecutionBar;
                // Stop and target checks are skipped on the bar where an entry or add was
                // recorded, but the session-end check below still runs on such a bar.
                bool isPyramidBar = currentBar.DateTime == _pyramidExecutionBar;
                
                if (!isEntryBar && !isPyramidBar)
                {
                    // Check profit target
                    if (_useProfitTarget && _profitTarget > 0 && currentBar.Low <= _profitTarget)
                    {
                        // The target is tested before the stop, so a bar touching both reports the
                        // target; the _profitTarget > 0 test keeps a target at or below zero from
                        // ever firing.
                        signals.ShortExit = true;
                        signals.ShortExitPrice = _profitTarget;
                        signals.ShortExitReason = $"Profit target ({_profitTargetRupees} rupees)";
                        return signals;
                    }
                    // Check stop loss
                    else if (currentBar.High >= _stopLoss)
                    {
                        // A high at or above the stop exits at the stop price itself.
                        signals.ShortExit = true;
                        signals.ShortExitPrice = _stopLoss;
                        signals.ShortExitReason = "Stop loss";

                        // Debug logging
                        if (_currentDate.Day == 28 && _currentDate.Month == 8 && _currentDate.Year == 2025)
                        {
                            AppendDebugLog(
                                $"[STOP SIGNAL] {currentBar.DateTime:dd-MM-yyyy HH:mm}, High={currentBar.High:F2}, Stop={_stopLoss:F2}\r\n");
                        }
                        return signals;
                    }
                }
                
                // Handle EOD exit
                if (barTime >= _sessionEndTime)
                {
                    // From the session end time on, this flag is raised on every call while the
                    // engine still reports the tracked short.
                    signals.ShortExit = true;
                    signals.ShortExitReason = "EOD exit";

                    // Debug logging
                    if (_currentDate.Day == 28 && _currentDate.Month == 8 && _currentDate.Year == 2025)
                    {
                        AppendDebugLog(
                            $"[EOD SIGNAL] {currentBar.DateTime:dd-MM-yyyy HH:mm}, Close={currentBar.Close:F2}\r\n");
                    }
                    return signals;
                }
            }

            return signals;
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // Return stop loss for short positions during backtest
            if (pos == PositionType.Short && _stopLoss > 0)
            {
                // Returns the stop only for shorts and only once an entry fill has been recorded;
                // otherwise it returns null. The value is whatever the latest GenerateSignals call
                // left.
                return _stopLoss;
            }
            return null;
        }

        // Legacy methods - kept for compatibility
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        /// <summary>
        /// These per-side hooks return false, so the engine gets every entry and exit through
        /// GenerateSignals.
        /// </summary>
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// Each parameter Name matches a constructor parameter name. The HHMM defaults 920, 935 and
        /// 1525 become 09:20, 09:35 and 15:25 through the constructor's conversion, and with the
        /// defaults the side is -1 and pyramiding is off.
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            return new StrategyDefinition
            {
                StrategyKey = "nifty_trend_short",
                DisplayName = "Nifty Trend Short",
                Description = "Nifty 50 Trend Day Short Strategy with next-bar execution model.",
                StrategyClass = typeof(NiftyTrendShortStrategy),
                StrategyType = "Intraday",
                AvailableForScan = true,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter { Name = "ORStartTime", Label = "OR Start Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 920, OptimizationRange = new ParameterOptimizationRange(900, 1030, 5) },
                    new StrategyParameter { Name = "OREndTime", Label = "OR End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 935, OptimizationRange = new ParameterOptimizationRange(905, 1200, 5) },
                    new StrategyParameter { Name = "MinBearishScore", Label = "Min Bearish Score", Type = ParameterType.Integer, DefaultValue = 65, OptimizationRange = new ParameterOptimizationRange(30, 100, 5) },
                    new StrategyParameter { Name = "SkipScoreLow", Label = "Skip Score Low", Type = ParameterType.Integer, DefaultValue = 80, OptimizationRange = new ParameterOptimizationRange(0, 100, 5) },
                    new StrategyParameter { Name = "SkipScoreHigh", Label = "Skip Score High", Type = ParameterType.Integer, DefaultValue = 89, OptimizationRange = new ParameterOptimizationRange(0, 100, 5) },
                    new StrategyParameter { Name = "SkipMonday", Label = "Skip Monday", Type = ParameterType.Boolean, DefaultValue = true },
                    new StrategyParameter { Name = "ATRLength", Label = "ATR Length", Type = ParameterType.Integer, DefaultValue = 14 },
                    new StrategyParameter { Name = "StopATRMultiple", Label = "Stop Loss (ATR Multiple)", Type = ParameterType.Double, DefaultValue = 2.0 },
                    new StrategyParameter { Name = "SessionEndTime", Label = "Session End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 1525 },
                    new StrategyParameter { Name = "LSB", Label = "Trade Side (1=Long, -1=Short, 0=Both)", Type = ParameterType.Integer, DefaultValue = -1 },
                    new StrategyParameter { Name = "NumContracts", Label = "Number of Contracts", Type = ParameterType.Integer, DefaultValue = 1 },
                    new StrategyParameter { Name = "AllowPyramid", Label = "Allow Pyramiding", Type = ParameterType.Boolean, DefaultValue = false },
                    new StrategyParameter { Name = "MaxPositions", Label = "Max Positions", Type = ParameterType.Integer, DefaultValue = 2 },
                    new StrategyParameter { Name = "PyramidMode", Label = "Pyramid Mode (1=Breakdown, 2=Pullback)", Type = ParameterType.Integer, DefaultValue = 1 },
                    new StrategyParameter { Name = "PyramidATRTrigger", Label = "Pyramid ATR Trigger", Type = ParameterType.Double, DefaultValue = 0.75 },
                    new StrategyParameter { Name = "PullbackATR", Label = "Pullback ATR (Mode 2)", Type = ParameterType.Double, DefaultValue = 0.30 },
                    new StrategyParameter { Name = "UseProfitTarget", Label = "Use Profit Target", Type = ParameterType.Boolean, DefaultValue = false },
                    new StrategyParameter { Name = "ProfitTargetRupees", Label = "Profit Target (Rupees)", Type = ParameterType.Double, DefaultValue = 100.0 }
                }
            };
        }
    }
}
