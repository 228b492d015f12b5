namespace BrivaNex.RotationEngine.Interfaces
{
    /// <summary>
    /// Interface for allocation strategies that determine position sizing
    /// </summary>
    public interface IAllocationStrategy
    {
        /// <summary>
        /// Calculates the allocation amount for each position
        /// </summary>
        /// <param name="availableCash">Cash available for allocation</param>
        /// <param name="initialCash">Initial cash amount</param>
        /// <param name="topN">Number of positions to allocate</param>
        /// <returns>Amount to allocate per position</returns>
        double CalculateAllocation(double availableCash, double initialCash, int topN);

        /// <summary>
        /// Gets the name of this allocation strategy
        /// </summary>
        /// <returns>Strategy name</returns>
        string GetName();
    }
}
