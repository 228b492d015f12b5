/*
 * Wraps an existing indicator rule so it can be run with parameter ranges or value lists typed in
 * by the user, and optionally limited to one trade direction. The constructor turns each text
 * input into a range or list definition, and GetParameterDefinitions hands those out instead of
 * the base rule's own. GenerateSignals calls the base rule and then clears one entry flag
 * according to the direction setting. The other members pass their arguments straight to the base
 * rule.
 */
using BrivaNex.Backtest.WFO;
using BrivaNex.Models;
using System.Collections.ObjectModel;

namespace BrivaNex.Backtest.WalkForward
{
    internal class ModifiedParameterStrategy : IWfoIndicatorRule
    {
        private readonly IWfoIndicatorRule _baseStrategy;
        private readonly List<ParameterDefinition> _modifiedDefinitions;
        /// <summary>
        /// Direction filter applied in GenerateSignals: 1 clears short entries, -1 clears long
        /// entries, and any other value leaves signals as the base rule produced them.
        /// </summary>
        private readonly int _lsb;
        public ModifiedParameterStrategy(
            IWfoIndicatorRule baseStrategy,
            ObservableCollection<ParameterInput> inputs,
            int lsb = 0)
        {
            _baseStrategy = baseStrategy;
            _modifiedDefinitions = new List<ParameterDefinition>();
            _lsb = lsb;
            foreach (var input in inputs)
            {
                // Each value is split on commas and trimmed, so "5, 20, 5" gives the parts "5",
                // "20" and "5".
                var parts = input.Value.Split(',').Select(v => v.Trim()).ToArray();

                // Exactly three parts that all parse as doubles are read as min, max and step, so
                // "1,2,3" becomes a range from 1 to 3 in steps of 3, not a list of three values.
                if (parts.Length == 3 &&
                    double.TryParse(parts[0], out var min) &&
                    double.TryParse(parts[1], out var max) &&
                    double.TryParse(parts[2], out var step))
                {
                    _modifiedDefinitions.Add(ParameterDefinition.Range(input.Name, min, max, step));
                }
                else
                {
                    // Any other text, including a single value or two values, becomes a list of
                    // fixed choices.
                    var values = new List<object>();
                    foreach (var part in parts)
                    {
                        // Int is tried before double so "10" stays an int while "1.5" becomes a
                        // double; text that parses as neither is kept as a string.
                        if (int.TryParse(part, out var intVal)) values.Add(intVal);
                        else if (double.TryParse(part, out var dblVal)) values.Add(dblVal);
                        else values.Add(part);
                    }
                    _modifiedDefinitions.Add(ParameterDefinition.List(input.Name, values.ToArray()));
                }
            }
        }

        public string RuleName => _baseStrategy.RuleName;

        /// <summary>
        /// Returns the list built in the constructor, not a copy.
        /// </summary>
        public List<ParameterDefinition> GetParameterDefinitions() => _modifiedDefinitions;

        public Dictionary<string, List<double?>> CalculateIndicators(List<MarketData> data, Dictionary<string, object> parameters)
            => _baseStrategy.CalculateIndicators(data, parameters);

        public SignalResult GenerateSignals(List<MarketData> data, Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters, int barIndex)
        {
            var signal = _baseStrategy.GenerateSignals(data, indicators, parameters, barIndex);
            // Changes the signal object returned by the base rule rather than a copy of it.
            if (_lsb == 1) signal.EnterShort = false;
            else if (_lsb == -1) signal.EnterLong = false;
            return signal;
        }

        public double SimulateProfitLoss(List<MarketData> data, Dictionary<string, List<double?>> indicators,
            Dictionary<string, object> parameters, TimeSpan entryTime, TimeSpan exitTime)
            => _baseStrategy.SimulateProfitLoss(data, indicators, parameters, entryTime, exitTime);

        public Dictionary<string, List<double?>> CalculateIndicatorsForFullDataset(List<MarketData> data,
            Dictionary<string, object> parameters)
            => _baseStrategy.CalculateIndicatorsForFullDataset(data, parameters);

        public ProfitLossResult SimulateProfitLossWithoutFinalClose(List<MarketData> data,
            Dictionary<string, List<double?>> indicators, Dictionary<string, object> parameters,
            TimeSpan entryTime, TimeSpan exitTime)
        {
            // Position state is reported as the base simulation held it at the end of the data.
            return _baseStrategy.SimulateProfitLossWithoutFinalClose(data, indicators, parameters, entryTime, exitTime);
        }

    }
}
