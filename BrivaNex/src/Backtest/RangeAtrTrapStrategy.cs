/*
 * Trades breakouts from a price range measured over recent bars. It goes long when the close
 * clears the range high by a multiple of ATR, and short when the close falls that far below the
 * range low. A position closes when the close returns to the edge it broke. Initialize computes
 * the ATR series once. Each call then recomputes the range edges from the history it receives and
 * reads ATR at that history's last index, so the history must start at the same bar as the data.
 */
using Skender.Stock.Indicators;
using BrivaNex.Models;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest
{
    public class RangeAtrTrapStrategy : StrategyBase
    {
        private readonly int    _rangeSessions,
                                _atrPeriod,
                                _lsb;           // 0 = both, 1 = long only, –1 = short only
        private readonly double _atrMultiple;
        /// <summary>
        /// One ATR result per bar of the data passed to Initialize; null before Initialize, which
        /// blocks both entries.
        /// </summary>
        private List<AtrResult>? _atrSeries;
        
        public RangeAtrTrapStrategy(int RangeSessions = 12,
                                    int AtrPeriod     = 14,
                                    double AtrMultiple = 2.0,
                                    int LSB            = 0)
        {
            _rangeSessions = RangeSessions;
            _atrPeriod     = AtrPeriod;
            _atrMultiple   = AtrMultiple;
            _lsb           = LSB;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose  => false;
        public override int  MinimumHoldBars => 0;      // exit/reverse at bar-B open

        public override void Initialize(List<MarketData> fullData)
        {
            var quotes = fullData.ToQuote();
            _atrSeries = quotes.GetAtr(_atrPeriod).ToList();
        }

        public override bool EnterLong(List<MarketData> history, MarketData current)
        {
            if (_lsb == -1 || _atrSeries == null) return false; // short-only mode
            
            var (rangeHigh, _) = GetRangeEdges(history);
            if (rangeHigh == null) return false;

            int index = history.Count-1;
            if (!CheckLongFilter(index)) return false;

            // ATR is null during warm-up and falls back to 0, making the threshold the range high
            // itself. Range high 105, ATR 1.5 and multiple 2 need a close of 108 or more.
            double atrVal = _atrSeries[index].Atr ?? 0;
            return current.Close >= rangeHigh + _atrMultiple * atrVal;
        }

        // === B) Trigger a *new* Short when close ≤ range_low − k·ATR ===
        public override bool EnterShort(List<MarketData> history, MarketData current)
        {
            if (_lsb == 1 || _atrSeries == null) return false; // long-only mode
            
            var (_, rangeLow) = GetRangeEdges(history);
            if (rangeLow == null) return false;

            int index = history.Count-1;
            if (!CheckShortFilter(index)) return false;

            double atrVal = _atrSeries[index].Atr ?? 0;
            // Same fallback: range low 95, ATR 1.5 and multiple 2 need a close of 92 or less.
            return current.Close <= rangeLow - _atrMultiple * atrVal;
        }

        // === C) Cover a Long when price closes at or below range_high ===
        public override bool ExitLong(List<MarketData> history, MarketData current, Trade open)
        {
            if (_lsb == -1 || open.PositionType != PositionType.Long) return false; // not a long position
            
            var (rangeHigh, _) = GetRangeEdges(history);
            // Compares with the range high recomputed from the current history, not the level at
            // entry.
            return rangeHigh != null && current.Close <= rangeHigh;
        }

        // === D) Cover a Short when price closes at or above range_low ===
        public override bool ExitShort(List<MarketData> history, MarketData current, Trade open)
        {
            if (_lsb == 1 || open.PositionType != PositionType.Short) return false; // not a short position
            
            var (_, rangeLow) = GetRangeEdges(history);
            return rangeLow != null && current.Close >= rangeLow;
        }

        private (double? high, double? low) GetRangeEdges(List<MarketData> history)
        {
            // Fixed at 26 bars per session, so the default 12 sessions span 312 bars.
            int barsPerSession = 26;
            int barsNeeded     = _rangeSessions * barsPerSession;
            // With enough history, the window is the barsNeeded bars before the last one: 1000
            // bars and 312 needed cover indices 687 to 998. When start is clamped to 0, the window
            // runs from the first bar through the last one.
            int start      = history.Count - 1 - barsNeeded;

            if (start < 0) start = 0;              // warm-up just trims range
            var window = history.Skip(start).Take(barsNeeded);
            if (!window.Any()) return (null, null); // defensive
            
            double high = window.Max(b => b.High);
            double low  = window.Min(b => b.Low);
            return (high, low);
        }
    }
}
