// Stand-in for the SciChart library (nothing drawn): axes keep what is set on them.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Axes
{
    public enum AutoRange { Once, Always }

    public interface IAxis
    {
        string Id { get; set; }
        IRange VisibleRange { get; set; }
        ICoordinateCalculator<double> GetCurrentCoordinateCalculator();
    }

    public abstract class AxisCore : Control
    {
        public static readonly DependencyProperty VisibleRangeProperty =
            DependencyProperty.Register("VisibleRange", typeof(IRange), typeof(AxisCore));

        public IRange VisibleRange
        {
            get => (IRange)GetValue(VisibleRangeProperty);
            set => SetValue(VisibleRangeProperty, value);
        }
    }

    public abstract class AxisBase : AxisCore, IAxis
    {
        /// <summary>
        /// Plain properties, unlike SciChart's dependency properties, so only VisibleRange above
        /// can be a binding target.
        /// </summary>
        public string Id { get; set; }
        public AutoRange AutoRange { get; set; }
        public IRange GrowBy { get; set; }
        public string AxisTitle { get; set; }
        public string TextFormatting { get; set; }
        public bool DrawMajorGridLines { get; set; }
        public bool DrawMinorGridLines { get; set; }
        public bool DrawMajorBands { get; set; }

        /// <summary>Pixels map to data only once an axis is laid out and drawn; nothing is drawn here.</summary>
        public ICoordinateCalculator<double> GetCurrentCoordinateCalculator() => null;
    }

    public class NumericAxis : AxisBase { }

    public class DateTimeAxis : AxisBase { }

    public class CategoryDateTimeAxis : AxisBase { }

    public class AxisCollection : ObservableCollection<IAxis> { }
}
