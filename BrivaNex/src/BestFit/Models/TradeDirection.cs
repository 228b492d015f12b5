namespace BrivaNex.BestFit.Models
{
    /// <summary>
    /// Trade direction for BestFit analysis
    /// </summary>
    public enum TradeDirection
    {
        Long = 1,
        Short = 2,
        Both = 3
    }
}
