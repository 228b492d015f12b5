/*
 * Computes one chosen moving average over the whole price series in Initialize and turns each bar
 * into long and short flags using a direction rule, a close-versus-average rule or both.
 * GenerateSignals then reads those flags by bar index to open, close or reverse positions.
 * Initialize must run on the full data before GenerateSignals; until it does, the flag lists are
 * null and every packet comes back empty. The bar index is history.Count - 1, so history must line
 * up with the start of the data given to Initialize. An open trade is checked in a fixed order:
 * profit target, then percentage stop, then a flag turning on. Stop and target come from
 * percentage parameters where 0 turns each off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Strategy.MovingAverageDirection
{
    /// <summary>
    /// Multi-MA Direction Strategy that supports multiple MA types and rules using plugin architecture.
    /// Supports: EMA, WMA, HMA, LinReg, ZeroLag MA
    /// Rules: Direction rule and Position to Close rule
    /// Fixed stop loss and profit target
    /// This version is in plugin format and can be dynamically loaded
    /// </summary>
    public class MovingAverageDirectionStrategy : StrategyBase
    {
        // MA Type constants
        public const int MA_EMA = 1;
        /// <summary>
        /// The MA and rule type numbers are the values of the MAType and RuleType parameters, so
        /// the optimizer can step through them as integers.
        /// </summary>
        public const int MA_WMA = 2;
        public const int MA_HMA = 3;
        public const int MA_LINREG = 4;
        public const int MA_ZEROLAG = 5;

        // Rule type constants
        public const int RULE_DIRECTION = 1;
        public const int RULE_POSITION_CLOSE = 2;
        public const int RULE_BOTH = 3;

        private readonly int _period;
        private readonly int _maType;
        private readonly int _ruleType;
        /// <summary>
        /// Trade side setting: GenerateSignals allows shorts for any value other than 1 and longs
        /// for any value other than -1, so 0 allows both.
        /// </summary>
        private readonly int _lsb;
        private readonly double _stopLossPercent;
        private readonly double _targetPercent;

        /// <summary>
        /// Stays null when StopLossPercent is 0 or negative; every use goes through ?. so the stop
        /// is then simply never triggered and no initial stop is returned.
        /// </summary>
        private readonly TradeSignalsStopLoss? _sl;

        /// <summary>
        /// One entry per bar of the data given to Initialize, indexed the same way; null until
        /// Initialize runs.
        /// </summary>
        private List<double>? _maValues;
        private List<bool>? _longSignal;
        private List<bool>? _shortSignal;

        public MovingAverageDirectionStrategy(int Period, int MAType, int RuleType, int LSB, 
            double StopLossPercent, double TargetPercent)
        {
            _period = Period;
            _maType = MAType;
            _ruleType = RuleType;
            _lsb = LSB;
            _stopLossPercent = StopLossPercent;
            _targetPercent = TargetPercent;

            // A percentage stop checked on closes only, with the fixed amount left at 0.
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(
                    StopLossType.Percentage,
                    StopLossMethod.CloseOnly,
                    stopLossPercent: StopLossPercent,
                    stopLossFixedAmount: 0
                  )
                : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        /// <summary>
        /// Exposes the side setting to the base class as well as to the LSB checks in
        /// GenerateSignals.
        /// </summary>
        public override int LSB => _lsb;
        public override int MinimumHoldBars => 0;

        [Obsolete("Using obsolete Initialize for pre-calculation")]
        public override void Initialize(List<MarketData> fullData)
        {
            var quotes = fullData.ToQuote();
            
            // Calculate the selected MA type
            _maValues = CalculateMovingAverage(quotes, fullData, _period, _maType);
            
            // The loop below indexes fullData with the average's indices, so the average list is
            // expected to have one value per bar in the same order.
            int count = _maValues.Count;
            // Arrays of false give every bar both flags off; bar 0, warm-up bars with NaN averages
            // and any rule type other than 1 to 3 keep them off.
            _longSignal = new List<bool>(new bool[count]);
            _shortSignal = new List<bool>(new bool[count]);

            for (int i = 1; i < count; i++)
            {
                var currentMA = _maValues[i];
                var previousMA = _maValues[i - 1];
                var currentClose = fullData[i].Close;

                // Skipping warm-up bars keeps NaN comparisons from being read as signals.
                if (double.IsNaN(currentMA) || double.IsNaN(previousMA))
                    continue;

                // Direction rule: MA current bar > MA previous bar, Long signal; MA current bar < MA previous bar, Short signal
                bool directionLong = currentMA > previousMA;
                // Two equal consecutive averages set neither direction flag.
                bool directionShort = currentMA < previousMA;

                // Position rule: Close > MA, Long signal; Close < MA, Short signal
                bool positionLong = currentClose > currentMA;
                // A close exactly on the average sets neither position flag.
                bool positionShort = currentClose < currentMA;

                switch (_ruleType)
                {
                    case RULE_DIRECTION:
                        _longSignal[i] = directionLong;
                        _shortSignal[i] = directionShort;
                        break;
                        
                    case RULE_POSITION_CLOSE:
                        _longSignal[i] = positionLong;
                        _shortSignal[i] = positionShort;
                        break;
                        
                    // Example: the average going from 10.0 to 10.2 with a close of 10.5 sets long;
                    // the same average with a close of 10.1 sets neither, since direction says
                    // long but position says short. Because each rule's long and short tests
                    // exclude each other, no bar ever gets both flags.
                    case RULE_BOTH:
                        // Both rules must agree
                        _longSignal[i] = directionLong && positionLong;
                        _shortSignal[i] = directionShort && positionShort;
                        break;
                }
            }
        }

        /// <summary>
        /// Calculate the selected moving average type
        /// </summary>
        private List<double> CalculateMovingAverage(IEnumerable<Quote> quotes, List<MarketData> data, int period, int maType)
        {
            // The library results carry null for warm-up bars, which become NaN so Initialize
            // skips them. LinReg takes the regression line value from GetSlope, and ZeroLag is
            // computed locally from the MarketData closes. An unknown number falls back to EMA,
            // while GetMATypeName still reports it as "Unknown".
            switch (maType)
            {
                case MA_EMA:
                    return quotes.GetEma(period).Select(r => r.Ema is null ? double.NaN : (double)r.Ema.Value).ToList();
                    
                case MA_WMA:
                    return quotes.GetWma(period).Select(r => r.Wma is null ? double.NaN : (double)r.Wma.Value).ToList();
                    
                case MA_HMA:
                    return quotes.GetHma(period).Select(r => r.Hma is null ? double.NaN : (double)r.Hma.Value).ToList();
                    
                case MA_LINREG:
                    return quotes.GetSlope(period).Select(r => r.Line is null ? double.NaN : (double)r.Line.Value).ToList();
                    
                case MA_ZEROLAG:
                    return CalculateZeroLagEMA(data, period);
                    
                default:
                    // Default to EMA
                    return quotes.GetEma(period).Select(r => r.Ema is null ? double.NaN : (double)r.Ema.Value).ToList();
            }
        }

        /// <summary>
        /// Calculate Zero Lag Exponential Moving Average (ZL-EMA)
        /// </summary>
        private List<double> CalculateZeroLagEMA(List<MarketData> data, int period)
        {
            // Pre-sized so each result index matches the bar index in data.
            int count = data.Count;
            var result = new List<double>(new double[count]);
            
            // Calculate lag
            int lag = (period - 1) / 2;
            
            // Calculate price plus momentum
            var pricePlusMomentum = new List<double>(new double[count]);
            for (int i = 0; i < count; i++)
            {
                // The first lag bars have no bar lag steps back, so the raw close is used.
                if (i < lag)
                {
                    pricePlusMomentum[i] = data[i].Close;
                }
                else
                {
                    // Adds the recent change to the close: close 110 with 100 nine bars earlier
                    // gives 2*110 - 100 = 120.
                    pricePlusMomentum[i] = 2 * data[i].Close - data[i - lag].Close;
                }
            }

            // Calculate EMA of price plus momentum
            double multiplier = 2.0 / (period + 1);
            double ema = 0;
            bool firstCalculated = false;

            for (int i = 0; i < count; i++)
            {
                // The first period - 1 bars have no full window; with fewer bars than period,
                // every value is NaN and no flags are ever set.
                if (i < period - 1)
                {
                    result[i] = double.NaN;
                }
                else if (!firstCalculated)
                {
                    // First EMA value is SMA
                    double sum = 0;
                    // Seeds the average with a simple mean of the first full window, e.g. bars 0
                    // to 19 for period 20.
                    for (int j = i - period + 1; j <= i; j++)
                    {
                        sum += pricePlusMomentum[j];
                    }
                    ema = sum / period;
                    result[i] = ema;
                    firstCalculated = true;
                }
                else
                {
                    // Subsequent EMA values
                    ema = (pricePlusMomentum[i] - ema) * multiplier + ema;
                    result[i] = ema;
                }
            }

            return result;
        }

        /// <summary>
        /// Get MA type name for display
        /// </summary>
        private string GetMATypeName(int maType)
        {
            return maType switch
            {
                MA_EMA => "EMA",
                MA_WMA => "WMA",
                MA_HMA => "HMA",
                MA_LINREG => "LinReg",
                MA_ZEROLAG => "ZeroLag",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Get rule type name for display
        /// </summary>
        private string GetRuleTypeName(int ruleType)
        {
            return ruleType switch
            {
                RULE_DIRECTION => "Direction",
                RULE_POSITION_CLOSE => "Position to Close",
                RULE_BOTH => "Both",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Calculate target price based on position type
        /// </summary>
        private double? CalculateTargetPrice(Trade openTrade)
        {
            // Entry 100 with a 5% target gives 105 for a long and 95 for a short.
            if (_targetPercent <= 0)
                return null;

            if (openTrade.PositionType == PositionType.Long)
                return openTrade.EntryPrice * (1 + _targetPercent / 100.0);
            else
                return openTrade.EntryPrice * (1 - _targetPercent / 100.0);
        }

        /// <summary>
        /// Check if target is hit for current bar
        /// </summary>
        private bool IsTargetHit(MarketData currentBar, Trade openTrade)
        {
            // Uses the bar's High or Low, so an intrabar touch counts even when the bar closes
            // back away from the target.
            if (_targetPercent <= 0)
                return false;

            var targetPrice = CalculateTargetPrice(openTrade);
            if (!targetPrice.HasValue)
                return false;

            if (openTrade.PositionType == PositionType.Long)
            {
                return currentBar.High >= targetPrice.Value;
            }
            else
            {
                return currentBar.Low <= targetPrice.Value;
            }
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade? openTrade)
        {
            var packet = new SignalPacket();
            int currentIndex = history.Count - 1;

            // Returns an empty packet before Initialize, on the first bar (no prior flag to
            // compare) or when history runs past the precomputed data.
            if (_longSignal == null || _shortSignal == null || currentIndex < 1 || 
                currentIndex >= _longSignal.Count || currentIndex >= _shortSignal.Count)
                return packet;

            // The prev variables hold the newest bar's flags and the current variables hold the
            // bar before; the tests below fire only when a flag is set on the newest bar but was
            // clear on the prior one, that is on the bar it turns on, not while it stays on.
            bool prevLongSignal = _longSignal[currentIndex];
            bool prevShortSignal = _shortSignal[currentIndex];
            
            // Check if signals changed from bullish to bearish or vice versa
            bool currentLongSignal = _longSignal[currentIndex - 1];
            bool currentShortSignal = _shortSignal[currentIndex - 1];

            if (openTrade != null)
            {
                // --- MANAGE OPEN TRADE ---

                // 1. Check target hit
                if (IsTargetHit(currentBar, openTrade))
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        packet.LongExit = true;
                        packet.LongExitPrice = CalculateTargetPrice(openTrade);
                        packet.LongExitReason = $"Target hit ({_targetPercent}%)";
                    }
                    else
                    {
                        packet.ShortExit = true;
                        packet.ShortExitPrice = CalculateTargetPrice(openTrade);
                        packet.ShortExitReason = $"Target hit ({_targetPercent}%)";
                    }
                    return packet;
                }

                // 2. Check stop loss
                bool slHit = _sl?.IsStopLossTriggered(history, currentBar, openTrade) ?? false;
                if (slHit)
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        packet.LongExit = true;
                        packet.LongExitReason = $"Stop loss triggered ({_stopLossPercent}%)";
                    }
                    else
                    {
                        packet.ShortExit = true;
                        packet.ShortExitReason = $"Stop loss triggered ({_stopLossPercent}%)";
                    }
                    return packet;
                }

                // 3. Close and potentially reverse on signal change
                if (openTrade.PositionType == PositionType.Long)
                {
                    // Exit long if signal changes to short
                    if (prevShortSignal && !currentShortSignal)
                    {
                        packet.LongExit = true;
                        packet.LongExitReason = $"{GetMATypeName(_maType)} turned bearish ({GetRuleTypeName(_ruleType)})";

                        // Allow immediate reverse to short if enabled
                        if (LSB != 1)
                        {
                            bool canShort = CheckShortFilter(currentIndex);
                            if (canShort)
                            {
                                packet.ShortEntry = true;
                                packet.ShortEntryReason = $"Reversal: {GetMATypeName(_maType)} bearish ({GetRuleTypeName(_ruleType)})";
                            }
                        }
                    }
                }
                else // Short position
                {
                    // Exit short if signal changes to long
                    if (prevLongSignal && !currentLongSignal)
                    {
                        packet.ShortExit = true;
                        packet.ShortExitReason = $"{GetMATypeName(_maType)} turned bullish ({GetRuleTypeName(_ruleType)})";

                        // Allow immediate reverse to long if enabled
                        if (LSB != -1)
                        {
                            bool canLong = CheckLongFilter(currentIndex);
                            if (canLong)
                            {
                                packet.LongEntry = true;
                                packet.LongEntryReason = $"Reversal: {GetMATypeName(_maType)} bullish ({GetRuleTypeName(_ruleType)})";
                            }
                        }
                    }
                }
            }
            else
            {
                // --- LOOK FOR NEW ENTRY (FLAT) ---

                // Long entry: Signal changes from bearish to bullish
                if (prevLongSignal && !currentLongSignal && LSB != -1)
                {
                    bool canLong = CheckLongFilter(currentIndex);
                    if (canLong)
                    {
                        packet.LongEntry = true;
                        packet.LongEntryReason = $"{GetMATypeName(_maType)} turned bullish ({GetRuleTypeName(_ruleType)})";
                    }
                }

                // Short entry: Signal changes from bullish to bearish
                if (prevShortSignal && !currentShortSignal && LSB != 1)
                {
                    bool canShort = CheckShortFilter(currentIndex);
                    if (canShort)
                    {
                        packet.ShortEntry = true;
                        packet.ShortEntryReason = $"{GetMATypeName(_maType)} turned bearish ({GetRuleTypeName(_ruleType)})";
                    }
                }
            }

            return packet;
        }

        // Interface compatibility methods (not used in event-driven model)
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // Null when the stop is disabled.
            return _sl?.GetInitialStopLoss(bar, pos);
        }

        /// <summary>
        /// Priced from the bar's Open rather than a trade's entry: Open 50 with 2% gives 51 for a
        /// long and 49 for a short, returning null when the target is 0 or less.
        /// </summary>
        public override double? GetTakeProfit(MarketData bar, PositionType pos)
        {
            if (_targetPercent <= 0)
                return null;

            if (pos == PositionType.Long)
            {
                return bar.Open * (1 + _targetPercent / 100.0);
            }
            else
            {
                return bar.Open * (1 - _targetPercent / 100.0);
            }
        }

        public override Dictionary<string, double?>? GetEntryIndicators(List<MarketData> history, MarketData currentBar, PositionType positionType)
        {
            // Null before Initialize, on the first bar or past the precomputed data.
            if (_maValues == null)
                return null;

            int currentIndex = history.Count - 1;
            if (currentIndex < 1 || currentIndex >= _maValues.Count)
                return null;

            double currentMA = _maValues[currentIndex];
            double previousMA = _maValues[currentIndex - 1];

            // MA_Direction is 1 when rising, -1 when falling and 0 when equal or when either value
            // is NaN, since NaN comparisons are false; Close_vs_MA is NaN during warm-up.
            return new Dictionary<string, double?>
            {
                { $"{GetMATypeName(_maType)}({_period})", currentMA },
                { $"{GetMATypeName(_maType)}({_period})[1]", previousMA },
                { "MA_Direction", currentMA > previousMA ? 1 : (currentMA < previousMA ? -1 : 0) },
                { "Close_vs_MA", currentBar.Close - currentMA }
            };
        }

        /// <summary>
        /// Parameter names match the constructor's parameter names. Defaults are a 20-bar EMA,
        /// direction rule, both sides, and no stop or target; the period range 10 to 50 in steps of
        /// 5 gives 9 values.
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            return new StrategyDefinition
            {
                StrategyKey = "moving_average_direction_plugin",
                DisplayName = "Moving Average Direction (Plugin)",
                Description = "Multi-MA strategy supporting EMA, WMA, HMA, LinReg, and ZeroLag. Two rules available: Direction (MA > prev MA) and Position to Close (Close vs MA). MA type is selectable via number for optimization. Includes standard stop loss and profit target.",
                StrategyClass = typeof(MovingAverageDirectionStrategy),
                StrategyType = "Trend Following",
                AvailableForScan = true,
                Tags = new List<string> { "moving-average", "trend-following", "multi-ma", "plugin" },
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter { Name = "Period", Label = "MA Period", Type = ParameterType.Integer, DefaultValue = 20, OptimizationRange = new ParameterOptimizationRange(10, 50, 5) },
                    new StrategyParameter { Name = "MAType", Label = "MA Type (1=EMA, 2=WMA, 3=HMA, 4=LinReg, 5=ZeroLag)", Type = ParameterType.Integer, DefaultValue = 1, OptimizationRange = new ParameterOptimizationRange(1, 5, 1) },
                    new StrategyParameter { Name = "RuleType", Label = "Rule (1=Direction, 2=ClosePosition, 3=Both)", Type = ParameterType.Integer, DefaultValue = 1, OptimizationRange = new ParameterOptimizationRange(1, 3, 1) },
                    new StrategyParameter { Name = "LSB", Label = "Trade Side (1=Long, -1=Short, 0=Both)", Type = ParameterType.Integer, DefaultValue = 0, OptimizationRange = new ParameterOptimizationRange(-1, 1, 1) },
                    new StrategyParameter { Name = "StopLossPercent", Label = "Stop Loss % (0=disabled)", Type = ParameterType.Double, DefaultValue = 0.0, OptimizationRange = new ParameterOptimizationRange(0, 5, 0.5) },
                    new StrategyParameter { Name = "TargetPercent", Label = "Profit Target % (0=disabled)", Type = ParameterType.Double, DefaultValue = 0.0, OptimizationRange = new ParameterOptimizationRange(0, 10, 1) },
                }
            };
        }
    }
}
