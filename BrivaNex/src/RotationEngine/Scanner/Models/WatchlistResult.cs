using System;
using System.Collections.Generic;

namespace BrivaNex.RotationEngine.Scanner.Models
{
    /// <summary>
    /// Results from running a strategy with a specific offset on a watchlist
    /// </summary>
    public class WatchlistResult
    {
        /// <summary>
        /// Watchlist name
        /// </summary>
        public string WatchlistName { get; set; } = string.Empty;
        
        /// <summary>
        /// Watchlist file path
        /// </summary>
        public string WatchlistPath { get; set; } = string.Empty;
        
        /// <summary>
        /// Offset days used for this scan
        /// </summary>
        public int OffsetDays { get; set; }
        
        /// <summary>
        /// Actual start date after offset was applied
        /// </summary>
        public DateTime? ActualStartDate { get; set; }
        
        /// <summary>
        /// Error message if scan failed
        /// </summary>
        public string? Error { get; set; }
        
        /// <summary>
        /// Indicates if the scan was successful
        /// </summary>
        public bool IsSuccessful => string.IsNullOrEmpty(Error);
        
        /// <summary>
        /// CAGR (Compound Annual Growth Rate)
        /// </summary>
        public double CAGR => Metrics.TryGetValue("CAGR", out var cagr) ? cagr : 0;
        
        /// <summary>
        /// Strategy name used
        /// </summary>
        public string StrategyName { get; set; } = string.Empty;
        
        /// <summary>
        /// Allocation method used
        /// </summary>
        public string AllocationMethod { get; set; } = string.Empty;
        
        /// <summary>
        /// First trade date in the backtest (null if no trades)
        /// </summary>
        public DateTime? FirstTradeDate { get; set; }
        
        /// <summary>
        /// Last trade date in the backtest (null if no trades)
        /// </summary>
        public DateTime? LastTradeDate { get; set; }
        
        /// <summary>
        /// Days difference between reference date and next trade
        /// </summary>
        public int? DaysToNextTrade { get; set; }
        
        /// <summary>
        /// Performance metrics for this watchlist
        /// </summary>
        public Dictionary<string, double> Metrics { get; set; } = new Dictionary<string, double>();
        
        /// <summary>
        /// Equity curve data
        /// </summary>
        public List<(DateTime Date, double Value)> EquityCurve { get; set; } = new List<(DateTime, double)>();
        
        /// <summary>
        /// Excluded symbols during this scan
        /// </summary>
        public List<string> ExcludedSymbols { get; set; } = new List<string>();
        
        /// <summary>
        /// Number of symbols in original watchlist file before filtering
        /// </summary>
        public int NumSymbols { get; set; }
        
        /// <summary>
        /// Initial cash used for calculations
        /// </summary>
        public double InitialCash { get; set; }
        
        /// <summary>
        /// Final portfolio value
        /// </summary>
        public double FinalValue { get; set; }
        
        /// <summary>
        /// Maximum drawdown percentage
        /// </summary>
        public double MaxDrawdown => Metrics.TryGetValue("Max Drawdown", out var drawdown) ? drawdown : 0;
        
        /// <summary>
        /// Win rate percentage
        /// </summary>
        public double WinRate => Metrics.TryGetValue("Win Rate", out var winRate) ? winRate : 0;
        
        /// <summary>
        /// Total gains
        /// </summary>
        public double TotalGains => Metrics.TryGetValue("Total Gains", out var gains) ? gains : 0;
        
        /// <summary>
        /// Total losses
        /// </summary>
        public double TotalLosses => Metrics.TryGetValue("Total Losses", out var losses) ? losses : 0;

        /// <summary>
        /// Calculate end date of the offset period (start date + offset days)
        /// </summary>
        public DateTime? OffsetEndDate => ActualStartDate?.AddDays(OffsetDays);
        
        /// <summary>
        /// Calculate total return percentage
        /// </summary>
        public double TotalReturn => InitialCash > 0 ? ((FinalValue - InitialCash) / InitialCash) * 100 : 0;
    }
}
