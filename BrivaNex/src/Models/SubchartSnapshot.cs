namespace BrivaNex.Models
{
    /// <summary>
    /// A sub-chart of a chart snapshot: its position, indicator and Y axis.
    /// </summary>
    public class SubchartSnapshot
    {
        public int Index { get; set; }
        public string IndicatorName { get; set; }
        public string AxisId { get; set; }
    }
}
