/*
 * Trades crossings of the stochastic oscillator's K and D lines, computed once in Initialize with
 * GetStoch and read at the index of the latest bar. When flat, K rising to or through D signals a
 * long and K falling to or through it signals a short, within LSB and the direction filters. With
 * a position open, the optional percentage stop is checked first. Otherwise an opposite crossing
 * closes the position and, if LSB allows, opens the reverse position in the same packet.
 * GetStopLoss reports the stop's initial level when one is configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    public class StochasticKDStrategy : StrategyBase
    {
        private readonly int _lookbackPeriods;
        private readonly int _signalPeriods;
        private readonly int _smoothPeriods;
        private readonly int _lsb;
        private readonly double _stopLossPercent;
        /// <summary>
        /// The stop is created only when StopLossPercent is positive. When it is null, the stop
        /// exit is skipped and GetStopLoss returns null.
        /// </summary>
        private readonly TradeSignalsStopLoss? _sl;

        private List<StochResult>? _stochastic;

        public StochasticKDStrategy(int LookbackPeriods, int SignalPeriods, int SmoothPeriods,
            int LSB, double StopLossPercent) : base()
        {
            _lookbackPeriods = LookbackPeriods;
            _signalPeriods = SignalPeriods;
            _smoothPeriods = SmoothPeriods;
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
            _stochastic = null;
        }

        public override void Initialize(List<MarketData> fullData)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var quotes = fullData.ToQuote();
            _stochastic = quotes.GetStoch(_lookbackPeriods, _signalPeriods, _smoothPeriods).ToList();

            sw.Stop();
        }

        #region signal generation

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            var signals = new SignalPacket();
            int i = history.Count - 1;

            // Too few bars, or an index beyond the computed series, gives an empty packet. The
            // index assumes history matches the list passed to Initialize.
            if (_stochastic == null || i < 1 || i >= _stochastic.Count) return signals;

            if (openTrade != null)
            {
                // The stop check comes before the crossing test and returns at once, so no
                // reversal entry follows a stop exit.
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

                var prevStoch = _stochastic[i - 1];
                var currStoch = _stochastic[i];

                // A null K or D, as during warm-up, leaves the position untouched on this bar.
                if (!prevStoch.K.HasValue || !prevStoch.D.HasValue ||
                    !currStoch.K.HasValue || !currStoch.D.HasValue)
                    return signals;

                // The previous bar needs a strict gap, but the current bar may just touch. For
                // example, K 20 under D 25 followed by K 26 against D 24 is bullish, and K 24
                // against D 24 also counts.
                bool bullishCross = prevStoch.K.Value < prevStoch.D.Value && currStoch.K.Value >= currStoch.D.Value;
                bool bearishCross = prevStoch.K.Value > prevStoch.D.Value && currStoch.K.Value <= currStoch.D.Value;

                // Prevent both signals on same bar
                if (bullishCross && bearishCross) return signals;

                if (openTrade.PositionType == PositionType.Long)
                {
                    if (bearishCross)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = "Stoch K crossed below D";

                        // The exit is already set, so a rejected short filter still returns the
                        // exit on its own.
                        if (_lsb != 1)
                        {
                            if (!CheckShortFilter(i)) return signals;
                            signals.ShortEntry = true;
                            signals.ShortEntryReason = "Reversal: K crossed below D";
                        }
                    }
                }
                else
                {
                    if (bullishCross)
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = "Stoch K crossed above D";

                        // When LSB is -1, only the short exit is sent, with no reversal long.
                        if (_lsb != -1)
                        {
                            if (!CheckLongFilter(i)) return signals;
                            signals.LongEntry = true;
                            signals.LongEntryReason = "Reversal: K crossed above D";
                        }
                    }
                }
            }
            else
            {
                var prevStoch = _stochastic[i - 1];
                var currStoch = _stochastic[i];

                if (!prevStoch.K.HasValue || !prevStoch.D.HasValue ||
                    !currStoch.K.HasValue || !currStoch.D.HasValue)
                    return signals;

                bool bullishCross = prevStoch.K.Value < prevStoch.D.Value && currStoch.K.Value >= currStoch.D.Value;
                bool bearishCross = prevStoch.K.Value > prevStoch.D.Value && currStoch.K.Value <= currStoch.D.Value;

                // Prevent both signals on same bar
                if (bullishCross && bearishCross) return signals;

                // A long needs LSB other than -1 and a short needs LSB other than 1. A rejected
                // long filter returns before the short check.
                if (bullishCross && _lsb != -1)
                {
                    if (!CheckLongFilter(i)) return signals;
                    signals.LongEntry = true;
                    signals.LongEntryReason = "Stoch K crossed above D";
                }

                if (bearishCross && _lsb != 1)
                {
                    if (!CheckShortFilter(i)) return signals;
                    signals.ShortEntry = true;
                    signals.ShortEntryReason = "Stoch K crossed below D";
                }
            }

            return signals;
        }

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // The result is null without a configured stop. Otherwise the stop object computes the
            // initial level from the bar and side.
            return _sl?.GetInitialStopLoss(bar, pos);
        }
        #endregion

        /// <summary>
        /// Every per-direction hook returns false, so all decisions come from GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
    }
}
