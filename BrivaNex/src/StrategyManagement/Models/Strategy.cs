using System;
using System.Collections.Generic;
using BrivaNex.Backtest;
using Newtonsoft.Json;
using BrivaNex.Common;
using BrivaNex.Models.Filters;

namespace BrivaNex.StrategyManagement.Models
{
    /// <summary>
    /// Symbol, timeframe and data source are not fields here. They live in Parameters under
    /// "Symbol", "CompressionMinutes" and "DataSource", so any code that writes Parameters directly
    /// must use those keys.
    /// </summary>
    public class Strategy
    {
        /// <summary>
        /// Id has no setter, so a Strategy built by StrategyConfiguration.ToStrategy gets a fresh
        /// Guid rather than the configuration's Id.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        public DateTime LastCalculated { get; set; }
        public List<SignalResult> Signals { get; set; } = new List<SignalResult>();
        public bool IsActive { get; set; } = true; // Enabled by default
        public List<Trade> SavedTrades { get; set; } = new List<Trade>();
        public DateTime LastBacktestTimestamp { get; set; } = DateTime.MinValue;
        public Trade CurrentPosition { get; set; }
        public DateTime? LastBacktestRun { get; set; }
        public bool IsBacktestInProgress { get; set; } = false;

        /// <summary>
        /// Entry filter conditions for long positions (BUY signals)
        /// </summary>
        public StrategyFilters LongFilters { get; set; }

        /// <summary>
        /// Entry filter conditions for short positions (SELL signals)
        /// </summary>
        public StrategyFilters ShortFilters { get; set; }

        public Strategy(string name)
        {
            Name = name;
            LastCalculated = DateTime.MinValue;
        }

        /// <summary>
        /// Get the symbol for this strategy
        /// </summary>
        public string GetSymbol()
        {
            if (Parameters.TryGetValue("Symbol", out var symbolObj))
            {
                // A key that is present but holds null also gives "", the same as a missing key.
                return symbolObj?.ToString() ?? "";
            }
            return ""; // No default symbol - must be set explicitly
        }

        /// <summary>
        /// Get the compression minutes for this strategy's symbol
        /// </summary>
        public int GetCompressionMinutes()
        {
            if (Parameters.TryGetValue("CompressionMinutes", out var compressionObj))
            {
                // Handle both int and string representations
                if (compressionObj is int intValue)
                    return intValue;
                // This handles strings such as "15" and boxed numbers other than int. For example,
                // a long 15 read back from JSON becomes "15" and then 15.
                if (int.TryParse(compressionObj?.ToString(), out var parsed))
                    return parsed;
            }
            // A missing key or an unparseable value such as "abc" both fall back to 30.
            return 30; // Default 30 minutes
        }

        /// <summary>
        /// Get the data source for this strategy's symbol
        /// </summary>
        public string GetDataSource()
        {
            if (Parameters.TryGetValue("DataSource", out var dataSourceObj))
            {
                return dataSourceObj?.ToString() ?? "default";
            }
            return "default";
        }

        /// <summary>
        /// Set symbol info for this strategy
        /// </summary>
        public void SetSymbolInfo(string symbol, int compressionMinutes, string dataSource = "default")
        {
            Parameters["Symbol"] = symbol;
            Parameters["CompressionMinutes"] = compressionMinutes;
            Parameters["DataSource"] = dataSource;
        }

        /// <summary>
        /// Get formatted timeframe display string
        /// </summary>
        public string GetTimeframeDisplay()
        {
            int compression = GetCompressionMinutes();
            
            // Negative values are period codes rather than minutes. Any other value is shown as
            // minutes, so 45 gives "45m" and -4 gives "-4m".
            switch (compression)
            {
                case 1: return "1m";
                case 5: return "5m";
                case 15: return "15m";
                case 30: return "30m";
                case 60: return "60m";
                case 120: return "120m";
                case 240: return "240m";
                case Compression.Daily: return "Daily";
                case Compression.Weekly: return "Weekly";
                case Compression.Monthly: return "Monthly";
                default: return $"{compression}m"; // Default to minutes representation
            }
        }

        public override string ToString()
        {
            // With no symbol set this reads like "Name -  (30m)", since GetSymbol returns "".
            return $"{Name} - {GetSymbol()} ({GetTimeframeDisplay()})";
        }
    }
}
