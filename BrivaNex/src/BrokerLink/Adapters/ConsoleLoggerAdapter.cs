/*
 * Stands in for a broker: it accepts each signal that passes the base class checks and answers
 * with a success result without forwarding it anywhere; any console output comes from the base
 * class logging, which prints only when Config.EnableLogging is set.
 */
using System;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Adapters;

namespace BrivaNex.BrokerLink.Adapters
{
    /// <summary>
    /// Accepts signals without forwarding them, for testing and debugging
    /// </summary>
    public class ConsoleLoggerAdapter : BrokerAdapterBase
    {
        public override string BrokerName => "ConsoleLogger";
        
        public override string Version => "1.0.0";
        
        public override string Description => "Logs signals to console for testing and debugging";

        protected override Task<bool> ConnectImplementationAsync(BrokerConfig config)
        {
            // Console logger is always "connected"
            return Task.FromResult(true);
        }

        protected override Task DisconnectImplementationAsync()
        {
            // Nothing to disconnect
            return Task.CompletedTask;
        }

        /// <summary>
        /// The order id is CONSOLE_ plus the first 8 characters of SignalId, e.g. an id beginning
        /// 3f2a9c1d gives CONSOLE_3f2a9c1d; an id shorter than 8 characters makes Substring throw,
        /// and SendSignalAsync in the base turns that into a failure result.
        /// </summary>
        protected override Task<SignalResult> SendSignalImplementationAsync(SignalData signal)
        {
            // Always return success
            return Task.FromResult(SignalResult.CreateSuccess(
                orderId: $"CONSOLE_{signal.SignalId.Substring(0, 8)}",
                response: "Signal logged to console"
            ));
        }

        /// <summary>
        /// Advertises every order type, "ALL" exchanges and no quantity cap; SendSignalAsync in the
        /// base does not consult these values.
        /// </summary>
        public override BrokerCapabilities GetCapabilities()
        {
            return new BrokerCapabilities
            {
                SupportedExchanges = new System.Collections.Generic.List<string> { "ALL" },
                SupportedOrderTypes = new System.Collections.Generic.List<OrderType> 
                { 
                    OrderType.Market, 
                    OrderType.Limit, 
                    OrderType.Stop, 
                    OrderType.StopLimit 
                },
                SupportsShortSelling = true,
                SupportsOptions = true,
                SupportsFutures = true,
                SupportsMultiLegOrders = true,
                SupportsPositionQuery = false,
                MaxQuantityPerOrder = int.MaxValue
            };
        }
    }
}
