/*
 * Tracks a stop for one open position that starts at the initial stop and, once the close has
 * moved in the position's favour by at least the initial risk, trails price by a multiple of ATR.
 * Update is called once per bar with the full bar list and current index. GetStopPrice then reads
 * the level, which only ever moves in the position's favour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// ATR-based trailing stop that activates once profit reaches the initial risk
    /// </summary>
    public class AtrTrailingStop
    {
        private readonly double _entryPrice;
        private readonly double _initialStop;
        private readonly int _atrPeriod;
        private readonly double _atrMultiple;
        private readonly bool _isLong;
        
        /// <summary>
        /// Latches to true on the first qualifying bar and is never reset, so trailing continues
        /// even if profit later drops back below one R.
        /// </summary>
        private bool _trailActive = false;
        private double _stopPrice;
        private double _rValue;
        
        public AtrTrailingStop(double entryPrice, double initialStop, int atrPeriod, double atrMultiple, bool isLong)
        {
            _entryPrice = entryPrice;
            _initialStop = initialStop;
            _atrPeriod = atrPeriod;
            _atrMultiple = atrMultiple;
            _isLong = isLong;
            
            // Calculate R value (initial risk)
            _rValue = _isLong ? (entryPrice - initialStop) : (initialStop - entryPrice);
            _stopPrice = initialStop;
        }
        
        public void Update(List<MarketData> bars, int currentBarIndex)
        {
            var currentPrice = bars[currentBarIndex].Close;
            
            // Check if we should activate trailing
            var profit = _isLong ? (currentPrice - _entryPrice) : (_entryPrice - currentPrice);
            // Activation is judged on the close: a long entered at 100 with stop 95 has R = 5 and
            // starts trailing on the first close at or above 105.
            if (!_trailActive && profit >= _rValue)
            {
                _trailActive = true;
            }
            
            if (_trailActive)
            {
                // Calculate ATR (needs one bar more than the period for a value)
                int atrStartIndex = currentBarIndex - _atrPeriod;
                if (atrStartIndex < 0) atrStartIndex = 0;
                
                // Near the start of the series the clamped window is shorter than the period
                // needs, so the last result carries no ATR and the fallback below uses 0.
                var atrValues = bars.Skip(atrStartIndex).Take(currentBarIndex - atrStartIndex + 1).ToList()
                    .ToQuote()
                    .GetAtr(_atrPeriod)
                    .ToList();
                
                double atr = atrValues.LastOrDefault()?.Atr ?? 0;
                
                // Update trailing stop
                if (_isLong)
                {
                    double newStop = currentPrice - (_atrMultiple * atr);
                    // Math.Max ratchets the stop. With close 105, ATR 2 and multiple 3 the
                    // candidate is 99 and replaces 95. A later close of 104 gives 98 and leaves 99
                    // in place.
                    _stopPrice = Math.Max(_stopPrice, newStop);
                }
                else
                {
                    double newStop = currentPrice + (_atrMultiple * atr);
                    _stopPrice = Math.Min(_stopPrice, newStop);
                }
            }
        }
        
        public double GetStopPrice()
        {
            return _stopPrice;
        }
        
        public bool IsTrailActive
        {
            get { return _trailActive; }
        }
    }
}
