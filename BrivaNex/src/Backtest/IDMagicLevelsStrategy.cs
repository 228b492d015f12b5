/*
 * Trades at most one intraday position per session around support and resistance levels built from
 * the last four completed days in the intraday history. On the first bar of each date,
 * HandleSession rebuilds a daily-bar cache and computes the levels, the optional trend direction
 * and the whole-day filters. Bars in the early window from 09:15 then widen a morning high and
 * low, and the first bar after that window classifies the setup, shifts the traded band and
 * applies the range filter. GenerateSignals uses this shared session state to enter near a band
 * edge and to exit on the stop, the opposite edge or the exit time, recording each exit's price
 * difference. Those results feed a rolling SQN shown in entry reasons and, in adaptive mode, a
 * win-rate check that flips the trade direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using BrivaNex.Backtest.Functions;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class IDMagicLevelsStrategy : StrategyBase
    {
        private readonly int _entryGGMM, _exitGGMM;
        private readonly double _gapPct, _bufferPct, _stopPct;
        /// <summary>
        /// _lsb selects the allowed sides: 1 blocks shorts, -1 blocks longs, and any other value
        /// allows both; it is also exposed through LSB.
        /// </summary>
        private readonly int _lsb;
        /// <summary>
        /// Picks a whole-day test in ShouldSkipDay: 0 is none, a negative value names a weekday to
        /// skip, and 1 to 4 pick a level-distance, ADX, ATR or true-range test.
        /// </summary>
        private readonly int _filterCode;
        /// <summary>
        /// Length in minutes of the window after 09:15 whose bars build the morning high and low
        /// before the setup is classified.
        /// </summary>
        private readonly int _earlyWindowMin;

        // Parameters for enhanced filtering
        private readonly double _morningRangeMinPct;
        /// <summary>
        /// Both morning range bounds are fractions of delta, and a value of zero or less turns that
        /// bound off.
        /// </summary>
        private readonly double _morningRangeMaxPct;
        /// <summary>
        /// 0 turns the trend filter off, 1 requires the matching trend, and 2 only blocks the
        /// opposite trend.
        /// </summary>
        private readonly int _trendFilterMode;
        private readonly int _trendEmaPeriod;

        // Reverse trading parameter
        private readonly bool _reverseTrades;

        // Adaptive mode parameters
        private readonly bool _adaptiveMode;
        /// <summary>
        /// Size of the adaptive win-rate window, raised to at least 5 in the constructor;
        /// _switchThreshold is the win rate below which the direction flips.
        /// </summary>
        private readonly int _lookbackTrades;
        private readonly double _switchThreshold;

        // Rolling SQN tracking (65-trade lookback)
        private const int SQN_LOOKBACK_TRADES = 65;
        private const int SQN_MIN_TRADES = 20; // Minimum trades for meaningful SQN

        /// <summary>
        /// 9.25 hours is 09:15, the start of the morning window.
        /// </summary>
        private readonly TimeSpan _marketOpen = TimeSpan.FromHours(9.25);
        
        /// <summary>
        /// _s0 and _r0 are the computed support and resistance and _delta is their distance;
        /// _bandLow and _bandHigh are the band actually traded, which DetermineSetupType may move
        /// away from the levels while keeping the delta width.
        /// </summary>
        private double _s0, _r0, _delta, _bandLow, _bandHigh;
        /// <summary>
        /// These start at MaxValue and MinValue so that the first morning bar replaces both.
        /// </summary>
        private double _morningLow, _morningHigh;
        private bool _anchorChosen;
        private SetupType _setupType;
        private TrendDirection _trendDirection;

        private readonly MarketDataService _mdSvc = new MarketDataService();
        /// <summary>
        /// A bar whose date differs from this one starts a new session in HandleSession.
        /// </summary>
        private DateTime _sessionDate = DateTime.MinValue;
        /// <summary>
        /// _tradeDone limits entries to one per session; _skipToday blocks entries for the rest of
        /// the session.
        /// </summary>
        private bool _tradeDone, _skipToday;
        /// <summary>
        /// Index in history of the session's first bar, read by ShouldSkipDay.
        /// </summary>
        private int _sessionFirstIdx = -1;
        /// <summary>
        /// Set at entry and read by the exit checks and GetStopLoss until the next entry replaces
        /// it.
        /// </summary>
        private double _currentStop;
        private string _skipReason;
        
        /// <summary>
        /// Daily bars for all days before _dailyBarsCacheDate, rebuilt at most once per date.
        /// </summary>
        private List<DailyBar> _dailyBarsCache;
        private DateTime _dailyBarsCacheDate = DateTime.MinValue;

        // Runtime mode flag - determines actual trading direction
        private bool _currentReversalMode;

        // Trade history for adaptive decisions
        private List<TradeResult> _recentTrades;
        /// <summary>
        /// Direction the open trade was entered in, saved at entry so that the result recorded at
        /// exit can carry it.
        /// </summary>
        private bool _pendingTradeWasReversed;
        /// <summary>
        /// Number of adaptive flips so far, shown in entry reasons.
        /// </summary>
        private int _switchCount;

        // Rolling SQN tracking (65-trade lookback)
        private List<double> _sqnPnLHistory;       // Stores PnL of last 65 trades for SQN calculation
        /// <summary>
        /// Keeps its last value (0 at the start) until at least 20 PnLs exist.
        /// </summary>
        private double _rollingSQN;                // Current rolling SQN value

        /// <summary>
        /// The adaptive direction starts from reverseTrades, and a lookback below 5 is raised, e.g.
        /// 3 becomes 5.
        /// </summary>
        public IDMagicLevelsStrategy(int entryTimeHHMM, int exitTimeHHMM,
                                     double gapPct, double bufferPct, double stopPct,
                                     int lsb, int filterCode, int earlyWindowMin = 60,
                                     double morningRangeMinPct = 0.0, double morningRangeMaxPct = 0.0,
                                     int trendFilterMode = 0, int trendEmaPeriod = 20,
                                     bool reverseTrades = false,
                                     bool adaptiveMode = false, int lookbackTrades = 15, double switchThreshold = 0.4)
        {
            _entryGGMM = entryTimeHHMM;
            _exitGGMM = exitTimeHHMM;
            _gapPct = gapPct;
            _bufferPct = bufferPct;
            _stopPct = stopPct;
            _lsb = lsb;
            _filterCode = filterCode;
            _earlyWindowMin = earlyWindowMin;
            _morningRangeMinPct = morningRangeMinPct;
            _morningRangeMaxPct = morningRangeMaxPct;
            _trendFilterMode = trendFilterMode;
            _trendEmaPeriod = trendEmaPeriod;
            _reverseTrades = reverseTrades;
            _adaptiveMode = adaptiveMode;
            _lookbackTrades = Math.Max(5, lookbackTrades);
            _switchThreshold = switchThreshold;

            // Initialize runtime mode from the toggle setting
            _currentReversalMode = reverseTrades;

            // Initialize trade history for adaptive mode
            _recentTrades = new List<TradeResult>();
            _switchCount = 0;

            // Initialize SQN tracking
            _sqnPnLHistory = new List<double>();
            _rollingSQN = 0.0;
        }

        public override int LSB => _lsb;
        public override bool  EntryAtClose       => true;
        public override bool  ExitAtClose        => true;

        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars   => 0;

        /// <summary>
        /// EntryTime and ExitTime bound the entry window; ExitTime also forces open trades out.
        /// </summary>
        private TimeSpan EntryTime => TimeHelpers.GGMMToTimeSpan(_entryGGMM);
        private TimeSpan ExitTime  => TimeHelpers.GGMMToTimeSpan(_exitGGMM);
        private TimeSpan AnchorTime => _marketOpen + TimeSpan.FromMinutes(_earlyWindowMin);

        /// <summary>
        /// Only per-session state is reset here; the adaptive window and the SQN history survive
        /// until Initialize.
        /// </summary>
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount) 
            => ResetSession();

        /// <summary>
        /// Full reset before a run: session state plus adaptive direction, trade window, switch
        /// count and SQN history.
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            ResetSession();
            _currentReversalMode = _reverseTrades;
            _recentTrades = new List<TradeResult>();
            _switchCount = 0;

            // Reset SQN tracking
            _sqnPnLHistory = new List<double>();
            _rollingSQN = 0.0;
        }

        /// <summary>
        /// Runs once per bar: HandleSession first updates the session state, then an open trade is
        /// checked for an exit, and otherwise an entry is looked for. Each exit is recorded at the
        /// moment it is signaled.
        /// </summary>
        public override SignalPacket GenerateSignals(
            List<MarketData> history,
            MarketData currentBar,
            Trade openTrade)
        {
            var signal  = new SignalPacket();
            // lastIdx is used only by the entry filters.
            int lastIdx = history.Count - 1;

            // Must run before the checks below, because a new date resets the band, the levels and
            // the entry flags.
            HandleSession(history, currentBar);

            if (openTrade != null)
            {
                if (openTrade.PositionType == PositionType.Long)
                {
                    // The stop is checked before the target, so a bar that touches both counts as
                    // a stop-out; the recorded exit price is the stop level, not a bar price.
                    if (currentBar.Low <= _currentStop)
                    {
                        signal.LongExit = true;
                        signal.LongExitReason = "Stop loss hit";
                        RecordTradeResult(openTrade.EntryPrice, _currentStop, wasLong: true, exitDate: currentBar.DateTime);
                    }
                    else if (currentBar.High >= _bandHigh)
                    {
                        signal.LongExit = true;
                        signal.LongExitReason = "Target (resistance) reached";
                        RecordTradeResult(openTrade.EntryPrice, _bandHigh, wasLong: true, exitDate: currentBar.DateTime);
                    }
                    else if (currentBar.DateTime.TimeOfDay >= ExitTime)
                    {
                        signal.LongExit = true;
                        signal.LongExitReason = "Exit time reached";
                        RecordTradeResult(openTrade.EntryPrice, currentBar.Close, wasLong: true, exitDate: currentBar.DateTime);
                    }
                }
                else
                {
                    // Mirror of the long case: the stop sits above, and the target is the band
                    // bottom.
                    if (currentBar.High >= _currentStop)
                    {
                        signal.ShortExit = true;
                        signal.ShortExitReason = "Stop loss hit";
                        RecordTradeResult(openTrade.EntryPrice, _currentStop, wasLong: false, exitDate: currentBar.DateTime);
                    }
                    else if (currentBar.Low <= _bandLow)
                    {
                        signal.ShortExit = true;
                        signal.ShortExitReason = "Target (support) reached";
                        RecordTradeResult(openTrade.EntryPrice, _bandLow, wasLong: false, exitDate: currentBar.DateTime);
                    }
                    else if (currentBar.DateTime.TimeOfDay >= ExitTime)
                    {
                        signal.ShortExit = true;
                        signal.ShortExitReason = "Exit time reached";
                        RecordTradeResult(openTrade.EntryPrice, currentBar.Close, wasLong: false, exitDate: currentBar.DateTime);
                    }
                }
            }
            else
            {
                // Entries need a classified setup, no trade yet this session and no skip flag.
                if (_anchorChosen && !_tradeDone && !_skipToday)
                {
                    // The window is half-open, so a bar at exactly ExitTime cannot enter.
                    if (currentBar.DateTime.TimeOfDay >= EntryTime && currentBar.DateTime.TimeOfDay < ExitTime)
                    {
                        // Determine effective direction: manual toggle OR adaptive mode state
                        bool useReversed = _adaptiveMode ? _currentReversalMode : _reverseTrades;

                        // Compute effective setup type based on reversal mode
                        SetupType effectiveSetup = _setupType;
                        // Reversal swaps the setup's direction but keeps its band, so a GapUp day
                        // trades short at the top edge of a band anchored on the morning low.
                        if (useReversed)
                            effectiveSetup = GetReversedSetup(_setupType);

                        // Longs are taken only on up setups, near the band bottom.
                        if (_lsb != -1)
                        {
                            if (effectiveSetup == SetupType.GapUp || effectiveSetup == SetupType.BreakoutUp)
                            {
                                if (IsLongAllowedByTrendFilter())
                                {
                                    // Example: a band low of 100 and a buffer of 0.002 give 100.2,
                                    // so any bar whose low reaches 100.2 triggers.
                                    double longEntryLevel = _bandLow * (1.0 + _bufferPct);
                                    if (currentBar.Low <= longEntryLevel)
                                    {
                                        if (!CheckLongFilter(lastIdx))
                                            return signal;

                                        // Setting these before the signal blocks a second entry
                                        // this session and gives RecordTradeResult the entry
                                        // direction at exit.
                                        _tradeDone = true;
                                        _pendingTradeWasReversed = useReversed;
                                        SetStop(currentBar.Close, true);
                                        signal.LongEntry = true;
                                        var modeDesc = GetModeDescription(useReversed);
                                        var sqnDesc = GetSQNDescription();
                                        // The reason names the original setup, not the reversed
                                        // one, followed by the mode and SQN tags.
                                        signal.LongEntryReason = $"{_setupType}{modeDesc}{sqnDesc} - Long near support";
                                    }
                                }
                            }
                        }

                        // A long signal on this bar rules out a short on the same bar.
                        if (_lsb != 1 && !signal.LongEntry)
                        {
                            if (effectiveSetup == SetupType.GapDown || effectiveSetup == SetupType.BreakoutDown)
                            {
                                if (IsShortAllowedByTrendFilter())
                                {
                                    // Example: a band high of 105 and a buffer of 0.002 give
                                    // 104.79.
                                    double shortEntryLevel = _bandHigh * (1.0 - _bufferPct);
                                    if (currentBar.High >= shortEntryLevel)
                                    {
                                        if (!CheckShortFilter(lastIdx))
                                            return signal;

                                        _tradeDone = true;
                                        _pendingTradeWasReversed = useReversed;
                                        SetStop(currentBar.Close, false);
                                        signal.ShortEntry = true;
                                        var modeDesc = GetModeDescription(useReversed);
                                        var sqnDesc = GetSQNDescription();
                                        signal.ShortEntryReason = $"{_setupType}{modeDesc}{sqnDesc} - Short near resistance";
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return signal;
        }

        // ================================================================================
        // ROLLING SQN CALCULATION
        // ================================================================================

        private void UpdateRollingSQN(double pnl)
        {
            // Add new PnL to history
            _sqnPnLHistory.Add(pnl);

            // Keep only last SQN_LOOKBACK_TRADES
            while (_sqnPnLHistory.Count > SQN_LOOKBACK_TRADES)
            {
                _sqnPnLHistory.RemoveAt(0);
            }

            // Calculate SQN if we have enough trades
            if (_sqnPnLHistory.Count >= SQN_MIN_TRADES)
            {
                // Below 20 trades the previous value is kept, and GetSQNDescription shows "--"
                // instead.
                _rollingSQN = CalculateSQN(_sqnPnLHistory);
            }
        }

        /// <summary>
        /// Mean PnL divided by the sample standard deviation, times the square root of the count;
        /// e.g. 25 trades with mean 0.5 and deviation 2 give 0.25 × 5 = 1.25. Fewer than two values
        /// or zero spread give 0.
        /// </summary>
        private double CalculateSQN(List<double> pnlValues)
        {
            if (pnlValues == null || pnlValues.Count < 2)
                return 0.0;

            double mean = pnlValues.Average();
            // Dividing by n − 1 gives the sample variance.
            double variance = pnlValues.Sum(x => (x - mean) * (x - mean)) / (pnlValues.Count - 1);
            double stdDev = Math.Sqrt(variance);

            if (stdDev == 0)
                return 0.0;

            return (mean / stdDev) * Math.Sqrt(pnlValues.Count);
        }

        private string GetSQNDescription()
        {
            if (_sqnPnLHistory.Count < SQN_MIN_TRADES)
                return " [SQN:--]";  // Not enough trades yet

            return $" [SQN:{_rollingSQN:F2}]";
        }

        // ================================================================================
        // ADAPTIVE MODE METHODS
        // ================================================================================

        /// <summary>
        /// Records a trade result and evaluates if mode should switch.
        /// Called when a trade closes (either from BX or SX signal generation).
        /// </summary>
        private void RecordTradeResult(double entryPrice, double exitPrice, bool wasLong, DateTime exitDate)
        {
            // Per-unit price difference, positive when price moved the trade's way; e.g. a short
            // from 105 closed at 103 gives 2.
            double pnl = wasLong
                ? (exitPrice - entryPrice)
                : (entryPrice - exitPrice);

            // ALWAYS update rolling SQN (regardless of adaptive mode)
            UpdateRollingSQN(pnl);

            if (!_adaptiveMode)
                return;  // Skip adaptive logic if disabled, but SQN already updated

            // A PnL of exactly zero counts as a loss.
            bool isWin = pnl > 0.0;

            // Record this trade
            var result = new TradeResult
            {
                IsWin = isWin,
                PnL = pnl,
                WasReversed = _pendingTradeWasReversed,
                Date = exitDate
            };

            _recentTrades.Add(result);

            // Keep only last N trades
            while (_recentTrades.Count > _lookbackTrades)
                _recentTrades.RemoveAt(0);

            // Evaluate and potentially switch mode
            EvaluateAndSwitch();
        }

        /// <summary>
        /// Checks performance after each trade and switches mode if win rate is below threshold.
        /// </summary>
        private void EvaluateAndSwitch()
        {
            // Need minimum trades before making decisions
            if (_recentTrades.Count < _lookbackTrades)
                return;

            // Example: a window of 15 with 5 wins gives 0.333, which is below 0.4 and flips the
            // direction.
            int wins = _recentTrades.Count(t => t.IsWin);
            double winRate = (double)wins / _recentTrades.Count;

            // If win rate is below threshold, switch to opposite mode
            if (winRate < _switchThreshold)
            {
                // Clearing the window means a full new window must fill before another flip can
                // happen.
                _currentReversalMode = !_currentReversalMode;
                _switchCount++;
                _recentTrades.Clear();  // Reset for fresh start in new mode
                // Don't clear SQN history - keep cumulative view
            }
        }

        /// <summary>
        /// Returns a short description of the current trading mode for logging.
        /// </summary>
        private string GetModeDescription(bool isReversed)
        {
            // Outputs look like " [REV]" or "" without adaptive mode, and " [A:REV S:2]" with it.
            if (!_adaptiveMode)
                return isReversed ? " [REV]" : "";

            // Adaptive mode shows current state
            string modeChar = isReversed ? "REV" : "STD";
            string switchInfo = $" S:{_switchCount}";

            return $" [A:{modeChar}{switchInfo}]";
        }

        /// <summary>
        /// Gets the effective setup type when reversal mode is active.
        /// </summary>
        private SetupType GetReversedSetup(SetupType original)
        {
            // None and Ambiguous map to themselves, so they never match an entry branch.
            switch (original)
            {
                case SetupType.GapUp:
                    return SetupType.GapDown;
                case SetupType.GapDown:
                    return SetupType.GapUp;
                case SetupType.BreakoutUp:
                    return SetupType.BreakoutDown;
                case SetupType.BreakoutDown:
                    return SetupType.BreakoutUp;
                default:
                    return original;
            }
        }

        /// <summary>
        /// The same stop is returned for either position and any bar; it is 0 until the first entry
        /// of a run.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _currentStop;

        private void HandleSession(List<MarketData> hist, MarketData currentBar)
        {
            DateTime sessionDay = currentBar.DateTime.Date;
            if (sessionDay != _sessionDate)
            {
                _sessionDate = sessionDay;

                // Reset skip reason at the start of new session
                _skipReason = "";
                
                // The cache must be current before the levels and the trend read it.
                UpdateDailyBarsCache(hist, sessionDay);

                var (s0, r0) = GetDailyMagicLevels(sessionDay);
                _s0 = s0;
                _r0 = r0;
                _delta = r0 - s0;
                _bandLow = s0;
                _bandHigh = r0;
                _trendDirection = CalculateTrendDirection();
                _morningLow = double.MaxValue;
                _morningHigh = double.MinValue;
                _anchorChosen = false;
                _setupType = SetupType.None;
                _tradeDone = false;
                // The current bar is the session's first bar, so its index is the last one in
                // history.
                _sessionFirstIdx = hist.Count - 1;
                // Runs after the levels are set, since codes 1 and 3 read _s0, _r0 and _delta.
                _skipToday = ShouldSkipDay(hist);
            }

            if (!_anchorChosen)
            {
                // Bars from 09:15 up to and including the window end widen the morning range and
                // stop here; earlier bars are ignored. E.g. with a 60-minute window the 10:15 bar
                // still counts, and the first later bar classifies the setup.
                double minutes = (currentBar.DateTime.TimeOfDay - _marketOpen).TotalMinutes;
                if (minutes >= 0 && minutes <= _earlyWindowMin)
                {
                    _morningLow = Math.Min(_morningLow, currentBar.Low);
                    _morningHigh = Math.Max(_morningHigh, currentBar.High);
                    return;
                }
                if (minutes > _earlyWindowMin)
                {
                    // The setup is chosen before the range filter, because an Ambiguous day sets
                    // the skip flag and the filter then returns early.
                    DetermineSetupType();
                    _anchorChosen = true;
                    ApplyMorningRangeFilter();
                }
            }
        }

        /// <summary>
        /// Full gaps are tested first, then one-sided breaks. Up setups rebuild the band upward
        /// from the morning low and down setups downward from the morning high; e.g. s0 100, r0 105
        /// and a morning low of 107 give GapUp with a 107 to 112 band.
        /// </summary>
        private void DetermineSetupType()
        {
            bool fullGapUp = _morningLow > _r0;
            bool fullGapDown = _morningHigh < _s0;
            bool brokeAboveR0 = _morningHigh >= _r0;
            bool brokeBelowS0 = _morningLow <= _s0;

            if (fullGapUp)
            {
                _setupType = SetupType.GapUp;
                _bandLow = _morningLow;
                _bandHigh = _morningLow + _delta;
                return;
            }

            if (fullGapDown)
            {
                _setupType = SetupType.GapDown;
                _bandHigh = _morningHigh;
                _bandLow = _morningHigh - _delta;
                return;
            }

            // The morning went below support but not above resistance, so the band starts at the
            // morning low.
            if (brokeBelowS0 && !brokeAboveR0)
            {
                _setupType = SetupType.BreakoutUp;
                _bandLow = _morningLow;
                _bandHigh = _morningLow + _delta;
                return;
            }

            // The morning went above resistance but not below support, so the band hangs from the
            // morning high.
            if (brokeAboveR0 && !brokeBelowS0)
            {
                _setupType = SetupType.BreakoutDown;
                _bandHigh = _morningHigh;
                _bandLow = _morningHigh - _delta;
                return;
            }

            // Reached when the morning touched both levels, or stayed strictly between them.
            _setupType = SetupType.Ambiguous;
            _skipToday = true;
            _skipReason = "Ambiguous setup";
        }

        private void ApplyMorningRangeFilter()
        {
            if (_skipToday) return;

            // Example: a morning range of 3 with a delta of 5 is 0.6, which passes a 0.3 minimum
            // and a 1.0 maximum. A delta of zero or less gives 0, so any positive minimum skips
            // the day.
            double morningRange = _morningHigh - _morningLow;
            double morningRangePct = _delta > 0 ? morningRange / _delta : 0;

            if (_morningRangeMinPct > 0 && morningRangePct < _morningRangeMinPct)
            {
                _skipToday = true;
                _skipReason = $"Morning range too small ({morningRangePct:P1})";
                return;
            }

            if (_morningRangeMaxPct > 0 && morningRangePct > _morningRangeMaxPct)
            {
                _skipToday = true;
                _skipReason = $"Morning range too large ({morningRangePct:P1})";
                return;
            }
        }

        /// <summary>
        /// Groups every bar dated before today by date: the high is the maximum, the low the
        /// minimum and the close that of the group's last bar in history order, with days sorted by
        /// date.
        /// </summary>
        private void UpdateDailyBarsCache(List<MarketData> hist, DateTime today)
        {
            if (_dailyBarsCacheDate == today) return;

            _dailyBarsCache = hist
                .Where(b => b.DateTime.Date < today)
                .GroupBy(b => b.DateTime.Date)
                .Select(g => new DailyBar(
                    g.Key,
                    g.Max(x => x.High),
                    g.Min(x => x.Low),
                    g.Last().Close))
                .OrderBy(b => b.Date)
                .ToList();

            _dailyBarsCacheDate = today;
        }

        private TrendDirection CalculateTrendDirection()
        {
            // Neutral blocks both sides under mode 1 and allows both under mode 2.
            if (_trendFilterMode == 0 || _dailyBarsCache == null || _dailyBarsCache.Count < _trendEmaPeriod)
                return TrendDirection.Neutral;

            var closes = _dailyBarsCache.Select(b => b.Close).ToList();
            double ema = CalculateEma(closes, _trendEmaPeriod);
            double lastClose = _dailyBarsCache.Last().Close;

            // A 0.1% zone around the EMA counts as neutral; e.g. an EMA of 200 gives 199.8 to
            // 200.2.
            double threshold = ema * 0.001;
            if (lastClose > ema + threshold) return TrendDirection.Bullish;
            if (lastClose < ema - threshold) return TrendDirection.Bearish;
            return TrendDirection.Neutral;
        }

        /// <summary>
        /// Seeded with the simple average of the first period values, then updated with multiplier
        /// 2/(period+1), about 0.095 for 20. With fewer values than the period it returns the last
        /// value, or 0 for an empty list.
        /// </summary>
        private double CalculateEma(List<double> values, int period)
        {
            if (values.Count < period)
                return values.LastOrDefault();

            double multiplier = 2.0 / (period + 1);
            double ema = values.Take(period).Average();

            for (int i = period; i < values.Count; i++)
            {
                ema = ((values[i] - ema) * multiplier) + ema;
            }

            return ema;
        }

        /// <summary>
        /// Mode 1 needs a bullish trend; mode 2 allows longs unless the trend is bearish.
        /// </summary>
        private bool IsLongAllowedByTrendFilter()
        {
            switch (_trendFilterMode)
            {
                case 1: return _trendDirection == TrendDirection.Bullish;
                case 2: return _trendDirection != TrendDirection.Bearish;
                default: return true;
            }
        }

        /// <summary>
        /// Mode 1 needs a bearish trend; mode 2 allows shorts unless the trend is bullish.
        /// </summary>
        private bool IsShortAllowedByTrendFilter()
        {
            switch (_trendFilterMode)
            {
                case 1: return _trendDirection == TrendDirection.Bearish;
                case 2: return _trendDirection != TrendDirection.Bullish;
                default: return true;
            }
        }

        private bool ShouldSkipDay(List<MarketData> hist)
        {
            if (_filterCode == 0) return false;
            if (_filterCode < 0)
            {
                // Sunday maps to 7, so -1 to -7 mean Monday through Sunday; e.g. -5 skips Fridays.
                int dow = (int)hist.Last().DateTime.DayOfWeek;
                if (dow == 0) dow = 7;
                return dow == Math.Abs(_filterCode);
            }

            var first = hist[_sessionFirstIdx];
            switch (_filterCode)
            {
                case 1:
                    // Example: levels 100 and 105 give a delta of 5, and an open of 104.6 lies
                    // within 0.5 of resistance, so the day is skipped.
                    return Math.Min(Math.Abs(first.Open - _s0), Math.Abs(first.Open - _r0)) < 0.1 * _delta;
                case 2:
                    return ComputeAdx(hist) > 25;
                case 3:
                    return _delta < 0.6 * ComputeAtr(hist);
                case 4:
                    return YesterdayTrueRange(hist) > 1.8 * ComputeAtr(hist);
                default:
                    return false;
            }
        }

        private bool CheckLongFilter(int i) => true;
        private bool CheckShortFilter(int i) => true;

        /// <summary>
        /// ADX over 14 periods on the series from ApplyCompression with 30; it is 0 when no value
        /// exists yet.
        /// </summary>
        private double ComputeAdx(List<MarketData> hist)
        {
            var quotes = _mdSvc.ApplyCompression(hist, 30).ToQuote();
            var adx = Skender.Stock.Indicators.Indicator.GetAdx(quotes, 14)
                .LastOrDefault(r => r.Adx.HasValue)?.Adx;
            return adx ?? 0.0;
        }

        /// <summary>
        /// ATR over 20 periods on the series from ApplyCompression with 0; it is 0 when no value
        /// exists yet.
        /// </summary>
        private double ComputeAtr(List<MarketData> hist)
        {
            var quotes = _mdSvc.ApplyCompression(hist, 0).ToQuote();
            var atr = Skender.Stock.Indicators.Indicator.GetAtr(quotes, 20)
                .LastOrDefault(r => r.Atr.HasValue)?.Atr;
            return atr ?? 0.0;
        }

        /// <summary>
        /// True range of the second-to-last bar against the close of the third-to-last; fewer than
        /// three bars give 0.
        /// </summary>
        private double YesterdayTrueRange(List<MarketData> hist)
        {
            var bars = _mdSvc.ApplyCompression(hist, 0);
            if (bars.Count < 3)
                return 0;

            var today = bars[bars.Count - 2];
            var yesterday = bars[bars.Count - 3];

            return Math.Max(
                today.High - today.Low,
                Math.Max(Math.Abs(today.High - yesterday.Close), Math.Abs(today.Low - yesterday.Close))
            );
        }

        /// <summary>
        /// Uses the last four days in the cache, all of them before the session; fewer than four
        /// give (0, 0) and so a delta of 0.
        /// </summary>
        private (double S0, double R0) GetDailyMagicLevels(DateTime today)
        {
            if (_dailyBarsCache == null || _dailyBarsCache.Count < 4)
                return (0, 0);

            int prevIdx = _dailyBarsCache.Count - 1;

            var today_bar = _dailyBarsCache[prevIdx];
            var yesterday_bar = _dailyBarsCache[prevIdx - 1];
            var dayBefore_bar = _dailyBarsCache[prevIdx - 2];
            var threeDaysBefore_bar = _dailyBarsCache[prevIdx - 3];

            double nR = today_bar.High - ((yesterday_bar.High - today_bar.Low) +
                                          (dayBefore_bar.High - yesterday_bar.Low) +
                                          (threeDaysBefore_bar.High - dayBefore_bar.Low)) / 3.0;

            double nS = today_bar.Low - ((yesterday_bar.Low - today_bar.Low) +
                                        (dayBefore_bar.Low - yesterday_bar.Low) +
                                        (threeDaysBefore_bar.Low - dayBefore_bar.Low)) / 3.0;

            // Classic floor pivot from the latest cached day: e.g. high 110, low 100 and close 105
            // give PP 105, R1 110 and S1 100.
            double PP = (today_bar.High + today_bar.Low + today_bar.Close) / 3.0;
            double R1 = 2 * PP - today_bar.Low;
            double S1 = 2 * PP - today_bar.High;

            // Support is the plain average of nR, nS, the latest low and S1.
            double mS0 = (nR + nS + today_bar.Low + S1) / 4.0;

            double fR0 = today_bar.Low + ((today_bar.High - yesterday_bar.Low) +
                                          (yesterday_bar.High - dayBefore_bar.Low) +
                                          (dayBefore_bar.High - threeDaysBefore_bar.Low)) / 3.0;

            double fS0 = today_bar.High + ((today_bar.High - yesterday_bar.High) +
                                          (yesterday_bar.High - dayBefore_bar.High) +
                                          (dayBefore_bar.High - threeDaysBefore_bar.High)) / 3.0;

            // Resistance is the plain average of fR0, fS0, the latest high and R1.
            double mR0 = (fR0 + fS0 + today_bar.High + R1) / 4.0;

            return (mS0, mR0);
        }

        /// <summary>
        /// The stop depends only on the band edge and delta; e.g. a band low of 100, a delta of 5
        /// and stopPct 0.5 give a long stop at 97.5.
        /// </summary>
        private void SetStop(double entry, bool isLong)
        {
            if (isLong)
            {
                _currentStop = _bandLow - _stopPct * _delta;
            }
            else
            {
                _currentStop = _bandHigh + _stopPct * _delta;
            }
        }

        /// <summary>
        /// Clears per-session state only; the adaptive window, switch count, SQN history and daily
        /// cache are kept. The MinValue date makes the next bar start a new session.
        /// </summary>
        private void ResetSession()
        {
            _sessionDate = DateTime.MinValue;
            _s0 = _r0 = _delta = 0;
            _bandLow = _bandHigh = 0;
            _morningLow = double.MaxValue;
            _morningHigh = double.MinValue;
            _anchorChosen = false;
            _setupType = SetupType.None;
            _trendDirection = TrendDirection.Neutral;
            _tradeDone = false;
            _skipToday = false;
            _skipReason = "";
            _sessionFirstIdx = -1;
            _currentStop = 0;
            _pendingTradeWasReversed = false;
        }

        /// <summary>
        /// All trading goes through GenerateSignals, so these hooks never signal.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    }

}
