using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrivaNex.Credentials
{
    /// <summary>
    /// Market-data API settings for RenmeRexProvider and WebDataConfig. No value is written here:
    /// each comes from an environment variable (BRIVANEX_RENMEREX_URL, BRIVANEX_RENMEREX_PLATFORM,
    /// BRIVANEX_RENMEREX_PRODUCTID, BRIVANEX_RENMEREX_APIKEY) or else from progdata/renmerex.json
    /// beside the program ({"ProductionUrl": ..., "Platform": ..., "ProductId": ..., "ApiKey": ...}).
    /// A value set nowhere is empty.
    /// </summary>
    public static class RenmeRexCredentials
    {
        private static readonly string SettingsPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "progdata",
            "renmerex.json");

        public static string ProductionUrl => Read("BRIVANEX_RENMEREX_URL", "ProductionUrl");
        public static string Platform => Read("BRIVANEX_RENMEREX_PLATFORM", "Platform");
        public static string ProductId => Read("BRIVANEX_RENMEREX_PRODUCTID", "ProductId");
        public static string ApiKey => Read("BRIVANEX_RENMEREX_APIKEY", "ApiKey");

        internal static string Read(string variable, string key)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(value))
                return value;

            if (File.Exists(SettingsPath))
            {
                var settings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath));
                if (settings != null && settings.TryGetValue(key, out string fileValue) && fileValue != null)
                    return fileValue;
            }
            return string.Empty;
        }
    }
}
