/*
 * Keeps a chart window's live state as independent settable properties with no validation, so
 * flags, counts and bar range can disagree unless the code that updates them keeps them
 * consistent.
 */
using System;

namespace BrivaNex.Models
{
    /// <summary>
    /// A chart window's runtime state: loading, focus, visible bars and activity.
    /// </summary>
    public class ChartStatus
    {
        public bool IsLoading { get; set; }
        public bool IsRealTimeUpdate { get; set; }
        public bool IsFocused { get; set; }
        public bool IsVisible { get; set; }
        public bool HasPendingUpdates { get; set; }
        /// <summary>
        /// The count is stored apart from VisibleStartBar and VisibleEndBar and is not derived from
        /// them.
        /// </summary>
        public int VisibleBarsCount { get; set; }
        public int VisibleStartBar { get; set; }
        public int VisibleEndBar { get; set; }
        public double ZoomLevel { get; set; }
        public bool IsDrawingMode { get; set; }
        public string ActiveDrawingTool { get; set; }
        public bool HasActiveSelection { get; set; }
        public bool IsMouseOverChart { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public DateTime LastRefreshTime { get; set; }
        public string CurrentActivity { get; set; }
        public int PendingOperationsCount { get; set; }
    }
}
