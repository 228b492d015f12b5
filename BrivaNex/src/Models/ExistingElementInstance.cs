using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// An indicator or overlay already on a chart, as the selector windows list it.
    /// </summary>
    public class ExistingElementInstance
    {
        public string InstanceId { get; set; }
        public string ElementName { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }
}
