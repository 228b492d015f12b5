/*
 * Keeps a registry of broker adapters keyed by broker name. It is filled by loading adapter types
 * from DLLs in a folder under the application base directory, or by direct registration. One
 * adapter can be marked active. A signal goes either to that adapter alone, reconnecting it first
 * when the signal carries a token, or concurrently to every connected adapter, with the outcomes
 * summarised into one result. InitializeAsync runs discovery, and ShutdownAsync disconnects
 * everything and empties the registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.BrokerLink.Services
{
    public class SignalRouter : ISignalRouter
    {
        /// <summary>
        /// A concurrent map so that registration and lookups can run from several threads; the
        /// active adapter reference has its own lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, ISignalAdapter> _adapters;
        private readonly string _brokersFolder;
        private ISignalAdapter? _activeAdapter;
        private readonly object _activeLock = new object();

        public SignalRouter(string brokersFolder = "Brokers")
        {
            _adapters = new ConcurrentDictionary<string, ISignalAdapter>();
            _brokersFolder = brokersFolder;
        }

        public void DiscoverAdapters()
        {
            try
            {
                var basePath = AppDomain.CurrentDomain.BaseDirectory;
                var brokersPath = Path.Combine(basePath, _brokersFolder);

                // A missing folder is created and discovery ends with nothing loaded.
                if (!Directory.Exists(brokersPath))
                {
                    Directory.CreateDirectory(brokersPath);
                    return;
                }

                var dllFiles = Directory.GetFiles(brokersPath, "*.dll", SearchOption.TopDirectoryOnly);

                foreach (var dllFile in dllFiles)
                {
                    try
                    {
                        var assembly = Assembly.LoadFrom(dllFile);
                        // Each concrete type implementing ISignalAdapter is created through its
                        // parameterless constructor. A DLL whose types cannot be loaded or
                        // constructed is logged and skipped without stopping the others.
                        var adapterTypes = assembly.GetTypes()
                            .Where(t => typeof(ISignalAdapter).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

                        foreach (var adapterType in adapterTypes)
                        {
                            var adapter = (ISignalAdapter)Activator.CreateInstance(adapterType)!;
                            RegisterAdapter(adapter);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[SignalRouter] Failed to load adapter from {Path.GetFileName(dllFile)}: {ex.Message}");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void RegisterAdapter(ISignalAdapter adapter)
        {
            if (adapter == null)
                throw new ArgumentNullException(nameof(adapter));

            // TryAdd keeps the first adapter registered under a broker name; a later adapter with
            // the same name is ignored without error.
            _adapters.TryAdd(adapter.BrokerName, adapter);
        }

        public List<string> GetAvailableBrokers()
        {
            // Sorted, so the list does not depend on registration order.
            return _adapters.Keys.OrderBy(k => k).ToList();
        }

        public ISignalAdapter? GetAdapter(string brokerName)
        {
            _adapters.TryGetValue(brokerName, out var adapter);
            return adapter;
        }

        public void SetActiveAdapter(string brokerName)
        {
            lock (_activeLock)
            {
                // Only registered names are accepted. An unknown name throws and leaves the
                // current active adapter in place.
                if (_adapters.TryGetValue(brokerName, out var adapter))
                {
                    _activeAdapter = adapter;
                }
                else
                {
                    throw new ArgumentException($"Broker {brokerName} not found", nameof(brokerName));
                }
            }
        }

        public string? GetActiveBrokerName()
        {
            lock (_activeLock)
            {
                return _activeAdapter?.BrokerName;
            }
        }

        public async Task<SignalResult> RouteSignalAsync(
            SignalData signal,
            RoutingMode mode = RoutingMode.ExclusiveActive)
        {
            if (signal == null)
                throw new ArgumentNullException(nameof(signal));

            return mode switch
            {
                RoutingMode.ExclusiveActive => await RouteToActiveAsync(signal),
                RoutingMode.BroadcastAll => await RouteToBroadcastAsync(signal),
                RoutingMode.Conditional => throw new NotImplementedException("Conditional routing not yet implemented"),
                _ => SignalResult.CreateFailure($"Unknown routing mode: {mode}")
            };
        }

        private async Task<SignalResult> RouteToActiveAsync(SignalData signal)
        {
            ISignalAdapter? adapter;
            lock (_activeLock)
            {
                // The reference is copied under the lock and used outside it. The connect and send
                // awaits cannot run inside a lock statement, and SetActiveAdapter may replace the
                // field meanwhile.
                adapter = _activeAdapter;
            }

            if (adapter == null)
            {
                return SignalResult.CreateFailure("No active broker configured");
            }

            if (!adapter.IsConnected)
            {
                
                // Attempt auto-reconnection with stored API token
                string? apiToken = null;
                // The token comes only from an APITradingConfiguration stored under the
                // APIConfiguration key of the signal's custom parameters. Any other value there
                // counts as no token.
                if (signal.CustomParameters.TryGetValue("APIConfiguration", out var apiConfigObj) &&
                    apiConfigObj is APITradingConfiguration apiConfig)
                {
                    apiToken = apiConfig.ApiToken;
                }

                if (!string.IsNullOrWhiteSpace(apiToken))
                {
                    // The signal's API token is passed as the broker key for the reconnect.
                    var brokerConfig = new BrokerConfig
                    {
                        BrokerName = adapter.BrokerName,
                        ApiKey = apiToken,
                        EnableLogging = true
                    };

                    var reconnected = await adapter.ConnectAsync(brokerConfig);
                    if (!reconnected)
                    {
                        return SignalResult.CreateFailure($"Broker {adapter.BrokerName} auto-reconnect failed");
                    }
                }
                else
                {
                    return SignalResult.CreateFailure($"Broker {adapter.BrokerName} is not connected and no API token available for reconnect");
                }
            }

            // Reached when the adapter was already connected or the reconnect succeeded.
            return await adapter.SendSignalAsync(signal);
        }

        private async Task<SignalResult> RouteToBroadcastAsync(SignalData signal)
        {
            // Adapters that are not connected are skipped here rather than reconnected, unlike on
            // the exclusive path.
            var connectedAdapters = _adapters.Values.Where(a => a.IsConnected).ToList();

            if (connectedAdapters.Count == 0)
            {
                return SignalResult.CreateFailure("No connected brokers available");
            }

            var tasks = connectedAdapters.Select(adapter => adapter.SendSignalAsync(signal)).ToList();
            // Sends run concurrently. If any SendSignalAsync throws, awaiting WhenAll rethrows
            // that exception instead of counting it as a failure.
            var results = await Task.WhenAll(tasks);

            var successCount = results.Count(r => r.Success);
            var failureCount = results.Length - successCount;

            if (successCount == results.Length)
            {
                return SignalResult.CreateSuccess(null, $"Broadcast to {successCount} brokers successful");
            }
            else if (successCount > 0)
            {
                // A partial outcome still counts as success. For example, 3 connected brokers with
                // 2 successes give "Partial success: 2 succeeded, 1 failed".
                return SignalResult.CreateSuccess(null, $"Partial success: {successCount} succeeded, {failureCount} failed");
            }
            else
            {
                return SignalResult.CreateFailure($"All {failureCount} brokers failed");
            }
        }

        public async Task InitializeAsync()
        {
            DiscoverAdapters();
            await Task.CompletedTask;
        }

        public async Task ShutdownAsync()
        {
            var disconnectTasks = _adapters.Values.Where(a => a.IsConnected).Select(a => a.DisconnectAsync());
            await Task.WhenAll(disconnectTasks);
            // After clearing, adapters must be discovered or registered again, and an active
            // broker set again, before further routing.
            _adapters.Clear();
            lock (_activeLock)
            {
                _activeAdapter = null;
            }
        }
    }
}
