using System;
using System.Collections.Generic;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Configuration for a broker connection
    /// </summary>
    public class BrokerConfig
    {
        /// <summary>
        /// Name of the broker adapter
        /// </summary>
        public string BrokerName { get; set; }
        
        /// <summary>
        /// API key for authentication
        /// </summary>
        public string ApiKey { get; set; }
        
        /// <summary>
        /// API secret for authentication
        /// </summary>
        public string ApiSecret { get; set; }
        
        /// <summary>
        /// API endpoint URL
        /// </summary>
        public string ApiEndpoint { get; set; }
        
        /// <summary>
        /// Timeout for API calls
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        
        /// <summary>
        /// Additional settings specific to the broker
        /// </summary>
        public Dictionary<string, string> AdditionalSettings { get; set; } = new Dictionary<string, string>();
        
        /// <summary>
        /// Whether to enable detailed logging
        /// </summary>
        public bool EnableLogging { get; set; } = true;
    }
}
