/*
 * Trades one indicator series against two fixed levels, SupportLevel and ResistanceLevel, taken
 * from the parameters and defaulting to 0. Run replays bars with RuleHelpers stop and target exits
 * first. Then a long opens on an upward cross of support and a short on a downward cross of
 * resistance, each closed by the opposite cross. EvaluateLive is fed one value per call and
 * remembers the previous one in _prevValue, so calls must come in bar order on a single instance.
 */
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.Models;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    internal sealed class OBOSMethod : ISignalMethod
    {
        public string Name { get; }
        private readonly bool _tradeLong;
        private readonly bool _tradeShort;

        public OBOSMethod(string name, bool tradeLong, bool tradeShort)
        {
            Name        = name;
            _tradeLong  = tradeLong;
            _tradeShort = tradeShort;
        }

        public List<Trade> Run(
            List<MarketData> bars,
            List<double>     series,
            Dictionary<string,int>? parms)
        {
            // Replacing null lets every lookup below fall back to its default.
            parms ??= new Dictionary<string,int>();

            var (stopPts, tgtPts) = RuleHelpers.GetStopTarget(parms);

            // The levels are whole numbers because the dictionary holds ints; a missing key gives
            // 0.
            double supportLvl    = parms.TryGetValue("SupportLevel",    out var s) ? s : 0;
            double resistanceLvl = parms.TryGetValue("ResistanceLevel", out var r) ? r : 0;

            var trades = new List<Trade>();
            Trade? longPos  = null;
            Trade? shortPos = null;

            // series is read at the same index as bars, so it must hold at least as many values as
            // bars.
            for (int i = 1; i < bars.Count; i++)
            {
                // A NaN at either end of the pair skips the bar, stop and target checks included.
                if (double.IsNaN(series[i-1]) || double.IsNaN(series[i])) continue;

                /* ---------- 핵심 예외 처리 ---------- */
                if (longPos != null && RuleHelpers.CheckStopOrTarget(longPos, bars[i], stopPts, tgtPts, out var w) is { } px)
                { CloseTrade(longPos, bars[i], trades, px, w); longPos = null; continue; }

                // This point is reached only if the long risk check did not fire, because that
                // path ends the bar with continue.
                if (shortPos != null && RuleHelpers.CheckStopOrTarget(shortPos, bars[i], stopPts, tgtPts, out var w2) is { } px2)
                { CloseTrade(shortPos, bars[i], trades, px2, w2); shortPos = null; continue; }
                /* ---------- 기존 진입/청산 로직 ---------- */
                if (_tradeLong)
                {
                    // Example with support 30 and resistance 70: series 28 then 32 opens a long at
                    // this bar's close, and a later 72 then 68 closes it as a "Signal" exit.
                    if (longPos == null                    // entry
                        && series[i-1] <= supportLvl && series[i] > supportLvl)
                        longPos = OpenTrade(bars[i], PositionType.Long);
                    else if (longPos != null               // reversal exit
                             && series[i-1] >= resistanceLvl && series[i] < resistanceLvl)
                    { CloseTrade(longPos, bars[i], trades); longPos = null; }
                }

                if (_tradeShort)
                {
                    if (shortPos == null                   // entry
                        && series[i-1] >= resistanceLvl && series[i] < resistanceLvl)
                        shortPos = OpenTrade(bars[i], PositionType.Short);
                    else if (shortPos != null              // reversal exit
                             && series[i-1] <= supportLvl && series[i] > supportLvl)
                    { CloseTrade(shortPos, bars[i], trades); shortPos = null; }
                }
            }

            /* close open positions at final bar */
            if (longPos  != null) CloseTrade(longPos , bars[^1], trades, null, "EndOfData");
            if (shortPos != null) CloseTrade(shortPos, bars[^1], trades, null, "EndOfData");

            return trades;
        }

        /// <summary>
        /// Returns BuyLong on an upward cross of support, otherwise SellShort on a downward cross
        /// of resistance, otherwise null. It never returns exit actions and does not consult
        /// _tradeLong or _tradeShort.
        /// </summary>
        public SignalAction? EvaluateLive(double currentValue, Dictionary<string,int> parameters)
        {
            parameters ??= new Dictionary<string,int>();

            double supportLvl  = parameters.TryGetValue("SupportLevel", out var s)    ? s : 0;
            double resistanceLvl = parameters.TryGetValue("ResistanceLevel", out var r) ? r : 0;

            SignalAction? action = null;

            // Check if the indicator crossed above 'support' -> long
            if (!double.IsNaN(_prevValue) && !double.IsNaN(currentValue))
            {
                if (_prevValue <= supportLvl && currentValue > supportLvl)
                {
                    action = SignalAction.BuyLong;
                }
                else if (_prevValue >= resistanceLvl && currentValue < resistanceLvl)
                {
                    action = SignalAction.SellShort;
                }
            }

            // The value is stored even when it is NaN, so the next call also returns null. The
            // first call on a new instance returns null for the same reason.
            _prevValue = currentValue;
            return action;
        }

        private static Trade OpenTrade(MarketData bar, PositionType dir) =>
            new Trade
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
            double? exitPrice = null,
            string? exitReason = null)
        {
            tr.ExitTime   = bar.DateTime;
            tr.ExitPrice  = exitPrice ?? bar.Close;
            tr.ExitReason = exitReason ?? "Signal";
            tr.IsStopLoss = exitReason == "StopLoss";
            list.Add(tr);
        }
        /// <summary>
        /// Carries state only between EvaluateLive calls; Run neither reads nor writes it.
        /// </summary>
        private double _prevValue = double.NaN;   // previous tick value
    }
}
