namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Normalized, broker-agnostic signal action type.
    /// </summary>
    public enum SignalAction
    {
        /// <summary>
        /// ZeroCrossMethod.EvaluateLive only ever returns BuyLong or SellShort.
        /// </summary>
        BuyLong,
        SellShort,
        ExitLong,
        ExitShort,
        ExitAll
    }
}
