using BrivaNex.Models.Common;

namespace BrivaNex.Events
{
    /// <summary>
    /// Event to display trading signals on a chart
    /// </summary>
    public class DisplaySignalsEvent
    {
        /// <summary>
        /// Plain data carrier; nothing here enforces how TargetChartId and CreateNewChart combine.
        /// </summary>
        public SignalCollection Signals { get; set; }
        public string TargetChartId { get; set; }
        public bool CreateNewChart { get; set; }
    }
}
