namespace BrivaNex.Models
{
    /// <summary>
    /// Trade direction mode for the rule
    /// </summary>
    public enum BestFitTradeDirection
    {
        Long = 1,   // Only allow long trades
        Short = 2,  // Only allow short trades
        Both = 3    // Allow both long and short trades
    }
}
