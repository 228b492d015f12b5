using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Interfaces
{
    /// <summary>
    /// Interface for loading market data from various file formats
    /// </summary>
    public interface IMarketDataLoader
    {
        /// <summary>
        /// Reads market data from a file with a bar limit
        /// </summary>
        /// <param name="filePath">Path to the market data file</param>
        /// <param name="barsToLoad">Maximum number of bars to load (0 for all bars)</param>
        /// <returns>List of market data objects</returns>
        List<MarketData> ReadMarketData(string filePath, int barsToLoad);

        /// <summary>
        /// Reads market data from a file without limit (loads all bars)
        /// </summary>
        /// <param name="filePath">Path to the market data file</param>
        /// <returns>List of market data objects</returns>
        List<MarketData> ReadMarketData(string filePath);

        /// <summary>
        /// Reads market data from a file within a date range
        /// </summary>
        /// <param name="filePath">Path to the market data file</param>
        /// <param name="startDate">Start date for filtering</param>
        /// <param name="endDate">End date for filtering</param>
        /// <returns>List of market data objects</returns>
        List<MarketData> ReadMarketData(string filePath, DateTime startDate, DateTime endDate);
    }
}
