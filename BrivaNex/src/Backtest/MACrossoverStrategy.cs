/*
 * Long-only strategy that buys when a fast EMA crosses above a slow EMA and exits when it crosses
 * back below. Both EMA series are computed once over the full data in Initialize, and
 * GenerateSignals reads them at the current bar's index in history, so history has to line up with
 * the data given to Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class MACrossoverStrategy : StrategyBase
    {
        private readonly int _fastPeriod;
        private readonly int _slowPeriod;
        /// <summary>
        /// Null until Initialize runs; InitializeMetadata clears them again.
        /// </summary>
        private List<EmaResult> _emaFast;
        private List<EmaResult> _emaSlow;

        public MACrossoverStrategy(int FastPeriod, int SlowPeriod) 
        {
            _fastPeriod = FastPeriod;
            _slowPeriod = SlowPeriod;
        }
        /// <summary>
        /// Only long signals are produced below.
        /// </summary>
        public override int LSB => 1;
        public override bool EntryAtClose  => false;
        public override bool ExitAtClose   => false;
        public override int MinimumHoldBars => 0;
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            _emaFast = null;
            _emaSlow = null;
        }

        public override void Initialize(List<MarketData> fullData)
        {
            var quotes = fullData.ToQuote();
            _emaFast = Skender.Stock.Indicators.Indicator.GetEma(quotes, _fastPeriod).ToList();
            _emaSlow = Skender.Stock.Indicators.Indicator.GetEma(quotes, _slowPeriod).ToList();
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            var signal = new SignalPacket();
            int lastIdx = history.Count - 1;

            // Skips the bar when Initialize has not run, when there is no previous bar, or when
            // history is longer than the EMA series.
            if (_emaFast == null || _emaSlow == null
                || lastIdx < 1
                || lastIdx >= _emaFast.Count
                || lastIdx >= _emaSlow.Count)
            {
                return signal;
            }

            var prevFast = _emaFast[lastIdx - 1];
            var prevSlow = _emaSlow[lastIdx - 1];
            var currFast = _emaFast[lastIdx];
            var currSlow = _emaSlow[lastIdx];

            // EMA values are null during warm-up, so no cross is judged there.
            if (prevFast.Ema == null || prevSlow.Ema == null || currFast.Ema == null || currSlow.Ema == null)
            {
                return signal;
            }

            // Equal values on the previous bar still count; e.g. 10 vs 10 followed by 10.2 vs 10.1
            // is an upward cross.
            bool crossedUp = prevFast.Ema <= prevSlow.Ema && currFast.Ema > currSlow.Ema;
            bool crossedDown = prevFast.Ema >= prevSlow.Ema && currFast.Ema < currSlow.Ema;

            if (openTrade != null)
            {
                if (openTrade.PositionType == PositionType.Long)
                {
                    // Only a downward cross closes a long; an open short never gets an exit here.
                    if (crossedDown)
                    {
                        signal.LongExit = true;
                        signal.LongExitReason = $"EMA({_fastPeriod}) crossed below EMA({_slowPeriod})";
                    }
                }
            }
            else
            {
                if (crossedUp)
                {
                    if (!CheckLongFilter(lastIdx))
                        return signal;

                    signal.LongEntry = true;
                    signal.LongEntryReason = $"EMA({_fastPeriod}) crossed above EMA({_slowPeriod})";
                }
            }

            return signal;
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
