/*
 * Precomputes Bollinger Bands and MACD over the full data set once in Initialize, then answers
 * each entry and exit callback by looking up the current bar's position, history.Count - 1, in
 * those stored series. A long entry needs the close at or below the lower band together with MACD
 * crossing above its signal line between the previous and current bar. A short entry mirrors this
 * with the upper band and a downward cross. The long exit uses the short-entry test and the short
 * exit uses the long-entry test, without the side or filter checks. Initialize must run before the
 * callbacks, which otherwise return false or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using BrivaNex.Backtest;
using Skender.Stock.Indicators;

namespace BrivaNex.Strategy.KReversalIndicator
{
    /// <summary>
    /// K's Reversal Indicator plugin converted from MultiCharts.
    /// Combines Bollinger Bands with MACD crossover entry/exit logic.
    /// </summary>
    public class KReversalIndicatorStrategy : StrategyBase
    {
        /// <summary>
        /// Passed to ShouldAllowLong and ShouldAllowShort and exposed through LSB; the definition
        /// labels it 1 for long, -1 for short and 0 for both.
        /// </summary>
        private readonly int _lsb;
        private readonly int _bbandsLength;
        private readonly double _bbandsDev;
        private readonly int _macdLen1;
        private readonly int _macdLen2;
        private readonly int _signal;

        /// <summary>
        /// Null until Initialize runs. Element i belongs to bar i of the list given to Initialize,
        /// so indexing by history.Count - 1 treats history as the leading bars of that same list.
        /// </summary>
        private List<BollingerBandsResult>? _bb;
        private List<MacdResult>? _macd;

        public KReversalIndicatorStrategy(int LSB, int BBandsLength, double BBandsDev, int MACDLen1, int MACDLen2, int Signal)
        {
            _lsb = LSB;
            _bbandsLength = BBandsLength;
            _bbandsDev = BBandsDev;
            _macdLen1 = MACDLen1;
            _macdLen2 = MACDLen2;
            _signal = Signal;
        }

        public override int LSB => _lsb;

        public override void Initialize(List<MarketData> fullData)
        {
            var quotes = fullData.ToQuote();
            // ToList materializes the results once, so each later callback is a direct index
            // lookup rather than a new enumeration.
            _bb = quotes.GetBollingerBands(_bbandsLength, _bbandsDev).ToList();
            // The library takes the fast period first, so _macdLen2, labelled fast, comes before
            // _macdLen1, labelled slow; the defaults give GetMacd(12, 26, 9).
            _macd = quotes.GetMacd(_macdLen2, _macdLen1, _signal).ToList();
        }

        public override bool EnterLong(List<MarketData> history, MarketData currentBar)
        {
            if (!ShouldAllowLong(_lsb)) return false;
            if (_bb == null || _macd == null) return false;

            // With 150 bars of history the current bar is index 149 and the previous bar is 148;
            // the crossover test needs index 1 or more.
            int index = history.Count - 1;
            // The base-class filter is consulted before the bounds check, so it can see index
            // values below 1.
            if (!CheckLongFilter(index)) return false;
            if (index < 1 || index >= _bb.Count || index >= _macd.Count) return false;

            double close = currentBar.Close;
            var lowerBand = _bb[index].LowerBand;
            var macdLine = _macd[index].Macd;
            var signalLine = _macd[index].Signal;
            var prevMacdLine = _macd[index - 1].Macd;
            var prevSignalLine = _macd[index - 1].Signal;

            // The library leaves values null until its lookback is filled. With the default
            // 100-period bands, bars 0 to 98 have no bands, so warmup bars never signal.
            if (lowerBand == null || macdLine == null || signalLine == null || prevMacdLine == null || prevSignalLine == null)
                return false;

            bool touchLower = close <= lowerBand;
            // Both comparisons are strict, so equality on either bar is not a cross. For example,
            // a previous MACD of -0.2 against a signal of -0.1, then 0.05 against 0.0, counts as a
            // bullish cross.
            bool crossUp = macdLine > signalLine && prevMacdLine < prevSignalLine;

            return touchLower && crossUp;
        }

        /// <summary>
        /// No side or filter check applies here. An open trade must be present, but nothing else is
        /// read from it.
        /// </summary>
        public override bool ExitLong(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (_bb == null || _macd == null || openTrade == null) return false;

            int index = history.Count - 1;
            if (index < 1 || index >= _bb.Count || index >= _macd.Count) return false;

            double close = currentBar.Close;
            var upperBand = _bb[index].UpperBand;
            var macdLine = _macd[index].Macd;
            var signalLine = _macd[index].Signal;
            var prevMacdLine = _macd[index - 1].Macd;
            var prevSignalLine = _macd[index - 1].Signal;

            if (upperBand == null || macdLine == null || signalLine == null || prevMacdLine == null || prevSignalLine == null)
                return false;

            bool touchUpper = close >= upperBand;
            // This is the same touch-and-cross test as EnterShort. A long position therefore
            // closes on exactly the bar that would open a short.
            bool crossDown = macdLine < signalLine && prevMacdLine > prevSignalLine;

            return touchUpper && crossDown;
        }

        public override bool EnterShort(List<MarketData> history, MarketData currentBar)
        {
            if (!ShouldAllowShort(_lsb)) return false;
            if (_bb == null || _macd == null) return false;

            int index = history.Count - 1;
            // The short filter runs before the bounds check, in the same order as EnterLong.
            if (!CheckShortFilter(index)) return false;
            if (index < 1 || index >= _bb.Count || index >= _macd.Count) return false;

            double close = currentBar.Close;
            var upperBand = _bb[index].UpperBand;
            var macdLine = _macd[index].Macd;
            var signalLine = _macd[index].Signal;
            var prevMacdLine = _macd[index - 1].Macd;
            var prevSignalLine = _macd[index - 1].Signal;

            if (upperBand == null || macdLine == null || signalLine == null || prevMacdLine == null || prevSignalLine == null)
                return false;

            bool touchUpper = close >= upperBand;
            bool crossDown = macdLine < signalLine && prevMacdLine > prevSignalLine;

            return touchUpper && crossDown;
        }

        /// <summary>
        /// This mirrors ExitLong with EnterLong's condition, so a short closes on the lower-band
        /// touch and bullish cross.
        /// </summary>
        public override bool ExitShort(List<MarketData> history, MarketData currentBar, Trade openTrade)
        {
            if (_bb == null || _macd == null || openTrade == null) return false;

            int index = history.Count - 1;
            if (index < 1 || index >= _bb.Count || index >= _macd.Count) return false;

            double close = currentBar.Close;
            var lowerBand = _bb[index].LowerBand;
            var macdLine = _macd[index].Macd;
            var signalLine = _macd[index].Signal;
            var prevMacdLine = _macd[index - 1].Macd;
            var prevSignalLine = _macd[index - 1].Signal;

            if (lowerBand == null || macdLine == null || signalLine == null || prevMacdLine == null || prevSignalLine == null)
                return false;

            bool touchLower = close <= lowerBand;
            bool crossUp = macdLine > signalLine && prevMacdLine < prevSignalLine;

            return touchLower && crossUp;
        }

        /// <summary>
        /// Returns the raw indicator values at the current bar for recording with an entry; the
        /// position type does not change the result.
        /// </summary>
        public override Dictionary<string, double?>? GetEntryIndicators(
            List<MarketData> history,
            MarketData currentBar,
            PositionType positionType)
        {
            if (_bb == null || _macd == null) return null;
            int index = history.Count - 1;
            // Index 0 is accepted here because no previous bar is needed. Dictionary values can
            // still be null on warmup bars.
            if (index < 0 || index >= _bb.Count || index >= _macd.Count) return null;

            return new Dictionary<string, double?>
            {
                { "BB_Upper", _bb[index].UpperBand },
                { "BB_Middle", _bb[index].Sma },
                { "BB_Lower", _bb[index].LowerBand },
                { "MACD", _macd[index].Macd },
                { "MACD_Signal", _macd[index].Signal },
                { "MACD_Histogram", _macd[index].Histogram }
            };
        }

        /// <summary>
        /// Get strategy definition including parameters and optimization ranges
        /// </summary>
        public static StrategyDefinition GetDefinition()
        {
            // Each parameter Name matches a constructor argument name, LSB, BBandsLength,
            // BBandsDev, MACDLen1, MACDLen2 and Signal, and its default gives the values used when
            // no optimization is applied.
            return new StrategyDefinition
            {
                StrategyKey = "k_reversal_indicator_plugin",
                DisplayName = "K's Reversal Indicator (Plugin)",
                Description = "Reversal strategy combining Bollinger Bands with MACD crossovers. Enters long when price touches lower band with bullish MACD crossover. Enters short when price touches upper band with bearish MACD crossover. Uses 100-period Bollinger Bands for extended trend identification. Converted from MultiCharts.",
                StrategyClass = typeof(KReversalIndicatorStrategy),
                StrategyType = "Investing",
                AvailableForScan = true,
                Parameters = new List<StrategyParameter>
                {
                    new StrategyParameter
                    {
                        // The integer side value is passed unchanged into the constructor and then
                        // to ShouldAllowLong and ShouldAllowShort.
                        Name = "LSB",
                        Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                        Type = ParameterType.Integer,
                        DefaultValue = 1,
                        OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                    },
                    new StrategyParameter
                    {
                        Name = "BBandsLength",
                        Label = "Bollinger Band Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 100,
                        OptimizationRange = new ParameterOptimizationRange(50, 150, 25)
                    },
                    new StrategyParameter
                    {
                        Name = "BBandsDev",
                        Label = "Bollinger Band Std Dev",
                        Type = ParameterType.Double,
                        DefaultValue = 1.5,
                        OptimizationRange = new ParameterOptimizationRange(1.0, 2.5, 0.5)
                    },
                    new StrategyParameter
                    {
                        Name = "MACDLen1",
                        Label = "MACD Slow Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 26,
                        OptimizationRange = new ParameterOptimizationRange(20, 35, 5)
                    },
                    new StrategyParameter
                    {
                        Name = "MACDLen2",
                        Label = "MACD Fast Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 12,
                        OptimizationRange = new ParameterOptimizationRange(8, 16, 2)
                    },
                    new StrategyParameter
                    {
                        Name = "Signal",
                        Label = "MACD Signal Period",
                        Type = ParameterType.Integer,
                        DefaultValue = 9,
                        OptimizationRange = new ParameterOptimizationRange(5, 15, 2)
                    }
                }
            };
        }
    }
}
