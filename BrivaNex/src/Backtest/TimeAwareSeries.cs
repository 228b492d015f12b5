using System;
using System.Collections;
using System.Collections.Generic;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// A time-aware series that prevents lookahead bias by enforcing ago indexing.
    /// Only allows access to current bar and historical bars (ago = 0, 1, 2, ...).
    /// Accessing series[-1] or any negative index will throw an exception.
    /// </summary>
    public class TimeAwareSeries<T> : IEnumerable<T>
    {
        private readonly T[] _allValues;
        private readonly TimeAwareDataContext _context;
        internal readonly string _name;

        /// <summary>
        /// The series keeps a reference to the context rather than a bar index. Every read
        /// therefore follows the context's current bar as the adapter moves it forward.
        /// </summary>
        internal TimeAwareSeries(T[] allValues, TimeAwareDataContext context, string name)
        {
            _allValues = allValues ?? throw new ArgumentNullException(nameof(allValues));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _name = name ?? "";
        }

        /// <summary>
        /// Ago indexing - series[barsAgo]. Positive values move back in time from the current bar; zero represents the current bar.
        /// </summary>
        public T this[int barsBack]
        {
            get
            {
                // The absolute index is current bar minus bars back. For example, at bar 10,
                // this[3] reads element 7.
                var absoluteBarIndex = _context.CurrentBar - barsBack;

                // A negative barsBack would read a later bar. For example, at bar 10, this[-1]
                // would read element 11.
                if (barsBack < 0)
                {
                    throw new ArgumentException(
                        $"Cannot access future data! Attempted to access {-barsBack} bars into the future. " +
                        $"Series: {_name}, CurrentBar: {_context.CurrentBar}");
                }

                // Too many bars back lands before bar 0. For example, at bar 3, this[5] would read
                // element -2.
                if (absoluteBarIndex < 0)
                {
                    throw new ArgumentException(
                        $"Cannot access data before series start. " +
                        $"Requested {barsBack} bars back from bar {_context.CurrentBar}, " +
                        $"but series starts at bar 0. Series: {_name}");
                }

                // This is reachable only when the array is shorter than the context's bar count,
                // such as a series built from a shorter array.
                if (absoluteBarIndex >= _allValues.Length)
                {
                    throw new ArgumentException(
                        $"Index out of range. Series: {_name}, Length: {_allValues.Length}, " +
                        $"Requested index: {absoluteBarIndex}");
                }

                return _allValues[absoluteBarIndex];
            }
        }

        /// <summary>
        /// Returns the current bar value.
        /// </summary>
        public T Current => this[0];

        /// <summary>
        /// Gets the total number of values in this series
        /// </summary>
        public int Length => _allValues.Length;

        /// <summary>
        /// Checks if a value is available at barsBack
        /// </summary>
        public bool HasValue(int barsBack)
        {
            var absoluteBarIndex = _context.CurrentBar - barsBack;
            return absoluteBarIndex >= 0 && absoluteBarIndex < _allValues.Length;
        }

        /// <summary>
        /// Gets the values from startBarsBack to endBarsBack, ordered newest to oldest
        /// </summary>
        public T[] GetRange(int startBarsBack, int endBarsBack)
        {
            if (startBarsBack < 0 || endBarsBack < 0)
                throw new ArgumentException("Cannot access future data");
            if (startBarsBack > endBarsBack)
                throw new ArgumentException("startBarsBack must be <= endBarsBack");

            // Both ends are inclusive and the result runs newest first. For example, GetRange(0,
            // 4) returns 5 values, [0] through [4]. It throws if any of them falls before bar 0.
            var count = endBarsBack - startBarsBack + 1;
            var result = new T[count];

            for (int i = 0; i < count; i++)
            {
                result[i] = this[startBarsBack + i];
            }

            return result;
        }

        /// <summary>
        /// Gets all values up to and including the current bar, ordered oldest to newest
        /// </summary>
        public T[] GetAvailableHistory()
        {
            // The series must hold at least CurrentBar + 1 values, or Array.Copy throws. For
            // example, at bar 9 this copies elements 0 to 9.
            var availableBars = _context.CurrentBar + 1;
            var result = new T[availableBars];
            Array.Copy(_allValues, 0, result, 0, availableBars);
            return result;
        }

        /// <summary>
        /// Returns an enumerator that iterates through available bars only (historical)
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // Unlike GetAvailableHistory, this stops early if the array is shorter than CurrentBar
            // + 1.
            for (int i = 0; i <= _context.CurrentBar && i < _allValues.Length; i++)
            {
                yield return _allValues[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Implicit conversion to T for current bar convenience
        /// </summary>
        public static implicit operator T(TimeAwareSeries<T> series) => series.Current;

        /// <summary>
        /// Internal method to get all values (for internal use by indicator functions)
        /// </summary>
        internal T[] GetAllValues() => _allValues;
    }
}
