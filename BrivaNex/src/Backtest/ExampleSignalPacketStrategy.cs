using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Example strategy that demonstrates the SignalPacket pattern
    /// This is the recommended approach for new strategies
    /// </summary>
    public class ExampleSignalPacketStrategy : StrategyBase
    {
        public int FastPeriod { get; set; } = 10;
        public int SlowPeriod { get; set; } = 30;
        /// <summary>
        /// LSB is passed to ShouldAllowLong and ShouldAllowShort to decide which sides may be
        /// entered, including the reversal entries below.
        /// </summary>
        public int LSB { get; set; } = 0;  // Long Short Both
        
        public override bool EntryAtClose => true;
        public override bool ExitAtClose => true;
        public override int MinimumHoldBars => 1;
        
        // CRITICAL: Store mutable variables in instance variables, NOT within methods!
        private List<MarketData> history;
        
        // Stop loss configuration
        public override StopLossType StopLossType => StopLossType.Percentage;
        public override double StopLossPercent => 2.0;  // 2% stop loss
        
        // Conflict resolution
        public override ConflictResolution ConflictResolution => ConflictResolution.Custom;
        
        /// <summary>
        /// Reads the history stored by the last GenerateSignals call, so that call must have run
        /// first. Example: closes going from 100 to 101 across the last five bars give a trend of
        /// 0.01, which resolves to a long entry.
        /// </summary>
        public override TradingAction ResolveConflict(SignalPacket packet)
        {
            // Custom conflict resolution: look at recent trend
            var recent = history.TakeLast(5).ToList();
            double trend = (recent.Last().Close - recent.First().Close) / recent.First().Close;
            
            // A move of less than 0.1 percent across the window counts as flat and resolves to no
            // action.
            if (Math.Abs(trend) < 0.001)
                return TradingAction.None;  // No clear trend
            
            return trend > 0 ? TradingAction.EnterLong : TradingAction.EnterShort;
        }
        
        /// <summary>
        /// Generate all signals packet at once
        /// </summary>
        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            // Store history for use in method calls (EnterLong, ExitLong, ResolveConflict, etc.)
            this.history = history;
            
            var packet = new SignalPacket();
            
            // Needs SlowPeriod + 1 bars before any signal. With fewer bars the empty packet means
            // no entry and no exit.
            if (history.Count < SlowPeriod + 1)
                return packet;
            
            // Calculate moving averages
            var fastMA = CalculateSMA(history.TakeLast(SlowPeriod + 1).ToList(), FastPeriod);
            var slowMA = CalculateSMA(history.TakeLast(SlowPeriod + 1).ToList(), SlowPeriod);
            
            // The previous averages use the same window shifted back by one bar, so a crossover
            // compares this bar's averages with the last bar's.
            var prevFastMA = CalculateSMA(history.TakeLast(SlowPeriod + 2).Take(SlowPeriod + 1).ToList(), FastPeriod);
            var prevSlowMA = CalculateSMA(history.TakeLast(SlowPeriod + 2).Take(SlowPeriod + 1).ToList(), SlowPeriod);
            
            // Detect crossovers
            bool bullishCross = prevFastMA <= prevSlowMA && fastMA > slowMA;
            // A tie on the previous bar counts toward either cross, so averages that touch and
            // then separate still fire.
            bool bearishCross = prevFastMA >= prevSlowMA && fastMA < slowMA;
            
            // If we have an open trade, check for exits
            if (openTrade != null)
            {
                if (openTrade.PositionType == PositionType.Long)
                {
                    // Exit long on bearish cross
                    if (bearishCross)
                    {
                        packet.LongExit = true;
                        packet.LongExitReason = $"Bearish MA cross (Fast={fastMA:F2} < Slow={slowMA:F2})";
                        
                        // Optionally reverse to short
                        if (ShouldAllowShort(LSB))
                        {
                            // A reversal sets the exit and the opposite entry in one packet. The
                            // side filter applies only to the new entry, never to the exit.
                            packet.ShortEntry = true;
                            packet.ShortEntryReason = "Reversal from long";
                        }
                    }
                }
                else // Short position
                {
                    // Exit short on bullish cross
                    if (bullishCross)
                    {
                        packet.ShortExit = true;
                        packet.ShortExitReason = $"Bullish MA cross (Fast={fastMA:F2} > Slow={slowMA:F2})";
                        
                        // Optionally reverse to long
                        if (ShouldAllowLong(LSB))
                        {
                            packet.LongEntry = true;
                            packet.LongEntryReason = "Reversal from short";
                        }
                    }
                }
            }
            else // No open trade
            {
                // Generate entry signals
                if (bullishCross && ShouldAllowLong(LSB))
                {
                    packet.LongEntry = true;
                    packet.LongEntryReason = $"Bullish MA cross (Fast={fastMA:F2} > Slow={slowMA:F2})";
                }
                
                // The two crosses need fast above slow and fast below slow respectively, so at
                // most one entry is set here.
                if (bearishCross && ShouldAllowShort(LSB))
                {
                    packet.ShortEntry = true;
                    packet.ShortEntryReason = $"Bearish MA cross (Fast={fastMA:F2} < Slow={slowMA:F2})";
                }
            }
            
            return packet;
        }
        
        private double CalculateSMA(List<MarketData> data, int period)
        {
            // With fewer bars than the period, the latest close stands in for the average.
            if (data.Count < period)
                return data.Last().Close;
            
            return data.TakeLast(period).Average(d => d.Close);
        }
        
        // These methods are required by the abstract base class but are not used when GenerateSignals is overridden
        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            throw new NotImplementedException("This strategy uses GenerateSignals method");
        }

        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            throw new NotImplementedException("This strategy uses GenerateSignals method");
        }

        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            throw new NotImplementedException("This strategy uses GenerateSignals method");
        }

        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            throw new NotImplementedException("This strategy uses GenerateSignals method");
        }
    }
}
