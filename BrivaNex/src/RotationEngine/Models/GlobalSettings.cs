namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Global settings that apply to all watchlists in the portfolio
    /// </summary>
    public class GlobalSettings
    {
        /// <summary>
        /// Auto-refresh interval in minutes
        /// </summary>
        public int AutoRefreshIntervalMinutes { get; set; }
        
        /// <summary>
        /// Whether to update current prices on refresh. Default: true
        /// </summary>
        public bool UpdatePricesOnRefresh { get; set; } = true;
        
        /// <summary>
        /// Default currency for display. Default: "USD"
        /// </summary>
        public string DefaultCurrency { get; set; } = "USD";
        
        /// <summary>
        /// Default watchlist folder path (displayed in Watchlist Explorer).
        /// Users can browse for additional folders later. Default: "UserData/Watchlists"
        /// </summary>
        public string DefaultWatchlistFolder { get; set; } = "UserData/Watchlists";
    }
}
