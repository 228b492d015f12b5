/*
 * Loads bars from a file and compresses them into larger bars. Compression is either by a numeric
 * interval, inside a date range and between two time strings, or into daily, weekly or monthly
 * bars over a start–end range.
 */
using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Services
{
    /// <summary>
    /// Service for loading and compressing market data
    /// </summary>
    public interface IDataService
    {
        List<MarketData> LoadRawData(string filePath);

        List<MarketData> CompressData(
            List<MarketData> sourceData,
            DateTime startDate,
            DateTime endDate,
            string startTime,
            string lastTime,
            int interval);

        List<MarketData> CompressToDaily(List<MarketData> sourceData, DateTime start, DateTime end);

        List<MarketData> CompressToWeekly(List<MarketData> sourceData, DateTime start, DateTime end);

        List<MarketData> CompressToMonthly(List<MarketData> sourceData, DateTime start, DateTime end);
    }
}
