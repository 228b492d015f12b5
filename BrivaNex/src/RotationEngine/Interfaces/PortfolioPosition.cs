using System;

namespace BrivaNex.RotationEngine.Interfaces
{
    /// <summary>
    /// Represents a position in the portfolio
    /// </summary>
    public class PortfolioPosition
    {
        /// <summary>
        /// Symbol of the position
        /// </summary>
        public string Symbol { get; set; }
        
        /// <summary>
        /// Number of shares held
        /// </summary>
        public int Shares { get; set; }
        
        /// <summary>
        /// Average entry price
        /// </summary>
        public double EntryPrice { get; set; }
        
        /// <summary>
        /// Entry date
        /// </summary>
        public DateTime EntryDate { get; set; }
    }
}
