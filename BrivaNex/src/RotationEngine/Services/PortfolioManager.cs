using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.RotationEngine.Models;
using Newtonsoft.Json;

namespace BrivaNex.RotationEngine.Services
{
    /// <summary>
    /// Service for saving and loading portfolio configuration files (.json).
    /// Handles the portfolio-watchlist-stock hierarchy, validation, and default file management.
    /// </summary>
    public static class PortfolioManager
    {
        /// <summary>
        /// Gets the default portfolio folder location
        /// </summary>
        private static string DefaultPortfolioFolder
        {
            get
            {
                // Built from the application base directory on each access, not from the working
                // directory.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RotationPortfolios");
            }
        }

        /// <summary>
        /// Loads a portfolio configuration from a JSON file
        /// </summary>
        /// <param name="filePath">Path to the portfolio JSON file</param>
        /// <returns>Portfolio configuration with all watchlists and settings</returns>
        /// <exception cref="FileNotFoundException">File does not exist</exception>
        /// <exception cref="JsonException">JSON is malformed</exception>
        public static PortfolioConfig LoadPortfolio(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Portfolio file not found: {filePath}");

            var json = File.ReadAllText(filePath);
            // The JSON literal null deserializes to null and is reported as
            // InvalidOperationException. Malformed JSON throws from JsonConvert.
            var portfolio = JsonConvert.DeserializeObject<PortfolioConfig>(json);

            if (portfolio == null)
                throw new InvalidOperationException("Failed to deserialize portfolio configuration");

            // v1.1.0 backward-compat: migrate watchlists that saved StrategyName
            // as "Foo with Regime" to the new pattern (StrategyName="Foo", ApplyRegimeFilter=true).
            if (portfolio.Watchlists != null)
            {
                const string suffix = " with Regime";
                foreach (var wl in portfolio.Watchlists)
                {
                    if (!string.IsNullOrEmpty(wl.StrategyName) && wl.StrategyName.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        wl.StrategyName = wl.StrategyName.Substring(0, wl.StrategyName.Length - suffix.Length);
                        wl.ApplyRegimeFilter = true;
                    }
                }
            }

            // Validate loaded data
            portfolio.Validate();

            return portfolio;
        }

        /// <summary>
        /// Saves a portfolio configuration to a JSON file
        /// </summary>
        /// <param name="portfolio">Portfolio configuration to save</param>
        /// <param name="filePath">Destination file path</param>
        /// <exception cref="InvalidOperationException">Validation fails</exception>
        public static void SavePortfolio(PortfolioConfig portfolio, string filePath)
        {
            if (portfolio == null)
                throw new ArgumentNullException(nameof(portfolio));

            // Validate before saving
            portfolio.Validate();

            // Update last modified date
            portfolio.LastModified = DateTime.Now;

            // Ensure directory exists
            string? directory = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the current working directory. An existing file is overwritten.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Serialize with indentation for readability
            var json = JsonConvert.SerializeObject(portfolio, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Creates a new empty portfolio configuration
        /// </summary>
        public static PortfolioConfig CreateNew(string portfolioName)
        {
            // Collections start non-null so callers can add watchlists right away. The name is not
            // checked here.
            return new PortfolioConfig
            {
                PortfolioName = portfolioName,
                CreatedDate = DateTime.Now,
                LastModified = DateTime.Now,
                Watchlists = new List<WatchlistConfig>(),
                GlobalSettings = new GlobalSettings()
            };
        }

        /// <summary>
        /// Gets list of recently used portfolio files (most recent first)
        /// </summary>
        public static List<string> GetRecentPortfolios(int maxCount = 5)
        {
            try
            {
                // Only files in the default folder count as recent, ranked by last write time.
                // Portfolios saved elsewhere never appear here.
                if (!Directory.Exists(DefaultPortfolioFolder))
                {
                    Directory.CreateDirectory(DefaultPortfolioFolder);
                    return new List<string>();
                }

                var files = Directory.GetFiles(DefaultPortfolioFolder, "*.json");
                return files
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(maxCount)
                    .Select(f => f.FullName)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets the default portfolio file path for a given portfolio name
        /// </summary>
        public static string GetDefaultFilePath(string portfolioName)
        {
            // Creates the folder as a side effect, even when the caller never saves.
            if (!Directory.Exists(DefaultPortfolioFolder))
                Directory.CreateDirectory(DefaultPortfolioFolder);

            // Sanitize filename
            var invalidChars = Path.GetInvalidFileNameChars();
            // Invalid characters are removed, not replaced with an underscore as
            // BacktestConfigManager does: "Tech/Growth" becomes "TechGrowth". A null name throws
            // from Where.
            var safeName = new string(portfolioName.Where(c => !invalidChars.Contains(c)).ToArray());

            if (string.IsNullOrWhiteSpace(safeName))
                safeName = "portfolio";

            return Path.Combine(DefaultPortfolioFolder, $"{safeName}.json");
        }

        /// <summary>
        /// Loads the default portfolio or returns null if none found
        /// </summary>
        public static PortfolioConfig? LoadDefaultPortfolio()
        {
            // Try to load "default.json" in the portfolio folder
            var defaultPath = Path.Combine(DefaultPortfolioFolder, "default.json");
            // Returns null only when default.json is absent. A malformed or invalid file throws
            // from LoadPortfolio.
            if (File.Exists(defaultPath))
                return LoadPortfolio(defaultPath);

            return null;
        }
    }
}
