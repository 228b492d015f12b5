using System;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Event arguments for strategy signal events
    /// </summary>
    public class StrategySignalEventArgs : EventArgs
    {
        /// <summary>
        /// Symbol to trade
        /// </summary>
        public string Symbol { get; set; }
        
        /// <summary>
        /// Name of the strategy
        /// </summary>
        public string StrategyName { get; set; }
        
        /// <summary>
        /// Session ID of the strategy instance
        /// </summary>
        public string SessionId { get; set; }
        
        /// <summary>
        /// Signal action (BuyLong/SellShort/ExitLong/ExitShort)
        /// </summary>
        public SignalAction Action { get; set; }
        
        /// <summary>
        /// Price for the signal
        /// </summary>
        public decimal Price { get; set; }
        
        /// <summary>
        /// Quantity to trade
        /// </summary>
        public int Quantity { get; set; }
        
        /// <summary>
        /// Timestamp when signal was generated
        /// </summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>
        /// Bar number when signal was generated
        /// </summary>
        public int BarNumber { get; set; }
        
        /// <summary>
        /// Order type (Market/Limit/Stop/StopLimit)
        /// </summary>
        public OrderType OrderType { get; set; }
        
        /// <summary>
        /// Exchange name (NSE, NFO, MCX, etc.)
        /// </summary>
        public string Exchange { get; set; }
        
        /// <summary>
        /// Segment (EQ for equity, FO for F&O)
        /// </summary>
        public string Segment { get; set; }
        
        /// <summary>
        /// Contract type (FUTURES or OPTIONS)
        /// </summary>
        public string ContractType { get; set; }
        
        /// <summary>
        /// Contract month (NEAR/NEXT/FAR) for futures
        /// </summary>
        public string Contract { get; set; }
        
        /// <summary>
        /// Expiry type (WEEKLY or MONTHLY) for options
        /// </summary>
        public string Expiry { get; set; }
        
        /// <summary>
        /// Option type (CE or PE) for options
        /// </summary>
        public string OptionType { get; set; }
        
        /// <summary>
        /// ATM pattern (ATM, ATM+1, ATM-1, etc.) for options
        /// </summary>
        public string ATM { get; set; }
    }
}
