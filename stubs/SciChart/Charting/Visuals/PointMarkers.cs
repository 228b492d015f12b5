// Stand-in for the SciChart library (nothing drawn): point markers keep their size and colours.
using System.Windows.Controls;
using System.Windows.Media;

namespace SciChart.Charting.Visuals.PointMarkers
{
    public interface IPointMarker
    {
    }

    public abstract class BasePointMarker : Control, IPointMarker
    {
        public Color Fill { get; set; }
        public Color Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class TrianglePointMarker : BasePointMarker { }

    public class InvertedTrianglePointMarker : BasePointMarker { }

    public class SquarePointMarker : BasePointMarker { }

    public class EllipsePointMarker : BasePointMarker { }

    public class CrossPointMarker : BasePointMarker { }
}
