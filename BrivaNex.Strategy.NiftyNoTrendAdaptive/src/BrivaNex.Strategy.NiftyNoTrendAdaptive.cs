/*
 * Runs an intraday opening-range strategy that trades only on days when neither the bullish nor
 * the bearish score of the opening range is strong. The host calls GenerateSignals once per bar.
 * On the first bar of each date it resets the day fields, measures ATR, closes any carried
 * position and, once per date, runs PerformMLOptimization. That method replays recent prior days
 * through SimulateThreshold and SimulateDayTrade for six candidate thresholds and stores the
 * chosen threshold, a confidence value and the live stop width. After the opening range closes,
 * the live path scores it, enters at the configured time on the side of the range midpoint, then
 * anchors a stop on the reported fill price and exits on that stop or at session end.
 */
namespace BrivaNex.Strategy.NiftyNoTrendAdaptive;

using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.Models;

// Nifty No-Trend Adaptive Strategy
// ML-powered no-trend strategy with LSB filter (long/short/both)
public class NiftyNoTrendAdaptiveStrategy : StrategyBase
{
    /// <summary>
    /// Session times arrive as HHMM integers and are converted to time-of-day spans in the
    /// constructor.
    /// </summary>
    private readonly TimeSpan _orStartTime;
    private readonly TimeSpan _orEndTime;
    private readonly TimeSpan _entryTime;
    private readonly int _atrLength;
    private readonly double _stopAtrFloor;
    private readonly TimeSpan _sessionEndTime;
    /// <summary>
    /// Number of most recent prior calendar days replayed by the optimizer.
    /// </summary>
    private readonly int _lookbackDays;
    private readonly int _numContracts;
    /// <summary>
    /// Inclusive band of max scores to refuse; both bounds at or below zero turn the band off.
    /// </summary>
    private readonly int _skipScoreLow;
    private readonly int _skipScoreHigh;
    /// <summary>
    /// 1 through 7 map to Monday through Sunday in GetAvoidDay; any other value avoids no day.
    /// </summary>
    private readonly int _avoidDayOfWeek;
    /// <summary>
    /// Side filter read by DetermineDirection: -1 blocks longs, 1 blocks shorts, any other value
    /// allows both.
    /// </summary>
    private readonly int _lsb;

    // ML optimization state (calculated at day start)
    private DateTime _mlCalculatedForDate;
    /// <summary>
    /// A day trades only when its larger score is strictly below this value; it is reset to 60 at
    /// every optimization before any result can replace it.
    /// </summary>
    private int _optimalMaxThreshold;
    /// <summary>
    /// Stop distance in ATR multiples for live trades: the floor plus 0, 0.25 or 0.5 depending on
    /// confidence.
    /// </summary>
    private double _effectiveStopAtr;
    /// <summary>
    /// Blend of the chosen candidate's win rate (weight 0.6) and its capped profit factor (weight
    /// 0.4), in the range 0 to 1.
    /// </summary>
    private double _confidence;
    private int _mlTrades;
    private int _mlWins;
    private double _mlProfitFactor;

    // Day-level state
    private DateTime _currentDate;
    /// <summary>
    /// The high starts at 0 and the low at double.MaxValue, so the first opening-range bar replaces
    /// both.
    /// </summary>
    private double _orHigh;
    private double _orLow;
    private double _orClose;
    private double _orMid;
    private bool _orComplete;
    /// <summary>
    /// Average true range over the last ATR-length bars of the list, taken on the first bar of the
    /// day.
    /// </summary>
    private double _dailyATR;
    private double _prevClose;
    private int _bullishScore;
    private int _bearishScore;
    private int _maxScore;
    /// <summary>
    /// True once the range is scored and the day passed the threshold, avoid-day and skip-band
    /// checks.
    /// </summary>
    private bool _isSignalDay;
    /// <summary>
    /// 1 for long, -1 for short, 0 while no side is chosen.
    /// </summary>
    private int _tradeDirection;
    /// <summary>
    /// Set when an entry signal is emitted, or when the side filter blocks the day, so entry is
    /// attempted at most once per day.
    /// </summary>
    private bool _entrySignaled;
    /// <summary>
    /// Set only when the host reports an open trade on the signalled side; stop tracking depends on
    /// it.
    /// </summary>
    private bool _entryExecuted;
    /// <summary>
    /// The stop is not tested on this bar, so a fill is not stopped out by the bar it happened on.
    /// </summary>
    private DateTime _entryExecutionBar;
    private double _actualEntryPrice;
    private double _stopLoss;

