/*
 * Appends each accepted signal as one CSV row to a log file. ConnectImplementationAsync must run
 * first: it picks the path, creates the folder and writes the header if the file is new, and
 * SendSignalImplementationAsync then appends rows to that path under a shared lock. Write errors
 * come back as failure results rather than exceptions.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Adapters;

namespace BrivaNex.BrokerLink.Adapters
{
    /// <summary>
    /// Writes signals to CSV file for audit trail
    /// </summary>
    public class FileWriterAdapter : BrokerAdapterBase
    {
        /// <summary>
        /// Set only by ConnectImplementationAsync; until then it is null, so a send fails inside
        /// AppendAllText and returns a failure result.
        /// </summary>
        private string _logFilePath;
        /// <summary>
        /// Keeps the header write and row appends of this instance from interleaving; other
        /// instances writing the same file do not share it.
        /// </summary>
        private readonly object _fileLock = new object();

        public override string BrokerName => "FileWriter";
        
        public override string Version => "1.0.0";
        
        public override string Description => "Writes signals to CSV file for audit trail";

        protected override Task<bool> ConnectImplementationAsync(BrokerConfig config)
        {
            try
            {
                // Get file path from config or use default
                var defaultPath = Path.Combine("Logs", $"signals_{DateTime.Now:yyyyMMdd}.csv");
                // An absent key or null value falls back to Logs/signals_yyyyMMdd.csv in the
                // working directory, dated by the local day of the connect, so a long run keeps
                // writing that day's file.
                _logFilePath = config.AdditionalSettings?.GetValueOrDefault("LogFilePath", 
                    defaultPath) ?? defaultPath;

                // Ensure directory exists
                var directory = Path.GetDirectoryName(_logFilePath);
                // A bare file name has an empty directory part, so no folder is created.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Create file with header if doesn't exist
                if (!File.Exists(_logFilePath))
                {
                    lock (_fileLock)
                    {
                        // The header's eleven columns must stay in the order of the fields joined
                        // in SendSignalImplementationAsync.
                        File.WriteAllText(_logFilePath, 
                            "Timestamp,SignalId,Strategy,SessionId,Symbol,Action,Quantity,OrderType,LimitPrice,StopPrice,BarNumber\n");
                    }
                }

                return Task.FromResult(true);
            }
            catch (Exception)
            {
                // Reporting false makes the base set IsConnected false and raise StatusChanged.
                return Task.FromResult(false);
            }
        }

        protected override Task DisconnectImplementationAsync()
        {
            // Nothing to disconnect
            return Task.CompletedTask;
        }

        protected override Task<SignalResult> SendSignalImplementationAsync(SignalData signal)
        {
            try
            {
                // Prices use two decimals in invariant culture, e.g. 1234.5 becomes 1234.50, so a
                // comma separator cannot split a column; a null price leaves an empty field.
                var line = $"{signal.Timestamp:yyyy-MM-dd HH:mm:ss}," +
                          $"{signal.SignalId}," +
                          $"{EscapeCsv(signal.StrategyName)}," +
                          $"{EscapeCsv(signal.StrategySessionId)}," +
                          $"{signal.Symbol}," +
                          $"{signal.Action}," +
                          $"{signal.Quantity}," +
                          $"{signal.OrderType}," +
                          $"{signal.LimitPrice?.ToString("F2", CultureInfo.InvariantCulture) ?? ""}," +
                          $"{signal.StopPrice?.ToString("F2", CultureInfo.InvariantCulture) ?? ""}," +
                          $"{signal.BarNumber}\n";

                lock (_fileLock)
                {
                    File.AppendAllText(_logFilePath, line);
                }

                return Task.FromResult(SignalResult.CreateSuccess(
                    orderId: $"FILE_{signal.SignalId.Substring(0, 8)}",
                    response: $"Signal written to {Path.GetFileName(_logFilePath)}"
                ));
            }
            catch (Exception ex)
            {
                return Task.FromResult(SignalResult.CreateFailure(
                    $"Failed to write signal: {ex.Message}"
                ));
            }
        }

        /// <summary>
        /// Quotes a field only when needed, doubling inner quotes, e.g. Trend "A",x becomes "Trend
        /// ""A"",x"; null or empty gives an empty field.
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            
            // If value contains comma, quote, or newline, wrap in quotes and escape internal quotes
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            
            return value;
        }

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
