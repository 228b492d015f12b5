/*
 * Trades one series against two fixed levels from parms, SupportLevel and ResistanceLevel, each 0
 * when missing or when parms is null. A long opens on a cross up through support and closes on a
 * cross down through resistance. A short opens on that resistance cross and closes on the support
 * cross. Each side is tracked separately at bar closes, and a position still open is closed at the
 * last bar.
 */
using BrivaNex.Models;
using BrivaNex.Backtest;
using System;
using System.Collections.Generic;

namespace BrivaNex.BestFit.Rules
{
    internal sealed class OBOSRule : IIndicatorRule
    {
        public string Name { get; }
        private readonly bool _tradeLong, _tradeShort;

        public OBOSRule(string name, bool tradeLong, bool tradeShort)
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
            if (parms == null) parms = new Dictionary<string, int>();
            double support = parms.TryGetValue("SupportLevel", out var Support) ? Support : 0;
            double resistance = parms.TryGetValue("ResistanceLevel", out var Resistance) ? Resistance : 0;

            var trades = new List<Trade>();
            Trade? longTrade = null, shortTrade = null;

            // entry: cross out of support; exit: cross into resistance
            for (int i = 1; i < bars.Count; i++)
            {
                // The loop is bounded by bars.Count alone, so series needs an entry for every bar.
                // A NaN at either end of a step skips that step.
                if (double.IsNaN(series[i - 1]) || double.IsNaN(series[i])) continue;

                double prev = series[i - 1];
                double curr = series[i];

                // LONG
                if (_tradeLong)
                {
                    // The cross is strict on the new side: with support -50, values -50 then -40
                    // open a long, but -50 then -50 do not. A long closing at resistance and a
                    // short opening there happen on the same bar.
                    if (longTrade == null && prev <= support && curr > support)
                        longTrade = OpenTrade(bars[i], PositionType.Long);
                    else if (longTrade != null
                             && prev >= resistance
                             && curr < resistance)
                    {
                        CloseTrade(longTrade, bars[i], trades);
                        longTrade = null;
                    }
                }
                // SHORT
                if (_tradeShort)
                {
                    if (shortTrade == null && prev >= resistance && curr < resistance)
                        shortTrade = OpenTrade(bars[i], PositionType.Short);
                    else if (shortTrade != null && prev <= support && curr > support)
                    {
                        CloseTrade(shortTrade, bars[i], trades);
                        shortTrade = null;
                    }
                }
            }

            // flat‐close at end
            if (longTrade != null) CloseTrade(longTrade, bars[^1], trades);
            if (shortTrade != null) CloseTrade(shortTrade, bars[^1], trades);

            return trades;
        }

        private static Trade OpenTrade(MarketData bar, PositionType dir) => new Trade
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
