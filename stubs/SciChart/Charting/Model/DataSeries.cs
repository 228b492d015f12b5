// Stand-in for the SciChart library (nothing drawn): data series keep the points given to them.
// No WPF type appears here, so these classes load where WPF does not.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.DataSeries
{
    public interface IPointMetadata
    {
    }

    public interface IDataSeries
    {
        string SeriesName { get; set; }
        object Tag { get; set; }
        int Count { get; }
        IList XValues { get; }
        IList YValues { get; }
    }

    /// <summary>Points in X order of appending; each column is one list.</summary>
    public abstract class DataSeries<TX, TY> : IDataSeries
        where TX : IComparable where TY : IComparable
    {
        protected readonly List<TX> xs = new List<TX>();
        protected readonly List<TY> ys = new List<TY>();

        public string SeriesName { get; set; }
        public object Tag { get; set; }
        public int Count => xs.Count;
        public IList<TX> XValues => xs;
        public IList<TY> YValues => ys;
        IList IDataSeries.XValues => xs;
        IList IDataSeries.YValues => ys;

        public virtual void Clear()
        {
            xs.Clear();
            ys.Clear();
        }

        /// <summary>The lists keep their capacity either way.</summary>
        public void Clear(bool keepCapacity) => Clear();

        /// <summary>Appends columns of equal length; unequal columns are refused.</summary>
        protected void AppendColumns(IEnumerable<TX> x, params (IEnumerable<TY> values, List<TY> into)[] columns)
        {
            var xl = x.ToList();
            var cols = columns.Select(c => c.values.ToList()).ToList();
            if (cols.Any(c => c.Count != xl.Count))
                throw new InvalidOperationException("All columns must have as many values as X");
            xs.AddRange(xl);
            for (int i = 0; i < cols.Count; i++) columns[i].into.AddRange(cols[i]);
        }

        /// <summary>
        /// The returned token's Dispose does nothing; in SciChart, redrawing pauses until the token
        /// is disposed and then runs once.
        /// </summary>
        public IDisposable SuspendUpdates() => new Suspender();

        private sealed class Suspender : IDisposable
        {
            public void Dispose() { }
        }
    }

    public class XyDataSeries<TX, TY> : DataSeries<TX, TY>
        where TX : IComparable where TY : IComparable
    {
        public void Append(TX x, TY y)
        {
            xs.Add(x);
            ys.Add(y);
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y) => AppendColumns(x, (y, ys));
    }

    public class XyyDataSeries<TX, TY> : DataSeries<TX, TY>
        where TX : IComparable where TY : IComparable
    {
        /// <summary>
        /// This second Y column is filled but not exposed, unlike SciChart's XyyDataSeries, which
        /// gives it as Y1Values.
        /// </summary>
        private readonly List<TY> y1s = new List<TY>();

        public void Append(TX x, TY y, TY y1)
        {
            xs.Add(x);
            ys.Add(y);
            y1s.Add(y1);
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TY> y1) => AppendColumns(x, (y, ys), (y1, y1s));

        public override void Clear()
        {
            base.Clear();
            y1s.Clear();
        }
    }

    /// <summary>YValues are the closes.</summary>
    public class OhlcDataSeries<TX, TY> : DataSeries<TX, TY>
        where TX : IComparable where TY : IComparable
    {
        private readonly List<TY> opens = new List<TY>();
        private readonly List<TY> highs = new List<TY>();
        private readonly List<TY> lows = new List<TY>();

        public IList<TY> OpenValues => opens;
        public IList<TY> HighValues => highs;
        public IList<TY> LowValues => lows;
        public IList<TY> CloseValues => ys;

        public void Append(TX x, TY open, TY high, TY low, TY close)
        {
            xs.Add(x);
            opens.Add(open);
            highs.Add(high);
            lows.Add(low);
            ys.Add(close);
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> open, IEnumerable<TY> high, IEnumerable<TY> low, IEnumerable<TY> close) =>
            AppendColumns(x, (open, opens), (high, highs), (low, lows), (close, ys));

        public override void Clear()
        {
            base.Clear();
            opens.Clear();
            highs.Clear();
            lows.Clear();
        }
    }
}
