using System;
using Newtonsoft.Json;
using BrivaNex.RotationEngine.Models;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Individual saved backtest/forward test configuration
    /// </summary>
    public class SavedBacktestConfig
    {
        /// <summary>
        /// Configuration name for identification
        /// </summary>
        public string ConfigName { get; set; } = string.Empty;
        
        /// <summary>
        /// Filename for saving (usually ConfigName + .json)
        /// </summary>
        [JsonIgnore]
        public string FileName => SanitizeFileName(ConfigName) + ".json";
        
        /// <summary>
        /// Date when configuration was created
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Date when configuration was last modified
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Start date for backtest period
        /// </summary>
        public DateTime StartDate { get; set; } = DateTime.Now.AddYears(-2);
        
        /// <summary>
        /// End date for backtest period
        /// </summary>
        public DateTime EndDate { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Strategy name (e.g., "Momentum (ROC)")
        /// </summary>
        public string StrategyName { get; set; } = "Momentum (ROC)";
        
        /// <summary>
        /// Allocation method (e.g., "Fixed Amount")
        /// </summary>
        public string AllocationMethod { get; set; } = "Fixed Amount";
        
        /// <summary>
        /// Momentum lookback period in days
        /// </summary>
        public int LookbackPeriod { get; set; } = 50;
        
        /// <summary>
        /// Number of top stocks to select
        /// </summary>
        public int TopN { get; set; } = 2;
        
        /// <summary>
        /// Number of days between rebalances
        /// </summary>
        public int NumDays { get; set; } = 15;
        
        /// <summary>
        /// Initial starting cash amount
        /// </summary>
        public double InitialCash { get; set; } = 100000;
        
        /// <summary>
        /// Use market open offset
        /// </summary>
        public bool UseOffset { get; set; } = true;
        
        /// <summary>
        /// Use WebEOD for data download
        /// </summary>
        public bool UseWebEOD { get; set; } = true;
        
        /// <summary>
        /// Symbols (comma-separated or from watchlist)
        /// </summary>
        public string Symbols { get; set; } = string.Empty;
        
        /// <summary>
        /// Watchlist file path
        /// </summary>
        public string WatchlistFilePath { get; set; } = string.Empty;
        
        /// <summary>
        /// Watchlist name
        /// </summary>
        public string WatchlistName { get; set; } = string.Empty;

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
        /// Transaction cost percentage (brokerage, taxes applied on buy/sell)
        /// </summary>
        public double? TransactionCostPercent { get; set; }

        // ========================================================================
        // Validation Methods
        // ========================================================================

        /// <summary>
        /// Sanitizes a filename by removing invalid characters
        /// </summary>
        /// <param name="name">Name to sanitize</param>
        /// <returns>Sanitized filename</returns>
        private static string SanitizeFileName(string name)
        {
            // Null or blank names map to "Untitled", so the file name becomes "Untitled.json".
            // Unnamed configs would all share that one name.
            if (string.IsNullOrWhiteSpace(name))
                return "Untitled";
            
            // The set of invalid characters comes from the platform, so a name that sanitizes the
            // same way on one OS may not on another.
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            // Each run of invalid characters is removed and the remaining pieces are joined with
            // "_". For example, "a/b/c" becomes "a_b_c", and "a//b" becomes "a_b" because
            // RemoveEmptyEntries drops the empty piece. "/x/" becomes "x", because no underscore
            // is added at the ends. A name made only of invalid characters yields "", giving
            // ".json" rather than "Untitled.json".
            return string.Join("_", name.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        /// <summary>
        /// Validates the configuration
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when validation fails</exception>
        public void Validate()
        {
            // Checks run in order and throw on the first failure. A config that passes never takes
            // the "Untitled" branch of SanitizeFileName.
            if (string.IsNullOrWhiteSpace(ConfigName))
                throw new System.ArgumentException("Configuration name cannot be empty");

            // Either source is enough here. Neither the symbol text nor the watchlist file's
            // existence is checked at this point.
            if (string.IsNullOrWhiteSpace(Symbols) && string.IsNullOrWhiteSpace(WatchlistFilePath))
                throw new System.ArgumentException("Either symbols or watchlist file must be specified");

            // The numeric checks below require strictly positive values, and the defaults 2, 50,
            // 15 and 100000 all pass. Dates and the optional percentages are left unchecked, so a
            // start date after the end date passes.
            if (TopN <= 0)
                throw new System.ArgumentException("Symbols to hold must be greater than zero");

            if (LookbackPeriod <= 0)
                throw new System.ArgumentException("Lookback period must be greater than zero");

            if (NumDays <= 0)
                throw new System.ArgumentException("Rebalance frequency must be greater than zero");

            if (InitialCash <= 0)
                throw new System.ArgumentException("Initial capital must be greater than zero");
        }
    }
}