    public NiftyNoTrendAdaptiveStrategy(
        int ORStartTime,
        int OREndTime,
        int EntryTime,
        int ATRLength,
        double StopATRFloor,
        int SessionEndTime,
        int LookbackDays,
        int NumContracts,
        int SkipScoreLow,
        int SkipScoreHigh,
        int AvoidDayOfWeek,
        int LSBFilter)
    {
        // Example: 935 gives 9 hours plus 35 minutes, that is 09:35; 1525 gives 15:25.
        _orStartTime = TimeSpan.FromHours(ORStartTime / 100) + TimeSpan.FromMinutes(ORStartTime % 100);
        _orEndTime = TimeSpan.FromHours(OREndTime / 100) + TimeSpan.FromMinutes(OREndTime % 100);
        _entryTime = TimeSpan.FromHours(EntryTime / 100) + TimeSpan.FromMinutes(EntryTime % 100);
        _atrLength = ATRLength;
        _stopAtrFloor = StopATRFloor;
        _sessionEndTime = TimeSpan.FromHours(SessionEndTime / 100) + TimeSpan.FromMinutes(SessionEndTime % 100);
        _lookbackDays = LookbackDays;
        _numContracts = NumContracts;
        _skipScoreLow = SkipScoreLow;
        _skipScoreHigh = SkipScoreHigh;
        _avoidDayOfWeek = AvoidDayOfWeek;
        _lsb = LSBFilter;

        // Initialize ML state
        _mlCalculatedForDate = DateTime.MinValue;
        // These match the defaults PerformMLOptimization falls back to, so the first day before
        // optimization behaves the same.
        _optimalMaxThreshold = 60;
        _effectiveStopAtr = _stopAtrFloor;
        _confidence = 0.5;
    }

    /// <summary>
    /// Equals ATR length plus 5 and is at least 1; with the default length of 14 it is 19.
    /// </summary>
    public override int LSB => Math.Max(1, _atrLength + 5);

    public override bool EntryAtClose => false;

    public override bool ExitAtClose => false;

    /// <summary>
    /// Only the day fields are cleared; the optimizer's cached date and results are left as they
    /// are.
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

    /// <summary>
    /// Puts every day-level field back to its neutral value; GenerateSignals repeats the same reset
    /// inline on each new date, apart from ATR, previous close and the scores.
    /// </summary>
    private void ResetDailyState()
    {
        _currentDate = DateTime.MinValue;
        _orHigh = 0;
        _orLow = double.MaxValue;
        _orClose = 0;
        _orMid = 0;
        _orComplete = false;
        _dailyATR = 0;
        _prevClose = 0;
        _bullishScore = 0;
        _bearishScore = 0;
        _maxScore = 0;
        _isSignalDay = false;
        _tradeDirection = 0;
        _entrySignaled = false;
        _entryExecuted = false;
        _entryExecutionBar = DateTime.MinValue;
        _actualEntryPrice = 0;
        _stopLoss = 0;
    }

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
    /// Both bounds are inclusive. For example, low 40 and high 50 reject max scores 40 through 50;
    /// low 0 and high 30 reject 0 through 30.
    /// </summary>
    private bool IsScoreInSkipRange(int score)
    {
        if (_skipScoreLow <= 0 && _skipScoreHigh <= 0) return false;
        return score >= _skipScoreLow && score <= _skipScoreHigh;
    }

    private bool ShouldAvoidDay(DayOfWeek dow)
    {
        var avoidDay = GetAvoidDay();
        return avoidDay.HasValue && dow == avoidDay.Value;
    }

    /// <summary>
    /// A price exactly at the midpoint counts as below it and yields short. For example, price
    /// 22010 with mid 22000 is long unless the filter is -1, which returns 0.
    /// </summary>
    private int DetermineDirection(double price, double orMid, int lsbFilter)
    {
        if (price > orMid)
        {
            return lsbFilter == -1 ? 0 : 1;
        }
        else
        {
            return lsbFilter == 1 ? 0 : -1;
        }
    }

