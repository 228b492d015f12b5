// Stand-in for the SciChart library (nothing drawn): the hit-test interface a renderable series may carry.
using System.Windows;

namespace SciChart.Charting.Visuals.RenderableSeries.HitTesters
{
    public interface IHitTestProvider
    {
        HitTestInfo HitTest(Point point, double hitTestRadius, bool interpolate);
        HitTestInfo VerticalSliceHitTest(Point point, bool interpolate);
    }
}
