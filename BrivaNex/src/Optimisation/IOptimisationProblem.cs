using System.Collections.Generic;
using BrivaNex.AlgoSetup;

namespace BrivaNex.Optimisation
{
    /// <summary>
    /// Defines an optimisation problem to be solved by solvers.
    /// </summary>
    public interface IOptimisationProblem
    {
        /// <summary>
        /// Parameter grid mapping each parameter name to its (min, max, step) range.
        /// </summary>
        IReadOnlyDictionary<string, (int Min, int Max, int Step)> ParameterGrid { get; }

        /// <summary>
        /// Executes a single trial using the given parameter values and returns the trial's metrics.
        /// </summary>
        ParameterOptimizer.Result RunTrial(IReadOnlyDictionary<string, int> parameters);
    }
}
