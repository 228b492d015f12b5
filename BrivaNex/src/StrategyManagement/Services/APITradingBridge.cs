/*
 * Forwards strategy signals to native trading entry points and appends a line for each step to a
 * text log under the user's Documents folder. SendSignal checks the configuration's API flag and
 * token, serializes descriptive fields into JSON metadata and passes the signal to
 * SendStrategySignal in RandomSignal.dll. Only when that call returns a positive number does
 * SendSpecificOrder place a stock, future or option order, chosen by ContractType. Every outcome,
 * exceptions included, is reduced to a bool plus a log line, and one lock per instance serializes
 * the log appends.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrivaNex.StrategyManagement.Models;
using Newtonsoft.Json;

namespace BrivaNex.StrategyManagement.Services
{
    public class APITradingBridge : IDisposable
    {
        /// <summary>
        /// Fixed once in the constructor and never changed, so every message from this instance
        /// goes to the same api_bridge.log file.
        /// </summary>
        private readonly string _logPath;
        /// <summary>
        /// Keeps concurrent LogMessage calls on this instance from interleaving their appends; the
        /// lock belongs to the instance, so separate bridges do not share it.
        /// </summary>
        private readonly object _logLock = new object();

        /// <summary>
        /// Resolved from RandomSignal.dll at the first call; each string is marshalled as a
        /// null-terminated ANSI string, and SendSignal treats any return value above zero as
        /// success.
        /// </summary>
        [DllImport("RandomSignal.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double SendStrategySignal(
            [MarshalAs(UnmanagedType.LPStr)] string token,
            [MarshalAs(UnmanagedType.LPStr)] string strategyId,
            [MarshalAs(UnmanagedType.LPStr)] string sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string symbol,
            [MarshalAs(UnmanagedType.LPStr)] string signalType,
            double price,
            int quantity,
            [MarshalAs(UnmanagedType.LPStr)] string timestamp,
            [MarshalAs(UnmanagedType.LPStr)] string metadata);

        /// <summary>
        /// These wrappers pass their arguments unchanged to the matching RandomSignal method and
        /// return its number as is; SendSpecificOrder applies the same above-zero rule to it.
        /// </summary>
        private static double PlaceStockOrder(
            [MarshalAs(UnmanagedType.LPStr)] string token,
            [MarshalAs(UnmanagedType.LPStr)] string exchange,
            [MarshalAs(UnmanagedType.LPStr)] string segment,
            [MarshalAs(UnmanagedType.LPStr)] string symbol,
            [MarshalAs(UnmanagedType.LPStr)] string callType) => RandomSignal.PlaceStockOrder(token, exchange, segment, symbol, callType);

        private static double PlaceFutureOrder(
            [MarshalAs(UnmanagedType.LPStr)] string token,
            [MarshalAs(UnmanagedType.LPStr)] string exchange,
            [MarshalAs(UnmanagedType.LPStr)] string segment,
            [MarshalAs(UnmanagedType.LPStr)] string symbol,
            [MarshalAs(UnmanagedType.LPStr)] string contract,
            [MarshalAs(UnmanagedType.LPStr)] string expiry,
            [MarshalAs(UnmanagedType.LPStr)] string callType) => RandomSignal.PlaceFutureOrder(token, exchange, segment, symbol, contract, expiry, callType);

        private static double PlaceOptionsOrder(
            [MarshalAs(UnmanagedType.LPStr)] string token,
            [MarshalAs(UnmanagedType.LPStr)] string exchange,
            [MarshalAs(UnmanagedType.LPStr)] string segment,
            [MarshalAs(UnmanagedType.LPStr)] string symbol,
            [MarshalAs(UnmanagedType.LPStr)] string contract,
            [MarshalAs(UnmanagedType.LPStr)] string expiry,
            [MarshalAs(UnmanagedType.LPStr)] string optionType,
            [MarshalAs(UnmanagedType.LPStr)] string atm,
            [MarshalAs(UnmanagedType.LPStr)] string callType) => RandomSignal.PlaceOptionsOrder(token, exchange, segment, symbol, contract, expiry, optionType, atm, callType);

        public APITradingBridge()
        {
            _logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "BrivaNex",
                "APITrading",
                "api_bridge.log");
            
            // File.AppendAllText does not create missing folders, so the folder chain is created
            // here before the first LogMessage call writes to it.
            var directory = Path.GetDirectoryName(_logPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
                
            LogMessage("APITradingBridge initialized");
        }

        public bool SendSignal(StrategySession session, StrategyConfiguration config, SignalResult signal)
        {
            // Checked before any native call, so a disabled strategy or an empty or null token
            // returns false without touching either entry point.
            if (!config.APITradingEnabled || string.IsNullOrEmpty(config.APIToken))
            {
                LogMessage($"API Trading disabled or token missing for strategy {config.Name}");
                return false;
            }

            // Any exception in here, whether from serialization, a missing DLL or a null field, is
            // logged and turned into false rather than propagated.
            try
            {
                // Create comprehensive metadata with strategy information
                string metadata = JsonConvert.SerializeObject(new
                {
                    StrategyName = config.Name,
                    StrategyType = config.StrategyType,
                    Exchange = config.Exchange,
                    Segment = config.Segment,
                    ContractType = config.ContractType
                });

                // Send the generic signal first
                var result = SendStrategySignal(
                    config.APIToken,
                    config.Id.ToString(),
                    session.SessionId.ToString(),
                    config.Symbol,
                    signal.Type.ToString(),
                    (double)signal.Price,
                    config.Quantity,
                    signal.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"),
                    metadata);

                // A result of zero or below counts as failure, and the specific order is then
                // skipped.
                bool success = result > 0;
                
                LogMessage($"Signal sent - Strategy: {config.Name}, Symbol: {config.Symbol}, " +
                          $"Type: {signal.Type}, Price: {signal.Price}, Success: {success}");

                // Now send the specific order based on contract type
                if (success)
                {
                    // The return value is true only when both native calls report a value above
                    // zero.
                    success = SendSpecificOrder(config, signal);
                }

                return success;
            }
            catch (Exception ex)
            {
                LogMessage($"ERROR sending signal: {ex.Message}");
                return false;
            }
        }

        private bool SendSpecificOrder(StrategyConfiguration config, SignalResult signal)
        {
            try
            {
                // The call type is computed before the switch, so every contract branch sends the
                // same text for a given signal.
                string callType = ConvertSignalToCallType(signal.Type);
                double orderResult = 0;

                // ToUpper makes the match case-insensitive, so "option" takes the OPTION branch,
                // while a name such as "OPTIONS" falls to default; a null ContractType throws and
                // ends up in the catch below, returning false.
                switch (config.ContractType.ToUpper())
                {
                    case "STOCK":
                        orderResult = PlaceStockOrder(
                            config.APIToken,
                            config.Exchange,
                            config.Segment,
                            config.Symbol,
                            callType);
                        break;

                    case "FUTURE":
                        orderResult = PlaceFutureOrder(
                            config.APIToken,
                            config.Exchange,
                            config.Segment,
                            config.Symbol,
                            config.Contract,
                            config.Expiry,
                            callType);
                        break;

                    case "OPTION":
                        orderResult = PlaceOptionsOrder(
                            config.APIToken,
                            config.Exchange,
                            config.Segment,
                            config.Symbol,
                            config.Contract,
                            config.Expiry,
                            config.OptionType,
                            config.ATM,
                            callType);
                        break;

                    default:
                        // Unknown types are logged and fail without placing any order.
                        LogMessage($"Unknown contract type: {config.ContractType}");
                        return false;
                }

                // A result of zero or below is reported as failure, the same rule SendSignal
                // applies to the generic signal.
                bool success = orderResult > 0;
                LogMessage($"Specific order sent - Type: {config.ContractType}, Success: {success}");
                return success;
            }
            catch (Exception ex)
            {
                LogMessage($"ERROR sending specific order: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Any enum member without its own arm becomes its name in upper case.
        /// </summary>
        private string ConvertSignalToCallType(SignalType signalType)
        {
            return signalType switch
            {
                SignalType.Buy => "BUY",
                SignalType.Sell => "SELL", 
                SignalType.StopLoss => "STOPLOSS",
                SignalType.TakeProfit => "TAKEPROFIT",
                _ => signalType.ToString().ToUpper()
            };
        }

        private void LogMessage(string message)
        {
            lock (_logLock)
            {
                try
                {
                    // Each entry is one line stamped with local time to the millisecond, for
                    // example "2024-03-05 14:07:09.123 - message".
                    string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}{Environment.NewLine}";
                    File.AppendAllText(_logPath, logEntry);
                }
                catch (Exception)
                {
                    // Silently ignore logging errors
                }
            }
        }

        /// <summary>
        /// Disposal only writes a closing log line; there is nothing else to release.
        /// </summary>
        public void Dispose()
        {
            LogMessage("APITradingBridge disposed");
        }
    }
}
