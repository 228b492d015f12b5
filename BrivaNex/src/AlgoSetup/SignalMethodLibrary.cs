using System.Collections.Generic;
using BrivaNex.AlgoSetup.Methods;

namespace BrivaNex.AlgoSetup;

/// <summary>
/// Name-keyed rule registries. Single-series and multi-series names are looked up in separate
/// dictionaries, so a name is found in only one of them.
/// </summary>
public static class SignalMethodLibrary
{
    /// <summary>
    /// Callers that get a rule from here all receive these same instances, so any state a rule
    /// keeps is shared between them.
    /// </summary>
    public static readonly Dictionary<string, ISignalMethod> All =
        new Dictionary<string, ISignalMethod>
        {
            { "ZeroCross", new ZeroCrossMethod("ZeroCross", true, true) },
            { "OBOS", new OBOSMethod("OBOS", true, true) },
            { "Direction", new DirectionMethod("Direction", true, true, isOverlay: false) },
            { "Sustain", new SustainMethod("Sustain", true, true) },
        };

    /// <summary>All multi-series methods.</summary>
    public static readonly Dictionary<string, ISignalMethodMultiSeries> AllMultiSeries =
        new Dictionary<string, ISignalMethodMultiSeries>
        {
            { "ZeroCrossAdaptive", new ZeroCrossAdaptiveMethod("ZeroCrossAdaptive", true, true) },
            { "OBOSAdaptive", new OBOSAdaptiveMethod("OBOSAdaptive", true, true) },
            { "TwoLineCross", new TwoLineCrossMethod("TwoLineCross", true, true) },
            { "ChannelBreakout", new ChannelBreakoutMethod("ChannelBreakout", true, true) },
        };

    public static bool IsMultiSeriesRule(string ruleName) => AllMultiSeries.ContainsKey(ruleName);
    public static bool IsSingleSeriesRule(string ruleName) => All.ContainsKey(ruleName);

    /// <summary>
    /// Returns the single-series rule instance for live-setup use. For DirectionMethod a fresh
    /// overlay variant is returned when <paramref name="isOverlay"/> is true.
    ///
    /// Returns null if the rule name is not a known single-series method (e.g. it is a multi-series rule).
    /// </summary>
    public static Methods.ISignalMethod? GetSingleSeriesRule(string ruleName, bool isOverlay)
    {
        // Multi-series names are not in All, so they return null here.
        if (!All.TryGetValue(ruleName, out var rule))
            return null;

        // The overlay variant needs a different constructor flag from the shared entry, so a new
        // instance is built on each call. Other rules ignore isOverlay.
        if (isOverlay && ruleName == "Direction")
            return new DirectionMethod("Direction", true, true, isOverlay: true);

        return rule;
    }
}
