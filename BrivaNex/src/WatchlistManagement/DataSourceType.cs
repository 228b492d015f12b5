namespace BrivaNex.WatchlistManagement
{
    /// <summary>
    /// Data source types for symbol storage location
    /// </summary>
    public enum DataSourceType
    {
        /// <summary>
        /// 5-minute data stored in C:\STOCKDATA\5min\
        /// </summary>
        FiveMin,
        
        /// <summary>
        /// 30-minute data stored in C:\STOCKDATA\30min\
        /// </summary>
        ThirtyMin,
        
        /// <summary>
        /// End-of-Day data stored in C:\STOCKDATA\EOD\
        /// </summary>
        EndOfDay,
        
        /// <summary>
        /// Web-based 5-minute data streamed from TradeStation API
        /// </summary>
        Web5Min,
        
        /// <summary>
        /// Web-based 30-minute data streamed from TradeStation API
        /// </summary>
        Web30Min,
        
        /// <summary>
        /// Web-based End-of-Day data streamed from TradeStation API
        /// </summary>
        WebEOD
    }
}
