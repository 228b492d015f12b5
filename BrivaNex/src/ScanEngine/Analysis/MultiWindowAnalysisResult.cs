namespace BrivaNex.ScanEngine.Analysis
{
    /// <summary>
    /// Enhanced analysis result supporting multiple time windows for performance window analysis.
    ///
    /// This class extends the basic AnalysisResult to provide comprehensive multi-window analysis including:
    /// - Short (90 days), Medium (250 days), and Long (600 days) window performance metrics
    /// - Consistency scoring across different time horizons
    /// - Performance trend detection (improving, stable, degrading)
    /// - Window-specific metrics like Profit Factor, P&L, Drawdown, and Trade counts
    ///
    /// The enhanced results enable strategy evaluation that considers both short-term and long-term
    /// performance characteristics, helping identify strategies that work well across different
    /// market conditions and time periods.
    /// </summary>  
    public class MultiWindowAnalysisResult : AnalysisResult
    {
        // Per-window performance metrics
        public double ProfitFactor90 { get; set; }
        /// <summary>
        /// The scan row shows positive infinity as "8" and exactly 0 as "N/A".
        /// </summary>
        public double ProfitFactor250 { get; set; }
        public double ProfitFactor600 { get; set; }
        
        public double WinRate90 { get; set; }
        public double WinRate250 { get; set; }
        public double WinRate600 { get; set; }
        
        public int TotalTrades90 { get; set; }
        public int TotalTrades250 { get; set; }
        public int TotalTrades600 { get; set; }
        
        public double TotalProfit90 { get; set; }
        public double TotalProfit250 { get; set; }
        public double TotalProfit600 { get; set; }
        
        public double MaxDrawdown90 { get; set; }
        public double MaxDrawdown250 { get; set; } 
        public double MaxDrawdown600 { get; set; }
        
        // Enhanced analysis fields
        public double ConsistencyScore { get; set; }        // Higher = more consistent across windows
        public bool IsConsistentPerformer { get; set; }     // Computed based on consistency criteria
        /// <summary>
        /// Background colouring matches "Improving", "Degrading" and "Stable" exactly; any other
        /// text is left transparent.
        /// </summary>
        public string PerformanceTrend { get; set; }        // "Improving", "Stable", "Degrading"
        public double PerformanceScore { get; set; }        // Composite score across all windows
        public string TrendIndicator { get; set; }          // Trend symbol for UI display
        
        // Actual window sizes used (may differ from requested if insufficient data)
        public int ActualShortWindow { get; set; }
        public int ActualMediumWindow { get; set; } 
        public int ActualLongWindow { get; set; }
        
        /// <summary>
        /// Creates a multi-window error result with default values for all windows
        /// </summary>
        public new static MultiWindowAnalysisResult CreateError(string message)
        {
            return new MultiWindowAnalysisResult
            {
                IsError = true,
                ErrorMessage = message,
                TotalProfit = 0,
                ProfitFactor = 0,
                WinRate = 0,
                TotalTrades = 0,
                MaxDrawdown = 0,
                CurrentSignal = "Error: " + message,
                UnrealizedPL = 0,
                HasOpenPosition = false,
                NextDayAction = "Error",
                LastClose = 0,
                
                // Initialize multi-window fields
                TotalProfit90 = 0, TotalProfit250 = 0, TotalProfit600 = 0,
                MaxDrawdown90 = 0, MaxDrawdown250 = 0, MaxDrawdown600 = 0,
                ConsistencyScore = 0, IsConsistentPerformer = false,
                PerformanceTrend = "Error", PerformanceScore = 0,
                TrendIndicator = "?", ActualShortWindow = 0, ActualMediumWindow = 0, ActualLongWindow = 0
            };
        }
    
    }
}
