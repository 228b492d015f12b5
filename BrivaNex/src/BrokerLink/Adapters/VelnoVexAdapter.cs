/*
 * Turns trading signals into market orders for the VelnoVex broker, placing equity, futures and
 * options orders through three static wrappers around RandomSignal. Connecting only checks that a
 * token is configured. Sending first refuses any signal that carries a limit or stop price, then
 * takes one of two paths. When the signal's custom parameters hold an APITradingConfiguration
 * under "APIConfiguration", the action is mapped to a signal type and its configuration is looked
 * up and validated; the instrument, call type and token all come from that configuration.
 * Otherwise a legacy path reads loose custom parameters and uses the adapter's configured API key.
 * On both paths a numeric return above zero is the only success.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Services;

namespace BrivaNex.BrokerLink.Adapters
{
    /// <summary>
    /// VelnoVex broker adapter using direct DLL integration (RandomSignal.dll)
    /// </summary>
    public class VelnoVexAdapter : BrokerAdapterBase
    {
        // DLL imports from RandomSignal.dll
        [DllImport("RandomSignal.dll", EntryPoint = "SendStrategySignal", CallingConvention = CallingConvention.StdCall)]
        private static extern double SendStrategySignal(
            string token,
            string strategyId,
            string sessionId,
            string symbol,
            string signalType,  // BUY, SELL, BUYEXIT, SELLEXIT
            double price,       // 0 for market, positive for stop/limit
            int quantity,       // lots
            string timestamp,
            string metadata     // JSON string with additional parameters
        );

        /// <summary>
        /// Forwards an equity order to RandomSignal with no price or quantity argument; callers
        /// treat a return above zero as success.
        /// </summary>
        private static double PlaceStockOrder(
            string token,
            string exchange,
            string segment,
            string symbol,
            string callType     // BUY, SELL, BUY EXIT, SELL ADD, etc.
        ) => RandomSignal.PlaceStockOrder(token, exchange, segment, symbol, callType);

        /// <summary>
        /// Futures variant: adds the contract name and an expiry code to the equity arguments
        /// before forwarding.
        /// </summary>
        private static double PlaceFutureOrder(
            string token,
            string exchange,
            string segment,
            string symbol,
            string contract,    // NIFTY, BANKNIFTY, FINNIFTY, SENSEX, RELIANCE, etc.
            string expiry,      // 30DEC, 23DEC, 24DEC, CURWEEK, NEXMNTH, etc.
            string callType     // BUY, SELL, BUY EXIT, SELL ADD, etc.
        ) => RandomSignal.PlaceFutureOrder(token, exchange, segment, symbol, contract, expiry, callType);

        /// <summary>
        /// Options variant: adds the option type and the strike offset, both as strings, on top of
        /// the futures arguments.
        /// </summary>
        private static double PlaceOptionsOrder(
            string token,
            string exchange,
            string segment,
            string symbol,
            string contract,    // NIFTY, BANKNIFTY, FINNIFTY, SENSEX, RELIANCE, etc.
            string expiry,      // 30DEC, 23DEC, 24DEC, CURWEEK, NEXMNTH, etc.
            string optionType,  // CE, PE, SSF
            string atm,         // 0, 2, 5, 10, -2, -5, -10
            string callType     // BUY, SELL, BUY EXIT, SELL ADD, etc.
        ) => RandomSignal.PlaceOptionsOrder(token, exchange, segment, symbol, contract, expiry, optionType, atm, callType);

        public override string BrokerName => "VelnoVex";
        public override string Version => "1.0.0";
        public override string Description => "VelnoVex broker integration via RandomSignal DLL";

        /// <summary>
        /// Succeeds whenever config.ApiKey is non-empty, and the key reaches the log only in the
        /// form produced by MaskToken.
        /// </summary>
        protected override Task<bool> ConnectImplementationAsync(BrokerConfig config)
        {
            try
            {
                // Only the token's presence is checked here; the library is not loaded
                // until the first order call, so a missing DLL surfaces when sending, not when
                // connecting.
                if (string.IsNullOrEmpty(config.ApiKey))
                {
                    LogError("API token is required for VelnoVex");
                    return Task.FromResult(false);
                }

                LogInfo($"VelnoVex configured with token: {MaskToken(config.ApiKey)}");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                LogError($"Failed to initialize VelnoVex: {ex.Message}");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// The adapter holds no connection state, so disconnecting only logs and completes at once.
        /// </summary>
        protected override Task DisconnectImplementationAsync()
        {
            LogInfo("VelnoVex disconnected");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a SignalResult instead of throwing: exceptions from either path are caught below
        /// and turned into failure results.
        /// </summary>
        protected override Task<SignalResult> SendSignalImplementationAsync(SignalData signal)
        {
            try
            {
                // The order calls carry no price, so a limit or stop order would go out at market.
                if (GetSignalPrice(signal) > 0)
                {
                    // Example: a Limit signal with LimitPrice 101.5 gets 101.5 from GetSignalPrice
                    // and is refused here, before any configuration is read.
                    return Task.FromResult(SignalResult.CreateFailure($"VelnoVex places market orders only: {signal.OrderType} order not sent"));
                }

                // Check for APIConfiguration first
                if (signal.CustomParameters.TryGetValue("APIConfiguration", out object? apiConfigObj) &&
                    apiConfigObj is APITradingConfiguration apiConfig)
                {
                    // Use APIConfiguration path
                    string signalType = ConvertSignalActionToSignalType(signal.Action);
                    var signalConfig = apiConfig.GetSignalConfig(signalType);
                    
                    // A null configuration for this signal type ends the signal as a failure
                    // before any order call is made.
                    if (signalConfig == null)
                    {
                        return Task.FromResult(SignalResult.CreateFailure($"No configuration found for signal type: {signalType}"));
                    }

                    // Validate configuration
                    if (!SignalFormatter.ValidateConfiguration(signalConfig, out string validationError))
                    {
                        // validationError carries the validator's message into the failure text.
                        return Task.FromResult(SignalResult.CreateFailure($"Invalid signal configuration: {validationError}"));
                    }

                    // Format for VelnoVex using the new format
                    string formattedSignal = SignalFormatter.FormatForVelnoVex(signalType, signalConfig);
                    // The formatted string and the description are used only in log lines and
                    // result text. The order itself is built from signalConfig fields in
                    // SendSpecificOrderFromConfig.
                    string description = SignalFormatter.GetSignalDescription(signalType, signalConfig);

                    LogInfo($"Sending signal: {description}");
                    LogInfo($"Formatted signal: {formattedSignal}");

                    // Send specific order using APIConfiguration parameters
                    bool success = SendSpecificOrderFromConfig(apiConfig.ApiToken, signalType, signalConfig);
                    
                    if (success)
                    {
                        // The order ID is "MM_" plus the first eight characters of SignalId, so
                        // SignalId must be at least eight characters long. A shorter one throws,
                        // and the general catch below turns that into a failure result.
                        return Task.FromResult(SignalResult.CreateSuccess(
                            $"MM_{signal.SignalId.Substring(0, 8)}",
                            $"Order placed: {description}"
                        ));
                    }
                    else
                    {
                        // The helper reports only true or false, so the specific reason for a
                        // failure appears in the log, not in this message.
                        return Task.FromResult(SignalResult.CreateFailure(
                            $"VelnoVex order placement failed for {description}"
                        ));
                    }
                }
                else
                {
                    // Fallback to legacy parameters for backward compatibility
                    return SendLegacySignal(signal);
                }
            }
            catch (DllNotFoundException ex)
            {
                LogError("RandomSignal.dll not found. Ensure the DLL is in the application directory.");
                return Task.FromResult(SignalResult.CreateFailure($"RandomSignal.dll not found: {ex.Message}"));
            }
            catch (Exception ex)
            {
                // Also receives exceptions from the configuration lookup, validation, formatting
                // and the order-ID substring, and from a null CustomParameters dictionary.
                LogError($"Error sending signal to VelnoVex: {ex.Message}");
                return Task.FromResult(SignalResult.CreateFailure($"VelnoVex error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Send order using APIConfiguration parameters
        /// </summary>
        private bool SendSpecificOrderFromConfig(string apiToken, string signalType, SignalConfiguration signalConfig)
        {
            try
            {
                // InstrumentConfig is used without a null check. A null value throws on the switch
                // below, and the catch returns false.
                var instrumentConfig = signalConfig.InstrumentConfig;
                // Example: signalType "BUYEXIT" with no override gives "BUY EXIT", while an
                // override of "sell add" gives "SELL ADD".
                string callType = DetermineCallType(signalType, signalConfig.CallTypeOverride);
                
                LogInfo($"CallType determined: {callType} (SignalType: {signalType}, Override: {signalConfig.CallTypeOverride ?? "none"})");

                double result = 0;

                // InstrumentType is matched case-insensitively. A null type gives null through ?.
                // and falls to the default branch.
                switch (instrumentConfig.InstrumentType?.ToUpper())
                {
                    case "EQUITY":
                        result = PlaceStockOrder(
                            apiToken,
                            instrumentConfig.Exchange,
                            instrumentConfig.Segment,
                            instrumentConfig.Symbol,
                            callType
                        );
                        break;

                    case "FUTURES":
                        result = PlaceFutureOrder(
                            apiToken,
                            instrumentConfig.Exchange,
                            instrumentConfig.Segment,
                            instrumentConfig.Symbol,
                            instrumentConfig.Contract,
                            instrumentConfig.Expiry,
                            callType
                        );
                        break;

                    case "OPTIONS":
                        // Segment mapping: "FO" -> "OPT" for DLL compatibility
                        string mappedSegment = instrumentConfig.Segment == "FO" ? "OPT" : instrumentConfig.Segment;
                        // ATMOffset goes through ToString because the options call takes the
                        // strike offset as text.
                        result = PlaceOptionsOrder(
                            apiToken,
                            instrumentConfig.Exchange,
                            mappedSegment,
                            instrumentConfig.Symbol,
                            instrumentConfig.Contract,
                            instrumentConfig.Expiry,
                            instrumentConfig.OptionType,
                            instrumentConfig.ATMOffset.ToString(),
                            callType
                        );
                        LogInfo($"DLL called with segment: {mappedSegment} (Original: {instrumentConfig.Segment})");
                        break;

                    default:
                        // Any other instrument type returns false without calling the library, so
                        // the caller reports a placement failure.
                        LogError($"Unknown instrument type: {instrumentConfig.InstrumentType}");
                        return false;
                }

                // Only the sign of the return is judged: zero or a negative value counts as a
                // failed placement, and no particular value is interpreted here.
                bool success = result > 0;
                LogInfo($"RandomSignal.dll returned: {result} (Success: {success})");
                LogInfo($"Specific order sent - Type: {instrumentConfig.InstrumentType}, Success: {success}");
                
                if (!success)
                {
                    LogError($"VelnoVex order failed - RandomSignal.dll returned: {result}. Check D:\\MchartsDLL\\VelnoVexTrades.log for details");
                }
                
                return success;
            }
            catch (Exception ex)
            {
                // Any exception during the bridge call, including a load failure of the
                // library, is reduced to false here and reported upward as a plain placement
                // failure.
                LogError($"Error sending specific order: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Legacy signal processing for backward compatibility
        /// </summary>
        private Task<SignalResult> SendLegacySignal(SignalData signal)
        {
            // Every value here is a string with a fallback, so a signal with no custom parameters
            // at all becomes a STOCK order on NSE in segment EQ.
            try
            {
                // Extract contract type from signal
                // Default to STOCK if not specified
                string contractType = GetCustomParameter(signal, "ContractType", "STOCK");
                string exchange = GetCustomParameter(signal, "Exchange", "NSE");
                string segment = GetCustomParameter(signal, "Segment", "EQ");

                // Options parameters
                string contract = GetCustomParameter(signal, "Contract", "");
                // Contract, expiry and option type default to empty strings and go unchecked into
                // the futures and options calls.
                string expiry = GetCustomParameter(signal, "Expiry", "");
                string optionType = GetCustomParameter(signal, "OptionType", "");
                string atm = GetCustomParameter(signal, "ATM", "0");

                LogInfo($"Legacy signal: {contractType} {signal.Symbol} {exchange}/{segment}");

                // Send specific order
                bool success = SendSpecificOrder(signal, contractType, exchange, segment, contract, expiry, optionType, atm);

                if (success)
                {
                    // The same eight-character SignalId requirement as the configuration path
                    // applies to this order ID.
                    return Task.FromResult(SignalResult.CreateSuccess(
                        $"MM_{signal.SignalId.Substring(0, 8)}",
                        $"Order placed via VelnoVex (legacy): {contractType}"
                    ));
                }
                else
                {
                    return Task.FromResult(SignalResult.CreateFailure(
                        $"VelnoVex order placement failed for {contractType} {signal.Symbol}"
                    ));
                }
            }
            catch (Exception ex)
            {
                // Exceptions that reach here come from building the result, such as a SignalId
                // shorter than eight characters, because SendSpecificOrder catches its own
                // exceptions.
                return Task.FromResult(SignalResult.CreateFailure($"Legacy signal error: {ex.Message}"));
            }
        }

        /// <summary>
        /// Extract price from signal for stop/limit orders
        /// </summary>
        private double GetSignalPrice(SignalData signal)
        {
            // Limit and StopLimit report the limit price, and Stop reports the stop price. A
            // StopLimit without LimitPrice, or a priced type whose price is missing, returns 0 and
            // so passes the market-only check in SendSignalImplementationAsync.
            if (signal.OrderType == OrderType.Limit && signal.LimitPrice.HasValue)
                return (double)signal.LimitPrice.Value;

            if (signal.OrderType == OrderType.Stop && signal.StopPrice.HasValue)
                return (double)signal.StopPrice.Value;

            if (signal.OrderType == OrderType.StopLimit && signal.LimitPrice.HasValue)
                return (double)signal.LimitPrice.Value;

            return 0; // Market order
        }

        /// <summary>
        /// Send order to appropriate segment based on contract type
        /// </summary>
        private bool SendSpecificOrder(SignalData signal, string contractType, string exchange, string segment,
            string contract, string expiry, string optionType, string atm)
        {
            // Uses the adapter's Config.ApiKey, not a per-signal token, and converts the action
            // straight to a call type with no configurable override.
            try
            {
                // Determine CallType based on signal action
                string callType = ConvertSignalActionToCallType(signal.Action);

                double result = 0;

                // Legacy names are singular (STOCK, FUTURE, OPTION), unlike the EQUITY, FUTURES
                // and OPTIONS types of the configuration path. So "FUTURES" here hits the default
                // branch and fails; the match ignores case.
                switch (contractType.ToUpper())
                {
                    case "STOCK":
                        result = PlaceStockOrder(Config.ApiKey, exchange, segment, signal.Symbol, callType);
                        break;

                    case "FUTURE":
                        result = PlaceFutureOrder(Config.ApiKey, exchange, segment, signal.Symbol, contract, expiry, callType);
                        break;

                    case "OPTION":
                        // Segment is passed as given, because the FO to OPT mapping of the
                        // configuration path does not apply here.
                        result = PlaceOptionsOrder(Config.ApiKey, exchange, segment, signal.Symbol, contract, expiry, optionType, atm, callType);
                        break;

                    default:
                        LogError($"Unknown contract type: {contractType}");
                        return false;
                }

                // The same rule as the configuration path: only a return above zero is success.
                bool success = result > 0;
                LogInfo($"Specific order sent - Type: {contractType}, Success: {success}");
                return success;
            }
            catch (Exception ex)
            {
                LogError($"ERROR sending specific order: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Determine CallType based on signal type and configuration override
        /// </summary>
        private string DetermineCallType(string signalType, string callTypeOverride)
        {
            // If override is specified, use it
            if (!string.IsNullOrWhiteSpace(callTypeOverride))
            {
                // The override is upper-cased before the comparison, so "buy exit" is accepted and
                // returned as "BUY EXIT".
                string upperOverride = callTypeOverride.ToUpper();
                // Only these eleven call types are accepted as overrides. Anything else, such as
                // "EXITALL" or "BUYEXIT" without a space, is ignored without a log entry, and the
                // signal type decides instead.
                if (upperOverride == "BUY" || upperOverride == "SELL" || 
                    upperOverride == "BUY EXIT" || upperOverride == "SELL ADD" ||
                    upperOverride == "SELL EXIT" || upperOverride == "BUY ADD" ||
                    upperOverride == "PARTIAL BUY EXIT" || upperOverride == "PARTIAL SELL EXIT" ||
                    upperOverride == "CANCEL" || upperOverride == "MODIFY" || upperOverride == "RESET")
                {
                    return upperOverride;
                }
            }

            // Map signal type to CallType
            switch (signalType?.ToUpper())
            {
                // Signal types written without a space map to call types with one, for example
                // "SELLEXIT" becomes "SELL EXIT". EXITALL keeps its spelling.
                case "BUY":
                    return "BUY";
                case "SELL":
                    return "SELL";
                case "BUYEXIT":
                    return "BUY EXIT";
                case "SELLEXIT":
                    return "SELL EXIT";
                case "EXITALL":
                    return "EXITALL";
                default:
                    // An unrecognised or null signal type is logged and sent as a BUY.
                    LogError($"Unknown signal type: {signalType}, defaulting to BUY");
                    return "BUY";
            }
        }

        /// <summary>
        /// Convert SignalAction enum to signal type string for configuration lookup
        /// </summary>
        private string ConvertSignalActionToSignalType(SignalAction action)
        {
            // ExitAll maps to "EXITALL"; any other unlisted action maps to "BUY", so it looks up
            // the BUY configuration and places a BUY order.
            return action switch
            {
                SignalAction.BuyLong => "BUY",
                SignalAction.SellShort => "SELL",
                SignalAction.ExitLong => "BUYEXIT",
                SignalAction.ExitShort => "SELLEXIT",
                SignalAction.ExitAll => "EXITALL",
                _ => "BUY" // Default fallback
            };
        }

        /// <summary>
        /// Same mapping as ConvertSignalActionToSignalType for the five listed actions, but an
        /// unlisted action yields its upper-cased enum name instead of "BUY".
        /// </summary>
        private string ConvertSignalActionToType(SignalAction action)
        {
            return action switch
            {
                SignalAction.BuyLong => "BUY",
                SignalAction.SellShort => "SELL",
                SignalAction.ExitLong => "BUYEXIT",
                SignalAction.ExitShort => "SELLEXIT",
                SignalAction.ExitAll => "EXITALL",
                _ => action.ToString().ToUpper()
            };
        }

        /// <summary>
        /// Convert our SignalAction to VelnoVex CallType for specific orders
        /// </summary>
        private string ConvertSignalActionToCallType(SignalAction action)
        {
            // Exits are sent with a space ("BUY EXIT"), matching DetermineCallType.
            // ExitAll becomes "EXITALL", and other actions pass as their upper-cased enum name.
            return action switch
            {
                SignalAction.BuyLong => "BUY",
                SignalAction.SellShort => "SELL",
                SignalAction.ExitLong => "BUY EXIT",
                SignalAction.ExitShort => "SELL EXIT",
                SignalAction.ExitAll => "EXITALL",
                _ => action.ToString().ToUpper()
            };
        }

        private string GetCustomParameter(SignalData signal, string key, string defaultValue)
        {
            // Returns defaultValue when the dictionary is null, the key is absent or the stored
            // value is null. Otherwise it returns the value's ToString, so an integer -2 stored
            // under "ATM" becomes "-2".
            if (signal.CustomParameters != null && signal.CustomParameters.TryGetValue(key, out object? value))
            {
                return value?.ToString() ?? defaultValue;
            }
            return defaultValue;
        }

        private string MaskToken(string token)
        {
            // A null or empty token, or one under eight characters, gets a fixed mask with no
            // characters of the token shown.
            if (string.IsNullOrEmpty(token) || token.Length < 8)
                return "****";

            // Example: the 12-character token "abcd1234wxyz" is logged as "abcd****wxyz".
            return token.Substring(0, 4) + "****" + token.Substring(token.Length - 4);
        }

        public override BrokerCapabilities GetCapabilities()
        {
            // Market is the only order type listed, matching the refusal of priced signals in
            // SendSignalImplementationAsync. The order calls take no quantity argument, so
            // MaxQuantityPerOrder is not applied anywhere in this class.
            return new BrokerCapabilities
            {
                SupportedExchanges = new List<string> { "NSE", "BSE", "MCX", "NFO" },
                SupportedOrderTypes = new List<OrderType>
                {
                    OrderType.Market
                },
                SupportsShortSelling = true,
                SupportsOptions = true,
                SupportsFutures = true,
                SupportsMultiLegOrders = false,
                SupportsPositionQuery = false,
                MaxQuantityPerOrder = 10000
            };
        }
    }
}
