using System;
using System.Collections.Generic;
using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Results from a momentum backtesting analysis
    /// </summary>
    public class BacktestResults
    {
        /// <summary>
        /// Performance metrics (CAGR, Max Drawdown, Win Rate, etc.)
        /// </summary>
        public PerformanceMetrics Metrics { get; set; }
        
        /// <summary>
        /// Summary widget for display
        /// </summary>
        public string Summary { get; set; }
        
        /// <summary>
        /// Backtest start date
        /// </summary>
        public DateTime BacktestStartDate { get; set; }
        
        /// <summary>
        /// Backtest end date
        /// </summary>
        public DateTime BacktestEndDate { get; set; }
        
        /// <summary>
        /// Actual offset start date used
        /// </summary>
        public DateTime? ActualOffsetStartDate { get; set; }
        
        /// <summary>
        /// Days from last trade to end of data (indicates if trading has ceased)
        /// </summary>
        public int? DaysFromLastTradeToDataEnd { get; set; }
        
        /// <summary>
        /// Strategy used for the analysis
        /// </summary>
        public string StrategyUsed { get; set; }
        
        /// <summary>
        /// Allocation method used
        /// </summary>
        public string AllocationMethod { get; set; }
        
        /// <summary>
        /// Initial cash amount used
        /// </summary>
        public double InitialCash { get; set; }
        
        /// <summary>
        /// Final equity value
        /// </summary>
        public double FinalEquity { get; set; }
        
        /// <summary>
        /// Individual trades executed during the backtest
        /// </summary>
        public List<TradeData> Trades { get; set; } = new List<TradeData>();
        
        /// <summary>
        /// Paired trades (entry-exit pairs with calculated PnL)
        /// </summary>
        public List<PairedTrade> PairedTrades { get; set; } = new List<PairedTrade>();
        
        /// <summary>
        /// Equity curve data points
        /// </summary>
        public List<(DateTime Date, double Value)> EquityCurve { get; set; } = new List<(DateTime, double)>();
        
        /// <summary>
        /// Symbols excluded during the backtest
        /// </summary>
        public List<string> ExcludedSymbols { get; set; } = new List<string>();
        
        /// <summary>
        /// Reasons for excluding specific symbols (symbol -> reason code)
        /// </summary>
        public Dictionary<string, string> ExclusionReasons { get; set; } = new Dictionary<string, string>();
        
        /// <summary>
        /// Symbols that trade in the actual backtest but are missing 5-minute data
        /// </summary>
        public List<string> SymbolsMissing5MinData { get; set; } = new List<string>();
        
        /// <summary>
        /// Rank counts of the stock filters (null when they were off)
        /// </summary>
        public StockFilterSummary? StockFilterSummary { get; set; }
    }
}
