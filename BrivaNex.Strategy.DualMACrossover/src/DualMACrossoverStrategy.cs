/*
 * Turns two configurable moving averages over the whole bar series into per-bar crossover flags,
 * then answers per-bar requests for entries, exits and reversals. Initialize must run first: it
 * fills the cached average lists and the bullish and bearish flag lists. GenerateSignals and
 * GetEntryIndicators then read those lists at the index of the last bar in history. While a trade
 * is open, the profit target is checked first, then the percentage stop, then an opposite cross,
 * which may also open the other side; with no trade, a cross opens the side LSB allows.
 * GetDefinition publishes parameters whose names match the constructor arguments.
 */
using BrivaNex.Backtest;
using BrivaNex.Models;
using Skender.Stock.Indicators;

namespace BrivaNex.Strategy.DualMACrossover
{

    /// <summary>
    /// Dual Moving Average Crossover Strategy with independent MA type selection for each average.
    /// - Long when Average 1 moving above Average 2
    /// - Short when Average 1 moving below Average 2
    /// Supports five moving average types for both Average 1 and Average 2:
    /// 1. Exponential (EMA)
    /// 2. Weighted (WMA)
    /// 3. Hull (HMA)
    /// 4. Linear Regression (LinReg)
    /// 5. Zero-Lag Exponential (ZeroLag)
    /// </summary>
    public class DualMACrossoverStrategy : StrategyBase
    {
        // Moving Average Type Constants (for optimization - cannot use strings)
        public const int MA_EMA = 1;      // Exponential Moving Average
        public const int MA_WMA = 2;      // Weighted Moving Average
        public const int MA_HMA = 3;      // Hull Moving Average
        public const int MA_LINREG = 4;   // Linear Regression
        public const int MA_ZEROLAG = 5;  // Zero-Lag Exponential Moving Average

        private readonly int _avg1Period;
        private readonly int _avg1Type;
        private readonly int _avg2Period;
        private readonly int _avg2Type;
        /// <summary>
        /// Side filter as the code tests it: 1 blocks short entries, -1 blocks long entries, and
        /// any other value allows both. Exits are never filtered by it.
        /// </summary>
        private readonly int _lsb;
        private readonly double _stopLossPercent;
        private readonly double _targetPercent;
        /// <summary>
        /// Stays null when StopLossPercent is zero or negative, so stop checks report no trigger
        /// and GetStopLoss returns null.
        /// </summary>
        private readonly TradeSignalsStopLoss? _sl;

        // Cached calculations
        private List<double>? _avg1Values;
        /// <summary>
        /// Null until Initialize runs, then one value per bar of the full data, with NaN on bars
        /// where an average is not yet defined.
        /// </summary>
        private List<double>? _avg2Values;
        /// <summary>
        /// A bar's flag is true only when Average 1 moves from at or below Average 2 on the
        /// previous bar to strictly above it on this bar. Bearish is the mirror case.
        /// </summary>
        private List<bool>? _bullishCross;
        private List<bool>? _bearishCross;

