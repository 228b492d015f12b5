using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.Helpers;

namespace BrivaNex.Services
{
    /// <summary>
    /// Maps a data source to its folder and a symbol to its bars. Web sources give the
    /// "WebEOD:SYM", "Web30m:SYM" and "Web5m:SYM" keys of DataPathHelper; the others give
    /// "&lt;folder&gt;\SYM.txt" under the path the settings hold for that source.
    /// </summary>
    public static class DataSourceManager
    {
        private static ChartDisplayConfig.ConfigData _config;

        /// <summary>
        /// Reads the source folders from the settings again, so later calls see changed paths.
        /// </summary>
        public static void Initialize()
        {
            _config = ChartDisplayConfig.LoadOrCreate();
        }

        /// <summary>
        /// The folder of a source ("eod", "30min", "5min" or the web source of the same
        /// interval), or null for a source it does not know.
        /// </summary>
        public static string GetDataSourcePath(string dataSource)
        {
            if (_config == null) Initialize();

            switch (dataSource.ToLower())
            {
                case "eod":
                case "webeod":
                    return _config.PathWebEOD;
                case "30min":
                case "web30m":
                    return _config.PathWeb30m;
                case "5min":
                case "web5m":
                    return _config.PathWeb5m;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The path the loaders take for a symbol of a source, whether or not a file is there.
        /// </summary>
        public static string? GetFilePath(string symbol, string dataSource)
        {
            string webPath = DataPathHelper.GetFilePathForSymbol(symbol, dataSource);
            if (!string.IsNullOrEmpty(webPath))
                return webPath;

            string folder = GetDataSourcePath(dataSource);
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, symbol + ".txt");
        }

        /// <summary>
        /// The symbols that have a bar file in the source's folder.
        /// </summary>
        public static List<string> GetAvailableSymbols(string dataSource)
        {
            string folder = GetDataSourcePath(dataSource);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new List<string>();

            return Directory.GetFiles(folder, "*.txt").Select(Path.GetFileNameWithoutExtension).ToList();
        }
    }
}
