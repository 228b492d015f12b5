/*
 * Backtests crossings of a main series through the midpoint of two band series, all three looked
 * up by name in allSeries. The midpoint list is built once before the loop and is NaN wherever
 * either band is NaN. Each bar then follows the same order as the other band methods: RuleHelpers
 * stop and target exits first, then a long entry on an upward cross of the midpoint and a short
 * entry on a downward cross. Each side is closed by the opposite cross.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BrivaNex.Models;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    internal sealed class ZeroCrossAdaptiveMethod : ISignalMethodMultiSeries
    {
        public string Name { get; }
        private readonly bool _tradeLong;
        private readonly bool _tradeShort;
        
        public ZeroCrossAdaptiveMethod(
            string name,
            bool   tradeLong,
            bool   tradeShort)
        {
            Name        = name;
            _tradeLong  = tradeLong;
            _tradeShort = tradeShort;
        }
        
        public List<Trade> Run(
            List<MarketData> bars,
            Dictionary<string,List<double>> allSeries,
            string mainPlot,
            string upperPlot,
            string lowerPlot,
            Dictionary<string,int> parms)
        {
            // Any missing series name returns an empty trade list.
            if (!allSeries.TryGetValue(mainPlot, out var mainLine) ||
                !allSeries.TryGetValue(upperPlot, out var upper)   ||
                !allSeries.TryGetValue(lowerPlot, out var lower))
                return new List<Trade>();
            
            // Compute midline from upper & lower
            var mid = upper.Zip(lower, (u,l)
                           => (double.IsNaN(u) || double.IsNaN(l))
                                ? double.NaN
                                : (u+l)/2.0)
                           .ToList();
            
            // ---------------- Risk rules ----------------------------------
            var (stopPts, tgtPts) = RuleHelpers.GetStopTarget(parms);
            
            // ---------------- Trading logic --------------------------------
            var trades     = new List<Trade>();
            Trade? longPos  = null;
            Trade? shortPos = null;
            
            // Starts at 1 for the previous-bar comparison and is bounded by bars and mainLine. mid
            // comes from Zip, so it is only as long as the shorter of the upper and lower lists.
            for (int i = 1; i < bars.Count && i < mainLine.Count; i++)
            {
                // Both midpoints are checked, because each main value is compared
                // against the midpoint of its own bar.
                if (double.IsNaN(mainLine[i-1]) || double.IsNaN(mainLine[i]) ||
                    double.IsNaN(mid[i-1]) || double.IsNaN(mid[i]))
                    continue;
                
                // --- risk exits first ---
                if (longPos != null)
                {
                    // A risk exit ends the bar with continue, so the short side and all cross
                    // signals wait for the next bar.
                    if (RuleHelpers.CheckStopOrTarget(longPos, bars[i], stopPts, tgtPts, out var why) is { } px)
                    { CloseTrade(longPos, bars[i], trades, px, why); longPos = null; continue; }
                }
                if (shortPos != null)
                {
                    if (RuleHelpers.CheckStopOrTarget(shortPos, bars[i], stopPts, tgtPts, out var why) is { } px)
                    { CloseTrade(shortPos, bars[i], trades, px, why); shortPos = null; continue; }
                }
                
                // --- signal + trend-flip ---
                double midVal = mid[i];
                // Each main value is compared with its own bar's midpoint, so the midpoint can
                // move between bars. Example: bands 70 and 30 on both bars give 50, and main 48
                // then 52 opens a long at the close.
                double prevMid = mid[i-1];
                if (_tradeLong)
                {
                    if (longPos == null && mainLine[i-1] <= prevMid && mainLine[i] > midVal)
                        longPos = OpenTrade(bars[i], PositionType.Long);
                    else if (longPos != null && mainLine[i-1] >= prevMid && mainLine[i] < midVal)
                    { CloseTrade(longPos, bars[i], trades); longPos = null; }
                }
                if (_tradeShort)
                {
                    // The short entry is the same downward cross that closes a long, so with both
                    // directions enabled the two can happen on one bar.
                    if (shortPos == null && mainLine[i-1] >= prevMid && mainLine[i] < midVal)
                        shortPos = OpenTrade(bars[i], PositionType.Short);
                    else if (shortPos != null && mainLine[i-1] <= prevMid && mainLine[i] > midVal)
                    { CloseTrade(shortPos, bars[i], trades); shortPos = null; }
                }
            }
            
            // close leftovers
            if (longPos  != null) CloseTrade(longPos,  bars[^1], trades, null, "EndOfData");
            // Only positions opened inside the loop reach bars[^1], so an empty bar list returns
            // no trades without indexing it.
            if (shortPos != null) CloseTrade(shortPos, bars[^1], trades, null, "EndOfData");
            
            return trades;
        }
        
        private static Trade OpenTrade(MarketData bar, PositionType dir) => new()
        {
            EntryTime    = bar.DateTime,
            EntryPrice   = bar.Close,
            PositionType = dir,
            Quantity     = 1
        };
        
        /// <summary>
        /// Stamps exit time and price on the open Trade and appends it. A null price or reason
        /// falls back to the bar close and "Signal", and only "StopLoss" sets IsStopLoss.
        /// </summary>
        private static void CloseTrade(
            Trade tr,
            MarketData bar,
            List<Trade> list,
            double? exitPrice  = null,
            string? exitReason = null)
        {
            tr.ExitTime   = bar.DateTime;
            tr.ExitPrice  = exitPrice ?? bar.Close;
            tr.ExitReason = exitReason ?? "Signal";
            tr.IsStopLoss = exitReason == "StopLoss";
            list.Add(tr);
        }
    }
}
