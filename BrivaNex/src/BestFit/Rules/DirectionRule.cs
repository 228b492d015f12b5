/*
 * Trades the slope of an indicator series. A long opens when the series turns up and closes when
 * it turns down; a short does the reverse. Entries and exits use the bar's close. Long and short
 * positions are tracked separately, so both can be open at once. A step where either value is NaN
 * is skipped, and a position still open is closed at the last bar.
 */
using BrivaNex.Models;
using BrivaNex.Backtest;
using System;
using System.Collections.Generic;

namespace BrivaNex.BestFit.Rules
{
    internal sealed class DirectionRule : IIndicatorRule
    {
        private readonly bool _tradeLong, _tradeShort;
        const int Lookback = 1;

        public string Name { get; }
        public DirectionRule(string name, bool tradeLong, bool tradeShort)
        {
            Name = name;
            _tradeLong = tradeLong;
            _tradeShort = tradeShort;
        }

        public List<Trade> Run(
            List<MarketData> bars,
            List<double> series,
            Dictionary<string, int> parms)
        {
            var trades = new List<Trade>();
            Trade? longTrade = null;
            Trade? shortTrade = null;

            // The scan stops at the shorter of bars and series, so a short series just ends the
            // scan early.
            for (int i = Lookback; i < bars.Count && i < series.Count; i++)
            {
                if (double.IsNaN(series[i - 1]) || double.IsNaN(series[i])) continue;

                // Equal neighbouring values give neither slope, so a flat bar neither opens nor
                // closes. Example: with series 5, 4, 6, bar 2 turns up and opens a long; a next
                // value of 3 turns down and closes it at that bar's close.
                bool slopeUp = series[i] > series[i - 1];
                bool slopeDn = series[i] < series[i - 1];

                // LONG
                if (_tradeLong)
                {
                    // maybe open
                    if (longTrade == null && slopeUp)
                    {
                        // open only on the first bar of a new up-slope
                        if (!(i > 2 && series[i - 1] > series[i - 1 - 1]))
                            longTrade = OpenTrade(bars[i], PositionType.Long);
                    }
                    // maybe close
                    else if (longTrade != null && slopeDn)
                    {
                        CloseTrade(longTrade, bars[i], trades);
                        longTrade = null;
                    }
                }

                // SHORT
                if (_tradeShort)
                {
                    if (shortTrade == null && slopeDn)
                    {
                        // Mirror of the long guard: a short opens only if the step before was not
                        // already falling, and this test applies from i = 3 onward; at i = 1 and 2
                        // any down-step opens.
                        if (!(i > 2 && series[i - 1] < series[i - 1 - 1]))
                            shortTrade = OpenTrade(bars[i], PositionType.Short);
                    }
                    else if (shortTrade != null && slopeUp)
                    {
                        CloseTrade(shortTrade, bars[i], trades);
                        shortTrade = null;
                    }
                }
            }

            // flat‐close at end
            if (longTrade != null) CloseTrade(longTrade, bars[^1], trades);
            // Uses the last bar of bars, not the last bar scanned. With an empty bars list the
            // loop never runs and nothing is open, so bars[^1] is not reached.
            if (shortTrade != null) CloseTrade(shortTrade, bars[^1], trades);

            return trades;
        }

        /// <summary>
        /// Every entry is one unit at the bar's close.
        /// </summary>
        private static Trade OpenTrade(MarketData bar, PositionType dir) => new()
        {
            EntryTime = bar.DateTime,
            EntryPrice = bar.Close,
            PositionType = dir,
            Quantity = 1
        };

        /// <summary>
        /// Fills in the exit from the bar and appends the trade, so the result holds only closed
        /// trades, in closing order.
        /// </summary>
        private static void CloseTrade(Trade tr, MarketData bar, List<Trade> list)
        {
            tr.ExitTime = bar.DateTime;
            tr.ExitPrice = bar.Close;
            list.Add(tr);
        }
    }
}
