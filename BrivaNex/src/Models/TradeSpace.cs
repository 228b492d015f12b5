using System;
using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// A saved set of open chart windows (see TradeSpaceManager).
    /// </summary>
    public class TradeSpace
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime LastModified { get; set; }
        public List<TradeSpaceChart> Charts { get; set; } = new List<TradeSpaceChart>();
    }
}
