/*
 * Turns the precomputed band indicator into trade signals for a backtest. Initialize computes the
 * indicator once over the full data set. Each GenerateSignals call reads the values at the index
 * of the last bar in history, so history must share its indexing with that full data. On each bar
 * the optional percentage stop loss is checked first; if it fires, it exits and ends the bar's
 * decision. Otherwise the call dispatches to one of three styles chosen at construction: closes
 * outside the bands, PercentC against buy and sell levels, or band width against a threshold.
 * Entries are considered only with no open trade, exits only with one, and LSB filters which entry
 * sides may fire.
 */
using BrivaNex.Backtest;
using BrivaNex.Models;
using System;
using System.Collections.Generic;

namespace BrivaNex.Strategy.EvleTo
{
    /// <summary>
    /// EvleTo Strategy - Plugin version with 3 trading styles.
    /// Style 1: Band Touch - Trade when price touches bands (mean reversion)
    /// Style 2: Percent Threshold - Trade based on PercentC value
    /// Style 3: Width Contraction - Trade based on band width contraction
    /// </summary>
    public class EvleToStrategy : StrategyBase
    {
        /// <summary>
        /// Selects the signal style; values other than 1, 2 or 3 produce no style signals, only
        /// stop-loss exits.
        /// </summary>
        private readonly int _style;
        private readonly int _lookback;
        private readonly double _multiplier;
        private readonly double _widthPcnt;
        private readonly double _buyLevel;
        private readonly double _sellLevel;
        /// <summary>
        /// Side filter for entries only: 1 blocks short entries, -1 blocks long entries and 0
        /// allows both. Exits are never filtered by it.
        /// </summary>
        private readonly int _lsb;
        /// <summary>
        /// Null when StopLossPercent is zero or negative, which disables both the stop-loss check
        /// in GenerateSignals and the value from GetStopLoss.
        /// </summary>
        private readonly TradeSignalsStopLoss _sl;

        /// <summary>
        /// Set by Initialize; until then GenerateSignals returns an empty packet.
        /// </summary>
        private EvleToIndicator _indicator;

