/*
 * Describes backtest strategies as metadata records and builds a live strategy object from one by
 * reflection. CreateStrategy matches input names to constructor parameter names, ignoring case. It
 * converts each supplied value to its parameter's type and invokes that constructor. If no
 * constructor fits, it shows a message box and returns null, so callers must check the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Models;
using BrivaNex.Models.Filters;

namespace BrivaNex.Backtest
{
    public class StrategyDefinition
    {
        public string StrategyKey { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Type StrategyClass { get; set; }
        public List<StrategyParameter> Parameters { get; set; } = new List<StrategyParameter>();
        public bool AvailableForScan { get; set; }
        public bool IsFavorite { get; set; } = false;
        public string StrategyType { get; set; } = "Generic";
        public int UsageCount { get; set; } = 0;  // Track usage frequency
        public DateTime LastUsed { get; set; } = DateTime.MinValue;  // Track last usage
        public string UserNotes { get; set; } = string.Empty;  // User notes
        public List<string> Tags { get; set; } = new List<string>();  // Custom tags
    }

    public static class StrategyFactory
    {
        public static StrategyBase CreateStrategy(StrategyDefinition definition, Dictionary<string, object> inputs)
        {
            // Copying with a case-insensitive comparer lets an input "Period" fill a parameter
            // "period"; inputs differing only by case make this constructor throw on the duplicate
            // key.
            var ciInputs = new Dictionary<string, object>(inputs, StringComparer.OrdinalIgnoreCase);

            // Takes the longest constructor whose every parameter is either supplied or optional;
            // e.g. with ctors (int period) and (int period, double mult = 2.0) and inputs
            // {period}, the second wins and mult gets 2.0.
            var ctor = definition.StrategyClass.GetConstructors()
                                 .OrderByDescending(c => c.GetParameters().Length)
                                 .FirstOrDefault(c => c.GetParameters()
                                                     .All(p => ciInputs.ContainsKey(p.Name) || p.HasDefaultValue));
            if (ctor == null)
            {
                MessageBox.Show($"No matching constructor found for strategy {definition.DisplayName}", "Constructor Error");
                return null;
            }

            // Convert.ChangeType throws when a value cannot become the parameter type, and that
            // exception leaves this method uncaught.
            var parameters = ctor.GetParameters()
                                 .Select(p => ciInputs.TryGetValue(p.Name, out var value)
                                     ? Convert.ChangeType(value, p.ParameterType)
                                     : p.DefaultValue)
                                 .ToArray();

            // The as-cast yields null when StrategyClass does not derive from StrategyBase.
            return ctor.Invoke(parameters) as StrategyBase;
        }
    }
}
