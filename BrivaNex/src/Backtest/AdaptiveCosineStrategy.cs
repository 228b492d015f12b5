/*
 * Turns an adaptive cosine amplitude series into bar-by-bar long and short signals for a backtest.
 * Initialize must run first. It stores the data length, merges the up and down cosine outputs into
 * one amplitude list, and derives a -1/0/+1 direction series by comparing each amplitude with the
 * one a fixed number of bars earlier. GenerateSignals then reads both lists at the current bar. It
 * exits on stop loss or take profit, on the final bar when ExitLast is set, or on a direction
 * flip, and it opens trades on flips that pass ApplyFilters.
 */
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest
{
    public class AdaptiveCosineStrategy : StrategyBase
    {
        private readonly int _barsInCycle;
        private readonly int _estDelta;
        private readonly int _momemLeng;
        private readonly int _lsb;
        private readonly double _takeProf;
        private readonly double _stopLoss;
        private readonly bool _exitLast;
        /// <summary>
        /// Built only when StopLoss is positive and left null otherwise; CheckStopLoss and
        /// GetStopLoss both handle the null case.
        /// </summary>
        private readonly TradeSignalsStopLoss _sl;

        private List<double> _amplCosineValues;  // Amplitude: CosineUp or CosineDown
        private List<int> _directionValues;      // -1,0,+1

        // Track total data count to detect last bar
        private int _totalDataCount;

        public AdaptiveCosineStrategy(
            int BarsInCycle = 41,
            int EstDelta = 2,
            int MomemLeng = 0,
            int LSB = 0,
            double TakeProf = 0.0,
            double StopLoss = 0.0,
            bool ExitLast = false)
        {
            _barsInCycle = BarsInCycle;
            _estDelta = EstDelta;
            _momemLeng = MomemLeng;
            _lsb = LSB;
            _takeProf = TakeProf;
            _stopLoss = StopLoss;
            _exitLast = ExitLast;

            if (_stopLoss > 0)
            {
                _sl = new TradeSignalsStopLoss(
                    StopLossType.Percentage,
                    StopLossMethod.CloseOnly,
                    _stopLoss,
                    0);
            }
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars => 0;
        /// <summary>
        /// ApplyFilters also reads the sign of this value: a negative value blocks longs and a
        /// positive one blocks shorts.
        /// </summary>
        public override int LSB => _lsb;

        public override void Initialize(List<MarketData> fullData)
        {
            // Kept so GenerateSignals can recognise the final bar, when history has grown to the
            // full data length.
            _totalDataCount = fullData.Count;

            // Compute Adaptive Cosine using existing IndicatorCalculator
            var result = IndicatorCalculator.CalculateAdaptiveCosine(
                fullData.Select(bar => bar.Close).ToList(),
                _barsInCycle,
                _estDelta,
                1.0);

            // Extract amplitude (Cosine_up or Cosine_down combined)
            if (result.ContainsKey("CosineUp") && result.ContainsKey("CosineDown"))
            {
                // Each bar takes the up value when it is a number and the down value otherwise, so
                // the amplitude is NaN only where both are NaN. The loop length follows CosineUp,
                // and CosineDown is read at the same positions.
                var cosineUp = result["CosineUp"];
                var cosineDown = result["CosineDown"];
                _amplCosineValues = new List<double>();
                for (int i = 0; i < cosineUp.Count; i++)
                {
                    double amplitude = !double.IsNaN(cosineUp[i]) ? cosineUp[i] : cosineDown[i];
                    _amplCosineValues.Add(amplitude);
                }
            }
            else
            {
                // Without both keys the amplitude is all zeros. Every direction is then 0, so no
                // direction-based signal can fire.
                _amplCosineValues = new List<double>(new double[fullData.Count]);
            }

            // Compute direction series
            _directionValues = CalculateDirectionSeries(fullData);
        }

        private List<int> CalculateDirectionSeries(List<MarketData> fullData)
        {
            var direction = new List<int>();
            // Only the magnitude of EstDelta sets the look-back, so both branches below compare
            // the current amplitude with the one delta bars earlier. Example with EstDelta 2 and
            // amplitudes 1.0, 1.2, 1.5, 1.1: bars 0 and 1 get 0, bar 2 gets sign(1.5 - 1.0) = +1,
            // and bar 3 gets sign(1.1 - 1.2) = -1. With EstDelta 0 every bar is compared with
            // itself and gets 0.
            int delta = Math.Abs(_estDelta);

            if (_amplCosineValues == null)
            {
                return Enumerable.Repeat(0, fullData.Count).ToList();
            }

            for (int i = 0; i < fullData.Count; i++)
            {
                // Bars without delta earlier values are neutral, and so are bars whose own
                // amplitude is NaN. A NaN at the earlier bar also leaves the direction at 0.
                if (i < delta || double.IsNaN(_amplCosineValues[i]))
                {
                    direction.Add(0);
                    continue;
                }

                int dir = 0;
                if (_estDelta > 0)
                {
                    // Compare with same bar in previous cycle (i - delta)
                    double current = _amplCosineValues[i];
                    double previous = _amplCosineValues[i - delta];
                    if (!double.IsNaN(previous))
                    {
                        dir = Math.Sign(current - previous);
                    }
                }
                else
                {
                    // Negative delta: compare with the bar |delta| bars back
                    double current = _amplCosineValues[i];
                    double past = _amplCosineValues[i - delta];
                    if (!double.IsNaN(past))
                    {
                        dir = Math.Sign(current - past);
                    }
                }
                direction.Add(dir);
            }
            return direction;
        }

        private bool ApplyFilters(int barIndex, bool isLong, List<MarketData> history)
        {
            if (_amplCosineValues == null || _directionValues == null)
                return false;

            // An index past the amplitude series is rejected before any list is read.
            if (barIndex >= _amplCosineValues.Count)
                return false;

            // Entry requires a direction change (dir[i] != dir[i-1])
            if (barIndex > 0 && _directionValues[barIndex] == _directionValues[barIndex - 1])
                return false;

            // MOM longer-term filter
            if (_momemLeng > 0 && barIndex >= _momemLeng)
            {
                // Momentum is the current close minus the close MomemLeng bars back. A zero change
                // passes both sides, and bars earlier than MomemLeng skip the check. Example:
                // MomemLeng 10 with closes 102 now and 105 then gives -3, which rejects a long.
                double currentClose = history[barIndex].Close;
                double pastClose = history[barIndex - _momemLeng].Close;
                double mom = currentClose - pastClose;
                if (isLong && mom < 0) return false;
                if (!isLong && mom > 0) return false;
            }

            // LSB filter
            if (isLong && _lsb < 0) return false;
            if (!isLong && _lsb > 0) return false;

            // Long/Short specific external filter (optional)
            if (isLong && !CheckLongFilter(barIndex)) return false;
            if (!isLong && !CheckShortFilter(barIndex)) return false;

            return true;
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
        {
            var signals = new SignalPacket();
            // The last history index is used as the position in both precomputed series, so
            // history must start at the same bar as the data given to Initialize.
            int i = history.Count - 1; // current bar index

            // At least two bars are needed, because every decision compares the current direction
            // with the previous one.
            if (i < 1 || _directionValues == null || _amplCosineValues == null)
                return signals;

            if (i >= _directionValues.Count || i >= _amplCosineValues.Count)
                return signals;

            int currentDir = _directionValues[i];
            int prevDir = _directionValues[i - 1];
            double currentAmp = _amplCosineValues[i];

            // Handle "Exit on Last Bar" for optimization mode
            if (_exitLast && history.Count == _totalDataCount)
            {
                // On the final bar any open position is closed and no entry is considered, so the
                // run ends flat. Stop loss and reversal checks are skipped on that bar.
                if (openTrade != null)
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = "Exit on last bar (optimization)";
                    }
                    else
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = "Exit on last bar (optimization)";
                    }
                }
                return signals;
            }

            if (openTrade != null)
            {
                // Check stop loss first
                string slReason;
                // Stop loss and take profit take precedence. When either fires, the position is
                // closed and the reversal logic, including any opposite entry, is skipped for this
                // bar.
                if (CheckStopLoss(history, currentBar, openTrade, out slReason))
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = slReason;
                    }
                    else
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = slReason;
                    }
                    return signals;
                }

                // Check reversal
                if (openTrade.PositionType == PositionType.Long)
                {
                    // Direction turned negative -> exit long and short entry
                    if (currentDir < 0 && prevDir >= 0)
                    {
                        // The exit does not depend on filters; the opposite short entry is added
                        // only when ApplyFilters accepts it at this bar.
                        signals.LongExit = true;
                        signals.LongExitReason = $"Direction reversal to negative (Cosine={currentAmp:F4})";

                        if (ApplyFilters(i, false, history))
                        {
                            signals.ShortEntry = true;
                            signals.ShortEntryReason = "Reversal from long (direction turned negative)";
                        }
                    }
                }
                else // Short position
                {
                    if (currentDir > 0 && prevDir <= 0)
                    {
                        // Mirrors the long case: the exit is unconditional once direction flips
                        // positive, while the long entry needs ApplyFilters.
                        signals.ShortExit = true;
                        signals.ShortExitReason = $"Direction reversal to positive (Cosine={currentAmp:F4})";

                        if (ApplyFilters(i, true, history))
                        {
                            signals.LongEntry = true;
                            signals.LongEntryReason = "Reversal from short (direction turned positive)";
                        }
                    }
                }
            }
            else // No open position
            {
                // Long entry on direction turning positive
                if (currentDir > 0 && prevDir <= 0)
                {
                    if (ApplyFilters(i, true, history))
                    {
                        signals.LongEntry = true;
                        signals.LongEntryReason = $"Direction turned positive (Cosine={currentAmp:F4})";
                    }
                }

                // Short entry on direction turning negative
                if (currentDir < 0 && prevDir >= 0)
                {
                    // Cannot fire on the same bar as the long check above, since the current
                    // direction cannot be both positive and negative.
                    if (ApplyFilters(i, false, history))
                    {
                        signals.ShortEntry = true;
                        signals.ShortEntryReason = $"Direction turned negative (Cosine={currentAmp:F4})";
                    }
                }
            }

            return signals;
        }

        private bool CheckStopLoss(List<MarketData> history, MarketData currentBar, Trade openTrade, out string exitReason)
        {
            exitReason = null;
            if (_sl != null && _sl.IsStopLossTriggered(history, currentBar, openTrade))
            {
                // The stop loss test is delegated to the configured object and is reported before
                // take profit is considered.
                exitReason = $"Stop loss triggered ({_stopLoss}%)";
                return true;
            }

            // Take profit
            if (_takeProf > 0)
            {
                double entryPrice = openTrade.EntryPrice;
                double currentPrice = currentBar.Close;
                if (openTrade.PositionType == PositionType.Long)
                {
                    // Take profit compares the close with a percentage target from the entry
                    // price. Example: entry 100 and TakeProf 5 give a target of 105 for a long,
                    // reached when the close is at or above it.
                    double takeProfPrice = entryPrice * (1 + _takeProf / 100.0);
                    if (currentPrice >= takeProfPrice)
                    {
                        exitReason = $"Take profit triggered ({_takeProf}% at {takeProfPrice:F2})";
                        return true;
                    }
                }
                else
                {
                    // For a short the target sits below entry, so entry 100 and TakeProf 5 give
                    // 95, reached when the close is at or below it.
                    double takeProfPrice = entryPrice * (1 - _takeProf / 100.0);
                    if (currentPrice <= takeProfPrice)
                    {
                        exitReason = $"Take profit triggered ({_takeProf}% at {takeProfPrice:F2})";
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// All four per-side hooks return false, so every signal this class emits is built in
        /// GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // Returns null when no stop loss percentage was configured.
            return _sl?.GetInitialStopLoss(bar, pos);
        }
    }
}
