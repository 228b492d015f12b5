namespace BrivaNex.RotationEngine.Interfaces
{
    /// <summary>
    /// Interface for portfolio management operations.
    /// Handles portfolio state, cash management, and position tracking.
    /// </summary>
    public interface IPortfolioManager
    {
        /// <summary>
        /// Gets the current cash balance available for trading.
        /// </summary>
        double Cash { get; }

        /// <summary>
        /// Gets the current portfolio holdings by symbol.
        /// </summary>
        Dictionary<string, PortfolioPosition> Holdings { get; }

        /// <summary>
        /// Gets the list of all executed trades.
        /// </summary>
        List<TradeData> Trades { get; }

        /// <summary>
        /// Liquidates all positions in the portfolio.
        /// </summary>
        /// <param name="date">Date of liquidation</param>
        /// <param name="prices">Current market prices</param>
        void Liquidate(DateTime date, Dictionary<string, List<PriceData>> prices);

        /// <summary>
        /// Executes a buy trade for a symbol.
        /// </summary>
        /// <param name="date">Trade date</param>
        /// <param name="symbol">Symbol to buy</param>
        /// <param name="price">Buy price</param>
        /// <param name="shares">Number of shares to buy</param>
        void Buy(DateTime date, string symbol, double price, int shares);

        /// <summary>
        /// Executes a sell trade for a symbol.
        /// </summary>
        /// <param name="date">Trade date</param>
        /// <param name="symbol">Symbol to sell</param>
        /// <param name="price">Sell price</param>
        /// <param name="shares">Number of shares to sell</param>
        void Sell(DateTime date, string symbol, double price, int shares);

        /// <summary>
        /// Calculates the current total portfolio value.
        /// </summary>
        /// <param name="date">Valuation date</param>
        /// <param name="prices">Current market prices</param>
        /// <returns>Total portfolio value including cash and positions</returns>
        double GetPortfolioValue(DateTime date, Dictionary<string, List<PriceData>> prices);

        /// <summary>
        /// Resets the portfolio to initial state.
        /// </summary>
        /// <param name="initialCash">Initial cash amount</param>
        void Reset(double initialCash);
    }
}
