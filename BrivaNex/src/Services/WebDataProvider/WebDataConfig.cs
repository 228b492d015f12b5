using System;
using System.IO;
using BrivaNex.Core;
using BrivaNex.Credentials;
using Newtonsoft.Json;

namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Configuration for web-based data providers
    /// Stores API endpoints, credentials, and cache settings
    /// </summary>
    public class WebDataConfig
    {
        private const string ConfigFileName = "webdata_config.json";
        /// <summary>
        /// Resolved once per process to a "progdata" folder under the application base directory.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "progdata",
            "webdata_config.json");

        /// <summary>
        /// Load configuration from file
        /// </summary>
        public static WebDataConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string json = File.ReadAllText(ConfigPath);
                    // A missing file, unreadable file or invalid JSON gives defaults, and a JSON
                    // null body does too via ??. Properties absent from the file keep their
                    // initializer values below.
                    return JsonConvert.DeserializeObject<WebDataConfig>(json) ?? new WebDataConfig();
                }
            }
            catch (Exception)
            {
                // Configuration load error - using defaults
            }

            return new WebDataConfig();
        }

        /// <summary>
        /// Save configuration to file
        /// </summary>
        public void Save()
        {
            try
            {
                // The whole file is rewritten. Failures are swallowed, so callers cannot tell
                // whether the save happened.
                string? directory = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(ConfigPath, json);
            }
            catch (Exception)
            {
                // Configuration save error - ignore
            }
        }

        /// <summary>
        /// Gets the API URL - Production only
        /// </summary>
        public string GetApiUrl()
        {
            // Returns the credentials constant, independent of ApiBaseUrl and of any loaded file.
            return RenmeRexCredentials.ProductionUrl;
        }

        /// <summary>
        /// RenmeRex API base URL - Production only
        /// </summary>
        public string ApiBaseUrl { get; set; } = RenmeRexCredentials.ProductionUrl;

        /// <summary>
        /// Platform identifier
        /// </summary>
        public string Platform { get; set; } = RenmeRexCredentials.Platform;

        /// <summary>
        /// Product ID for API tracking
        /// </summary>
        public string ProductId { get; set; } = RenmeRexCredentials.ProductId;

        /// <summary>
        /// API key for authentication
        /// </summary>
        public string ApiKey { get; set; } = RenmeRexCredentials.ApiKey;

        /// <summary>
        /// Whether to use production environment (always true - production only)
        /// </summary>
        public bool UseProduction { get; set; } = true;

        /// <summary>
        /// Cache expiry in hours
        /// </summary>
        public int CacheExpiryHours { get; set; } = 24;

        /// <summary>
        /// Whether to auto-refresh cache on startup
        /// </summary>
        public bool AutoRefreshCache { get; set; } = true;
    }
}