    private TimeSpan GetBarTime(MarketData bar)
    {
        return bar.DateTime.TimeOfDay;
    }

    /// <summary>
    /// A missing previous bar counts as a new day, so the first bar seen starts a day.
    /// </summary>
    private bool IsNewDay(MarketData currentBar, MarketData? previousBar)
    {
        if (previousBar == null) return true;
        return currentBar.DateTime.Date != previousBar.DateTime.Date;
    }

    /// <summary>
    /// Adds four parts: close position in the range (up to 50), gap in ATRs (up to 20), range width
    /// in ATRs (up to 15) and weekday (up to 15). Example: close at 0.75 of the range gives 40, a
    /// gap of 0.15 gives 15, a range of 0.6 ATR gives 10 and Tuesday gives 15, for a total of 80.
    /// </summary>
    private int CalculateBullishScore(double orClosePct, double gapPctATR, double orRangeATR, DayOfWeek dow)
    {
        int score = 0;

        // OR Close Position
        if (orClosePct >= 0.80)
            score += 50;
        else if (orClosePct >= 0.70)
            score += 40;
        else if (orClosePct >= 0.60)
            score += 25;
        else if (orClosePct >= 0.50)
            score += 10;

        // Gap %
        int gapPoints;
        // Thresholds are strict, so a gap of exactly 0.20 earns 15, not 20; a gap of exactly 0
        // earns 5.
        if (gapPctATR > 0.20)
            gapPoints = 20;
        else if (gapPctATR > 0.10)
            gapPoints = 15;
        else if (gapPctATR > 0.0)
            gapPoints = 10;
        else if (gapPctATR > -0.10)
            gapPoints = 5;
        else
            gapPoints = 0;
        score += gapPoints;

        // OR Range
        int orRangePoints;
        if (orRangeATR > 0.7)
            orRangePoints = 15;
        else if (orRangeATR > 0.5)
            orRangePoints = 10;
        else if (orRangeATR > 0.4)
            orRangePoints = 5;
        else
            orRangePoints = 0;
        score += orRangePoints;

        // Day of Week
        int dowPoints;
        if (dow == DayOfWeek.Tuesday)
            dowPoints = 15;
        else if (dow == DayOfWeek.Thursday)
            dowPoints = 10;
        else
            dowPoints = 0;
        score += dowPoints;

        // The four maxima sum to exactly 100, so the cap only guards against the point tables
        // changing.
        return Math.Min(score, 100);
    }

    /// <summary>
    /// Mirrors the bullish score: a low close in the range and a gap down earn points, while range
    /// width and weekday points are identical. At a close of exactly 0.5 both scores get 10 from
    /// close position; a gap of 0.05 gives bullish 10 and bearish 5.
    /// </summary>
    private int CalculateBearishScore(double orClosePct, double gapPctATR, double orRangeATR, DayOfWeek dow)
    {
        int score = 0;

        // OR Close Position (inverted)
        if (orClosePct <= 0.20)
            score += 50;
        else if (orClosePct <= 0.30)
            score += 40;
        else if (orClosePct <= 0.40)
            score += 25;
        else if (orClosePct <= 0.50)
            score += 10;

        // Gap Down
        int gapPoints;
        if (gapPctATR < -0.20)
            gapPoints = 20;
        else if (gapPctATR < -0.10)
            gapPoints = 15;
        else if (gapPctATR < 0.0)
            gapPoints = 10;
        else if (gapPctATR < 0.10)
            gapPoints = 5;
        else
            gapPoints = 0;
        score += gapPoints;

        // OR Range
        int orRangePoints;
        if (orRangeATR > 0.7)
            orRangePoints = 15;
        else if (orRangeATR > 0.5)
            orRangePoints = 10;
        else if (orRangeATR > 0.4)
            orRangePoints = 5;
        else
            orRangePoints = 0;
        score += orRangePoints;

        // Day of Week
        int dowPoints;
        if (dow == DayOfWeek.Tuesday)
            dowPoints = 15;
        else if (dow == DayOfWeek.Thursday)
            dowPoints = 10;
        else
            dowPoints = 0;
        score += dowPoints;

        return Math.Min(score, 100);
    }

