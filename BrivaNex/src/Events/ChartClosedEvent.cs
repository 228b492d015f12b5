namespace BrivaNex.Events
{
    /// <summary>
    /// Event fired when a chart window is closed
    /// </summary>
    public class ChartClosedEvent
    {
        /// <summary>
        /// Unique identifier for the chart
        /// </summary>
        public string ChartId { get; set; }
        
        /// <summary>
        /// The symbol that was displayed on the chart
        /// </summary>
        public string Symbol { get; set; }
    }
}
