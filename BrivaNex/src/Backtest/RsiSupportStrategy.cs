/*
 * Trades RSI crossings of fixed support and resistance levels, using an RSI series computed once
 * in Initialize. The series is read at the index of the latest bar, so history must line up with
 * the list given to Initialize. When flat, RSI rising through support signals a long and falling
 * through resistance signals a short, each gated by LSB and its direction filter. With a position
 * open, the optional percentage stop is checked first; after that, a long exits on the resistance
 * crossing and a short on the support crossing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.Indicators;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class RsiSupportStrategy : StrategyBase
    {
        private readonly int _rsiPeriod;
        private readonly double _support;
        private readonly double _resistance;
        private readonly int _lsb;
        private readonly double _stopLossPercent;
        /// <summary>
        /// The stop is created only when StopLossPercent is positive. When it is null, both the
        /// stop exit and GetStopLoss are disabled.
        /// </summary>
        private readonly TradeSignalsStopLoss? _sl;

        private List<Skender.Stock.Indicators.RsiResult>? _rsiResults;

        public RsiSupportStrategy(int RsiPeriod, double SupportLevel, double ResistanceLevel,
            int LSB, double StopLossPercent) : base()
        {
            _rsiPeriod = RsiPeriod;
            _support   = SupportLevel;
            _resistance = ResistanceLevel;
            _lsb = LSB;
            _stopLossPercent = StopLossPercent;
            _sl = StopLossPercent > 0 ? new TradeSignalsStopLoss(BrivaNex.Backtest.StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0) : null;
        }

        public override int LSB => _lsb;
        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override int MinimumHoldBars => 0;

        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            _rsiResults = null;
        }

        public override void Initialize(List<MarketData> fullData)
        {
            var quotes = fullData.ToQuote();
            _rsiResults = quotes.GetRsi(_rsiPeriod).ToList();
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            var signals = new SignalPacket();
            int i = history.Count - 1;

            // Fewer than two bars, or an index beyond the RSI series, gives an empty packet.
            if (_rsiResults == null || i < 1 || i >= _rsiResults.Count) return signals;

            // Despite the names, currentResult holds the previous bar's RSI and nextResult the
            // latest bar's. A crossing compares the two.
            var currentResult = _rsiResults[i - 1];
            var nextResult = _rsiResults[i];

            // RSI is null during warm-up, which yields an empty packet.
            if (!currentResult.Rsi.HasValue || !nextResult.Rsi.HasValue) return signals;

            double rsiCurrent = (double)currentResult.Rsi.Value;
            double rsiNext = (double)nextResult.Rsi.Value;

            if (openTrade != null)
            {
                // A triggered stop returns at once, so a crossing on the same bar adds nothing.
                if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) ?? false)
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = "Stop loss triggered";
                    }
                    else
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = "Stop loss triggered";
                    }
                    return signals;
                }

                bool crossBelowResistance = (rsiCurrent >= _resistance && rsiNext < _resistance);
                // For example, with support at 30, an RSI of 28 on the previous bar and 31 on this
                // one is a cross above support. Sitting at exactly 30 before counts, but landing
                // on exactly 30 after does not.
                bool crossAboveSupport = (rsiCurrent <= _support && rsiNext > _support);

                if (openTrade.PositionType == PositionType.Long)
                {
                    if (crossBelowResistance)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = $"RSI crossed below resistance ({_resistance})";
                    }
                }
                else
                {
                    if (crossAboveSupport)
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = $"RSI crossed above support ({_support})";
                    }
                }
            }
            else
            {
                bool crossBelowResistance = (rsiCurrent >= _resistance && rsiNext < _resistance);

                // If the long filter rejects, the method returns before the short check, so a
                // short on the same bar is skipped too.
                if (rsiCurrent <= _support && rsiNext > _support && _lsb != -1)
                {
                    if (!CheckLongFilter(i)) return signals;
                    signals.LongEntry = true;
                    signals.LongEntryReason = $"RSI crossed above support ({_support})";
                }

                // For example, with resistance at 70, an RSI of 72 then 68 signals a short when
                // LSB is not 1.
                if (crossBelowResistance && _lsb != 1)
                {
                    if (!CheckShortFilter(i)) return signals;
                    signals.ShortEntry = true;
                    signals.ShortEntryReason = $"RSI crossed below resistance ({_resistance})";
                }
            }

            return signals;
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // The result is null when no stop is configured. Otherwise the stop object derives the
            // initial level from the bar and side.
            return _sl?.GetInitialStopLoss(bar, pos);
        }

        /// <summary>
        /// Every per-direction hook returns false, so all decisions come from GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    }
}
