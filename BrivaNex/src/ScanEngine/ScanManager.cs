/*
 * Keeps a registry of scan objects keyed by name and runs a chosen scan over every item of a
 * watchlist, merging each symbol's rows into one DataTable. RegisterBuiltInScans fills the
 * registry, and the listing and lookup methods read it back. ExecuteScan takes a map from symbol
 * to bars that the caller has already built. For each item it either calls the scan's Run or, when
 * bars are missing, adds a placeholder row. The first watchlist item processed fixes the result
 * table's columns: the scan's OutputColumns if that item has no data, otherwise the columns of its
 * Run result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using BrivaNex.Helpers;
using BrivaNex.Models;
using BrivaNex.Services;
using BrivaNex.ViewModels;
using SciChart.Charting.Model.DataSeries;
using Newtonsoft.Json;
using System.Windows.Controls;
using BrivaNex.ScanEngine;
using BrivaNex.Scans;

namespace BrivaNex.ScanEngine
{
    /// <summary>
    /// The ScanManager class is responsible for registering, managing, and executing scan objects.
    /// </summary>
    public class ScanManager
    {
        /// <summary>
        /// Keyed by IScan.Name; the first scan registered under a name keeps that slot.
        /// </summary>
        private readonly Dictionary<string, IScan> registeredScans = new();

        public void RegisterScan(IScan scan)
        {
            // A second scan with a name already present is dropped without notice; a null scan
            // throws when scan.Name is read.
            if (!registeredScans.ContainsKey(scan.Name))
            {
                registeredScans[scan.Name] = scan;
            }
        }

		/// <summary>
		/// Returns a new list, so a caller that changes it leaves the registry untouched.
		/// </summary>
		public List<IScan> GetAllScans()
		{
			return registeredScans.Values.ToList();
		}
		
		/// <summary>
		/// Gives the same contents as GetAllScans.
		/// </summary>
		public List<IScan> GetAllRegisteredScans()
		{
			return registeredScans.Values.ToList();
		}
		
		/// <summary>
		/// Goes through RegisterScan, so a second call adds nothing for names already registered.
		/// </summary>
		public void RegisterBuiltInScans()
		{
			RegisterScan(new BrivaNex.Scans.RsiOversoldScan());
			RegisterScan(new BrivaNex.Scans.RsiOversoldScan.MurreyColorsScan());
			RegisterScan(new BrivaNex.ScanEngine.Scans.ORBScan(555, 585, 660));
			RegisterScan(new BrivaNex.ScanEngine.Scans.MagicLevelsScan(600));
			RegisterScan(new BrivaNex.ScanEngine.Scans.MagicLevelsStatsGenerator());
			RegisterScan(new BrivaNex.ScanEngine.Scans.MagicLevelsStatsViewer());
			RegisterScan(new ClusteredIftSignalScan());
			RegisterScan(new ClusteredIftAnalysisScan());
			RegisterScan(new ClusteredIftOversoldScan());
			RegisterScan(new ClusteredIftOverboughtScan());
			RegisterScan(new BrivaNex.ScanEngine.Scans.RegimeWalkerScan());
			RegisterScan(new BrivaNex.ScanEngine.Scans.MLBullishHSScan());
		}

        public List<string> GetAllScanNames()
        {
            return registeredScans.Keys.ToList();
        }
		
		/// <summary>
		/// Gives the same keys as GetAllScanNames, as a separate copy.
		/// </summary>
		public List<string> GetAvailableScanNames()
		{
			return new List<string>(registeredScans.Keys);
		}

        public DataTable ExecuteScan( IScan scan, WatchlistCollection watchlist, Dictionary<string, List<MarketData>> dataMap)
        {
            // A null scan yields an empty table with no columns, and the watchlist is not read.
            if (scan == null)
            {
                // Handle the case when the scan is null.
                return new DataTable();
            }

            var results = new DataTable();
            // Columns are set up once, from the first item reached, and every later row must fit
            // that schema.
            bool columnsInitialized = false;

            foreach (var item in watchlist.Items)
            {
                string symbol = item.Symbol;
                string name = item.Name; // Retrieve the name of the watchlist item

                // A missing key, a null list and an empty list are all handled as having no data.
                if (!dataMap.TryGetValue(symbol, out var marketData) || marketData == null || marketData.Count == 0)
                {
                    // Handle missing data with "NA" placeholders
                    if (!columnsInitialized)
                    {
                        // Columns.Add(string) creates string-typed columns, so on this path every
                        // column except Symbol and Name later gets "NA".
                        foreach (var outputColumn in scan.OutputColumns)
                        {
                            results.Columns.Add(outputColumn);
                        }
                        columnsInitialized = true;
                    }

                    var naRow = results.NewRow();
                    // Needs a "Symbol" column in the table, whether it came from OutputColumns or
                    // from an earlier Run result; otherwise this assignment throws.
                    naRow["Symbol"] = symbol;
                    if (results.Columns.Contains("Name"))
                    {
                        naRow["Name"] = name;
                    }

                    for (int i = 0; i < results.Columns.Count; i++)
                    {
                        var columnName = results.Columns[i].ColumnName;
                        // Every text cell except Symbol and Name is filled with "NA"; other cells stay empty.
                        if (columnName != "Symbol" && columnName != "Name" && results.Columns[i].DataType == typeof(string))
                        {
                            naRow[i] = "NA";
                        }
                    }

                    results.Rows.Add(naRow);
                    continue;
                }

                // One call per symbol; the table it returns may hold any number of rows, and all
                // of them are merged.
                var singleSymbolResults = scan.Run(marketData, symbol, name); // Pass the name to the scan's Run method.

                if (!columnsInitialized)
                {
                    foreach (DataColumn column in singleSymbolResults.Columns)
                    {
                        // Only the name and data type of each column are copied, so the first
                        // result's schema becomes the schema of the merged table.
                        results.Columns.Add(column.ColumnName, column.DataType);
                    }
                    columnsInitialized = true;
                }

                foreach (DataRow row in singleSymbolResults.Rows)
                {
                    // ImportRow copies the row into results, so the row stays attached to its own
                    // table.
                    results.ImportRow(row);
                }
            }

            return results;
        }

		public IScan GetScanByName(string scanName)
		{
			// An unknown name returns null rather than throwing.
			registeredScans.TryGetValue(scanName, out var scan);
			return scan;
		}
		
		/// <summary>
		/// Builds a new list that currently holds exactly the registered scans.
		/// </summary>
		public List<IScan> GetAllUnifiedScans()
		{
			var allScans = new List<IScan>();
			allScans.AddRange(GetAllScans());
			return allScans;
		}
    }
}
