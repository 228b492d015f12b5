using System.Collections.Generic;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Capabilities of a broker adapter
    /// </summary>
    public class BrokerCapabilities
    {
        /// <summary>
        /// List of supported exchanges
        /// </summary>
        public List<string> SupportedExchanges { get; set; } = new List<string>();
        
        /// <summary>
        /// List of supported order types
        /// </summary>
        public List<OrderType> SupportedOrderTypes { get; set; } = new List<OrderType>();
        
        /// <summary>
        /// Whether short selling is supported
        /// </summary>
        public bool SupportsShortSelling { get; set; }
        
        /// <summary>
        /// Whether options trading is supported
        /// </summary>
        public bool SupportsOptions { get; set; }
        
        /// <summary>
        /// Whether futures trading is supported
        /// </summary>
        public bool SupportsFutures { get; set; }
        
        /// <summary>
        /// Whether multi-leg orders are supported
        /// </summary>
        public bool SupportsMultiLegOrders { get; set; }
        
        /// <summary>
        /// Whether position query is supported
        /// </summary>
        public bool SupportsPositionQuery { get; set; }
        
        /// <summary>
        /// Maximum quantity per order
        /// </summary>
        public int MaxQuantityPerOrder { get; set; } = int.MaxValue;
        
        /// <summary>
        /// Additional broker-specific capabilities
        /// </summary>
        public Dictionary<string, object> ExtendedCapabilities { get; set; } = new Dictionary<string, object>();
    }
}
