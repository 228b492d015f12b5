/*
 * Emits long-only signals from a crossing of two exponential moving averages, each computed once
 * over the whole data set. InitializeMetadata clears both series, Initialize fills them with
 * GetEma, and GenerateSignals reads them at the index of the latest bar in history. That lookup is
 * positional, so history must line up bar for bar with the list given to Initialize. An upward
 * crossing opens a long when flat and the long filter passes, and a downward crossing closes an
 * open long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest;

/// <summary>
/// EMA Crossover strategy — safe indicator version.
///
/// INDICATORS (all pre-computed in Initialize()):
///   EMA(Fast) — pre-computed via Skender.Stock.Indicators.GetEma
///   EMA(Slow) — pre-computed via Skender.Stock.Indicators.GetEma
///
/// ENTRY LOGIC:
///   EMA(Fast) crosses above EMA(Slow) → buy signal
///   EMA(Fast) crosses below EMA(Slow) → exit long signal
/// </summary>
public class MACrossoverStrategy_Safe : StrategyBase
{
    private readonly int _fastPeriod;
    private readonly int _slowPeriod;

    List<Skender.Stock.Indicators.EmaResult>? _emaFast;
    List<Skender.Stock.Indicators.EmaResult>? _emaSlow;

    public MACrossoverStrategy_Safe(int FastPeriod, int SlowPeriod)
    {
        _fastPeriod = FastPeriod;
        _slowPeriod = SlowPeriod;
    }

    /// <summary>
    /// LSB is fixed at 1, and GenerateSignals only ever sets the long entry and long exit flags.
    /// </summary>
    public override int LSB => 1;
    public override bool EntryAtClose => false;
    public override bool ExitAtClose => false;
    public override int MinimumHoldBars => 0;

    public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
    {
        _emaFast = null;
        _emaSlow = null;
    }

    public override void Initialize(List<MarketData> fullData)
    {
        var quotes = fullData.ToQuote();

        _emaFast = quotes.GetEma(_fastPeriod).ToList();
        _emaSlow = quotes.GetEma(_slowPeriod).ToList();
    }

    public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
    {
        var signals = new SignalPacket();
        int i = history.Count - 1;

        // A crossing needs the previous and current value, so fewer than two bars, a missing
        // series or an index past either series gives an empty packet.
        if (_emaFast == null || _emaSlow == null || i < 1 || i >= _emaFast.Count || i >= _emaSlow.Count)
            return signals;

        var fastPrev = _emaFast[i - 1];
        var slowPrev = _emaSlow[i - 1];
        var fastCurr = _emaFast[i];
        var slowCurr = _emaSlow[i];

        // The early warm-up values are null, so no signal fires until both averages exist on both
        // bars.
        if (fastPrev.Ema == null || slowPrev.Ema == null || fastCurr.Ema == null || slowCurr.Ema == null)
            return signals;

        // Equality on the previous bar counts as not yet crossed. For example, fast 10 and slow 10
        // followed by fast 10.5 and slow 10.2 is a bullish cross.
        bool bullishCross = fastPrev.Ema <= slowPrev.Ema && fastCurr.Ema > slowCurr.Ema;
        bool bearishCross = fastPrev.Ema >= slowPrev.Ema && fastCurr.Ema < slowCurr.Ema;

        if (openTrade == null)
        {
            if (bullishCross)
            {
                if (!CheckLongFilter(i)) return signals;
                signals.LongEntry = true;
                signals.LongEntryReason = $"EMA({_fastPeriod}) crossed above EMA({_slowPeriod})";
            }
        }
        else if (openTrade.PositionType == PositionType.Long)
        {
            // The exit is not gated by the long filter, so a downward crossing always closes an
            // open long.
            if (bearishCross)
            {
                signals.LongExit = true;
                signals.LongExitReason = $"EMA({_fastPeriod}) crossed below EMA({_slowPeriod})";
            }
        }

        return signals;
    }

    /// <summary>
    /// Every per-direction hook returns false, so all decisions come from GenerateSignals.
    /// </summary>
    public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
    public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
    public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
}
