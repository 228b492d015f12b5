/*
 * A broker connection that is opened with a BrokerConfig, sends SignalData and returns a
 * SignalResult. It reports connection changes and sent signals through two events, and also
 * exposes status and capabilities on request.
 */
using System;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.BrokerLink.Interfaces
{
    /// <summary>
    /// Adapter that delivers trading signals to a single broker
    /// </summary>
    public interface ISignalAdapter
    {
        string BrokerName { get; }
        string Version { get; }
        string Description { get; }

        Task<bool> ConnectAsync(BrokerConfig config);
        Task DisconnectAsync();
        bool IsConnected { get; }

        Task<SignalResult> SendSignalAsync(SignalData signal);
        BrokerCapabilities GetCapabilities();
        BrokerStatus GetStatus();

        event EventHandler<BrokerStatusChangedEventArgs> StatusChanged;
        event EventHandler<SignalResultEventArgs> SignalSent;
    }
}
