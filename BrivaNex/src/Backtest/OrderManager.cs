namespace BrivaNex.Backtest
{
    /// <summary>
    /// Shares its name with BrivaNex.BrokerLink.Models.OrderType; qualify the namespace when
    /// both are imported.
    /// </summary>
    public enum OrderType
    {
        EntryLong,
        EntryShort,
        ExitLong,
        ExitShort,
        StopLoss,
        TakeProfit
    }

    public enum OrderStatus
    {
        Pending,
        Triggered,
        Active
    }
}
