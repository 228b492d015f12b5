using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// A transformation that can be applied to an indicator's output, with its default parameters.
    /// </summary>
    public class TransformationDefinition
    {
        public string Name { get; set; }
        public Dictionary<string, object> DefaultParameters { get; set; } = new Dictionary<string, object>();

        public TransformationDefinition(string name)
        {
            Name = name;
        }
    }
}
