using System;
using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// An indicator of a chart snapshot: its name, key, settings and sub-chart.
    /// </summary>
    public class IndicatorSnapshot
    {
        public string Name { get; set; }
        public string UniqueKey { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        public DateTime LastUpdated { get; set; }
        public int SubchartIndex { get; set; }
    }
}
