// Stand-in for the SciChart library (nothing drawn): the surface keeps its series, axes, annotations and modifier.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control, IDisposable
    {
        /// <summary>Nothing is drawn, so no licence is checked.</summary>
        public static void SetRuntimeLicenseKey(string key) { }

        public ObservableCollection<IRenderableSeries> RenderableSeries { get; set; } = new ObservableCollection<IRenderableSeries>();
        public AxisCollection XAxes { get; set; } = new AxisCollection();
        public AxisCollection YAxes { get; set; } = new AxisCollection();
        public AnnotationCollection Annotations { get; set; } = new AnnotationCollection();
        public IChartModifier ChartModifier { get; set; }

        /// <summary>The first X axis; setting it replaces all X axes.</summary>
        public IAxis XAxis
        {
            get => XAxes.Count > 0 ? XAxes[0] : null;
            set { XAxes.Clear(); if (value != null) XAxes.Add(value); }
        }

        public IAxis YAxis
        {
            get => YAxes.Count > 0 ? YAxes[0] : null;
            set { YAxes.Clear(); if (value != null) YAxes.Add(value); }
        }

        public IDisposable SuspendUpdates() => new UpdateSuspender();

        /// <summary>Nothing is drawn.</summary>
        public void ZoomExtents() { }

        /// <summary>Nothing is drawn.</summary>
        public void InvalidateElement() { }

        public void Dispose() { }

        private sealed class UpdateSuspender : IDisposable
        {
            public void Dispose() { }
        }
    }
}
