using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BrivaNex.Models;
using BrivaNex.Helpers;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Centralized service for loading and preparing market data with compression
    /// </summary>
    public class MarketDataService
    {
        /// <summary>
        /// Weekly and monthly use negative values so they cannot clash with positive minute
        /// intervals. A value of 1 is always read as daily.
        /// </summary>
        public const int COMPRESSION_DAILY = 1;
        public const int COMPRESSION_WEEKLY = -2;
        public const int COMPRESSION_MONTHLY = -3;
        
        private readonly DataCompressor _compressor;
        
        public MarketDataService()
        {
            _compressor = new DataCompressor();
        }
        
        /// <summary>
        /// Loads raw market data from file
        /// </summary>
        public List<MarketData> LoadData(string symbol, string source, int barCount)
        {
            // Paths recognized as web-provider sources go to the loader even when no file exists
            // at that path.
            string filePath = DataPathHelper.GetFilePathForSymbol(symbol, source);
            
            // Allow loading from WebEOD database even if file doesn't exist
            if (!Services.WebDataProvider.WebEODDataConverter.IsWebEODPath(filePath) && 
                !Services.WebDataProvider.Web30mDataConverter.IsWeb30mPath(filePath) &&
                !Services.WebDataProvider.Web5mDataConverter.IsWeb5mPath(filePath) &&
                !File.Exists(filePath))
                throw new FileNotFoundException($"Data file not found for {symbol} in {source}.", filePath);
            
            var data = MarketDataLoader.ReadMarketData(filePath, barCount);
            
            // Ensure symbol is set
            foreach (var bar in data)
            {
                // Overwrites Symbol on every loaded bar with the requested symbol.
                bar.Symbol = symbol;
            }
            
            return data;
        }
        
        /// <summary>
        /// Loads market data by date range from file
        /// </summary>
        public List<MarketData> LoadDataByDateRange(string symbol, string source, DateTime startDate, DateTime endDate)
        {
            string filePath = DataPathHelper.GetFilePathForSymbol(symbol, source);
            
            // Allow loading from WebEOD database even if file doesn't exist
            if (!Services.WebDataProvider.WebEODDataConverter.IsWebEODPath(filePath) && 
                !Services.WebDataProvider.Web30mDataConverter.IsWeb30mPath(filePath) &&
                !Services.WebDataProvider.Web5mDataConverter.IsWeb5mPath(filePath) &&
                !File.Exists(filePath))
                throw new FileNotFoundException($"Data file not found for {symbol} in {source}.", filePath);
            
            var data = MarketDataLoader.ReadMarketData(filePath, startDate, endDate);
            
            // Ensure symbol is set
            foreach (var bar in data)
            {
                bar.Symbol = symbol;
            }
            
            return data;
        }
        
        /// <summary>
        /// Applies data compression based on interval
        /// </summary>
        /// <param name="bars">Raw market data</param>
        /// <param name="compressionInterval">Compression interval in minutes, or negative constants for special compression</param>
        /// <returns>Compressed market data</returns>
        public List<MarketData> ApplyCompression(List<MarketData> bars, int compressionInterval)
        {
            // An empty list is returned as it is.
            if (bars.Count == 0)
                return bars;
            
            // Every failure path returns the input list unchanged, so callers cannot tell from the
            // result whether compression took place.
            try
            {
                // Only the dates of the earliest and latest bars are passed on, so the range
                // covers whole days.
                var startDate = bars.Min(d => d.DateTime).Date;
                var endDate = bars.Max(d => d.DateTime).Date;
                
                // Get trading hours
                var startTime = ChartDisplayConfig.StartTime ?? "0900";
                // The session defaults to 0900 through 1600 when the chart configuration leaves
                // these times unset.
                var lastTime = ChartDisplayConfig.LastTime ?? "1600";
                
                List<MarketData> compressedBars;
                switch (compressionInterval)
                {
                    case COMPRESSION_DAILY:
                        compressedBars = _compressor.CompressToDaily(bars, startDate, endDate);
                        break;
                    case COMPRESSION_WEEKLY:
                        compressedBars = _compressor.CompressToWeekly(bars, startDate, endDate);
                        break;
                    case COMPRESSION_MONTHLY:
                        compressedBars = _compressor.CompressToMonthly(bars, startDate, endDate);
                        break;
                    default:
                        // Any other value is passed through as a minute interval.
                        compressedBars = _compressor.CompressData(bars, startDate, endDate, startTime, lastTime, compressionInterval);
                        break;
                }
                
                // Validate compressed data is not null
                if (compressedBars == null || compressedBars.Count == 0)
                {
                    // If compression returned null or empty, return original data
                    return bars;
                }
                
                return compressedBars;
            }
            catch (Exception)
            {
                // If compression fails, fall back to original data
                return bars;
            }
        }
        
        /// <summary>
        /// Checks if data is already at daily resolution
        /// </summary>
        public bool IsDataDailyResolution(List<MarketData> bars)
        {
            // Fewer than two bars show no spacing, so they count as not daily.
            if (bars.Count < 2)
                return false;
                
            // Check if bars are at least 12 hours apart (indicates daily or higher resolution)
            for (int i = 1; i < Math.Min(10, bars.Count); i++)
            {
                var timeDiff = bars[i].DateTime - bars[i - 1].DateTime;
                // Only the first nine gaps are checked. Example: bars at 09:00 and 09:30 are 0.5
                // hours apart, which returns false.
                if (timeDiff.TotalHours < 12)
                    return false;
            }
            
            return true;
        }
    }
}
