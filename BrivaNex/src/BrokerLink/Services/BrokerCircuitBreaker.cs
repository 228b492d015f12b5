/*
 * Counts consecutive broker failures and, once the count reaches the threshold, records an open
 * time that makes IsOpen report true until the reset timeout has passed. RecordFailure opens the
 * circuit, and RecordSuccess or Reset close it. Reading IsOpen after the timeout also closes it
 * and zeroes the count; no timer is involved. All mutable state is read and written under one
 * lock.
 */
using System;

namespace BrivaNex.BrokerLink.Services
{
    /// <summary>
    /// Circuit breaker pattern for broker connections - tracks consecutive failures and prevents cascading retries
    /// </summary>
    public class BrokerCircuitBreaker
    {
        private readonly string _brokerName;
        private readonly int _failureThreshold;
        private readonly TimeSpan _resetTimeout;
        private readonly object _lockObject = new object();

        private int _failureCount;
        /// <summary>
        /// Null while the circuit is closed; otherwise the local time at which it opened.
        /// </summary>
        private DateTime? _circuitOpenTime;

        public BrokerCircuitBreaker(string brokerName, int failureThreshold = 5, int resetTimeoutMinutes = 5)
        {
            _brokerName = brokerName;
            _failureThreshold = failureThreshold;
            _resetTimeout = TimeSpan.FromMinutes(resetTimeoutMinutes);
        }

        public bool IsOpen
        {
            get
            {
                lock (_lockObject)
                {
                    if (!_circuitOpenTime.HasValue)
                        return false;

                    // Check if reset timeout has elapsed
                    if (DateTime.Now - _circuitOpenTime.Value >= _resetTimeout)
                    {
                        // Reset circuit
                        _circuitOpenTime = null;
                        // Zeroing the count means a reopened circuit needs a full threshold of new
                        // failures. For example, with a 5 minute timeout and an open time of
                        // 10:00, the first read at 10:05 or later closes it.
                        _failureCount = 0;
                        return false;
                    }

                    return true;
                }
            }
        }

        public int FailureCount
        {
            get
            {
                lock (_lockObject)
                {
                    return _failureCount;
                }
            }
        }

        public TimeSpan? TimeUntilReset
        {
            get
            {
                lock (_lockObject)
                {
                    if (!_circuitOpenTime.HasValue)
                        return null;

                    var elapsed = DateTime.Now - _circuitOpenTime.Value;
                    var remaining = _resetTimeout - elapsed;
                    // Clamped at zero, so a read after the timeout but before IsOpen has cleared
                    // the state yields zero rather than a negative span.
                    return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
                }
            }
        }

        public void RecordSuccess()
        {
            lock (_lockObject)
            {
                // Reset on success
                _failureCount = 0;
                _circuitOpenTime = null;
            }
        }

        public void RecordFailure()
        {
            lock (_lockObject)
            {
                _failureCount++;

                // Opens only on the transition. While already open, further failures raise the
                // count but leave the open time, and so the reset moment, unchanged. With the
                // default threshold of 5, the fifth consecutive failure opens it.
                if (_failureCount >= _failureThreshold && !_circuitOpenTime.HasValue)
                {
                    // Open circuit
                    _circuitOpenTime = DateTime.Now;
                    System.Console.WriteLine($"[CircuitBreaker] {_brokerName} - Circuit will reset at {DateTime.Now.Add(_resetTimeout):HH:mm:ss}");
                }
            }
        }

        public void Reset()
        {
            lock (_lockObject)
            {
                _failureCount = 0;
                _circuitOpenTime = null;
            }
        }

        public string GetStatus()
        {
            lock (_lockObject)
            {
                if (_circuitOpenTime.HasValue)
                {
                    // TimeUntilReset takes the same lock again, which Monitor allows on the same
                    // thread. This path does not clear an expired circuit, so it can report 0.0
                    // minutes until IsOpen is read.
                    var remaining = TimeUntilReset;
                    return $"OPEN (resets in {remaining?.TotalMinutes:F1} minutes)";
                }
                
                return _failureCount > 0 
                    ? $"CLOSED (failures: {_failureCount}/{_failureThreshold})" 
                    : "CLOSED (healthy)";
            }
        }
    }
}
