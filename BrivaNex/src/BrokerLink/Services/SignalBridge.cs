using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.BrokerLink.Models;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.BrokerLink.Services
{
    /// <summary>
    /// Bridges strategy signals to SignalRouter
    /// Converts StrategySignalEventArgs → SignalData
    /// Filters signals based on strategy configuration
    /// </summary>
    public class SignalBridge
    {
        private readonly ISignalRouter _signalRouter;
        private readonly ConcurrentDictionary<Guid, StrategyConfiguration> _strategyConfigs;
        
        public SignalBridge(ISignalRouter signalRouter)
        {
            _signalRouter = signalRouter ?? throw new ArgumentNullException(nameof(signalRouter));
            _strategyConfigs = new ConcurrentDictionary<Guid, StrategyConfiguration>();
        }

        /// <summary>
        /// Register a strategy configuration for signal bridging
        /// </summary>
        public void RegisterStrategy(StrategyConfiguration config)
        {
            // A second registration with the same Id replaces the first, so the latest settings
            // are used for later signals.
            if (config == null) throw new ArgumentNullException(nameof(config));
            
            _strategyConfigs[config.Id] = config;
            Console.WriteLine($"[StrategyBridge] Registered strategy: {config.Name} (ID: {config.Id})");
        }

        /// <summary>
        /// Check if a strategy is registered
        /// </summary>
        public bool IsStrategyRegistered(Guid strategyId)
        {
            return _strategyConfigs.ContainsKey(strategyId);
        }

        /// <summary>
        /// Get count of registered strategies
        /// </summary>
        public int GetRegisteredStrategyCount()
        {
            return _strategyConfigs.Count;
        }

        /// <summary>
        /// Unregister a strategy (stop filtering its signals)
        /// </summary>
        public void UnregisterStrategy(Guid strategyId)
        {
            // Removing an Id that was never registered does nothing and raises no error.
            _strategyConfigs.TryRemove(strategyId, out _);
        }
        
        /// <summary>
        /// Handle signal from StrategyRunner
        /// Call this when StrategyRunner emits a signal
        /// </summary>
        public async Task OnStrategySignalAsync(Guid strategyId, StrategySignalEventArgs args)
        {
            // Every failure here, including one thrown by the router, is swallowed so the strategy
            // runner that raised the signal keeps running. The caller gets no sign that a signal
            // was dropped.
            try
            {
                // Get strategy configuration
                if (!_strategyConfigs.TryGetValue(strategyId, out var config))
                {
                    // Strategy not registered for broker linking
                    return;
                }
                
                // Check if API trading is enabled for this strategy
                if (!config.APITradingEnabled)
                {
                    // API trading not enabled, skip
                    return;
                }
                
                // Convert StrategySignalEventArgs → SignalData
                var signalData = ConvertToSignalData(args, config);
                
                // Validate signal
                if (!signalData.IsValid())
                {
                    // Invalid signal data, skip
                    return;
                }
                
                // Route to SignalRouter
                var result = await _signalRouter.RouteSignalAsync(signalData, RoutingMode.ExclusiveActive);
                _ = result.Success;
            }
            catch (Exception)
            {
                // Don't crash StrategyRunner
            }
        }
        
        /// <summary>
        /// Convert StrategySignalEventArgs to SignalData
        /// </summary>
        private SignalData ConvertToSignalData(StrategySignalEventArgs args, StrategyConfiguration config)
        {
            // Values carried on the signal win, and the strategy's settings fill the gaps. A
            // quantity of zero or below counts as missing: a signal quantity of 0 with a
            // configured 5 sends 5.
            var signalData = new SignalData
            {
                // From signal
                Symbol = args.Symbol ?? config.Symbol,
                Action = args.Action,
                Quantity = args.Quantity > 0 ? args.Quantity : config.Quantity,
                OrderType = args.OrderType,
                StrategyName = args.StrategyName ?? config.Name,
                StrategySessionId = args.SessionId ?? config.SessionId.ToString(),
                Timestamp = args.Timestamp,
                BarNumber = args.BarNumber
            };
            
            // Set price based on order type
            if (args.Price > 0)
            {
                // One Price feeds one field. Limit and StopLimit take it as LimitPrice, Stop takes
                // it as StopPrice, and Market ignores it. A price of zero or below sets neither,
                // so an opening Limit or Stop signal then fails IsValid and is skipped.
                if (args.OrderType == OrderType.Limit || args.OrderType == OrderType.StopLimit)
                {
                    signalData.LimitPrice = args.Price;
                }
                
                if (args.OrderType == OrderType.Stop)
                {
                    signalData.StopPrice = args.Price;
                }
            }
            
            // Add strategy API configuration to custom parameters
            if (config.APIConfiguration != null)
            {
                // Consumers read these entries by these exact key strings, so renaming a key
                // changes what they receive.
                signalData.CustomParameters["APIConfiguration"] = config.APIConfiguration;
            }
            
            // Add complete instrument details from strategy signal
            signalData.CustomParameters["Exchange"] = args.Exchange ?? config.Exchange;
            // When both the signal and the configuration lack a value, the entry is still written
            // with a null value rather than left out.
            signalData.CustomParameters["Segment"] = args.Segment ?? config.Segment;
            signalData.CustomParameters["ContractType"] = args.ContractType ?? config.ContractType;
            signalData.CustomParameters["Contract"] = args.Contract ?? config.Contract;
            signalData.CustomParameters["Expiry"] = args.Expiry ?? config.Expiry;
            signalData.CustomParameters["OptionType"] = args.OptionType ?? config.OptionType;
            signalData.CustomParameters["ATM"] = args.ATM ?? config.ATM;
            
            return signalData;
        }
        
        /// <summary>
        /// Convert StrategyManagement.SignalType to BrokerLink.SignalAction
        /// </summary>
        public static SignalAction ConvertSignalTypeToAction(StrategyManagement.Models.SignalType signalType)
        {
            // Buy opens a long position. Sell closes only the long position. StopLoss and
            // TakeProfit both close every position.
            return signalType switch
            {
                StrategyManagement.Models.SignalType.Buy => SignalAction.BuyLong,
                StrategyManagement.Models.SignalType.Sell => SignalAction.ExitLong,
                StrategyManagement.Models.SignalType.StopLoss => SignalAction.ExitAll,
                StrategyManagement.Models.SignalType.TakeProfit => SignalAction.ExitAll,
                _ => SignalAction.BuyLong
            };
        }
    }
}
