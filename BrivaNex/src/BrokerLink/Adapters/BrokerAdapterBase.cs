using System;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.BrokerLink.Adapters
{
    /// <summary>
    /// Base class for all broker adapters
    /// Provides common functionality and status tracking
    /// </summary>
    public abstract class BrokerAdapterBase : ISignalAdapter
    {
        /// <summary>
        /// Name of the broker (must be implemented by derived classes)
        /// </summary>
        public abstract string BrokerName { get; }
        
        /// <summary>
        /// Version of the broker adapter (must be implemented by derived classes)
        /// </summary>
        public abstract string Version { get; }
        
        /// <summary>
        /// Description of the broker adapter (must be implemented by derived classes)
        /// </summary>
        public abstract string Description { get; }
        
        /// <summary>
        /// Whether the adapter is currently connected
        /// </summary>
        public bool IsConnected { get; protected set; }
        
        /// <summary>
        /// Configuration for the broker connection
        /// </summary>
        protected BrokerConfig Config { get; private set; }
        
        private int _successfulSignals;
        private int _failedSignals;
        
        /// <summary>
        /// Event fired when the broker status changes
        /// </summary>
        public event EventHandler<BrokerStatusChangedEventArgs> StatusChanged;
        
        /// <summary>
        /// Event fired when a signal has been sent and result received
        /// </summary>
        public event EventHandler<SignalResultEventArgs> SignalSent;
        
        /// <summary>
        /// Connect to the broker (calls derived class implementation)
        /// </summary>
        public async Task<bool> ConnectAsync(BrokerConfig config)
        {
            // The config is stored before connecting so that log calls made during the attempt
            // already follow its EnableLogging flag. It stays stored even when the attempt fails.
            // While Config is null, nothing is logged.
            Config = config;
            
            try
            {
                LogInfo($"Connecting to {BrokerName}...");
                
                // Call derived class implementation
                var result = await ConnectImplementationAsync(config);
                
                // A false return from the derived class means not connected, and the connection
                // state always follows that value.
                IsConnected = result;
                
                if (result)
                {
                    LogInfo($"Connected to {BrokerName} successfully");
                }
                else
                {
                    LogError($"Failed to connect to {BrokerName}");
                }
                
                // The status event fires after both a successful and a failed attempt, so
                // listeners see every outcome.
                OnStatusChanged(new BrokerStatusChangedEventArgs(GetStatus()));
                
                return result;
            }
            catch (Exception ex)
            {
                LogError($"Connection failed: {ex.Message}");
                // An exception from the derived class is turned into a false result plus a
                // Disconnected status event. It is never rethrown to the caller.
                IsConnected = false;
                OnStatusChanged(new BrokerStatusChangedEventArgs(GetStatus()));
                return false;
            }
        }
        
        /// <summary>
        /// Disconnect from the broker (calls derived class implementation)
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                LogInfo($"Disconnecting from {BrokerName}...");
                
                await DisconnectImplementationAsync();
                
                // Reached only if the derived class finished without throwing. If it throws,
                // IsConnected keeps its previous value and no status event is raised.
                IsConnected = false;
                LogInfo($"Disconnected from {BrokerName}");
                
                OnStatusChanged(new BrokerStatusChangedEventArgs(GetStatus()));
            }
            catch (Exception ex)
            {
                LogError($"Disconnect failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Send signal to broker (calls derived class implementation)
        /// </summary>
        public async Task<SignalResult> SendSignalAsync(SignalData signal)
        {
            try
            {
                // Invalid signals never reach LogSignal or the derived class, but SignalSent still
                // fires so listeners see the rejection.
                if (!signal.IsValid())
                {
                    var invalidResult = SignalResult.CreateFailure("Invalid signal data");
                    OnSignalSent(new SignalResultEventArgs(signal, invalidResult));
                    return invalidResult;
                }
                
                // Logging happens before sending, so a signal is logged even if the send then
                // fails.
                LogSignal(signal);
                
                // Call derived class implementation
                var result = await SendSignalImplementationAsync(signal);
                
                // Update status
                var status = GetStatus();
                if (result.Success)
                {
                    _successfulSignals++;
                    LogInfo($"Signal {signal.SignalId} sent successfully");
                }
                else
                {
                    _failedSignals++;
                    LogError($"Signal {signal.SignalId} failed: {result.ErrorMessage}");
                }
                
                // SignalSent fires on every path, whether the result is valid or invalid,
                // successful or failed, or an exception, and it always fires before the result is
                // returned.
                OnSignalSent(new SignalResultEventArgs(signal, result));
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from the derived class become a failed result. The caller never sees
                // them thrown.
                var errorResult = SignalResult.CreateFailure($"Exception: {ex.Message}");
                OnSignalSent(new SignalResultEventArgs(signal, errorResult));
                LogError($"Signal {signal.SignalId} exception: {ex.Message}");
                return errorResult;
            }
        }
        
        /// <summary>
        /// Get broker capabilities (default implementation, can be overridden)
        /// </summary>
        public virtual BrokerCapabilities GetCapabilities()
        {
            // The default reports empty exchange and order-type lists, every capability off, and
            // no quantity limit.
            return new BrokerCapabilities();
        }
        
        /// <summary>
        /// Get current broker status (default implementation, can be overridden)
        /// </summary>
        public virtual BrokerStatus GetStatus()
        {
            // Each call builds a new object whose LastUpdate is the moment of the call, and its
            // signal counts reflect the signals sent so far.
            return new BrokerStatus
            {
                BrokerName = BrokerName,
                SuccessfulSignals = _successfulSignals,
                FailedSignals = _failedSignals,
                Status = IsConnected ? ConnectionStatus.Connected : ConnectionStatus.Disconnected,
                StatusMessage = IsConnected ? "Connected" : "Disconnected"
            };
        }
        
        /// <summary>
        /// Fire status changed event
        /// </summary>
        protected virtual void OnStatusChanged(BrokerStatusChangedEventArgs args)
        {
            StatusChanged?.Invoke(this, args);
        }
        
        /// <summary>
        /// Fire signal sent event
        /// </summary>
        protected virtual void OnSignalSent(SignalResultEventArgs args)
        {
            SignalSent?.Invoke(this, args);
        }
        
        /// <summary>
        /// Log signal for auditing (can be overridden for custom logging)
        /// </summary>
        protected virtual void LogSignal(SignalData signal)
        {
        }
        
        /// <summary>
        /// Log informational message
        /// </summary>
        protected virtual void LogInfo(string message)
        {
            // Logging stays off when no config has been stored yet and when EnableLogging is
            // false.
            if (Config?.EnableLogging ?? false)
            {
                Console.WriteLine($"[{BrokerName}] {message}");
            }
        }
        
        /// <summary>
        /// Log error message
        /// </summary>
        protected virtual void LogError(string message)
        {
            if (Config?.EnableLogging ?? false)
            {
                Console.WriteLine($"[{BrokerName}] ✗ ERROR: {message}");
            }
        }

        // Abstract methods that must be implemented by derived classes

        /// <summary>
        /// Connect to broker (must be implemented by derived classes)
        /// </summary>
        protected abstract Task<bool> ConnectImplementationAsync(BrokerConfig config);

        /// <summary>
        /// Disconnect from broker (must be implemented by derived classes)
        /// </summary>
        protected abstract Task DisconnectImplementationAsync();

        /// <summary>
        /// Send signal to broker (must be implemented by derived classes)
        /// </summary>
        protected abstract Task<SignalResult> SendSignalImplementationAsync(SignalData signal);
    }
}
