/*
 * Trades crossings of the close over a SuperTrend line, entering and exiting at the bar's close.
 * Initialize computes the upper and lower bands once over the full data and merges them into one
 * line. Each entry and exit check uses history.Count - 1 as its index into that line, so history
 * must be a leading slice of the same data passed to Initialize. A long closes on a cross below
 * the line and a short on a cross above it; there is no stop loss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// SuperTrend strategy: 
    /// - LONG when price crosses above the SuperTrend line.
    /// - SHORT when price crosses below the SuperTrend line.
    /// - Exit on opposite signal.
    /// </summary>
    public class SuperTrendStrategy : StrategyBase
    {
        private readonly int _period;
        private readonly double _multiplier;
        /// <summary>
        /// -1 disables long entries and 1 disables short entries; exits ignore it.
        /// </summary>
        private readonly int _lsb;

        // SuperTrend line values
        private List<double> _upperBand;
        private List<double> _lowerBand;

        private List<double> _superTrend;

        public SuperTrendStrategy(int Period, double Multiplier, int LSB)
        {
            _period = Period;
            _multiplier = Multiplier;
            _lsb = LSB;
        }

        public override bool EntryAtClose => true;
        public override bool ExitAtClose => true;

        public override void Initialize(List<MarketData> fullData)
        {
            // Bars are converted to decimal Quote objects and passed with the period and
            // multiplier.
            var results = IndicatorCalculator.CalculateSuperTrend
                (
                   fullData.Select(x => new Quote()
                   {
                       Date = x.DateTime,
                       Open = (decimal)x.Open,
                       High = (decimal)x.High,
                       Low = (decimal)x.Low,
                       Close = (decimal)x.Close,
                       Volume = (decimal)x.Volume
                   }),
                   _period,
                   _multiplier
                );

            _upperBand = results["UpperBand"];
            _lowerBand = results["LowerBand"];
            
            // Combine into a single SuperTrend line
            _superTrend = new List<double>();
            // When both bands are set, the upper band wins; a slot is NaN only when both bands are
            // NaN.
            for (int i = 0; i < _upperBand.Count; i++)
            {
                if (!double.IsNaN(_upperBand[i]))
                    _superTrend.Add(_upperBand[i]);
                else if (!double.IsNaN(_lowerBand[i]))
                    _superTrend.Add(_lowerBand[i]);
                else
                    _superTrend.Add(double.NaN);
            }
        }

        public override bool EnterLong(List<MarketData> history, MarketData bar)
        {
            if (_lsb == -1) return false;
            int i = history.Count - 1;
            // Needs a previous bar for the cross test, and returns false past the end of the
            // precomputed line.
            if (i < 1 || i >= _superTrend.Count) return false;

            if (double.IsNaN(_superTrend[i]) || double.IsNaN(_superTrend[i - 1])) return false;

            // The filter is consulted only after the line values are known to be valid, just
            // before the cross test.
            if (!CheckLongFilter(i)) return false;

            // Previous close 99 at or below a previous line of 100, then close 101 above a line of
            // 100.5, is a cross above.
            var close = history[i].Close;
            var prevClose = history[i - 1].Close;
            var st = _superTrend[i];
            var prevSt = _superTrend[i - 1];

            // Cross above the SuperTrend line
            return close > st && prevClose <= prevSt;
        }

        public override bool EnterShort(List<MarketData> history, MarketData bar)
        {
            if (_lsb == 1) return false;
            int i = history.Count - 1;
            if (i < 1 || i >= _superTrend.Count) return false;

            if (double.IsNaN(_superTrend[i]) || double.IsNaN(_superTrend[i - 1])) return false;

            if (!CheckShortFilter(i)) return false;

            var close = history[i].Close;
            var prevClose = history[i - 1].Close;
            var st = _superTrend[i];
            var prevSt = _superTrend[i - 1];

            // Cross below the SuperTrend line
            return close < st && prevClose >= prevSt;
        }

        /// <summary>
        /// Uses the same condition as EnterShort but without the _lsb check or filter, so a long
        /// closes on the bar where a short could open. The trade argument is not inspected.
        /// </summary>
        public override bool ExitLong(List<MarketData> history, MarketData bar, Trade openTrade)
        {
            int i = history.Count - 1;
            if (i < 1 || i >= _superTrend.Count) return false;

            if (double.IsNaN(_superTrend[i]) || double.IsNaN(_superTrend[i - 1])) return false;

            var close = history[i].Close;
            var prevClose = history[i - 1].Close;
            var st = _superTrend[i];
            var prevSt = _superTrend[i - 1];

            // Cross below the SuperTrend line
            return close < st && prevClose >= prevSt;
        }

        /// <summary>
        /// Mirrors EnterLong's cross test, again without _lsb or the filter.
        /// </summary>
        public override bool ExitShort(List<MarketData> history, MarketData bar, Trade openTrade)
        {
            int i = history.Count - 1;
            if (i < 1 || i >= _superTrend.Count) return false;

            if (double.IsNaN(_superTrend[i]) || double.IsNaN(_superTrend[i - 1])) return false;

            var close = history[i].Close;
            var prevClose = history[i - 1].Close;
            var st = _superTrend[i];
            var prevSt = _superTrend[i - 1];

            // Cross above the SuperTrend line
            return close > st && prevClose <= prevSt;
        }
    }
}
