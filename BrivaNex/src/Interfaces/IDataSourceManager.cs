using System.Collections.Generic;

namespace BrivaNex.Interfaces
{
    /// <summary>
    /// Interface for managing data sources and their availability
    /// </summary>
    public interface IDataSourceManager
    {
        /// <summary>
        /// Initializes the data source manager and scans for available data sources
        /// </summary>
        void Initialize();
        
        /// <summary>
        /// Gets the path for a specific data source
        /// </summary>
        /// <param name="dataSource">The data source name (e.g., "EOD", "5min", "30min")</param>
        /// <returns>The directory path for the data source</returns>
        string GetDataSourcePath(string dataSource);
        
        /// <summary>
        /// Gets the full file path for a specific symbol and data source
        /// </summary>
        /// <param name="symbol">The symbol name</param>
        /// <param name="dataSource">The data source name</param>
        /// <returns>Full file path, or null if file doesn't exist</returns>
        string? GetFilePath(string symbol, string dataSource);
        
        /// <summary>
        /// Gets all available symbols for a specific data source
        /// </summary>
        /// <param name="dataSource">The data source name</param>
        /// <returns>List of available symbols</returns>
        List<string> GetAvailableSymbols(string dataSource);
        
        /// <summary>
        /// Refreshes the cache of available data sources and files
        /// </summary>
        void RefreshCache();
    }
}
