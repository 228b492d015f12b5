using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Scanner.Models;

namespace BrivaNex.RotationEngine.Helpers
{
    /// <summary>
    /// Helper class for mapping between UI configuration models and core engine models
    /// </summary>
    public static class ConfigMapper
    {
        /// <summary>
        /// Converts WatchlistConfig to BacktestConfiguration for single watchlist backtest
        /// </summary>
        /// <param name="config">Watchlist configuration from UI</param>
        /// <param name="symbols">List of stock symbols from watchlist file</param>
        /// <returns>BacktestConfiguration for core engine</returns>
        public static BacktestConfiguration ToBacktestConfiguration(WatchlistConfig config, List<string> symbols)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // An empty symbol list is rejected, so the backtest always receives at least one
            // symbol. LoadSymbolsFromFile can return an empty list, which then fails here.
            if (symbols == null || !symbols.Any())
            {
                throw new ArgumentException("Symbols list cannot be empty", nameof(symbols));
            }

            // The symbols list, RegimeConfig and StockFilterConfig are assigned by reference, so
            // they are shared with the caller rather than copied. OffsetDays is always 0, whatever
            // config.UseOffset says. ApplyRegimeFilter is forced off when the strategy name
            // contains "with Regime" (ordinal, case-sensitive), or stays off when the name is null
            // and the flag is false.
            return new BacktestConfiguration
            {
                Symbols = symbols,
                StartDate = config.StartDate,
                EndDate = config.EndDate,
                TopN = config.TopN,
                MomentumLookback = config.LookbackPeriod,
                InitialCash = config.InitialCash,
                NumDays = config.NumDays,
                StrategyName = config.StrategyName,
                AllocationMethod = config.AllocationMethod,
                UseWebEOD = config.UseWebEOD,
                UseLiveTradingMode = config.UseLiveTradingMode,
                RegimeIndex = config.RegimeIndex,
                RegimeConfig = config.RegimeConfig,
                // Force-disable regime filter if strategy is designed to be regime-aware (e.g., ending in 'with Regime')
                ApplyRegimeFilter = config.ApplyRegimeFilter && !(config.StrategyName?.Contains("with Regime") ?? false),

                // Set defaults for standard backtest
                OffsetDays = 0,

                // Risk & Safety Features
                StopLossPercent = config.StopLossPercent,
                TakeProfitPercent = config.TakeProfitPercent,
                StockFilterConfig = config.StockFilterConfig,
                TransactionCostPercent = config.TransactionCostPercent
            };
        }

        /// <summary>
        /// Converts WatchlistConfig to ScannerConfiguration for watchlist scanner
        /// </summary>
        /// <param name="watchlistConfigs">List of watchlist configurations from UI</param>
        /// <param name="globalSettings">Global settings from UI</param>
        /// <returns>ScannerConfiguration for core engine</returns>
        public static ScannerConfiguration ToScannerConfiguration(
            List<WatchlistConfig> watchlistConfigs, 
            GlobalSettings globalSettings)
        {
            // This is checked first because an empty list would make First() throw below.
            if (watchlistConfigs == null || !watchlistConfigs.Any())
            {
                throw new ArgumentException("Watchlist configurations cannot be empty", nameof(watchlistConfigs));
            }

            if (globalSettings == null)
            {
                throw new ArgumentNullException(nameof(globalSettings));
            }

            // Get first active watchlist for common parameters (scanner processes multiple watchlists)
            var firstActiveWatchlist = watchlistConfigs.FirstOrDefault(w => w.Active) 
                ?? watchlistConfigs.First();

            // The date range is always the two years up to now, and UseWebEOD is always true,
            // whatever each watchlist holds. The scalar parameters come from the first active
            // watchlist, or from the first watchlist when none is active. Strategies and
            // AllocationMethods collect from every watchlist, active or not, and de-duplicate
            // case-sensitively: ["A", "B", "A"] gives ["A", "B"].
            return new ScannerConfiguration
            {
                // Main watchlist folder (user configured in Settings)
                WatchlistFolder = globalSettings.DefaultWatchlistFolder,
                
                // Date range: last 2 years up to now
                StartDate = DateTime.Now.AddYears(-2),
                EndDate = DateTime.Now,
                UseWebEOD = true,
                
                // Unique strategies and allocation methods from watchlists
                Strategies = watchlistConfigs
                    .Select(w => w.StrategyName)
                    .Distinct()
                    .ToList(),
                
                AllocationMethods = watchlistConfigs
                    .Select(w => w.AllocationMethod)
                    .Distinct()
                    .ToList(),
                
                // Common parameters for scanner
                NumDays = firstActiveWatchlist.NumDays,
                TopN = firstActiveWatchlist.TopN,
                MomentumLookback = firstActiveWatchlist.LookbackPeriod,
                InitialCash = firstActiveWatchlist.InitialCash,
                UseOffset = firstActiveWatchlist.UseOffset,
                RegimeIndex = firstActiveWatchlist.RegimeIndex,
                RegimeConfig = firstActiveWatchlist.RegimeConfig,
                ApplyRegimeFilter = firstActiveWatchlist.ApplyRegimeFilter,

                // Risk & Safety Features
                StopLossPercent = firstActiveWatchlist.StopLossPercent,
                TakeProfitPercent = firstActiveWatchlist.TakeProfitPercent,
                TransactionCostPercent = firstActiveWatchlist.TransactionCostPercent,

                MaxWorkers = 4  // Default parallel workers
            };
        }

