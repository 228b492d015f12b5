namespace BrivaNex.Models.Common
{
    /// <summary>
    /// Source of the trading signal
    /// </summary>
    public enum SignalSource
    {
        /// <summary>Signal from backtest execution</summary>
        Backtest,

        /// <summary>Signal from live strategy running</summary>
        LiveStrategy,

        /// <summary>Signal from watchlist scan</summary>
        Scan
    }
}
