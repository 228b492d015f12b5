// Stand-in for the SciChart library (nothing drawn): the ranges the program reads and sets.
using System;

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; set; }
        IComparable Max { get; set; }
    }

    public abstract class Range<T> : IRange where T : IComparable
    {

        protected Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; set; }
        public T Max { get; set; }

        IComparable IRange.Min { get => Min; set => Min = (T)value; }
        IComparable IRange.Max { get => Max; set => Max = (T)value; }
    }

    public class DoubleRange : Range<double>
    {
        public DoubleRange(double min, double max) : base(min, max) { }
    }

    public class DateRange : Range<DateTime>
    {
        public DateRange(DateTime min, DateTime max) : base(min, max) { }
    }

    public class IndexRange : Range<int>
    {
        public IndexRange(int min, int max) : base(min, max) { }
    }
}
