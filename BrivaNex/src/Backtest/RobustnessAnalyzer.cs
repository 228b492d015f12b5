/*
 * Scores each parameter set from a sweep by comparing its total profit with sets exactly one step
 * away in a single parameter. AnalyzeRobustness walks every stored result, finds its neighbours,
 * and derives neighbour quality, plateau size and sensitivity from their profits. It folds those
 * into one weighted score, then applies fixed thresholds on profit, trade count, profit factor and
 * drawdown. Results come back sorted by score, highest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Backtest
{
    public class RobustnessAnalyzer
    {
        /// <summary>
        /// Holds only the entries with a non-null result. Each set is compared against all of them,
        /// so work grows with the square of their count.
        /// </summary>
        private readonly List<(Dictionary<string, double> parameters, BacktestResult result)> _allResults;
        /// <summary>
        /// The step for each parameter name sets what counts as one step apart. Every parameter
        /// name in a result needs an entry here, or the lookup throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, (double min, double max, double step)> _parameterRanges;

        public RobustnessAnalyzer(List<(Dictionary<string, double>, BacktestResult)> results,
                         Dictionary<string, (double, double, double)> ranges)
        {
            _allResults = results.Where(r => r.Item2 != null).ToList();
            _parameterRanges = ranges;
        }

        public List<RobustnessResult> AnalyzeRobustness()
        {
            var analyzedResults = new List<RobustnessResult>();

            foreach (var (parameters, result) in _allResults)
            {
                // A set fails the neighbour test against itself because no parameter differs, so it
                // is never in its own neighbour list.
                var neighbors = FindNeighbors(parameters);
                // All three metrics use TotalProfit only. With no neighbours, quality and plateau
                // are 0 and sensitivity is 100, so the score is 0.
                var neighborQuality = CalculateNeighborQuality(result.TotalProfit, neighbors);
                var plateauSize = CalculatePlateauSize(result.TotalProfit, neighbors);
                var sensitivity = CalculateSensitivity(result.TotalProfit, neighbors);
                var robustnessScore = CalculateRobustnessScore(neighborQuality, plateauSize, sensitivity);
                var (isActionable, reason) = DetermineActionability(robustnessScore, result);

                analyzedResults.Add(new RobustnessResult
                {
                    Parameters = parameters,
                    BacktestResult = result,
                    RobustnessScore = robustnessScore,
                    NeighborQuality = neighborQuality,
                    PlateauSize = plateauSize,
                    Sensitivity = sensitivity,
                    IsActionable = isActionable,
                    ActionabilityReason = reason
                });
            }

            // OrderByDescending is stable, so sets with equal scores keep their input order.
            return analyzedResults.OrderByDescending(r => r.RobustnessScore).ToList();
        }

        private List<BacktestResult> FindNeighbors(Dictionary<string, double> targetParameters)
        {
            var neighbors = new List<BacktestResult>();

            foreach (var (parameters, result) in _allResults)
            {
                if (AreParametersNeighbors(targetParameters, parameters))
                {
                    neighbors.Add(result);
                }
            }

            return neighbors;
        }

        private bool AreParametersNeighbors(Dictionary<string, double> target, Dictionary<string, double> candidate)
        {
            if (target.Keys.Count != candidate.Keys.Count) return false;

            var differingParams = 0;
            var exactMatches = 0;

            foreach (var param in target.Keys)
            {
                if (!candidate.ContainsKey(param)) return false;

                var step = _parameterRanges[param].step;
                var diff = Math.Abs(target[param] - candidate[param]);

                // Any difference above the step plus 0.0001 ends the test at once. With step 1, {a
                // 10, b 5} has {a 11, b 5} as a neighbour, but not {a 11, b 6} (two parameters
                // differ) or {a 12, b 5} (two steps away).
                if (diff == 0)
                {
                    exactMatches++;
                }
                else if (diff <= step + 0.0001) // Small tolerance for floating point
                {
                    differingParams++;
                }
                else if (diff > step) // More than one step away
                {
                    return false;
                }
            }

            // Neighbor if exactly one parameter differs by one step, others are exact matches
            return differingParams == 1 && exactMatches >= target.Keys.Count - 1;
        }

        private double CalculateNeighborQuality(double currentProfit, List<BacktestResult> neighbors)
        {
            if (!neighbors.Any()) return 0;

            var neighborProfits = neighbors.Select(n => n.TotalProfit).ToList();
            var avgNeighborProfit = neighborProfits.Average();

            // Score: How close are neighbors to current performance?
            var profitDiff = Math.Abs(currentProfit - avgNeighborProfit);
            // At zero current profit the raw difference is used, so an average that is off by 1 or
            // more already gives a quality of 0.
            var relativeDiff = currentProfit != 0 ? profitDiff / Math.Abs(currentProfit) : profitDiff;

            // Example: a profit of 1000 against a neighbour average of 900 gives a relative
            // difference of 0.1 and a quality of 90. A gap as large as the profit or larger floors
            // at 0.
            return Math.Max(0, 100 - (relativeDiff * 100)); // 0-100 scale
        }

        private int CalculatePlateauSize(double currentProfit, List<BacktestResult> neighbors)
        {
            if (!neighbors.Any()) return 0;

            // At zero current profit the tolerance is 0, so only neighbours with exactly zero
            // profit count.
            var tolerance = Math.Abs(currentProfit) * 0.1; // 10% tolerance
            return neighbors.Count(n => Math.Abs(n.TotalProfit - currentProfit) <= tolerance);
        }

        private double CalculateSensitivity(double currentProfit, List<BacktestResult> neighbors)
        {
            // A count below 2 means at most one set lies one step away.
            if (neighbors.Count < 2) return 100; // Maximum sensitivity/risk

            var neighborProfits = neighbors.Select(n => n.TotalProfit).ToList();
            var stdDev = CalculateStandardDeviation(neighborProfits);
            // A zero mean makes cv double.MaxValue, which the cap turns into 100. Neighbour
            // profits of 800 and 1200 give a mean of 1000, a deviation of 200, a cv of 0.2 and a
            // sensitivity of 20.
            var mean = neighborProfits.Average();

            // Coefficient of variation (normalized measure of dispersion)
            var cv = mean != 0 ? stdDev / Math.Abs(mean) : double.MaxValue;

            // Lower CV = less sensitive = more robust
            return Math.Min(100, cv * 100);
        }

        private double CalculateStandardDeviation(List<double> values)
        {
            if (values.Count < 2) return 0;

            var mean = values.Average();
            // Dividing by the count rather than count minus one gives the population standard
            // deviation.
            var sumOfSquares = values.Select(v => Math.Pow(v - mean, 2)).Average();
            return Math.Sqrt(sumOfSquares);
        }

        private double CalculateRobustnessScore(double neighborQuality, int plateauSize, double sensitivity)
        {
            // Weighted combination of metrics
            var qualityScore = neighborQuality; // 0-100
            // Each neighbour on the plateau adds 10 points, so 10 or more reach the cap.
            var plateauScore = Math.Min(100, plateauSize * 10); // 0-100 (capped)
            var stabilityScore = 100 - sensitivity; // Invert sensitivity (lower sensitivity = higher stability)

            // Example: quality 90, plateau 3 (30 points) and sensitivity 20 (stability 80) give 36
            // + 9 + 24 = 69.0, which fails the 75 threshold used below.
            return Math.Round(qualityScore * 0.4 + plateauScore * 0.3 + stabilityScore * 0.3, 1);
        }

        private (bool isActionable, string reason) DetermineActionability(double robustnessScore, BacktestResult result)
        {
            var reasons = new List<string>();

            // Primary criterion: robustness score
            if (robustnessScore < 75)
            {
                reasons.Add($"Robustness score {robustnessScore:F1} below 75");
            }

            // Additional practical criteria
            if (result.TotalProfit <= 0)
                reasons.Add("Strategy is unprofitable");

            if (result.TotalTrades < 20)
                reasons.Add($"Only {result.TotalTrades} trades (need ≥20)");

            // The drawdown test that follows is skipped when MaxDrawdown is zero and uses the
            // absolute ratio, so a profit of 5000 against a drawdown of 3000 (ratio 1.67) adds a
            // reason.
            if (result.ProfitFactor < 1.3)
                reasons.Add($"Profit factor {result.ProfitFactor:F2} too low (need ≥1.3)");

            // Profit must be at least twice the maximum drawdown
            if (result.MaxDrawdown != 0 && Math.Abs(result.TotalProfit / result.MaxDrawdown) < 2)
                reasons.Add("Poor profit-to-drawdown ratio");

            // Every failed check is kept and joined with semicolons, so the reason lists all
            // shortfalls, not just the first.
            var isActionable = !reasons.Any();
            var reason = isActionable
                ? "✅ ACTIONABLE: Meets all robustness criteria"
                : "❌ " + string.Join("; ", reasons);

            return (isActionable, reason);
        }

        /// <summary>
        /// Pairs one parameter set and its backtest with the derived metrics; Parameters refers to
        /// the same dictionary held in the stored results.
        /// </summary>
        public class RobustnessResult
        {
            public Dictionary<string, double> Parameters { get; set; } = new Dictionary<string, double>();
            public BacktestResult BacktestResult { get; set; }
            public double RobustnessScore { get; set; }
            public double NeighborQuality { get; set; }
            public int PlateauSize { get; set; }
            public double Sensitivity { get; set; }
            public bool IsActionable { get; set; }
            public string ActionabilityReason { get; set; } = string.Empty;
        }
    }
}
