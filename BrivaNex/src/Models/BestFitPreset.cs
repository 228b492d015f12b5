using System;
using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// Parameter metadata for a tunable parameter in a preset
    /// </summary>
    public record BestFitParamMeta(string Name, int Min, int Max, int Step);

    /// <summary>
    /// Defines a curated preset configuration for the Best-Fit indicator
    /// Supports both static DefaultSettings (legacy) and dynamic ParamBuilder (adaptive rules)
    /// </summary>
    public class BestFitPreset
    {
        /// <summary>
        /// Unique key for this preset (e.g., "donchian", "bb_bands")
        /// </summary>
        public string PresetKey { get; set; } = "";
        
        /// <summary>
        /// Hint for which style of strategy this preset represents
        /// </summary>
        public string StyleHint { get; set; } = "";
        
        /// <summary>
        /// Trading direction constraint
        /// </summary>
        public BestFitTradeDirection Direction { get; set; } = BestFitTradeDirection.Both;
        
        /// <summary>
        /// Tunable parameters that the optimizer can adjust
        /// </summary>
        public List<BestFitParamMeta> Tunables { get; set; } = new List<BestFitParamMeta>();
        
        /// <summary>
        /// Fixed parameters that should not be optimized
        /// </summary>
        public Dictionary<string, object> Fixed { get; set; } = new Dictionary<string, object>();
        
        /// <summary>
        /// Names of the rules that make up this strategy
        /// </summary>
        public string[] RuleNames { get; set; } = Array.Empty<string>();
        
        /// <summary>
        /// Main plot name for adaptive rules (e.g., "donchianMiddle", "BBSource")
        /// </summary>
        public string MainPlot { get; set; } = "";
        
        /// <summary>
        /// Upper band plot name for adaptive rules (e.g., "donchianUpper", "BBUpper")
        /// </summary>
        public string UpperBandPlot { get; set; } = "";
        
        /// <summary>
        /// Lower band plot name for adaptive rules (e.g., "donchianLower", "BBLower")
        /// </summary>
        public string LowerBandPlot { get; set; } = "";
        
        /// <summary>
        /// Main series plot name for direct price comparison (e.g., "Signal", "BBSource")
        /// When using GreaterThan/LessThan/CrossOver/CrossUnder operators with a literal value,
        /// the parameter builder will combine MainSeriesPlot with the value parameter using Combine.
        /// Example: ["MainSeriesPlot_NA", "ComparisonValue"] → combines to "Signal_NA" or "BBSource_NA"
        /// </summary>
        public string MainSeriesPlot { get; set; } = "";
        
        /// <summary>
        /// Context levels for combining main plot (e.g., "NA" for native, "Day" for daily)
        /// Used in ParamBuilder combine operations
        /// </summary>
        public string CombinePlots { get; set; } = "";
        
        /// <summary>
        /// Determines if this preset uses adaptive rule building
        /// </summary>
        public bool UsesAdaptiveRules => 
            !string.IsNullOrEmpty(MainPlot) && 
            !string.IsNullOrEmpty(UpperBandPlot) && 
            !string.IsNullOrEmpty(LowerBandPlot);
    }
}
