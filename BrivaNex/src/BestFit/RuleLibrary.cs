using BrivaNex.BestFit.Rules;
using System.Collections.Generic;

namespace BrivaNex.BestFit
{
    /// <summary>
    /// The shared rule instances are stateless apart from their trade-direction flags, so a single
    /// instance can serve every run; lookups by name are case-sensitive.
    /// </summary>
    internal static class RuleLibrary
    {
        // single-series rules
        public static readonly Dictionary<string, IIndicatorRule> All =
            new()
            {
                ["ZeroCross"] = new ZeroCrossRule("ZeroCross", true, true),
                ["OBOS"] = new OBOSRule("OBOS", true, true),
                ["Direction"] = new DirectionRule("Direction", true, true),
            };

        // multi‐series rules
        public static readonly Dictionary<string, IIndicatorRuleMultiSeries> AllMultiSeries =
            new()
            {
                ["ZeroCrossAdaptive"] = new ZeroCrossAdaptiveRule("ZeroCrossAdaptive", tradeLong: true, tradeShort: true),
                ["OBOSAdaptive"] = new OBOSAdaptiveRule("OBOSAdaptive", tradeLong: true, tradeShort: true),
            };

        /// <summary>
        /// Returns true if the given ruleName exists in AllMultiSeries.
        /// </summary>
        public static bool IsMultiSeriesRule(string ruleName)
        {
            // A name may be absent from both dictionaries, so a caller should check both methods
            // before dispatching.
            return AllMultiSeries.ContainsKey(ruleName);
        }

        /// <summary>
        /// Returns true if the given ruleName exists in All (single‐series).
        /// </summary>
        public static bool IsSingleSeriesRule(string ruleName)
        {
            return All.ContainsKey(ruleName);
        }
    }
}
