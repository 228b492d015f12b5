namespace BrivaNex.Events
{
    /// <summary>
    /// Event requesting backtest execution for a specific strategy on a chart
    /// </summary>
    public class RequestBacktestEvent
    {
        /// <summary>
        /// Plain data carrier; nothing here validates or requires any of these strings.
        /// </summary>
        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public string StrategyName { get; set; }
        public string ChartId { get; set; }
    }
}
