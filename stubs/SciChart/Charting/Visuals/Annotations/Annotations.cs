// Stand-in for the SciChart library (nothing drawn): annotations keep their coordinates and style.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SciChart.Charting.Visuals.Annotations
{
    public enum AnnotationCanvas { AboveChart, BelowChart }

    public enum AnnotationCoordinateMode { Relative, RelativeX }

    public enum HorizontalAnchorPoint { Left }

    public enum VerticalAnchorPoint { Top, Center }

    public interface IAnnotation
    {
        bool IsEditable { get; set; }
        bool IsSelected { get; set; }
    }

    public abstract class AnnotationBase : ContentControl, IAnnotation, INotifyPropertyChanged
    {
        /// <summary>Raised by dragging in SciChart; nothing is dragged here.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Plain properties, so XAML bindings cannot target them; in SciChart, X1, Y1, X2 and Y2
        /// are dependency properties.
        /// </summary>
        public IComparable X1 { get; set; }
        public IComparable Y1 { get; set; }
        public IComparable X2 { get; set; }
        public IComparable Y2 { get; set; }
        public bool IsEditable { get; set; }
        public bool IsSelected { get; set; }
        public bool CanEditText { get; set; }
        public AnnotationCanvas AnnotationCanvas { get; set; }
        public AnnotationCoordinateMode CoordinateMode { get; set; }
        public HorizontalAnchorPoint HorizontalAnchorPoint { get; set; }
        public VerticalAnchorPoint VerticalAnchorPoint { get; set; }
    }

    public abstract class LineAnnotationBase : AnnotationBase
    {
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
    }

    public class LineAnnotation : LineAnnotationBase { }

    public class LineArrowAnnotation : LineAnnotationBase { }

    public class HorizontalLineAnnotation : LineAnnotationBase { }

    public class VerticalLineAnnotation : LineAnnotationBase { }

    public class BoxAnnotation : AnnotationBase { }

    public class TextAnnotation : AnnotationBase
    {
        public CornerRadius CornerRadius { get; set; }
        public string Text { get; set; }
    }

    public class AnnotationCollection : ObservableCollection<IAnnotation> { }
}
