using System;

namespace BrivaNex.Models
{
    /// <summary>
    /// One price bar: its time, open, high, low, close, volume and the symbol it belongs to.
    /// </summary>
    public class MarketData
    {
        public DateTime DateTime { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public long Volume { get; set; }
        public string Symbol { get; set; }
    }
}
