/*
 * Groups the direction filter, session and risk limits for a backtest setup and derives two
 * summaries from them. IsDefault reports whether nothing beyond the defaults is active, and
 * ModeLabel renders the active settings as a single display string.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.AlgoSetup.Models
{
    public class AlgoSetupOptions
    {
        public TradeDirectionFilter Direction { get; set; } = TradeDirectionFilter.Both;
        public bool IntradayOnly { get; set; } = false;
        public TimeSpan SessionStart { get; set; } = new TimeSpan(9, 15, 0);
        public TimeSpan SessionEnd { get; set; } = new TimeSpan(15, 20, 0);
        public bool ReenterCarryOver { get; set; } = true;
        public double? MaxProfit { get; set; }
        public double? MaxLoss { get; set; }
        public double StopLossPoints { get; set; }
        public double TakeProfitPoints { get; set; }
        public double StopLossAtrMult { get; set; } = 0;
        public double TargetAtrMult { get; set; } = 0;
        public int AtrLength { get; set; } = 14;

        /// <summary>
        /// ATR stops count as active when either multiplier is above zero, whatever AtrLength
        /// holds.
        /// </summary>
        public bool HasAtrStops => StopLossAtrMult > 0 || TargetAtrMult > 0;

        /// <summary>
        /// Session times, ReenterCarryOver and AtrLength are not checked. ModeLabel likewise shows
        /// them only when intraday mode or an ATR multiplier is on.
        /// </summary>
        public bool IsDefault =>
            Direction == TradeDirectionFilter.Both &&
            !IntradayOnly &&
            !MaxProfit.HasValue &&
            !MaxLoss.HasValue &&
            StopLossPoints == 0 &&
            TakeProfitPoints == 0 &&
            !HasAtrStops;

        /// <summary>
        /// For example, long-only with default intraday times and a 50-point stop gives "Long Only
        /// | Intraday (09:15-15:20, Re-enter) | SL 50". With nothing set the label is "Both
        /// Directions". MaxP and MaxL appear whenever a value is set, even zero.
        /// </summary>
        public string ModeLabel
        {
            get
            {
                var parts = new List<string>();
                if (Direction != TradeDirectionFilter.Both)
                    parts.Add(Direction == TradeDirectionFilter.LongOnly ? "Long Only" : "Short Only");
                if (IntradayOnly) parts.Add($"Intraday ({SessionStart:hh\\:mm}-{SessionEnd:hh\\:mm}, {(ReenterCarryOver ? "Re-enter" : "No re-enter")})");
                if (MaxProfit.HasValue) parts.Add($"MaxP {MaxProfit.Value}");
                if (MaxLoss.HasValue) parts.Add($"MaxL {MaxLoss.Value}");
                if (StopLossPoints > 0) parts.Add($"SL {StopLossPoints}");
                if (TakeProfitPoints > 0) parts.Add($"TP {TakeProfitPoints}");
                if (StopLossAtrMult > 0) parts.Add($"AtrSL {StopLossAtrMult}x({AtrLength})");
                if (TargetAtrMult > 0) parts.Add($"AtrTgt {TargetAtrMult}x({AtrLength})");
                return parts.Count > 0 ? string.Join(" | ", parts) : "Both Directions";
            }
        }
    }
}
