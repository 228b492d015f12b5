using System;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.BrokerLink.Services
{
    /// <summary>
    /// Formats trading signals according to broker-specific API requirements
    /// </summary>
    public static class SignalFormatter
    {
        /// <summary>
        /// Formats a signal for VelnoVex API (CSV string format)
        /// </summary>
        /// <param name="signalType">Signal type (BUY, SELL, BuyExit, SellExit)</param>
        /// <param name="config">Complete signal configuration</param>
        /// <returns>CSV-formatted string for VelnoVex API</returns>
        public static string FormatForVelnoVex(string signalType, SignalConfiguration config)
        {
            var instrument = config.InstrumentConfig;
            var callType = DetermineCallType(signalType, config.CallTypeOverride);

            // Format based on instrument type
            return instrument.InstrumentType?.ToUpper() switch
            {
                "EQUITY" => FormatEquitySignal(instrument, callType),
                "FUTURES" => FormatFuturesSignal(instrument, callType),
                "OPTIONS" => FormatOptionsSignal(instrument, callType),
                _ => throw new ArgumentException($"Unknown instrument type: {instrument.InstrumentType}")
            };
        }

        /// <summary>
        /// Determines the call type based on signal and optional override
        /// </summary>
        private static string DetermineCallType(string signalType, string callTypeOverride)
        {
            // If override is specified and valid, use it
            if (!string.IsNullOrWhiteSpace(callTypeOverride))
            {
                return callTypeOverride.ToUpper();
            }

            // Otherwise use default mapping
            return signalType?.ToUpper() switch
            {
                "BUY" => "BUY",
                "SELL" => "SELL",
                "BUYEXIT" => "SELL",   // Square-off long
                "SELLEXIT" => "BUY",   // Square-off short
                _ => throw new ArgumentException($"Unknown signal type: {signalType}")
            };
        }

        /// <summary>
        /// Formats Equity signal: EXCHANGE,SEGMENT,SYMBOL,CALLTYPE
        /// Example: NSE,CASH,RELIANCE,BUY
        /// </summary>
        private static string FormatEquitySignal(InstrumentConfiguration config, string callType)
        {
            return $"{config.Exchange},{config.Segment},{config.Symbol},{callType}";
        }

        /// <summary>
        /// Formats Futures signal: EXCHANGE,SEGMENT,SYMBOL,CONTRACT,EXPIRY,CALLTYPE
        /// Example: NSE,FO,NIFTY,CONTRACT,28OCT2025,BUY
        /// </summary>
        private static string FormatFuturesSignal(InstrumentConfiguration config, string callType)
        {
            return $"{config.Exchange},{config.Segment},{config.Symbol},{config.Contract},{config.Expiry},{callType}";
        }

        /// <summary>
        /// Formats Options signal: EXCHANGE,SEGMENT,SYMBOL,CONTRACT,EXPIRY,OPTIONTYPE,ATMOFFSET,CALLTYPE
        /// Example: NSE,OPT,NIFTY,CONTRACT,28OCT2025,CE,ATM,BUY
        /// </summary>
        private static string FormatOptionsSignal(InstrumentConfiguration config, string callType)
        {
            // For options, use OPT as segment if exchange is NSE/BSE
            var segment = config.Segment == "FO" ? "OPT" : config.Segment;
            // The field order is positional in the CSV line, so reordering changes what the
            // receiving side reads.
            var atmLabel = config.ATMOffset == 0 ? "ATM" :
                           config.ATMOffset > 0 ? $"ATM+{config.ATMOffset}" :
                           $"ATM{config.ATMOffset}";
            return $"{config.Exchange},{segment},{config.Symbol},{config.Contract},{config.Expiry},{config.OptionType},{atmLabel},{callType}";
        }

        /// <summary>
        /// Validates a signal configuration before formatting
        /// </summary>
        public static bool ValidateConfiguration(SignalConfiguration config, out string errorMessage)
        {
            errorMessage = string.Empty;
            var instrument = config.InstrumentConfig;

            // Validate required fields
            if (string.IsNullOrWhiteSpace(instrument.Exchange))
            {
                errorMessage = "Exchange is required";
                return false;
            }

            if (string.IsNullOrWhiteSpace(instrument.Segment))
            {
                errorMessage = "Segment is required";
                return false;
            }

            if (string.IsNullOrWhiteSpace(instrument.Symbol))
            {
                errorMessage = "Symbol is required";
                return false;
            }

            // Validate type-specific fields
            var instrumentType = instrument.InstrumentType?.ToUpper();
            // Futures and options both need a contract and an expiry. Options additionally need an
            // option type below.
            if (instrumentType == "FUTURES" || instrumentType == "OPTIONS")
            {
                if (string.IsNullOrWhiteSpace(instrument.Contract))
                {
                    errorMessage = "Contract is required for derivatives";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(instrument.Expiry))
                {
                    errorMessage = "Expiry is required for derivatives";
                    return false;
                }
            }

            // Validate options-specific fields
            if (instrument.InstrumentType?.ToUpper() == "OPTIONS")
            {
                if (string.IsNullOrWhiteSpace(instrument.OptionType))
                {
                    errorMessage = "Option Type is required for options";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets a user-friendly description of the signal
        /// </summary>
        public static string GetSignalDescription(string signalType, SignalConfiguration config)
        {
            var instrument = config.InstrumentConfig;
            var callType = DetermineCallType(signalType, config.CallTypeOverride);

            var baseDescription = $"{callType} {instrument.Symbol}";

            switch (instrument.InstrumentType?.ToUpper())
            {
                case "EQUITY":
                    baseDescription += $" Equity on {instrument.Exchange}";
                    break;

                case "FUTURES":
                    baseDescription += $" {instrument.Expiry} Future ({instrument.Contract})";
                    break;

                case "OPTIONS":
                    // A negative offset already carries its own sign. For example, 2 gives
                    // "ATM+2", -1 gives "ATM-1", and 0 gives "ATM".
                    var atmDesc = instrument.ATMOffset == 0 ? "ATM" :
                                  instrument.ATMOffset > 0 ? $"ATM+{instrument.ATMOffset}" :
                                  $"ATM{instrument.ATMOffset}";
                    baseDescription += $" {instrument.Expiry} {instrument.OptionType} {atmDesc}";
                    break;
            }

            // Add override indicator if active
            if (!string.IsNullOrWhiteSpace(config.CallTypeOverride) && config.CallTypeOverride != GetDefaultCallType(signalType))
            {
                baseDescription += $" [Override: {signalType} → {callType}]";
            }

            return baseDescription;
        }

        /// <summary>
        /// Gets the default call type for a signal type
        /// </summary>
        private static string GetDefaultCallType(string signalType)
        {
            return DetermineCallType(signalType, null);
        }
    }
}
