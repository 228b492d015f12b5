/*
 * Runs exhaustive searches over a problem's parameter grid. ExpandGrid builds every combination of
 * values, then a search runs one trial per combination, either in order or spread across threads,
 * and returns the results sorted with the highest metric first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrivaNex.AlgoSetup;

namespace BrivaNex.Optimisation;

public static class OptimisationManager
{
    /* ---------- sequential ---------- */
    public static List<ParameterOptimizer.Result> GridSearch(
        IOptimisationProblem problem,
        CancellationToken cancel = default)
    {
        var results = new List<ParameterOptimizer.Result>();

        foreach (var param in ExpandGrid(problem.ParameterGrid))
        {
            // Cancellation stops the loop between trials, and the results gathered so far are
            // still sorted and returned.
            if (cancel.IsCancellationRequested) break;
            results.Add(problem.RunTrial(param));
        }
        return results.OrderByDescending(r => r.MetricValue)
                      .ToList();
    }

    /* ---------- parallel ---------- */
    public static List<ParameterOptimizer.Result> ParallelGridSearch(
        IOptimisationProblem problem,
        CancellationToken cancel = default)
    {
        // Trials add their results from several threads, so a concurrent collection is needed. Its
        // order is arbitrary, which the final sort removes.
        var bag = new System.Collections.Concurrent.ConcurrentBag<ParameterOptimizer.Result>();

        Parallel.ForEach(
            problem.ParameterGrid,
            new ParallelOptions { CancellationToken = cancel },
            _ => {});                             // dummy body

        // If the token is cancelled, Parallel.ForEach throws OperationCanceledException rather
        // than returning partial results.
        Parallel.ForEach(
            ExpandGrid(problem.ParameterGrid),
            new ParallelOptions { CancellationToken = cancel },
            p => bag.Add(problem.RunTrial(p)));

        return bag.OrderByDescending(r => r.MetricValue).ToList();
    }

    /* ---------- shared util ---------- */
    internal static IEnumerable<IReadOnlyDictionary<string,int>> ExpandGrid(
        IReadOnlyDictionary<string,(int,int,int)> parameterGrid)
    {
        // create all combinations of parameter values
        var combinations = new List<Dictionary<string,int>> { new Dictionary<string,int>() };
        
        // Each key multiplies the combination count by its number of values. For example,
        // A:(1,5,2) and B:(10,20,10) give A in 1,3,5 and B in 10,20, which makes 6 combinations.
        foreach (var kv in parameterGrid)
        {
            var (key, range) = kv;
            combinations = combinations.SelectMany(
                existing => 
                {
                    var values = new List<int>();
                    // Integer division keeps only values that do not pass Max. With (1,6,2),
                    // (6-1)/2 = 2 gives 1,3,5, so Max itself is reached only when it lands on a
                    // step.
                    for (int i = 0; i <= (range.Item2 - range.Item1) / range.Item3; i++)
                        values.Add(range.Item1 + i*range.Item3);
                    
                    return values.Select(v => 
                    {
                        // Each new value gets its own copy of the partial combination, so branches
                        // never share or overwrite a dictionary.
                        var newDict = new Dictionary<string,int>(existing);
                        newDict[key] = v;
                        return newDict;
                    });
                }
            ).ToList();
        }
        
        // An empty grid leaves the single empty combination, so a search still runs exactly one
        // trial.
        return combinations;
    }
}
