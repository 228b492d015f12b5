/*
 * Pairs a SciChartSurface with an indicator name string. The constructor stores both, and either
 * can be reassigned later.
 */
using SciChart.Charting.Visuals;

namespace BrivaNex
{
    public class SubchartInfo
    {
        public SciChartSurface Subchart { get; set; }
        public string IndicatorName { get; set; }

        public SubchartInfo(SciChartSurface subchart, string indicatorName)
        {
            Subchart = subchart;
            IndicatorName = indicatorName;
        }
    }
}
