/*
 * Carries a chart window's description as settable properties with no logic of its own, so any
 * consistency between the fields is left to whoever fills them in.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// What a chart window shows: symbol, data, compression and elements.
    /// </summary>
    public class ChartDetails
    {
        public Guid ChartId { get; set; }
        public string Symbol { get; set; }
        public string DataSource { get; set; }
        public string FilePath { get; set; }
        public string ChartType { get; set; }
        public DataResolution NativeResolution { get; set; }
        public bool IsCompressionApplied { get; set; }
        /// <summary>
        /// Nothing here links this interval to IsCompressionApplied, and each is set independently.
        /// </summary>
        public int CompressionInterval { get; set; }
        public int TotalBarsLoaded { get; set; }
        public DateTime? DataStartDate { get; set; }
        public DateTime? DataEndDate { get; set; }
        /// <summary>
        /// Unlike the collections of ChartSnapshot, these two lists have no initializer and stay
        /// null until assigned.
        /// </summary>
        public List<string> AppliedIndicators { get; set; }
        public List<string> AppliedOverlays { get; set; }
        public int SubchartCount { get; set; }
        public bool HasAnnotations { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastModified { get; set; }
        public string WindowTitle { get; set; }
    }
}
