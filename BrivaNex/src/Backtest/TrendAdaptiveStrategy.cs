/*
 * Trades Trendflex crossing a fixed midline: long on a cross above it, short on a cross below it,
 * and closing each side on the opposite cross. Initialize computes Trendflex once over all closes.
 * Each check then indexes that series by history.Count - 1, so history must be a leading slice of
 * that same data. An optional percentage stop on closes can force exits and also supplies the
 * initial stop level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Functions;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Enters long when Trendflex crosses above MidLine; enters short when it crosses below MidLine.
    /// Uses CheckLongFilter/CheckShortFilter so that the stacking filter is evaluated
    /// only on new entry attempts, not for every active trade.
    /// </summary>
    public class TrendAdaptiveStrategy : StrategyBase
    {
        private readonly int _length;
        private readonly double _midLine;
        private readonly int _lsb;
        /// <summary>
        /// Null when StopLossPercent is 0 or less, which turns off both stop exits and GetStopLoss.
        /// </summary>
        private readonly TradeSignalsStopLoss _sl;
        private List<double> _trendflexValues;

        public TrendAdaptiveStrategy(int Length, double MidLine, int LSB, double StopLossPercent)
        {
            _length = Length;
            _midLine = MidLine;
            _lsb = LSB;
            // A positive value, e.g. 2.0, builds a percentage stop evaluated on closes only; the
            // trailing argument is 0.0.
            _sl = StopLossPercent > 0.0
                  ? new TradeSignalsStopLoss(StopLossType.Percentage,
                                             StopLossMethod.CloseOnly,
                                             StopLossPercent,
                                             0.0)
                  : null;
        }

        public override bool EntryAtClose => false;
        public override bool ExitAtClose => false;
        public override bool RescheduleOnExitAtClose => false;
        public override int MinimumHoldBars => 0;

        public override void Initialize(List<MarketData> fullData)
        {
            double[] trendflex = TrendflexFunction.CalculateSeries
                (
                    fullData.Select(bar => bar.Close).ToArray(),
                    _length
                );

            _trendflexValues = trendflex.ToList();
        }

        /// <summary>
        /// Returns the values at i and i-1 for a cross test. It fails before Initialize, when i has
        /// no predecessor, when i is past the series, or when either value is NaN; on failure both
        /// outs are 0.
        /// </summary>
        private bool TryGetTrendflexValues(int i, out double trendflex0, out double trendflex1)
        {
            trendflex0 = trendflex1 = 0.0;

            if (_trendflexValues == null)
                return false;

            if (i < 1 || i >= _trendflexValues.Count)
                return false;

            trendflex0 = _trendflexValues[i];
            trendflex1 = _trendflexValues[i - 1];

            return !double.IsNaN(trendflex0) && !double.IsNaN(trendflex1);
        }

        /// <summary>
        /// The checks run in order: side allowed, data valid, filter, then crossover. With midline
        /// 0, a move from -0.1 to 0.2 enters long.
        /// </summary>
        public override bool EnterLong(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == -1) return false;
            int i = hist.Count - 1;

            if (!TryGetTrendflexValues(i, out var trendflex0, out var trendflex1))
                return false;

            if (!CheckLongFilter(i)) return false;

            // bullish crossover -> enter long
            return (trendflex0 > _midLine) && (trendflex1 <= _midLine);
        }

        public override bool EnterShort(List<MarketData> hist, MarketData bar)
        {
            if (_lsb == 1) return false;
            int i = hist.Count - 1;

            if (!TryGetTrendflexValues(i, out var trendflex0, out var trendflex1))
                return false;

            if (!CheckShortFilter(i)) return false;

            // bearish crossover -> enter short
            return (trendflex0 < _midLine) && (trendflex1 >= _midLine);
        }

        public override bool ExitLong(List<MarketData> hist, MarketData bar, Trade open)
        {
            // Ignores trades of the other side. The stop is tested before Trendflex, so it can
            // close a trade even where the series is unavailable.
            if (open.PositionType != PositionType.Long) return false;
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;

            int i = hist.Count - 1;

            if (!TryGetTrendflexValues(i, out var trendflex0, out var trendflex1))
                return false;

            // bearish crossover -> close long
            return (trendflex0 < _midLine) && (trendflex1 >= _midLine);
        }

        public override bool ExitShort(List<MarketData> hist, MarketData bar, Trade open)
        {
            // Same order as ExitLong: side guard, stop, then a bullish crossover.
            if (open.PositionType != PositionType.Short) return false;
            if (_sl?.IsStopLossTriggered(hist, bar, open) == true) return true;

            int i = hist.Count - 1;

            if (!TryGetTrendflexValues(i, out var trendflex0, out var trendflex1))
                return false;

            // bullish crossover -> close short
            return (trendflex0 > _midLine) && (trendflex1 <= _midLine);
        }

        /// <summary>
        /// Returns null when no stop is configured; otherwise the stop object derives the level
        /// from the bar and the side.
        /// </summary>
        public override double? GetStopLoss(MarketData bar, PositionType pos)
              => _sl?.GetInitialStopLoss(bar, pos);
    }
}
