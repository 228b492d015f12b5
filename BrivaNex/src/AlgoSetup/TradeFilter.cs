using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup;

/// <summary>
/// Post-analysis filter for trade results.
/// Filters existing backtest trade lists by direction, intraday-only,
/// ATR-based stop/target, and P&L caps. Does NOT re-run indicator computation.
/// </summary>
public static class TradeFilter
{
    /// <summary>
    /// Apply filters to a trade list.
    /// </summary>
    /// <param name="trades">Trades from BacktestEngine</param>
    /// <param name="options">Filter options from Algo Setup dialog</param>
    /// <param name="bars">Price data for intraday detection and ATR calculation</param>
    /// <returns>Filtered trade list</returns>
    public static List<Trade> Apply(
        List<Trade> trades,
        AlgoSetupOptions options,
        List<MarketData>? bars = null)
    {
        // Returns the caller's own list instance, not a copy.
        if (options == null || options.IsDefault)
            return trades;

        // Direction filter
        IEnumerable<Trade> filtered = trades.AsEnumerable();
        if (options.Direction == TradeDirectionFilter.LongOnly)
            filtered = filtered.Where(t => t.PositionType == PositionType.Long);
        else if (options.Direction == TradeDirectionFilter.ShortOnly)
            filtered = filtered.Where(t => t.PositionType == PositionType.Short);

        // From here each step returns a new list. Session splitting runs before ATR stops, and the
        // split segments carry their own EntryIndex/ExitIndex, so the ATR scan for every segment
        // uses that segment's bar indices. P&L caps run last.
        var result = filtered.ToList();

        // Intraday-only filter
        if (options.IntradayOnly && bars != null && bars.Count > 0)
            result = ApplyIntraday(result, options, bars);

        // ATR-based stop/target
        if (options.HasAtrStops && bars != null && bars.Count > 0)
            result = ApplyAtrStopsAndTargets(result, options, bars);

        // P&L caps
        if (options.MaxProfit.HasValue || options.MaxLoss.HasValue)
            result = ApplyPLCaps(result, options.MaxProfit, options.MaxLoss);

        return result;
    }

