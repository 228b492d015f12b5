using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrivaNex.RotationEngine.Interfaces
{
    /// <summary>
    /// A bar as the web data services send it (timestamp as text)
    /// </summary>
    public interface IStockDataInfo
    {
        string Timestamp { get; }
        double Open { get; }
        double High { get; }
        double Low { get; }
        double Close { get; }
        double Volume { get; }
    }

    /// <summary>
    /// A bar with its time parsed, as the compressor takes and gives it
    /// </summary>
    public interface IMarketData
    {
        DateTime DateTime { get; }
        double Open { get; }
        double High { get; }
        double Low { get; }
        double Close { get; }
        double Volume { get; }
    }

    /// <summary>
    /// Source of end-of-day and 5-minute bars for the rotation engines
    /// </summary>
    public interface IWebDataProvider
    {
        Task<List<IStockDataInfo>> GetEODDataAsync(string symbol, DateTime start, DateTime end);
        Task<List<IStockDataInfo>> Get5MinDataAsync(string symbol, DateTime start, DateTime end);
    }

    /// <summary>
    /// Compresses intraday bars to daily bars
    /// </summary>
    public interface IDataCompressor
    {
        List<IMarketData> CompressToDaily(List<IMarketData> data, DateTime startDate, DateTime endDate);
    }
}
