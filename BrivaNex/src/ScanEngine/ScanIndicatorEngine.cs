using System;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Model.DataSeries;
using BrivaNex.Helpers;
using BrivaNex.Models;
using BrivaNex.Services;
using BrivaNex.ViewModels;
using System.Windows.Controls;
using System.Data;
using System.Windows;

namespace BrivaNex.ScanEngine
{
    /// <summary>
    /// Manages the calculation of indicators and related values.
    /// </summary>
    public class ScanIndicatorEngine
	{
        /// <summary>
        /// Never returns null. A missing definition, a missing or unparseable input, an empty
        /// extraction, an empty result or any thrown exception all give an empty map, so callers
        /// cannot tell a failure from "no output".
        /// </summary>
        public static Dictionary<string, XyDataSeries<DateTime, double>> Request(string indicatorName, Dictionary<string, object> userInputs, List<BrivaNex.Models.MarketData> marketData)
        {
            var dataSeriesMap = new Dictionary<string, XyDataSeries<DateTime, double>>();

            try
            {
                // Retrieve the indicator metadata
                var indicator = IndicatorDefinitions.GetIndicator(indicatorName);
                if (indicator == null)
                {
                    return dataSeriesMap;
                }

                // Validate and parse user inputs
                var parameters = new Dictionary<string, object>();
                foreach (var param in indicator.Parameters)
                {
                    // Every parameter the definition lists must be supplied; a single missing key
                    // aborts the whole request.
                    if (!userInputs.TryGetValue(param, out var value))
                    {
                        return dataSeriesMap;
                    }

                    // Validate and convert input types
                    if (indicator.InputTypes[param] == "Numeric")
                    {
                        // Ints and doubles pass through unchanged. Anything else is parsed with
                        // the current culture. A null value throws on ToString and ends up in the
                        // catch below.
                        if (value is int || value is double)
                        {
                            parameters[param] = value;
                        }
                        else if (double.TryParse(value.ToString(), out double numericValue))
                        {
                            parameters[param] = numericValue;
                        }
                        else
                        {
                            return dataSeriesMap;
                        }
                    }
                    else
                    {
                        parameters[param] = value;
                    }
                }

                // Extract indicator inputs based on CalcOptions
                var calcOptions = indicator.CalcOptions;
                // Inputs are extracted even for library indicators, so an empty extraction aborts
                // both calculation paths.
                var inputs = IndicatorManager.ExtractIndicatorInputs(marketData, calcOptions);
                if (inputs == null || inputs.Count == 0)
                {
                    return dataSeriesMap;
                }

                // Determine calculation method based on uses_library flag
                Dictionary<string, List<double>> calculatedValues;
                if (indicator.UsesLibrary)
                {
                    // Calculate from the raw market data
                    calculatedValues = IndicatorCalculator.CalculateIndicator(indicatorName, marketData, parameters);
                }
                else
                {
                    // Calculate from the extracted inputs
                    calculatedValues = IndicatorCalculator.CalculateIndicator(indicatorName, inputs, parameters);
                }

                // Handle errors or empty results
                if (calculatedValues == null || calculatedValues.Count == 0)
                {
                    return dataSeriesMap;
                }

                // Convert calculated values to XyDataSeries
                dataSeriesMap = BrivaNex.ViewModels.IndicatorNewManager.ConvertToXyDataSeries(marketData.Select(d => d.DateTime).ToList(), calculatedValues);

                return dataSeriesMap;
            }
            catch (Exception)
            {
                return dataSeriesMap;
            }
        }
        /// <summary>
        /// Applies live update to watchlist by executing the selected scan using cached data only.
        /// Ensures all watchlist symbols are present with "NA" for missing data.
        /// </summary>
        public static void ApplyLiveUpdateToWatchlist(
    IScan selectedScan,
    WatchlistCollection watchlist,
    string dataSource,
    DataGrid SymbolsDataGrid,
    ScanManager scanManager,
    bool isLiveUpdate = true)
        {
            if (selectedScan == null) return;

            // Step 1: Prepare dataMap using cache only
            var dataMap = new Dictionary<string, List<MarketData>>();
            foreach (var item in watchlist.Items)
            {
                string symbol = item.Symbol;
                // The bars are copied into a new list, so the scan works on its own list rather
                // than the cache's.
                var rawBars = BrivaNex.Managers.RawDataCacheManager.GetRawBars(symbol);
                // Symbols with no cached bars get no entry; ExecuteScan turns a missing entry into
                // an NA row.
                if (rawBars.Count > 0)
                {
                    dataMap[symbol] = new List<MarketData>(rawBars);
                }
                // If no cache, leave empty - ScanManager will handle NA
            }

            // Step 2: Execute the selected scan - ScanManager ensures all symbols are present
            DataTable scanResults = scanManager.ExecuteScan(selectedScan, watchlist, dataMap);

            // Step 3: Rebuild grid columns (column names may be unchanged between runs, but structure might change)
            SymbolsDataGrid.AutoGenerateColumns = false;
            // This touches the DataGrid, so the method must run on the UI thread.
            SymbolsDataGrid.Columns.Clear();

            // Bind new data (use DataView for sorting capabilities)
            SymbolsDataGrid.ItemsSource = null; // Force full refresh
            // Columns are built only when a WatchlistWindow is open. With AutoGenerateColumns off,
            // the grid otherwise shows no columns.
            var mainWindow = Application.Current.Windows.OfType<WatchlistWindow>().FirstOrDefault();
            mainWindow?.BuildStyledGridColumns(scanResults);

            // Assigned after the columns exist, so the new view binds against them.
            SymbolsDataGrid.ItemsSource = scanResults.DefaultView;
        }
	}
}