        public EvleToStrategy(
            int Style,           // 1, 2, or 3
            int LookBack,        // Lookback period (2-50)
            double Multiplier,   // ATR multiplier (0.1-4.0)
            double WidthPcnt,    // Width threshold percent (0-20)
            double BuyLevel,     // Buy level for percent style (-25 to 25)
            double SellLevel,    // Sell level for percent style (25-125)
            int LSB,             // 1=Long, -1=Short, 0=Both
            double StopLossPercent = 0.0)
        {
            _style = Style;
            _lookback = LookBack;
            _multiplier = Multiplier;
            _widthPcnt = WidthPcnt;
            _buyLevel = BuyLevel;
            _sellLevel = SellLevel;
            _lsb = LSB;
            _sl = StopLossPercent > 0.0 ? new TradeSignalsStopLoss(StopLossType.Percentage, StopLossMethod.CloseOnly, StopLossPercent, 0) : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override int LSB => _lsb;

        /// <summary>
        /// Must run before GenerateSignals, since it computes every bar's indicator values up front
        /// from fullData.
        /// </summary>
        public override void Initialize(List<MarketData> fullData)
        {
            _indicator = new EvleToIndicator(_lookback, _multiplier);
            _indicator.Calculate(fullData);
        }

        public override SignalPacket GenerateSignals(
            List<MarketData> history,
            MarketData currentBar,
            Trade openTrade)
        {
            var packet = new SignalPacket();

            // The last bar of history is taken as the current position, so history must be a
            // prefix of the data given to Initialize for the indices to line up.
            int index = history.Count - 1;

            // Guards against an uninitialized indicator, an empty history, or a history longer
            // than the data the indicator was computed on.
            if (_indicator == null || index < 0 || index >= _indicator.UpperBand.Count)
                return packet;

            double upperBand = _indicator.UpperBand[index];
            double lowerBand = _indicator.LowerBand[index];
            double percentC = _indicator.PercentC[index];
            double widthC = _indicator.WidthC[index];
            double close = currentBar.Close;

            // No signals are produced until both bands exist, and that includes stop-loss exits.
            // This covers the warm-up bars and any input too short for the indicator.
            if (double.IsNaN(upperBand) || double.IsNaN(lowerBand))
                return packet;

            // Stop loss check
            if (openTrade != null && _sl != null)
            {
                // Any position that is not Long is handled as Short. A triggered stop returns at
                // once, so no style signal on the same bar can add to or contradict the exit.
                if (_sl.IsStopLossTriggered(history, currentBar, openTrade))
                {
                    if (openTrade.PositionType == PositionType.Long)
                    {
                        packet.LongExit = true;
                        packet.LongExitReason = "Stop loss triggered";
                    }
                    else
                    {
                        packet.ShortExit = true;
                        packet.ShortExitReason = "Stop loss triggered";
                    }
                    return packet;
                }
            }

            // There is no default branch, so an unknown style leaves the packet empty.
            switch (_style)
            {
                case 1: // Band Touch Style
                    GenerateStyle1Signals(packet, openTrade, close, upperBand, lowerBand);
                    break;
                case 2: // Percent Threshold Style
                    GenerateStyle2Signals(packet, openTrade, percentC);
                    break;
                case 3: // Width Contraction Style
                    GenerateStyle3Signals(packet, openTrade, widthC);
                    break;
            }

            return packet;
        }

        /// <summary>
        /// Band-break trading: go long when the close drops below the lower band and short when it
        /// rises above the upper band. Each position exits when the close passes the opposite band.
        /// The long entry test runs first, and the short test is reached only if it fails.
        /// </summary>
        private void GenerateStyle1Signals(SignalPacket packet, Trade openTrade, double close, double upperBand, double lowerBand)
        {
            if (openTrade != null)
            {
                if (openTrade.PositionType == PositionType.Long)
                {
                    if (close > upperBand) // Exit on crossover of upper band
                    {
                        packet.LongExit = true;
                        packet.LongExitReason = "Close crossed above upper band";
                    }
                }
                else // Short
                {
                    if (close < lowerBand) // Exit on crossunder of lower band
                    {
                        packet.ShortExit = true;
                        packet.ShortExitReason = "Close crossed below lower band";
                    }
                }
            }
            else
            {
                // Entry signals
                if (close < lowerBand && _lsb != -1) // Long entry when price touches lower band
                {
                    packet.LongEntry = true;
                    packet.LongEntryReason = $"Close ({close:F2}) below lower band ({lowerBand:F2})";
                }
                else if (close > upperBand && _lsb != 1) // Short entry when price touches upper band
                {
                    packet.ShortEntry = true;
                    packet.ShortEntryReason = $"Close ({close:F2}) above upper band ({upperBand:F2})";
                }
            }
        }

        /// <summary>
        /// Same pattern on PercentC. With the defaults (BuyLevel 0, SellLevel 50), a long opens
        /// when the close is below the lower band and closes once the close passes the band
        /// midpoint. Shorts open above SellLevel and close below BuyLevel. PercentC is never NaN
        /// here, because bars without bands return earlier. The 50 fallback for equal bands does
        /// not cross the default levels, since the comparisons are strict.
        /// </summary>
        private void GenerateStyle2Signals(SignalPacket packet, Trade openTrade, double percentC)
        {
            if (openTrade != null)
            {
                if (openTrade.PositionType == PositionType.Long)
                {
                    if (percentC > _sellLevel) // Exit when PercentC exceeds sell level
                    {
                        packet.LongExit = true;
                        packet.LongExitReason = $"PercentC ({percentC:F1}) above sell level ({_sellLevel:F1})";
                    }
                }
                else // Short
                {
                    if (percentC < _buyLevel) // Exit when PercentC goes below buy level
                    {
                        packet.ShortExit = true;
                        packet.ShortExitReason = $"PercentC ({percentC:F1}) below buy level ({_buyLevel:F1})";
                    }
                }
            }
            else
            {
                // Entry signals
                if (percentC < _buyLevel && _lsb != -1) // Long when PercentC below buy level
                {
                    packet.LongEntry = true;
                    packet.LongEntryReason = $"PercentC ({percentC:F1}) below buy level ({_buyLevel:F1})";
                }
                else if (percentC > _sellLevel && _lsb != 1) // Short when PercentC above sell level
                {
                    packet.ShortEntry = true;
                    packet.ShortEntryReason = $"PercentC ({percentC:F1}) above sell level ({_sellLevel:F1})";
                }
            }
        }

        /// <summary>
        /// Width is NaN when the SMA is missing or zero, so those bars produce nothing even when
        /// the bands exist. Both sides exit once width rises above WidthPcnt. A width exactly equal
        /// to the threshold neither enters nor exits; bands at 105 and 95 over an SMA of 100 give
        /// 10, which matches the default of 10.
        /// </summary>
        private void GenerateStyle3Signals(SignalPacket packet, Trade openTrade, double widthC)
        {
            if (double.IsNaN(widthC))
                return;

            if (openTrade != null)
            {
                // Exit when width expands above threshold
                if (openTrade.PositionType == PositionType.Long)
                {
                    if (widthC > _widthPcnt)
                    {
                        packet.LongExit = true;
                        packet.LongExitReason = $"Width ({widthC:F2}%) expanded above threshold ({_widthPcnt:F2}%)";
                    }
                }
                else
                {
                    if (widthC > _widthPcnt)
                    {
                        packet.ShortExit = true;
                        packet.ShortExitReason = $"Width ({widthC:F2}%) expanded above threshold ({_widthPcnt:F2}%)";
                    }
                }
            }
            else
            {
                // Entry when bands contract (low volatility)
                if (widthC < _widthPcnt && _lsb != -1)
                {
                    packet.LongEntry = true;
                    packet.LongEntryReason = $"Width ({widthC:F2}%) contracted below threshold ({_widthPcnt:F2}%)";
                }
                else if (widthC < _widthPcnt && _lsb != 1)
                {
                    // The long test comes first with the same width condition, so with LSB 0 a
                    // contraction always opens a long; this short entry happens only when LSB is
                    // -1.
                    packet.ShortEntry = true;
                    packet.ShortEntryReason = $"Width ({widthC:F2}%) contracted below threshold ({_widthPcnt:F2}%)";
                }
            }
        }

        /// <summary>
        /// These per-side hooks always return false; every entry and exit decision in this strategy
        /// comes from GenerateSignals.
        /// </summary>
        public override bool EnterLong(List<MarketData> history, MarketData currentBar) => false;
        public override bool EnterShort(List<MarketData> history, MarketData currentBar) => false;
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade) => false;

