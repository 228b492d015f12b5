using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// An add-on that can be attached to an indicator, with its default parameters.
    /// </summary>
    public class AddonDefinition
    {
        public string Name { get; set; }
        public Dictionary<string, object> DefaultParameters { get; set; } = new Dictionary<string, object>();

        public AddonDefinition(string name)
        {
            Name = name;
        }
    }
}
