/*
 * Trades crosses of one series through a fixed midline, read from parms as MidlineLevel; it is 0
 * when missing or when parms is null. A long opens when the series moves from at or below the
 * midline to above it, and closes on the reverse move. A short opens on that reverse move and
 * closes on the next up-move. Each side holds at most one trade at bar closes, and a trade still
 * open is closed at the last bar.
 */
using BrivaNex.Models;
using BrivaNex.Backtest;
using System;
using System.Collections.Generic;

namespace BrivaNex.BestFit.Rules
{
    internal sealed class ZeroCrossRule : IIndicatorRule
    {
        public string Name { get; }

        private readonly bool _tradeLong;
        private readonly bool _tradeShort;

        public ZeroCrossRule(string name, bool tradeLong, bool tradeShort)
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
            // we assume caller has a pack that includes MidlineLevel:
            if(parms == null)
            {
                parms = new Dictionary<string, int>();
            }

            // The midline is an int compared against doubles, so only whole-number levels are
            // possible.
            int mid;
            if(parms.TryGetValue("MidlineLevel", out var Mid))
            {
                mid = Mid;
            }
            else
            {
                mid = 0;
            }

            var trades = new List<Trade>();
            Trade? longTrade = null;
            Trade? shortTrade = null;

            for (int i = 1; i < bars.Count; i++)
            {
                // The loop runs to bars.Count without checking the series length, so series needs
                // an entry for every bar. A NaN on either side skips the step, so a cross that
                // spans a NaN, such as -1, NaN, 1, is never seen.
                if (double.IsNaN(series[i - 1]) || double.IsNaN(series[i])) continue;

                // LONG
                if (_tradeLong)
                {
                    // open
                    if (longTrade == null
                         && series[i - 1] <= mid
                         && series[i] > mid)
                    {
                        // Example with mid 0: values -2 then 3 open a long at this bar's close.
                        // Values 0 then 1 also open one, since the previous value may equal mid.
                        longTrade = OpenTrade(bars[i], PositionType.Long);
                    }
                    // close
                    else if (longTrade != null
                             && series[i - 1] >= mid
                             && series[i] < mid)
                    {
                        CloseTrade(longTrade, bars[i], trades);
                        longTrade = null;
                    }
                }

                // SHORT
                if (_tradeShort)
                {
                    // open
                    if (shortTrade == null
                         && series[i - 1] >= mid
                         && series[i] < mid)
                    {
                        shortTrade = OpenTrade(bars[i], PositionType.Short);
                    }
                    // close
                    else if (shortTrade != null
                             && series[i - 1] <= mid
                             && series[i] > mid)
                    {
                        CloseTrade(shortTrade, bars[i], trades);
                        shortTrade = null;
                    }
                }
            }

            // flat‐out at end
            if (longTrade != null)
                CloseTrade(longTrade, bars[^1], trades);
            if (shortTrade != null)
                CloseTrade(shortTrade, bars[^1], trades);

            return trades;
        }

        private static Trade OpenTrade(MarketData bar, PositionType dir) => new()
        {
            EntryTime = bar.DateTime,
            EntryPrice = bar.Close,
            PositionType = dir,
            Quantity = 1
        };

        private static void CloseTrade(Trade tr, MarketData bar, List<Trade> list)
        {
            tr.ExitTime = bar.DateTime;
            tr.ExitPrice = bar.Close;
            list.Add(tr);
        }
    }
}
