using System;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Represents current open positions for a watchlist
    /// </summary>
    public class CurrentPosition
    {
        /// <summary>
        /// Date when this stock was first entered (not last rebalance date)
        /// </summary>
        public DateTime EntryDate { get; set; }
        
        /// <summary>
        /// Name of the watchlist this stock belongs to
        /// </summary>
        public string WatchlistName { get; set; } = string.Empty;
        
        /// <summary>
        /// Stock symbol
        /// </summary>
        public string Symbol { get; set; } = string.Empty;
        
        /// <summary>
        /// Price when position was first entered
        /// </summary>
        public double EntryPrice { get; set; }
        
        /// <summary>
        /// Current market price (updated with LTP)
        /// </summary>
        public double CurrentPrice { get; set; }
        
        /// <summary>
        /// Number of shares held (calculated on first entry, preserved thereafter)
        /// </summary>
        public int Shares { get; set; }
        
        /// <summary>
        /// Current position value (Current Price × Shares)
        /// </summary>
        public double MarketValue => CurrentPrice * Shares;
        
        /// <summary>
        /// Unrealized profit/loss in amount
        /// </summary>
        public double UnrealizedPnL => (CurrentPrice - EntryPrice) * Shares;
        
        /// <summary>
        /// Unrealized profit/loss as percentage
        /// </summary>
        public double UnrealizedPnLPct => 
            EntryPrice != 0 ? ((CurrentPrice - EntryPrice) / EntryPrice) * 100 : 0;
        
        /// <summary>
        /// Days since EntryDate (actual holding period, not days since last rebalance)
        /// </summary>
        public int DaysHeld => (DateTime.Today - EntryDate.Date).Days;
    }
}
