using System;
using System.IO;
using Newtonsoft.Json;
using BrivaNex.RotationEngine.Models;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Configuration for a single watchlist
    /// </summary>
    public class WatchlistConfig
    {
        /// <summary>
        /// Name of the watchlist
        /// </summary>
        public string WatchlistName { get; set; } = string.Empty;

        /// <summary>
        /// Whether watchlist is active. Default: true
        /// </summary>
        public bool Active { get; set; } = true;

        /// <summary>
        /// Start date for backtest period
        /// </summary>
        public DateTime StartDate { get; set; } = DateTime.Now.AddYears(-2);

        /// <summary>
        /// End date for backtest period. Default: DateTime.Now
        /// </summary>
        public DateTime EndDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Strategy name. Default: "Momentum (ROC)"
        /// </summary>
        public string StrategyName { get; set; } = "Momentum (ROC)";

        /// <summary>
        /// Allocation method. Default: "Fixed Amount"
        /// </summary>
        public string AllocationMethod { get; set; } = "Fixed Amount";

        /// <summary>
        /// Rebalance frequency in days. Default: 15
        /// </summary>
        public int NumDays { get; set; } = 15;

        /// <summary>
        /// Number of top stocks to select. Default: 2
        /// </summary>
        public int TopN { get; set; } = 2;

        /// <summary>
        /// Lookback period in days. Default: 50
        /// </summary>
        public int LookbackPeriod { get; set; } = 50;

        /// <summary>
        /// Initial cash allocation. Default: 100000
        /// </summary>
        public double InitialCash { get; set; } = 100000;

        /// <summary>
        /// Whether to use offset. Default: true
        /// </summary>
        public bool UseOffset { get; set; } = true;

        // ========================================================================
        // Risk Management and Safety Features
        // ========================================================================

        /// <summary>
        /// Display name of the market regime index
        /// </summary>
        public string RegimeIndex { get; set; } = string.Empty;

        /// <summary>
        /// Regime detection configuration (EMA periods and calculation mode)
        /// </summary>
        public RegimeConfiguration RegimeConfig { get; set; } = new RegimeConfiguration();

        /// <summary>
        /// Stock filter configuration (price filters and position ranking)
        /// </summary>
        public StockFilterConfiguration StockFilterConfig { get; set; } = new StockFilterConfiguration();

        /// <summary>
        /// Apply regime filtering before stock selection
        /// </summary>
        public bool ApplyRegimeFilter { get; set; }

        /// <summary>
        /// Use real-time prices for backtest
        /// </summary>
        public bool UseLiveTradingMode { get; set; }

        /// <summary>
        /// Stop Loss percentage for individual stock positions
        /// </summary>
        public double? StopLossPercent { get; set; }

        /// <summary>
        /// Take Profit percentage for individual stock positions
        /// </summary>
        public double? TakeProfitPercent { get; set; }

        /// <summary>
        /// Transaction cost percentage applied on buy/sell
        /// </summary>
        public double? TransactionCostPercent { get; set; }

        /// <summary>
        /// Date of the last rebalance
        /// </summary>
        public DateTime? LastRebalanceDate { get; set; }

        /// <summary>
        /// Date of the next rebalance
        /// </summary>
        public DateTime? NextRebalanceDate { get; set; }

        /// <summary>
        /// Days until next rebalance
        /// </summary>
        public int? DaysToNextRebalance { get; set; }

        /// <summary>
        /// Use WebEOD for data download. Default: true
        /// </summary>
        public bool UseWebEOD { get; set; } = true;

        /// <summary>
        /// Path to watchlist CSV file
        /// </summary>
        public string WatchlistFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Cached summary for performance
        /// </summary>
        [JsonIgnore]
        public WatchlistSummary? CachedSummary { get; set; }

        /// <summary>
        /// Validates the watchlist configuration
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when validation fails</exception>
        public void Validate()
        {
            // Checks run in order and throw on the first failure. The name is checked first so
            // that later messages can quote it.
            if (string.IsNullOrWhiteSpace(WatchlistName))
            {
                throw new ArgumentException("Watchlist name cannot be empty");
            }

            // A blank path fails here before the file system is touched.
            if (string.IsNullOrWhiteSpace(WatchlistFilePath))
            {
                throw new ArgumentException($"Watchlist file path not specified for '{WatchlistName}'");
            }

            // The path is tested exactly as stored. A relative path resolves against the process's
            // current directory, not through ConfigMapper.ResolveWatchlistPath. This throws
            // FileNotFoundException, which is an IOException, not an ArgumentException, so callers
            // must catch both.
            if (!File.Exists(WatchlistFilePath))
            {
                throw new FileNotFoundException($"Watchlist file not found: {WatchlistFilePath}");
            }

            // The same strictly-positive rules apply as in SavedBacktestConfig. Dates, risk
            // percentages and the regime settings are not checked here.
            if (TopN <= 0)
            {
                throw new ArgumentException($"TopN must be greater than zero for '{WatchlistName}'");
            }

            if (LookbackPeriod <= 0)
            {
                throw new ArgumentException($"Lookback period must be greater than zero for '{WatchlistName}'");
            }

            if (NumDays <= 0)
            {
                throw new ArgumentException($"Rebalance frequency must be greater than zero for '{WatchlistName}'");
            }

            if (InitialCash <= 0)
            {
                throw new ArgumentException($"Initial cash must be greater than zero for '{WatchlistName}'");
            }
        }

        /// <summary>
        /// Gets human-readable rebalance frequency string
        /// </summary>
        /// <returns>Human-readable rebalance frequency (Weekly, Bi-Weekly, Monthly, or day count)</returns>
        public string GetRebalanceFrequencyDisplay()
        {
            // Only exact matches get a label, and the labels count NumDays as trading days: 5 is a
            // week, 10 is two weeks and 20 is a month. Every other value, including the default
            // 15, shows as a count, such as "15 days".
            return NumDays switch
            {
                5 => "Weekly",
                10 => "Bi-Weekly",
                20 => "Monthly",
                _ => $"{NumDays} days"
            };
        }
    }
}
