/*
 * Turns a single indicator series into backtest trades and into live buy or sell signals. Run
 * scans bars and series together and checks stops and targets from RuleHelpers first. It then
 * opens or closes one long and one short position, either when the series flips relative to the
 * bar close (overlay mode) or when its slope changes (indicator mode). Entries and signal exits
 * fill at the bar close. EvaluateLive is a separate path fed one value at a time through
 * per-instance fields that persist between calls, so one instance follows one live stream.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    /// <summary>Universal direction-based rule. Works for any indicator.</summary>
    internal sealed class DirectionMethod : ISignalMethod
    {
        public string Name { get; }
        private readonly bool _tradeLong, _tradeShort;
        private readonly bool _isOverlay;
        /// <summary>
        /// Run starts here because every step compares series[i] with series[i - 1].
        /// </summary>
        private const int Lookback = 1;

        public DirectionMethod(string name, bool tradeLong, bool tradeShort, bool isOverlay = false)
        {
            Name = name;
            _tradeLong = tradeLong;
            _tradeShort = tradeShort;
            _isOverlay = isOverlay;
        }

        /// <summary>
        /// The loop stops at the shorter of bars and series, so a short series ends the scan early
        /// instead of throwing.
        /// </summary>
        public List<Trade> Run(List<MarketData> bars, List<double> series, Dictionary<string, int> parms)
        {
            if (parms == null) parms = new Dictionary<string, int>();
            var (dirStop, dirTarget) = RuleHelpers.GetStopTarget(parms);

            var trades = new List<Trade>();
            Trade longTr = null, shortTr = null;

            // For overlay indicators (Heikin-Ashi, PSAR): series is a price line, bars has raw OHLC
            // BUY when series < bar.Close (dots flip below candle), SELL when series > bar.Close (dots flip above)
            // For indicator series (EMA, RSI): compares series[i] vs series[i-1] (direction/crossover logic)
            for (int i = Lookback; i < bars.Count && i < series.Count; i++)
            {
                // A NaN at either end of a step skips the bar, including its stop and target
                // check.
                if (double.IsNaN(series[i - 1]) || double.IsNaN(series[i])) continue;

                // ── Check stop/target exits ──
                if (longTr != null)
                {
                    var exit = RuleHelpers.CheckStopOrTarget(longTr, bars[i], dirStop, dirTarget, out var reason);
                    // A stop or target exit ends the bar, so no fresh entry follows on that bar.
                    if (exit.HasValue) { CloseTrade(longTr, bars[i], trades, exit.Value, reason); longTr = null; continue; }
                }
                if (shortTr != null)
                {
                    var exit = RuleHelpers.CheckStopOrTarget(shortTr, bars[i], dirStop, dirTarget, out var reason);
                    if (exit.HasValue) { CloseTrade(shortTr, bars[i], trades, exit.Value, reason); shortTr = null; continue; }
                }

                if (_isOverlay)
                {
                    // ── Overlay (HA, PSAR): dots relative to candle body ──
                    bool dotBelow = series[i] < bars[i].Close;  // dots below = bullish
                    // An entry needs a flip: the series must sit below the close now but not on
                    // the previous bar. A value equal to the close counts as not below.
                    bool prevDotBelow = series[i - 1] < bars[i - 1].Close;
                    if (_tradeLong)
                    {
                        // A long exits as soon as the series is no longer below the close, even
                        // without a full flip.
                        if (longTr == null && dotBelow && !prevDotBelow) longTr = OpenTrade(bars[i], PositionType.Long);
                        else if (longTr != null && !dotBelow) { CloseTrade(longTr, bars[i], trades); longTr = null; }
                    }
                    if (_tradeShort)
                    {
                        if (shortTr == null && !dotBelow && prevDotBelow) shortTr = OpenTrade(bars[i], PositionType.Short);
                        else if (shortTr != null && dotBelow) { CloseTrade(shortTr, bars[i], trades); shortTr = null; }
                    }
                }
                else
                {
                    // ── Indicator series (EMA, RSI, CCI, etc.): standard direction logic ──
                    bool rising = series[i] > series[i - 1];
                    // Equal neighbouring values are neither rising nor falling, so a flat step
                    // neither enters nor exits.
                    bool falling = series[i] < series[i - 1];
                    if (_tradeLong)
                    {
                        // Past i = 2, a long opens only when the slope turns up after a step that
                        // was not rising; at i of 1 or 2 any rise enters. With 3, 5, 4, 6 the long
                        // opens at i = 1, closes at i = 2 on the fall, and reopens at i = 3
                        // because 4 was not above 5.
                        if (longTr == null && rising) { if (i > 2) { if (!(series[i - 1] > series[i - 1 - 1])) longTr = OpenTrade(bars[i], PositionType.Long); } else longTr = OpenTrade(bars[i], PositionType.Long); }
                        else if (longTr != null && falling) { CloseTrade(longTr, bars[i], trades); longTr = null; }
                    }
                    if (_tradeShort)
                    {
                        // This mirrors the long rule: a short opens when the slope turns down and
                        // closes on any rise.
                        if (shortTr == null && falling) { if (i > 2) { if (!(series[i - 1] < series[i - 1 - 1])) shortTr = OpenTrade(bars[i], PositionType.Short); } else shortTr = OpenTrade(bars[i], PositionType.Short); }
                        else if (shortTr != null && rising) { CloseTrade(shortTr, bars[i], trades); shortTr = null; }
                    }
                }
            }

            // Leftover positions close at the last bar's close with reason EndOfData.
            if (longTr != null) CloseTrade(longTr, bars[^1], trades, exitReason: "EndOfData");
            if (shortTr != null) CloseTrade(shortTr, bars[^1], trades, exitReason: "EndOfData");
            return trades;
        }

        // ── Live signal evaluation ─────────────────────────────────────────────

        private bool _wasRising, _wasFalling;
        private bool _wasPositive, _wasNegative;   // overlay mode: previous sign state
        /// <summary>
        /// This stays NaN until the first call, so the first value only seeds state and yields no
        /// action. The interface's WarmUp replays history through EvaluateLive to fill these
        /// fields.
        /// </summary>
        private double _prevValue = double.NaN;

        /// <summary>
        /// Called with the current indicator value.
        /// </summary>
        public SignalAction? EvaluateLive(double currentValue, Dictionary<string, int> parameters)
        {
            if (_isOverlay)
                return EvaluateLiveOverlay(currentValue);

            // Only BuyLong and SellShort are ever returned here, never an exit action.
            SignalAction? action = null;

            // A NaN input is stored as the previous value, so the next call also returns null and
            // the slope flags stay unchanged.
            if (!double.IsNaN(_prevValue) && !double.IsNaN(currentValue))
            {
                bool rising = currentValue > _prevValue;
                bool falling = currentValue < _prevValue;

                // A signal fires only on a change of slope. With inputs 10, 11, 12, 11 the calls
                // return null, BuyLong, null, SellShort. A flat step clears both flags, so a rise
                // after it signals BuyLong again.
                if (rising && !_wasRising)
                    action = SignalAction.BuyLong;
                else if (falling && !_wasFalling)
                    action = SignalAction.SellShort;

                _wasRising = rising;
                _wasFalling = falling;
            }

            _prevValue = currentValue;
            return action;
        }

        /// <summary>
        /// Sign-flip logic for overlay mode.
        /// Value &gt; 0 after a negative value → BuyLong
        /// Value &lt; 0 after a positive value → SellShort
        /// </summary>
        private SignalAction? EvaluateLiveOverlay(double currentValue)
        {
            // This mode tests the sign of the value passed in, not its position against a bar
            // close as Run does.
            if (double.IsNaN(currentValue)) return null;

            SignalAction? action = null;
            bool isPositive = currentValue > 0;
            bool isNegative = currentValue < 0;

            if (isPositive && _wasNegative)
                action = SignalAction.BuyLong;
            else if (isNegative && _wasPositive)
                action = SignalAction.SellShort;

            // Zero leaves both flags unchanged, so -1, 0, 2 still gives BuyLong on the 2. A first
            // positive value with no earlier negative gives nothing.
            if (isPositive) { _wasPositive = true; _wasNegative = false; }
            else if (isNegative) { _wasNegative = true; _wasPositive = false; }

            return action;
        }

        /// <summary>
        /// Each entry is one unit filled at the bar close.
        /// </summary>
        private static Trade OpenTrade(MarketData bar, PositionType dir) => new()
        {
            EntryTime = bar.DateTime,
            EntryPrice = bar.Close,
            PositionType = dir,
            Quantity = 1
        };

        /// <summary>
        /// The exit price defaults to the bar close and the reason to Signal. IsStopLoss is true
        /// only for the exact reason StopLoss.
        /// </summary>
        private static void CloseTrade(Trade tr, MarketData bar, List<Trade> list, double? exitPrice = null, string exitReason = null)
        {
            tr.ExitTime = bar.DateTime;
            tr.ExitPrice = exitPrice ?? bar.Close;
            tr.ExitReason = exitReason ?? "Signal";
            tr.IsStopLoss = exitReason == "StopLoss";
            list.Add(tr);
        }
    }
}
