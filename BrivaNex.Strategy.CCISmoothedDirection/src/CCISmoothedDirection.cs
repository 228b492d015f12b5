/*
 * Generates trend-following trade signals from the direction of a smoothed Commodity Channel
 * Index. Initialize must run first: it computes CCI over the whole data set once, then smooths it
 * with the chosen moving average. GenerateSignals then reads the stored smoothed series by bar
 * index and compares the current value with the previous one. An optional percentage stop loss is
 * checked before the direction rules, and a trade-side setting limits which entries may fire.
 */
using BrivaNex.Backtest;
using BrivaNex.Models;
using Skender.Stock.Indicators;
using System.Diagnostics;

namespace BrivaNex.Strategy.CCISmoothedDirection
{
    // Pattern 5: CCI smoothed with moving average
    // Buy when smoothed CCI rises, sell when it falls, with optional stop loss
    public class CCISmoothedDirection : StrategyBase
    {
        private readonly int _cciLength;
        private readonly int _maType;
        private readonly int _maPeriod;
        private readonly double _stopLossPercent;
        /// <summary>
        /// Trade side: 1 allows only longs, -1 only shorts, and any other value both.
        /// </summary>
        private readonly int _lsb;
        /// <summary>
        /// Null when no stop loss was requested; callers guard it with the null-conditional
        /// operator.
        /// </summary>
        private readonly TradeSignalsStopLoss _sl;
        /// <summary>
        /// Both series are null until Initialize runs and are indexed by the same bar position as
        /// the data passed to it.
        /// </summary>
        private List<CciResult> _cci;
        private List<SmaResult> _cciMa;

        public CCISmoothedDirection(int CCILength, int MAType, int MALength,
            double StopLossPercent, int LSB)
        {
            _cciLength = CCILength;
            _maType = MAType;
            _maPeriod = MALength;
            _stopLossPercent = StopLossPercent;
            _lsb = LSB;
            // A stop is built only for a positive percentage, so 0 or a negative value disables
            // stop-loss exits and GetStopLoss returns null.
            _sl = StopLossPercent > 0
                ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0)
                : null;
        }

        public override int LSB => _lsb;
        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;

        public override void Initialize(List<MarketData> fullData)
        {
            var sw = Stopwatch.StartNew();
            var quotes = fullData.ToQuote();

            // CCI is computed once over the full data, so GenerateSignals never recomputes
            // indicators per bar.
            _cci = [.. quotes.GetCci(_cciLength)];

            // Warm-up bars with no CCI value enter the average as 0. When at least one CCI value
            // exists, the filter keeps every entry, which keeps indices aligned with the data.
            // When none exists, every close is 0 and the list ends up empty.
            var cciQuotes = _cci
                .Select(c => new Quote { Date = c.Date, Close = (decimal)(c.Cci ?? 0) })
                .Where(q => q.Close != 0 || _cci.Any(x => x.Cci.HasValue))
                .ToList();

            _cciMa = CalculateMA(cciQuotes, _maPeriod, _maType);

            sw.Stop();
        }

        /// <summary>
        /// EMA, WMA and HMA results are copied into SmaResult so every type yields one list shape.
        /// Any type outside 1 to 4, e.g. 7, falls back to SMA.
        /// </summary>
        private List<SmaResult> CalculateMA(IEnumerable<Quote> quotes, int period, int maType)
        {
            return maType switch
            {
                1 => [.. quotes.GetSma(period)],
                2 => [.. quotes.GetEma(period).Select(e => new SmaResult { Date = e.Date, Sma = e.Ema })],
                3 => [.. quotes.GetWma(period).Select(w => new SmaResult { Date = w.Date, Sma = w.Wma })],
                4 => [.. quotes.GetHma(period).Select(h => new SmaResult { Date = h.Date, Sma = h.Hma })],
                _ => [.. quotes.GetSma(period)]
            };
        }

