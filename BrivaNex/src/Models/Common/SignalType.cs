namespace BrivaNex.Models.Common
{
    /// <summary>
    /// Type of trading signal
    /// </summary>
    public enum SignalType
    {
        /// <summary>
        /// Separate from StrategyManagement.Models.SignalType, which describes chart markers.
        /// </summary>
        Entry,
        Exit,
        StopLoss,
        TakeProfit
    }
}
