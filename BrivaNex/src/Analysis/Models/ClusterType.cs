namespace BrivaNex.Analysis.Models
{
    /// <summary>
    /// Types of stock clusters for specialized detection methods
    /// </summary>
    public enum ClusterType
    {
        /// <summary>High volatility stocks</summary>
        HighVolatility,
        /// <summary>Medium volatility stocks</summary>
        MediumVolatility,
        /// <summary>Low volatility stocks</summary>
        LowVolatility,
        /// <summary>Financial sector stocks</summary>
        Financial,
        /// <summary>Technology sector stocks</summary>
        Technology,
        /// <summary>Cyclical sector stocks</summary>
        Cyclical,
        /// <summary>Defensive sector stocks</summary>
        Defensive,
        /// <summary>Large market cap stocks</summary>
        LargeCap,
        /// <summary>Medium market cap stocks</summary>
        MidCap,
        /// <summary>Small market cap stocks</summary>
        SmallCap,
        /// <summary>Default cluster for unclassified stocks</summary>
        Default
    }
}