        // Constructor with MA Type parameters (1-5 for optimization)
        public DualMACrossoverStrategy(
            int Average1Period, int Average1Type,
            int Average2Period, int Average2Type,
            int LSB, double StopLossPercent, double TargetPercent)
        {
            _avg1Period = Average1Period;
            _avg1Type = Average1Type;
            _avg2Period = Average2Period;
            _avg2Type = Average2Type;
            _lsb = LSB;
            _stopLossPercent = StopLossPercent;
            _targetPercent = TargetPercent;

            // Only a positive percent builds a stop object; the arguments here are passed through
            // unchanged to the stop-loss helper.
            _sl = StopLossPercent > 0 ? new TradeSignalsStopLoss(
                StopLossType.Percentage,
                StopLossMethod.CloseOnly,
                StopLossPercent,
                0) : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override int LSB => _lsb;
        public override int MinimumHoldBars => 0;

        public override void Initialize(List<MarketData> fullData)
        {
            // The library indicators read these quotes, while the zero-lag case reads closes
            // straight from fullData.
            var quotes = fullData.ToQuote();

            // Calculate both moving averages based on selected types
            _avg1Values = CalculateMovingAverage(quotes, fullData, _avg1Period, _avg1Type);
            _avg2Values = CalculateMovingAverage(quotes, fullData, _avg2Period, _avg2Type);

            // Pre-calculate crossover signals
            int count = _avg1Values.Count;
            // Index 0 keeps false in both lists because it has no previous bar to compare with.
            _bullishCross = new List<bool>(new bool[count]);
            _bearishCross = new List<bool>(new bool[count]);

            for (int i = 1; i < count; i++)
            {
                double prev1 = _avg1Values[i - 1];
                double prev2 = _avg2Values[i - 1];
                double curr1 = _avg1Values[i];
                double curr2 = _avg2Values[i];

                // Warm-up NaN values never produce a cross. The first bar where both averages are
                // defined can't flag one either, because its previous values are still NaN.
                if (!double.IsNaN(prev1) && !double.IsNaN(prev2) && !double.IsNaN(curr1) && !double.IsNaN(curr2))
                {
                    // Bullish cross: Average1 crosses above Average2
                    _bullishCross[i] = prev1 <= prev2 && curr1 > curr2;

                    // Bearish cross: Average1 crosses below Average2
                    _bearishCross[i] = prev1 >= prev2 && curr1 < curr2;
                }
            }
        }

        /// <summary>
        /// Maps the numeric type code to one value per bar. Codes outside 1 to 5 fall back to EMA.
        /// Missing library values become NaN so the crossover loop can skip them.
        /// </summary>
        private List<double> CalculateMovingAverage(IEnumerable<Quote> quotes, List<MarketData> data, int period, int maType)
        {
            switch (maType)
            {
                case MA_EMA: // 1
                    return quotes.GetEma(period).Select(r => r.Ema.HasValue ? (double)r.Ema.Value : double.NaN).ToList();

                case MA_WMA: // 2
                    return quotes.GetWma(period).Select(r => r.Wma.HasValue ? (double)r.Wma.Value : double.NaN).ToList();

                case MA_HMA: // 3
                    return quotes.GetHma(period).Select(r => r.Hma.HasValue ? (double)r.Hma.Value : double.NaN).ToList();

                // Takes each slope result's Line value, and NaN wherever the library gives none.
                case MA_LINREG: // 4 - Using GetSlope method (LINREG is not available)
                    return quotes.GetSlope(period).Select(r => r.Line.HasValue ? (double)(double)r.Line.Value : double.NaN).ToList();

                case MA_ZEROLAG: // 5 - Zero-Lag Exponential Moving Average
                    // Computed locally from MarketData closes instead of the quote list.
                    return CalculateZeroLagEMA(data, period);

                default:
                    return quotes.GetEma(period).Select(r => r.Ema.HasValue ? (double)r.Ema.Value : double.NaN).ToList();
            }
        }

        // Zero-Lag Exponential Moving Average Calculation
        private List<double> CalculateZeroLagEMA(List<MarketData> data, int period)
        {
            // Output starts as zeros sized to the data and is overwritten for every index below.
            int count = data.Count;
            var result = new List<double>(new double[count]);

            // Calculate lag (half of period)
            int lag = (period - 1) / 2;

            // Calculate price series with lag adjustment
            var ec = new List<double>(new double[count]);

            for (int i = 0; i < count; i++)
            {
                // Bars earlier than the lag have no bar lag steps back, so they use the raw close.
                if (i < lag)
                {
                    ec[i] = data[i].Close;
                }
                else
                {
                    // Zero-lag price: 2 * current price - lagged price
                    ec[i] = 2.0 * data[i].Close - data[i - lag].Close;
                }
            }

            // Calculate EMA of the lag-adjusted price series
            double multiplier = 2.0 / (period + 1);
            // Seed value, replaced by the SMA on the first defined bar. The smoothing factor for
            // period 10 is 2 / 11, about 0.18.
            double zema = 0;
            bool firstValid = false;

            for (int i = 0; i < count; i++)
            {
                // The first period - 1 bars are NaN. With period 10, indices 0 to 8 are NaN and
                // index 9 is the SMA of ec[0..9]. If the data is shorter than the period, every
                // value stays NaN and no cross is ever flagged.
                if (i < period - 1)
                {
                    result[i] = double.NaN;
                }
                else if (!firstValid)
                {
                    // Calculate initial ZEMA value using SMA
                    double sum = 0;
                    // Sums exactly period values of the lag-adjusted series, ending at the current
                    // bar.
                    for (int j = i - period + 1; j <= i; j++)
                    {
                        sum += ec[j];
                    }
                    zema = sum / period;
                    result[i] = zema;
                    firstValid = true;
                }
                else
                {
                    // Calculate ZEMA using exponential smoothing
                    zema = (ec[i] - zema) * multiplier + zema;
                    // Example: zema 100, ec 111 and multiplier 2 / 11 give 100 + 11 × 2 / 11 =
                    // 102.
                    result[i] = zema;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the labels used in exit and entry reasons and in indicator keys. Any code other
        /// than 1 to 5 is shown as "Unknown".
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

        // Helper method to calculate target price level
        private double? CalculateTargetPrice(Trade openTrade)
        {
            // A target of zero or less disables the target, and callers treat null as no target.
            if (_targetPercent <= 0) return null;

            if (openTrade.PositionType == PositionType.Long)
            {
                // Example: entry 100 with a 5% target gives 105 for a long trade and 95 for a
                // short one.
                return openTrade.EntryPrice * (1 + _targetPercent / 100.0);
            }
            else
            {
                return openTrade.EntryPrice * (1 - _targetPercent / 100.0);
            }
        }

        /// <summary>
        /// Checks the target intrabar: a long trade hits it when the bar's High reaches it, and a
        /// short trade when the bar's Low falls to it.
        /// </summary>
        private bool IsTargetHit(MarketData currentBar, Trade openTrade)
        {
            if (_targetPercent <= 0) return false;

            var targetPrice = CalculateTargetPrice(openTrade);
            if (!targetPrice.HasValue) return false;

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
            var signal = new SignalPacket();
            // The last history bar's position is used as the index into the cached lists. This
            // lines up only when history starts at the same bar as the data given to Initialize.
            int i = history.Count - 1;

            // Returns an empty packet before Initialize, on the first bar, or when history runs
            // past the cached data.
            if (_bullishCross == null || _bearishCross == null || i < 1 || i >= _bullishCross.Count || i >= _bearishCross.Count)
                return signal;

            bool bullishCross = _bullishCross[i];
            bool bearishCross = _bearishCross[i];

            string avg1Name = $"{GetMATypeName(_avg1Type)}({_avg1Period})";
            string avg2Name = $"{GetMATypeName(_avg2Type)}({_avg2Period})";

            // The early returns below make the target win over the stop when one bar hits both,
            // and either of them win over a cross signal.
            if (openTrade != null)
            {
                // Check for target hit (only when in position)
                if (IsTargetHit(currentBar, openTrade!))
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        signal.LongExit = true;
                        // Exit price is the computed target level rather than a bar price. The
                        // stop exit below sets no price.
                        signal.LongExitPrice = CalculateTargetPrice(openTrade);
                        signal.LongExitReason = $"Target hit ({_targetPercent}%)";
                    }
                    else
                    {
                        signal.ShortExit = true;
                        signal.ShortExitPrice = CalculateTargetPrice(openTrade);
                        signal.ShortExitReason = $"Target hit ({_targetPercent}%)";
                    }
                    return signal;
                }

                // Check stop loss
                if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) == true)
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        signal.LongExit = true;
                        signal.LongExitReason = $"Stop loss triggered ({_stopLossPercent}%)";
                    }
                    else
                    {
                        signal.ShortExit = true;
                        signal.ShortExitReason = $"Stop loss triggered ({_stopLossPercent}%)";
                    }
                    return signal;
                }

