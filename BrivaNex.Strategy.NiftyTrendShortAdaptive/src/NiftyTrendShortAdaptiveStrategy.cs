/*
 * An intraday strategy that only sells short. It measures each day's opening range, scores how
 * bearish the day looks, and signals a short when price breaks below the range low on a day whose
 * score clears an adaptive threshold. For each new date, PerformMLOptimization picks that
 * threshold. It replays recent completed days through SimulateThreshold and SimulateDayTrade for
 * nine candidate thresholds, and it can widen the stop multiple when the winner's results are
 * strong. GenerateSignals runs once per bar and keeps all per-day state in fields, so bars must
 * arrive in time order. After a short fills, it manages a stop and a session-end exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.Backtest;

namespace BrivaNex.Strategy.NiftyTrendShortAdaptive
{
    public class NiftyTrendShortAdaptiveStrategy : StrategyBase
    {
        /// <summary>
        /// Time parameters are stored as time-of-day spans, converted from HHMM integers in the
        /// constructor.
        /// </summary>
        private readonly TimeSpan _orStartTime;
        private readonly TimeSpan _orEndTime;
        private readonly int _atrLength;
        /// <summary>
        /// Stop distance in ATR multiples. The live stop starts at this value and
        /// PerformMLOptimization may raise it by 0.25 or 0.5.
        /// </summary>
        private readonly double _stopAtrFloor;
        private readonly TimeSpan _sessionEndTime;
        private readonly int _lookbackDays;
        private readonly int _numContracts;
        /// <summary>
        /// Inclusive bounds of the score skip range. When both are zero or below,
        /// IsScoreInSkipRange never skips a score.
        /// </summary>
        private readonly int _skipScoreLow;
        private readonly int _skipScoreHigh;
        /// <summary>
        /// Weekday code from 1 to 7, mapped by GetAvoidDay. Any other value disables the weekday
        /// filter.
        /// </summary>
        private readonly int _avoidDayOfWeek;

        /// <summary>
        /// Results of the latest optimization. _mlCalculatedForDate stops the optimization from
        /// running twice for the same date.
        /// </summary>
        private DateTime _mlCalculatedForDate = DateTime.MinValue;
        private int _optimalThreshold = 65;
        private double _effectiveStopAtr;
        private double _confidence = 0.5;
        private int _mlTrades = 0;
        private int _mlWins = 0;
        private double _mlProfitFactor;

        /// <summary>
        /// Per-day opening-range state, reset in the new-day branch of GenerateSignals. _orLow
        /// starts at double.MaxValue so the first range bar's low always replaces it.
        /// </summary>
        private DateTime _currentDate;
        private double _orHigh;
        private double _orLow;
        private double _orClose;
        private bool _orComplete;

        /// <summary>
        /// Despite its name, this is the average true range of the last ATRLength bars of history,
        /// whatever their interval, taken when a new day starts.
        /// </summary>
        private double _dailyATR;
        private double _prevClose;

        private int _bearishScore;
        private bool _isSignalDay;

        /// <summary>
        /// Entry lifecycle. _entrySignaled is set when the short signal is issued, and
        /// _entryExecuted once a later call sees an open short. Only at that point is _stopLoss
        /// computed, from the fill price.
        /// </summary>
        private bool _entrySignaled;
        private bool _entryExecuted;
        private DateTime _entryExecutionBar = DateTime.MinValue;
        private double _actualEntryPrice;
        private double _stopLoss;

        public NiftyTrendShortAdaptiveStrategy(int ORStartTime, int OREndTime, int ATRLength,
            double StopATRFloor, int SessionEndTime, int LookbackDays, int NumContracts,
            int SkipScoreLow, int SkipScoreHigh, int AvoidDayOfWeek)
        {
            // Splits HHMM into hours and minutes: 920 gives 920/100 = 9 hours plus 920%100 = 20
            // minutes, so 9:20. The value is not range-checked, so 975 becomes 9h75m, which is
            // 10:15.
            _orStartTime = TimeSpan.FromHours(ORStartTime / 100) + TimeSpan.FromMinutes(ORStartTime % 100);
            _orEndTime = TimeSpan.FromHours(OREndTime / 100) + TimeSpan.FromMinutes(OREndTime % 100);
            _atrLength = ATRLength;
            _stopAtrFloor = StopATRFloor;
            _sessionEndTime = TimeSpan.FromHours(SessionEndTime / 100) + TimeSpan.FromMinutes(SessionEndTime % 100);
            _lookbackDays = LookbackDays;
            _numContracts = NumContracts;
            _skipScoreLow = SkipScoreLow;
            _skipScoreHigh = SkipScoreHigh;
            _avoidDayOfWeek = AvoidDayOfWeek;
            // Until the first optimization runs, the live stop uses the floor multiple.
            _effectiveStopAtr = _stopAtrFloor;
        }

        /// <summary>
        /// Returns ATRLength + 5 and never less than 1. With the default length of 14 this is 19.
        /// </summary>
        public override int LSB => Math.Max(1, _atrLength + 5);

        public override bool EntryAtClose => false;

        public override bool ExitAtClose => false;

        /// <summary>
        /// Both initialization paths clear only the per-day state. Optimization results and
        /// _mlCalculatedForDate are left as they were.
        /// </summary>
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            ResetDailyState();
        }

        [Obsolete("Using obsolete Initialize")]
        public override void Initialize(List<MarketData> fullData)
        {
            ResetDailyState();
        }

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
        }

        /// <summary>
        /// Maps 1 to Monday through 7 to Sunday. Any other value gives null, so no day is avoided.
        /// </summary>
        private DayOfWeek? GetAvoidDay()
        {
            return _avoidDayOfWeek switch
            {
                1 => DayOfWeek.Monday,
                2 => DayOfWeek.Tuesday,
                3 => DayOfWeek.Wednesday,
                4 => DayOfWeek.Thursday,
                5 => DayOfWeek.Friday,
                6 => DayOfWeek.Saturday,
                7 => DayOfWeek.Sunday,
                _ => null
            };
        }

        /// <summary>
        /// The range is inclusive. It is disabled only when both bounds are zero or below, so Low =
        /// 0 with High = 40 skips scores 0 through 40.
        /// </summary>
        private bool IsScoreInSkipRange(int score)
        {
            if (_skipScoreLow <= 0 && _skipScoreHigh <= 0)
                return false;
            return score >= _skipScoreLow && score <= _skipScoreHigh;
        }

        private bool ShouldAvoidDay(DayOfWeek dow)
        {
            DayOfWeek? avoidDay = GetAvoidDay();
            return avoidDay.HasValue && dow == avoidDay.Value;
        }

        private TimeSpan GetBarTime(MarketData bar)
        {
            return bar.DateTime.TimeOfDay;
        }

        /// <summary>
        /// With no previous bar, the current bar always starts a new day.
        /// </summary>
        private bool IsNewDay(MarketData currentBar, MarketData previousBar)
        {
            if (previousBar == null) return true;
            return currentBar.DateTime.Date != previousBar.DateTime.Date;
        }

        /// <summary>
        /// Adds four component scores. For example, an opening range that closes 25% of the way up
        /// scores 40, a gap of -0.15 ATR adds 15, a range of 0.6 ATR adds 10, and a Tuesday adds
        /// 15, for a total of 80. The component maxima sum to exactly 100.
        /// </summary>
        private int CalculateBearishScore(double orClosePct, double gapPctATR, double orRangeATR, DayOfWeek dow)
        {
            // A close near the range low scores highest. A close above the midpoint of the range
            // scores 0.
            int s1 = 0;
            if (orClosePct <= 0.2) s1 = 50;
            else if (orClosePct <= 0.3) s1 = 40;
            else if (orClosePct <= 0.4) s1 = 25;
            else if (orClosePct <= 0.5) s1 = 10;

            // Gaps down score more. A gap up of 0.1 ATR or more scores 0.
            int s2 = 0;
            if (gapPctATR < -0.2) s2 = 20;
            else if (gapPctATR < -0.1) s2 = 15;
            else if (gapPctATR < 0) s2 = 10;
            else if (gapPctATR < 0.1) s2 = 5;

            int s3 = 0;
            // A wider opening range relative to ATR scores more. A range of 0.4 ATR or less scores
            // 0.
            if (orRangeATR > 0.7) s3 = 15;
            else if (orRangeATR > 0.5) s3 = 10;
            else if (orRangeATR > 0.4) s3 = 5;

            int s4 = 0;
            if (dow == DayOfWeek.Tuesday) s4 = 15;
            else if (dow == DayOfWeek.Thursday) s4 = 10;

            return Math.Min(s1 + s2 + s3 + s4, 100);
        }

        /// <summary>
        /// Simple average of true range over the period bars ending at currentIndex, inclusive. It
        /// returns 0 when fewer than period bars precede the index or the index is out of range,
        /// which includes the -1 that FindIndex returns when nothing matches. Example: with period
        /// 3 and true ranges of 10, 12 and 8, the result is 10.
        /// </summary>
        private double CalculateATR(List<MarketData> history, int currentIndex, int period)
        {
            if (currentIndex < period || currentIndex >= history.Count)
                return 0;

            double sumTR = 0;
            for (int i = 0; i < period; i++)
            {
                int idx = currentIndex - i;
                if (idx < 0) break;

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
                    // True range is the largest of the bar's own range and the distances from the
                    // previous close to its high and to its low.
                    tr = Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
                }
                sumTR += tr;
            }
            return sumTR / period;
        }

        /// <summary>
        /// Defaults are set first, so any early return leaves threshold 65, the floor stop
        /// multiple, confidence 0.5 and profit factor 1.0 in place.
        /// </summary>
        private void PerformMLOptimization(List<MarketData> history, DateTime today)
        {
            _mlCalculatedForDate = today;
            _optimalThreshold = 65;
            _effectiveStopAtr = _stopAtrFloor;
            _confidence = 0.5;
            _mlTrades = 0;
            _mlWins = 0;
            _mlProfitFactor = 1.0;

            // Needs at least ATRLength + 100 bars and LookbackDays + 5 completed days. With the
            // defaults that is 114 bars and 35 days.
            if (history == null || history.Count < _atrLength + 100)
                return;

            // Keeps only bars dated before today, so the replay never sees the current day.
            var days = history.Where(b => b.DateTime.Date < today)
                .GroupBy(b => b.DateTime.Date)
                .OrderBy(g => g.Key)
                .ToList();

            if (days.Count < _lookbackDays + 5)
                return;

            int totalDays = days.Count;
            // Takes the most recent LookbackDays days. For example, 40 days with a lookback of 30
            // gives days 10 through 39.
            int startIdx = Math.Max(0, totalDays - _lookbackDays);
            var analysisDays = days.Skip(startIdx).Take(_lookbackDays).ToList();

            var results = new List<ThresholdResult>();
            // Every threshold is replayed independently over the same analysis days.
            int[] testThresholds = { 10, 20, 30, 40, 50, 60, 70, 80, 90 };

            foreach (int threshold in testThresholds)
            {
                var result = SimulateThreshold(history, analysisDays, threshold);
                results.Add(result);
            }

            // Thresholds with fewer than three trades are discarded. If none remain, the threshold
            // with the most trades is adopted, but only if it traded at all, and confidence and
            // the stop multiple stay at their defaults.
            var valid = results.Where(r => r.Trades >= 3).ToList();
            if (valid.Count == 0)
            {
                var fallback = results.OrderByDescending(r => r.Trades).FirstOrDefault();
                if (fallback.Trades > 0)
                {
                    _optimalThreshold = fallback.Threshold;
                    _mlTrades = fallback.Trades;
                    _mlWins = fallback.Wins;
                    _mlProfitFactor = fallback.ProfitFactor;
                }
                return;
            }

            // Picks the highest profit factor. Ties go to the lower threshold because LINQ
            // ordering is stable and the list was built in ascending order.
            var best = valid.OrderByDescending(r => r.ProfitFactor).First();
            _optimalThreshold = best.Threshold;
            _mlTrades = best.Trades;
            _mlWins = best.Wins;
            _mlProfitFactor = best.ProfitFactor;

            // Blends win rate (weight 0.6) with profit factor capped at 2 (weight 0.4). Example: 6
            // wins in 10 trades with PF 1.5 gives 0.6*0.6 + 0.75*0.4 = 0.66. That is at least 0.6,
            // so the stop widens to floor + 0.5 ATR.
            double winRate = _mlTrades > 0 ? (double)_mlWins / _mlTrades : 0;
            double pfFactor = Math.Min(_mlProfitFactor / 2.0, 1.0);
            _confidence = winRate * 0.6 + pfFactor * 0.4;

            if (_confidence >= 0.6)
                _effectiveStopAtr = _stopAtrFloor + 0.5;
            else if (_confidence <= 0.35)
                _effectiveStopAtr = _stopAtrFloor;
            else
                _effectiveStopAtr = _stopAtrFloor + 0.25;
        }

        /// <summary>
        /// Replays each analysis day at one threshold and tallies trades, wins and P&amp;L. The
        /// previous close comes from the prior analysis day's last bar or, for the first day, from
        /// the last bar in the full history before that date.
        /// </summary>
        private ThresholdResult SimulateThreshold(List<MarketData> fullHistory, List<IGrouping<DateTime, MarketData>> analysisDays, int threshold)
        {
            var result = new ThresholdResult { Threshold = threshold, Trades = 0, Wins = 0, TotalPnL = 0, ProfitFactor = 1.0 };

            double grossWin = 0;
            double grossLoss = 0;

            for (int i = 0; i < analysisDays.Count; i++)
            {
                var dayBars = analysisDays[i].OrderBy(b => b.DateTime).ToList();
                // Days with fewer than 10 bars are left out of the tally.
                if (dayBars.Count < 10)
                    continue;

                var firstBar = dayBars[0];

                double prevClose = 0;
                if (i > 0)
                {
                    var prevDay = analysisDays[i - 1].OrderBy(b => b.DateTime).ToList();
                    prevClose = prevDay.Last().Close;
                }
                else
                {
                    var lastHistBar = fullHistory.Where(b => b.DateTime.Date < firstBar.DateTime.Date)
                        .OrderBy(b => b.DateTime).LastOrDefault();
                    if (lastHistBar != null)
                        prevClose = lastHistBar.Close;
                }

                // ATR is averaged over the bars ending at the day's first bar. If that date is not
                // found, FindIndex gives -1, the ATR is 0, and the day is skipped.
                int histIdx = fullHistory.FindIndex(b => b.DateTime.Date == firstBar.DateTime.Date);
                double dailyATR = CalculateATR(fullHistory, histIdx, _atrLength);
                if (dailyATR <= 0) continue;

                double? pnl = SimulateDayTrade(dayBars, prevClose, dailyATR, threshold);
                if (pnl.HasValue)
                {
                    result.Trades++;
                    result.TotalPnL += pnl.Value;

                    if (pnl.Value > 0)
                    {
                        result.Wins++;
                        grossWin += pnl.Value;
                    }
                    else
                    {
                        grossLoss += Math.Abs(pnl.Value);
                    }
                }
            }

            // Profit factor is gross wins over gross losses; for example, 30 won and 20 lost gives
            // 1.5. With no losses it is 2.0 if anything was won, otherwise 0.0. A zero-P&L trade
            // counts as a non-win.
            result.ProfitFactor = grossLoss > 0 ? grossWin / grossLoss : (grossWin > 0 ? 2.0 : 0.0);
            return result;
        }

        /// <summary>
        /// Returns the short's P&amp;L in price points (entry minus exit), or null when no trade
        /// happens. The stop here always uses the floor multiple, not the adaptive
        /// _effectiveStopAtr.
        /// </summary>
        private double? SimulateDayTrade(List<MarketData> dayBars, double prevClose, double atr, int threshold)
        {
            var date = dayBars[0].DateTime;
            var dow = date.DayOfWeek;

            if (ShouldAvoidDay(dow))
                return null;

            double orHigh = 0;
            double orLow = double.MaxValue;
            double orClose = 0;
            bool orComplete = false;
            bool entrySignaled = false;
            double entryPrice = 0;
            double stopLoss = 0;
            DateTime entryBarTime = DateTime.MinValue;

            foreach (var bar in dayBars)
            {
                date = bar.DateTime;
                var t = date.TimeOfDay;

                // Both bounds are inclusive, so a bar stamped exactly at the end time is part of
                // the range and also finalizes it.
                if (t >= _orStartTime && t <= _orEndTime)
                {
                    if (bar.High > orHigh) orHigh = bar.High;
                    if (bar.Low < orLow) orLow = bar.Low;
                }

                // The first bar at or after the end time finalizes the range and applies the
                // score, threshold and skip filters. A zero range, or no bars inside the window,
                // makes orRange zero or negative and ends the day with no trade.
                if (t >= _orEndTime && !orComplete)
                {
                    orClose = bar.Close;
                    orComplete = true;

                    double orRange = orHigh - orLow;
                    if (orRange <= 0) return null;

                    double orClosePercent = (orClose - orLow) / orRange;
                    double orOpen = dayBars.First().Open;

                    // The gap is measured from the day's first bar open, not from the
                    // opening-range start.
                    double gapPctATR = atr > 0 ? (orOpen - prevClose) / atr : 0;
                    double orRangeATR = atr > 0 ? orRange / atr : 0;

                    int score = CalculateBearishScore(orClosePercent, gapPctATR, orRangeATR, dow);

                    if (score < threshold)
                        return null;

                    if (IsScoreInSkipRange(score))
                        return null;
                }

                // Entry triggers on the first bar after the range whose low pierces the range low.
                // The simulated fill is that bar's close, whereas live signals request _orLow.
                if (orComplete && !entrySignaled && t > _orEndTime && t < _sessionEndTime && bar.Low < orLow)
                {
                    entryPrice = bar.Close;
                    stopLoss = entryPrice + _stopAtrFloor * atr;
                    entrySignaled = true;
                    entryBarTime = bar.DateTime;
                }

                // Exits are checked only from the bar after entry. A stop hit exits at the stop
                // price: with entry 100, ATR 20 and floor 1.5, the stop is 130 and the P&L is -30.
                // Reaching session end exits at that bar's close.
                if (entrySignaled && bar.DateTime > entryBarTime)
                {
                    if (bar.High >= stopLoss)
                        return entryPrice - stopLoss;

                    if (t >= _sessionEndTime)
                        return entryPrice - bar.Close;
                }
            }

            // If the day's bars end before session end, the trade closes at the last bar's close.
            if (entrySignaled)
            {
                var lastBar = dayBars.Last();
                return entryPrice - lastBar.Close;
            }

            return null;
        }

        /// <summary>
        /// Treats the last element of history as the current bar. Each call runs in order: new-day
        /// reset, range tracking, range finalization and scoring, fill detection, entry, then
        /// exits.
        /// </summary>
        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            var signals = new SignalPacket();
            int currentIndex = history.Count - 1;
            if (currentIndex < _atrLength) return signals;

            MarketData previousBar = currentIndex > 0 ? history[currentIndex - 1] : null;
            TimeSpan barTime = GetBarTime(currentBar);

            // On the first bar of a date, any short still open is closed with an EOD reason and
            // all range and entry state is cleared. The previous bar's close becomes the prior
            // close, ATR is recomputed, and the optimization runs if it has not yet run for this
            // date.
            if (IsNewDay(currentBar, previousBar))
            {
                _currentDate = currentBar.DateTime.Date;
                _orHigh = 0;
                _orLow = double.MaxValue;
                _orClose = 0;
                _orComplete = false;
                _isSignalDay = false;

                if (openTrade != null && openTrade.PositionType == PositionType.Short)
                {
                    signals.ShortExit = true;
                    signals.ShortExitReason = "EOD exit";
                }

                _entrySignaled = false;
                _entryExecuted = false;
                _entryExecutionBar = DateTime.MinValue;
                _actualEntryPrice = 0;
                _stopLoss = 0;

                if (previousBar != null)
                    _prevClose = previousBar.Close;

                _dailyATR = CalculateATR(history, currentIndex, _atrLength);

                if (_mlCalculatedForDate != _currentDate)
                {
                    PerformMLOptimization(history, _currentDate);
                }
            }

            if (barTime >= _orStartTime && barTime <= _orEndTime)
            {
                if (currentBar.High > _orHigh) _orHigh = currentBar.High;
                if (currentBar.Low < _orLow) _orLow = currentBar.Low;
            }

            if (barTime >= _orEndTime && !_orComplete)
            {
                _orClose = currentBar.Close;
                _orComplete = true;

                double orRange = _orHigh - _orLow;
                // A zero range treats the close as mid-range (0.5), which scores 10. The
                // simulation instead skips such days.
                double orClosePercent = orRange > 0 ? (_orClose - _orLow) / orRange : 0.5;
                // The day's open is the first bar in history with the current date, falling back
                // to the current bar's open.
                double dailyOpen = history.FirstOrDefault(b => b.DateTime.Date == _currentDate)?.Open ?? currentBar.Open;
                double gapPctATR = _dailyATR > 0 ? (dailyOpen - _prevClose) / _dailyATR : 0;
                double orRangeATR = _dailyATR > 0 ? orRange / _dailyATR : 0;
                var dow = currentBar.DateTime.DayOfWeek;

                _bearishScore = CalculateBearishScore(orClosePercent, gapPctATR, orRangeATR, dow);

                bool avoidDay = ShouldAvoidDay(dow);
                bool skipScore = IsScoreInSkipRange(_bearishScore);

                // A signal day needs a score at or above the optimized threshold, and must be
                // neither the avoided weekday nor in the skip range.
                _isSignalDay = _bearishScore >= _optimalThreshold && !avoidDay && !skipScore;
            }

            // The first call that finds an open short after a signal records the fill and sets the
            // stop from the actual entry price with the adaptive multiple. Example: fill 22000,
            // ATR 20, multiple 2.0 gives a stop of 22040.
            if (_entrySignaled && !_entryExecuted && openTrade != null && openTrade.PositionType == PositionType.Short)
            {
                _entryExecuted = true;
                _entryExecutionBar = currentBar.DateTime;
                _actualEntryPrice = openTrade.EntryPrice;
                _stopLoss = _actualEntryPrice + _effectiveStopAtr * _dailyATR;
            }

            // At most one entry per day, only while flat, strictly between the range end and
            // session end. The order asks for a price of _orLow.
            if (_orComplete && _isSignalDay && !_entrySignaled && !_entryExecuted && openTrade == null &&
                barTime > _orEndTime && barTime < _sessionEndTime)
            {
                if (currentBar.Low < _orLow)
                {
                    _entrySignaled = true;
                    signals.ShortEntry = true;
                    signals.ShortEntryPrice = _orLow;
                    signals.ShortEntryReason = $"ML: Score={_bearishScore}, Thresh={_optimalThreshold}, Conf={_confidence:F2}, PF={_mlProfitFactor:F2}";
                }
            }

            if (openTrade != null && openTrade.PositionType == PositionType.Short && _entryExecuted)
            {
                // The stop is not tested on the bar where the fill was recorded. A stop exit
                // returns at once, so the session-end exit cannot also fire on that bar.
                if (currentBar.DateTime != _entryExecutionBar && currentBar.High >= _stopLoss)
                {
                    signals.ShortExit = true;
                    signals.ShortExitPrice = _stopLoss;
                    signals.ShortExitReason = "Stop loss";
                    return signals;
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
        /// Gives the engine the stop level once a short is executed. Before that _stopLoss is 0, so
        /// null is returned.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            if (pos == PositionType.Short && _stopLoss > 0)
                return _stopLoss;

            return null;
        }

        /// <summary>
        /// All four boolean hooks return false, so trading goes only through GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;

        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;

        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// The parameter names match the constructor's parameter names. The default AvoidDayOfWeek
        /// of 1 skips Mondays unless it is changed.
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            return new StrategyDefinition
            {
                StrategyKey = "nifty_trend_short_ml",
                DisplayName = "Nifty Trend Short (ML Adaptive)",
                Description = "ML-powered short strategy. Tests thresholds 10-90 on recent history, picks optimal. Supports skip score range and avoid day filters. Entry reason shows: Score, Threshold, Confidence, ProfitFactor.",
                StrategyClass = typeof(NiftyTrendShortAdaptiveStrategy),
                StrategyType = "Intraday",
                AvailableForScan = true,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter { Name = "ORStartTime", Label = "OR Start Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 920 },
                    new StrategyParameter { Name = "OREndTime", Label = "OR End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 935 },
                    new StrategyParameter { Name = "ATRLength", Label = "ATR Length", Type = ParameterType.Integer, DefaultValue = 14 },
                    new StrategyParameter { Name = "StopATRFloor", Label = "Stop ATR (Floor)", Type = ParameterType.Double, DefaultValue = 1.5 },
                    new StrategyParameter { Name = "SessionEndTime", Label = "Session End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 1525 },
                    new StrategyParameter { Name = "LookbackDays", Label = "ML Lookback Days", Type = ParameterType.Integer, DefaultValue = 30 },
                    new StrategyParameter { Name = "NumContracts", Label = "Number of Contracts", Type = ParameterType.Integer, DefaultValue = 1 },
                    new StrategyParameter { Name = "SkipScoreLow", Label = "Skip Score Low (0=disabled)", Type = ParameterType.Integer, DefaultValue = 0 },
                    new StrategyParameter { Name = "SkipScoreHigh", Label = "Skip Score High (0=disabled)", Type = ParameterType.Integer, DefaultValue = 0 },
                    new StrategyParameter { Name = "AvoidDayOfWeek", Label = "Avoid Day (1=Mon..5=Fri, -1=none)", Type = ParameterType.Integer, DefaultValue = 1 }
                }
            };
        }

        /// <summary>
        /// Per-threshold tally from SimulateThreshold. Selection reads only Trades and
        /// ProfitFactor, along with Wins for confidence.
        /// </summary>
        private struct ThresholdResult
        {
            public int Threshold;
            public int Trades;
            public int Wins;
            public double TotalPnL;
            public double ProfitFactor;
        }
    }
}