        /// <summary>
        /// Loads stock symbols from watchlist file (supports multiple formats)
        /// </summary>
        /// <param name="filePath">Path to watchlist file</param>
        /// <returns>List of stock symbols</returns>
        public static List<string> LoadSymbolsFromFile(string filePath)
        {
            // The path is used as given. Relative paths are not resolved here and resolve against
            // the current directory.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be empty", nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Watchlist file not found: {filePath}");
            }

            var symbols = new List<string>();
            // The whole file is read into memory at once.
            var lines = File.ReadAllLines(filePath);

            foreach (var line in lines)
            {
                // Lines are trimmed first, so whitespace-only lines are skipped and spaces around
                // a single symbol are removed.
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed))
                {
                    continue; // Skip empty lines
                }

                // Split by comma and parse
                var parts = trimmed.Split(',');
                // Only the first two columns are read; any further columns are ignored. "Name,
                // File.txt" yields "Name", "Name, SYM" yields "SYM", and a line without a comma
                // yields the whole line. The .txt test ignores case.
                if (parts.Length >= 2)
                {
                    var col1 = parts[0].Trim();
                    var col2 = parts[1].Trim();

                    // Check which column is the .txt file
                    if (col2.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        // Format: DisplayName, FileName.txt → use DisplayName (col1)
                        symbols.Add(col1);
                    }
                    else
                    {
                        // Otherwise use the second column (col2)
                        symbols.Add(col2);
                    }
                }
                else
                {
                    // Just use first part as symbol
                    symbols.Add(parts[0].Trim());
                }
            }
           
            // Distinct keeps the first occurrence in file order and compares case-sensitively, so
            // "ABC" and "abc" are both kept. Blank entries, such as from a line ending in a comma,
            // are removed afterwards.
            return symbols.Distinct().Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        }

        /// <summary>
        /// Gets the full path to watchlist file using folder path
        /// </summary>
        /// <param name="watchlistPath">Watchlist file path (can be relative or absolute)</param>
        /// <param name="defaultFolder">Default watchlist folder (can be relative or absolute)</param>
        /// <returns>Full path to watchlist file</returns>
        public static string ResolveWatchlistPath(string watchlistPath, string defaultFolder)
        {
            // A blank path is rejected. A blank defaultFolder is allowed and simply skips the
            // first lookup.
            if (string.IsNullOrWhiteSpace(watchlistPath))
            {
                throw new ArgumentException("Watchlist path cannot be empty", nameof(watchlistPath));
            }

            // If already absolute path, return as-is
            if (Path.IsPathRooted(watchlistPath))
            {
                // Rooted paths are returned without any existence check.
                return watchlistPath;
            }

            // Try default folder first (user configured root folder)
            if (!string.IsNullOrWhiteSpace(defaultFolder))
            {
                // The lookup order is: the default folder, then the application base directory,
                // then the path unchanged. The first existing file wins.
                var defaultFolderPath = Path.Combine(defaultFolder, watchlistPath);
                if (File.Exists(defaultFolderPath))
                {
                    return defaultFolderPath;
                }
            }

            // Try relative to bin folder (for file-only paths in UserData/Watchlists)
            var binPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, watchlistPath);
            // BaseDirectory is the application's folder, not the current working directory. When
            // neither candidate exists, the relative path is returned unchanged, and later file
            // access resolves it against the current directory.
            if (File.Exists(binPath))
            {
                return binPath;
            }

            // Return as-is (may not exist, will throw later with meaningful message)
            return watchlistPath;
        }
    }
}
