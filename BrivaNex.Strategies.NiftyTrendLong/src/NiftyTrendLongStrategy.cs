/*
 * Trades an intraday long on a bar series: each day it builds an opening range, scores the day
 * from where that range closed, the gap and range size measured in ATR, and the weekday, and on
 * qualifying days signals a long when price breaks the range high. GenerateSignals is called once
 * per bar with the history up to that bar and the current open trade. A signal is raised on one
 * bar, and the fill is learned on a later call when openTrade appears. Only then are the stop,
 * profit target and pyramid levels fixed. All of this lives in fields that are cleared on the
 * first bar of each date, so bars must arrive in time order. Optional pyramiding adds contracts on
 * further breakouts or after a pullback, and exits come from the target, the stop or the session
 * end.
 */
using BrivaNex.Backtest;
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Strategies.NiftyTrendLong
{
    /// <summary>
    /// An instance keeps mutable per-day state between calls, so it must be fed one bar stream in
    /// order.
    /// </summary>
    public class NiftyTrendLongStrategy : StrategyBase
    {
        private readonly TimeSpan _orStartTime;
        private readonly TimeSpan _orEndTime;
        /// <summary>
        /// Scores run 0–100, and a day needs at least this score to trade.
        /// </summary>
        private readonly int _minBullishScore;
        private readonly int _skipScoreLow;
        private readonly int _skipScoreHigh;
        private readonly bool _skipTuesday;
        private readonly bool _skipThursday;
        private readonly int _atrLength;
        private readonly double _stopAtrMultiple;
        private readonly TimeSpan _sessionEndTime;
        /// <summary>
        /// Only checked against -1, which blocks initial entries.
        /// </summary>
        private readonly int _lsb;
        private readonly int _numContracts;
        private readonly bool _allowPyramid;
        private readonly int _maxPositions;
        /// <summary>
        /// 1 adds on breakouts and 2 adds after pullbacks; any other value never pyramids.
        /// </summary>
        private readonly int _pyramidMode;
        /// <summary>
        /// Multiplied by the daily ATR: the step above the last fill in mode 1, or the rise above
        /// the initial entry that arms mode 2.
        /// </summary>
        private readonly double _pyramidAtrTrigger;
        private readonly double _pullbackAtr;
        private readonly bool _useProfitTarget;
        private readonly double _profitTargetRupees;

        private DateTime _currentDate;
        private double _orHigh;
        private double _orLow;
        private double _orClose;
        /// <summary>
        /// Set by the first bar at or after the OR end time, and gates scoring so it runs once per
        /// day.
        /// </summary>
        private bool _orComplete;
        private double _dailyATR;
        private double _prevClose;
        private int _bullishScore;
        /// <summary>
        /// Result of the score and skip-day checks, required for the day's initial entry.
        /// </summary>
        private bool _isSignalDay;
        
        // Backtesting-compliant execution state
        private bool _entrySignaled;
        private bool _entryExecuted;
        /// <summary>
        /// Time of the bar on which the fill was detected; target and stop checks are skipped on
        /// that bar.
        /// </summary>
        private DateTime _entryExecutionBar;
        private double _actualEntryPrice;
        private double _stopLoss;
        private double _profitTarget;

        // Pyramiding state
        private bool _pyramidSignaled;
        private DateTime _pyramidExecutionBar;
        /// <summary>
        /// Counts contracts, not positions: the cap is _maxPositions * _numContracts.
        /// </summary>
        private int _currentContracts;
        private double _avgEntryPrice;
        private double _lastEntryPrice;
        private int _pyramidCount;
        private double _dayHigh;
        private double _nextPyramidPrice;
        /// <summary>
        /// The highest high since the fill or the last pyramid add.
        /// </summary>
        private double _highestPrice;
        /// <summary>
        /// The lowest low since _highestPrice was last raised, so the pullback is always measured
        /// from the latest high.
        /// </summary>
        private double _pullbackLow;
        private bool _readyForPullback;

        public NiftyTrendLongStrategy(
            int ORStartTime, int OREndTime, 
            int MinBullishScore, int SkipScoreLow, int SkipScoreHigh, 
            bool SkipTuesday, bool SkipThursday,
            int ATRLength, double StopATRMultiple,
            int SessionEndTime, int LSB, int NumContracts,
            bool AllowPyramid, int MaxPositions, int PyramidMode, double PyramidATRTrigger, double PullbackATR,
            bool UseProfitTarget, double ProfitTargetRupees)
        {
            // HHMM integers are split into hours and minutes. 920 gives 9h + 20m = 09:20, and a
            // minute part above 59 rolls over, so 960 gives 10:00.
            _orStartTime = TimeSpan.FromHours(ORStartTime / 100) + TimeSpan.FromMinutes(ORStartTime % 100);
            _orEndTime = TimeSpan.FromHours(OREndTime / 100) + TimeSpan.FromMinutes(OREndTime % 100);
            _minBullishScore = MinBullishScore;
            _skipScoreLow = SkipScoreLow;
            _skipScoreHigh = SkipScoreHigh;
            _skipTuesday = SkipTuesday;
            _skipThursday = SkipThursday;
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
        /// Derived from the ATR length, not from the LSB parameter. With the default 14 this is 19.
        /// </summary>
        public override int LSB => Math.Max(1, _atrLength + 5);
        public override bool EntryAtClose => false; // Execute at next bar's open
        public override bool ExitAtClose => false;  // Execute at next bar's open

        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            // Clears the per-day fields and _prevClose before a run so no state carries over from
            // an earlier use of the instance.
            ResetDailyState();
        }

        [Obsolete("Using obsolete Initialize for pre-calculation")]
        public override void Initialize(List<MarketData> fullData)
        {
            ResetDailyState();
        }

        /// <summary>
        /// _orLow and _pullbackLow start at double.MaxValue so the first real low always replaces
        /// them. _dailyATR and _prevClose are cleared here but not in the new-day block of
        /// GenerateSignals.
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
            _bullishScore = 0;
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
            _dayHigh = 0;
            _nextPyramidPrice = 0;
            _highestPrice = 0;
            _pullbackLow = double.MaxValue;
            _readyForPullback = false;
        }

        /// <summary>
        /// Returns the simple mean of true range over the `period` bars ending at currentIndex,
        /// inclusive. On intraday data this is a bar ATR, not a daily one. For period 3 and index 5
        /// it averages bars 5, 4 and 3, each against the prior bar's close. Returns 0 when too few
        /// bars exist, which later disables the ATR-based score parts.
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
                {
                    tr = history[idx].High - history[idx].Low;
                }
                else
                {
                    double high = history[idx].High;
                    double low = history[idx].Low;
                    double prevClose = history[idx - 1].Close;
                    // True range is the widest of the bar's range and the distances to the prior
                    // close. With high 105, low 100 and prevClose 108, max(5, 3, 8) = 8.
                    tr = Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
                }
                sum += tr;
            }
            return sum / period;
        }

        private TimeSpan GetBarTime(MarketData bar)
        {
            return bar.DateTime.TimeOfDay;
        }

        private bool IsNewDay(MarketData currentBar, MarketData previousBar)
        {
            // A missing previous bar counts as a new day, so the first processed bar starts a day.
            if (previousBar == null) return true;
            return currentBar.DateTime.Date != previousBar.DateTime.Date;
        }

        /// <summary>
        /// Four banded parts are added: OR close position (max 50), gap in ATR (max 20), OR range
        /// in ATR (max 15) and weekday (max 15). Example: orClosePct 0.75 gives 40, gap 0.15 gives
        /// 15, range 0.6 gives 10 and Monday gives 15, so 80. With the default skip band of 80–89,
        /// that day is skipped.
        /// </summary>
        private int CalculateBullishScore(double orClosePct, double gapPctATR, double orRangeATR, DayOfWeek dow)
        {
            int score = 0;
            
            // OR Close % component (0-50 points)
            if (orClosePct >= 0.8) score += 50;
            else if (orClosePct >= 0.7) score += 40;
            else if (orClosePct >= 0.6) score += 25;
            else if (orClosePct >= 0.5) score += 10;
            
            // Gap % of ATR component (0-20 points)
            if (gapPctATR > 0.2) score += 20;
            else if (gapPctATR > 0.1) score += 15;
            else if (gapPctATR > 0.0) score += 10;
            else if (gapPctATR > -0.1) score += 5;
            
            // OR Range % of ATR component (0-15 points)
            if (orRangeATR > 0.7) score += 15;
            else if (orRangeATR > 0.5) score += 10;
            else if (orRangeATR > 0.4) score += 5;
            
            // Day of week component (0-15 points)
            if (dow == DayOfWeek.Monday) score += 15;
            else if (dow == DayOfWeek.Wednesday) score += 10;
            
            return Math.Min(score, 100);
        }

        private bool IsScoreInSkipRange(int score)
        {
            // Both bounds are inclusive. If the low bound exceeds the high bound, no score is
            // skipped.
            return score >= _skipScoreLow && score <= _skipScoreHigh;
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            var packet = new SignalPacket();
            
            int currentIndex = history.Count - 1;
            // Bars before the ATR window is filled are ignored entirely, including day detection
            // and range tracking.
            if (currentIndex < _atrLength) return packet;
            
            var previousBar = currentIndex > 0 ? history[currentIndex - 1] : null;
            var barTime = GetBarTime(currentBar);
            
            // Detect new day
            if (IsNewDay(currentBar, previousBar))
            {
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
                _dayHigh = 0;
                _nextPyramidPrice = 0;
                _highestPrice = 0;
                _pullbackLow = double.MaxValue;
                _readyForPullback = false;
                
                if (previousBar != null)
                {
                    _prevClose = previousBar.Close;
                }
                
                // Computed once, on the day's first bar. The window ends at that bar, so it mostly
                // covers the end of the prior day's bars.
                _dailyATR = CalculateATR(history, currentIndex, _atrLength);

                // A long still open from the prior day (session ended before the configured end
                // time) is closed on the first bar of the new day.
                if (openTrade != null && openTrade.PositionType == PositionType.Long)
                {
                    // _entryExecuted was just cleared, so none of the later blocks act on this
                    // trade and this packet is returned as is.
                    packet.LongExit = true;
                    packet.LongExitReason = "EOD exit";
                }
            }
            
            // Track day high
            if (currentBar.High > _dayHigh)
            {
                _dayHigh = currentBar.High;
            }
            
            // Track Opening Range
            if (barTime >= _orStartTime && barTime <= _orEndTime)
            {
                // Both window ends are inclusive. If no bar falls in the window, _orHigh stays 0
                // and _orLow stays MaxValue.
                if (currentBar.High > _orHigh) _orHigh = currentBar.High;
                if (currentBar.Low < _orLow) _orLow = currentBar.Low;
            }
            
            // Calculate OR statistics and bullish score at OR close
            if (barTime >= _orEndTime && !_orComplete)
            {
                // The first bar at or after the OR end time closes the range, even if bars skip
                // past that time. A bar exactly at the end time counts in both the range and the
                // close.
                _orClose = currentBar.Close;
                _orComplete = true;
                
                double orRange = _orHigh - _orLow;
                // Close position within the range: high 100, low 90 and close 97 give 0.7, which
                // scores 40. A zero-width range scores as 0.5, which is 10 points.
                double orClosePct = orRange > 0 ? (_orClose - _orLow) / orRange : 0.5;
                
                // Find opening price (first bar of day)
                var firstBarOfDay = history.FirstOrDefault(b => b.DateTime.Date == _currentDate);
                // Scans the whole history from the start for the day's first bar, and falls back
                // to the current bar's open if none is found.
                double dayOpen = firstBarOfDay?.Open ?? currentBar.Open;
                
                // Gap in ATR units: open 22050, prior close 22000 and ATR 250 give 0.2, which is
                // not above 0.2, so it scores 15.
                double gapPctATR = _dailyATR > 0 ? (dayOpen - _prevClose) / _dailyATR : 0;
                double orRangeATR = _dailyATR > 0 ? orRange / _dailyATR : 0;
                
                DayOfWeek dow = currentBar.DateTime.DayOfWeek;
                _bullishScore = CalculateBullishScore(orClosePct, gapPctATR, orRangeATR, dow);
                
                // Check skip day conditions
                bool skipTuesday = _skipTuesday && dow == DayOfWeek.Tuesday;
                bool skipThursday = _skipThursday && dow == DayOfWeek.Thursday;
                bool skipScoreRange = IsScoreInSkipRange(_bullishScore);
                
                // The score is fixed once per day, so a day rejected here never enters.
                _isSignalDay = _bullishScore >= _minBullishScore && !skipTuesday && !skipThursday && !skipScoreRange;
            }
            
            // Check if entry was signaled in previous bar and should execute at current bar's open
            if (_entrySignaled && !_entryExecuted && openTrade != null && openTrade.PositionType == PositionType.Long)
            {
                // The signal set on an earlier bar plus a long openTrade means the fill happened.
                // The real fill price is taken from openTrade rather than the requested OR high.
                _entryExecuted = true;
                _entryExecutionBar = currentBar.DateTime;
                _actualEntryPrice = openTrade.EntryPrice;
                
                // Initialize pyramid state
                _avgEntryPrice = _actualEntryPrice;
                _lastEntryPrice = _actualEntryPrice;
                _currentContracts = _numContracts;
                _highestPrice = currentBar.High;
                
                // Set stop loss from execution bar
                _stopLoss = _actualEntryPrice - (_stopAtrMultiple * _dailyATR);
                
                // Set profit target if enabled
                if (_useProfitTarget)
                {
                    // The fixed rupee amount is added to the price per unit. Entry 22100 with 100
                    // gives a target of 22200.
                    _profitTarget = _actualEntryPrice + _profitTargetRupees;
                }
                
                // Initialize next pyramid price for mode 1 (breakout)
                if (_allowPyramid && _maxPositions > 1 && _pyramidMode == 1)
                {
                    // Entry 22100 with trigger 0.75 and ATR 40 gives a first add level of 22130.
                    _nextPyramidPrice = _actualEntryPrice + (_pyramidAtrTrigger * _dailyATR);
                }
            }
            
            // Check if pyramid was signaled in previous bar and should execute at current bar's open
            if (_pyramidSignaled && openTrade != null && openTrade.PositionType == PositionType.Long)
            {
                _pyramidSignaled = false;
                _pyramidExecutionBar = currentBar.DateTime;
                _pyramidCount++;
                
                // Recalculate average entry price
                double newPrice = currentBar.Open; // Pyramid entry price
                // Weighted average over contracts, using this bar's open as the add price. One
                // contract at 22100 plus one at 22130 gives 22115 over two contracts.
                _avgEntryPrice = ((_avgEntryPrice * _currentContracts) + (newPrice * _numContracts)) / (_currentContracts + _numContracts);
                _currentContracts += _numContracts;
                _lastEntryPrice = newPrice;
                
                // Update profit target based on new average
                if (_useProfitTarget)
                {
                    _profitTarget = _avgEntryPrice + _profitTargetRupees;
                }
                
                // Update next pyramid price for mode 1 (breakout)
                if (_pyramidMode == 1 && _currentContracts < _maxPositions * _numContracts)
                {
                    // Only advanced while room remains under the contract cap; otherwise the add
                    // condition below already fails on the cap.
                    _nextPyramidPrice = newPrice + (_pyramidAtrTrigger * _dailyATR);
                }
                
                // Reset pullback tracking for mode 2
                _readyForPullback = false;
                _highestPrice = currentBar.High;
                // Clears the mode 2 arming and restarts the pullback measurement from this bar's
                // high. The stop is left unchanged by adds.
                _pullbackLow = currentBar.High;
            }
            
            // ENTRY SIGNAL: Breakout of OR High (signal only, execute at next bar)
            if (_orComplete && _isSignalDay && !_entrySignaled && !_entryExecuted && openTrade == null && 
                barTime > _orEndTime && barTime < _sessionEndTime &&
                currentBar.High > _orHigh && _lsb != -1)
            {
                // Marked at once, so only one initial entry is tried per day, even if no fill
                // follows. The requested price is the OR high, and the actual fill is read back
                // from openTrade on a later bar.
                _entrySignaled = true;
                packet.LongEntry = true;
                packet.LongEntryPrice = _orHigh;
                packet.LongEntryReason = $"OR High break (BullScore={_bullishScore})";
            }
            
            // Track highest price for pullback detection (mode 2)
            if (_entryExecuted && openTrade != null && openTrade.PositionType == PositionType.Long)
            {
                if (currentBar.High > _highestPrice)
                {
                    _highestPrice = currentBar.High;
                    _pullbackLow = currentBar.High;
                    
                    if (_pyramidMode == 2 && _allowPyramid)
                    {
                        // Check if price has risen enough above initial entry
                        if (_highestPrice - _actualEntryPrice >= _pyramidAtrTrigger * _dailyATR)
                        {
                            // Measured from the initial entry, not the last add. Once set, it
                            // stays true until a pyramid fill clears it.
                            _readyForPullback = true;
                        }
                    }
                }
                
                if (currentBar.Low < _pullbackLow)
                {
                    _pullbackLow = currentBar.Low;
                }
            }
            
            // PYRAMID ENTRY - Mode 1 (Breakout)
            if (_allowPyramid && _pyramidMode == 1 && _entryExecuted && !_pyramidSignaled &&
                openTrade != null && openTrade.PositionType == PositionType.Long &&
                barTime > _orEndTime && barTime < _sessionEndTime &&
                _currentContracts < _maxPositions * _numContracts &&
                currentBar.High >= _nextPyramidPrice)
            {
                _pyramidSignaled = true;
                packet.LongEntry = true;
                // The initial entry needs openTrade == null and this add needs a long openTrade,
                // so the two never set LongEntry on the same bar.
                packet.LongEntryPrice = _nextPyramidPrice;
                packet.LongEntryReason = $"Pyramid Mode 1 (Breakout)";
            }
            
            // PYRAMID ENTRY - Mode 2 (Pullback)
            if (_allowPyramid && _pyramidMode == 2 && _entryExecuted && !_pyramidSignaled &&
                openTrade != null && openTrade.PositionType == PositionType.Long &&
                barTime > _orEndTime && barTime < _sessionEndTime &&
                _currentContracts < _maxPositions * _numContracts &&
                _readyForPullback &&
                (_highestPrice - _pullbackLow >= _pullbackAtr * _dailyATR))
            {
                _pyramidSignaled = true;
                packet.LongEntry = true;
                packet.LongEntryPrice = currentBar.Close;
                packet.LongEntryReason = $"Pyramid Mode 2 (Pullback)";
            }
            
            // EXIT SIGNALS - check on execution bar too
            if (openTrade != null && openTrade.PositionType == PositionType.Long && _entryExecuted)
            {
                // Target and stop are not checked on the bar where a fill was detected. The
                // end-of-session exit still is.
                bool isEntryBar = currentBar.DateTime == _entryExecutionBar;
                bool isPyramidBar = currentBar.DateTime == _pyramidExecutionBar;
                
                if (!isEntryBar && !isPyramidBar)
                {
                    // Check profit target first (before stop/EOD)
                    if (_useProfitTarget && _profitTarget > 0 && currentBar.High >= _profitTarget)
                    {
                        packet.LongExit = true;
                        packet.LongExitPrice = _profitTarget;  // Use avg profit target
                        packet.LongExitReason = $"Profit target ({_profitTargetRupees} rupees)";
                        return packet;
                    }
                    
                    // Check stop loss using low of current bar
                    if (currentBar.Low <= _stopLoss)
                    {
                        packet.LongExit = true;
                        packet.LongExitPrice = _stopLoss;
                        packet.LongExitReason = "Stop loss";
                        return packet;
                    }
                }
                
                // EOD exit once session end is reached
                if (barTime >= _sessionEndTime)
                {
                    packet.LongExit = true;
                    packet.LongExitReason = "EOD exit";
                    return packet;
                }
            }
            
            return packet;
        }

        /// <summary>
        /// Returns a stop only after a fill has set one. Before that, and after a daily reset, it
        /// returns null.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            if (pos == PositionType.Long && _stopLoss > 0)
                return _stopLoss;
            return null;
        }

        /// <summary>
        /// These hooks always decline; every entry and exit comes from GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        public static StrategyDefinition GetDefinition()
        {
            // Parameter names match the constructor's parameter names. The defaults give an
            // 09:20–09:35 opening range and a 15:25 session end. The HHMM optimization ranges step
            // by 5, so values like 960 occur and convert to 10:00.
            return new StrategyDefinition
            {
                StrategyKey = "nifty_trend_long",
                DisplayName = "Nifty Trend Long",
                Description = "Nifty 50 Trend Day Long Strategy with next-bar execution model.",
                StrategyClass = typeof(NiftyTrendLongStrategy),
                StrategyType = "Intraday",
                AvailableForScan = true,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter { Name = "ORStartTime", Label = "OR Start Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 920, OptimizationRange = new ParameterOptimizationRange(900, 1030, 5) },
                    new StrategyParameter { Name = "OREndTime", Label = "OR End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 935, OptimizationRange = new ParameterOptimizationRange(905, 1200, 5) },
                    new StrategyParameter { Name = "MinBullishScore", Label = "Min Bullish Score", Type = ParameterType.Integer, DefaultValue = 50, OptimizationRange = new ParameterOptimizationRange(30, 100, 5) },
                    new StrategyParameter { Name = "SkipScoreLow", Label = "Skip Score Low", Type = ParameterType.Integer, DefaultValue = 80, OptimizationRange = new ParameterOptimizationRange(0, 100, 5) },
                    new StrategyParameter { Name = "SkipScoreHigh", Label = "Skip Score High", Type = ParameterType.Integer, DefaultValue = 89, OptimizationRange = new ParameterOptimizationRange(0, 100, 5) },
                    new StrategyParameter { Name = "SkipTuesday", Label = "Skip Tuesday", Type = ParameterType.Boolean, DefaultValue = true },
                    new StrategyParameter { Name = "SkipThursday", Label = "Skip Thursday", Type = ParameterType.Boolean, DefaultValue = true },
                    new StrategyParameter { Name = "ATRLength", Label = "ATR Length", Type = ParameterType.Integer, DefaultValue = 14 },
                    new StrategyParameter { Name = "StopATRMultiple", Label = "Stop Loss (ATR Multiple)", Type = ParameterType.Double, DefaultValue = 2.0 },
                    new StrategyParameter { Name = "SessionEndTime", Label = "Session End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 1525 },
                    new StrategyParameter { Name = "LSB", Label = "Trade Side (1=Long, -1=Short, 0=Both)", Type = ParameterType.Integer, DefaultValue = 1 },
                    new StrategyParameter { Name = "NumContracts", Label = "Number of Contracts", Type = ParameterType.Integer, DefaultValue = 1 },
                    new StrategyParameter { Name = "AllowPyramid", Label = "Allow Pyramiding", Type = ParameterType.Boolean, DefaultValue = false },
                    new StrategyParameter { Name = "MaxPositions", Label = "Max Positions", Type = ParameterType.Integer, DefaultValue = 2 },
                    new StrategyParameter { Name = "PyramidMode", Label = "Pyramid Mode (1=Breakout, 2=Pullback)", Type = ParameterType.Integer, DefaultValue = 1 },
                    new StrategyParameter { Name = "PyramidATRTrigger", Label = "Pyramid ATR Trigger", Type = ParameterType.Double, DefaultValue = 0.75 },
                    new StrategyParameter { Name = "PullbackATR", Label = "Pullback ATR (Mode 2)", Type = ParameterType.Double, DefaultValue = 0.3 },
                    new StrategyParameter { Name = "UseProfitTarget", Label = "Use Profit Target", Type = ParameterType.Boolean, DefaultValue = false },
                    new StrategyParameter { Name = "ProfitTargetRupees", Label = "Profit Target (Rupees)", Type = ParameterType.Double, DefaultValue = 100.0 }
                }
            };
        }
    }
}
