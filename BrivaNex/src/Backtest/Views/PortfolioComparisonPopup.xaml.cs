/*
 * Plain data holders for comparing strategies: aggregate performance figures, named equity curves
 * made of time/value points, and a record pairing a strategy definition with its backtest result,
 * symbol and source. No calculation happens here; the values are filled and read elsewhere.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.Backtest.Views
{
    /// <summary>
    /// Aggregated performance figures of a portfolio used in strategy comparison
    /// </summary>
    public class PortfolioPerformance
    {
        public double TotalProfit { get; set; }
        public int TotalTrades { get; set; }
        public int WinningTrades { get; set; }
        public int LosingTrades { get; set; }
        public double WinRate { get; set; }
        public double ProfitFactor { get; set; }
        public double MaxDrawdown { get; set; }
        public double SQN { get; set; }
        
        // Trade direction metrics
        public int LongTrades { get; set; }
        public double LongProfit { get; set; }
        public int ShortTrades { get; set; }
        public double ShortProfit { get; set; }
        
        // Curve data for charts
        public List<EquityPoint> EquityPoints { get; set; } = new();
        /// <summary>
        /// Both curve lists start empty rather than null, so callers can add points without a null
        /// check.
        /// </summary>
        public List<EquityPoint> DrawdownPoints { get; set; } = new();
    }

    public class EquityCurveData
    {
        public string StrategyName { get; set; }
        /// <summary>
        /// Starts as an empty list for the same reason.
        /// </summary>
        public List<EquityPoint> Points { get; set; } = new List<EquityPoint>();
    }

    public class EquityPoint
    {
        /// <summary>
        /// X is the timestamp and Y the plotted value of one chart point.
        /// </summary>
        public DateTime X { get; set; }
        public double Y { get; set; }
    }

    public class StrategyComparisonResult
    {
        public StrategyDefinition Strategy { get; set; }
        public BacktestResult BacktestResult { get; set; }
        public string Symbol { get; set; }
        public string Source { get; set; }
    }
}
