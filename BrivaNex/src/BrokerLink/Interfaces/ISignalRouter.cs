/*
 * Holds signal adapters that are found by discovery or registered directly and looked up by broker
 * name. It routes each signal by a routing mode that defaults to ExclusiveActive, and
 * InitializeAsync and ShutdownAsync bracket its use.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.BrokerLink.Interfaces
{
    /// <summary>
    /// Routes trading signals to the registered broker adapters
    /// </summary>
    public interface ISignalRouter
    {
        void DiscoverAdapters();
        void RegisterAdapter(ISignalAdapter adapter);
        List<string> GetAvailableBrokers();
        ISignalAdapter GetAdapter(string brokerName);
        void SetActiveAdapter(string brokerName);
        string GetActiveBrokerName();
        Task<SignalResult> RouteSignalAsync(SignalData signal, RoutingMode mode = RoutingMode.ExclusiveActive);
        Task InitializeAsync();
        Task ShutdownAsync();
    }
}
