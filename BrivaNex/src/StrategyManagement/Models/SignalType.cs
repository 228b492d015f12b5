namespace BrivaNex.StrategyManagement.Models
{
    /// <summary>
    /// Type of signal for chart visualization
    /// </summary>
    public enum SignalType
    {
        /// <summary>Buy/Long signal</summary>
        Buy,

        /// <summary>Sell/Short signal</summary>
        Sell,

        /// <summary>Stop loss triggered</summary>
        StopLoss,

        /// <summary>Take profit triggered</summary>
        TakeProfit,

        /// <summary>General alert</summary>
        Alert,

        /// <summary>Information only</summary>
        Info
    }
}
