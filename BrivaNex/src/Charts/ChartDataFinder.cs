/*
 * Finds the window that shows a given chart and copies its bars, symbol, source and compression
 * settings into a ChartDataInfo. A window already registered with ChartManager is tried first.
 * Otherwise every open application window is checked, and the first one whose ChartId matches is
 * registered, so later calls skip the scan.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex.Charts
{
    public static class ChartDataFinder
    {
        public static ChartDataInfo FindChartData(Guid chartId)
        {
            var sourceWindow = ChartManager.Instance.GetChartWindow(chartId);
            if (sourceWindow == null)
            {
                foreach (Window window in System.Windows.Application.Current.Windows)
                {
                    // Only a chart window whose own id is chartId is taken and registered.
                    var provider = GetChartDataProvider(window, chartId);
                    if (provider != null)
                    {
                        ChartManager.Instance.RegisterChartWindow(chartId, window);
                        return ExtractChartData(provider);
                    }
                }
                return null;
            }

            // When a registered window exists but does not match, null is returned without
            // scanning the other windows.
            var chartDataProvider = GetChartDataProvider(sourceWindow, chartId);
            if (chartDataProvider != null)
            {
                return ExtractChartData(chartDataProvider);
            }
            return null;
        }

        private static IChartDataProvider GetChartDataProvider(Window window, Guid chartId)
        {
            // Matches only a ChartWindow that implements IChartDataProvider and whose ChartId
            // equals chartId.ToString(), the lowercase hyphenated Guid form. An id stored in any
            // other format never matches.
            if (window is IChartDataProvider provider && (window as ChartWindow)?.ChartId == chartId.ToString())
            {
                return provider;
            }
            return null;
        }

        private static ChartDataInfo ExtractChartData(IChartDataProvider provider)
        {
            // Each provider getter is called once, so the result holds their values at this
            // moment.
            return new ChartDataInfo
            {
                Bars = provider.GetBars(),
                Symbol = provider.GetSymbol(),
                Source = provider.GetSource(),
                IsCompressionApplied = provider.IsCompressionApplied(),
                CompressionInterval = provider.GetCompressionInterval()
            };
        }
    }

    public class ChartDataInfo
    {
        public List<MarketData> Bars { get; set; }
        public string Symbol { get; set; }
        public string Source { get; set; }
        public bool IsCompressionApplied { get; set; }
        public int CompressionInterval { get; set; }
    }
}