                // Exit on opposite cross
                if (openTrade.PositionType == PositionType.Long)
                {
                    // A long trade closes only on a bearish cross; a bullish cross while long
                    // produces no signal.
                    if (bearishCross)
                    {
                        signal.LongExit = true;
                        signal.LongExitReason = $"{avg1Name} crossed below {avg2Name}";

                        // Reversal
                        if (_lsb != 1 && CheckShortFilter(i))
                        {
                            // Exit and opposite entry go out in the same packet to form a
                            // reversal. LSB 1 leaves the exit alone and skips the short entry.
                            signal.ShortEntry = true;
                            signal.ShortEntryReason = $"Reversal: {avg1Name} < {avg2Name}";
                        }
                    }
                }
                else // Short
                {
                    if (bullishCross)
                    {
                        signal.ShortExit = true;
                        signal.ShortExitReason = $"{avg1Name} crossed above {avg2Name}";

                        // Reversal
                        if (_lsb != -1 && CheckLongFilter(i))
                        {
                            // LSB -1 leaves only the short exit, with no long reversal.
                            signal.LongEntry = true;
                            signal.LongEntryReason = $"Reversal: {avg1Name} > {avg2Name}";
                        }
                    }
                }
            }
            else
            {
                // Entry signals (no position)
                if (bullishCross && _lsb != -1 && CheckLongFilter(i))
                {
                    // Flat entry needs a fresh cross on this bar, not merely Average 1 sitting
                    // above Average 2.
                    signal.LongEntry = true;
                    signal.LongEntryReason = $"{avg1Name} crossed above {avg2Name}";
                }

                // Both checks run independently, but the two flags are never true together, so at
                // most one entry is set.
                if (bearishCross && _lsb != 1 && CheckShortFilter(i))
                {
                    signal.ShortEntry = true;
                    signal.ShortEntryReason = $"{avg1Name} crossed below {avg2Name}";
                }
            }

