/*
 * Turns closing prices into a weighted velocity series, then turns its zero crossings (mode 1) or
 * turning points (any other mode) into long and short entry and exit flags. Initialize computes
 * the whole series once from the full dataset. GenerateSignals then reads the value at the last
 * history index and the one or two before it, so Initialize must run first or every packet comes
 * back empty. With a position open, the stop loss is checked before any velocity exit, and a
 * velocity exit can also set an entry in the opposite direction; when flat, only entries are set.
 * Four wait fields carry a pending signal from one call to the next, counting bars on which its
 * condition still holds before it is acted on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.Backtest;

namespace BrivaNex.Strategy.JCVelocity
{
    /// <summary>
    /// JC Velocity Strategy - Signal-based trend following using JC Velocity indicator
    /// 
    /// This is a SIGNAL-BASED strategy that uses JC Velocity indicator for trend detection. 
    /// Different from momentum strategies - uses velocity crossovers or direction changes.
    /// 
    /// Mode 1 (CrossoverOrDirection=1): Signal on crossover (velocity crossing above/below zero)
    /// Mode 2 (CrossoverOrDirection=2): Signal on direction (velocity rising vs falling)
    /// 
    /// Wait Period (WaitPeriod): Signal must remain valid for N consecutive bars before executing.
    /// If signal breaks during wait, counter resets. Set to 0 for immediate execution.
    /// </summary>
    public class JCVelocityStrategy : StrategyBase
    {
        // Parameters
        private readonly int _length;
        /// <summary>
        /// A value of 1 selects the crossover rules; any other value falls through to the direction
        /// rules.
        /// </summary>
        private readonly int _signalMode;
        /// <summary>
        /// With 0, a signal acts on its trigger bar. Otherwise the trigger bar itself counts as the
        /// first waiting bar, so 1 behaves like 0 and N acts on the Nth bar counting the trigger.
        /// </summary>
        private readonly int _waitPeriod;
        private readonly double _stopLossPercent;
        /// <summary>
        /// Compared only with 1 and -1: 1 suppresses short entries, -1 suppresses long entries, and
        /// any other value allows both. Exit flags are never suppressed by it.
        /// </summary>
        private readonly int _lsb;
        /// <summary>
        /// Null when StopLossPercent is zero or negative. Every use goes through ?., so a null here
        /// skips the stop check and makes GetStopLoss return null.
        /// </summary>
        private readonly TradeSignalsStopLoss _sl;

        // Pre-calculated indicator arrays
        private List<double> _velocity;

        // Wait Period state tracking
        private int _longWaitCount = 0;
        /// <summary>
        /// Each flag marks a pending signal, and its counter holds how many consecutive bars,
        /// trigger included, its condition has held. A trigger that sets one side's flag always
        /// clears the other side's, so at most one flag is true. The fields persist across calls
        /// and across the switch between flat and open handling.
        /// </summary>
        private int _shortWaitCount = 0;
        private bool _longWaiting = false;
        private bool _shortWaiting = false;

        /// <summary>
        /// The parameter names match the Name values listed in GetDefinition.
        /// </summary>
        public JCVelocityStrategy(int Length, int CrossoverOrDirection, int WaitPeriod, double StopLossPercent, int LSB)
        {
            _length = Length;
            _signalMode = CrossoverOrDirection;
            _waitPeriod = WaitPeriod;
            _stopLossPercent = StopLossPercent;
            _lsb = LSB;

            // Initialize SL instance (one-time construction)
            _sl = StopLossPercent > 0 ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0) : null;
        }

        /// <summary>
        /// Exposes the stored trade-side value through the base class property.
        /// </summary>
        public override int LSB => _lsb;
        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;

        /// <summary>
        /// Clears only the wait state; _velocity is left as Initialize built it.
        /// </summary>
        public override void InitializeMetadata(string symbol, DateTime startDate, DateTime endDate, int barCount)
        {
            // Reset wait period trackers
            _longWaitCount = 0;
            _shortWaitCount = 0;
            _longWaiting = false;
            _shortWaiting = false;
        }

        /// <summary>
        /// [OBSOLETE] Pre-calculate JC Velocity indicator for entire dataset (O(N) once per backtest)
        /// </summary>
        [Obsolete("Using obsolete Initialize for pre-calculation")]
        public override void Initialize(List<MarketData> fullData)
        {
            // Simple benchmarking for production diagnosis
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            // Only closes feed the indicator. Index k of _velocity lines up with fullData[k],
            // which GenerateSignals relies on when it reads at history.Count - 1.
            var closes = fullData.Select(bar => bar.Close).ToList();
            _velocity = CalculateJCVelocity(closes, _length);

            // Reset wait period trackers
            _longWaitCount = 0;
            _shortWaitCount = 0;
            _longWaiting = false;
            _shortWaiting = false;
            
            sw.Stop();
        }

        /// <summary>
        /// JC Velocity indicator calculation.
        /// Over the last Length+1 bars, with descending weights w = Length..0,
        /// velocity = sum(C*w*w)/sum(w*w) - sum(C*w)/sum(w).
        /// The first Length bars are NaN.
        /// </summary>
        private List<double> CalculateJCVelocity(List<double> prices, int length)
        {
            int n = prices.Count;
            List<double> velocity = new List<double>(n);

            for (int i = 0; i < n; i++)
            {
                // Bars before index length lack a full window. Their NaN is rejected by
                // TryGetVelocityValues, so the first bar that can produce a signal is index length
                // + 1.
                if (i < length)
                {
                    velocity.Add(double.NaN);
                    continue;
                }

                double num = 0;
                double sumN = 0;
                double sumWeight = 0;
                double sumDfN = 0;
                
                // The window runs from i back to i - length. The oldest bar gets weight 0 and adds
                // nothing, so in effect length bars count. With length 0 the only weight is 0,
                // every sum stays 0 and every value is 0.
                for (int j = 0; j <= length; j++)
                {
                    int idx = i - j;
                    if (idx >= 0 && idx < n)
                    {
                        double weight = length - j; // Descending weights 'length' -> '0'
                        double pr = prices[idx];
                        
                        num += pr * weight;
                        
                        // sumN / sumDfN is a mean weighted by w squared, which leans harder on
                        // recent bars than the linear mean num / sumWeight. For steadily rising
                        // closes the difference is therefore positive, and for falling closes it
                        // is negative.
                        sumN += pr * weight * weight;
                        sumWeight += weight;
                        sumDfN += weight * weight;
                    }
                }

                double v = 0;
                // Both sums are zero only when length is 0 or negative, and v then stays 0 instead
                // of dividing by zero.
                if (sumDfN != 0 && sumWeight != 0)
                {
                    // Example: length 2 and closes 10, 11, 12 ending at i give weights 2, 1, 0.
                    // That yields sumN 59, sumDfN 5, num 35 and sumWeight 3, so v = 11.8 - 11.667
                    // = 0.133.
                    v = (sumN / sumDfN) - (num / sumWeight);
                }
                
                velocity.Add(v);
            }

            return velocity;
        }

        /// <summary>
        /// Returns false before Initialize has run, for i outside 1..Count-1, or when either value
        /// is NaN; the caller then returns an empty packet. On the early false returns both out
        /// values are 0.
        /// </summary>
        private bool TryGetVelocityValues(int i, out double vel0, out double vel1)
        {
            vel0 = vel1 = 0;
            if (_velocity == null) return false;
            if (i < 1 || i >= _velocity.Count) return false;

            vel0 = _velocity[i];
            vel1 = _velocity[i - 1];

            return !double.IsNaN(vel0) && !double.IsNaN(vel1);
        }

        /// <summary>
        /// A velocity of exactly 0 counts as above zero in all four zero tests. So a move from -0.1
        /// to 0 is a cross above, and a move from 0 to -0.1 is a cross below.
        /// </summary>
        private bool IsCrossAboveZero(double curr, double prev) => curr >= 0 && prev < 0;
        private bool IsCrossBelowZero(double curr, double prev) => curr < 0 && prev >= 0;
        private bool IsAboveZero(double curr) => curr >= 0;
        private bool IsBelowZero(double curr) => curr < 0;
        /// <summary>
        /// Equal values are neither rising nor falling, so a flat bar cancels any wait in direction
        /// mode.
        /// </summary>
        private bool IsRising(double curr, double prev) => curr > prev;
        private bool IsFalling(double curr, double prev) => curr < prev;

        /// <summary>
        /// LIVE TRADING: Generate signals for current bar using pre-calculated indicator
        /// </summary>
        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            var packet = new SignalPacket();
            // i indexes _velocity, so history must start at the same bar as the data given to
            // Initialize.
            int i = history.Count - 1;

            if (!TryGetVelocityValues(i, out double vel0, out double vel1)) return packet;

            // For Mode 2 (Direction), we need vel2
            double vel2 = 0;
            // vel2 falls back to 0 when i < 2 or its value is NaN, which happens on the first
            // valid bar, i = length + 1; the direction rules then compare vel1 with 0 there.
            // Crossover mode ignores vel2.
            if (i >= 2 && _velocity != null && !double.IsNaN(_velocity[i - 2]))
            {
                vel2 = _velocity[i - 2];
            }

            // The flat-only entry rules run only when no trade is open; with a trade open, entries
            // can come only as reversals from the exit rules.
            if (openTrade != null)
            {
                ProcessOpenPosition(packet, history, currentBar, openTrade, i, vel0, vel1, vel2);
            }
            else
            {
                ProcessFlatPosition(packet, i, vel0, vel1, vel2);
            }

            return packet;
        }

        /// <summary>
        /// On a stop-loss bar the method returns before the velocity rules, so no velocity exit or
        /// reverse entry is set and the wait counters are neither advanced nor cleared.
        /// </summary>
        private void ProcessOpenPosition(SignalPacket packet, List<MarketData> history, MarketData currentBar, Trade openTrade, int i, double vel0, double vel1, double vel2)
        {
            // 1. Stop loss check
            if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true)
            {
                // Any position type other than Long is handled as short.
                if (openTrade.PositionType == PositionType.Long)
                {
                    packet.LongExit = true;
                    packet.LongExitReason = "Stop loss";
                }
                else
                {
                    packet.ShortExit = true;
                    packet.ShortExitReason = "Stop loss";
                }
                return;
            }

            if (_signalMode == 1)
            {
                ProcessCrossoverExit(packet, openTrade, i, vel0, vel1);
            }
            else
            {
                ProcessDirectionExit(packet, openTrade, i, vel0, vel1, vel2);
            }
        }

        /// <summary>
        /// A long position advances only the short-side wait, and a short position only the
        /// long-side wait. A wait for the held side, left over from flat handling, is left alone
        /// here unless a new opposite trigger clears it.
        /// </summary>
        private void ProcessCrossoverExit(SignalPacket packet, Trade openTrade, int i, double vel0, double vel1)
        {
            if (openTrade.PositionType == PositionType.Long)
            {
                if (IsCrossBelowZero(vel0, vel1))
                {
                    if (_waitPeriod == 0)
                    {
                        packet.LongExit = true;
                        // The exit is set whatever the side setting. The reverse short entry also
                        // needs shorts allowed and CheckShortFilter(i) to pass.
                        if (_lsb != 1 && CheckShortFilter(i))
                        {
                            packet.ShortEntry = true;
                        }
                    }
                    else
                    {
                        // Starting a wait resets the counter even if one was already running; the
                        // block below then counts this same bar.
                        _shortWaiting = true;
                        _shortWaitCount = 0;
                        _longWaiting = false;
                        _longWaitCount = 0;
                    }
                }

                // Runs on the trigger bar too. Example with WaitPeriod 3: velocity going 0.1,
                // -0.2, -0.1, -0.3 triggers on -0.2 (count 1), counts -0.1 as 2 and exits on -0.3
                // (count 3). A value at or above zero in between cancels the wait with no exit.
                if (_shortWaiting)
                {
                    if (IsBelowZero(vel0))
                    {
                        _shortWaitCount++;
                        if (_shortWaitCount >= _waitPeriod)
                        {
                            packet.LongExit = true;
                            if (_lsb != 1 && CheckShortFilter(i))
                            {
                                packet.ShortEntry = true;
                            }
                            // The wait is consumed whether or not the reverse entry passed its
                            // checks.
                            _shortWaiting = false;
                            _shortWaitCount = 0;
                        }
                    }
                    else
                    {
                        _shortWaiting = false;
                        _shortWaitCount = 0;
                    }
                }
            }
            else
            {
                // Mirror of the long branch: a cross above zero closes the short and may reverse
                // into a long, subject to the side setting and CheckLongFilter(i).
                if (IsCrossAboveZero(vel0, vel1))
                {
                    if (_waitPeriod == 0)
                    {
                        packet.ShortExit = true;
                        if (_lsb != -1 && CheckLongFilter(i))
                        {
                            packet.LongEntry = true;
                        }
                    }
                    else
                    {
                        _longWaiting = true;
                        _longWaitCount = 0;
                        _shortWaiting = false;
                        _shortWaitCount = 0;
                    }
                }

                if (_longWaiting)
                {
                    if (IsAboveZero(vel0))
                    {
                        _longWaitCount++;
                        if (_longWaitCount >= _waitPeriod)
                        {
                            packet.ShortExit = true;
                            if (_lsb != -1 && CheckLongFilter(i))
                            {
                                packet.LongEntry = true;
                            }
                            _longWaiting = false;
                            _longWaitCount = 0;
                        }
                    }
                    else
                    {
                        _longWaiting = false;
                        _longWaitCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Needs a turn, not just a falling bar: a long exits when velocity falls now after not
        /// falling on the previous bar (vel1 &gt;= vel2). Example: vel2 1.0, vel1 1.2, vel0 1.1
        /// triggers, but vel2 1.3, vel1 1.2, vel0 1.1 does not, since it was already falling.
        /// </summary>
        private void ProcessDirectionExit(SignalPacket packet, Trade openTrade, int i, double vel0, double vel1, double vel2)
        {
            if (openTrade.PositionType == PositionType.Long)
            {
                bool prevPrevIsFalling = vel1 < vel2;
                if ((vel0 < vel1) && !prevPrevIsFalling)
                {
                    if (_waitPeriod == 0)
                    {
                        packet.LongExit = true;
                        if (_lsb != 1 && CheckShortFilter(i))
                        {
                            packet.ShortEntry = true;
                        }
                    }
                    else
                    {
                        _shortWaiting = true;
                        _shortWaitCount = 0;
                        _longWaiting = false;
                        _longWaitCount = 0;
                    }
                }

                if (_shortWaiting)
                {
                    // During the wait each bar must keep falling against the bar before; the sign
                    // of velocity plays no part in this mode.
                    if (IsFalling(vel0, vel1))
                    {
                        _shortWaitCount++;
                        if (_shortWaitCount >= _waitPeriod)
                        {
                            packet.LongExit = true;
                            if (_lsb != 1 && CheckShortFilter(i))
                            {
                                packet.ShortEntry = true;
                            }
                            _shortWaiting = false;
                            _shortWaitCount = 0;
                        }
                    }
                    else
                    {
                        _shortWaiting = false;
                        _shortWaitCount = 0;
                    }
                }
            }
            else
            {
                // Mirror for a short: the exit needs velocity rising now after a bar that did not
                // rise (vel1 <= vel2).
                bool prevPrevRising = vel1 > vel2;
                if ((vel0 > vel1) && !prevPrevRising)
                {
                    if (_waitPeriod == 0)
                    {
                        packet.ShortExit = true;
                        if (_lsb != -1 && CheckLongFilter(i))
                        {
                            packet.LongEntry = true;
                        }
                    }
                    else
                    {
                        _longWaiting = true;
                        _longWaitCount = 0;
                        _shortWaiting = false;
                        _shortWaitCount = 0;
                    }
                }

                if (_longWaiting)
                {
                    if (IsRising(vel0, vel1))
                    {
                        _longWaitCount++;
                        if (_longWaitCount >= _waitPeriod)
                        {
                            packet.ShortExit = true;
                            if (_lsb != -1 && CheckLongFilter(i))
                            {
                                packet.LongEntry = true;
                            }
                            _longWaiting = false;
                            _longWaitCount = 0;
                        }
                    }
                    else
                    {
                        _longWaiting = false;
                        _longWaitCount = 0;
                    }
                }
            }
        }

        private void ProcessFlatPosition(SignalPacket packet, int i, double vel0, double vel1, double vel2)
        {
            if (_signalMode == 1)
            {
                ProcessCrossoverEntry(packet, i, vel0, vel1);
            }
            else
            {
                ProcessDirectionEntry(packet, i, vel0, vel1, vel2);
            }
        }

        /// <summary>
        /// A cross with no wait sets the entry together with a reason string. If the side is
        /// disallowed or the filter fails, the cross is dropped and no wait starts.
        /// </summary>
        private void ProcessCrossoverEntry(SignalPacket packet, int i, double vel0, double vel1)
        {
            if (IsCrossAboveZero(vel0, vel1))
            {
                if (_waitPeriod == 0)
                {
                    if (_lsb != -1 && CheckLongFilter(i))
                    {
                        packet.LongEntry = true;
                        packet.LongEntryReason = "Velocity crossed above zero";
                    }
                }
                else
                {
                    // With a wait, the side setting and filter are checked only when the wait
                    // completes. A wait can therefore run for a disallowed side and end with
                    // nothing set.
                    _longWaiting = true;
                    _longWaitCount = 0;
                    _shortWaiting = false;
                    _shortWaitCount = 0;
                }
            }

            if (IsCrossBelowZero(vel0, vel1))
            {
                if (_waitPeriod == 0)
                {
                    if (_lsb != 1 && CheckShortFilter(i))
                    {
                        packet.ShortEntry = true;
                        packet.ShortEntryReason = "Velocity crossed below zero";
                    }
                }
                else
                {
                    _shortWaiting = true;
                    _shortWaitCount = 0;
                    _longWaiting = false;
                    _longWaitCount = 0;
                }
            }

            // Both wait blocks run on every flat bar, but at most one flag is ever true, so at
            // most one entry comes out of a call.
            if (_longWaiting)
            {
                if (IsAboveZero(vel0))
                {
                    _longWaitCount++;
                    if (_longWaitCount >= _waitPeriod)
                    {
                        if (_lsb != -1 && CheckLongFilter(i))
                        {
                            packet.LongEntry = true;
                            packet.LongEntryReason = $"Velocity above zero for {_waitPeriod} bars";
                        }
                        // The wait is cleared even when the entry was blocked, so a blocked signal
                        // is not retried on later bars.
                        _longWaiting = false;
                        _longWaitCount = 0;
                    }
                }
                else
                {
                    _longWaiting = false;
                    _longWaitCount = 0;
                }
            }

            if (_shortWaiting)
            {
                if (IsBelowZero(vel0))
                {
                    _shortWaitCount++;
                    if (_shortWaitCount >= _waitPeriod)
                    {
                        if (_lsb != 1 && CheckShortFilter(i))
                        {
                            packet.ShortEntry = true;
                            packet.ShortEntryReason = $"Velocity below zero for {_waitPeriod} bars";
                        }
                        _shortWaiting = false;
                        _shortWaitCount = 0;
                    }
                }
                else
                {
                    _shortWaiting = false;
                    _shortWaitCount = 0;
                }
            }
        }

        /// <summary>
        /// Entries trigger on turning points: long when velocity rises after a bar that did not
        /// rise (vel1 &lt;= vel2), short when it falls after a bar that did not fall (vel1 &gt;=
        /// vel2). A rise and a fall on one bar are mutually exclusive, so at most one trigger
        /// fires.
        /// </summary>
        private void ProcessDirectionEntry(SignalPacket packet, int i, double vel0, double vel1, double vel2)
        {
            bool prevPrevRising = vel1 > vel2;
            if ((vel0 > vel1) && !prevPrevRising)
            {
                if (_waitPeriod == 0)
                {
                    if (_lsb != -1 && CheckLongFilter(i))
                    {
                        packet.LongEntry = true;
                        packet.LongEntryReason = $"Velocity started rising";
                    }
                }
                else
                {
                    _longWaiting = true;
                    _longWaitCount = 0;
                    _shortWaiting = false;
                    _shortWaitCount = 0;
                }
            }

            bool prevPrevFalling = vel1 < vel2;
            if ((vel0 < vel1) && !prevPrevFalling)
            {
                if (_waitPeriod == 0)
                {
                    if (_lsb != 1 && CheckShortFilter(i))
                    {
                        packet.ShortEntry = true;
                        packet.ShortEntryReason = $"Velocity started falling";
                    }
                }
                else
                {
                    _shortWaiting = true;
                    _shortWaitCount = 0;
                    _longWaiting = false;
                    _longWaitCount = 0;
                }
            }

            // Each waiting bar must rise against the bar before. A flat or falling bar cancels the
            // wait, and a completed wait is cleared whether or not the entry passed its checks.
            if (_longWaiting)
            {
                if (IsRising(vel0, vel1))
                {
                    _longWaitCount++;
                    if (_longWaitCount >= _waitPeriod)
                    {
                        if (_lsb != -1 && CheckLongFilter(i))
                        {
                            packet.LongEntry = true;
                            packet.LongEntryReason = $"Velocity rising for {_waitPeriod} bars";
                        }
                        _longWaiting = false;
                        _longWaitCount = 0;
                    }
                }
                else
                {
                    _longWaiting = false;
                    _longWaitCount = 0;
                }
            }

            if (_shortWaiting)
            {
                if (IsFalling(vel0, vel1))
                {
                    _shortWaitCount++;
                    if (_shortWaitCount >= _waitPeriod)
                    {
                        if (_lsb != 1 && CheckShortFilter(i))
                        {
                            packet.ShortEntry = true;
                            packet.ShortEntryReason = $"Velocity falling for {_waitPeriod} bars";
                        }
                        _shortWaiting = false;
                        _shortWaitCount = 0;
                    }
                }
                else
                {
                    _shortWaiting = false;
                    _shortWaitCount = 0;
                }
            }
        }

        /// <summary>
        /// Returns null when no stop-loss percent was given, because _sl is null then.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            return _sl?.GetInitialStopLoss(bar, pos);
        }

        // Fallback / Unused Methods
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        /// <summary>
        /// All four return false; this class produces its signals through GenerateSignals instead.
        /// </summary>
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// Strategy definition for registry and backtesting
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            return new StrategyDefinition
            {
                StrategyKey = "jc_velocity",
                DisplayName = "JC Velocity",
                Description = "JC Velocity (Trend Following) - Uses JC Velocity indicator for signal generation. Mode 1: Crossover signals when indicator crosses above/below zero. Mode 2: Direction signals based on indicator rising/falling. Wait Period requires signal condition to remain valid for N bars before execution.",
                StrategyClass = typeof(JCVelocityStrategy),
                StrategyType = "Trend Following",
                AvailableForScan = true,

                // Parameter metadata (5 parameters)
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter { 
                        // These Name values match the constructor's parameter names.
                        Name = "Length", 
                        Label = "Velocity Length", 
                        Type = ParameterType.Integer, 
                        DefaultValue = 25, 
                        OptimizationRange = new ParameterOptimizationRange(10, 50, 5) 
                    },
                    new StrategyParameter { 
                        Name = "CrossoverOrDirection", 
                        Label = "Signal Mode (1=Crossover, 2=Direction)", 
                        Type = ParameterType.Integer, 
                        DefaultValue = 1, 
                        OptimizationRange = new ParameterOptimizationRange(1, 2, 1) 
                    },
                    new StrategyParameter { 
                        Name = "WaitPeriod", 
                        Label = "Wait Period (0=None)", 
                        Type = ParameterType.Integer, 
                        DefaultValue = 0, 
                        OptimizationRange = new ParameterOptimizationRange(0, 5, 1) 
                    },
                    new StrategyParameter { 
                        Name = "StopLossPercent", 
                        Label = "Stop Loss % (0=None)", 
                        Type = ParameterType.Double, 
                        DefaultValue = 0, 
                        OptimizationRange = new ParameterOptimizationRange(0, 5, 0.5) 
                    },
                    new StrategyParameter { 
                        Name = "LSB", 
                        Label = "Trade Side (1=Long, -1=Short, 0=Both)", 
                        Type = ParameterType.Integer, 
                        DefaultValue = 0, 
                        OptimizationRange = new ParameterOptimizationRange(-1, 1, 1) 
                    }
                }
            };
        }
    }
}
