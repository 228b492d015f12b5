/*
 * Holds descriptive facts about a loaded chart and formats them as multi-line text for display.
 */
using System;

namespace BrivaNex.Models
{
    public class ModelChartInfo
    {
        public string Symbol { get; set; }
        public string DataSource { get; set; }
        public string Compression { get; set; }
        public int TotalBarsLoaded { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int VisibleBarsRange { get; set; }

        public override string ToString()
        {
            // A null StartDate or EndDate formats as an empty string, so an unset range prints as
            // " to ".
            return $"Symbol: {Symbol}\n" +
                   $"Source: {DataSource}\n" +
                   $"Compression: {Compression}\n" +
                   $"Total Bars Loaded: {TotalBarsLoaded}\n" +
                   $"Visible Range: {VisibleBarsRange} bars\n" +
                   $"Date Range: {StartDate:yyyy-MM-dd} to {EndDate:yyyy-MM-dd}";
        }
    }
}
