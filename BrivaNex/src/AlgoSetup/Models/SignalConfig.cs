/*
 * Holds everything needed to act on an armed live signal: the indicator, its ISignalMethod rule
 * and parameters, the instrument and order settings, and one SignalContractConfig per action.
 * GetContractForAction maps an action to its contract, and SignalContractConfig.Clone makes an
 * independent copy of a contract choice.
 */
using System;
using System.Collections.Generic;
using BrivaNex.AlgoSetup.Methods;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup.Models
{
    public class SignalConfig
    {
        public string ChartId { get; set; }
        public string IndicatorName { get; set; }
        public string MethodName { get; set; }
        public ISignalMethod Rule { get; set; }
        public Dictionary<string, int> AlgoSetupParameters { get; set; }

        // ── Contract Information ──────────────────────────────────────────────
        public SignalContractConfig BuyContract { get; set; } = new SignalContractConfig();
        public SignalContractConfig BuyExitContract { get; set; } = new SignalContractConfig();
        public SignalContractConfig SellContract { get; set; } = new SignalContractConfig();
        public SignalContractConfig SellExitContract { get; set; } = new SignalContractConfig();

        /// <summary>
        /// Any action outside the four listed falls back to BuyContract.
        /// </summary>
        public SignalContractConfig GetContractForAction(SignalAction action)
        {
            switch (action)
            {
                case SignalAction.BuyLong: return BuyContract;
                case SignalAction.ExitLong: return BuyExitContract;
                case SignalAction.SellShort: return SellContract;
                case SignalAction.ExitShort: return SellExitContract;
                default: return BuyContract;
            }
        }

        public string PrimaryPlot { get; set; } = "";
        public string SecondaryPlot { get; set; } = "";
        /// <summary>
        /// Both plots default to empty strings, so delta mode is on only when both hold non-empty
        /// names.
        /// </summary>
        public bool IsDeltaMode => !string.IsNullOrEmpty(PrimaryPlot) && !string.IsNullOrEmpty(SecondaryPlot);

        public string Symbol { get; set; }
        public int Quantity { get; set; }
        public TradeDirection Direction { get; set; }
        public BrivaNex.BrokerLink.Models.OrderType OrderType { get; set; }
        public string ApiToken { get; set; }
        /// <summary>
        /// Defaults to local time when the object is built.
        /// </summary>
        public DateTime ArmedAt { get; set; } = DateTime.Now;
        public Guid? SourceAlertId { get; set; }

        /// <summary>When true the primary is a price-overlay indicator (dots on the chart).</summary>
        public bool IsOverlay { get; set; }

        /// <summary>Candle compression in minutes.</summary>
        public int Compression { get; set; }

        /// <summary>Data source of the signal.</summary>
        public string DataSource { get; set; }
    }

    public class SignalContractConfig
    {
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// The defaults pick exchange NFO, segment OPT, the NEAR contract, WEEKLY expiry, option
        /// type CE and a Buy transaction, with ATM set to "0".
        /// </summary>
        public string Exchange { get; set; } = "NFO";
        public string Segment { get; set; } = "OPT";
        public string Contract { get; set; } = "NEAR";
        public string Expiry { get; set; } = "WEEKLY";
        public string OptionType { get; set; } = "CE";
        public string OptionTransaction { get; set; } = "Buy";
        public string ATM { get; set; } = "0";

        /// <summary>
        /// Every member is a string or a bool, so this member-wise copy shares nothing mutable with
        /// the source.
        /// </summary>
        public SignalContractConfig Clone()
        {
            return new SignalContractConfig
            {
                IsEnabled = IsEnabled,
                Exchange = Exchange,
                Segment = Segment,
                Contract = Contract,
                Expiry = Expiry,
                OptionType = OptionType,
                OptionTransaction = OptionTransaction,
                ATM = ATM
            };
        }
    }
}
