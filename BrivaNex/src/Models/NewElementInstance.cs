using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// An indicator or overlay a selector window asks to add to a chart.
    /// </summary>
    public class NewElementInstance
    {
        public string ElementName { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        public Dictionary<string, bool> PlotSelections { get; set; }
    }
}
