/*
 * Builds one dependency-injection container for the application and exposes it statically.
 * Initialize registers every service as a singleton and builds the provider. GetService resolves
 * from that provider, and Dispose tears it down. Initialize must run before any GetService call,
 * because the provider field stays null until then. The signal router is assembled inside a
 * factory, so its adapters are registered and discovered only when the router, or the SignalBridge
 * that depends on it, is first resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using BrivaNex.BrokerLink.Adapters;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.BrokerLink.Services;
using BrivaNex.Interfaces;
using BrivaNex.Services;
using System;

namespace BrivaNex
{
    public static class ServiceLocator
    {
        /// <summary>
        /// Null until Initialize runs. GetService dereferences it with the null-forgiving operator,
        /// so an earlier call fails with a NullReferenceException.
        /// </summary>
        private static ServiceProvider? _serviceProvider;

        public static void Initialize()
        {
            var services = new ServiceCollection();

            // Register interfaces with their implementations
            services.AddSingleton<IMarketDataLoader, MarketDataLoaderWrapper>();
            services.AddSingleton<IDataSourceManager, DataSourceManagerWrapper>();
            services.AddSingleton<IDataPathHelper, DataPathHelperWrapper>();
            services.AddSingleton<IDataService, DataService>();
            services.AddSingleton<IEventAggregator, EventAggregator>();
            
            // Register BrokerLink services
            services.AddSingleton<ISignalRouter>(provider =>
            {
                // This runs once, on first resolution. Adapters are registered before discovery so
                // that the active-adapter choice below sees the full list.
                var router = new SignalRouter("Brokers");
                
                // Register built-in adapters
                router.RegisterAdapter(new ConsoleLoggerAdapter());
                router.RegisterAdapter(new FileWriterAdapter());
                
                // Try to register VelnoVex adapter
                try
                {
                    // Any exception from constructing or registering this adapter is swallowed, so
                    // the router is still returned with the remaining adapters.
                    router.RegisterAdapter(new VelnoVexAdapter());
                }
                catch (Exception)
                {
                    // Adapter registration failure is ignored
                }
                
                // Discover any external adapters
                router.DiscoverAdapters();
                
                // Set ConsoleLogger as default active adapter
                if (router.GetAvailableBrokers().Contains("ConsoleLogger"))
                {
                    // This is set only when the name appears in GetAvailableBrokers, so a router
                    // without that adapter is returned with no active adapter chosen here.
                    router.SetActiveAdapter("ConsoleLogger");
                }
                
                return router;
            });
            
            services.AddSingleton<SignalBridge>(provider =>
            {
                // Resolves the same singleton router, so the bridge and direct ISignalRouter
                // consumers share one adapter set.
                var router = provider.GetRequiredService<ISignalRouter>();
                return new SignalBridge(router);
            });
            
            // Register SignalMonitorManager
            services.AddSingleton<AlgoSetup.SignalMonitorManager>(AlgoSetup.SignalMonitorManager.Instance);

            _serviceProvider = services.BuildServiceProvider();
            
            InitializeBrokerLinkIntegration();
        }
        
        private static void InitializeBrokerLinkIntegration()
        {
        }
        
        public static T GetService<T>() where T : notnull
        {
            return _serviceProvider!.GetRequiredService<T>();
        }
        
        public static void Dispose()
        {
            // The provider disposes the singletons it created, but not the SignalMonitorManager
            // instance that was handed to it ready-made.
            _serviceProvider?.Dispose();
        }
    }
}
