using System;
using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// Bounds for one tunable parameter of a signal method preset (the AlgoSetup counterpart of
    /// BestFitParamMeta).
    /// </summary>
    public record MethodParamMeta(string Name, int Min, int Max, int Step);

    /// <summary>
    /// A signal method an indicator offers to AlgoSetup: the rules it runs, the parameters the
    /// optimiser sweeps and the ones it keeps fixed. Same members as BestFitPreset, with the
    /// signal direction of the AlgoSetup side.
    /// </summary>
    public class SignalMethodPreset
    {
        public string PresetKey { get; set; } = "";
        public string StyleHint { get; set; } = "";
        public SignalDirection Direction { get; set; } = SignalDirection.Both;
        public List<MethodParamMeta> Tunables { get; set; } = new List<MethodParamMeta>();
        public Dictionary<string, object> Fixed { get; set; } = new Dictionary<string, object>();
        public string[] RuleNames { get; set; } = Array.Empty<string>();
        public string MainPlot { get; set; } = "";
        public string UpperBandPlot { get; set; } = "";
        public string LowerBandPlot { get; set; } = "";
        public string MainSeriesPlot { get; set; } = "";
        public string CombinePlots { get; set; } = "";

        public bool UsesAdaptiveRules =>
            !string.IsNullOrEmpty(MainPlot) &&
            !string.IsNullOrEmpty(UpperBandPlot) &&
            !string.IsNullOrEmpty(LowerBandPlot);
    }
}
