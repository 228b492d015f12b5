using System.Linq;
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.Models;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    /// <summary>
    /// Opens a position once the series stays strictly on one side of a level for N consecutive
    /// bars, and closes it as soon as the series is on the wrong side of the level.
    /// </summary>
    internal sealed class SustainMethod : ISignalMethod
    {
        public string Name { get; }
        private readonly bool _tradeLong;  // from user
        private readonly bool _tradeShort; // from user
        private int _liveConsecutiveAbove;
        private int _liveConsecutiveBelow;

        public SustainMethod(string name, bool tradeLong, bool tradeShort)
        {
            Name       = name;
            _tradeLong = tradeLong;
            _tradeShort= tradeShort;
        }

        public List<Trade> Run(
            List<MarketData> bars,
            List<double>     series,
            Dictionary<string,int>? parms)
        {
            parms = parms ?? new Dictionary<string,int>();

            // Risk rules
            var (stopPts, tgtPts) = RuleHelpers.GetStopTarget(parms);

            // Sustain rule
            double sustainLevel = parms.TryGetValue("SustainLevel", out var s) ? s : 50;
            // The defaults of 50 and 3 apply only when the key is absent.
            int    sustainBars  = parms.TryGetValue("SustainBars",  out var n) ? n : 3;

            // State
            var trades = new List<Trade>();
            Trade? longPos  = null;
            Trade? shortPos = null;
            int consecutiveAbove = 0;
            int consecutiveBelow = 0;

            // Main loop
            for (int i = 0; i < bars.Count; i++)
            {
                // A NaN resets both counters, so a run must consist of N valid bars in a row. The
                // loop starts at 0 because no previous value is compared.
                if (double.IsNaN(series[i]))
                {
                    consecutiveAbove = 0;
                    consecutiveBelow = 0;
                    continue;
                }

                // Risk exits
                bool riskExit = false;
                // Unlike the crossing methods, a risk exit does not end the bar. Counters still
                // update below, and an entry may open on the same bar.
                if (longPos != null)
                {
                    if (RuleHelpers.CheckStopOrTarget(longPos, bars[i], stopPts, tgtPts, out var exitWhy) is { } px)
                    {
                        CloseTrade(longPos, bars[i], trades, px, exitWhy);
                        longPos = null;
                        riskExit = true;
                    }
                }
                // At most one risk exit per bar. The short is checked only if the long did not
                // exit.
                if (!riskExit && shortPos != null)
                {
                    if (RuleHelpers.CheckStopOrTarget(shortPos, bars[i], stopPts, tgtPts, out var exitWhy2) is { } px2)
                    {
                        CloseTrade(shortPos, bars[i], trades, px2, exitWhy2);
                        shortPos = null;
                        riskExit = true;
                    }
                }

                // Trend flip reversal - for trend-following, flipping the sustain condition 
                // ends any open position
                if (!riskExit && _tradeLong && longPos != null && series[i] < sustainLevel)
                {
                    CloseTrade(longPos, bars[i], trades);
                    longPos = null;
                }
                 // The comparison is strict, so a value exactly at the level keeps the position
                 // open.
                 if (!riskExit && _tradeShort && shortPos != null && series[i] > sustainLevel)
                {
                    CloseTrade(shortPos, bars[i], trades);
                    shortPos = null;
                }

                // Entry logic
                // Track consecutive bars above/below
                if (series[i] > sustainLevel)
                {
                    // Each side's counter grows only while the other is zero, so at most one of
                    // them is non-zero.
                    consecutiveAbove++;
                    consecutiveBelow = 0;
                }
                else if (series[i] < sustainLevel)
                {
                    consecutiveBelow++;
                    consecutiveAbove = 0;
                }
                else
                {
                    // exactly at sustain => reset
                    consecutiveAbove = 0;
                    consecutiveBelow = 0;
                }

                // Long entry: now that it's been above for exactly N bars in a row
                if (_tradeLong && longPos == null && consecutiveAbove == sustainBars)
                {
                    // Equality rather than >= fires once per run. For example, with N=3 and values
                    // 55, 56, 57, 58, the long opens on 57. If it then stops out, it cannot reopen
                    // until the run breaks and rebuilds.
                    longPos = OpenTrade(bars[i], PositionType.Long);
                }

                // Short entry: now below for exactly N bars in a row
                if (_tradeShort && shortPos == null && consecutiveBelow == sustainBars)
                {
                    shortPos = OpenTrade(bars[i], PositionType.Short);
                }
            }

            // Close any leftover positions at the final bar
            if (longPos != null)
                CloseTrade(longPos, bars[^1], trades, null, "EndOfData");
            if (shortPos != null)
                CloseTrade(shortPos, bars[^1], trades, null, "EndOfData");

            return trades;
        }

        /// <summary>
        /// Evaluate live data: returns a SignalAction or null if no signal.
        /// This is simpler than the backtest approach because we only see the latest value.
        /// </summary>
        public SignalAction? EvaluateLive(double currentValue, Dictionary<string,int> parameters)
        {
            // Counters live in instance fields, so each call counts as one bar. Calls must arrive
            // in order, for a single series.
            parameters = parameters ?? new Dictionary<string,int>();

            double sustainLevel = parameters.TryGetValue("SustainLevel", out var s) ? s : 50;
            int    sustainBars  = parameters.TryGetValue("SustainBars",  out var n) ? n : 3;

            // If the indicator is NaN, we can't do anything
            if (double.IsNaN(currentValue))
            {
                // reset counters
                _liveConsecutiveAbove = 0;
                _liveConsecutiveBelow = 0;
                return null;
            }

            // Our approach: we keep counters in memory (_liveConsecutiveAbove, _liveConsecutiveBelow).
            // Each new call updates them. Then if we meet sustain=N condition, produce a signal.

            if (currentValue > sustainLevel)
            {
                _liveConsecutiveAbove++;
                _liveConsecutiveBelow = 0;
            }
            else if (currentValue < sustainLevel)
            {
                _liveConsecutiveBelow++;
                _liveConsecutiveAbove = 0;
            }
            else
            {
                // exactly at level
                _liveConsecutiveAbove = 0;
                _liveConsecutiveBelow = 0;
            }

            // If user wants to go LONG and we exceed sustainLevel for exactly 'sustainBars'
            if (_tradeLong && _liveConsecutiveAbove == sustainBars)
            {
                // Return BuyLong
                return SignalAction.BuyLong;
            }
            // If user wants to go SHORT and we are below for exactly 'sustainBars'
            if (_tradeShort && _liveConsecutiveBelow == sustainBars)
            {
                // Return SellShort
                return SignalAction.SellShort;
            }

            // Sustain condition failed => exit signal
            if (_tradeLong && currentValue < sustainLevel)
            {
                // Returned on every call while below the level, whether or not a position is open.
                // On the call that completes a short run, SellShort is returned instead.
                return SignalAction.ExitLong;
            }
            if (_tradeShort && currentValue > sustainLevel)
            {
                return SignalAction.ExitShort;
            }

            return null;
        }

        private static Trade OpenTrade(MarketData bar, PositionType dir) =>
            new Trade
            {
                EntryTime    = bar.DateTime,
                EntryPrice   = bar.Close,
                PositionType = dir,
                Quantity     = 1
            };

        /// <summary>
        /// Exit price defaults to the close and the reason to "Signal". IsStopLoss is set only for
        /// "StopLoss".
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
