/*
 * Long-only rule: it enters when the series dips below a level for one bar and then recovers above
 * it, and it exits a fixed number of bars later. Level defaults to 0 and ExitBars to 1 when a key
 * is missing or parms is null. At most one trade is open at a time; it is priced at bar closes and
 * closed at the last bar if still open.
 */
using BrivaNex.Models;
using BrivaNex.Backtest;
using System;
using System.Collections.Generic;

namespace BrivaNex.BestFit.Rules
{
    internal sealed class IndicatorSupportRule : IIndicatorRule
    {
        public string Name { get; }
        public IndicatorSupportRule(string name = "IndicatorSupport")
        {
            Name = name;
        }

        public List<Trade> Run(
            List<MarketData> bars,
            List<double> series,
            Dictionary<string, int> parms)
        {
            if (parms == null) parms = new Dictionary<string, int>();
            double level = parms.TryGetValue("Level", out var Level) ? Level : 0;
            int exitBars = parms.TryGetValue("ExitBars", out var Bars) ? Bars : 1;

            // Find “cross‐up” bars as entries
            var trades = new List<Trade>();
            Trade? open = null;
            int entryIdx = -1;

            for (int i = 2; i < bars.Count; i++)
            {
                // entry if we cross above
                if (open == null)
                {
                    // Needs the pattern above, below, above over three bars. With Level 0, values
                    // 2, -1, 3 enter at bar i. A value exactly at the level matches neither side.
                    if (!double.IsNaN(series[i - 2]) && !double.IsNaN(series[i - 1])
                     && !double.IsNaN(series[i])
                     && series[i - 2] > level
                     && series[i - 1] < level
                     && series[i] > level)
                    {
                        open = OpenTrade(bars[i], PositionType.Long);
                        entryIdx = i;
                    }
                }
                else
                {
                    // after exitBars, close
                    if (i >= entryIdx + exitBars)
                    {
                        // With ExitBars 1 the exit is the bar after entry; 0 or less also exits on
                        // the next bar, since the check starts again at i+1. No entry is tested on
                        // the exit bar itself.
                        CloseTrade(open, bars[i], trades);
                        open = null;
                    }
                }
            }

            // flat‐close at end
            if (open != null)
                CloseTrade(open, bars[^1], trades);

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
