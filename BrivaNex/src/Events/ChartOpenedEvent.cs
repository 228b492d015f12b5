namespace BrivaNex.Events
{
    /// <summary>
    /// Event fired when a chart window is opened
    /// </summary>
    public class ChartOpenedEvent
    {
        /// <summary>
        /// Unique identifier for the chart
        /// </summary>
        public string ChartId { get; set; }
        
        /// <summary>
        /// The symbol displayed on the chart
        /// </summary>
        public string Symbol { get; set; }
        
        /// <summary>
        /// The timeframe of the chart
        /// </summary>
        public string Timeframe { get; set; }
    }
}
