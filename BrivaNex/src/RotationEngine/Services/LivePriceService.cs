using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.Services.WebDataProvider;

namespace BrivaNex.RotationEngine.Services
{
    /// <summary>
    /// Service to fetch current/live prices for stocks.
    /// </summary>
    public static class LivePriceService
    {
        /// <summary>
        /// Gets current prices for multiple symbols.
        /// Uses 5-minute data in live trading mode, otherwise EOD data.
        /// </summary>
        /// <param name="symbols">List of stock symbols</param>
        /// <param name="asOfDate">Fetch prices as of this date (defaults to DateTime.Now if not specified)</param>
        /// <param name="useLiveTradingMode">Use 5-minute intraday data for real-time fresh prices (default: false for historical consistency)</param>
        /// <returns>Tuple with (Dictionary of symbol to current price, Latest LTD as of the most recent data fetch)</returns>
        public static async Task<(Dictionary<string, double> Prices, DateTime? LtdAsOf)> GetCurrentPrices(List<string> symbols, DateTime? asOfDate = null, bool useLiveTradingMode = false)
        {
            var result = new Dictionary<string, double>();
            DateTime? latestLtd = null;

            // With no symbols, the result is an empty dictionary and a null LTD.
            if (symbols == null || !symbols.Any())
            {
                return (result, latestLtd);
            }

            // Fetch as of this date (historical reference point)
            DateTime referenceTime = asOfDate ?? DateTime.Now;

            // Live trading mode: use 5m data for the latest intraday price/LTD
            if (useLiveTradingMode)
            {
                var fiveMinProvider = Web5mMasterDataService.Instance;
                // Only bars in the two hours up to referenceTime count. A symbol with no bar in
                // that window, for example outside trading hours, is missing from the result.
                DateTime fiveMinFrom = referenceTime.AddHours(-2); // Look for data from last hours

                // Symbols are fetched one at a time. A repeated symbol is fetched again and
                // overwrites its earlier entry.
                foreach (var symbol in symbols)
                {
                    try
                    {
                        var fiveMinData = await fiveMinProvider.GetStockDataAsync(symbol, fiveMinFrom, referenceTime, "5");

                        if (fiveMinData != null && fiveMinData.Any())
                        {
                            // The newest bar is chosen by its parsed timestamp, not by list order.
                            // DateTime.Parse uses the current culture, and an unparseable
                            // timestamp throws, so the catch below drops that symbol.
                            var latestCandle = fiveMinData.OrderByDescending(d => DateTime.Parse(d.Timestamp)).First();
                            result[symbol] = latestCandle.Close;

                            var candleTime = DateTime.Parse(latestCandle.Timestamp);
                            // LtdAsOf is the newest bar across all symbols, so a given symbol's
                            // price can be older than it.
                            if (latestLtd == null || candleTime > latestLtd.Value)
                            {
                                latestLtd = candleTime;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Continue to next symbol if 5m fails
                    }
                }
            }
            else
            {
                // Non-intraday mode: use EOD master data
                var eodProvider = WebEODMasterDataService.Instance;
                // Example: a Monday reference covers back to the previous Wednesday, so Friday's
                // close is still found. A gap longer than five days gives no price.
                DateTime eodFrom = referenceTime.AddDays(-5); // Look back 5 days to cover weekends

                foreach (var symbol in symbols)
                {
                    try
                    {
                        var eodData = await eodProvider.GetStockDataAsync(symbol, eodFrom, referenceTime, "EOD");

                        if (eodData != null && eodData.Any())
                        {
                            var latestDay = eodData.OrderByDescending(d => DateTime.Parse(d.Timestamp)).First();
                            result[symbol] = latestDay.Close;

                            var candleTime = DateTime.Parse(latestDay.Timestamp);
                            if (latestLtd == null || candleTime > latestLtd.Value)
                            {
                                latestLtd = candleTime;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Continue to next symbol if EOD fails
                    }
                }
            }

            return (result, latestLtd);
        }

        /// <summary>
        /// Gets current price for a single symbol
        /// </summary>
        /// <param name="symbol">Stock symbol</param>
        /// <param name="asOfDate">Fetch price as of this date (defaults to DateTime.Now if not specified)</param>
        /// <param name="useLiveTradingMode">Use 5-minute intraday data for real-time fresh prices (default: false for historical consistency)</param>
        public static async Task<double?> GetCurrentPrice(string symbol, DateTime? asOfDate = null, bool useLiveTradingMode = false)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return null;
            }

            var prices = await GetCurrentPrices(new List<string> { symbol }, asOfDate, useLiveTradingMode);
            // Returns null both for a blank symbol and when no price was found.
            return prices.Prices.TryGetValue(symbol, out var price) ? price : null;
        }
    }
}
