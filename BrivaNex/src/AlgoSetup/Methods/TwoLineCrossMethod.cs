/*
 * Backtests a crossover of the main series against the series named by upperPlot, both read from
 * allSeries. Run walks the bars and lets RuleHelpers close positions on stop or target first. It
 * then opens a long when the main line crosses above the other line and a short when it crosses
 * below, each closed by the opposite cross. Long and short are tracked separately, so with both
 * enabled one crossing can close one side and open the other on the same bar.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BrivaNex.Models;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    internal sealed class TwoLineCrossMethod : ISignalMethodMultiSeries
    {
        public string Name { get; }
        private readonly bool _tradeLong;
        private readonly bool _tradeShort;
        
        public TwoLineCrossMethod(
            string name,
            bool   tradeLong,
            bool   tradeShort)
        {
            Name = name;
            _tradeLong  = tradeLong;
            _tradeShort = tradeShort;
        }
        
        public List<Trade> Run(
            List<MarketData> bars,
            Dictionary<string,List<double>> allSeries,
            string mainPlot,
            string upperPlot,
            string lowerPlot,
            Dictionary<string,int>? parms)
        {
            // A missing main or upper series yields an empty trade list.
            if (!allSeries.TryGetValue(mainPlot, out var mainLine))
                return new List<Trade>();
            if (!allSeries.TryGetValue(upperPlot, out var upper))
                return new List<Trade>();
            
            // A null dictionary is replaced by an empty one, so GetStopTarget returns 0 for both
            // stop and target.
            parms ??= new Dictionary<string,int>();
            
            // ---------------- Risk rules ----------------------------------
            // Read StopLoss/TakeProfit from parms if present
            var (stopPts, tgtPts) = RuleHelpers.GetStopTarget(parms);
            
            // ---------------- Trading logic --------------------------------
            var trades = new List<Trade>();
            Trade? longPos  = null;
            Trade? shortPos = null;
            
            // Both series are indexed at i up to bars.Count, so each must be at least as long as
            // bars.
            for (int i = 1; i < bars.Count; i++)
            {
                // ensure we have valid values for i-1 and i
                if (double.IsNaN(mainLine[i-1]) || double.IsNaN(mainLine[i]) ||
                    double.IsNaN(upper[i-1])    || double.IsNaN(upper[i])     )
                    continue;
                
                // -------- risk-stop / target checks --------
                if (longPos != null)
                {
                    // A risk exit ends the bar with continue, so the short check and any cross
                    // signal wait until the next bar.
                    if (RuleHelpers.CheckStopOrTarget(longPos, bars[i], stopPts, tgtPts, out var exitWhy) is { } px)
                    { CloseTrade(longPos, bars[i], trades, px, exitWhy); longPos = null; continue; }
                }
                if (shortPos != null)
                {
                    if (RuleHelpers.CheckStopOrTarget(shortPos, bars[i], stopPts, tgtPts, out var exitWhy) is { } px)
                    { CloseTrade(shortPos, bars[i], trades, px, exitWhy); shortPos = null; continue; }
                }
                
                // -------- cross logic --------
                if (_tradeLong)
                {
                    // A cross needs the main line at or below the other line on the previous bar
                    // and strictly above it now. Example: main 9 against 10, then 11 against 10.5,
                    // opens a long at this bar's close. Ending exactly equal is not a cross.
                    if (longPos == null && mainLine[i-1] <= upper[i-1] && mainLine[i] > upper[i])
                        longPos = OpenTrade(bars[i], PositionType.Long);
                    else if (longPos != null && mainLine[i-1] >= upper[i-1] && mainLine[i] < upper[i])
                    { CloseTrade(longPos, bars[i], trades); longPos = null; }
                }
                
                if (_tradeShort)
                {
                    // This is the same downward cross that closes a long above, so the long exit
                    // and the short entry can fall on one bar.
                    if (shortPos == null && mainLine[i-1] >= upper[i-1] && mainLine[i] < upper[i])
                        shortPos = OpenTrade(bars[i], PositionType.Short);
                    else if (shortPos != null && mainLine[i-1] <= upper[i-1] && mainLine[i] > upper[i])
                    { CloseTrade(shortPos, bars[i], trades); shortPos = null; }
                }
            }
            
            // force-close open positions at final bar
            if (longPos  != null) CloseTrade(longPos,  bars[^1], trades, null, "EndOfData");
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
