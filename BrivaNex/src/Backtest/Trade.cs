/*
 * Records one position from entry to exit and derives its profit or loss, holding time, and
 * stop-loss or take-profit hits from the stored prices.
 */
using System;

namespace BrivaNex.Backtest
{
    public class Trade
    {
        public string Symbol { get; set; }
        public int Quantity { get; set; } = 1;
        public DateTime EntryTime { get; set; }
        public double EntryPrice { get; set; }
        public DateTime? ExitTime { get; set; }
        public double? ExitPrice { get; set; }
        public int EntryIndex { get; set; }
        public int ExitIndex { get; set; }
        public PositionType PositionType { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
        public bool IsReversal { get; set; }
        public string EntryReason { get; set; }
        public string ExitReason { get; set; }
        public bool IsStopLoss { get; set; }

        /// <summary>
        /// Indicator values at entry time (for debugging)
        /// </summary>
        public double? EntryRSI { get; set; }
        public double? EntryThreshold { get; set; }
        public double? EntryRSIPeriod { get; set; }

        /// <summary>
        /// Number of bars the position was held
        /// </summary>
        public int? HoldingBars { get; set; }

        /// <summary>
        /// Set on the segments that AlgoSetup's TradeFilter splits from a carried-over trade: the
        /// carry-over segment's number (1, 2, ...; 0 on the entry-day segment), and whether it was
        /// closed at session end.
        /// </summary>
        public int ChainIndex { get; set; }
        public bool IsTruncatedAtSessionEnd { get; set; }

        /// <summary>
        /// Openness depends on ExitTime alone, not on ExitPrice.
        /// </summary>
        public bool IsOpen => ExitTime == null;

        public double? ProfitLoss
        {
            get
            {
                if (ExitPrice == null)
                    return null;

                // Shorts flip the sign. Example: a short entered at 100 and exited at 90 with
                // Quantity 2 gives −1 × (90 − 100) × 2 = 20.
                var direction = PositionType == PositionType.Long ? 1 : -1;
                return direction * (ExitPrice.Value - EntryPrice) * Quantity;
            }
        }

        /// <summary>
        /// Null while the trade is still open.
        /// </summary>
        public TimeSpan? HoldingPeriod =>
            ExitTime != null ? ExitTime.Value - EntryTime : null;

        /// <summary>
        /// Uses the same signed formula as ProfitLoss, but against a supplied price instead of
        /// ExitPrice.
        /// </summary>
        public double CalculateUnrealizedPL(double currentPrice)
        {
            var direction = PositionType == PositionType.Long ? 1 : -1;
            return direction * (currentPrice - EntryPrice) * Quantity;
        }

        public bool CheckStopLoss(double currentPrice)
        {
            if (StopLoss == null)
                return false;

            // Touching the level counts as a hit: at or below for longs, at or above for shorts.
            return (PositionType == PositionType.Long && currentPrice <= StopLoss) ||
                   (PositionType == PositionType.Short && currentPrice >= StopLoss);
        }

        public bool CheckTakeProfit(double currentPrice)
        {
            if (TakeProfit == null)
                return false;

            // The direction is the opposite of CheckStopLoss. A long hits its target at or above
            // TakeProfit, and a short hits it at or below.
            return (PositionType == PositionType.Long && currentPrice >= TakeProfit) ||
                   (PositionType == PositionType.Short && currentPrice <= TakeProfit);
        }
    }
}
