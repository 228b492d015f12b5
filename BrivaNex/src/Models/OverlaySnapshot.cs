using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// An overlay of a chart snapshot: its name and user inputs.
    /// </summary>
    public class OverlaySnapshot
    {
        public string Name { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        public bool IsVisible { get; set; }
    }
}
