using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.RotationEngine.Interfaces;

namespace BrivaNex.RotationEngine.Services
{
    /// <summary>
    /// Loads daily bars through an IWebDataProvider as PriceData series, kept in the session cache
    /// </summary>
    public class ProviderDataLoader
    {
        private static readonly string[] TimestampFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };
        private readonly IWebDataProvider _provider;

        public ProviderDataLoader(IWebDataProvider provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        /// <summary>
        /// A symbol whose request fails or returns no bars is left out of the result, as WebEODDataLoader does
        /// </summary>
        public async Task<Dictionary<string, List<PriceData>>> LoadDataAsync(
            List<string> symbols,
            DateTime startDate,
            DateTime endDate,
            IProgress<string>? progress = null)
        {
            var cachedData = SessionDataCache.GetCachedData(symbols, startDate, endDate);
            if (cachedData != null)
                return cachedData;

            var data = new Dictionary<string, List<PriceData>>();
            foreach (var symbol in symbols)
            {
                try
                {
                    var bars = ToPriceData(await _provider.GetEODDataAsync(symbol, startDate, endDate).ConfigureAwait(false));
                    if (bars.Count > 0)
                        data[symbol] = bars;
                }
                catch (Exception)
                {
                    // Skip this symbol; the engines report it among the excluded symbols
                }
                progress?.Report($"Loading WebEOD data: {data.Count}/{symbols.Count} symbols loaded...");
            }

            if (data.Any())
                SessionDataCache.CacheData(symbols, startDate, endDate, data);
            return data;
        }

        /// <summary>
        /// Parses the bars' timestamps; bars with an unreadable timestamp are skipped. Sorted by date.
        /// </summary>
        private static List<PriceData> ToPriceData(IEnumerable<IStockDataInfo>? bars)
        {
            var list = new List<PriceData>();
            foreach (var bar in bars ?? Enumerable.Empty<IStockDataInfo>())
            {
                if (string.IsNullOrEmpty(bar.Timestamp) ||
                    !DateTime.TryParseExact(bar.Timestamp, TimestampFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    continue;
                list.Add(new PriceData { Date = date, Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close, Volume = bar.Volume });
            }
            return list.OrderBy(p => p.Date).ToList();
        }

        /// <summary>
        /// The bars as IMarketData, for the compressor
        /// </summary>
        public static List<IMarketData> ToMarketData(IEnumerable<IStockDataInfo>? bars)
        {
            return ToPriceData(bars).Select(p => (IMarketData)new Bar(p)).ToList();
        }

        private class Bar : IMarketData
        {
            private readonly PriceData _p;
            public Bar(PriceData p) { _p = p; }
            public DateTime DateTime => _p.Date;
            public double Open => _p.Open;
            public double High => _p.High;
            public double Low => _p.Low;
            public double Close => _p.Close;
            public double Volume => _p.Volume;
        }
    }
}
