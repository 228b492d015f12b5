using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;

namespace BrivaNex.Models.Common
{
    /// <summary>
    /// Complete set of signals for a symbol and timeframe
    /// Produced by Core layer, saved to JSON, consumed by Backtest layer
    /// </summary>
    public class SignalCollection
    {
        /// <summary>
        /// Symbol these signals are for
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// Timeframe these signals were generated on
        /// Examples: "5min", "30min"
        /// </summary>
        public string Timeframe { get; set; }

        /// <summary>
        /// Source of signals
        /// </summary>
        public SignalSource Source { get; set; }

        /// <summary>
        /// Source-specific identifier
        /// Example: strategy ID or model ID
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Array of individual signals
        /// </summary>
        public List<Signal> Signals { get; set; } = new List<Signal>();

        /// <summary>
        /// Original trades from source
        /// Used for validation and comparison
        /// </summary>
        public List<Trade> Trades { get; set; } = new List<Trade>();

        /// <summary>
        /// When signals were created (metadata)
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
