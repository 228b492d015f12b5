namespace BrivaNex.BrokerLink.Models
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Error,
        CircuitBreakerOpen
    }

    /// <summary>
    /// Shares its name with BrivaNex.Backtest.OrderType, but the two enums have different
    /// members.
    /// </summary>
    public enum OrderType
    {
        Market,
        Limit,
        Stop,
        StopLimit
    }

    public enum RoutingMode
    {
        ExclusiveActive,
        BroadcastAll,
        Conditional
    }
}
