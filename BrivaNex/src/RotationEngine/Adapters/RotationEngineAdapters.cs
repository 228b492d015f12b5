/*
 * Bridges the rotation engine's interfaces to the application's own data classes.
 * DataCompressorAdapter copies interface bars into MarketData objects, passes them to the existing
 * DataCompressor for daily compression, and wraps each returned bar in a read-only IMarketData
 * view. WebDataProviderAdapter fetches end-of-day or five-minute records from the shared web data
 * services and wraps each StockDataInfo in an IStockDataInfo view the same way.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Adapters
{
    // DataCompressor adapter - uses software's existing DataCompressor
    public class DataCompressorAdapter : IDataCompressor
    {
        private readonly BrivaNex.Helpers.DataCompressor _compressor;

        public DataCompressorAdapter()
        {
            // Each adapter instance creates and keeps its own compressor.
            _compressor = new BrivaNex.Helpers.DataCompressor();
        }

        public List<IMarketData> CompressToDaily(List<IMarketData> data, DateTime startDate, DateTime endDate)
        {
            // Convert to internal MarketData type
            var marketData = new List<BrivaNex.Models.MarketData>();
            foreach (var item in data)
            {
                // The interface reports Volume as a double, but MarketData takes a long, so the
                // cast drops any fractional volume before compression.
                marketData.Add(new BrivaNex.Models.MarketData
                {
                    DateTime = item.DateTime,
                    Open = item.Open,
                    High = item.High,
                    Low = item.Low,
                    Close = item.Close,
                    Volume = (long)item.Volume
                });
            }

            // Use existing compressor
            var compressed = _compressor.CompressToDaily(marketData, startDate, endDate);

            // Convert back to interface
            var result = new List<IMarketData>();
            foreach (var item in compressed)
            {
                // The wrapper reads straight through to the compressed MarketData rather than
                // copying it, so later changes to that object show through the interface.
                result.Add(new MarketDataAdapter(item));
            }
            return result;
        }

        /// <summary>
        /// A private read-only view, so callers see only IMarketData. Volume is widened back from
        /// long to double on each read.
        /// </summary>
        private class MarketDataAdapter : IMarketData
        {
            private readonly BrivaNex.Models.MarketData _data;
            
            public MarketDataAdapter(BrivaNex.Models.MarketData data)
            {
                _data = data;
            }
            
            public DateTime DateTime => _data.DateTime;
            public double Open => _data.Open;
            public double High => _data.High;
            public double Low => _data.Low;
            public double Close => _data.Close;
            public double Volume => _data.Volume;
        }
    }

    // WebDataProvider adapter - delegates to software's existing WebDataProvider
    public class WebDataProviderAdapter : IWebDataProvider
    {
        private readonly BrivaNex.Services.WebDataProvider.WebEODMasterDataService _webEodService;
        private readonly BrivaNex.Services.WebDataProvider.Web5mMasterDataService _web5mService;

        public WebDataProviderAdapter()
        {
            // Both adapters use the services' shared Instance objects rather than creating their
            // own, so fetching state is shared with the rest of the application.
            _webEodService = BrivaNex.Services.WebDataProvider.WebEODMasterDataService.Instance;
            _web5mService = BrivaNex.Services.WebDataProvider.Web5mMasterDataService.Instance;
        }

        public async Task<List<IStockDataInfo>> GetEODDataAsync(string symbol, DateTime start, DateTime end)
        {
            var data = await _webEodService.GetStockDataAsync(symbol, start, end, "EOD");
            // A null reply from the service becomes an empty list, so callers of this adapter
            // never receive null.
            if (data == null) return new List<IStockDataInfo>();
            
            var result = new List<IStockDataInfo>();
            foreach (var item in data)
            {
                result.Add(new StockDataInfoAdapter(item));
            }
            return result;
        }

        public async Task<List<IStockDataInfo>> Get5MinDataAsync(string symbol, DateTime start, DateTime end)
        {
            var data = await _web5mService.GetStockDataAsync(symbol, start, end, "5");
            // Same null-to-empty rule as the end-of-day path, using the five-minute service.
            if (data == null) return new List<IStockDataInfo>();
            
            var result = new List<IStockDataInfo>();
            foreach (var item in data)
            {
                result.Add(new StockDataInfoAdapter(item));
            }
            return result;
        }

        private class StockDataInfoAdapter : IStockDataInfo
        {
            private readonly BrivaNex.Services.WebDataProvider.StockDataInfo _data;
            
            public StockDataInfoAdapter(BrivaNex.Services.WebDataProvider.StockDataInfo data)
            {
                _data = data;
            }
            
            /// <summary>
            /// The timestamp is passed on as the service's string, unparsed, so callers must
            /// interpret its format themselves.
            /// </summary>
            public string Timestamp => _data.Timestamp;
            public double Open => _data.Open;
            public double High => _data.High;
            public double Low => _data.Low;
            public double Close => _data.Close;
            public double Volume => _data.Volume;
        }
    }
}
