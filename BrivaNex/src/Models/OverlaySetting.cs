using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// A main-chart overlay saved in a chart preset.
    /// </summary>
    public class OverlaySetting
    {
        public string InstanceId { get; set; }
        public string OverlayName { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        public List<string> EnabledPlots { get; set; } = new List<string>();
    }
}
