namespace BrivaNex.RotationEngine.Interfaces
{
    /// <summary>
    /// Interface for rebalancing strategies that rank symbols based on performance metrics
    /// </summary>
    public interface IRebalancingStrategy
    {
        /// <summary>
        /// Ranks symbols according to the strategy's logic and returns them in descending rank order
        /// </summary>
        /// <param name="prices">Price data for all symbols</param>
        /// <param name="date">Current rebalancing date</param>
        /// <param name="symbols">List of symbols to rank</param>
        /// <param name="lookback">Lookback period for calculations</param>
        /// <returns>List of symbols ranked from highest (rank=1) to lowest with their rank scores</returns>
        List<(string Symbol, double Ranking)> RankSymbols(
            Dictionary<string, List<PriceData>> prices, 
            DateTime date, 
            List<string> symbols, 
            int lookback);

        /// <summary>
        /// Gets the name of this rebalancing strategy
        /// </summary>
        /// <returns>Strategy name</returns>
        string GetName();

        /// <summary>
        /// Validates that the strategy parameters are valid
        /// </summary>
        /// <param name="lookback">Lookback period</param>
        /// <param name="symbolCount">Number of symbols</param>
        void ValidateParameters(int lookback, int symbolCount);
    }
}
