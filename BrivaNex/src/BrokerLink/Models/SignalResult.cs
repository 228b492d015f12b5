using System;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Result from sending a signal to a broker
    /// </summary>
    public class SignalResult
    {
        /// <summary>
        /// Whether the signal was sent successfully
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// Error message if failed
        /// </summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// Order ID from the broker (if successful)
        /// </summary>
        public string OrderId { get; set; }
        
        /// <summary>
        /// Timestamp of the result
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Additional broker-specific response data
        /// </summary>
        public string BrokerResponse { get; set; }
        
        /// <summary>
        /// Create a successful result
        /// </summary>
        public static SignalResult CreateSuccess(string orderId = null, string response = null)
        {
            // Both arguments are optional, so a success can carry a null OrderId. Timestamp is the
            // local time at which the result was created.
            return new SignalResult
            {
                Success = true,
                OrderId = orderId,
                BrokerResponse = response
            };
        }
        
        /// <summary>
        /// Create a failed result
        /// </summary>
        public static SignalResult CreateFailure(string errorMessage)
        {
            // A failure leaves OrderId and BrokerResponse null.
            return new SignalResult
            {
                Success = false,
                ErrorMessage = errorMessage
            };
        }
    }
}
