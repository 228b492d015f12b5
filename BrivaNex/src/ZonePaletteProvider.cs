using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Linq;
using System.Windows.Media;

/// <summary>
/// Colours each bar by its close value. Eight zones of width 0.25 cover -1 to 1, running from dark
/// red through pale shades to dark green.
/// </summary>
public class ZonePaletteProvider : IFillPaletteProvider, IStrokePaletteProvider
{
    // Define the colors for each zone
    private readonly Color[] _zoneColors = new Color[]
    {
        Color.FromRgb(120, 40, 31),
        Color.FromRgb(203, 67, 53),
        Color.FromRgb(230, 176, 170),
        Color.FromRgb(253, 237, 236),
        Color.FromRgb(171, 235, 198),
        Color.FromRgb(130, 224, 170),
        Color.FromRgb(40, 180, 99),
        Color.FromRgb(24, 106, 59) 
    };

    /// <summary>
    /// Nine edges bound eight zones, so this array must keep one more entry than _zoneColors.
    /// </summary>
    private readonly double[] _boundaries = new double[] { -1, -0.75, -0.5, -0.25, 0, 0.25, 0.5, 0.75, 1 };

    private OhlcDataSeries<DateTime, double> _dataSeries;
    /// <summary>
    /// Widens each zone so an exact edge still matches. The loop takes the first match, so an inner
    /// edge goes to the lower zone: 0.25 lands in zone 4, not 5. Values outside about -1 to 1, and
    /// NaN, get gray.
    /// </summary>
    private const double Epsilon = 1e-7;

    // This method is called at the start of rendering, allowing us to get access to the underlying data.
    public void OnBeginSeriesDraw(IRenderableSeries rSeries)
    {
        // Any other series type leaves this null, so every point keeps the series' own colours.
        _dataSeries = rSeries.DataSeries as OhlcDataSeries<DateTime, double>;
    }

    // This is the core method for fill. It's called for every data point being drawn.
    public Brush OverrideFillBrush(IRenderableSeries rSeries, int index, IPointMetadata metadata)
    {
        var color = GetColorForIndex(index);
        return color.HasValue ? new SolidColorBrush(color.Value) : null;
    }

    // This method provides the stroke color, which works in conjunction with the fill.
    // It's crucial for getting the outline (stroke) to change color as well.
    public Color? OverrideStrokeColor(IRenderableSeries rSeries, int index, IPointMetadata metadata)
    {
        return GetColorForIndex(index);
    }

    // A helper method to avoid repeating the color logic
    private Color? GetColorForIndex(int index)
    {
        if (_dataSeries == null || index >= _dataSeries.Count)
        {
            return null;
        }

        // Only the close value picks the zone. For example, 0.3 falls between 0.25 and 0.5, which
        // is zone 5.
        double value = _dataSeries.CloseValues[index];
        int zoneIndex = -1;
        for (int i = 0; i < _boundaries.Length - 1; i++)
        {
            // Check if the value falls within the zone boundaries
            if (value >= _boundaries[i] - Epsilon && value < _boundaries[i + 1] + Epsilon)
            {
                zoneIndex = i;
                break;
            }
        }

        if (zoneIndex == -1)
        {
            return Colors.Gray; // Fallback color for unexpected values
        }

        return _zoneColors[zoneIndex];
    }
}
