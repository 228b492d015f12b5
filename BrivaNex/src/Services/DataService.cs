using System.Collections.Generic;
using BrivaNex.Helpers;
using BrivaNex.Models;

namespace BrivaNex.Services
{
    /// <summary>
    /// IDataService: the compress methods are DataCompressor's; raw data comes from MarketDataLoader.
    /// </summary>
    public class DataService : DataCompressor, IDataService
    {
        public List<MarketData> LoadRawData(string filePath) =>
            MarketDataLoader.ReadMarketData(filePath);
    }
}
