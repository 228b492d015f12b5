/*
 * Holds a saved alert: which indicator and method to run with which integer parameters, and the
 * symbol, quantity, direction and order type to trade. It also keeps a separate contract choice
 * for each of the four signal actions. Each new instance gets a fresh Id and local-time Created
 * and LastModified stamps, and LastRefreshed stays null until set.
 */
using System;
using System.Collections.Generic;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup.Models
{
    public class AlertDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string IndicatorName { get; set; }
        public string MethodName { get; set; }
        public Dictionary<string, int> Parameters { get; set; } = new();
        public SignalContractConfig BuyContract { get; set; } = new SignalContractConfig();
        public SignalContractConfig BuyExitContract { get; set; } = new SignalContractConfig();
        public SignalContractConfig SellContract { get; set; } = new SignalContractConfig();
        public SignalContractConfig SellExitContract { get; set; } = new SignalContractConfig();
        public string Symbol { get; set; }
        public int Quantity { get; set; }
        public TradeDirection Direction { get; set; }
        public OrderType OrderType { get; set; }
        public string ApiToken { get; set; }
        public int Compression { get; set; }
        public string DataSource { get; set; }
        public DateTime Created { get; set; } = DateTime.Now;
        public DateTime LastModified { get; set; } = DateTime.Now;
        public DateTime? LastRefreshed { get; set; } = null;
        public double LastKnownSQN { get; set; }
    }
}