        /// <summary>
        /// Returns null when no stop loss is configured; otherwise the initial stop comes from the
        /// percentage stop built in the constructor.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
        {
            return _sl?.GetInitialStopLoss(bar, pos);
        }

        /// <summary>
        /// Parameter names are spelled as the constructor's parameters, including the casing of
        /// LookBack and LSB, so keep the two in step when renaming either. StopLossPercent defaults
        /// to 0 here, as in the constructor, which leaves stop losses off.
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            return new StrategyDefinition
            {
                StrategyKey = "evleto_plugin",
                DisplayName = "EvleTo (Plugin)",
                Description = "EvleTo strategy with three trading styles: 1) Band Touch - Trade when price touches bands, 2) Percent Threshold - Trade based on price position within bands, 3) Width Contraction - Trade based on band width (volatility). Converted from MultiCharts by Sam Rivera / quantbands.example",
                StrategyClass = typeof(EvleToStrategy),
                StrategyType = "Mean Reversion / Volatility",
                AvailableForScan = true,
                Tags = new List<string> { "bands", "volatility", "mean-reversion", "ATR", "plugin" },
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter
                    {
                        // Only style 3 reads WidthPcnt and only style 2 reads BuyLevel and
                        // SellLevel, while LookBack and Multiplier shape the bands for every
                        // style.
                        Name = "Style",
                        Label = "Trading Style (1=Band Touch, 2=Percent, 3=Width)",
                        Type = ParameterType.Integer,
                        DefaultValue = 1,
                        OptimizationRange = new ParameterOptimizationRange(1, 3, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "LookBack",
                        Label = "Lookback Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 20,
                        OptimizationRange = new ParameterOptimizationRange(2, 50, 2)
                    },
                    new StrategyParameter
                    {
                        Name = "Multiplier",
                        Label = "ATR Multiplier",
                        Type = ParameterType.Double,
                        DefaultValue = 1.25,
                        OptimizationRange = new ParameterOptimizationRange(0.1, 4.0, 0.25)
                    },
                    new StrategyParameter
                    {
                        Name = "WidthPcnt",
                        Label = "Width Threshold % (for Style 3)",
                        Type = ParameterType.Double,
                        DefaultValue = 10.0,
                        OptimizationRange = new ParameterOptimizationRange(0, 20, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "BuyLevel",
                        Label = "Buy Level (for Style 2)",
                        Type = ParameterType.Double,
                        DefaultValue = 0.0,
                        OptimizationRange = new ParameterOptimizationRange(-25, 25, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "SellLevel",
                        Label = "Sell Level (for Style 2)",
                        Type = ParameterType.Double,
                        DefaultValue = 50.0,
                        OptimizationRange = new ParameterOptimizationRange(25, 125, 10)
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
                        OptimizationRange = new ParameterOptimizationRange(0.0, 5.0, 0.5)
                    }
                }
            };
        }
    }
}
