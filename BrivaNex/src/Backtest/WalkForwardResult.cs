using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Represents the result of a walk-forward price series optimization process,
    /// extending standard backtest results with walk-forward specific metrics.
    /// </summary>
    public class WalkForwardResult : BacktestResult
    {
        /// <summary>
        /// Gets or sets the collection of optimization periods (in/out of sample pairs).
        /// </summary>
        public List<WalkForwardPeriod> OptimizationPeriods { get; set; } = new List<WalkForwardPeriod>();

        /// <summary>
        /// Gets or sets the performance summary of the training periods.
        /// </summary>
        public TrainingTestSummary TrainingSummary { get; set; }

        /// <summary>
        /// Gets or sets the performance summary of the testing periods.
        /// </summary>
        public TrainingTestSummary TestingSummary { get; set; }

        /// <summary>
        /// Gets or sets the analysis of how parameters evolved over time.
        /// </summary>
        public ParameterStabilityAnalysis ParameterEvolution { get; set; }

        /// <summary>
        /// Gets or sets the optimization configuration used for this walk-forward analysis.
        /// </summary>
        public WalkForwardConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets or sets the correlation between in-sample and out-of-sample performance.
        /// </summary>
        public double TrainingTestCorrelation { get; set; }

        /// <summary>
        /// Gets or sets the decay in performance from in-sample to out-of-sample.
        /// </summary>
        public double OutOfSampleDecay { get; set; }

        /// <summary>
        /// Gets or sets the robustness score of the parameters (0-1, higher is better).
        /// </summary>
        public double ParameterRobustness { get; set; }

        /// <summary>
        /// Gets or sets the total number of optimizations performed.
        /// </summary>
        public int TotalOptimizations { get; set; }

        /// <summary>
        /// Gets whether this result is from a walk-forward analysis.
        /// </summary>
        public bool IsWalkForwardResult => true;
    }
}
