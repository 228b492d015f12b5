using BrivaNex.Models;
using System;
using System.Linq;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Represents the unified trading decision from the StrategyBase framework
    /// </summary>
    public class TradingDecision
    {
        /// <summary>
        /// The action to take
        /// </summary>
        public TradingAction Action { get; set; }

        /// <summary>
        /// Position type for the decision
        /// </summary>
        public PositionType? PositionType { get; set; }

        /// <summary>
        /// Timing of execution
        /// </summary>
        public ExecutionTiming Timing { get; set; }

        /// <summary>
        /// Reason for the decision (for logging/analysis)
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Optional price override (if different from bar data)
        /// </summary>
        public double? Price { get; set; }

        /// <summary>
        /// Secondary action (for simultaneous entry/exit scenarios)
        /// </summary>
        public TradingAction? SecondaryAction { get; set; }

        /// <summary>
        /// Position type for the secondary action
        /// </summary>
        public PositionType? SecondaryPositionType { get; set; }

        /// <summary>
        /// Timing for the secondary action
        /// </summary>
        public ExecutionTiming? SecondaryTiming { get; set; }

        /// <summary>
        /// Reason for the secondary action
        /// </summary>
        public string? SecondaryReason { get; set; }
    }
}
