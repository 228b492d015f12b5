using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Allocation
{
    /// <summary>
    /// Allocates fixed amount proportional to initial cash, regardless of current balance
    /// </summary>
    public class FixedAllocationStrategy : IAllocationStrategy
    {
        /// <summary>
        /// Sizes each slot from the starting cash, whatever the current balance. Buy still trims
        /// the order to the cash available.
        /// </summary>
        public double CalculateAllocation(double availableCash, double initialCash, int topN)
        {
            return initialCash / topN;
        }

        public string GetName() => "Fixed Amount";
    }
}