        public override SignalPacket GenerateSignals(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            var signals = new SignalPacket();

            // Using history's last index assumes history holds the same bars, in the same order,
            // as the data given to Initialize.
            int currentIdx = history.Count - 1;
            // At least two bars are needed because each decision compares the current value with
            // the previous one. An out-of-range index returns an empty packet rather than
            // throwing.
            if (_cci == null || _cciMa == null || currentIdx < 1 ||
                currentIdx >= _cci.Count || currentIdx >= _cciMa.Count)
                return signals;

            if (openTrade != null)
            {
                // Check stop loss first
                if (_sl?.IsStopLossTriggered(history, currentBar, openTrade) ?? false)
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = "Stop loss triggered";
                    }
                    else
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = "Stop loss triggered";
                    }
                    return signals;
                }

                // A null average during warm-up reads as 0, so the first real value is compared
                // against 0.
                double previousMA = (double)_cciMa[currentIdx - 1].Sma.GetValueOrDefault();
                double currentMA = (double)_cciMa[currentIdx].Sma.GetValueOrDefault();

                // Example: previous 12.5, current 10.0 is falling, so a long exits and, unless the
                // setting is long-only, a short is opened on the same bar. Equal values produce no
                // signal.
                if (openTrade.PositionType == PositionType.Long)
                {
                    // Exit long if smoothed CCI falling, optionally enter short
                    if (currentMA < previousMA)
                    {
                        signals.LongExit = true;
                        signals.LongExitReason = $"Smoothed CCI falling ({previousMA:F2} -> {currentMA:F2})";

                        // The reversal entry is only added when longs are exited on a falling
                        // value, so a long-only strategy goes flat instead.
                        if (_lsb != 1) // Not long-only
                        {
                            signals.ShortEntry = true;
                            signals.ShortEntryReason = $"Reversal - smoothed CCI falling ({previousMA:F2} -> {currentMA:F2})";
                        }
                    }
                }
                else // SHORT
                {
                    // Exit short if smoothed CCI rising, optionally enter long
                    if (currentMA > previousMA)
                    {
                        signals.ShortExit = true;
                        signals.ShortExitReason = $"Smoothed CCI rising ({previousMA:F2} -> {currentMA:F2})";

                        // Mirror of the long case: a short-only setting exits without reversing.
                        if (_lsb != -1) // Not short-only
                        {
                            signals.LongEntry = true;
                            signals.LongEntryReason = $"Reversal - smoothed CCI rising ({previousMA:F2} -> {currentMA:F2})";
                        }
                    }
                }
            }
            else
            {
                // No open trade - check for entry
                double previousMA = (double)_cciMa[currentIdx - 1].Sma.GetValueOrDefault();
                double currentMA = (double)_cciMa[currentIdx].Sma.GetValueOrDefault();

                // Only one of these two conditions can be true, because rising and falling are
                // strict comparisons; a flat value enters nothing.
                if (currentMA > previousMA && _lsb != -1) // Rising, not short-only
                {
                    signals.LongEntry = true;
                    signals.LongEntryReason = $"Smoothed CCI rising ({previousMA:F2} -> {currentMA:F2})";
                }
                if (currentMA < previousMA && _lsb != 1) // Falling, not long-only
                {
                    signals.ShortEntry = true;
                    signals.ShortEntryReason = $"Smoothed CCI falling ({previousMA:F2} -> {currentMA:F2})";
                }
            }

            return signals;
        }

        /// <summary>
        /// Delegates to the stop-loss helper for the entry bar, or yields null when no stop is
        /// configured.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos) =>
            _sl?.GetInitialStopLoss(bar, pos);

        /// <summary>
        /// These per-side hooks always return false; this class makes its decisions through
        /// GenerateSignals instead.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// Describes the strategy's key, labels and tunable parameters. The parameter names match
        /// the constructor's argument names.
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            return new StrategyDefinition
            {
                StrategyKey = "cci_smoothed_direction",
                DisplayName = "CCI Smoothed Direction",
                Description = "Pattern 5: CCI smoothed with moving average. Buy when smoothed CCI rises, sell when it falls.",
                StrategyClass = typeof(CCISmoothedDirection),
                StrategyType = "Trend Following",
                AvailableForScan = true,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter
                    {
                        // Defaults give a 21-bar CCI smoothed by a 5-bar WMA, a 0.3 percent stop,
                        // and both trade sides.
                        Name = "CCILength",
                        Label = "CCI Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 21,
                        OptimizationRange = new ParameterOptimizationRange(5, 50, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "MAType",
                        Label = "MA Type (1=SMA, 2=EMA, 3=WMA, 4=HMA)",
                        Type = ParameterType.Integer,
                        DefaultValue = 3,
                        OptimizationRange = new ParameterOptimizationRange(1, 4, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "MALength",
                        Label = "MA Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 5,
                        OptimizationRange = new ParameterOptimizationRange(2, 50, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "StopLossPercent",
                        Label = "Stop Loss % (0 = None)",
                        Type = ParameterType.Double,
                        DefaultValue = 0.3,
                        OptimizationRange = new ParameterOptimizationRange(0, 5, 0.5)
                    },
                    new StrategyParameter
                    {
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
