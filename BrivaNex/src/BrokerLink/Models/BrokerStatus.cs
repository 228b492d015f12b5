using System;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Status information for a broker adapter
    /// </summary>
    public class BrokerStatus
    {
        /// <summary>
        /// Name of the broker
        /// </summary>
        public string BrokerName { get; set; }
        
        /// <summary>
        /// Current connection status
        /// </summary>
        public ConnectionStatus Status { get; set; }
        
        /// <summary>
        /// Last status update timestamp
        /// </summary>
        public DateTime LastUpdate { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Human-readable status message
        /// </summary>
        public string StatusMessage { get; set; }
        
        /// <summary>
        /// Number of signals sent successfully
        /// </summary>
        public int SuccessfulSignals { get; set; }
        
        /// <summary>
        /// Number of signals that failed
        /// </summary>
        public int FailedSignals { get; set; }
    }
}
