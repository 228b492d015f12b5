using System.Collections.Generic;

namespace BrivaNex.Services
{
    /// <summary>
    /// The data sources offered in the source combo boxes: those the web loaders accept.
    /// </summary>
    public static class ChartDataSourceProvider
    {
        public static List<string> GetDataSources()
        {
            return new List<string> { "WebEOD", "Web30m", "Web5m" };
        }

        /// <summary>
        /// WebEOD, the first entry.
        /// </summary>
        public static int GetDefaultIndex()
        {
            return 0;
        }
    }
}
