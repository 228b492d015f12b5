using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// RSI Overnight WFO Strategy with Dynamic Hold Period Optimization
    /// Trades only at market close (EOD) with overnight holds
    /// 
    /// Optimizes RSI thresholds, periods, AND hold period
    /// Positions are held for the optimized number of days
    /// </summary>
    public class RSI_OvernightWfoStrategy : EOD_OvernightWfoStrategy
    {
        private readonly int _minRsiPeriod;
        private readonly int _maxRsiPeriod;
        private readonly double _minOversoldLevel;
        private readonly double _maxOversoldLevel;
        private readonly double _minOverboughtLevel;
        private readonly double _maxOverboughtLevel;
        
        // Cache for RSI values
        private readonly Dictionary<int, List<double?>> _rsiCache = new Dictionary<int, List<double?>>();

        // Parameters that generated the last entry signal
        private Dictionary<string, double?> _lastSignalParams = new Dictionary<string, double?>();

        /// <summary>
        /// Constructor for RSI Overnight Strategy
        /// </summary>
        /// <param name="minRsiPeriod">Minimum RSI period for optimization</param>
        /// <param name="maxRsiPeriod">Maximum RSI period for optimization</param>
        /// <param name="minOversoldLevel">Minimum oversold threshold for optimization</param>
        /// <param name="maxOversoldLevel">Maximum oversold threshold for optimization</param>
        /// <param name="minOverboughtLevel">Minimum overbought threshold for optimization</param>
        /// <param name="maxOverboughtLevel">Maximum overbought threshold for optimization</param>
        /// <param name="minHoldDays">Minimum hold period in days</param>
        /// <param name="maxHoldDays">Maximum hold period in days</param>
        /// <param name="inSample">Days of data for in-sample optimization (default 252)</param>
        /// <param name="lsb">Long/Short bias: 0=both, 1=long only, -1=short only</param>
        /// <param name="optimizeEveryNBars">Re-optimize every N bars (default 1 for daily)</param>
        /// <param name="stopLossPercent">Stop loss percentage (0 to disable)</param>
        public RSI_OvernightWfoStrategy(
            int minRsiPeriod = 5,
            int maxRsiPeriod = 25,
            double minOversoldLevel = 20,
            double maxOversoldLevel = 40,
            double minOverboughtLevel = 60,
            double maxOverboughtLevel = 80,
            int minHoldDays = 1,
            int maxHoldDays = 10,
            int inSample = 252,
            int lsb = 0,
            int optimizeEveryNBars = 1,
            double stopLossPercent = 0)
            : base(minHoldDays, maxHoldDays, inSample, lsb, optimizeEveryNBars, stopLossPercent)
        {
            _minRsiPeriod = minRsiPeriod;
            _maxRsiPeriod = maxRsiPeriod;
            _minOversoldLevel = minOversoldLevel;
            _maxOversoldLevel = maxOversoldLevel;
            _minOverboughtLevel = minOverboughtLevel;
            _maxOverboughtLevel = maxOverboughtLevel;
        }

        public override int LSB => _lsb;

        /// <summary>
        /// Precompute RSI values for all periods in the optimization range
        /// </summary>
        protected override void PrecomputeIndicators()
        {
            // Precompute RSI for each period
            for (int period = _minRsiPeriod; period <= _maxRsiPeriod; period++)
            {
                // One series per period in the range, each as long as _data, so every candidate
                // slices it instead of recomputing.
                _rsiCache[period] = CalculateRSI(_data, period);
            }
        }

        /// <summary>
        /// Get parameter ranges for optimization (RSI period, thresholds, hold days)
        /// </summary>
        protected override Dictionary<string, (double start, double end, double step)> GetParameterRanges()
        {
            // With default bounds this spans 21 periods, 5 oversold and 5 overbought levels and 10
            // hold lengths: 5250 combinations in a full grid.
            return new Dictionary<string, (double Min, double Max, double Step)>
            {
                { "RSI_Period", (_minRsiPeriod, _maxRsiPeriod, 1) },
                { "Oversold_Level", (_minOversoldLevel, _maxOversoldLevel, 5) },
                { "Overbought_Level", (_minOverboughtLevel, _maxOverboughtLevel, 5) },
                { "Hold_Days", (_minHoldDays, _maxHoldDays, 1) }
            };
        }

        /// <summary>
        /// Simulate RSI strategy with given parameters including hold days
        /// </summary>
        protected override double SimulateParameters(List<MarketData> bars, OptimizedParams parameters)
        {
            int rsiPeriod = (int)Convert.ToDouble(parameters.Parameters["RSI_Period"]);
            double oversoldLevel = Convert.ToDouble(parameters.Parameters["Oversold_Level"]);
            double overboughtLevel = Convert.ToDouble(parameters.Parameters["Overbought_Level"]);
            int holdDays = (int)Convert.ToDouble(parameters.Parameters["Hold_Days"]);
            
            // Get cached RSI values
            if (!_rsiCache.TryGetValue(rsiPeriod, out var fullRsiData))
            {
                fullRsiData = CalculateRSI(_data, rsiPeriod);
                _rsiCache[rsiPeriod] = fullRsiData; // Cache it for future use
            }
            
            // Find the starting point - need to match the partial data with full cached data
            DateTime simulationStartTime = bars[0].DateTime;
            // The cached RSI is indexed against _data, so the window's first bar is looked up
            // there to align the slice with bars.
            int startIndex = _data.FindIndex(d => d.DateTime == simulationStartTime);
            if (startIndex == -1)
            {
                // Fallback: assume bars span from start of _data to end
                startIndex = 0;
            }
            
            // Extract RSI values that correspond to our simulation period
            var rsiData = fullRsiData.Skip(startIndex).Take(bars.Count).ToList();

            // PnL is summed in price units, one unit per trade, with no sizing or costs.
            double totalPnL = 0;
            
            // Track active positions with hold duration
            var activePositions = new List<(int entryIndex, bool isLong, double entryPrice)>();
            
            // Simulate EOD trading with RSI signals and hold period
            for (int i = 1; i < bars.Count; i++)
            {
                var currentBar = bars[i];
                
                // Skip bars without RSI values
                if (rsiData[i] == null || rsiData[i-1] == null) continue;
                
                double currentRsi = rsiData[i]!.Value;
                double previousRsi = rsiData[i-1]!.Value;
                
                // Check if we should close any positions (after hold period)
                for (int j = activePositions.Count - 1; j >= 0; j--)
                {
                    var pos = activePositions[j];
                    int barsHeld = i - pos.entryIndex;
                    
                    // The hold is counted in bars. E.g. entered at the close of bar 10 with 2 hold
                    // days, a position exits at the open of bar 12.
                    if (barsHeld >= holdDays)
                    {
                        // Exit at current open
                        double exitPrice = currentBar.Open;
                        if (pos.isLong)
                        {
                            totalPnL += (exitPrice - pos.entryPrice);
                        }
                        else
                        {
                            totalPnL += (pos.entryPrice - exitPrice);
                        }
                        
                        activePositions.RemoveAt(j);
                    }
                }
                
                // Generate new entry signals at close
                bool longSignal = (_lsb != -1) && 
                                 (currentRsi >= oversoldLevel && previousRsi < oversoldLevel);
                
                bool shortSignal = (_lsb != 1) && 
                                  (currentRsi <= overboughtLevel && previousRsi > overboughtLevel);
                
                if (longSignal)
                {
                    // Enter at current close
                    activePositions.Add((i, true, currentBar.Close));
                }
                else if (shortSignal)
                {
                    // Enter at current close
                    activePositions.Add((i, false, currentBar.Close));
                }
            }
            
            // Close any remaining positions at the end
            foreach (var pos in activePositions)
            {
                // Positions still open at the window's end are valued at its last close.
                double exitPrice = bars[bars.Count - 1].Close;
                if (pos.isLong)
                {
                    totalPnL += (exitPrice - pos.entryPrice);
                }
                else
                {
                    totalPnL += (pos.entryPrice - exitPrice);
                }
            }
            
            return totalPnL;
        }

        /// <summary>
        /// Generate entry signal for live trading
        /// </summary>
        protected override bool GenerateEntrySignal(List<MarketData> history, MarketData currentBar, 
                                                  OptimizedParams parameters, bool isLong)
        {
            int rsiPeriod = (int)Convert.ToDouble(parameters.Parameters["RSI_Period"]);
            double oversoldLevel = Convert.ToDouble(parameters.Parameters["Oversold_Level"]);
            double overboughtLevel = Convert.ToDouble(parameters.Parameters["Overbought_Level"]);
            
            // Calculate current RSI
            var rsiData = CalculateRSI(history, rsiPeriod);
            if (rsiData.Count < 2) return false;
            
            var currentRsi = rsiData.LastOrDefault();
            var previousRsi = rsiData[rsiData.Count - 2];
            
            if (!currentRsi.HasValue || !previousRsi.HasValue) return false;

            bool signal = false;

            if (isLong)
            {
                // Long: RSI crosses above oversold level
                signal = currentRsi.Value >= oversoldLevel && previousRsi.Value < oversoldLevel;
            }
            else
            {
                // Short: RSI crosses below overbought level
                signal = currentRsi.Value <= overboughtLevel && previousRsi.Value > overboughtLevel;
            }

            // Store the threshold that generated this signal for entry indicators
            if (signal)
            {
                // Kept until the next signal, so GetEntryIndicators reports the values behind the
                // latest entry even after parameters change.
                _lastSignalParams = new Dictionary<string, double?>
                {
                    ["Signal_RSI"] = currentRsi,
                    ["Signal_Threshold"] = isLong ? oversoldLevel : overboughtLevel,
                    ["Signal_Period"] = (double)rsiPeriod
                };
            }

            return signal;
        }

        /// <summary>
        /// Generate exit signal (hold days based for overnight strategy)
        /// </summary>
        protected override bool GenerateExitSignal(List<MarketData> history, MarketData currentBar, 
                                                 Trade openTrade, OptimizedParams parameters)
        {
            int holdDays = (int)Convert.ToDouble(parameters.Parameters["Hold_Days"]);
            
            // Count days held
            int daysHeld = 0;
            // Counts bars dated after the entry, walking back from the newest, which assumes
            // chronological order. E.g. entered at Monday's close, history through Wednesday gives
            // 2.
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (history[i].DateTime <= openTrade.EntryTime) break;
                daysHeld++;
            }
            
            // Exit when held for required days
            return daysHeld >= holdDays;
        }
        
        /// <summary>
        /// Get entry indicators for optimization database writing
        /// </summary>
        public override Dictionary<string, double?> GetEntryIndicators(List<MarketData> history, MarketData currentBar, PositionType positionType)
        {
            // Any exception, such as a missing parameter key, yields null instead of propagating.
            try
            {
                // Use the parameters that actually generated the signal, not current parameters
                if (_lastSignalParams != null && _lastSignalParams.Count > 0)
                {
                    return new Dictionary<string, double?>
                    {
                        ["RSI"] = _lastSignalParams.ContainsKey("Signal_RSI") ? _lastSignalParams["Signal_RSI"] : null,
                        ["RSI_Period"] = _lastSignalParams.ContainsKey("Signal_Period") ? _lastSignalParams["Signal_Period"] : null,
                        ["Actual_Threshold_Used"] = _lastSignalParams.ContainsKey("Signal_Threshold") ? _lastSignalParams["Signal_Threshold"] : null
                    };
                }
                
                // Fallback: Get optimized parameters for this date
                var parameters = GetParametersForDate(currentBar.DateTime);
                // Without optimized parameters for this date no indicators are reported.
                if (parameters == null) return null;
                
                int rsiPeriod = (int)Convert.ToDouble(parameters.Parameters["RSI_Period"]);
                double oversoldLevel = Convert.ToDouble(parameters.Parameters["Oversold_Level"]);
                double overboughtLevel = Convert.ToDouble(parameters.Parameters["Overbought_Level"]);
                
                // Calculate RSI
                var rsiData = CalculateRSI(history, rsiPeriod);
                if (rsiData.Count < 2) return null;
                
                var currentRsi = rsiData.LastOrDefault();
                if (!currentRsi.HasValue) return null;
                
                return new Dictionary<string, double?>
                {
                    ["RSI"] = currentRsi,
                    ["RSI_Period"] = (double)rsiPeriod,
                    ["Actual_Threshold_Used"] = positionType == PositionType.Long ? oversoldLevel : overboughtLevel
                };
            }
            catch
            {
                return null;
            }
        }
        
        
        private List<double?> CalculateRSI(List<MarketData> data, int period)
        {
            // GetRsi returns one result per quote, null during warm-up, so index i matches
            // data[i].
            var quotes = data.ToQuote();
            var rsiResults = quotes.GetRsi(period).ToList();
            
            var rsiData = new List<double?>();

            foreach (var result in rsiResults)
            {
                rsiData.Add(result.Rsi); // Use actual values or null as-is
            }
            
            return rsiData;
        }
    }
}
