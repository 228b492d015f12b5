/*
 * Turns indicator values, keyed by indicator name, into SciChart XyDataSeries that share one
 * timestamp axis. The older variant checks its inputs and reports problems in a message box. The
 * current variant names each series and adds every point in one batch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SciChart.Charting.Model.DataSeries;
using BrivaNex.ViewModels;
using BrivaNex.Models;

namespace BrivaNex.ViewModels
{
    /// <summary>
    /// Manager for indicator operations in ViewModel layer
    /// Compatible with IndicLib DLL results
    /// </summary>
    public class IndicatorNewManager
    {
        /// <summary>
        /// Converts indicator data to SciChart compatible format
        /// </summary>
        public static Dictionary<string, XyDataSeries<System.DateTime, double>> ConvertToXyDataSeries_Prev(
            List<System.DateTime> timestamps,
            Dictionary<string, List<double>> indicatorValues)
        {
            // Validate input
            if (timestamps == null || indicatorValues == null || timestamps.Count == 0)
            {
                // Null input or no timestamps shows an error and returns an empty dictionary
                // instead of throwing.
                MessageBox.Show("Invalid input data for ConvertToXyDataSeries.", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return new Dictionary<string, XyDataSeries<System.DateTime, double>>();
            }

            // Ensure all indicator value lengths match timestamps count
            foreach (var kvp in indicatorValues)
            {
                // Every indicator list must match the timestamp count. A single mismatch rejects
                // the whole set, so no partial result is returned.
                if (kvp.Value.Count != timestamps.Count)
                {
                    MessageBox.Show(
                        $"Mismatch in data length for {kvp.Key}. Expected {timestamps.Count}, got {kvp.Value.Count}.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return new Dictionary<string, XyDataSeries<System.DateTime, double>>();
                }
            }

            // Prepare final SciChart data series dictionary
            var finalSeries = new Dictionary<string, XyDataSeries<System.DateTime, double>>();

            // Convert each indicator to a SciChart DataSeries
            foreach (var kvp in indicatorValues)
            {
                var indicatorSeries = new XyDataSeries<System.DateTime, double>();

                for (int i = 0; i < timestamps.Count; i++)
                {
                    // Points are appended one at a time, so the timestamp at each index pairs with
                    // the value at the same index.
                    indicatorSeries.Append(timestamps[i], kvp.Value[i]);
                }

                finalSeries[kvp.Key] = indicatorSeries;
            }

            return finalSeries;
        }

        /// <summary>
        /// Convert indicator results to named XyDataSeries
        /// </summary>
        public static Dictionary<string, XyDataSeries<System.DateTime, double>> ConvertToXyDataSeries(
            List<System.DateTime> timestamps,
            Dictionary<string, List<double>> indicatorResults)
        {
            // Keys compare case-insensitively, so indicators whose names differ only by case
            // collapse into one entry. The one seen last in enumeration order is kept.
            var finalSeries = new Dictionary<string, XyDataSeries<System.DateTime, double>>(
                System.StringComparer.OrdinalIgnoreCase);

            // A null dictionary throws here, because nothing checks the inputs first.
            foreach (var kvp in indicatorResults)
            {
                string name = kvp.Key;
                List<double> values = kvp.Value;

                var series = new XyDataSeries<System.DateTime, double>
                {
                    SeriesName = name
                };

                // Appends every point in one batch call, pairing timestamps and values by
                // position.
                series.Append(timestamps, values.ToArray());
                finalSeries[name] = series;
            }

            return finalSeries;
        }
    }
}
