using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// The strategy run on a chart, saved in a chart preset.
    /// </summary>
    public class StrategySetting
    {
        public string StrategyName { get; set; }
        public string StrategySource { get; set; }
        public bool HasBacktestResults { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }
}
