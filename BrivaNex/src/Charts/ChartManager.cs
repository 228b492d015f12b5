/*
 * Tracks charts through a process-wide singleton created on first access to Instance, keeping
 * three Guid-keyed maps: chart metadata, the bar list each chart draws, and a weak reference to
 * each chart's window. Each map is filled by its own registration call, so one chart may have
 * metadata without data or a window. Closing a chart drops its metadata and window entry and
 * notifies ChartClosed subscribers, while its bar list stays reachable through GetChartData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex.Charts
{
    public class ChartManager
    {
        private static ChartManager _instance;
        public static ChartManager Instance => _instance ??= new ChartManager();

        public event EventHandler<ChartClosedEventArgs> ChartClosed;

        private readonly Dictionary<Guid, ChartInfo> _charts = new Dictionary<Guid, ChartInfo>();
        private readonly Dictionary<Guid, List<MarketData>> _chartData = new Dictionary<Guid, List<MarketData>>();
        /// <summary>
        /// Weak references let a closed window be garbage-collected while this map still holds an
        /// entry for it.
        /// </summary>
        private Dictionary<Guid, WeakReference<Window>> _chartWindows = new Dictionary<Guid, WeakReference<Window>>();
        private ChartManager()
        {
        }

        public void RegisterChart(Guid chartId, string name, string symbol)
        {
            // Re-registering an existing id replaces its entry and resets IsOpen to true.
            _charts[chartId] = new ChartInfo
            {
                Id = chartId,
                Name = name,
                Symbol = symbol,
                IsOpen = true
            };
        }

        public void UnregisterChart(Guid chartId)
        {
            // Only the metadata is removed, and the stored bars and window reference stay.
            _charts.Remove(chartId);
        }

        public void RegisterChartData(Guid chartId, List<MarketData> bars)
        {
            // Stores the caller's list itself, not a copy, so later changes to that list show
            // through GetChartData.
            _chartData[chartId] = bars;
        }

        // Register the chart window for callback access
        public void RegisterChartWindow(Guid chartId, Window window)
        {
            _chartWindows[chartId] = new WeakReference<Window>(window);
        }

        // Get the registered chart window, if it is still alive
        public Window GetChartWindow(Guid chartId)
        {
            if (_chartWindows.TryGetValue(chartId, out var weakRef))
            {
                if (weakRef.TryGetTarget(out var window))
                {
                    return window;
                }
                else
                {
                    // Prunes the entry once its window has been collected, so later lookups for
                    // this id miss at once.
                    _chartWindows.Remove(chartId);
                }
            }
            return null;
        }

        public List<MarketData> GetChartData(Guid chartId)
        {
            return _chartData.TryGetValue(chartId, out var data) ? data : null;
        }

        public void MarkChartClosed(Guid chartId)
        {
            if (_charts.ContainsKey(chartId))
            {
                var chartInfo = _charts[chartId];
                // The event fires only for registered ids, after the entry is gone, so a handler
                // calling GetChartInfo for this id gets null.
                _charts.Remove(chartId);
                _chartWindows.Remove(chartId);

                ChartClosed?.Invoke(this, new ChartClosedEventArgs(
                    chartId,
                    chartInfo.Symbol,
                    chartInfo.Name
                ));
            }
        }

        public ChartInfo GetChartInfo(Guid chartId)
        {
            return _charts.TryGetValue(chartId, out var info) ? info : null;
        }

        public List<ChartInfo> GetAllCharts()
        {
            return _charts.Values.ToList();
        }

        public List<ChartInfo> GetOpenCharts()
        {
            // Nothing in this class sets IsOpen to false, so this filter drops only charts whose
            // returned ChartInfo a caller has changed.
            return _charts.Values.Where(c => c.IsOpen).ToList();
        }

        public void CleanupClosedCharts()
        {
            // Ids are copied into a list first so the dictionary is not changed while the query is
            // still enumerating it.
            var closedIds = _charts
                .Where(kvp => !kvp.Value.IsOpen)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var id in closedIds)
            {
                _charts.Remove(id);
            }
        }
    }

    public class ChartInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public bool IsOpen { get; set; } = true;
    }

    public class ChartClosedEventArgs : EventArgs
    {
        public Guid ChartId { get; }
        public string Symbol { get; }
        public string ChartName { get; }

        public ChartClosedEventArgs(Guid chartId, string symbol, string chartName)
        {
            ChartId = chartId;
            Symbol = symbol;
            ChartName = chartName;
        }
    }
}
