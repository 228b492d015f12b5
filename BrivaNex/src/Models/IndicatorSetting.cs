/*
 * Holds one saved indicator panel's identity, input values and plot choices as plain settable
 * properties, with each collection starting empty rather than null.
 */
using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// An indicator panel saved in a chart preset.
    /// </summary>
    public class IndicatorSetting
    {
        public string InstanceId { get; set; }
        public string IndicatorName { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, bool> PlotSelections { get; set; } = new Dictionary<string, bool>();
        public List<string> EnabledPlots { get; set; } = new List<string>();
    }
}
