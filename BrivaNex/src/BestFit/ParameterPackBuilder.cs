using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.BestFit
{
    /// <summary>
    /// Merges a set of “fixed default” params with a single trial for the tunable ranges,
    /// producing a flat Dictionary<string,int> that an IncrementalJsonRuleLoader (or any
    /// rule host) can consume directly.
    ///
    /// If a parameter appears both in the fixed defaults and in the trial, the trial value
    /// wins.
    /// </summary>
    internal static class ParameterPackBuilder
    {
        /// <summary>
        /// Builds a new “flat” dictionary of parameters, combining:
        ///   1) fixedDefaults[pName]  (e.g. “SupportLevel” = 0)
        ///   2) tunables[pName]       (e.g. “Period” = 14)
        /// 
        /// Precedence: any key present in "tunables" overrides the value from "fixedDefaults".
        /// </summary>
        /// <param name="fixedDefaults">
        ///   A dictionary of “constant” or non‐swept parameters for a given rule. For example:
        ///     { "SupportLevel": 0, "ResistanceLevel": 0, "KeepStreak": -20 }
        /// </param>
        /// <param name="tunables">
        ///   A dictionary of parameters that should be swept or searched over, for instance:
        ///     { "Period": 7, "ExitAboveSupport": 0 }
        ///   These trial values will overwrite anything in fixedDefaults if the same key appears.
        /// </param>
        /// <returns>
        ///   A brand‐new Dictionary<string,int> containing the union of keys, where any conflict
        ///   is resolved in favor of the “tunables” value.
        /// </returns>
        public static Dictionary<string, int> BuildPack(
            IReadOnlyDictionary<string, int> fixedDefaults,
            IReadOnlyDictionary<string, int> tunables)
        {
            // Start with an empty dictionary sized for both inputs
            var combined = new Dictionary<string, int>(fixedDefaults.Count + tunables.Count);

            // Step 1 – Load every entry from fixedDefaults
            foreach (var kvp in fixedDefaults)
            {
                // The indexer assignment, rather than Add, lets a duplicate key overwrite instead
                // of throwing.
                combined[kvp.Key] = kvp.Value;
            }

            // Step 2 – Override / add any keys that come from “tunables”
            foreach (var pair in tunables)
            {
                // Runs after the fixed loop, so a tunable value replaces a fixed one: fixed
                // {Period:14} merged with tunable {Period:7} gives Period=7.
                combined[pair.Key] = pair.Value;
            }

            return combined;
        }
        /// <summary>
        /// Merges a dictionary of “fixed” parameters (which may include non‐numeric entries)
        /// with a dictionary of “tunable” integer parameters. Tunable values override the fixed ones.
        /// </summary>
        public static Dictionary<string, object> BuildPackMixed(
            IReadOnlyDictionary<string, object> fixedDefaults,
            IReadOnlyDictionary<string, int> tunables)
        {
            // The capacity is only a hint; overlapping keys leave the result smaller than the sum
            // of the two counts.
            var combined = new Dictionary<string, object>(fixedDefaults.Count + tunables.Count);

            // 1) Copy all fixed entries as-is (objects, enums, strings, ints, whatever you like).
            foreach (var kvp in fixedDefaults)
                combined[kvp.Key] = kvp.Value;

            // 2) Override or add the tunables (always ints).
            foreach (var p in tunables)
                combined[p.Key] = p.Value;

            return combined;
        }

        /// <summary>
        /// “Flattens” a mixed-type pack (int, enum, bool, etc.) into a Dictionary<string,int>
        /// so that any code expecting a flat parameter header can pull out the ints.
        /// </summary>
        public static Dictionary<string, int> ExtractIntParams(
            Dictionary<string, object> mixedPack)
        {
            var result = new Dictionary<string, int>();
            // Only int and double values survive; enums, bools, strings and nulls are silently
            // dropped from the result.
            foreach (var kvp in mixedPack)
            {
                switch (kvp.Value)
                {
                    case int intVal:
                        result[kvp.Key] = intVal;
                        break;

                    // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5
                    // becomes 4; a double outside int range casts to an unspecified value.
                    case double d:
                        // Not likely, but if you stored a double, round to int.
                        result[kvp.Key] = (int)System.Math.Round(d);
                        break;

                    // We simply skip any other types (enums, strings, booleans, etc.).
                    default:
                        break;
                }
            }
            return result;
        }


    }
}
