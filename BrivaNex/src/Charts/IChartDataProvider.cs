using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Charts
{
    /// <summary>
    /// Interface for providing chart data to the drawing layer
    /// This allows the drawing canvas to access bar data for coordinate conversions
    /// </summary>
    public interface IChartDataProvider
    {
        /// <summary>
        /// Gets the bars used for timestamp index calibration - must match what SciChart is displaying
        /// </summary>
        List<MarketData> GetBars();

        /// <summary>
        /// Gets the currently loaded symbol
        /// </summary>
        string GetSymbol();

        /// <summary>
        /// Gets the current data source (e.g., "EOD", "5min")
        /// </summary>
        string GetSource();

        /// <summary>
        /// Checks if compression is applied (daily, weekly, etc.)
        /// </summary>
        bool IsCompressionApplied();

        /// <summary>
        /// Gets the compression interval setting
        /// </summary>
        int GetCompressionInterval();
    }
}
