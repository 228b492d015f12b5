namespace BrivaNex.RotationEngine.Interfaces
{
    /// <summary>
    /// Interface for performance analysis and metrics calculation
    /// </summary>
    public interface IPerformanceTracker
    {
        /// <summary>
        /// Calculates comprehensive performance metrics
        /// </summary>
        /// <param name="equityCurve">Portfolio equity over time</param>
        /// <param name="pairedTrades">Paired entry/exit trades</param>
        /// <param name="initialCash">Initial cash amount</param>
        /// <returns>Comprehensive performance metrics</returns>
        PerformanceMetrics CalculateMetrics(
            List<(DateTime date, double equity)> equityCurve,
            List<PairedTrade> pairedTrades,
            double initialCash);
    }
}
