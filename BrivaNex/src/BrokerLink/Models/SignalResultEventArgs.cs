using System;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Event arguments for signal result events
    /// </summary>
    public class SignalResultEventArgs : EventArgs
    {
        /// <summary>
        /// The signal that was sent
        /// </summary>
        public SignalData Signal { get; set; }
        
        /// <summary>
        /// Result of sending the signal
        /// </summary>
        public SignalResult Result { get; set; }
        
        /// <summary>
        /// Create new event args with signal and result
        /// </summary>
        public SignalResultEventArgs(SignalData signal, SignalResult result)
        {
            // Both are kept by reference, so handlers see the same signal and result objects the
            // sender holds.
            Signal = signal;
            Result = result;
        }
    }
}
