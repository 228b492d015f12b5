/*
 * Builds chart scatter series for a strategy's signals, one series per signal type, and remembers
 * them by strategy id. The strategy is read from the shared runtime registry. Each renderable
 * series carries a StrategySeriesMetadata tag, which later updates use to find the data series to
 * refill. CreateStrategyOverlays must therefore run before updates or visibility changes have any
 * effect. Removal hands the series back so the caller can detach them from the chart.
 */
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Charts
{
    /// <summary>
    /// Manages the creation and updates of strategy signal marker overlays on charts
    /// </summary>
    public class StrategyOverlayManager
    {
        private readonly string _defaultXAxisId;
        private readonly string _defaultYAxisId;
        /// <summary>
        /// Holds, per strategy, the series last returned by CreateStrategyOverlays; update, removal
        /// and visibility calls act only on this list.
        /// </summary>
        private readonly Dictionary<Guid, List<XyScatterRenderableSeries>> _strategyScatterSeries = new Dictionary<Guid, List<XyScatterRenderableSeries>>();

        public StrategyOverlayManager(string defaultXAxisId = "DefaultXAxis", string defaultYAxisId = "DefaultYAxis")
        {
            _defaultXAxisId = defaultXAxisId;
            _defaultYAxisId = defaultYAxisId;
        }

        /// <summary>
        /// Creates scatter series for each signal type of a strategy
        /// </summary>
        public List<XyScatterRenderableSeries> CreateStrategyOverlays(Guid strategyId, string xAxisId = null, string yAxisId = null)
        {
            xAxisId ??= _defaultXAxisId;
            yAxisId ??= _defaultYAxisId;

            // Get the strategy from the registry
            var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(strategyId);
            // An unknown strategy yields an empty list and nothing is stored, so later updates for
            // that id do nothing.
            if (strategy == null)
            {
                return new List<XyScatterRenderableSeries>();
            }

            // Group signals by type to create separate series for each signal type
            var signalsByType = strategy.Signals.GroupBy(s => s.Type);

            var scatterSeries = new List<XyScatterRenderableSeries>();

            foreach (var signalGroup in signalsByType)
            {
                // Grouping is by signal type, not by plot key. StopLoss and TakeProfit therefore
                // become two series, even though both are labelled LongExit.
                var plotKey = GetPlotKeyForSignalType(signalGroup.Key);

                // Create a datasource for this strategy/signal type combination
                var combinedSource = new XyDataSeries<DateTime, double>();
                // The data series is named from the strategy name and plot key and tagged with the
                // plot key. The renderable series gets its own metadata tag below.
                combinedSource.SeriesName = $"{strategy.Name}_{plotKey}";
                combinedSource.Tag = plotKey;

                foreach (var signal in signalGroup)
                {
                    combinedSource.Append(signal.TimeStamp, (double)signal.Price);
                }

                // Create the scatter series using the factory
                var scatterSeriesForStrategy = ScatterSeriesFactory.CreateOverlayScatterSeries(
                    combinedSource, xAxisId, yAxisId);

                // Tag with strategy ID and signal type for identification
                scatterSeriesForStrategy.Tag = new StrategySeriesMetadata
                {
                    StrategyId = strategyId,
                    SignalType = signalGroup.Key
                };

                scatterSeries.Add(scatterSeriesForStrategy);
            }

            // Overwrites any earlier list for this strategy. Series from a previous call are no
            // longer tracked, so the caller has to take them off the chart itself.
            _strategyScatterSeries[strategyId] = scatterSeries;
            return scatterSeries;
        }

        /// <summary>
        /// Updates the signal markers for an existing strategy
        /// </summary>
        public void UpdateStrategyOverlays(Guid strategyId)
        {
            if (!_strategyScatterSeries.ContainsKey(strategyId))
            {
                return; // Strategy doesn't have overlays yet
            }

            var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(strategyId);
            if (strategy == null)
            {
                return;
            }

            var signalsByType = strategy.Signals.GroupBy(s => s.Type)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Series are refilled in place, never added or removed. A signal type that now has no
            // signals keeps its old points, and a type that has no series yet gets none until
            // overlays are created again.
            foreach (var scatterSeries in _strategyScatterSeries[strategyId])
            {
                if (scatterSeries.Tag is StrategySeriesMetadata metadata &&
                    signalsByType.TryGetValue(metadata.SignalType, out var signalsForSeries))
                {
                    var dataSource = scatterSeries.DataSeries as XyDataSeries<DateTime, double>;
                    if (dataSource != null)
                    {
                        // Cleared before refilling, so the series holds exactly the current
                        // signals instead of appending duplicates.
                        dataSource.Clear();

                        foreach (var signal in signalsForSeries)
                        {
                            dataSource.Append(signal.TimeStamp, (double)signal.Price);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes all overlays for a strategy
        /// </summary>
        public List<XyScatterRenderableSeries> RemoveStrategyOverlays(Guid strategyId)
        {
            if (_strategyScatterSeries.TryGetValue(strategyId, out var seriesList))
            {
                _strategyScatterSeries.Remove(strategyId);
                // The removed series are returned for the caller to take off the chart; an unknown
                // id returns an empty list.
                return seriesList;
            }
            return new List<XyScatterRenderableSeries>();
        }

        /// <summary>
        /// Sets visibility for all overlays of a strategy
        /// </summary>
        public void SetStrategyOverlayVisibility(Guid strategyId, bool isVisible)
        {
            if (!_strategyScatterSeries.TryGetValue(strategyId, out var seriesList))
            {
                return;
            }

            foreach (var scatterSeries in seriesList)
            {
                scatterSeries.IsVisible = isVisible;
            }
        }

        private string GetPlotKeyForSignalType(SignalType signalType)
        {
            // Any value not listed falls back to Info.
            return signalType switch
            {
                SignalType.Buy => "LongEntry",
                SignalType.Sell => "ShortEntry",
                SignalType.StopLoss => "LongExit",
                SignalType.TakeProfit => "LongExit",
                SignalType.Alert => "Alert",
                SignalType.Info => "Info",
                _ => "Info"
            };
        }
    }
}
