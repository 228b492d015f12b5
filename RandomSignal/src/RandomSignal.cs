using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;

public static class RandomSignal
{
    // HttpClient is thread-safe and should be reused throughout the application's lifetime
    private static readonly HttpClient httpClient = new HttpClient();
    /// <summary>
    /// Order, history and position URLs all build on this base, read from the VELNOVEX_BASE_URL
    /// environment variable and defaulting to the broker's address.
    /// </summary>
    private static readonly string baseUrl = Environment.GetEnvironmentVariable("VELNOVEX_BASE_URL") ?? "https://restapi.velnovex.example/custom-trade";

    // Logging configuration
    private static readonly string logFilePath = @"D:\MchartsDLL\VelnoVexTrades.log";

    /// <summary>
    /// Doubles the input value. Simple test function.
    /// </summary>
    /// <param name="value">The value to double.</param>
    /// <returns>The doubled value.</returns>
    public static double DoubleIt(double value)
    {
        // This has no side effects and makes no HTTP call, so it can be used to check that the
        // host can load and call this library.
        return value * 2;
    }

    /// <summary>
    /// Places an options order via API call with user token.
    /// </summary>
    /// <param name="token">User's token for authentication.</param>
    /// <param name="exchange">The exchange (e.g., "NFO").</param>
    /// <param name="segment">The instrument segment (e.g., "OPTIDX").</param>
    /// <param name="symbol">The trading symbol (e.g., "NIFTY").</param>
    /// <param name="contract">The contract type (e.g., "CE" or "PE").</param>
    /// <param name="expiry">The expiry date (e.g., "14AUG2025").</param>
    /// <param name="optionType">The option type (e.g., "CALL" or "PUT").</param>
    /// <param name="atm">The ATM level (e.g., "1000", "1050", "1100", etc.).</param>
    /// <param name="callType">The action type (e.g., "BUY ENTRY", "SELL ENTRY", "BUY EXIT", "SELL EXIT").</param>
    /// <returns>1.0 if successful, 0.0 if failed.</returns>
    public static double PlaceOptionsOrder(
        [MarshalAs(UnmanagedType.LPStr)] string token,
        [MarshalAs(UnmanagedType.LPStr)] string exchange,
        [MarshalAs(UnmanagedType.LPStr)] string segment,
        [MarshalAs(UnmanagedType.LPStr)] string symbol,
        [MarshalAs(UnmanagedType.LPStr)] string contract,
        [MarshalAs(UnmanagedType.LPStr)] string expiry,
        [MarshalAs(UnmanagedType.LPStr)] string optionType,
        [MarshalAs(UnmanagedType.LPStr)] string atm,
        [MarshalAs(UnmanagedType.LPStr)] string callType)
    {
        // The outer catch exists because the host only reads a 1.0 or 0.0 return. Any exception,
        // including one from blocking on the task, becomes 0.0 after logging.
        try
        {
            // Build URL with correct order flow parameters including user token
            string url = $"{baseUrl}?token={token}&exchange={HttpUtility.UrlEncode(exchange)}&segment={HttpUtility.UrlEncode(segment)}&symbol={HttpUtility.UrlEncode(symbol)}&contract={HttpUtility.UrlEncode(contract)}&expiry={HttpUtility.UrlEncode(expiry)}&option_type={HttpUtility.UrlEncode(optionType)}&atm={HttpUtility.UrlEncode(atm)}&call_type={HttpUtility.UrlEncode(callType)}";

            // Only the first eight characters of the token go into this line; the full URL below
            // passes through RedactToken first.
            LogMessage($"OPTIONS ORDER [Token: {token?.Substring(0, 8)}...]: {symbol} {contract} {expiry} {optionType} ATM{atm} - {callType}");
            LogMessage($"URL: {RedactToken(url, token)}");

            // Execute API call synchronously for MultiCharts compatibility
            var task = Task.Run(async () => await ExecuteHttpRequest(url));
            // Blocking on Result is what makes this method synchronous for the host. Task.Run
            // moves the request onto the thread pool, so the awaits inside ExecuteHttpRequest do
            // not need the calling thread while it is blocked here.
            bool success = task.Result;

            LogMessage($"Result: {success}");
            // The host receives a double, so success becomes 1.0 and every failure path becomes
            // 0.0.
            return success ? 1.0 : 0.0;
        }
        catch (Exception ex)
        {
            LogMessage($"ERROR in PlaceOptionsOrder: {ex.Message}");
            LogMessage($"ERROR StackTrace: {ex.StackTrace}");
            // Blocking on task.Result wraps failures in an AggregateException, so the real cause
            // is in InnerException and is logged separately.
            if (ex.InnerException != null)
            {
                LogMessage($"ERROR InnerException: {ex.InnerException.Message}");
            }
            return 0.0;
        }
    }

