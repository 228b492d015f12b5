using System.Collections.Generic;
using BrivaNex.Interfaces;

namespace BrivaNex.Services
{
    /// <summary>
    /// IDataSourceManager over the static DataSourceManager. RefreshCache reads the source folders
    /// from the settings again.
    /// </summary>
    public class DataSourceManagerWrapper : IDataSourceManager
    {
        public void Initialize() => DataSourceManager.Initialize();

        public string GetDataSourcePath(string dataSource) => DataSourceManager.GetDataSourcePath(dataSource);

        public string? GetFilePath(string symbol, string dataSource) => DataSourceManager.GetFilePath(symbol, dataSource);

        public List<string> GetAvailableSymbols(string dataSource) => DataSourceManager.GetAvailableSymbols(dataSource);

        public void RefreshCache() => DataSourceManager.Initialize();
    }
}