            return signal;
        }

        // Legacy compatibility
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        /// <summary>
        /// These return false unconditionally, so every trading decision from this class comes
        /// through GenerateSignals.
        /// </summary>
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            // Null when the stop is disabled; otherwise the stop helper computes the level from
            // the bar and side.
            return _sl?.GetInitialStopLoss(bar, pos);
        }

        public override double? GetTakeProfit(MarketData bar, PositionType pos)
        {
            if (_targetPercent <= 0) return null;

            if (pos == PositionType.Long)
            {
                // Uses the bar's Open as the base, whereas the intrabar target check uses the
                // trade's EntryPrice. Example: open 50 with a 4% target gives 52 long and 48
                // short.
                return bar.Open * (1 + _targetPercent / 100.0);
            }
            else
            {
                return bar.Open * (1 - _targetPercent / 100.0);
            }
        }

        public override Dictionary<string, double?>? GetEntryIndicators(List<MarketData> history, MarketData currentBar, PositionType positionType)
        {
            // Null before Initialize has filled the caches.
            if (_avg1Values == null || _avg2Values == null) return null;

            int i = history.Count - 1;
            // Index 0 is rejected because the previous-bar values at i - 1 are reported too.
            if (i < 1 || i >= _avg1Values.Count || i >= _avg2Values.Count) return null;

            double avg1 = _avg1Values[i];
            double avg2 = _avg2Values[i];
            double prevAvg1 = _avg1Values[i - 1];
            double prevAvg2 = _avg2Values[i - 1];

            // Keys combine type name and period, and "[1]" marks previous-bar values. If both
            // averages share type and period, the indexer assignments overwrite each other and
            // three entries remain. During warm-up, values and their difference can be NaN.
            return new Dictionary<string, double?>
            {
                [$"{GetMATypeName(_avg1Type)}({_avg1Period})"] = avg1,
                [$"{GetMATypeName(_avg2Type)}({_avg2Period})"] = avg2,
                [$"{GetMATypeName(_avg1Type)}({_avg1Period})[1]"] = prevAvg1,
                [$"{GetMATypeName(_avg2Type)}({_avg2Period})[1]"] = prevAvg2,
                ["Avg1_minus_Avg2"] = avg1 - avg2
            };
        }

        // Strategy Definition for Auto-Discovery
        public static StrategyDefinition GetDefinition()
        {
            // Parameter names match the constructor argument names. The defaults give EMA(10)
            // against EMA(20), both sides allowed, and no stop or target.
            return new StrategyDefinition
            {
                StrategyKey = "dual_ma_crossover_plugin",
                DisplayName = "Dual MA Crossover (Plugin)",
                Description = "Dual Moving Average Crossover with independent MA type selection for each average. " +
                             "Supports EMA, WMA, HMA, LinReg, and ZeroLag for both averages. " +
                             "Long when Average1 crosses above Average2, Short when crosses below. " +
                             "MA types are numbered (1-5) for optimization. " +
                             "Includes standard stop loss and profit target.",
                StrategyClass = typeof(DualMACrossoverStrategy),
                StrategyType = "Trend Following",
                AvailableForScan = true,
                Tags = new List<string> { "moving-average", "crossover", "trend-following", "multi-ma", "plugin" },
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter
                    {
                        // The type parameters below take integers 1 to 5 that match the MA
                        // constants, and values outside that range compute as EMA.
                        Name = "Average1Period",
                        Label = "Average 1 Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 10,
                        OptimizationRange = new ParameterOptimizationRange(5, 50, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "Average1Type",
                        Label = "Average 1 Type (1=EMA, 2=WMA, 3=HMA, 4=LinReg, 5=ZeroLag)",
                        Type = ParameterType.Integer,
                        DefaultValue = 1, // EMA
                        OptimizationRange = new ParameterOptimizationRange(1, 5, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "Average2Period",
                        Label = "Average 2 Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 20,
                        OptimizationRange = new ParameterOptimizationRange(10, 100, 10)
                    },
                    new StrategyParameter
                    {
                        Name = "Average2Type",
                        Label = "Average 2 Type (1=EMA, 2=WMA, 3=HMA, 4=LinReg, 5=ZeroLag)",
                        Type = ParameterType.Integer,
                        DefaultValue = 1, // EMA
                        OptimizationRange = new ParameterOptimizationRange(1, 5, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "LSB",
                        Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                        Type = ParameterType.Integer,
                        DefaultValue = 0,
                        OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "StopLossPercent",
                        Label = "Stop Loss % (0=disabled)",
                        Type = ParameterType.Double,
                        DefaultValue = 0.0,
                        OptimizationRange = new ParameterOptimizationRange(0, 5.0, 0.5)
                    },
                    new StrategyParameter
                    {
                        Name = "TargetPercent",
                        Label = "Profit Target % (0=disabled)",
                        Type = ParameterType.Double,
                        DefaultValue = 0.0,
                        OptimizationRange = new ParameterOptimizationRange(0, 10.0, 1.0)
                    }
                }
            };
        }
    }
}
