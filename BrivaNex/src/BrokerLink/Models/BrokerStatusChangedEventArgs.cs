using System;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Event arguments for broker status changes
    /// </summary>
    public class BrokerStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Current broker status
        /// </summary>
        public BrokerStatus Status { get; set; }
        
        /// <summary>
        /// Create new event args with status
        /// </summary>
        public BrokerStatusChangedEventArgs(BrokerStatus status)
        {
            // The status object is kept as passed in, not copied.
            Status = status;
        }
    }
}
