/*
 * Holds the stop-loss and take-profit rules shared by the signal methods. GetStopTarget turns the
 * parameter dictionary into point distances once per run, and CheckStopOrTarget tests an open
 * position against those distances on each bar.
 */
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    internal static class RuleHelpers
    {
        /// <summary>
        /// Returns stop/target points (0 = disabled).
        /// </summary>
        public static (double stop, double target) GetStopTarget(
            Dictionary<string,int> parms)
        {
            // A null dictionary, a missing key, or a value of 0 or less all give 0.
            double StopLossPoints   = (parms?.TryGetValue("StopLoss",   out var sl) == true && sl > 0)   ? sl : 0;
            double TakeProfitPoints = (parms?.TryGetValue("TakeProfit", out var tp) == true && tp > 0)   ? tp : 0;
            return (StopLossPoints, TakeProfitPoints);
        }

        /// <summary>
        /// Only the bar close is compared, and that close is returned as the exit price. The stop
        /// is tested first, so it wins if both levels are crossed. Example: a long entered at 100
        /// with stop 5 has its stop at 95, and a close of 94 returns 94 with reason "StopLoss".
        /// </summary>
        public static double? CheckStopOrTarget(
            Trade position,
            MarketData bar,
            double stopPoints,
            double targetPoints,
            out string? exitReason)
        {
            exitReason = null;

            bool isLong    = position.PositionType == PositionType.Long;
            double entry   = position.EntryPrice;

            /* ---- stop-loss ---- */
            if (stopPoints > 0)
            {
                double stopPrice = isLong
                    ? entry - stopPoints
                    : entry + stopPoints;

                if ( isLong && bar.Close <= stopPrice)  { exitReason = "StopLoss"; return bar.Close; }
                if (!isLong && bar.Close >= stopPrice)  { exitReason = "StopLoss"; return bar.Close; }
            }

            /* ---- take-profit ---- */
            if (targetPoints > 0)
            {
                double tgtPrice = isLong
                    ? entry + targetPoints
                    : entry - targetPoints;

                if ( isLong && bar.Close >= tgtPrice)   { exitReason = "TakeProfit"; return bar.Close; }
                if (!isLong && bar.Close <= tgtPrice)   { exitReason = "TakeProfit"; return bar.Close; }
            }

            return null;
        }
    }
}
