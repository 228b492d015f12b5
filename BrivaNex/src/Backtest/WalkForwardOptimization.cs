using System;
using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Represents a single period in walk-forward optimization.
    /// </summary>
    public class WalkForwardPeriod
    {
        /// <summary>
        /// Start date of the in-sample (training) period.
        /// </summary>
        public DateTime TrainingStart { get; set; }

        /// <summary>
        /// End date of the in-sample (training) period.
        /// </summary>
        public DateTime TrainingEnd { get; set; }

        /// <summary>
        /// Start date of the out-of-sample (testing) period.
        /// </summary>
        public DateTime TestingStart { get; set; }

        /// <summary>
        /// End date of the out-of-sample (testing) period.
        /// </summary>
        public DateTime TestingEnd { get; set; }

        /// <summary>
        /// Performance metrics for the training (in-sample) period.
        /// </summary>
        public BacktestResult TrainingResult { get; set; }

        /// <summary>
        /// Performance metrics for the testing (out-of-sample) period.
        /// </summary>
        public BacktestResult TestingResult { get; set; }

        /// <summary>
        /// Optimized parameters for this period.
        /// </summary>
        public Dictionary<string, object> OptimizedParameters { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Measure of parameter stability compared to previous periods.
        /// </summary>
        public double ParameterStability { get; set; }

        /// <summary>
        /// Optimization iteration index for tracking which optimization corresponds to this period.
        /// </summary>
        public int OptimizationIndex { get; set; }
    }

    /// <summary>
    /// Represents a summary of training/testing performance for an optimization cycle.
    /// </summary>
    public class TrainingTestSummary
    {
        /// <summary>
        /// Total profit/loss percentage.
        /// </summary>
        public double TotalProfit { get; set; }

        /// <summary>
        /// Win rate percentage.
        /// </summary>
        public double WinRate { get; set; }

        /// <summary>
        /// Maximum drawdown percentage.
        /// </summary>
        public double MaxDrawdown { get; set; }

        /// <summary>
        /// Profit factor (gross profit / gross loss).
        /// </summary>
        public double ProfitFactor { get; set; }

        /// <summary>
        /// Number of total trades.
        /// </summary>
        public int TotalTrades { get; set; }

        /// <summary>
        /// Average profit per winning trade.
        /// </summary>
        public double AverageWin { get; set; }

        /// <summary>
        /// Average loss per losing trade.
        /// </summary>
        public double AverageLoss { get; set; }

        /// <summary>
        /// Risk-adjusted return (Sharpe ratio).
        /// </summary>
        public double SharpeRatio { get; set; }

        /// <summary>
        /// Total duration of the test/train period.
        /// </summary>
        public TimeSpan TotalDuration { get; set; }
    }

    /// <summary>
    /// Represents the walk-forward analysis parameter stability score for the strategy.
    /// Higher is better (1.0 is perfect stability).
    /// </summary>
    public class ParameterStabilityAnalysis
    {
        /// <summary>
        /// Overall stability score of all parameters (0-1, where 1 is perfect stability).
        /// </summary>
        public double OverallStability { get; set; }

        /// <summary>
        /// Dictionary of parameter stability scores (0-1, where 1 is perfect stability).
        /// </summary>
        public Dictionary<string, double> ParameterVariability { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// List of parameter evolution over time (timestamp, parameters).
        /// </summary>
        public List<(DateTime Timestamp, Dictionary<string, object> Parameters)> ParameterEvolution { get; set; } = 
            new List<(DateTime, Dictionary<string, object>)>();

        /// <summary>
        /// Parameter ranges (min, max, optimal) for each parameter.
        /// </summary>
        public Dictionary<string, (double Min, double Max, double Optimal)> ParameterRanges { get; set; } = 
            new Dictionary<string, (double, double, double)>();
    }

    /// <summary>
    /// Specialized configuration options for walk-forward optimization.
    /// </summary>
    public class WalkForwardConfiguration
    {
        /// <summary>
        /// Number of bars for in-sample optimization.
        /// </summary>
        public int InSampleBars { get; set; }

        /// <summary>
        /// Start date for the first optimization period.
        /// </summary>
        public DateTime OptimizationStartDate { get; set; }

        /// <summary>
        /// End date for the last optimization period.
        /// </summary>
        public DateTime OptimizationEndDate { get; set; }

        /// <summary>
        /// Strategy name being optimized.
        /// </summary>
        public string StrategyName { get; set; }

        /// <summary>
        /// Training period in months.
        /// </summary>
        public int TrainMonths { get; set; }

        /// <summary>
        /// Testing period in months.
        /// </summary>
        public int TestMonths { get; set; }

        /// <summary>
        /// List of optimized parameter names.
        /// </summary>
        public List<string> OptimizedParameters { get; set; } = new List<string>();

        /// <summary>
        /// Optimization frequency (1 = every period, 2 = every other period, etc).
        /// </summary>
        public int OptimizationFrequency { get; set; } = 1;

        /// <summary>
        /// Whether to use parameter stability throttling (gradually changing parameters).
        /// </summary>
        public bool EnableParameterThrottling { get; set; } = true;

        /// <summary>
        /// The throttling factor (higher means smoother transitions, lower means more responsive).
        /// </summary>
        public double ThrottlingFactor { get; set; } = 2.0;
    }
}
