using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using BrivaNex.RotationEngine.Models;

namespace BrivaNex.RotationEngine.Scanner.Models
{
    /// <summary>
    /// Configuration for watchlist scanning operations
    /// </summary>
    public class ScannerConfiguration
    {
        // ===== WATCHLIST CONFIGURATION =====
        
        /// <summary>
        /// Path to folder containing watchlist .txt files
        /// </summary>
        [Required]
        public string WatchlistFolder { get; set; } = @"C:\Watchlists";

        // ===== DATA CONFIGURATION =====
        
        /// <summary>
        /// Path to folder containing OHLCV CSV files
        /// </summary>
        public string DataPath { get; set; } = @"C:\Trend Analyser\Data\NSECsv";

        // ===== DATE RANGE =====
        
        /// <summary>
        /// Backtest start date
        /// </summary>
        [Required]
        public DateTime StartDate { get; set; } = DateTime.Now.AddYears(-2);
        
        /// <summary>
        /// Backtest end date
        /// </summary>
        [Required]
        public DateTime EndDate { get; set; } = DateTime.Now.AddDays(-1);

        // ===== STRATEGY PARAMETERS =====
        
        /// <summary>
        /// Number of top symbols to hold
        /// </summary>
        [Range(1, 20)]
        public int TopN { get; set; } = 2;
        
        /// <summary>
        /// Momentum lookback period in days
        /// </summary>
        [Range(1, 200)]
        public int MomentumLookback { get; set; } = 50;

        // ===== PORTFOLIO SETTINGS =====
        
        /// <summary>
        /// Initial portfolio capital
        /// </summary>
        [Range(1000, double.MaxValue)]
        public double InitialCash { get; set; } = 100000;

        // ===== OFFSET CONFIGURATION =====

        /// <summary>
        /// Number of days for momentum-based offsetting
        /// </summary>
        [Range(1, 90)]
        public int NumDays { get; set; } = 15;

        // ===== MULTIPLE STRATEGY/ALLOCATION SUPPORT =====

        /// <summary>
        /// List of strategies to test against all watchlists
        /// </summary>
        public List<string> Strategies { get; set; } = new() { "Momentum (ROC)" };

        /// <summary>
        /// List of allocation methods to test across all watchlists
        /// </summary>
        public List<string> AllocationMethods { get; set; } = new() { "Fixed Amount" };

        // ===== PERFORMANCE SETTINGS =====

        /// <summary>
        /// Maximum number of concurrent workers (1 = sequential, 4+ = parallel)
        /// </summary>
        [Range(1, 16)]
        public int MaxWorkers { get; set; } = 4;

        /// <summary>
        /// Use web-based EOD data instead of CSV files for backtesting
        /// </summary>
        public bool UseWebEOD { get; set; } = false;

        /// <summary>
        /// Market regime index symbol (default: NIFTY)
        /// </summary>
        public string? RegimeIndex { get; set; } = null;

        /// <summary>
        /// Regime filter settings, read on RegimeIndex when ApplyRegimeFilter is set
        /// </summary>
        public RegimeConfiguration? RegimeConfig { get; set; }
        
        /// <summary>
        /// Go to cash on rebalances where the regime index is not bullish
        /// </summary>
        public bool ApplyRegimeFilter { get; set; }
        
        /// <summary>
        /// Stop loss, take profit and transaction cost in percent (null = off)
        /// </summary>
        public double? StopLossPercent { get; set; }
        public double? TakeProfitPercent { get; set; }
        public double? TransactionCostPercent { get; set; }
        
        /// <summary>
        /// Stock-level filters applied to the ranked symbols
        /// </summary>
        public StockFilterConfiguration? StockFilterConfig { get; set; }

        /// <summary>
        /// Enable offset simulation for each watchlist
        /// </summary>
        public bool UseOffset { get; set; } = true;

        /// <summary>
        /// Validate configuration
        /// </summary>
        public void Validate()
        {
            // Validate checks only these rules; the Range attributes, such as MaxWorkers 1 to 16,
            // are not enforced here, and SemaphoreSlim throws when MaxWorkers is below 1.
            if (string.IsNullOrWhiteSpace(WatchlistFolder))
            {
                throw new ArgumentException("Watchlist folder is required");
            }

            // DataPath may be empty only when UseWebEOD is set.
            if (!UseWebEOD && string.IsNullOrWhiteSpace(DataPath))
            {
                throw new ArgumentException("Data path is required when not using WebEOD");
            }

            // Equal dates are rejected, so the range always spans at least some time.
            if (StartDate >= EndDate)
            {
                throw new ArgumentException("Start date must be before end date");
            }

            // A null list passes this check because null?.Any() is null, not false; the scanner
            // then throws when it reads Count.
            if (Strategies?.Any() == false)
            {
                throw new ArgumentException("At least one strategy must be selected");
            }

            // Same null behaviour as Strategies: only an empty list is rejected here.
            if (AllocationMethods?.Any() == false)
            {
                throw new ArgumentException("At least one allocation method must be selected");
            }

            // Only the lower bound is checked; the scanner also caps TopN at each watchlist's
            // symbol count.
            if (TopN <= 0)
            {
                throw new ArgumentException("TopN must be greater than 0");
            }

            // Any positive amount passes, even though the Range attribute declares a minimum of
            // 1000.
            if (InitialCash <= 0)
            {
                throw new ArgumentException("Initial cash must be greater than 0");
            }
        }
    }
}
