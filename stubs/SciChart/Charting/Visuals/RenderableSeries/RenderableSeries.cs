// Stand-in for the SciChart library (nothing drawn): renderable series keep their data series and style.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries.HitTesters;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public interface IRenderableSeries
    {
        IDataSeries DataSeries { get; set; }
        string YAxisId { get; set; }
        Color Stroke { get; set; }
        int StrokeThickness { get; set; }
        bool IsVisible { get; set; }
        IPaletteProvider PaletteProvider { get; set; }
        IHitTestProvider HitTestProvider { get; }
        void SetValue(DependencyProperty dp, object value);
    }

    public struct HitTestInfo
    {
        public bool IsHit { get; set; }
        public int DataSeriesIndex { get; set; }
        public Point HitTestPoint { get; set; }
    }

    public abstract class BaseRenderableSeries : Control, IRenderableSeries
    {
        /// <summary>
        /// A plain property, so a XAML binding cannot set it, unlike SciChart, where DataSeries is
        /// a dependency property.
        /// </summary>
        public IDataSeries DataSeries { get; set; }
        public string XAxisId { get; set; }
        public string YAxisId { get; set; }
        public Color Stroke { get; set; }
        public int StrokeThickness { get; set; }
        /// <summary>
        /// Hides the read-only WPF UIElement.IsVisible with a settable flag that nothing here
        /// reads, whereas SciChart stops drawing a series set invisible.
        /// </summary>
        public new bool IsVisible { get; set; } = true;
        public IPaletteProvider PaletteProvider { get; set; }
        public IPointMarker PointMarker { get; set; }
        public bool AntiAliasing { get; set; }
        public double[] StrokeDashArray { get; set; }

        /// <summary>Nothing is drawn, so no hit tester is set unless a caller sets one.</summary>
        public IHitTestProvider HitTestProvider { get; set; }
    }

    public class FastLineRenderableSeries : BaseRenderableSeries { }

    public class XyScatterRenderableSeries : BaseRenderableSeries { }

    public class FastCandlestickRenderableSeries : BaseRenderableSeries
    {
        public Brush FillUp { get; set; }
        public Brush FillDown { get; set; }
        public Color StrokeUp { get; set; }
        public Color StrokeDown { get; set; }
        public double DataPointWidth { get; set; }
    }

    public class FastOhlcRenderableSeries : BaseRenderableSeries
    {
        public Color StrokeUp { get; set; }
        public Color StrokeDown { get; set; }
    }

    public class FastBandRenderableSeries : BaseRenderableSeries
    {
        public Color StrokeY1 { get; set; }
        public Color Fill { get; set; }
    }

    public class FastMountainRenderableSeries : BaseRenderableSeries
    {
        public Brush Fill { get; set; }
    }

    public class FastColumnRenderableSeries : BaseRenderableSeries
    {
        public Brush Fill { get; set; }
    }
}
