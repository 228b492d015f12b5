/*
 * Scores one parameter combination by backtesting it. RunTrial merges the fixed defaults with the
 * trial's values into a parameter pack and runs the rule over the stored bars through
 * ParameterOptimizer.RunViaRule. It then scores the resulting trades with Metric.Sqn. The bars,
 * rule, grid and defaults are kept from construction and reused by each trial, so a search driver
 * can call RunTrial repeatedly with different parameter dictionaries.
 */
using System.Collections.Generic;
using System.Linq;
using BrivaNex.AlgoSetup;
using BrivaNex.AlgoSetup.Methods;
using BrivaNex.Backtest;
using BrivaNex.Models;

namespace BrivaNex.Optimisation;

/// <summary>Concrete problem – wraps ParameterOptimizer.RunViaRule.</summary>
public sealed class IndicatorOptimisationProblem : IOptimisationProblem
{
    private readonly string _indicatorName;
    private readonly List<MarketData> _bars;
    private readonly ISignalMethod _rule;
    private readonly Dictionary<string,int> _fixed;

    public IReadOnlyDictionary<string, (int Min,
                                        int Max,
                                        int Step)>
           ParameterGrid { get; }

    public IndicatorOptimisationProblem(
        string indicatorName,
        List<MarketData> bars,
        ISignalMethod rule,
        Dictionary<string, (int, int, int)> grid,
        Dictionary<string,int> fixedDefaults)
    {
        _indicatorName = indicatorName;
        _bars = bars;
        _rule = rule;
        // Tuple element names are not part of the type, so the unnamed grid tuples passed in are
        // exposed here as Min, Max and Step.
        ParameterGrid = grid;
        _fixed = fixedDefaults;
    }

    public ParameterOptimizer.Result RunTrial(
        IReadOnlyDictionary<string, int> parameters)
    {
        // ToDictionary copies the merged pairs into a fresh dictionary for each trial, and it
        // throws if the pack yields the same key twice.
        var pack = BestFit.ParameterPackBuilder.BuildPack(_fixed, parameters)
                                       .ToDictionary(kv => kv.Key,
                                                     kv => kv.Value);

        var trades = ParameterOptimizer.RunViaRule(
                        _indicatorName, _bars, _rule, pack);

        // With no trades the metric is reported as 0 and Metric.Sqn is never called on an empty
        // list.
        if (trades.Count == 0)
            return new ParameterOptimizer.Result(new(parameters), 0, trades);

        var sqn  = Metric.Sqn(trades);

        return new ParameterOptimizer.Result(new(parameters), sqn, trades);
    }
}
