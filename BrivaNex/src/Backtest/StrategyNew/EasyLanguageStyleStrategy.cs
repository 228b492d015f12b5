/*
 * Long-only crossover strategy. Initialize builds fast and slow moving averages and an RSI over
 * closes once, and the per-bar methods only read those series. GenerateSignals is the per-bar
 * entry point: it checks trading hours and direction permission before asking EnterLong. For an
 * open long it asks ExitLong and rebuilds the reason text from the same two conditions. Both short
 * methods always return false, so short signals are never raised.
 */
using System;
using BrivaNex.Models;

namespace BrivaNex.Backtest.StrategyNew
{
    /// <summary>
    /// Example of an EasyLanguage-style strategy with time-aware indicators.
    /// This demonstrates how global indicators work with proper time consistency.
    /// </summary>
    public class EasyLanguageStyleStrategy : TimeAwareStrategyBase
    {
        // Strategy parameters
        private readonly int _fastPeriod;
        private readonly int _slowPeriod;
        private readonly int _rsiPeriod;
        
        // Global indicators - these are cached and time-aware
        private TimeAwareSeries<double?> _fastMA;
        /// <summary>
        /// Filled in Initialize; the per-bar methods index them directly, so Initialize must have
        /// run before any signal is asked for.
        /// </summary>
        private TimeAwareSeries<double?> _slowMA;
        private TimeAwareSeries<double?> _rsi;
        
        public EasyLanguageStyleStrategy(
            int fastPeriod = 10, 
            int slowPeriod = 20, 
            int rsiPeriod = 14)
        {
            _fastPeriod = fastPeriod;
            _slowPeriod = slowPeriod;
            _rsiPeriod = rsiPeriod;
        }
        
        public override void Initialize(TimeAwareDataContext context)
        {
            // Global indicators - calculated once and available to all
            // These use the existing TimeAwareIndicatorExtensions
            _fastMA = TimeAwareIndicatorExtensions.Average(Data, Data.Close, _fastPeriod);
            _slowMA = TimeAwareIndicatorExtensions.Average(Data, Data.Close, _slowPeriod);
            _rsi = TimeAwareIndicatorExtensions.RSI(Data, Data.Close, _rsiPeriod);
        }
        
        /// <summary>
        /// The guard calls HasBars(max(slow, rsi period) + 1), which is 21 with the defaults 20 and
        /// 14, before any crossover is tested.
        /// </summary>
        public override bool EnterLong()
        {
            // Wait for all indicators to have values
            if (!HasBars(Math.Max(_slowPeriod, _rsiPeriod) + 1))
                return false;
            
            // Simple crossover strategy with RSI filter
            bool maCrossUp = CrossesAbove(_fastMA, _slowMA);
            // Entries are blocked at RSI 70 or above, and also while the RSI has no current value.
            bool rsiNotOverbought = _rsi.HasValue(0) && _rsi[0] < 70;
            
            return maCrossUp && rsiNotOverbought;
        }
        
        public override bool ExitLong(Trade openTrade)
        {
            if (!HasBars(Math.Max(_slowPeriod, _rsiPeriod) + 1))
                return false;
            
            bool maCrossDown = CrossesBelow(_fastMA, _slowMA);
            bool rsiOverbought = _rsi.HasValue(0) && _rsi[0] > 80;
            
            // Either condition closes the long: a fast-below-slow cross, or RSI above 80 even
            // without a cross.
            return maCrossDown || rsiOverbought;
        }
        
        public override bool EnterShort()
        {
            // Short selling disabled for this strategy
            return false;
        }
        
        public override bool ExitShort(Trade openTrade)
        {
            return false;
        }
        
        public override SignalPacket GenerateSignals(Trade openTrade)
        {
            var signals = new SignalPacket();
            
            // Only generate signals if we have valid data
            if (IsWithinTradingHours() && CanGoLong())
            {
                signals.LongEntry = EnterLong();
                // _rsi[0] is formatted only when LongEntry is true, and EnterLong returns true
                // only after HasValue(0) was confirmed.
                signals.LongEntryReason = signals.LongEntry 
                    ? $"MA Crossover (Fast:{_fastMA[0]:F2}, Slow:{_slowMA[0]:F2}) + RSI Filter ({_rsi[0]:F1})" 
                    : null;
            }
            
            if (IsWithinTradingHours() && CanGoShort())
            {
                signals.ShortEntry = EnterShort();
            }
            
            // With no open trade, neither exit flag is touched.
            if (openTrade != null)
            {
                if (openTrade.PositionType == PositionType.Long)
                {
                    signals.LongExit = ExitLong(openTrade);
                    if (signals.LongExit)
                    {
                        bool maCrossDown = CrossesBelow(_fastMA, _slowMA);
                        bool rsiOverbought = _rsi.HasValue(0) && _rsi[0] > 80;
                        // When both conditions hold, the MA reason wins; for example RSI 85
                        // together with a cross-under is reported as an MA Crossunder.
                        signals.LongExitReason = maCrossDown 
                            ? $"MA Crossunder (Fast:{_fastMA[0]:F2}, Slow:{_slowMA[0]:F2})" 
                            : $"RSI Overbought ({_rsi[0]:F1})";
                    }
                }
                else
                {
                    // Any position that is not long lands here, and ExitShort always returns
                    // false.
                    signals.ShortExit = ExitShort(openTrade);
                }
            }
            
            return signals;
        }
    }
}
