using System;
using System.Collections.Generic;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Standard signal format for broker communication
    /// </summary>
    public class SignalData
    {
        /// <summary>
        /// Symbol to trade
        /// </summary>
        public string Symbol { get; set; }
        
        /// <summary>
        /// Signal action (BuyLong/SellShort/ExitLong/ExitShort)
        /// </summary>
        public SignalAction Action { get; set; }
        
        /// <summary>
        /// Quantity to trade
        /// </summary>
        public int Quantity { get; set; }
        
        /// <summary>
        /// Order type (Market/Limit/Stop/StopLimit)
        /// </summary>
        public OrderType OrderType { get; set; }
        
        /// <summary>
        /// Limit price (for Limit and StopLimit orders)
        /// </summary>
        public decimal? LimitPrice { get; set; }
        
        /// <summary>
        /// Stop price (for Stop and StopLimit orders)
        /// </summary>
        public decimal? StopPrice { get; set; }
        
        /// <summary>
        /// Name of the strategy sending the signal
        /// </summary>
        public string StrategyName { get; set; }
        
        /// <summary>
        /// Session ID of the strategy instance
        /// </summary>
        public string StrategySessionId { get; set; }
        
        /// <summary>
        /// Timestamp when signal was generated
        /// </summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>
        /// Bar number when signal was generated
        /// </summary>
        public int BarNumber { get; set; }
        
        /// <summary>
        /// Additional custom parameters
        /// </summary>
        public Dictionary<string, object> CustomParameters { get; set; } = new Dictionary<string, object>();
        
        /// <summary>
        /// Unique signal identifier for tracking
        /// </summary>
        public string SignalId { get; set; } = Guid.NewGuid().ToString();
        
        /// <summary>
        /// Validate signal data
        /// </summary>
        public bool IsValid()
        {
            // Every action needs a symbol and a quantity of at least 1. A quantity of 0 is
            // rejected.
            if (string.IsNullOrWhiteSpace(Symbol)) return false;
            if (Quantity <= 0) return false;
            
            // Action-specific validation
            if (Action == SignalAction.BuyLong || Action == SignalAction.SellShort)
            {
                // Opening positions - validate order type parameters
                if (OrderType == OrderType.Limit && !LimitPrice.HasValue) return false;
                // Only opening actions (BuyLong, SellShort) need prices. Exit actions pass with
                // any order type even when no price is set. Market orders never need one.
                if (OrderType == OrderType.Stop && !StopPrice.HasValue) return false;
                // StopLimit needs both prices. A signal that carries only LimitPrice is rejected.
                if (OrderType == OrderType.StopLimit && (!LimitPrice.HasValue || !StopPrice.HasValue)) return false;
            }
            
            return true;
        }
    }
}
