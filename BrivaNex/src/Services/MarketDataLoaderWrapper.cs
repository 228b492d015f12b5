using System;
using System.Collections.Generic;
using BrivaNex.Interfaces;
using BrivaNex.Models;

namespace BrivaNex.Services
{
    /// <summary>
    /// IMarketDataLoader over the static MarketDataLoader.
    /// </summary>
    public class MarketDataLoaderWrapper : IMarketDataLoader
    {
        /// <summary>
        /// Each overload forwards its arguments unchanged to the static MarketDataLoader method
        /// with the same parameters, so results and failures are that loader's.
        /// </summary>
        public List<MarketData> ReadMarketData(string filePath, int barsToLoad) =>
            MarketDataLoader.ReadMarketData(filePath, barsToLoad);

        public List<MarketData> ReadMarketData(string filePath) =>
            MarketDataLoader.ReadMarketData(filePath);

        public List<MarketData> ReadMarketData(string filePath, DateTime startDate, DateTime endDate) =>
            MarketDataLoader.ReadMarketData(filePath, startDate, endDate);
    }
}
