using System;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// API trading configuration for a strategy
    /// </summary>
    public class APITradingConfiguration
    {
        /// <summary>
        /// Target broker for API trading
        /// </summary>
        public string TargetBroker { get; set; } = "VelnoVex";

        /// <summary>
        /// API authentication token
        /// </summary>
        public string ApiToken { get; set; } = "";

        /// <summary>
        /// Default quantity for orders
        /// </summary>
        public int DefaultQuantity { get; set; } = 1;

        /// <summary>
        /// Configuration for BUY signal
        /// </summary>
        public SignalConfiguration BuySignal { get; set; } = new SignalConfiguration { CallTypeOverride = "BUY" };

        /// <summary>
        /// Configuration for SELL signal
        /// </summary>
        public SignalConfiguration SellSignal { get; set; } = new SignalConfiguration { CallTypeOverride = "SELL" };

        /// <summary>
        /// Configuration for BUYEXIT signal
        /// </summary>
        public SignalConfiguration BuyExitSignal { get; set; } = new SignalConfiguration { CallTypeOverride = "SELL" };

        /// <summary>
        /// Configuration for SELLEXIT signal
        /// </summary>
        public SignalConfiguration SellExitSignal { get; set; } = new SignalConfiguration { CallTypeOverride = "BUY" };

        /// <summary>
        /// Get configuration for a specific signal type
        /// </summary>
        public SignalConfiguration GetSignalConfig(string signalType)
        {
            // Matching ignores case, so "buyexit" finds BuyExitSignal. A null or unknown name
            // returns null rather than throwing, so callers must check the result.
            return signalType?.ToUpper() switch
            {
                "BUY" => BuySignal,
                "SELL" => SellSignal,
                "BUYEXIT" => BuyExitSignal,
                "SELLEXIT" => SellExitSignal,
                _ => null
            };
        }

        /// <summary>
        /// Validate entire API trading configuration
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            // The checks run in a fixed order and stop at the first failure. A freshly constructed
            // instance fails with "API Token is required" before its empty symbols are ever looked
            // at.
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(ApiToken))
            {
                errorMessage = "API Token is required";
                return false;
            }

            if (DefaultQuantity <= 0)
            {
                errorMessage = "Default Quantity must be greater than 0";
                return false;
            }

            // Validate each signal configuration
            if (!BuySignal.IsValid(out string buyError))
            {
                // The prefix names the signal whose instrument failed, for example "BUY Signal:
                // Symbol is required".
                errorMessage = $"BUY Signal: {buyError}";
                return false;
            }

            if (!SellSignal.IsValid(out string sellError))
            {
                errorMessage = $"SELL Signal: {sellError}";
                return false;
            }

            if (!BuyExitSignal.IsValid(out string buyExitError))
            {
                errorMessage = $"BUYEXIT Signal: {buyExitError}";
                return false;
            }

            if (!SellExitSignal.IsValid(out string sellExitError))
            {
                errorMessage = $"SELLEXIT Signal: {sellExitError}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clone configuration
        /// </summary>
        public APITradingConfiguration Clone()
        {
            // The four signal configurations are cloned too, so editing the copy's instruments
            // leaves this instance unchanged.
            return new APITradingConfiguration
            {
                TargetBroker = TargetBroker,
                ApiToken = ApiToken,
                DefaultQuantity = DefaultQuantity,
                BuySignal = BuySignal.Clone(),
                SellSignal = SellSignal.Clone(),
                BuyExitSignal = BuyExitSignal.Clone(),
                SellExitSignal = SellExitSignal.Clone()
            };
        }
    }
}
