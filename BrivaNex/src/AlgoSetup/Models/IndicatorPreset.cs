/*
 * Describes an indicator preset: tunable parameters with integer ranges and steps, fixed parameter
 * values, allowed rule names, a style hint and a trade direction. All of them are set only at
 * construction through init accessors.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.AlgoSetup.Models
{
    public sealed class IndicatorPreset
    {
        public string BaseIndicator { get; init; } = "";
        public List<ParamMeta> Tunables { get; init; } = new();
        public Dictionary<string, int> Fixed { get; init; } = new();
        public string[] RuleNames { get; init; } = Array.Empty<string>();
        public string StyleHint { get; init; } = "";
        public TradeDirection Direction { get; init; } = TradeDirection.Both;
    }

    public sealed record ParamMeta(string Name, int Min, int Max, int Step);
}
