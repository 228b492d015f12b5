using System;
using System.Collections.Generic;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Configuration for a backtesting run
    /// </summary>
    public class BacktestConfiguration
    {
        /// <summary>
        /// List of symbols to analyze
        /// </summary>
        public List<string> Symbols { get; set; } = new List<string>();
        
        /// <summary>
        /// Path to data files
        /// </summary>
        public string DataPath { get; set; } = string.Empty;
        
        /// <summary>
        /// Start date for backtest
        /// </summary>
        public DateTime StartDate { get; set; }
        
        /// <summary>
        /// End date for backtest
        /// </summary>
        public DateTime EndDate { get; set; }
        
        /// <summary>
        /// Number of days for backtest (alternative to EndDate)
        /// </summary>
        public int? NumDays { get; set; }
        
        /// <summary>
        /// Days to offset from the start date
        /// </summary>
        public int OffsetDays { get; set; } = 0;
        
        /// <summary>
        /// Number of top symbols to select
        /// </summary>
        public int TopN { get; set; } = 2;
        
        /// <summary>
        /// Number of top symbols to skip before selecting TopN
        /// </summary>
        public int SkipTopX { get; set; } = 0;
        
        /// <summary>
        /// Momentum calculation lookback period in days
        /// </summary>
        public int MomentumLookback { get; set; } = 50;
        
        /// <summary>
        /// Initial cash amount
        /// </summary>
        public double InitialCash { get; set; } = 100000;
        
        /// <summary>
        /// Strategy to use for selection
        /// </summary>
        public string StrategyName { get; set; } = "Momentum (ROC)";
        
        /// <summary>
        /// Capital allocation method
        /// </summary>
        public string AllocationMethod { get; set; } = "Compounding";
        
        /// <summary>
        /// Whether to use WebEOD data instead of local files
        /// </summary>
        public bool UseWebEOD { get; set; } = true;
        
        /// <summary>
        /// Whether to use live trading mode
        /// </summary>
        public bool UseLiveTradingMode { get; set; } = false;
        
        /// <summary>
        /// Index ticker to use for regime analysis (e.g., "$SPX", "$RUT")
        /// </summary>
        public string? RegimeIndex { get; set; }
        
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
        /// Validates the configuration
        /// </summary>
        public void Validate()
        {
            // Checks run in the order shown and stop at the first failure, so only one message is
            // reported per call. NumDays, OffsetDays and SkipTopX are not checked here.
            if (Symbols == null || Symbols.Count == 0)
                throw new ArgumentException("At least one symbol must be specified");
                
            // Equal dates are rejected as well, so a backtest must cover at least some span of
            // time. This compares EndDate directly even when NumDays is set, so EndDate still has
            // to be later than StartDate.
            if (StartDate >= EndDate)
                throw new ArgumentException("Start date must be before end date");
                
            // Zero is rejected because selecting no symbols would leave nothing to hold.
            if (TopN <= 0)
                throw new ArgumentException("TopN must be greater than zero");
                
            // A lookback must be at least one day for a momentum calculation to have any prior
            // price to compare against.
            if (MomentumLookback <= 0)
                throw new ArgumentException("Lookback period must be greater than zero");
                
            // Zero cash is rejected, which also keeps the TotalReturn calculation in
            // WatchlistResult from falling back to 0.
            if (InitialCash <= 0)
                throw new ArgumentException("Initial cash must be greater than zero");
        }
    }
}