    /// <summary>
    /// Truncate trades overlapping sessionEnd back to the session-end bar <b>and</b>
    /// split each truncated trade into a per-day chain of segments, one per trading
    /// day from entry day → exit day. Optionally re-enters at session-start on each
    /// subsequent day with a new "Carry-over entry" TradeEntry marker.
    ///
    /// One output trade is emitted per day covered by the
    /// original holding interval. E.g. a trade entered at 09:30 on Wednesday and
    /// truncating to 15:45 on Friday becomes:
    ///   • Wednesday  : 09:30 → 15:45 (entry-day segment)
    ///   • Thursday   : 09:31 → 15:45 (carry-over segment, default ReenterCarryOver on)
    ///   • Friday     : 09:31 → 15:45 (final-day segment)
    ///
    /// Each segment is a top-level Trade row in <c>result</c>.Trades, so the chart's
    /// BarState → Trades painter sees three rows and paints three TradeEntry/TradeExit
    /// pairs (six markers total — the carry-over entry markers are the third/fourth of
    /// the six).
    /// </summary>
    private static List<Trade> ApplyIntraday(
        List<Trade> trades, AlgoSetupOptions options, List<MarketData> bars)
    {
        var result = new List<Trade>();

        foreach (var trade in trades)
        {
            // Open trades have nothing to truncate and are left out of the result.
            if (trade.ExitTime == null || trade.ExitPrice == null)
                continue;

            var entryTimeOfDay = trade.EntryTime.TimeOfDay;
            // Trades entering outside [SessionStart, SessionEnd) are dropped entirely, not passed
            // through. The end bound is exclusive here but inclusive for exits.
            if (entryTimeOfDay < options.SessionStart || entryTimeOfDay >= options.SessionEnd)
                continue;  // Outside session at entry — bar is filtered out by chart filter

            var entryDate = trade.EntryTime.Date;
            var exitDate = trade.ExitTime.Value.Date;
            var exitTimeOfDay = trade.ExitTime.Value.TimeOfDay;

            // Already entirely within session on the entry day? Nothing to split or
            // truncate — keep as-is.
            if (exitDate == entryDate && exitTimeOfDay <= options.SessionEnd)
            {
                result.Add(trade);
                continue;
            }

            // Emit one trade per trading day covered by the
            // original holding interval. The TradeExit marker on day N's bar tells
            // the chart "this trade is closing on this bar," and the next day's
            // synthetic TradeEntry tells the chart "a carry-over position is open."
            // Without per-day trade rows we'd only see two markers (entry+exit) on
            // the chart even though ReenterCarryOver implies three.

            var endOfDayBar = FindSessionEndBar(bars, entryDate, options.SessionEnd);
            // Null when the entry day has no bar at or before SessionEnd.
            if (endOfDayBar == null)
                continue; // No bar at session-end on entry day — leave trade as-is

            // Segment 1: original entry → today's session-end (truncated exit). The
            // original order index is preserved unchanged because this segment
            // starts where the original trade started; stamping its synthetic
            // OrderId as ChainIndex-0 (e.g. "1-1") naturally extends the original
            // sequence.
            var t1 = CloneTrade(trade,
                exitPrice: endOfDayBar.Close,
                exitTime: endOfDayBar.DateTime);
            t1.IsTruncatedAtSessionEnd = true;
            t1.ExitIndex = bars.IndexOf(endOfDayBar);
            result.Add(t1);

            // Segments 2..N: one per trading day
            if (options.ReenterCarryOver)
            {
                // Dates taken from the bars after the entry day, up to and including the exit day.
                // Wednesday entry with a Friday exit gives Thursday and Friday; days with no bars
                // are not included.
                var tradingDays = GetTradingDaysBetween(bars, entryDate, exitDate);
                int chainIndex = 1;
                foreach (var day in tradingDays)
                {
                    var sessionStartBar = FindSessionStartBar(
                        bars, day, options.SessionStart);
                    if (sessionStartBar == null)
                        continue;

                    // The exit day counts as final only when the original exit lies inside the
                    // session. Otherwise that day gets a middle-day segment ending at session end,
                    // and the original exit price is not emitted.
                    bool isFinalDay = day == exitDate && exitTimeOfDay >= options.SessionStart
                                       && exitTimeOfDay <= options.SessionEnd;

                    if (isFinalDay)
                    {
                        // Final-day segment: re-enter at session-start, exit at the
                        // original trade's exit time/price. Chain index = trading-day
                        // distance from entry day (so wed-only >= 2-day carries get
                        // unique order IDs across the chain).
                        var t = CloneTrade(trade,
                            entryPrice: sessionStartBar.Close,
                            entryTime: sessionStartBar.DateTime,
                            exitPrice: trade.ExitPrice!.Value,
                            exitTime: trade.ExitTime!.Value);
                        t.ChainIndex = chainIndex;
                        t.EntryIndex = bars.IndexOf(sessionStartBar);
                        // Appends to an existing reason rather than replacing it, so the original
                        // signal text stays visible.
                        t.EntryReason = t.EntryReason == null
                            ? "Carry-over"
                            : t.EntryReason + " (Carry-over)";
                        result.Add(t);
                    }
                    else
                    {
                        // Middle-day segment: re-enter at session-start, exit at
                        // session-end. Skip if no session-end bar exists that day.
                        var dayEnd = FindSessionEndBar(bars, day, options.SessionEnd);
                        if (dayEnd == null)
                            continue;
                        var t = CloneTrade(trade,
                            entryPrice: sessionStartBar.Close,
                            entryTime: sessionStartBar.DateTime,
                            exitPrice: dayEnd.Close,
                            exitTime: dayEnd.DateTime);
                        t.ChainIndex = chainIndex;
                        t.EntryIndex = bars.IndexOf(sessionStartBar);
                        t.ExitIndex = bars.IndexOf(dayEnd);
                        t.IsTruncatedAtSessionEnd = true;
                        t.EntryReason = t.EntryReason == null
                            ? "Carry-over"
                            : t.EntryReason + " (Carry-over)";
                        result.Add(t);
                    }
                    // Only reached after a segment is added, so skipped days do not advance the
                    // index. Carry-over segments are numbered 1, 2, … in emission order, and the
                    // entry-day segment keeps the clone default.
                    chainIndex++;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Apply ATR-based stop-loss and take-profit to each trade.
    /// For each trade, check if any subsequent bar's high/low crossed the SL/TP levels.
    /// If hit: override exit price and reason. If not: keep original exit.
    /// </summary>
    private static List<Trade> ApplyAtrStopsAndTargets(
        List<Trade> trades, AlgoSetupOptions options, List<MarketData> bars)
    {
        if (!options.HasAtrStops || bars == null || bars.Count == 0)
            return trades;

        int atrLen = options.AtrLength;
        double slMult = options.StopLossAtrMult;  // 0 = off
        double tpMult = options.TargetAtrMult;    // 0 = off
        int barCount = bars.Count;

        // Pre-compute True Range for all bars
        var tr = new double[barCount];
        // Bar 0 has no previous close, so its true range is just high minus low.
        tr[0] = bars[0].High - bars[0].Low;
        for (int k = 1; k < barCount; k++)
        {
            double h = bars[k].High;
            double l = bars[k].Low;
            double prevClose = bars[k - 1].Close;
            double highLow = h - l;
            double highPrevCloseAbs = Math.Abs(h - prevClose);
            double lowPrevCloseAbs = Math.Abs(l - prevClose);
            tr[k] = Math.Max(highLow, Math.Max(highPrevCloseAbs, lowPrevCloseAbs));
        }

        var resultList = new List<Trade>(trades.Count);

        foreach (var trade in trades)
        {
            int entryIdx = trade.EntryIndex;
            // The index must fall inside the first full ATR window and inside bars. Trades outside
            // this range pass through unchanged, without StopLoss/TakeProfit values.
            if (entryIdx < atrLen - 1 || entryIdx >= barCount)
            {
                resultList.Add(trade);
                continue;
            }

            // Calculate ATR at entry bar using Wilder's smoothing
            double atrAtEntry = WilderAtrAt(tr, atrLen, entryIdx);
            if (atrAtEntry <= 0 || double.IsNaN(atrAtEntry) || double.IsInfinity(atrAtEntry))
            {
                resultList.Add(trade);
                continue;
            }

            bool isLong = trade.PositionType == PositionType.Long;
            // A multiplier of zero or less disables that level, leaving it null.
            double? stopLoss = slMult > 0
                ? (isLong ? trade.EntryPrice - atrAtEntry * slMult
                          : trade.EntryPrice + atrAtEntry * slMult)
                : null;
            double? takeProfit = tpMult > 0
                ? (isLong ? trade.EntryPrice + atrAtEntry * tpMult
                          : trade.EntryPrice - atrAtEntry * tpMult)
                : null;

            // Scan forward from entry+1 to check SL/TP hit
            int scanEnd = trade.ExitTime != null && trade.ExitIndex > 0
                ? Math.Min(trade.ExitIndex, barCount - 1)
                : (barCount - 1);

            int slHitBar = -1;
            double slHitPrice = 0;
            string? slReason = null;
            bool slIsStopLoss = false;

            int tpHitBar = -1;
            double tpHitPrice = 0;
            string? tpReason = null;

            // Starts after the entry bar, so the entry bar's own range never triggers a stop or
            // target.
            for (int scan = entryIdx + 1; scan <= scanEnd; scan++)
            {
                var bar = bars[scan];
                double barOpen = bar.Open;
                double barHigh = bar.High;
                double barLow = bar.Low;

                if (isLong)
                {
                    // Gap check (Backtrader style): if gap open beyond level, fill at gap open
                    if (takeProfit != null && barOpen >= takeProfit.Value)
                    {
                        tpHitBar = scan;
                        tpHitPrice = barOpen;  // Backtrader-style gap fill
                        tpReason = "Target (gap)";
                        break;
                    }
                    if (stopLoss != null && barOpen <= stopLoss.Value)
                    {
                        slHitBar = scan;
                        slHitPrice = barOpen;
                        slReason = "SL (gap)";
                        slIsStopLoss = true;
                        break;
                    }

                    if (stopLoss != null && barLow <= stopLoss.Value)
                    {
                        slHitBar = scan;
                        slHitPrice = stopLoss.Value;  // Fill at SL level
                        slReason = "SL";
                        slIsStopLoss = true;
                        break;
                    }
                    if (takeProfit != null && barHigh >= takeProfit.Value)
                    {
                        tpHitBar = scan;
                        tpHitPrice = takeProfit.Value;  // Fill at TP level
                        tpReason = "Target";
                        break;
                    }
                }
                else
                {
                    // Short: gap beyond TP = gap fill, gap beyond SL = gap fill
                    if (takeProfit != null && barOpen <= takeProfit.Value)
                    {
                        tpHitBar = scan;
                        tpHitPrice = barOpen;
                        tpReason = "Target (gap)";
                        break;
                    }
                    if (stopLoss != null && barOpen >= stopLoss.Value)
                    {
                        slHitBar = scan;
                        slHitPrice = barOpen;
                        slReason = "SL (gap)";
                        slIsStopLoss = true;
                        break;
                    }

                    if (stopLoss != null && barHigh >= stopLoss.Value)
                    {
                        slHitBar = scan;
                        slHitPrice = stopLoss.Value;
                        slReason = "SL";
                        slIsStopLoss = true;
                        break;
                    }
                    if (takeProfit != null && barLow <= takeProfit.Value)
                    {
                        tpHitBar = scan;
                        tpHitPrice = takeProfit.Value;
                        tpReason = "Target";
                        break;
                    }
                }
            }

            // Determine which exit to use (first hit wins; if both, SL wins per convention)
            bool hasSlHit = slHitBar >= 0;
            bool hasTpHit = tpHitBar >= 0;

            if (hasSlHit || hasTpHit)
            {
                Trade modifiedTrade;
                int exitBarIdx;

                // Every hit breaks out of the scan, so at most one of the two hit bars is set, and
                // this branch just picks the one that was found.
                if (hasSlHit && (!hasTpHit || slHitBar <= tpHitBar))
                {
                    // SL hit first (or simultaneously)
                    modifiedTrade = CloneTrade(trade,
                        exitPrice: slHitPrice,
                        exitTime: bars[slHitBar].DateTime);
                    modifiedTrade.ExitIndex = slHitBar;
                    modifiedTrade.ExitReason = slReason;
                    modifiedTrade.IsStopLoss = slIsStopLoss;
                    modifiedTrade.StopLoss = stopLoss;
                    modifiedTrade.TakeProfit = takeProfit;
                    // Holding is counted from the original entry bar to the hit bar.
                    if (modifiedTrade.ExitTime != null)
                        modifiedTrade.HoldingBars = slHitBar - trade.EntryIndex;
                    resultList.Add(modifiedTrade);
                }
                else
                {
                    // TP hit first
                    modifiedTrade = CloneTrade(trade,
                        exitPrice: tpHitPrice,
                        exitTime: bars[tpHitBar].DateTime);
                    modifiedTrade.ExitIndex = tpHitBar;
                    modifiedTrade.ExitReason = tpReason;
                    modifiedTrade.IsStopLoss = false;
                    modifiedTrade.StopLoss = stopLoss;
                    modifiedTrade.TakeProfit = takeProfit;
                    if (modifiedTrade.ExitTime != null)
                        modifiedTrade.HoldingBars = tpHitBar - trade.EntryIndex;
                    resultList.Add(modifiedTrade);
                }
            }
            else
            {
                // No SL/TP hit — keep original exit, but store SL/TP as metadata
                var stored = CloneTrade(trade);
                stored.StopLoss = stopLoss;
                stored.TakeProfit = takeProfit;
                resultList.Add(stored);
            }
        }

        return resultList;
    }

    /// <summary>
    /// Wilder's smoothed ATR (RMA) at a specific bar index.
    /// Uses SMA seed for the first <paramref name="length"/> bars,
    /// then Wilder's smoothing: ATR = (ATR_prev × (length-1) + TR) / length.
    /// </summary>
    private static double WilderAtrAt(double[] tr, int length, int atIndex)
    {
        // Zero is caught by the caller's atr <= 0 check, so the trade is kept without stops.
        if (atIndex < length - 1)
            return 0;  // not enough data

        // Compute SMA seed from first 'length' TR values
        double sum = 0;
        for (int k = 0; k < length; k++)
            sum += tr[k];
        // Example with length 3 and TR 2, 4, 6: the seed is 4. With a next TR of 8, the ATR
        // becomes (4 × 2 + 8) / 3 ≈ 5.33.
        double atr = sum / length;

        // Apply Wilder's smoothing for bars length..atIndex
        for (int k = length; k <= atIndex; k++)
            atr = (atr * (length - 1) + tr[k]) / length;

        return atr;
    }

    /// <summary>
    /// Cap P&L on each trade: trades whose P&L exceeds maxProfit are capped at maxProfit,
    /// and trades whose P&L is below -maxLoss are capped at -maxLoss.
    /// </summary>
    private static List<Trade> ApplyPLCaps(List<Trade> trades, double? maxProfit, double? maxLoss)
    {
        var resultList = new List<Trade>(trades.Count);

        foreach (var trade in trades)
        {
            if (trade.ProfitLoss == null)
            {
                resultList.Add(trade);
                continue;
            }

            double pl = trade.ProfitLoss.Value;
            double cappedPL = pl;

            if (maxProfit != null && pl > maxProfit.Value)
                cappedPL = maxProfit.Value;

            // Checked after the profit cap, so if both conditions hold the loss cap wins.
            if (maxLoss != null && pl < -maxLoss.Value)
                cappedPL = -maxLoss.Value;

            // If neither cap changed the P&L, the original instance is reused.
            if (Math.Abs(cappedPL - pl) < 1e-10)
            {
                resultList.Add(trade);
                continue;
            }

            // Back-compute exit price from capped P&L
            // For long: exitPrice = entry + cappedPL / quantity
            // For short: exitPrice = entry - cappedPL / quantity (since P&L sign flips)
            double direction = trade.PositionType == PositionType.Long ? 1.0 : -1.0;
            // Inverts the P&L formula P&L = (exit - entry) × quantity × direction. Long, entry
            // 100, quantity 10, capped P&L 50: exit = 100 + 50 / 10 = 105. Short with the same
            // numbers: exit = 100 + 50 / (-10) = 95.
            double newExitPrice = trade.EntryPrice + cappedPL / (direction * trade.Quantity);

            resultList.Add(CloneTrade(trade, exitPrice: newExitPrice));
        }

        return resultList;
    }

    // ─── Helpers ─────────────────────────────────────────────────────

    private static MarketData? FindSessionEndBar(
        List<MarketData> bars, DateTime date, TimeSpan sessionEnd)
    {
        // Find the last bar on the given date that is at or before sessionEnd
        return bars
            .Where(b => b.DateTime.Date == date.Date && b.DateTime.TimeOfDay <= sessionEnd)
            .LastOrDefault();
    }

    /// <summary>
    /// There is no upper bound, so on a day whose bars all lie after SessionEnd this returns one of
    /// those bars. Null when the date has no bar at or after SessionStart.
    /// </summary>
    private static MarketData? FindSessionStartBar(
        List<MarketData> bars, DateTime date, TimeSpan sessionStart)
    {
        return bars
            .Where(b => b.DateTime.Date == date.Date && b.DateTime.TimeOfDay >= sessionStart)
            .FirstOrDefault();
    }

    private static List<DateTime> GetTradingDaysBetween(
        List<MarketData> bars, DateTime startDate, DateTime endDate)
    {
        // Get distinct dates from bars, filtered to the range (exclusive of start, inclusive of end)
        var startD = startDate.Date;
        var endD = endDate.Date;
        return bars
            .Select(b => b.DateTime.Date)
            .Where(d => d > startD && d <= endD)
            .Distinct()
            .OrderBy(d => d)
            .ToList();
    }

    private static Trade CloneTrade(Trade source,
        double? entryPrice = null, DateTime? entryTime = null,
        double? exitPrice = null, DateTime? exitTime = null,
        string? entryReason = null)
    {
        // Always a new instance, so the filters never write to the caller's trades.
        var clone = new Trade
        {
            Symbol = source.Symbol,
            EntryTime = entryTime ?? source.EntryTime,
            EntryPrice = entryPrice ?? source.EntryPrice,
            ExitTime = exitTime ?? source.ExitTime,
            ExitPrice = exitPrice ?? source.ExitPrice,
            EntryIndex = source.EntryIndex,
            ExitIndex = source.ExitIndex,
            Quantity = source.Quantity,
            PositionType = source.PositionType,
            IsReversal = source.IsReversal,
            EntryReason = entryReason ?? source.EntryReason,
            ExitReason = source.ExitReason,
            IsStopLoss = source.IsStopLoss,
            EntryRSI = source.EntryRSI,
            EntryThreshold = source.EntryThreshold,
            EntryRSIPeriod = source.EntryRSIPeriod,
            HoldingBars = source.HoldingBars,
            // ChainIndex / IsTruncatedAtSessionEnd / ChartEntryTime
            // are NOT cloned by default — they only appear on derived segment
            // trades (carry-over splits in ApplyIntraday). Treat the source's
            // values as a starting point only if explicitly assigned by the
            // caller after clone.
            StopLoss = source.StopLoss,
            TakeProfit = source.TakeProfit
        };

        return clone;
    }

    /// <summary>
    /// Filter trades by direction only (utility method).
    /// </summary>
    public static List<Trade> FilterByDirection(List<Trade> trades, PositionType direction)
    {
        return trades.Where(t => t.PositionType == direction).ToList();
    }

    /// <summary>
    /// Calculate trade breakdown statistics for the trade list panel header.
    /// </summary>
    public static TradeBreakdown CalculateBreakdown(List<Trade> trades)
    {
        // Trades without P&L, such as open ones, are excluded from all three groups.
        var validTrades = trades.Where(t => t.ProfitLoss != null).ToList();
        var longTrades = validTrades.Where(t => t.PositionType == PositionType.Long).ToList();
        var shortTrades = validTrades.Where(t => t.PositionType == PositionType.Short).ToList();

        return new TradeBreakdown
        {
            All = ComputeStats(validTrades),
            Long = ComputeStats(longTrades),
            Short = ComputeStats(shortTrades)
        };
    }

    private static TradeStats ComputeStats(List<Trade> trades)
    {
        // An empty group returns all-zero stats, which also prevents the averages from dividing by
        // zero.
        if (trades.Count == 0)
            return new TradeStats();

        // Trades at exactly zero P&L are neither wins nor losses, but they still count toward
        // TradeCount and lower WinPct.
        int wins = trades.Count(t => (t.ProfitLoss ?? 0) > 0);
        double netPL = trades.Sum(t => t.ProfitLoss ?? 0);
        double grossProfit = trades.Where(t => (t.ProfitLoss ?? 0) > 0).Sum(t => t.ProfitLoss ?? 0);
        double grossLoss = Math.Abs(trades.Where(t => (t.ProfitLoss ?? 0) < 0).Sum(t => t.ProfitLoss ?? 0));

        return new TradeStats
        {
            TradeCount = trades.Count,
            SQN = Metric.Sqn(trades),
            WinPct = trades.Count > 0 ? (double)wins / trades.Count * 100 : 0,
            AvgTrade = netPL / trades.Count,
            ProfitFactor = grossLoss > 0 ? (grossProfit / grossLoss) :
                          (grossProfit > 0 ? double.PositiveInfinity : 0),
            NetPL = netPL
        };
    }
}



/// <summary>
/// Holds trade breakdown statistics for All, Long (IN), and Short (OUT) directions.
/// </summary>
public class TradeBreakdown
{
    public TradeStats All { get; set; } = new();
    public TradeStats Long { get; set; } = new();
    public TradeStats Short { get; set; } = new();
}

/// <summary>
/// Summary statistics for a set of trades.
/// </summary>
public class TradeStats
{
    public int TradeCount { get; set; }
    public double SQN { get; set; }
    public double WinPct { get; set; }
    public double AvgTrade { get; set; }
    public double ProfitFactor { get; set; }
    public double NetPL { get; set; }
}
