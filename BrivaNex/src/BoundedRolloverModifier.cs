using System;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.RenderableSeries.HitTesters;
using SciChart.Core.Utility.Mouse;

namespace BrivaNex
{
    /// <summary>
    /// Rollover that hides once the cursor moves more than TolerancePx right of the last bar. It
    /// shows again when the cursor moves back.
    /// </summary>
    public class BoundedRolloverModifier : RolloverModifier
    {
        /// <summary>
        /// With the last bar hit at X=500, the rollover hides only once the cursor X is greater
        /// than 508.
        /// </summary>
        private const double TolerancePx = 8.0;
        private bool _hidden;

        /// <summary>
        /// Looked up once per type. If it is null, the ?. call makes hiding a no-op.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _mouseLeaveMethod =
            typeof(RolloverModifier).GetMethod("OnModifierMouseLeave",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            if (IsCursorPastLastBar(e))
            {
                // _hidden makes the leave call fire once per exit past the last bar, not on every
                // mouse move.
                if (!_hidden)
                {
                    TryInvokeMouseLeave(e);
                    _hidden = true;
                }
                // Base is not called here, so the rollover is not redrawn while the cursor stays
                // past the end.
                return;
            }

            // Reset so the next move past the last bar hides the rollover again.
            _hidden = false;
            base.OnModifierMouseMove(e);
        }

        private void TryInvokeMouseLeave(ModifierMouseArgs e)
        {
            try { _mouseLeaveMethod?.Invoke(this, new object[] { e }); }
            catch (Exception ex)
            {
                // Reflection target missing (SciChart shipped a rename): the hide
                // path silently stops working. Log so the symptom has a cause.
                System.Diagnostics.Debug.WriteLine(
                    "BoundedRolloverModifier: reflection of OnModifierMouseLeave failed - hide path may be broken: " + ex.Message);
            }
        }

        private bool IsCursorPastLastBar(ModifierMouseArgs e)
        {
            try
            {
                var surface = ParentSurface as SciChart.Charting.Visuals.SciChartSurface;
                if (surface == null) return false;

                IRenderableSeries firstSeries = null;
                // Only the first series holding data is checked. Longer series later in the list
                // are ignored.
                foreach (var rs in surface.RenderableSeries)
                {
                    if (rs?.DataSeries != null && rs.DataSeries.Count > 0)
                    {
                        firstSeries = rs;
                        break;
                    }
                }
                if (firstSeries == null) return false;

                var provider = firstSeries.HitTestProvider;
                if (provider == null) return false;

                var mousePos = e.MousePoint;
                var hit = provider.VerticalSliceHitTest(mousePos, false);

                // Index range of the first series that holds data.
                int count = firstSeries.DataSeries.Count;
                int lastIndex = count - 1;
                if (hit.DataSeriesIndex < 0 || hit.DataSeriesIndex >= count)
                    return false;

                // Past the last bar: data-series index has clamped at the last bar AND the
                // cursor is more than the tolerance to the right of the last bar's X.
                if (hit.DataSeriesIndex < lastIndex) return false;

                // Only reached when the hit index is the last index.
                return mousePos.X > hit.HitTestPoint.X + TolerancePx;
            }
            catch (Exception ex)
            {
                // Hit-test failed (e.g. provider not yet ready). Treat as "not past last"
                // so the rollover still renders; log so a real bug doesn't go invisible.
                System.Diagnostics.Debug.WriteLine(
                    "BoundedRolloverModifier: IsCursorPastLastBar threw, falling back to render: " + ex.Message);
                return false;
            }
        }
    }
}
