using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// RenmeRex Web Data Provider Implementation
    /// Compatible with C# WPF .NET Core version
    /// Actual API calls to RenmeRex service - no mock data
    /// </summary>
    public class RenmeRexProvider : IWebDataProvider
    {
        /// <summary>
        /// One client is shared by all calls and owned by this provider. It is disposed in Dispose,
        /// so callers must not dispose it separately.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _platform;
        private readonly string _productId;
        private readonly string _apiKey;
        private string? _jwtToken;
        private DateTime _tokenExpiry;

        /// <summary>
        /// Gets whether the provider is currently authenticated
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(_jwtToken) && DateTime.Now < _tokenExpiry;

        /// <summary>
        /// Gets the expiration time of the current token
        /// </summary>
        public DateTime TokenExpiry => _tokenExpiry;

        /// <summary>
        /// Initializes a new instance of the RenmeRexProvider class
        /// Loads credentials from the credentials assembly
        /// </summary>
        /// <param name="useProduction">Not used; the production API URL is always used.</param>
        public RenmeRexProvider(bool useProduction = false)
        {
            // Any failure while loading credentials shows a blocking dialog and then ends the
            // process with exit code 1, so this constructor never returns with the fields unset.
            try
            {
                Console.WriteLine("🔧 RenmeRexProvider: Initializing (credentials loaded from obfuscated DLL)");
                
                // Create HttpClient with default SSL certificate validation
                var handler = new HttpClientHandler();
                
                _httpClient = new HttpClient(handler);
                // The 30 second limit covers every request made by this provider. A slower
                // response throws TaskCanceledException, and each method's catch turns that into
                // false or an empty list.
                _httpClient.Timeout = TimeSpan.FromSeconds(30);
                
                // Use obfuscated credentials loaded from BrivaNex.Credentials.dll
                _baseUrl = BrivaNex.Credentials.RenmeRexCredentials.ProductionUrl;
                _platform = BrivaNex.Credentials.RenmeRexCredentials.Platform;
                _productId = BrivaNex.Credentials.RenmeRexCredentials.ProductId;
                _apiKey = BrivaNex.Credentials.RenmeRexCredentials.ApiKey;
                
            }
            catch (FileNotFoundException ex)
            {
                // Show user-friendly error dialog for missing credentials DLL
                MessageBox.Show(
                    "CRITICAL ERROR: BrivaNex.Credentials.dll is missing!\n\n" +
                    "This file is required for the application to connect to market data services.\n\n" +
                    "Please ensure BrivaNex.Credentials.dll is in the same folder as the application executable.\n\n" +
                    $"Technical details: {ex.Message}",
                    "Missing Required Component",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                
                // Gracefully exit the application
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                // Show user-friendly error dialog for credential loading issues
                MessageBox.Show(
                    $"CRITICAL ERROR: Failed to load credentials from BrivaNex.Credentials.dll\n\n" +
                    $"Error: {ex.Message}\n\n" +
                    $"The application cannot continue without valid credentials.",
                    "Credential Loading Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                
                // Gracefully exit the application
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Initializes a new instance of the RenmeRexProvider class (legacy constructor)
        /// </summary>
        public RenmeRexProvider(string baseUrl, string platform, string productId, string apiKey)
        {
            // Create HttpClient with default SSL certificate validation
            var handler = new HttpClientHandler();
            
            _httpClient = new HttpClient(handler);
            _httpClient.Timeout = TimeSpan.FromSeconds(30);

            // Values are stored without checks. Endpoints are formed by appending paths such as
            // "/auth/login", so a base URL ending in a slash produces a double slash.
            _baseUrl = baseUrl;
            _platform = platform;
            _productId = productId;
            _apiKey = apiKey;
        }

        /// <summary>
        /// Authenticates with RenmeRex and retrieves JWT token
        /// </summary>
        public async Task<bool> AuthenticateAsync()
        {
            try
            {
                // These member names become the JSON field names exactly as written, so renaming
                // one changes what the server receives.
                var loginData = new
                {
                    platform = _platform,
                    productid = _productId,
                    key = _apiKey
                };

                var json = JsonConvert.SerializeObject(loginData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/auth/login", content);
                // The body is read before the status check. On a failed status, it is read but
                // ignored.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseContent);
                    
                    // A success status with no token counts as a failed login. The previous token,
                    // expiry and header are left as they were.
                    if (tokenResponse?.Data?.Token != null)
                    {
                        _jwtToken = tokenResponse.Data.Token;
                        // The expiry is fixed locally at 15 hours after login and is not read from
                        // the response. For a login at 09:00 local time, IsAuthenticated turns
                        // false at 00:00, and the next data call logs in again.
                        _tokenExpiry = DateTime.Now.AddHours(15); // Token expires after 15 hours
                        // DefaultRequestHeaders applies to every later request on this shared
                        // client. A fresh login replaces the Bearer value rather than adding a
                        // second one.
                        _httpClient.DefaultRequestHeaders.Authorization = 
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _jwtToken);
                        
                        // Authentication successful
                        return true;
                    }
                }

                // Authentication failed
                return false;
            }
            catch (HttpRequestException)
            {
                // Connection error during authentication
                return false;
            }
            catch (TaskCanceledException)
            {
                // Authentication timeout
                return false;
            }
            catch (Exception)
            {
                // Authentication error
                return false;
            }
        }

        /// <summary>
        /// Gets the list of available exchanges
        /// </summary>
        public async Task<List<string>> GetExchangesAsync()
        {
            var exchanges = await GetExchangesWithDataAsync();
            return exchanges.Select(e => e.Display).ToList();
        }

        /// <summary>
        /// Gets the list of available exchanges with their numeric IDs
        /// </summary>
        public async Task<List<ExchangeData>> GetExchangesWithDataAsync()
        {
            // This call can sit outside the try because AuthenticateAsync catches every exception
            // itself and only ever returns true or false.
            await EnsureAuthenticatedAsync();

            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/exchanges");

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var exchangesResponse = JsonConvert.DeserializeObject<ExchangesResponse>(responseContent);
                    
                    var exchanges = new List<ExchangeData>();
                    // A null or missing "data" array yields an empty list rather than an
                    // exception.
                    foreach (var exchange in exchangesResponse?.Data ?? new List<ExchangeInfo>())
                    {
                        // Exchanges without a code are skipped. The remaining entries keep the
                        // server's order.
                        if (!string.IsNullOrEmpty(exchange.ExchangeCode))
                        {
                            exchanges.Add(new ExchangeData 
                            { 
                                Id = exchange.Id,
                                Code = exchange.ExchangeCode, 
                                Name = exchange.ExchangeName 
                            });
                        }
                    }
                    return exchanges;
                }

                // Return empty list on failure
                return new List<ExchangeData>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<ExchangeData>();
            }
        }

        /// <summary>
        /// Gets the list of available segments
        /// </summary>
        public async Task<List<SegmentData>> GetSegmentsAsync()
        {
            await EnsureAuthenticatedAsync();

            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/segments");

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var segmentsResponse = JsonConvert.DeserializeObject<SegmentsResponse>(responseContent);
                    
                    var segments = new List<SegmentData>();
                    foreach (var segment in segmentsResponse?.Data ?? new List<SegmentInfo>())
                    {
                        // Segments without a code are skipped. The remaining entries keep the
                        // server's order.
                        if (!string.IsNullOrEmpty(segment.SegmentCode))
                        {
                            segments.Add(new SegmentData 
                            { 
                                Id = segment.Id,
                                Code = segment.SegmentCode, 
                                Name = segment.SegmentName 
                            });
                        }
                    }
                    return segments;
                }

                // Return empty list on failure
                return new List<SegmentData>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<SegmentData>();
            }
        }

        /// <summary>
        /// Gets the list of available symbols for a specific exchange, segment, and timeframe using numeric IDs
        /// </summary>
        public async Task<List<string>> GetMasterDataAsync(int exchangeId, int segmentId, string timeFrame)
        {
            var masterData = await GetMasterDataWithDetailsAsync(exchangeId, segmentId, timeFrame);
            // Each entry is formatted as "Symbol - FullName". A null FullName gives "Symbol - "
            // with nothing after the dash.
            return masterData.Select(m => $"{m.Symbol} - {m.FullName}").ToList();
        }

        /// <summary>
        /// Gets detailed master data information including IDs, symbols, and names using numeric IDs
        /// </summary>
        public async Task<List<MasterDataInfo>> GetMasterDataWithDetailsAsync(int exchangeId, int segmentId, string timeFrame)
        {
            await EnsureAuthenticatedAsync();

            try
            {
                var requestData = new
                {
                    exchangeId = exchangeId,
                    segmentId = segmentId,
                    timeFrame = timeFrame
                };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/master-data/GetData", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var masterDataResponse = JsonConvert.DeserializeObject<MasterDataResponse>(responseContent);
                    // A success response with no "data" field yields an empty list.
                    return masterDataResponse?.Data ?? new List<MasterDataInfo>();
                }

                // Return empty list on failure
                return new List<MasterDataInfo>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<MasterDataInfo>();
            }
        }

        /// <summary>
        /// Finds a symbol in Master Data, handling RenmeRex naming convention
        /// S2 provides symbol IDs with "Web5m" prefix, but users search without the prefix
        /// </summary>
        public MasterDataInfo? FindSymbolInMasterData(List<MasterDataInfo> masterData, string symbolToFind)
        {
            // A null list or an empty search term yields null, the same as no match.
            if (masterData == null || string.IsNullOrEmpty(symbolToFind))
                return null;

            // The first matching item wins, in list order. A direct match on an item is checked
            // before its prefixed form.
            return masterData.FirstOrDefault(item =>
            {
                // Direct match
                if (string.Equals(item.Symbol, symbolToFind, StringComparison.OrdinalIgnoreCase))
                    return true;

                // RenmeRex format: ID has "Web5m" prefix, user searches without it
                // Check if ID matches pattern: "Web5m" + symbolToFind
                if (item.Symbol.StartsWith("Web5m", StringComparison.OrdinalIgnoreCase))
                {
                    string expectedSymbolId = symbolToFind; // User searches "RELIANCEEQN"
                    // "Web5m" is exactly five characters, so Substring(5) drops the prefix. For
                    // example, an ID of "Web5mXYZ" is compared as "XYZ". The comparison ignores
                    // case, so "web5mxyz" matches a search for "XYZ" too.
                    if (string.Equals(item.Symbol.Substring(5), expectedSymbolId, StringComparison.OrdinalIgnoreCase))
                        return true; // ID "Web5mRELIANCEEQN" should match search for "RELIANCEEQN"
                }

                
                return false;
            });
        }

        /// <summary>
        /// Gets historical stock data for a specific symbol and timeframe using numeric IDs
        /// </summary>
        public async Task<List<StockDataInfo>> GetStockDataAsync(string symbolId, int exchangeId, string timeFrame, string startDate, string endDate)
        {
            await EnsureAuthenticatedAsync();

            try
            {
                // As with login, these property names are sent verbatim as JSON keys. Null strings
                // are sent as JSON null rather than omitted.
                var requestData = new
                {
                    timeFrame = timeFrame,
                    startDate = startDate,
                    endDate = endDate,
                    symbolId = symbolId,
                    exchangeId = exchangeId
                };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/stocks/GetStockData", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var stockDataResponse = JsonConvert.DeserializeObject<StockDataResponse>(responseContent);
                    return stockDataResponse?.Data ?? new List<StockDataInfo>();
                }

                // Return empty list on failure
                return new List<StockDataInfo>();
            }
            catch (Exception)
            {
                // Exception during historical data fetch
                // Return empty list on exception
                return new List<StockDataInfo>();
            }
        }

        /// <summary>
        /// Gets historical stock data for a specific symbol with exchange, segment, timeframe and optional time range using numeric IDs
        /// </summary>
        public async Task<List<StockDataInfo>> GetStockDataAsync(string symbolId, int exchangeId, int segmentId, string timeFrame, string startDate, string endDate, string startTime, string endTime)
        {
            await EnsureAuthenticatedAsync();

            try
            {
                // Create StockDataRequest JSON object with numeric IDs
                var requestData = new
                {
                    timeFrame = timeFrame,
                    startDate = startDate,
                    endDate = endDate,
                    startTime = startTime,
                    endTime = endTime,
                    symbolId = symbolId,
                    exchangeId = exchangeId,
                    segmentId = segmentId
                };

                var json = JsonConvert.SerializeObject(requestData);
                // HTTP POST to GetStockData endpoint
                
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var primaryUrl = $"{_baseUrl}/stocks/GetStockData";
                var response = await _httpClient.PostAsync(primaryUrl, content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var stockDataResponse = JsonConvert.DeserializeObject<StockDataResponse>(responseContent);
                    
                    // Processing successful API response
                    return stockDataResponse?.Data ?? new List<StockDataInfo>();
                }
                
                // Return empty list on failure
                return new List<StockDataInfo>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<StockDataInfo>();
            }
        }

        /// <summary>
        /// Gets the latest N bars of data for a specific symbol
        /// </summary>
        public async Task<List<StockDataInfo>> GetLatestBarsAsync(string symbolId, int exchangeId, int segmentId, string timeFrame, int bars)
        {
            await EnsureAuthenticatedAsync();

            try
            {
                var requestData = new
                {
                    exchangeId = exchangeId,
                    segmentId = segmentId,
                    timeFrame = timeFrame,
                    symbolId = symbolId,
                    bars = bars
                };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // The bar count is passed through as given, with no range check here.
                var response = await _httpClient.PostAsync($"{_baseUrl}/stocks/data/getBars", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var stockDataResponse = JsonConvert.DeserializeObject<StockDataResponse>(responseContent);
                    return stockDataResponse?.Data ?? new List<StockDataInfo>();
                }

                // Return empty list on failure
                return new List<StockDataInfo>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<StockDataInfo>();
            }
        }

        /// <summary>
        /// Gets compressed historical data
        /// </summary>
        public async Task<List<StockDataInfo>> GetCompressedDataAsync(string symbolId, int exchangeId, string timeFrame, string compressed, string startDate, string endDate, string startTime)
        {
            await EnsureAuthenticatedAsync();

            try
            {
                // The compressed value is sent as a string, exactly as supplied.
                var requestData = new
                {
                    timeFrame = timeFrame,
                    compressed = compressed,
                    startDate = startDate,
                    endDate = endDate,
                    startTime = startTime,
                    symbolId = symbolId,
                    exchangeId = exchangeId
                };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/stocks/GetCompressedData", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var stockDataResponse = JsonConvert.DeserializeObject<StockDataResponse>(responseContent);
                    return stockDataResponse?.Data ?? new List<StockDataInfo>();
                }

                // Return empty list on failure
                return new List<StockDataInfo>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<StockDataInfo>();
            }
        }

        /// <summary>
        /// Gets the list of available symbols for a specific exchange
        /// </summary>
        public async Task<List<string>> GetSymbolsAsync(string exchange)
        {
            await EnsureAuthenticatedAsync();

            try
            {
                // The exchange value is placed into the path as given, without escaping.
                var response = await _httpClient.GetAsync($"{_baseUrl}/exchanges/{exchange}/symbols");
                
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // This endpoint's body is read as a bare JSON array, not the object with a
                    // "data" field used by the other endpoints.
                    var symbolsData = JsonConvert.DeserializeObject<List<SymbolInfo>>(responseContent);
                    
                    var symbols = new List<string>();
                    foreach (var symbol in symbolsData ?? new List<SymbolInfo>())
                    {
                        // Entries without a symbol are dropped.
                        if (!string.IsNullOrEmpty(symbol.Symbol))
                        {
                            symbols.Add(symbol.Symbol);
                        }
                    }
                    return symbols;
                }
                
                // Return empty list on failure
                return new List<string>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets historical market data for charting in the new Web Data format
        /// </summary>
        public async Task<List<BrivaNex.Models.MarketData>> GetHistoricalDataAsync(string symbol, string exchange, DateTime startDate, DateTime endDate)
        {
            await EnsureAuthenticatedAsync();

            try
            {
                // Only the calendar day of each DateTime is sent, in yyyy-MM-dd form, so the time
                // of day is discarded. Symbol and exchange go into the path unescaped.
                var url = $"{_baseUrl}/data/historical/{exchange}/{symbol}?start={startDate:yyyy-MM-dd}&end={endDate:yyyy-MM-dd}";
                var response = await _httpClient.GetAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // This response is also read as a bare JSON array of bars.
                    var data = JsonConvert.DeserializeObject<List<RenmeRexData>>(responseContent);
                    
                    var marketData = new List<BrivaNex.Models.MarketData>();
                    foreach (var item in data ?? new List<RenmeRexData>())
                    {
                        marketData.Add(new BrivaNex.Models.MarketData
                        {
                            DateTime = item.Date,
                            Open = item.Open,
                            High = item.High,
                            Low = item.Low,
                            Close = item.Close,
                            Volume = item.Volume
                        });
                    }
                    return marketData;
                }
                
                // Return empty list on failure
                return new List<BrivaNex.Models.MarketData>();
            }
            catch (Exception)
            {
                // Return empty list on exception
                return new List<BrivaNex.Models.MarketData>();
            }
        }

        private async Task EnsureAuthenticatedAsync()
        {
            // The result of AuthenticateAsync is not checked. When login fails, the caller's
            // request is still sent, carrying whatever Authorization header the client already
            // holds from an earlier login, or none.
            if (!IsAuthenticated)
            {
                await AuthenticateAsync();
            }
        }

        public void Dispose()
        {
            // After disposal, every call throws ObjectDisposedException inside its own try. As a
            // result, AuthenticateAsync returns false and the data methods return empty lists.
            _httpClient?.Dispose();
        }
    }

    // Helper classes for JSON deserialization
    internal class TokenResponse
    {
        /// <summary>
        /// Keys missing from the login response leave these at their defaults: null for Data and
        /// Message, 0 for Status.
        /// </summary>
        [JsonProperty("data")]
        public TokenData? Data { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    internal class TokenData
    {
        /// <summary>
        /// A missing or null "token" leaves this null, which AuthenticateAsync treats as a failed
        /// login.
        /// </summary>
        [JsonProperty("token")]
        public string? Token { get; set; }
    }
}
