// Stand-in for the SciChart library (nothing drawn): modifiers keep their settings; mouse input does nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Core.Utility.Mouse;

namespace SciChart.Charting.ChartModifiers
{
    public enum SourceMode { AllVisibleSeries }

    public enum ShowTooltipOptions { Always, MouseHover, MouseOver }

    public enum ExecuteOn { MouseDoubleClick }

    public interface IChartModifier
    {
    }

    public abstract class ChartModifierBase : FrameworkElement, IChartModifier
    {
        public bool ReceiveHandledEvents { get; set; }
        public string MouseEventGroup { get; set; }
        public ExecuteOn ExecuteOn { get; set; }
        public object ParentSurface { get; set; }

        public virtual void OnModifierMouseMove(ModifierMouseArgs e) { }
        public virtual void OnModifierMouseLeave(ModifierMouseArgs e) { }
    }

    public class ModifierGroup : ChartModifierBase
    {
        public ModifierGroup(params IChartModifier[] childModifiers)
        {
            foreach (var m in childModifiers) ChildModifiers.Add(m);
        }

        public ObservableCollection<IChartModifier> ChildModifiers { get; } = new ObservableCollection<IChartModifier>();
    }

    public class RolloverModifier : ChartModifierBase
    {
        /// <summary>Attached to a renderable series: whether the rollover lists it.</summary>
        public static readonly DependencyProperty IncludeSeriesProperty =
            DependencyProperty.RegisterAttached("IncludeSeries", typeof(bool), typeof(RolloverModifier), new PropertyMetadata(true));

        public bool UseInterpolation { get; set; }
        public bool ShowAxisLabels { get; set; }
        public bool DrawVerticalLine { get; set; }
        public ShowTooltipOptions ShowTooltipOn { get; set; }
        public SourceMode SourceMode { get; set; }

        /// <summary>Filled from hit tests in SciChart; nothing is hit-tested here, so it stays empty.</summary>
        public ChartDataObject SeriesData { get; } = new ChartDataObject();
    }

    public class ZoomPanModifier : ChartModifierBase { }

    public class MouseWheelZoomModifier : ChartModifierBase { }

    public class ZoomExtentsModifier : ChartModifierBase { }

    public class RubberBandXyZoomModifier : ChartModifierBase { }

    public class SeriesSelectionModifier : ChartModifierBase { }

    public class LegendModifier : ChartModifierBase
    {
        public bool ShowLegend { get; set; }
        public Orientation Orientation { get; set; }
    }

    public class AnnotationCreationArgs : EventArgs
    {
        public AnnotationCreationArgs(AnnotationBase newAnnotation) => NewAnnotation = newAnnotation;

        public AnnotationBase NewAnnotation { get; }
    }

    public class AnnotationCreationModifier : ChartModifierBase
    {
        public Type AnnotationType { get; set; }
        /// <summary>
        /// Never raised in this stub; in SciChart it fires when the user finishes placing an
        /// annotation of AnnotationType on the chart.
        /// </summary>
        public event EventHandler<AnnotationCreationArgs> AnnotationCreated;
    }
}
