/*
 * Backtests a band-crossing strategy over three named series from allSeries: a main line plus
 * per-bar upper and lower bands. Run walks the bars once. On each bar it first lets RuleHelpers
 * close an open position on its stop or target, then opens or closes long and short positions when
 * the main line crosses a band between the previous and current bar. A long and a short can be
 * open at once, each in its own variable, and any position still open is closed on the last bar.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    internal sealed class OBOSAdaptiveMethod : ISignalMethodMultiSeries
    {
        public  string Name { get; }
        private readonly bool _tradeLong;
        private readonly bool _tradeShort;

        public OBOSAdaptiveMethod(
            string name,
            bool   tradeLong,
            bool   tradeShort)
        {
            Name        = name;
            _tradeLong  = tradeLong;
            _tradeShort = tradeShort;
        }

        public List<Trade> Run(
            List<MarketData>                     bars,
            Dictionary<string,List<double>>      allSeries,
            string                               mainPlot,
            string                               upperPlot,
            string                               lowerPlot,
            Dictionary<string,int>               parms)
        {
            // If any of the three series names is missing, the method returns no trades instead of
            // failing.
            if (!allSeries.TryGetValue(mainPlot, out var mainLine) ||
                !allSeries.TryGetValue(upperPlot, out var upper)   ||
                !allSeries.TryGetValue(lowerPlot, out var lower))
                return new List<Trade>();

            // ---------------- Risk rules ----------------------------------
            var (stopPts, tgtPts) = RuleHelpers.GetStopTarget(parms);

            // ---------------- Trading logic --------------------------------
            var trades = new List<Trade>();
            Trade? longPos  = null;
            Trade? shortPos = null;

            // Starts at 1 because every signal compares bar i with bar i-1, and stops at the
            // shorter of bars and the main line.
            for (int i = 1; i < bars.Count && i < mainLine.Count; i++)
            {
                // A NaN in any of the six values, such as an indicator's warm-up bars, skips the
                // whole bar, including its stop and target checks.
                if (double.IsNaN(mainLine[i-1]) || double.IsNaN(mainLine[i]) ||
                    double.IsNaN(upper[i-1])    || double.IsNaN(lower[i-1])   ||
                    double.IsNaN(upper[i])      || double.IsNaN(lower[i]))      continue;

                /* ---------- first: risk exits (stop / target) ---------- */
                if (longPos != null)
                {
                    // CheckStopOrTarget returns the bar close as the exit price, or null. The
                    // continue ends the bar, so after a long risk exit neither the short side nor
                    // any entry is evaluated until the next bar.
                    if (RuleHelpers.CheckStopOrTarget(longPos, bars[i], stopPts, tgtPts, out var why) is { } px)
                    { CloseTrade(longPos, bars[i], trades, px, why); longPos = null; continue; }
                }
                if (shortPos != null)
                {
                    if (RuleHelpers.CheckStopOrTarget(shortPos, bars[i], stopPts, tgtPts, out var why) is { } px)
                    { CloseTrade(shortPos, bars[i], trades, px, why); shortPos = null; continue; }
                }

                /* ---------- entry / trend-flip reversal ---------- */
                double lowerB = lower[i];   // long trigger
                double upperB = upper[i];   // short trigger
                double prevLowerB = lower[i-1];
                double prevUpperB = upper[i-1];

                if (_tradeLong)
                {
                    // Long opens when the main line goes from at or below the lower band to
                    // strictly above it. Example: main 28 then 33 against lower bands 30 and 31
                    // opens a long at this bar's close. It closes on the same kind of downward
                    // cross of the upper band.
                    if (longPos == null && mainLine[i-1] <= prevLowerB && mainLine[i] > lowerB)
                        longPos = OpenTrade(bars[i], PositionType.Long);
                    else if (longPos != null && mainLine[i-1] >= prevUpperB && mainLine[i] < upperB)
                    { CloseTrade(longPos, bars[i], trades); longPos = null; }
                }

                if (_tradeShort)
                {
                    // The short entry is the same downward cross of the upper band that closes a
                    // long, so with both directions enabled one bar can close the long and open
                    // the short.
                    if (shortPos == null && mainLine[i-1] >= prevUpperB && mainLine[i] < upperB)
                        shortPos = OpenTrade(bars[i], PositionType.Short);
                    else if (shortPos != null && mainLine[i-1] <= prevLowerB && mainLine[i] > lowerB)
                    { CloseTrade(shortPos, bars[i], trades); shortPos = null; }
                }
            }

            /* ---------- close leftover at last bar ---------- */
            if (longPos  != null) CloseTrade(longPos,  bars[^1], trades, null, "EndOfData");
            if (shortPos != null) CloseTrade(shortPos, bars[^1], trades, null, "EndOfData");

            return trades;
        }

        /* ---------- helpers ---------- */

        private static Trade OpenTrade(MarketData bar, PositionType dir) =>
            new()
            {
                EntryTime    = bar.DateTime,
                EntryPrice   = bar.Close,
                PositionType = dir,
                Quantity     = 1
            };

        /// <summary>
        /// Stamps exit time, price and reason on the open Trade and appends it to the list. A null
        /// price becomes the bar close, a null reason becomes "Signal", and only "StopLoss" sets
        /// IsStopLoss.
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
