using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Allocation
{
    /// <summary>
    /// Allocates equal portions of available cash to each position
    /// </summary>
    public class CompoundingAllocationStrategy : IAllocationStrategy
    {
        /// <summary>
        /// Splits the current cash across topN slots, so gains and losses change later position
        /// sizes. A topN of zero returns infinity.
        /// </summary>
        public double CalculateAllocation(double availableCash, double initialCash, int topN)
        {
            return availableCash / topN;
        }

        public string GetName() => "Compounding";
    }
}
