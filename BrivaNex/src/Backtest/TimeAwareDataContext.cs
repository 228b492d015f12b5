using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Holds the complete dataset and current bar index.
    /// Creates TimeAwareSeries instances that prevent lookahead bias.
    /// </summary>
    public class TimeAwareDataContext
    {
        /// <summary>
        /// The list is stored by reference, not copied. Items added or changed later by the caller
        /// show up in series created afterwards.
        /// </summary>
        private readonly List<MarketData> _allData;
        private int _currentBarIndex;

        public TimeAwareDataContext(List<MarketData> allData)
        {
            _allData = allData ?? throw new ArgumentNullException(nameof(allData));
            _currentBarIndex = 0;
        }

        /// <summary>
        /// Called by adapter before each strategy call
        /// </summary>
        public void SetCurrentBar(int barIndex)
        {
            // Valid indices are 0 to Count - 1, so with an empty list every call throws.
            // CurrentBarData also throws on an empty list.
            if (barIndex < 0 || barIndex >= _allData.Count)
                throw new ArgumentOutOfRangeException(nameof(barIndex));
            _currentBarIndex = barIndex;
        }

        /// <summary>
        /// Gets the current bar index
        /// </summary>
        public int CurrentBar => _currentBarIndex;

        /// <summary>
        /// Gets the total number of bars
        /// </summary>
        public int TotalBars => _allData.Count;

        /// <summary>
        /// Gets the current bar data
        /// </summary>
        public MarketData CurrentBarData => _allData[_currentBarIndex];

        /// <summary>
        /// Creates a TimeAwareSeries from an array of values
        /// </summary>
        public TimeAwareSeries<T> CreateSeries<T>(T[] values, string name = "")
        {
            return new TimeAwareSeries<T>(values, this, name);
        }

        /// <summary>
        /// Creates a TimeAwareSeries from a List
        /// </summary>
        public TimeAwareSeries<T> CreateSeries<T>(List<T> values, string name = "")
        {
            // ToArray takes a snapshot, so later changes to the list do not reach this series.
            return new TimeAwareSeries<T>(values.ToArray(), this, name);
        }

        // Convenience accessors for common price series
        public TimeAwareSeries<MarketData> Data => new TimeAwareSeries<MarketData>(
            _allData.ToArray(), this, "MarketData");

        /// <summary>
        /// Each read of Open/High/Low/Close/Volume copies every bar into a new array. Create these
        /// series once, for example in Initialize, instead of reading them inside per-bar methods.
        /// </summary>
        public TimeAwareSeries<double> Open => CreateSeries(
            _allData.Select(d => d.Open).ToArray(), "Open");

        public TimeAwareSeries<double> High => CreateSeries(
            _allData.Select(d => d.High).ToArray(), "High");

        public TimeAwareSeries<double> Low => CreateSeries(
            _allData.Select(d => d.Low).ToArray(), "Low");

        public TimeAwareSeries<double> Close => CreateSeries(
            _allData.Select(d => d.Close).ToArray(), "Close");

        public TimeAwareSeries<long> Volume => CreateSeries(
            _allData.Select(d => d.Volume).ToArray(), "Volume");
    }
}