    /// <summary>
    /// Places a stock order via API call with user token.
    /// </summary>
    /// <param name="token">User's token for authentication.</param>
    /// <param name="exchange">The exchange (e.g., "NSE").</param>
    /// <param name="segment">The instrument segment (e.g., "EQUITY").</param>
    /// <param name="symbol">The trading symbol (e.g., "AXISBANK").</param>
    /// <param name="callType">The action type (e.g., "BUY ENTRY", "SELL ENTRY", "BUY EXIT", "SELL EXIT").</param>
    /// <returns>1.0 if successful, 0.0 if failed.</returns>
    public static double PlaceStockOrder(
        [MarshalAs(UnmanagedType.LPStr)] string token,
        [MarshalAs(UnmanagedType.LPStr)] string exchange,
        [MarshalAs(UnmanagedType.LPStr)] string segment,
        [MarshalAs(UnmanagedType.LPStr)] string symbol,
        [MarshalAs(UnmanagedType.LPStr)] string callType)
    {
        // The stock order sends the same base query as the options order, without contract,
        // expiry, option_type and atm.
        try
        {
            // Build URL with correct stock order flow parameters including user token
            string url = $"{baseUrl}?token={token}&exchange={HttpUtility.UrlEncode(exchange)}&segment={HttpUtility.UrlEncode(segment)}&symbol={HttpUtility.UrlEncode(symbol)}&call_type={HttpUtility.UrlEncode(callType)}";

            LogMessage($"STOCK ORDER [Token: {token?.Substring(0, 8)}...]: {symbol} on {exchange} - {callType}");
            LogMessage($"URL: {RedactToken(url, token)}");

            // Execute API call synchronously for MultiCharts compatibility
            var task = Task.Run(async () => await ExecuteHttpRequest(url));
            bool success = task.Result;

            LogMessage($"Result: {success}");
            return success ? 1.0 : 0.0;
        }
        catch (Exception ex)
        {
            LogMessage($"ERROR in PlaceStockOrder: {ex.Message}");
            LogMessage($"ERROR StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                LogMessage($"ERROR InnerException: {ex.InnerException.Message}");
            }
            return 0.0;
        }
    }

    /// <summary>
    /// Places a futures order via API call with user token.
    /// </summary>
    /// <param name="token">User's token for authentication.</param>
    /// <param name="exchange">The exchange (e.g., "NFO").</param>
    /// <param name="segment">The instrument segment (e.g., "FUTSTK").</param>
    /// <param name="symbol">The trading symbol (e.g., "NIFTY").</param>
    /// <param name="contract">The contract name (e.g., "NIFTY25JUN24FUT").</param>
    /// <param name="expiry">The expiry date (e.g., "29MAY2025").</param>
    /// <param name="callType">The action type (e.g., "BUY ENTRY", "SELL ENTRY", "BUY EXIT", "SELL EXIT").</param>
    /// <returns>1.0 if successful, 0.0 if failed.</returns>
    public static double PlaceFutureOrder(
        [MarshalAs(UnmanagedType.LPStr)] string token,
        [MarshalAs(UnmanagedType.LPStr)] string exchange,
        [MarshalAs(UnmanagedType.LPStr)] string segment,
        [MarshalAs(UnmanagedType.LPStr)] string symbol,
        [MarshalAs(UnmanagedType.LPStr)] string contract,
        [MarshalAs(UnmanagedType.LPStr)] string expiry,
        [MarshalAs(UnmanagedType.LPStr)] string callType)
    {
        // The futures order sends the options query without option_type and atm.
        try
        {
            // Build URL with correct futures order flow parameters including user token
            string url = $"{baseUrl}?token={token}&exchange={HttpUtility.UrlEncode(exchange)}&segment={HttpUtility.UrlEncode(segment)}&symbol={HttpUtility.UrlEncode(symbol)}&contract={HttpUtility.UrlEncode(contract)}&expiry={HttpUtility.UrlEncode(expiry)}&call_type={HttpUtility.UrlEncode(callType)}";

            LogMessage($"FUTURE ORDER [Token: {token?.Substring(0, 8)}...]: {symbol} {contract} {expiry} - {callType}");
            LogMessage($"URL: {RedactToken(url, token)}");

            // Execute API call synchronously for MultiCharts compatibility
            var task = Task.Run(async () => await ExecuteHttpRequest(url));
            bool success = task.Result;

            LogMessage($"Result: {success}");
            return success ? 1.0 : 0.0;
        }
        catch (Exception ex)
        {
            LogMessage($"ERROR in PlaceFutureOrder: {ex.Message}");
            LogMessage($"ERROR StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                LogMessage($"ERROR InnerException: {ex.InnerException.Message}");
            }
            return 0.0;
        }
    }

