/*
 * Holds one strategy input's name, label, type, default value, optimization range and a required
 * flag that defaults to true.
 */
namespace BrivaNex.Backtest
{
    public class StrategyParameter
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public ParameterType Type { get; set; }
        public object DefaultValue { get; set; }
        public ParameterOptimizationRange OptimizationRange { get; set; }
        public bool IsRequired { get; set; } = true;
    }
}
