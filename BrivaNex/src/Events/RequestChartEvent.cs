using BrivaNex.Models.Common;

namespace BrivaNex.Events
{
    /// <summary>
    /// Event to request opening a chart with specific symbol and timeframe
    /// </summary>
    public class RequestChartEvent
    {
        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public SignalCollection InitialSignals { get; set; }
        public string RequestSource { get; set; }
        public bool CompressionApplied { get; set; }
        /// <summary>
        /// Defaults to 0 and is set independently; nothing here ties it to CompressionApplied.
        /// </summary>
        public int CompressionInterval { get; set; }
    }
}
