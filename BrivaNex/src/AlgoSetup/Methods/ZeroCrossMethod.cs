/*
 * Backtests and live-evaluates crossings of an indicator series through a midline, which is the
 * "MidlineLevel" parameter or zero when it is missing. Run walks the bars once, keeps at most one
 * open long and one open short, checks stop/target exits before cross signals, and closes any
 * leftovers at the last bar with reason "EndOfData". EvaluateLive takes one value per call and
 * keeps the previous value in the instance, so calls must arrive in bar order.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    internal sealed class ZeroCrossMethod : ISignalMethod
    {
        public string Name { get; }

        private readonly bool _tradeLong;
        private readonly bool _tradeShort;
        /// <summary>
        /// Last value given to EvaluateLive; it starts as NaN, so the first call never signals.
        /// </summary>
        private double _prevValue = double.NaN;  // For live evaluation state

        public ZeroCrossMethod(string name, bool tradeLong, bool tradeShort)
        {
            Name = name;
            _tradeLong = tradeLong;
            _tradeShort = tradeShort;
        }

        public List<Trade> Run(
            List<MarketData> bars,
            List<double>     series,
            Dictionary<string,int> parms)
        {
            parms = parms ?? new Dictionary<string,int>();
            var (stopTicks, targetTicks) = RuleHelpers.GetStopTarget(parms);
            int midline = parms.TryGetValue("MidlineLevel", out var m) ? m : 0;

            var trades = new List<Trade>();
            Trade longT = null, shortT = null;

            // Starts at 1 because each cross compares bar i with bar i-1, and series must be at
            // least as long as bars. With fewer than two bars no trade opens and an empty list is
            // returned.
            for (int i = 1; i < bars.Count; i++)
            {
                // A NaN on either bar skips the whole bar, including the stop/target check.
                if (double.IsNaN(series[i-1]) || double.IsNaN(series[i])) continue;

                // Stop/target first
                if (longT != null)
                {
                    var ex = RuleHelpers.CheckStopOrTarget(longT, bars[i], stopTicks, targetTicks, out var reason);
                    // After a stop or target exit the rest of the bar is skipped, so that bar
                    // opens no new trade and does not check the other side.
                    if (ex.HasValue) { CloseTrade(longT, bars[i], trades, ex.Value, reason); longT = null; continue; }
                }
                if (shortT != null)
                {
                    var ex = RuleHelpers.CheckStopOrTarget(shortT, bars[i], stopTicks, targetTicks, out var reason);
                    if (ex.HasValue) { CloseTrade(shortT, bars[i], trades, ex.Value, reason); shortT = null; continue; }
                }

                // Zero-cross signals
                if (_tradeLong)
                {
                    // Example with midline 0: a move from -0.5 to 0.3 opens a long at this bar's
                    // close, and a later move from 0.2 to -0.1 closes it with reason "Signal". A
                    // previous value equal to the midline still counts as a cross.
                    if (longT == null && series[i-1] <= midline && series[i] > midline)
                        longT = OpenTrade(bars[i], PositionType.Long);
                    else if (longT != null && series[i-1] >= midline && series[i] < midline)
                    { CloseTrade(longT, bars[i], trades); longT = null; }
                }

                // A downward cross uses the same test that closes a long above, so with both
                // directions on, one bar closes the long and opens the short.
                if (_tradeShort)
                {
                    if (shortT == null && series[i-1] >= midline && series[i] < midline)
                        shortT = OpenTrade(bars[i], PositionType.Short);
                    else if (shortT != null && series[i-1] <= midline && series[i] > midline)
                    { CloseTrade(shortT, bars[i], trades); shortT = null; }
                }
            }

            if (longT  != null) CloseTrade(longT,  bars[bars.Count-1], trades, exitReason: "EndOfData");
            if (shortT != null) CloseTrade(shortT, bars[bars.Count-1], trades, exitReason: "EndOfData");
            return trades;
        }

        /// <summary>
        /// Evaluate the current indicator value against the previous value to detect zero-line cross.
        /// Returns BuyLong when value crosses above, SellShort when crosses below, null otherwise.
        /// </summary>
        public SignalAction? EvaluateLive(double currentValue, Dictionary<string, int> parameters)
        {
            int midline = parameters != null && parameters.TryGetValue("MidlineLevel", out var m) ? m : 0;

            SignalAction? result = null;

            // Uses the same cross tests as Run but returns only entry actions. A NaN current value
            // is still stored, so the next call also returns null.
            if (!double.IsNaN(_prevValue) && !double.IsNaN(currentValue))
            {
                if (_prevValue <= midline && currentValue > midline)
                    result = SignalAction.BuyLong;
                else if (_prevValue >= midline && currentValue < midline)
                    result = SignalAction.SellShort;
            }

            _prevValue = currentValue;
            return result;
        }

        // ----------------------------------------------------------------
        private static Trade OpenTrade(MarketData bar, PositionType dir) => new Trade
        {
            EntryTime    = bar.DateTime,
            EntryPrice   = bar.Close,
            PositionType = dir,
            Quantity     = 1
        };

        /// <summary>
        /// Exit price defaults to the bar's close and reason to "Signal"; IsStopLoss is true only
        /// when the reason passed in is exactly "StopLoss".
        /// </summary>
        private static void CloseTrade(Trade tr, MarketData bar, List<Trade> list,
                                       double? exitPrice = null,
                                       string  exitReason = null)
        {
            tr.ExitTime    = bar.DateTime;
            tr.ExitPrice   = exitPrice ?? bar.Close;
            tr.ExitReason  = exitReason ?? "Signal";
            tr.IsStopLoss  = exitReason == "StopLoss";
            list.Add(tr);
        }
    }
}
