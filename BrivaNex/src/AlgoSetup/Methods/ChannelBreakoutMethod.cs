/*
 * Backtests a breakout rule over candles and several named indicator series and returns a list of
 * closed one-unit trades. Run walks the bars once and holds at most one open long and one open
 * short. On each bar it tests the stop and target from RuleHelpers first, then reversals, then
 * fresh entries and signal exits. Entries and reversals fill at the breached level from the prior
 * bar, or at the open when the bar gaps past it. OpenTrade and Close build and finish the Trade
 * records, and positions still open after the last bar close at its close.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    internal sealed class ChannelBreakoutMethod : ISignalMethodMultiSeries
    {
        public string Name { get; }
        private readonly bool _tradeLong, _tradeShort;

        public ChannelBreakoutMethod(string name, bool tradeLong, bool tradeShort)
        {
            Name = name;
            _tradeLong = tradeLong;
            _tradeShort = tradeShort;
        }

        /// <summary>
        /// Each series is indexed by bar position, so every one must hold at least bars.Count
        /// values. The long trigger reads the plot named by mainPlot and the short trigger the plot
        /// named by upperPlot. The short exit reads lowerPlot, and the long exit reads a series
        /// stored under the fixed key ExitLow.
        /// </summary>
        public List<Trade> Run(List<MarketData> bars,
                               Dictionary<string, List<double>> allSeries,
                               string mainPlot,
                               string upperPlot,
                               string lowerPlot,
                               Dictionary<string, int> parms)
        {
            // If any of the four series is absent, no backtest runs and an empty list comes back.
            if (!allSeries.TryGetValue(mainPlot, out var mainSeries) ||
                !allSeries.TryGetValue(upperPlot, out var upperSeries) ||
                !allSeries.TryGetValue(lowerPlot, out var lowerSeries) ||
                !allSeries.TryGetValue("ExitLow", out var exitLowSeries))
                return new List<Trade>();

            if (parms == null) parms = new Dictionary<string, int>();
            var (chStop, chTarget) = RuleHelpers.GetStopTarget(parms);

            var trades = new List<Trade>();
            Trade longTr = null, shortTr = null;

            for (int i = 1; i < bars.Count; i++)
            {
                // The loop starts at 1 because triggers compare against the previous bar's levels.
                // A bar with any of these values NaN is skipped entirely, including its stop and
                // target check.
                if (double.IsNaN(mainSeries[i - 1]) ||
                    double.IsNaN(upperSeries[i - 1]) ||
                    double.IsNaN(lowerSeries[i]) ||
                    double.IsNaN(exitLowSeries[i]))
                    continue;

                // ── Check stop/target exits ──
                if (longTr != null)
                {
                    var exit = RuleHelpers.CheckStopOrTarget(longTr, bars[i], chStop, chTarget, out var reason);
                    // A stop or target exit ends the bar's processing, so no reversal or re-entry
                    // happens on that same bar.
                    if (exit.HasValue) { Close(longTr, bars[i], trades, exit.Value, reason); longTr = null; continue; }
                }
                if (shortTr != null)
                {
                    var exit = RuleHelpers.CheckStopOrTarget(shortTr, bars[i], chStop, chTarget, out var reason);
                    if (exit.HasValue) { Close(shortTr, bars[i], trades, exit.Value, reason); shortTr = null; continue; }
                }

                // ── Intraday crossover detection ──
                bool longCross = _tradeLong && bars[i].High > mainSeries[i - 1];
                // Crosses are tested against the bar's high or low, so a breach during the bar
                // counts even when the bar closes back inside the level.
                bool shortCross = _tradeShort && bars[i].Low < upperSeries[i - 1];

                // ── Reversal: Long -> Short ──
                if (longTr != null && shortCross)
                {
                    // The short fill is the lower of the open and the level. With a level of 100,
                    // an open of 98 (a gap down) fills at 98, and an open of 103 fills at 100.
                    double fillPrice = Math.Min(bars[i].Open, upperSeries[i - 1]);
                    Close(longTr, bars[i], trades, exitPrice: fillPrice);
                    longTr = null;
                    shortTr = OpenTrade(bars[i], PositionType.Short, fillPrice);
                    continue;
                }

                // ── Reversal: Short -> Long ──
                if (shortTr != null && longCross)
                {
                    // The long fill is the higher of the open and the level. With a level of 100,
                    // an open of 104 fills at 104, and an open of 97 fills at 100.
                    double fillPrice = Math.Max(bars[i].Open, mainSeries[i - 1]);
                    Close(shortTr, bars[i], trades, exitPrice: fillPrice);
                    shortTr = null;
                    longTr = OpenTrade(bars[i], PositionType.Long, fillPrice);
                    continue;
                }

                // ── Standard entry or signal-triggered exit ──
                if (_tradeLong)
                {
                    // A long exits on signal, at the bar close, once the bar's low drops below the
                    // current ExitLow value.
                    if (longTr == null && longCross)
                    {
                        double fillPrice = Math.Max(bars[i].Open, mainSeries[i - 1]);
                        longTr = OpenTrade(bars[i], PositionType.Long, fillPrice);
                    }
                    else if (longTr != null && bars[i].Low < exitLowSeries[i])
                    {
                        Close(longTr, bars[i], trades);
                        longTr = null;
                    }
                }

                if (_tradeShort)
                {
                    // A short exits on signal, at the bar close, once the bar's high rises above
                    // the current lowerPlot value.
                    if (shortTr == null && shortCross)
                    {
                        double fillPrice = Math.Min(bars[i].Open, upperSeries[i - 1]);
                        shortTr = OpenTrade(bars[i], PositionType.Short, fillPrice);
                    }
                    else if (shortTr != null && bars[i].High > lowerSeries[i])
                    {
                        Close(shortTr, bars[i], trades);
                        shortTr = null;
                    }
                }
            }

            // ── Close at end of data ──
            if (longTr != null) Close(longTr, bars[^1], trades, exitReason: "EndOfData");
            // bars[^1] is reached only when a trade is still open, which needs at least one loop
            // pass, so bars is not empty here.
            if (shortTr != null) Close(shortTr, bars[^1], trades, exitReason: "EndOfData");

            return trades;
        }

        private static Trade OpenTrade(MarketData bar, PositionType dir, double fillPrice)
        {
            return new Trade
            {
                EntryTime = bar.DateTime,
                EntryPrice = fillPrice, // Actual fill price
                PositionType = dir,
                Quantity = 1
            };
        }

        /// <summary>
        /// The exit price defaults to the bar close and the reason to Signal. IsStopLoss is set
        /// only when the reason passed in is exactly StopLoss, so reversal and EndOfData exits
        /// never count as stops.
        /// </summary>
        private static void Close(Trade tr, MarketData bar, List<Trade> list, double? exitPrice = null, string exitReason = null)
        {
            tr.ExitTime = bar.DateTime;
            tr.ExitPrice = exitPrice ?? bar.Close;
            tr.ExitReason = exitReason ?? "Signal";
            tr.IsStopLoss = exitReason == "StopLoss";
            list.Add(tr);
        }
    }
}
