using System.Collections.Generic;
using BrivaNex.Backtest;

namespace BrivaNex.Services
{
    /// <summary>
    /// Lightweight in-process holder for the trades of the latest backtest.
    /// Readers fetch <see cref="CurrentTrades"/> on demand. Static by design:
    /// only one session is active at a time.
    /// </summary>
    public static class TradeSignalProvider
    {
        /// <summary>
        /// Starts as an empty array, so readers get an empty list rather than null until a caller
        /// assigns one.
        /// </summary>
        public static IReadOnlyList<Trade> CurrentTrades { get; set; } = System.Array.Empty<Trade>();
    }
}