    /// <summary>
    /// Gets call history for a user.
    /// </summary>
    /// <param name="token">User's token for authentication.</param>
    /// <returns>1.0 if successful, 0.0 if failed.</returns>
    public static double GetCallHistory([MarshalAs(UnmanagedType.LPStr)] string token)
    {
        // This returns only whether the request succeeded; the response body reaches nothing but
        // the log.
        try
        {
            string url = $"{baseUrl}/getcallhistory?token={token}";
            LogMessage($"Fetching call history [Token: {token?.Substring(0, 8)}...]...");
            LogMessage($"URL: {RedactToken(url, token)}");

            var task = Task.Run(async () => await ExecuteHttpRequest(url));
            bool success = task.Result;

            LogMessage($"Call history result: {success}");
            return success ? 1.0 : 0.0;
        }
        catch (Exception ex)
        {
            LogMessage($"ERROR in GetCallHistory: {ex.Message}");
            LogMessage($"ERROR StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                LogMessage($"ERROR InnerException: {ex.InnerException.Message}");
            }
            return 0.0;
        }
    }

    /// <summary>
    /// Gets symbol positions for a user.
    /// </summary>
    /// <param name="token">User's token for authentication.</param>
    /// <returns>1.0 if successful, 0.0 if failed.</returns>
    public static double GetSymbolPosition([MarshalAs(UnmanagedType.LPStr)] string token)
    {
        // As with call history, the positions themselves appear only in the log; the caller gets
        // 1.0 or 0.0.
        try
        {
            string url = $"{baseUrl}/getsymbolposition?token={token}";
            LogMessage($"Fetching symbol positions [Token: {token?.Substring(0, 8)}...]...");
            LogMessage($"URL: {RedactToken(url, token)}");

            var task = Task.Run(async () => await ExecuteHttpRequest(url));
            bool success = task.Result;

            LogMessage($"Symbol position result: {success}");
            return success ? 1.0 : 0.0;
        }
        catch (Exception ex)
        {
            LogMessage($"ERROR in GetSymbolPosition: {ex.Message}");
            LogMessage($"ERROR StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                LogMessage($"ERROR InnerException: {ex.InnerException.Message}");
            }
            return 0.0;
        }
    }

    /// <summary>
    /// Executes HTTP GET request to the specified URL
    /// </summary>
    /// <param name="url">The URL to call</param>
    /// <returns>True if request successful, false otherwise</returns>
    private static async Task<bool> ExecuteHttpRequest(string url)
    {
        // This method turns every network error and non-2xx status into false, so callers only see
        // a bool.
        try
        {
            // Disposing the response releases its connection back to the shared client. The client
            // itself is never disposed, because it is reused for the process lifetime.
            using (var response = await httpClient.GetAsync(url))
            {
                // The body is read before the status check, so the server's reply is logged on
                // failure as well as on success.
                string result = await response.Content.ReadAsStringAsync();

                // IsSuccessStatusCode is true only for statuses 200 through 299. For example, 201
                // counts as success and 302 or 400 count as failure.
                if (response.IsSuccessStatusCode)
                {
                    LogMessage($"Success: {result}");
                    return true;
                }
                else
                {
                    LogMessage($"Failed: {response.StatusCode} - {result}");
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage($"HTTP Error: {ex.Message}");
            LogMessage($"HTTP Error StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                LogMessage($"HTTP Error InnerException: {ex.InnerException.Message}");
            }
            return false;
        }
    }

    /// <summary>
    /// Hides the user token in a URL before it is written to the log
    /// </summary>
    /// <param name="url">The URL to log</param>
    /// <param name="token">The token to hide</param>
    /// <returns>The URL without the token</returns>
    private static string RedactToken(string url, string token)
    {
        // An empty token must be skipped because string.Replace throws on an empty search string.
        // Every occurrence of the token is masked, so a token that also appears inside another
        // parameter value is masked there too.
        return string.IsNullOrEmpty(token) ? url : url.Replace(token, "***");
    }

    /// <summary>
    /// Logs a message to file
    /// </summary>
    /// <param name="message">Message to log</param>
    private static void LogMessage(string message)
    {
        try
        {
            // Timestamps use local time with milliseconds, so entries from calls made close
            // together can still be told apart.
            string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}{Environment.NewLine}";
            // AppendAllText opens and closes the file on each call. If the directory is missing or
            // the file is locked, it throws and control moves to the fallback below.
            System.IO.File.AppendAllText(logFilePath, logEntry);
        }
        catch (Exception logEx)
        {
            // A failure in the fallback write is swallowed, so logging can never make an order
            // method throw or change its return value.
            try
            {
                // Fallback logging method
                string fallbackPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnoVexTrades_fallback.log");
                // The fallback entry records both the reason the main log failed and the message
                // that could not be written there.
                string fallbackEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - LOGGING ERROR: {logEx.Message}{Environment.NewLine}";
                fallbackEntry += $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - ORIGINAL MESSAGE: {message}{Environment.NewLine}";
                System.IO.File.AppendAllText(fallbackPath, fallbackEntry);
            }
            catch
            {
                // Silent fail - don't break functionality due to logging issues
            }
        }
    }
}
