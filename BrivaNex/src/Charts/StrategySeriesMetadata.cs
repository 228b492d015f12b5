using System;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.Charts
{
    /// <summary>
    /// Identifies the strategy and signal type a scatter series belongs to.
    /// </summary>
    public class StrategySeriesMetadata
    {
        /// <summary>
        /// UpdateStrategyOverlays matches a series to signals by these values.
        /// </summary>
        public Guid StrategyId { get; set; }
        public SignalType SignalType { get; set; }
    }
}
