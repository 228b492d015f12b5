/*
 * Holds a fixed table of seven named strategy presets that callers look up by string key. Each
 * IndicatorPreset pairs a base indicator (RSI, CMO or AdaptiveCosine) with a style hint, a trade
 * direction, a list of ParamMeta entries for the parameters left open, a Fixed dictionary of
 * parameters pinned to one integer, and the names of the rules it uses. In every preset a
 * parameter name sits either in Tunables or in Fixed, never both, so the two together give that
 * preset's full parameter set. The table is filled by the static initializer, and nothing in this
 * code changes it afterwards.
 */
using System.Collections.Generic;
using BrivaNex.BestFit.Models;

namespace BrivaNex.BestFit;

/// <summary>
/// Map is readonly only as a reference: the Dictionary, its lists and its presets stay mutable, so
/// a caller that edits an entry changes it for every later reader. Keys use the default string
/// comparer, so lookups are ordinal and case-sensitive, and "rsi_obos" does not find "RSI_OBOS".
/// Entries are set through the indexer, so a repeated key would silently replace the earlier preset
/// instead of throwing as Add would. The level ranges follow each indicator's scale: the RSI
/// presets tune only non-negative levels, while the CMO presets let SupportLevel and MidlineLevel
/// go negative, down to -50.
/// </summary>
internal static class BestFitCatalogue
{
    // Build the catalogue once using new-object initializers.
    public static readonly Dictionary<string, IndicatorPreset> Map = new()
    {
        // ---- RSI midline (long/short midline crossover) ----
        ["RSI_Midline"] = new IndicatorPreset
        {
            BaseIndicator = "RSI",
            StyleHint = "Momentum",
            Direction = TradeDirection.Both,
            Tunables = new List<ParamMeta>
            {
                new ParamMeta("Period", 5, 30, 5),
                new ParamMeta("MidlineLevel", 20, 70, 5),
            },
            Fixed = new Dictionary<string, int> { ["ResistanceLevel"] = 50, ["SupportLevel"] = 50 },
            RuleNames = new[] { "ZeroCross" }
        },

        // ---- RSI overbought/oversold ----
        ["RSI_OBOS"] = new IndicatorPreset
        {
            BaseIndicator = "RSI",
            StyleHint = "MeanReversion",
            Direction = TradeDirection.Both,
            Tunables = new List<ParamMeta>
            {
                new ParamMeta("Period", 5, 30, 5),
                new ParamMeta("ResistanceLevel", 50, 95, 5),   // overbought thr.
                new ParamMeta("SupportLevel", 5, 50, 5),       // oversold thr.
            },
            Fixed = new Dictionary<string, int> { ["MidlineLevel"] = 50 },
            RuleNames = new[] { "OBOS" }
        },

        // ---- RSI indicator-support (asymmetric–reversal flavour) ----
        ["RSI_IndicatorSupport"] = new IndicatorPreset
        {
            BaseIndicator = "RSI",
            StyleHint = "BuyOnDips",
            Direction = TradeDirection.Long,
            Tunables = new List<ParamMeta>
            {
                new ParamMeta("Period", 5, 30, 5),
                new ParamMeta("Level", 30, 50, 5),          // dip threshold
                new ParamMeta("ExitBars", 1, 10, 1),       // preset exit horizon
            },
            Fixed = new Dictionary<string, int>
            {
                ["ResistanceLevel"] = 70,   // overbought gate
                ["SupportLevel"] = 30,       // oversold
                ["MidlineLevel"] = 50
            },
            RuleNames = new[] { "IndicatorSupport" }
        },

        // ---- CMO midline ----
        ["CMO_Midline"] = new IndicatorPreset
        {
            BaseIndicator = "CMO",
            StyleHint = "Momentum",
            Direction = TradeDirection.Both,
            Tunables = new List<ParamMeta>
            {
                new ParamMeta("Period", 5, 40, 5),
                new ParamMeta("MidlineLevel", -40, 70, 5),
            },
            Fixed = new Dictionary<string, int>
            {
                ["ResistanceLevel"] = 0,
                ["SupportLevel"] = 0
            },
            RuleNames = new[] { "ZeroCross" }
        },

        // ---- CMO overbought/oversold ----
        ["CMO_OBOS"] = new IndicatorPreset
        {
            BaseIndicator = "CMO",
            StyleHint = "MeanReversion",
            Direction = TradeDirection.Both,
            Tunables = new List<ParamMeta>
            {
                new ParamMeta("Period", 5, 40, 5),
                new ParamMeta("ResistanceLevel", 0, 50, 5),
                new ParamMeta("SupportLevel", -50, 20, 5),
            },
            Fixed = new Dictionary<string, int> { ["MidlineLevel"] = 0 },
            RuleNames = new[] { "OBOS" }
        },

        // ---- CMO indicator-support ----
        ["CMO_IndicatorSupport"] = new IndicatorPreset
        {
            BaseIndicator = "CMO",
            StyleHint = "BuyOnDips",
            Direction = TradeDirection.Long,
            Tunables = new List<ParamMeta>
            {
                new ParamMeta("Period", 3, 30, 1),
                new ParamMeta("MidlineLevel", -20, 50, 5),
                new ParamMeta("ExitBars", 1, 10, 1),
            },
            Fixed = new Dictionary<string, int>
            {
                ["ResistanceLevel"] = 70,
                ["SupportLevel"] = 30
            },
            RuleNames = new[] { "IndicatorSupport" }
        },

        // ---- Adaptive Cosine (trend) ----
        ["AdaptiveCosine_Direction"] = new IndicatorPreset
        {
            BaseIndicator = "AdaptiveCosine",
            StyleHint = "Trend",
            Direction = TradeDirection.Both,
            Tunables = new List<ParamMeta>
            {
                new ParamMeta("BarsInCycle", 20, 150, 10),
                new ParamMeta("EstDelta", 1, 7, 1),
            },
            Fixed = new Dictionary<string, int> { ["CycleAmpl"] = 6 },
            RuleNames = new[] { "Direction" }
        },
    };
}
