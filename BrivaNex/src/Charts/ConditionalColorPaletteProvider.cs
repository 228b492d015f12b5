/*
 * Colors each point of a SciChart line series by passing its Y value to the
 * ConditionalColorConfig, along with the preceding Y value for rising/falling configs.
 * OnBeginSeriesDraw caches the series' data before the per-point OverrideStrokeColor calls, which
 * read from that cache.
 */
using System;
using BrivaNex.Models;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Windows.Media;

namespace BrivaNex.Charts
{
    /// <summary>
    /// PaletteProvider that applies conditional stroke coloring to indicator series.
    /// </summary>
    public class ConditionalColorPaletteProvider : IStrokePaletteProvider
    {
        private readonly ConditionalColorConfig _colorConfig;
        private XyDataSeries<DateTime, double> _dataSeries;

        public ConditionalColorPaletteProvider(ConditionalColorConfig colorConfig)
        {
            _colorConfig = colorConfig;
        }

        public void OnBeginSeriesDraw(IRenderableSeries rSeries)
        {
            // A series whose data is not DateTime/double X/Y leaves this null, so every point
            // keeps its default stroke.
            _dataSeries = rSeries.DataSeries as XyDataSeries<DateTime, double>;
        }

        public Color? OverrideStrokeColor(IRenderableSeries rSeries, int index, IPointMetadata metadata)
        {
            if (_dataSeries == null || index >= _dataSeries.Count || _colorConfig == null)
            {
                return null;
            }

            double yValue = _dataSeries.YValues[index];
            // This stays null for the first point and for any color type other than RisingFalling;
            // for example, index 0 under RisingFalling passes null to GetColor.
            double? previousYValue = null;

            // Get previous value for conditional comparison
            if (index > 0 && _colorConfig.ColorType == ConditionalColorType.RisingFalling)
            {
                previousYValue = _dataSeries.YValues[index - 1];
            }

            Color color = _colorConfig.GetColor(yValue, previousYValue);
            return color;
        }
    }
}
