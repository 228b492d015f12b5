/*
 * RSI threshold strategy that trades both directions from one RSI series built in Initialize. An
 * entry fires when the RSI crosses a level between the previous bar and the current one. An exit
 * fires when the current RSI reaches the opposite level.
 */
using BrivaNex.Models;

namespace BrivaNex.Backtest.StrategyNew
{
    /// <summary>
    /// Simple RSI strategy demonstrating time-aware indicator usage
    /// </summary>
    public class SimpleRSIStrategy : TimeAwareStrategyBase
    {
        private readonly int _rsiPeriod;
        private readonly double _oversoldLevel;
        private readonly double _overboughtLevel;
        
        private TimeAwareSeries<double?> _rsi;
        
        public SimpleRSIStrategy(
            int rsiPeriod = 14,
            double oversoldLevel = 30,
            double overboughtLevel = 70)
        {
            _rsiPeriod = rsiPeriod;
            _oversoldLevel = oversoldLevel;
            _overboughtLevel = overboughtLevel;
        }
        
        public override void Initialize(TimeAwareDataContext context)
        {
            _rsi = TimeAwareIndicatorExtensions.RSI(Data, Data.Close, _rsiPeriod);
        }
        
        public override bool EnterLong()
        {
            // Waits for HasBars(period + 2), which is 16 with the default 14, before comparing the
            // previous and current RSI values.
            if (!HasBars(_rsiPeriod + 2))
                return false;
            
            // Buy when RSI crosses above oversold level
            // This properly uses relative indexing with null checks
            if (_rsi.HasValue(1) && _rsi[1] <= _oversoldLevel &&
                _rsi.HasValue(0) && _rsi[0] > _oversoldLevel)
            {
                // Reached for example with RSI 28 on the previous bar and 33 now; 30 then 31 also
                // counts, because the previous value may equal the level, but 29 then 30 does not.
                return true;
            }
            
            return false;
        }
        
        public override bool ExitLong(Trade openTrade)
        {
            // Exits skip the bar-count guard and rely on HasValue(0) alone, so they can fire as
            // soon as the RSI has a current value.
            if (!_rsi.HasValue(0))
                return false;
            
            // Exit when RSI reaches overbought
            return _rsi[0] >= _overboughtLevel;
        }
        
        public override bool EnterShort()
        {
            if (!HasBars(_rsiPeriod + 2))
                return false;
            
            // Short when RSI crosses below overbought level
            if (_rsi.HasValue(1) && _rsi[1] >= _overboughtLevel &&
                _rsi.HasValue(0) && _rsi[0] < _overboughtLevel)
            {
                // Mirror of the long entry with level 70: 72 then 68 counts, 70 then 69 counts, 71
                // then 70 does not.
                return true;
            }
            
            return false;
        }
        
        public override bool ExitShort(Trade openTrade)
        {
            // Covers at the oversold level or below, for example RSI exactly 30 with the default
            // levels.
            if (!_rsi.HasValue(0))
                return false;
            
            // Cover short when RSI reaches oversold
            return _rsi[0] <= _oversoldLevel;
        }
    }
}
