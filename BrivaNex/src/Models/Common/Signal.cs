using System;
using System.Collections.Generic;
using BrivaNex.Backtest;

namespace BrivaNex.Models.Common
{
    /// <summary>
    /// Individual trading signal (entry or exit)
    /// Platform-agnostic - compatible with NinjaTrader concepts
    /// </summary>
    public class Signal
    {
        /// <summary>
        /// Symbol (stock/future/etc)
        /// Example: "SBIN", "NIFTY", "ES"
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// Signal timestamp (when signal occurred)
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Signal price (for trade execution)
        /// </summary>
        public double Price { get; set; }

        /// <summary>
        /// Bar index where signal occurred
        /// </summary>
        public int BarIndex { get; set; }

        /// <summary>
        /// Signal type: Entry or Exit
        /// </summary>
        public SignalType Type { get; set; }

        /// <summary>
        /// Position type: Long or Short
        /// </summary>
        public PositionType PositionType { get; set; }

        /// <summary>
        /// Signal source (OpenDriveTrading, BreakoutRetest, NN Model, etc)
        /// </summary>
        public SignalSource Source { get; set; }

        /// <summary>
        /// Source-specific identifier (strategy ID, model ID, etc)
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Additional metadata for this signal
        /// Examples: confidence score, reason, etc
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }
}
