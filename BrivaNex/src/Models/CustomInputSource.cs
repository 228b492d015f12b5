using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// An input series an indicator takes from another source instead of the price bars.
    /// </summary>
    public class CustomInputSource
    {
        public string SourceName { get; set; }
        public string SourceType { get; set; }
        public string OutputName { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }
}
