using BrivaNex.Models;
using System.Data;

namespace BrivaNex.ScanEngine;

/// <summary>
/// Interface for market scanning algorithms with performance optimization support.
/// </summary>
public interface IScan
{
    /// <summary>
    /// Display name of the scan for UI purposes.
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// List of column names that this scan will produce in the results DataTable.
    /// </summary>
    List<string> OutputColumns { get; }
    
    /// <summary>
    /// Runs the scan analysis on a single symbol's market data.
    /// </summary>
    /// <param name="marketData">Market data for the symbol (OHLCV data)</param>
    /// <param name="symbol">Stock symbol being analyzed</param>
    /// <param name="name">Security name/description</param>
    /// <returns>DataTable with scan results matching OutputColumns schema</returns>
    DataTable Run(List<MarketData> marketData, string symbol, string name);
    
    /// <summary>
    /// Minimum number of data bars required for this scan to function properly.
    /// Used for pre-filtering datasets that don't have sufficient data.
    /// </summary>
    int BarsRequired => 0;
}
