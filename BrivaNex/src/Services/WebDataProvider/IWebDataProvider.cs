using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrivaNex.Models;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Interface for external data provider operations (TradeStation, etc.)
    /// </summary>
    public interface IWebDataProvider
    {
        /// <summary>
        /// Authenticates with the data provider
        /// </summary>
        /// <returns>True if authentication successful, false otherwise</returns>
        Task<bool> AuthenticateAsync();

        /// <summary>
        /// Gets list of available exchanges from the data provider
        /// </summary>
        /// <returns>List of exchange names</returns>
        Task<List<string>> GetExchangesAsync();

        /// <summary>
        /// Gets symbols for a specific exchange
        /// </summary>
        /// <param name="exchange">Exchange name</param>
        /// <returns>List of symbols</returns>
        Task<List<string>> GetSymbolsAsync(string exchange);

        /// <summary>
        /// Downloads historical data for a single symbol
        /// </summary>
        /// <param name="symbol">Symbol to download</param>
        /// <param name="exchange">Exchange name</param>
        /// <param name="startDate">Start date for data</param>
        /// <param name="endDate">End date for data</param>
        /// <returns>Market data for the symbol</returns>
        Task<List<MarketData>> GetHistoricalDataAsync(string symbol, string exchange, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Indicates if the provider is currently authenticated
        /// </summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// Gets the current authentication token expiry
        /// </summary>
        DateTime TokenExpiry { get; }
    }
}
