using System;
using System.Linq;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Configuration for a specific signal type (BUY, SELL, BUYEXIT, SELLEXIT)
    /// </summary>
    public class SignalConfiguration
    {
        /// <summary>
        /// Call type override (BUY, SELL, BUY EXIT, SELL EXIT)
        /// </summary>
        public string CallTypeOverride { get; set; } = "";

        /// <summary>
        /// Complete instrument configuration
        /// </summary>
        public InstrumentConfiguration InstrumentConfig { get; set; } = new InstrumentConfiguration();

        /// <summary>
        /// Validate configuration
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            // Validate instrument config
            if (!InstrumentConfig.IsValid(out errorMessage))
                return false;

            // CallTypeOverride can be empty (uses default from strategy)
            if (!string.IsNullOrWhiteSpace(CallTypeOverride))
            {
                // The override is compared in upper case, so "sell exit" is accepted. An empty or
                // whitespace override skips this check.
                var validCallTypes = new[] { "BUY", "SELL", "BUY EXIT", "SELL EXIT" };
                if (!validCallTypes.Contains(CallTypeOverride.ToUpper()))
                {
                    errorMessage = $"Invalid CallType override: {CallTypeOverride}. Must be BUY, SELL, BUY EXIT, or SELL EXIT";
                    return false;
                }
            }

            // Cleared here so a passing result always reports an empty message.
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Clone configuration
        /// </summary>
        public SignalConfiguration Clone()
        {
            // The instrument is cloned as well, so the copy and the original never share an
            // InstrumentConfiguration.
            return new SignalConfiguration
            {
                CallTypeOverride = CallTypeOverride,
                InstrumentConfig = InstrumentConfig.Clone()
            };
        }
    }
}
