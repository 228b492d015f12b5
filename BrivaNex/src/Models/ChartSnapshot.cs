/*
 * Holds a chart window's saved state as plain properties: its identity and source, three bar
 * lists, view and window geometry, and the element snapshots. No logic here checks that these
 * parts agree.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.Models
{
    /// <summary>
    /// A chart window's state for session persistence: its data, settings, window and elements.
    /// </summary>
    public class ChartSnapshot
    {
        public Guid ChartId { get; set; }
        public string SnapshotName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Symbol { get; set; }
        public string DataSource { get; set; }
        public string FilePath { get; set; }

        public string ChartType { get; set; }
        public DataResolution NativeResolution { get; set; }
        /// <summary>
        /// Every list starts empty rather than null, so a snapshot with no bars or elements can
        /// still be enumerated.
        /// </summary>
        public List<MarketData> RawMarketData { get; set; } = new List<MarketData>();
        public List<MarketData> CompressedMarketData { get; set; } = new List<MarketData>();
        /// <summary>
        /// ActiveMarketData is a third, separately stored list and is not derived from the raw or
        /// compressed bars.
        /// </summary>
        public List<MarketData> ActiveMarketData { get; set; } = new List<MarketData>();
        public bool IsCompressionApplied { get; set; }
        public int CompressionInterval { get; set; }

        public string CurrentTheme { get; set; }
        public ChartSettings ChartSettings { get; set; }
        public double ZoomLevel { get; set; }
        /// <summary>
        /// The start and end bars are stored as given, with no range or order enforced between
        /// them.
        /// </summary>
        public int VisibleStartBar { get; set; }
        public int VisibleEndBar { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double WindowLeft { get; set; }
        public double WindowTop { get; set; }
        public string WindowTitle { get; set; }

        public int SubchartCount { get; set; }
        public List<IndicatorSnapshot> Indicators { get; set; } = new List<IndicatorSnapshot>();
        public List<OverlaySnapshot> Overlays { get; set; } = new List<OverlaySnapshot>();
        public List<AnnotationSnapshot> Annotations { get; set; } = new List<AnnotationSnapshot>();
        public List<SubchartSnapshot> Subcharts { get; set; } = new List<SubchartSnapshot>();
        /// <summary>
        /// The checksum is only stored here, and this class neither computes it nor compares it
        /// with the bar lists.
        /// </summary>
        public long DataChecksum { get; set; }
    }
}
