/*
 * Trades crossings of the MACD line over its signal line, with an optional percentage stop loss.
 * It works through GenerateSignals, and the single-step entry and exit methods always return
 * false. Initialize computes both lines once from the closes of the full data. GenerateSignals
 * reads them at the last index of the history it receives, so that history must start at the same
 * bar. With a trade open it checks the stop first, then exits on the opposite cross and may
 * reverse; when flat it enters on a cross, subject to LSB and the base class side filters.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// MACD Crossover Strategy
    /// Long: MACD line crosses above signal line
    /// Exit/Reversal: Opposite cross occurs
    /// </summary>
    public class MACDCrossoverStrategy : StrategyBase
    {
        private readonly int _fastLength;
        private readonly int _slowLength;
        private readonly int _signalLength;
        /// <summary>
        /// 1 disallows shorts, -1 disallows longs, and any other value allows both.
        /// </summary>
        private readonly int _lsb;
        /// <summary>
        /// Null when StopLossPercent is zero or negative, which turns off both the stop check and
        /// GetStopLoss.
        /// </summary>
        private readonly TradeSignalsStopLoss? _sl;

        // storage of indicator values (aligned with data index)
        private List<double>? _macdLine;
        private List<double>? _signalLine;

        public MACDCrossoverStrategy(
            int FastLength,
            int SlowLength,
            int SignalLength,
            int LSB,
            double StopLossPercent)
        {
            _fastLength = FastLength;
            _slowLength = SlowLength;
            _signalLength = SignalLength;
            _lsb = LSB;
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(
                      StopLossType.Percentage,
                      StopLossMethod.CloseOnly,
                      StopLossPercent,
                      0)
                : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;
        public override int  MinimumHoldBars  => 0;   // exit/reverse at bar-B open
        public override int  LSB                  => _lsb;

        public override void Initialize(List<MarketData> fullData)
        {
            // Only closing prices feed the MACD calculation.
            var decimals = new List<double>();
            foreach(var bar in fullData)
            {
                decimals.Add((double)bar.Close);
            }
            var state = IndicatorCalculator.CalculateMACD(decimals, _fastLength, _slowLength, _signalLength);
            // A missing key leaves an empty list, which makes TryGetMACDValues fail for every bar,
            // so no signals are produced.
            _macdLine   = state.ContainsKey("MACD")   ? state["MACD"]   : new List<double>();
            _signalLine = state.ContainsKey("Signal") ? state["Signal"] : new List<double>();
        }

        /// <summary>
        /// Helper method to safely access MACD values with proper bounds checking
        /// </summary>
        private bool TryGetMACDValues(int i, out double macd0, out double macd1, out double signal0, out double signal1)
        {
            macd0 = macd1 = signal0 = signal1 = 0;

            if (_macdLine == null || _signalLine == null)
            {
                return false;
            }

            // Need a previous value to compare
            if (i < 1 || i >= _macdLine.Count)
            {
                return false;
            }

            // Suffix 0 is the bar at index i and suffix 1 the bar before it.
            macd0 = _macdLine[i];
            macd1 = _macdLine[i - 1];
            signal0 = _signalLine[i];
            signal1 = _signalLine[i - 1];

            // Check for NaN values
            return !double.IsNaN(macd0) && !double.IsNaN(macd1) &&
                   !double.IsNaN(signal0) && !double.IsNaN(signal1);
        }

        public override SignalPacket GenerateSignals(
            List<MarketData> history,
            MarketData       currentBar,
            Trade?           openTrade)
        {
            var sig = new SignalPacket();
            int i = history.Count - 1;

            // Every later check, the stop loss included, runs only on bars where two consecutive
            // MACD and signal pairs are valid; otherwise an empty packet is returned.
            if (!TryGetMACDValues(i, out double macd0, out double macd1,
                                  out double sig0, out double sig1))
                return sig;

            // The previous bar may sit on the signal line: MACD -0.2 against signal -0.1, then
            // 0.05 against 0.0, is a bullish cross. The strict comparison on the current bar means
            // the two flags are never both true.
            bool bullishCross = macd0 > sig0 && macd1 <= sig1;
            bool bearishCross = macd0 < sig0 && macd1 >= sig1;

            // ------------ exit / reversal handling ------------
            if (openTrade != null)
            {
                // Comparing to true treats a missing stop-loss object as not triggered.
                if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true)
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        sig.LongExit = true;
                        sig.LongExitReason = "Stop loss triggered";
                    }
                    else
                    {
                        sig.ShortExit = true;
                        sig.ShortExitReason = "Stop loss triggered";
                    }
                    return sig; // stop loss takes priority
                }

                if (openTrade.PositionType == PositionType.Long)
                {
                    if (bearishCross) // long closed on MACD < signal
                    {
                        sig.LongExit   = true;
                        sig.LongExitReason = $"Bearish MACD cross (MACD={macd0:F4} < Signal={sig0:F4})";

                        if (_lsb != 1)  // Can reverse to short if not long-only
                        {
                            // A blocked short filter still leaves the long exit set, so the
                            // position closes without reversing.
                            if (!CheckShortFilter(i))
                                return sig;

                            sig.ShortEntry  = true;
                            sig.ShortEntryReason = "Reversal from long (bearish cross)";
                        }
                    }
                }
                else // short trade open
                {
                    if (bullishCross) // short closed on MACD > signal
                    {
                        sig.ShortExit   = true;
                        sig.ShortExitReason = $"Bullish MACD cross (MACD={macd0:F4} > Signal={sig0:F4})";

                        if (_lsb != -1)  // Can reverse to long if not short-only
                        {
                            // The short exit stands even when the long filter blocks the reversal.
                            if (!CheckLongFilter(i))
                                return sig;

                            sig.LongEntry  = true;
                            sig.LongEntryReason = "Reversal from short (bullish cross)";
                        }
                    }
                }
            }
            else
            {
                // flat - look for new entries
                if (bullishCross && _lsb != -1)
                {
                    // Only one cross can be true per bar, so this early return never skips a short
                    // entry.
                    if (!CheckLongFilter(i))
                        return sig;
                    sig.LongEntry = true;
                    sig.LongEntryReason = $"Bullish MACD cross (MACD={macd0:F4} > Signal={sig0:F4})";
                }

                if (bearishCross && _lsb != 1)
                {
                    if (!CheckShortFilter(i))
                        return sig;
                    sig.ShortEntry = true;
                    sig.ShortEntryReason = $"Bearish MACD cross (MACD={macd0:F4} < Signal={sig0:F4})";
                }
            }

            return sig;
        }

        // fallback single-step signals not used
        public override bool EnterLong(List<MarketData> history, MarketData currentBar)  => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong (List<MarketData> history, MarketData currentBar, Trade openTrade)  => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// Returns the stop helper's initial level, or null when no stop is configured.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
            => _sl?.GetInitialStopLoss(bar, pos);
    }
}
