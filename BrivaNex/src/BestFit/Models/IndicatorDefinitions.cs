/*
 * Declares an init-only preset for an indicator: its base name, style hint and trade direction
 * (Both by default), integer ranges as Min/Max/Step records, constant integer parameters and rule
 * names, all otherwise defaulting to empty.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.BestFit.Models
{
    public sealed record ParamMeta(string Name, int Min, int Max, int Step);

    public sealed class IndicatorPreset
    {
        public string BaseIndicator   { get; init; } = "";
        public string StyleHint       { get; init; } = "";           // Trend / MR / etc.
        public TradeDirection Direction       { get; init; } = TradeDirection.Both;

        public List<ParamMeta> Tunables { get; init; } = new();
        public Dictionary<string, int> Fixed { get; init; } = new(); // constant params
        public string[] RuleNames          { get; init; } = Array.Empty<string>();
    }
}