    /// <summary>
    /// Simple average of the true range over the `period` bars ending at currentIndex inclusive. It
    /// returns 0 when fewer bars precede the index or the index is past the end, and callers treat
    /// that 0 as "no ATR". Example: period 3 with true ranges 10, 12 and 8 gives 10.
    /// </summary>
    private double CalculateATR(List<MarketData> history, int currentIndex, int period)
    {
        if (currentIndex < period || currentIndex >= history.Count) return 0;

        double atr = 0;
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
                double h = history[idx].High;
                double l = history[idx].Low;
                double prevC = history[idx - 1].Close;
                // True range is the widest of the bar's own range and the distances of its high
                // and low from the prior close, so gaps are included.
                tr = Math.Max(h - l, Math.Max(Math.Abs(h - prevC), Math.Abs(l - prevC)));
            }
            atr += tr;
        }
        return atr / period;
    }

    /// <summary>
    /// Perform ML optimization at the start of each day
    /// </summary>
    private void PerformMLOptimization(List<MarketData> history, DateTime today)
    {
        // Every output is reset before the early returns, so a thin history leaves threshold 60,
        // the floor stop and confidence 0.5. Stamping the date first keeps GenerateSignals from
        // re-running this on later bars of the same day.
        _mlCalculatedForDate = today;
        _optimalMaxThreshold = 60;
        _effectiveStopAtr = _stopAtrFloor;
        _confidence = 0.5;
        _mlTrades = 0;
        _mlWins = 0;
        _mlProfitFactor = 1.0;

        if (history == null || history.Count < _atrLength + 100) return;

        // Bars strictly before today are grouped by calendar date in ascending order; today's own
        // bars never enter the replay.
        var priorDays = history.Where(b => b.DateTime.Date < today).GroupBy(b => b.DateTime.Date).OrderBy(g => g.Key).ToList();

        if (priorDays.Count < _lookbackDays + 5) return;

        // Keeps the last LookbackDays days. Example: 40 prior days with lookback 30 gives start 39
        // - 30 + 1 = 10, so days 10 through 39 are replayed.
        int lookbackEnd = priorDays.Count - 1;
        int lookbackStart = Math.Max(0, lookbackEnd - _lookbackDays + 1);
        var analysisDays = priorDays.Skip(lookbackStart).Take(_lookbackDays).ToList();

        var results = new List<ThresholdResult>();

        // Each candidate threshold is replayed over the same days.
        foreach (int threshold in new[] { 30, 40, 50, 60, 70, 80 })
        {
            var result = SimulateThreshold(history, analysisDays, threshold);
            results.Add(result);
        }

        // Only candidates with at least three simulated trades count as valid.
        var validResults = results.Where(r => r.Trades >= 3).ToList();

        if (validResults.Count == 0)
        {
            // With no valid candidate, the one with the most trades is used, the first listed on a
            // tie. Confidence and stop width stay at their defaults, and if even that candidate
            // has no trades everything stays default.
            var bestByTrades = results.OrderByDescending(r => r.Trades).FirstOrDefault();
            if (bestByTrades.Trades > 0)
            {
                _optimalMaxThreshold = bestByTrades.Threshold;
                _mlTrades = bestByTrades.Trades;
                _mlWins = bestByTrades.Wins;
                _mlProfitFactor = bestByTrades.ProfitFactor;
            }
            return;
        }

        // Highest profit factor wins. Because the ordering is stable and candidates are listed
        // ascending, a tie goes to the lower threshold.
        var best = validResults.OrderByDescending(r => r.ProfitFactor).First();
        _optimalMaxThreshold = best.Threshold;
        _mlTrades = best.Trades;
        _mlWins = best.Wins;
        _mlProfitFactor = best.ProfitFactor;

        // Example: 6 wins in 10 trades with profit factor 1.5 gives 0.6 * 0.6 + 0.75 * 0.4 = 0.66,
        // which is at least 0.60, so with a floor of 1.5 the live stop becomes 2.0 ATR.
        double winRate = _mlTrades > 0 ? (double)_mlWins / _mlTrades : 0;
        double pfScore = Math.Min(_mlProfitFactor / 2.0, 1.0);
        _confidence = (winRate * 0.6) + (pfScore * 0.4);

        if (_confidence >= 0.60)
        {
            _effectiveStopAtr = _stopAtrFloor + 0.5;
        }
        else if (_confidence <= 0.35)
        {
            _effectiveStopAtr = _stopAtrFloor;
        }
        else
        {
            _effectiveStopAtr = _stopAtrFloor + 0.25;
        }
    }

    /// <summary>
    /// Replays one threshold over the analysis days and counts trades, wins and gross profits and
    /// losses in price points. The previous close comes from the prior analysis day or, for the
    /// first day, from the last earlier bar in the full history. ATR is measured at the day's first
    /// bar, so days too early in the history for a full ATR window are skipped.
    /// </summary>
    private ThresholdResult SimulateThreshold(List<MarketData> fullHistory, List<IGrouping<DateTime, MarketData>> analysisDays, int maxThreshold)
    {
        var result = new ThresholdResult { Threshold = maxThreshold, Trades = 0, Wins = 0, TotalPnL = 0, ProfitFactor = 1.0 };
        double totalProfits = 0;
        double totalLosses = 0;

        for (int dayIdx = 0; dayIdx < analysisDays.Count; dayIdx++)
        {
            var dayBars = analysisDays[dayIdx].OrderBy(b => b.DateTime).ToList();
            // Days with fewer than 10 bars are not simulated.
            if (dayBars.Count < 10) continue;

            double prevClose = 0;
            if (dayIdx > 0)
            {
                var prevDayBars = analysisDays[dayIdx - 1].OrderBy(b => b.DateTime).ToList();
                prevClose = prevDayBars.Last().Close;
            }
            else
            {
                var prevBar = fullHistory.Where(b => b.DateTime.Date < dayBars[0].DateTime.Date).OrderBy(b => b.DateTime).LastOrDefault();
                if (prevBar != null) prevClose = prevBar.Close;
            }

            // FindIndex returns the day's first bar; if it is not found, the -1 index makes
            // CalculateATR return 0 and the day is skipped.
            int baseIdx = fullHistory.FindIndex(b => b.DateTime.Date == dayBars[0].DateTime.Date);
            double atr = CalculateATR(fullHistory, baseIdx, _atrLength);
            if (atr <= 0) continue;

            var tradeResult = SimulateDayTrade(dayBars, prevClose, atr, maxThreshold);

            if (tradeResult.HasValue)
            {
                result.Trades++;
                result.TotalPnL += tradeResult.Value;
                if (tradeResult.Value > 0)
                {
                    result.Wins++;
                    totalProfits += tradeResult.Value;
                }
                else
                {
                    totalLosses += Math.Abs(tradeResult.Value);
                }
            }
        }

        // Example: profits of 300 and losses of 200 give 1.5. With no losses the factor is 2.0 if
        // anything was won, otherwise 0. A trade with exactly zero PnL counts as a non-win but
        // adds nothing to losses.
        result.ProfitFactor = totalLosses > 0 ? totalProfits / totalLosses : (totalProfits > 0 ? 2.0 : 0);
        return result;
    }

    /// <summary>
    /// Simulates one day and returns the trade's PnL in price points, or null when no trade is
    /// taken. It follows the live rules for range, scores, avoid day, skip band and side filter,
    /// but its stop always uses the floor multiple, not the confidence-adjusted one.
    /// </summary>
    private double? SimulateDayTrade(List<MarketData> dayBars, double prevClose, double atr, int maxThreshold)
    {
        DateTime dayDate = dayBars[0].DateTime;
        DayOfWeek dow = dayDate.DayOfWeek;
        if (ShouldAvoidDay(dow)) return null;

        TimeSpan orStart = _orStartTime;
        TimeSpan orEnd = _orEndTime;
        TimeSpan entryTime = _entryTime;
        TimeSpan sessionEnd = _sessionEndTime;

        double orHighL = 0;
        double orLowL = double.MaxValue;
        double orCloseL = 0;
        double orMidL = 0;
        bool orCompleteL = false;
        bool isSignalDayL = false;
        double bullScore = 0;
        double bearScore = 0;
        double maxScore = 0;

        double inTradeEntryPrice = 0;
        double inTradeStop = 0;
        int inTradeDir = 0;
        bool inTrade = false;
        DateTime entryBar = DateTime.MinValue;

        foreach (var bar in dayBars)
        {
            DateTime barTime = bar.DateTime;
            TimeSpan barTimeSpan = barTime.TimeOfDay;

            if (barTimeSpan >= orStart && barTimeSpan <= orEnd)
            {
                if (bar.High > orHighL) orHighL = bar.High;
                if (bar.Low < orLowL) orLowL = bar.Low;
            }

            // The first bar at or after the range end closes the range. Its high and low are
            // included only if its time does not pass the end.
            if (barTimeSpan >= orEnd && !orCompleteL)
            {
                orCloseL = bar.Close;
                orCompleteL = true;
                orMidL = (orHighL + orLowL) / 2;

                double orRange = orHighL - orLowL;
                // A flat range, or no range bars at all (high 0, low still MaxValue), rejects the
                // day.
                if (orRange <= 0) return null;
                double orClosePct = (orCloseL - orLowL) / orRange;
                double todayOpen = dayBars.First().Open;
                double gapPct = atr > 0 ? (todayOpen - prevClose) / atr : 0;
                double orRangeATR = atr > 0 ? orRange / atr : 0;

                bullScore = CalculateBullishScore(orClosePct, gapPct, orRangeATR, dow);
                bearScore = CalculateBearishScore(orClosePct, gapPct, orRangeATR, dow);
                maxScore = Math.Max(bullScore, bearScore);

                if (maxScore >= maxThreshold) return null;
                if (IsScoreInSkipRange((int)maxScore)) return null;

                isSignalDayL = true;
            }

            // Entry is taken on the first bar from entry time up to but not including session end,
            // at that bar's close. A blocked side ends the day with no trade.
            if (isSignalDayL && !inTrade && barTimeSpan >= entryTime && barTimeSpan < sessionEnd)
            {
                int dir = DetermineDirection(bar.Close, orMidL, _lsb);
                if (dir == 0) return null;

                inTradeEntryPrice = bar.Close;
                inTradeDir = dir;
                inTradeStop = dir == 1 ? (inTradeEntryPrice - _stopAtrFloor * atr) : (inTradeEntryPrice + _stopAtrFloor * atr);
                inTrade = true;
                entryBar = bar.DateTime;
            }

            // Exits are checked only on bars after the entry bar. The stop is tested before
            // session end, so a bar that does both counts as stopped at the stop price. Example: a
            // long at 100 with ATR 20 and floor 1.5 has its stop at 70, and a low of 69 returns
            // -30.
            if (inTrade && bar.DateTime > entryBar)
            {
                if (inTradeDir == 1)
                {
                    if (bar.Low <= inTradeStop) return inTradeStop - inTradeEntryPrice;
                    if (barTimeSpan >= sessionEnd) return bar.Close - inTradeEntryPrice;
                }
                else
                {
                    if (bar.High >= inTradeStop) return inTradeEntryPrice - inTradeStop;
                    if (barTimeSpan >= sessionEnd) return inTradeEntryPrice - bar.Close;
                }
            }
        }

        // If the day's bars end before session end while still in a trade, the trade is closed at
        // the last close.
        if (inTrade)
        {
            double exitPrice = dayBars.Last().Close;
            return inTradeDir == 1 ? (exitPrice - inTradeEntryPrice) : (inTradeEntryPrice - exitPrice);
        }
        return null;
    }

    /// <summary>
    /// Treats the last element of history as the current bar and the one before it as the previous
    /// bar. The steps run in order: day reset, range building, scoring, entry signal, fill
    /// detection and exits. Exits return early so only one exit fires per bar.
    /// </summary>
    public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
    {
        var signals = new SignalPacket();
        int currentIndex = history.Count - 1;

        // No signals and no day handling happen until history holds more than ATR-length bars,
        // which is what CalculateATR needs to return a value.
        if (currentIndex < _atrLength) return signals;

        MarketData? previousBar = currentIndex > 0 ? history[currentIndex - 1] : null;
        TimeSpan barTime = GetBarTime(currentBar);

        if (IsNewDay(currentBar, previousBar))
        {
            _currentDate = currentBar.DateTime.Date;
            _orHigh = 0;
            _orLow = double.MaxValue;
            _orClose = 0;
            _orMid = 0;
            _orComplete = false;
            _isSignalDay = false;
            _tradeDirection = 0;
            _entrySignaled = false;
            _entryExecuted = false;
            _entryExecutionBar = DateTime.MinValue;
            _actualEntryPrice = 0;
            _stopLoss = 0;

            // With no previous bar, the previous close keeps its old value.
            if (previousBar != null)
                _prevClose = previousBar.Close;

            _dailyATR = CalculateATR(history, currentIndex, _atrLength);

            // A position still open from the prior day (session ended before the configured end
            // time) is closed on the first bar of the new day.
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

            // The date check makes the replay run at most once per calendar date, even if several
            // bars are treated as new-day bars.
            if (_mlCalculatedForDate != _currentDate)
            {
                PerformMLOptimization(history, _currentDate);
            }
        }

        // Both ends are inclusive, matching the simulation.
        if (barTime >= _orStartTime && barTime <= _orEndTime)
        {
            if (currentBar.High > _orHigh) _orHigh = currentBar.High;
            if (currentBar.Low < _orLow) _orLow = currentBar.Low;
        }

        if (barTime >= _orEndTime && !_orComplete)
        {
            _orClose = currentBar.Close;
            _orComplete = true;
            _orMid = (_orHigh + _orLow) / 2;

            double orRange = _orHigh - _orLow;
            // A flat range scores its close as mid-range (0.5), where the simulation would reject
            // the day instead.
            double orClosePct = orRange > 0 ? (_orClose - _orLow) / orRange : 0.5;
            // Today's open is the first bar in history with today's date. Example: open 22100,
            // previous close 22000 and ATR 50 give a gap of 2.0, worth 20 bullish points and 0
            // bearish points.
            double todayOpen = history.FirstOrDefault(b => b.DateTime.Date == _currentDate)?.Open ?? currentBar.Open;
            double gapPct = _dailyATR > 0 ? (todayOpen - _prevClose) / _dailyATR : 0;
            double orRangeATR = _dailyATR > 0 ? orRange / _dailyATR : 0;

            var tradingDay = currentBar.DateTime.DayOfWeek;
            _bullishScore = CalculateBullishScore(orClosePct, gapPct, orRangeATR, tradingDay);
            _bearishScore = CalculateBearishScore(orClosePct, gapPct, orRangeATR, tradingDay);
            _maxScore = Math.Max(_bullishScore, _bearishScore);

            bool avoid = ShouldAvoidDay(tradingDay);
            bool skip = IsScoreInSkipRange(_maxScore);

            // The day qualifies only if the larger score is below the optimized threshold, the
            // weekday is not avoided and the score is outside the skip band.
            _isSignalDay = (_maxScore < _optimalMaxThreshold) && !avoid && !skip;
        }

        // Entry is attempted only while flat and before any signal today, between entry time
        // (inclusive) and session end (exclusive).
        if (_orComplete && _isSignalDay && !_entrySignaled && !_entryExecuted && openTrade == null)
        {
            if (barTime >= _entryTime && barTime < _sessionEndTime)
            {
                int direction = DetermineDirection(currentBar.Close, _orMid, _lsb);
                if (direction == 1)
                {
                    _tradeDirection = 1;
                    _entrySignaled = true;
                    signals.LongEntry = true;
                    signals.LongEntryPrice = currentBar.Close;
                    signals.LongEntryReason = $"NoTrend ML: MaxScore={_maxScore:0}, Thresh={_optimalMaxThreshold}, Conf={_confidence:F2}, PF={_mlProfitFactor:F2}";
                }
                else if (direction == -1)
                {
                    _tradeDirection = -1;
                    _entrySignaled = true;
                    signals.ShortEntry = true;
                    signals.ShortEntryPrice = currentBar.Close;
                    signals.ShortEntryReason = $"NoTrend ML: MaxScore={_maxScore:0}, Thresh={_optimalMaxThreshold}, Conf={_confidence:F2}, PF={_mlProfitFactor:F2}";
                }
                else
                {
                    // When the side filter blocks the day, both flags change so entry is not
                    // retried on later bars.
                    _entrySignaled = true;
                    _isSignalDay = false;
                }
            }
        }

        // Waits until the host reports an open trade on the signalled side, then anchors the stop
        // on the actual fill price. Example: a long fill at 22000 with ATR 40 and an effective
        // multiple of 2.0 puts the stop at 21920.
        if (_entrySignaled && !_entryExecuted && _tradeDirection != 0 && openTrade != null)
        {
            if ((_tradeDirection == 1 && openTrade.PositionType == PositionType.Long) ||
                (_tradeDirection == -1 && openTrade.PositionType == PositionType.Short))
            {
                _entryExecuted = true;
                _entryExecutionBar = currentBar.DateTime;
                _actualEntryPrice = openTrade.EntryPrice;
                _stopLoss = _tradeDirection == 1 ? _actualEntryPrice - _effectiveStopAtr * _dailyATR : _actualEntryPrice + _effectiveStopAtr * _dailyATR;
            }
        }

        // The stop is skipped on the fill bar and tested before the session-end exit; it is filled
        // at the stop price itself.
        if (openTrade != null && openTrade.PositionType == PositionType.Long && _entryExecuted && _tradeDirection == 1)
        {
            if (currentBar.DateTime != _entryExecutionBar && currentBar.Low <= _stopLoss)
            {
                signals.LongExit = true;
                signals.LongExitPrice = _stopLoss;
                signals.LongExitReason = "Stop loss";
                return signals;
            }

            if (barTime >= _sessionEndTime)
            {
                signals.LongExit = true;
                signals.LongExitReason = "EOD exit";
                return signals;
            }
        }

        if (openTrade != null && openTrade.PositionType == PositionType.Short && _entryExecuted && _tradeDirection == -1)
        {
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
    /// Returns the stored stop only after a fill set it to a positive value and only for the
    /// position side that matches today's direction. The value returns to 0 on each new day.
    /// </summary>
    public override double? GetStopLoss(MarketData bar, PositionType pos)
    {
        if (_stopLoss > 0)
        {
            if ((pos == PositionType.Long && _tradeDirection == 1) ||
                (pos == PositionType.Short && _tradeDirection == -1))
                return _stopLoss;
        }
        return null;
    }

    /// <summary>
    /// Entries and exits come only from GenerateSignals, so these per-side hooks always return
    /// false.
    /// </summary>
    public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
    public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
    public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

    /// <summary>
    /// Parameter names match the constructor's parameter names. Time defaults are HHMM values
    /// converted in the constructor, and the avoid-day value is mapped for 1 through 7.
    /// </summary>
    public static StrategyDefinition GetDefinition()
    {
        return new StrategyDefinition
        {
            StrategyKey = "nifty_notrend_ml",
            DisplayName = "Nifty No-Trend (ML Adaptive)",
            Description = "ML-powered no-trend strategy. LSB filter respected in both ML simulation and actual trading.",
            StrategyClass = typeof(NiftyNoTrendAdaptiveStrategy),
            StrategyType = "Intraday",
            AvailableForScan = true,
            Parameters = new List<StrategyParameter>
            {
                new() { Name = "ORStartTime", Label = "OR Start Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 920 },
                new() { Name = "OREndTime", Label = "OR End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 935 },
                new() { Name = "EntryTime", Label = "Entry Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 1030 },
                new() { Name = "ATRLength", Label = "ATR Length", Type = ParameterType.Integer, DefaultValue = 14 },
                new() { Name = "StopATRFloor", Label = "Stop ATR (Floor)", Type = ParameterType.Double, DefaultValue = 1.5 },
                new() { Name = "SessionEndTime", Label = "Session End Time (HHMM)", Type = ParameterType.Integer, DefaultValue = 1525 },
                new() { Name = "LookbackDays", Label = "ML Lookback Days", Type = ParameterType.Integer, DefaultValue = 30 },
                new() { Name = "NumContracts", Label = "Number of Contracts", Type = ParameterType.Integer, DefaultValue = 1 },
                new() { Name = "SkipScoreLow", Label = "Skip MaxScore Low (0=disabled)", Type = ParameterType.Integer, DefaultValue = 0 },
                new() { Name = "SkipScoreHigh", Label = "Skip MaxScore High (0=disabled)", Type = ParameterType.Integer, DefaultValue = 0 },
                new() { Name = "AvoidDayOfWeek", Label = "Avoid Day (1=Mon..5=Fri, -1=none)", Type = ParameterType.Integer, DefaultValue = -1 },
                new() { Name = "LSBFilter", Label = "Trade Side (1=Long, -1=Short, 0=Both)", Type = ParameterType.Integer, DefaultValue = 0 }
            }
        };
    }

    /// <summary>
    /// Outcome of replaying one candidate threshold. Selection reads Trades and ProfitFactor;
    /// SimulateThreshold fills a local copy and returns it by value.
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
