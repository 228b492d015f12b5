/*
 * Runs one backtest for every combination of watchlist file, configured strategy name and
 * allocation method, and gathers a result row for each. ScanAllWatchlistsAsync validates the
 * configuration, finds the .txt files, and starts one task per combination. A semaphore sized by
 * MaxWorkers limits how many backtests run at once. Each task loads the file's symbols, builds a
 * BacktestConfiguration with an offset from IOffsetCalculator, and runs OffsetBacktestEngine.
 * Successes and failures both become WatchlistResult rows in a concurrent bag that the instance
 * shares and clears at the start of each scan, and ExportResultsToCSV can write those rows to
 * disk.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BrivaNex.RotationEngine.Allocation;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Scanner.Interfaces;
using BrivaNex.RotationEngine.Scanner.Models;
using BrivaNex.RotationEngine.Strategies;

namespace BrivaNex.RotationEngine.Scanner.Services
{
    /// <summary>
    /// Scans all watchlists with multiple strategy/allocation combinations and optional offset
    /// </summary>
    public class WatchlistScanner
    {
        /// <summary>
        /// Every combination task writes to this bag at the same time. Its enumeration order is
        /// unspecified, so the returned results are not in file, strategy or allocation order.
        /// </summary>
        private readonly ConcurrentBag<WatchlistResult> _results = new();
        private readonly ScannerConfiguration _config;
        private readonly IOffsetCalculator _offsetCalculator;
        private readonly IWebDataProvider _webDataProvider;
        private readonly IDataCompressor _dataCompressor;
        private CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Every dependency is required and rejected with ArgumentNullException when null, so later
        /// code never checks them again.
        /// </summary>
        public WatchlistScanner(ScannerConfiguration config, IOffsetCalculator offsetCalculator,
            IWebDataProvider webDataProvider, IDataCompressor dataCompressor)
        {
            _webDataProvider = webDataProvider ?? throw new ArgumentNullException(nameof(webDataProvider));
            _dataCompressor = dataCompressor ?? throw new ArgumentNullException(nameof(dataCompressor));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _offsetCalculator = offsetCalculator ?? throw new ArgumentNullException(nameof(offsetCalculator));
        }

        /// <summary>
        /// Scan all watchlists asynchronously with progress reporting
        /// </summary>
        public async Task<ScannerResults> ScanAllWatchlistsAsync(
            IProgress<(int completed, int total)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The duration reported at the end also includes validation and file discovery, not
            // just the backtests.
            var startTime = DateTime.Now;

            // Validate configuration
            _config.Validate();

            // Start each scan with an empty result set.
            _results.Clear();

            // Validation errors and a missing folder propagate to the caller. Per-combination
            // failures are caught further down and turned into result rows, so they do not end the
            // scan.
            try
            {
                // Discover all watchlist files
                var watchlistFiles = DiscoverWatchlists();
                if (!watchlistFiles.Any())
                {
                    // An existing folder with no top-level .txt files is an error rather than an
                    // empty result.
                    throw new InvalidOperationException($"No watchlist files found in folder: {_config.WatchlistFolder}");
                }

                // Calculate total combinations
                var totalCombinations = watchlistFiles.Count * _config.Strategies.Count * _config.AllocationMethods.Count;
                
                // The counter is shared by all tasks through a closure and only changes through
                // Interlocked.Increment, so progress counts stay exact under concurrency. Tasks
                // finish in any order, so the reported counts rise by one per finished task no
                // matter which combination finished.
                var completed = 0;

                // Use SemaphoreSlim to limit concurrent operations
                using var semaphore = new SemaphoreSlim(_config.MaxWorkers, _config.MaxWorkers);

                // Tasks are created for every combination at once. Each one waits on the
                // semaphore, which has MaxWorkers slots, so at most that many backtests run
                // concurrently.
                var tasks = new List<Task>();

                foreach (var watchlistFile in watchlistFiles)
                {
                    foreach (var strategyName in _config.Strategies)
                    {
                        foreach (var allocationMethod in _config.AllocationMethods)
                        {
                            // As an example, 3 watchlist files, 2 strategies and 2 allocation
                            // methods give 3 × 2 × 2 = 12 tasks, and progress is reported against
                            // a total of 12.
                            var task = ProcessWatchlistCombinationAsync(
                                watchlistFile,
                                strategyName,
                                allocationMethod,
                                semaphore,
                                progress,
                                () => Interlocked.Increment(ref completed),
                                totalCombinations,
                                cancellationToken);

                            tasks.Add(task);
                        }
                    }
                }

                // Wait for all tasks to complete
                await Task.WhenAll(tasks);

                var duration = DateTime.Now - startTime;

                // TotalWatchlists holds the combination count, not the number of files.
                return new ScannerResults
                {
                    Results = _results.ToList(),
                    TotalWatchlists = totalCombinations,
                    ScanDuration = duration,
                    Configuration = _config
                };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Cancel the current scan operation
        /// </summary>
        public void CancelScan()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Discover all .txt files in the watchlist folder
        /// </summary>
        private List<FileInfo> DiscoverWatchlists()
        {
            // Only the top-level folder is searched. Files are ordered by name, which fixes the
            // order in which tasks are started but not the order in which they finish.
            var directory = new DirectoryInfo(_config.WatchlistFolder);
            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException($"Watchlist folder does not exist: {_config.WatchlistFolder}");
            }

            return directory.GetFiles("*.txt", SearchOption.TopDirectoryOnly)
                .OrderBy(f => f.Name)
                .ToList();
        }

        /// <summary>
        /// Load symbols from a watchlist file
        /// </summary>
        private List<string> LoadSymbolsFromFile(FileInfo watchlistFile)
        {
            try
            {
                // Trimming the whole content first drops leading and trailing blank lines.
                // Splitting on '\n' and then trimming each line also removes any '\r' left by
                // Windows line endings.
                var content = File.ReadAllText(watchlistFile.FullName).Trim();
                var lines = content.Split('\n');

                var symbolNames = new List<string>();

                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (string.IsNullOrEmpty(trimmedLine))
                        continue;

                    // A line with two or more comma-separated parts is read as "first,second". If
                    // the second part ends in .txt, the first part is the symbol, so "ABC,XYZ.txt"
                    // gives ABC. Otherwise the second part is taken, so "ABC,XYZ" gives XYZ. A
                    // line without a comma, such as "ABC", is used as it is. Any parts after the
                    // second are ignored.
                    var parts = trimmedLine.Split(',');
                    if (parts.Length >= 2)
                    {
                        var docPath = parts[0].Trim();
                        var docName = parts[1].Trim();

                        if (docName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        {
                            symbolNames.Add(docPath);
                        }
                        else
                        {
                            symbolNames.Add(docName);
                        }
                    }
                    else
                    {
                        symbolNames.Add(parts[0].Trim());
                    }
                }

                // Blank entries are dropped, and duplicates are removed with the default
                // case-sensitive string comparison, keeping the first occurrence.
                return symbolNames
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
                    .ToList();
            }
            catch (Exception ex)
            {
                // The wrapped message names the file. RunSingleBacktestAsync catches this
                // exception and stores that message in the result's Error field.
                throw new InvalidOperationException($"Failed to load symbols from {watchlistFile.Name}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Process a single combination of watchlist + strategy + allocation method
        /// </summary>
        private async Task ProcessWatchlistCombinationAsync(
            FileInfo watchlistFile,
            string strategyName,
            string allocationMethod,
            SemaphoreSlim semaphore,
            IProgress<(int completed, int total)>? progress,
            Func<int> incrementCompleted,
            int totalCombinations,
            CancellationToken cancellationToken)
        {
            // If cancellation happens while waiting for a slot, the exception is thrown before the
            // try block. The slot is therefore not released (it was never taken), and the task
            // faults, which makes Task.WhenAll in the scan fail.
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                // RunSingleBacktestAsync turns its own failures into error rows. This catch
                // handles what escapes it, such as an exception from the offset calculation, which
                // runs before that method's try block.
                var result = await RunSingleBacktestAsync(
                    watchlistFile,
                    strategyName,
                    allocationMethod,
                    cancellationToken);

                _results.Add(result);

                // Each combination increments the counter exactly once, whether it succeeds or
                // fails, so the final reported count reaches the total.
                var completed = incrementCompleted();
                progress?.Report((completed, totalCombinations));
            }
            catch (Exception ex)
            {
                var errorResult = new WatchlistResult
                {
                    WatchlistName = Path.GetFileNameWithoutExtension(watchlistFile.Name),
                    WatchlistPath = watchlistFile.FullName,
                    StrategyName = strategyName,
                    AllocationMethod = allocationMethod,
                    OffsetDays = _offsetCalculator.CalculateOffset(watchlistFile.Name, _config.NumDays),
                    Error = ex.Message,
                    InitialCash = _config.InitialCash
                };
                _results.Add(errorResult);

                var completed = incrementCompleted();
                progress?.Report((completed, totalCombinations));
            }
            finally
            {
                // Releasing in finally frees the slot even when recording the result fails, so the
                // remaining queued tasks can still start.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Run backtest for a single watchlist + strategy + allocation method combination
        /// </summary>
        private async Task<WatchlistResult> RunSingleBacktestAsync(
            FileInfo watchlistFile,
            string strategyName,
            string allocationMethod,
            CancellationToken cancellationToken)
        {
            var watchlistName = Path.GetFileNameWithoutExtension(watchlistFile.Name);
            // The offset depends only on the file name and NumDays, so all strategy and allocation
            // combinations for the same watchlist share the same offset.
            var offsetDays = _offsetCalculator.CalculateOffset(watchlistFile.Name, _config.NumDays);

            try
            {
                var symbols = LoadSymbolsFromFile(watchlistFile);
                
                // A watchlist with no symbols returns an error row without running the engine.
                // Otherwise the configuration built below caps TopN at the symbol count: for
                // example, TopN 5 with 3 symbols becomes 3.
                if (!symbols.Any())
                {
                    return new WatchlistResult
                    {
                        WatchlistName = watchlistName,
                        WatchlistPath = watchlistFile.FullName,
                        StrategyName = strategyName,
                        AllocationMethod = allocationMethod,
                        OffsetDays = offsetDays,
                        Error = "No symbols found in watchlist",
                        InitialCash = _config.InitialCash,
                        NumSymbols = 0
                    };
                }

                // Create backtest configuration with offset
                var backtestConfig = new BacktestConfiguration
                {
                    Symbols = symbols,
                    DataPath = _config.DataPath,
                    StartDate = _config.StartDate,
                    EndDate = _config.EndDate,
                    TopN = Math.Min(_config.TopN, symbols.Count),
                    MomentumLookback = _config.MomentumLookback,
                    InitialCash = _config.InitialCash,
                    NumDays = _config.NumDays,
                    StrategyName = strategyName,
                    AllocationMethod = allocationMethod,
                    UseWebEOD = _config.UseWebEOD,
                    RegimeIndex = _config.RegimeIndex,  // Pass regime index from scanner config
                    RegimeConfig = _config.RegimeConfig,
                    ApplyRegimeFilter = _config.ApplyRegimeFilter,
                    StopLossPercent = _config.StopLossPercent,
                    TakeProfitPercent = _config.TakeProfitPercent,
                    TransactionCostPercent = _config.TransactionCostPercent,
                    StockFilterConfig = _config.StockFilterConfig
                };

                // Create strategy
                var strategy = CreateStrategy(strategyName);
                // Unknown strategy or allocation names throw here, and the catch below turns that
                // into an error row for this combination only.
                var allocationStrategy = CreateAllocationStrategy(allocationMethod);

                // Run backtest with offset
                var engine = new OffsetBacktestEngine(backtestConfig, strategy, allocationStrategy, offsetDays,
                    _webDataProvider, _dataCompressor);

                // Create a simple progress reporter (we're not tracking detailed progress per backtest)
                var backtestProgress = new Progress<int>(_ => { });

                // The engine's own progress is discarded by the empty reporter. The scan reports
                // only per-combination completion.
                var results = await engine.RunOffsetBacktestAsync(backtestProgress, cancellationToken);

                // Extract first/last trade dates from BUY trades
                var trades = results.Trades.ToList();
                // The first trade date comes only from trades whose Action is exactly "BUY". The
                // last trade date comes from all trades, including sells.
                var buyTrades = trades.Where(t => t.Action == "BUY").ToList();
                
                DateTime? firstTradeDate = buyTrades.Any() 
                    ? buyTrades.Min(t => t.Date) 
                    : null;
                    
                DateTime? lastTradeDate = trades.Any() 
                    ? trades.Max(t => t.Date) 
                    : null;
                    
                // Use the DaysFromLastTradeToDataEnd returned from the engine
                int? daysToNextTrade = null;
                // This is the number of days remaining in the current NumDays cycle, floored at
                // zero. For example, with NumDays 15 and 4 days from the last trade to the end of
                // the data, the result is 11. With 20 days, 15 − 20 = −5, which becomes 0. When
                // the engine returns null, the value stays null.
                if (results.DaysFromLastTradeToDataEnd != null)
                {
                    daysToNextTrade = _config.NumDays - results.DaysFromLastTradeToDataEnd.Value;
                    if (daysToNextTrade <= 0)
                    {
                        daysToNextTrade = 0;
                    }
                }

                // ActualStartDate falls back to the configured StartDate when the engine reports
                // no offset start date.
                return new WatchlistResult
                {
                    WatchlistName = watchlistName,
                    WatchlistPath = watchlistFile.FullName,
                    StrategyName = strategyName,
                    AllocationMethod = allocationMethod,
                    OffsetDays = offsetDays,
                    ActualStartDate = results.ActualOffsetStartDate ?? _config.StartDate,
                    FirstTradeDate = firstTradeDate,
                    LastTradeDate = lastTradeDate,
                    DaysToNextTrade = daysToNextTrade,
                    Metrics = ConvertMetricsToDictionary(results.Metrics),
                    EquityCurve = results.EquityCurve,
                    NumSymbols = symbols.Count,
                    ExcludedSymbols = results.ExcludedSymbols,
                    InitialCash = _config.InitialCash,
                    FinalValue = results.FinalEquity
                };
            }
            catch (Exception ex)
            {
                // Error rows report NumSymbols as 0, even when symbols were loaded before the
                // failure.
                return new WatchlistResult
                {
                    WatchlistName = watchlistName,
                    WatchlistPath = watchlistFile.FullName,
                    StrategyName = strategyName,
                    AllocationMethod = allocationMethod,
                    OffsetDays = offsetDays,
                    Error = ex.Message,
                    InitialCash = _config.InitialCash,
                    NumSymbols = 0
                };
            }
        }

        /// <summary>
        /// Create strategy instance by name
        /// </summary>
        private IRebalancingStrategy CreateStrategy(string strategyName)
        {
            // Check if strategy uses market regime filtering
            string? regimeIndex = null;
            // The regime index is resolved only for names containing "with Regime", and it falls
            // back to "NIFTY" when none is configured. For example, "RSI Oversold with Regime"
            // with RegimeIndex null gets "NIFTY".
            if (strategyName.Contains("with Regime"))
            {
                // Use regime index from configuration, default to NIFTY
                regimeIndex = _config.RegimeIndex ?? "NIFTY";
            }
            
            // Names must match exactly, including case and spacing. Any other name throws, and
            // that throw is recorded as the combination's error.
            return strategyName switch
            {
                "Momentum (ROC)" => new MomentumROCStrategy(),
                "RSI Oversold" => new RSIOversoldStrategy(),
                "RSI Overbought" => new RSIOverboughtStrategy(),
                "Low Volatility (ATR%)" => new LowVolatilityATRStrategy(),
                "Momentum (ROC) with Regime" => new MomentumROCWithRegimeStrategy(regimeIndex),
                "RSI Oversold with Regime" => new RSIOversoldWithRegimeStrategy(regimeIndex),
                "RSI Overbought with Regime" => new RSIOverboughtWithRegimeStrategy(regimeIndex),
                _ => throw new ArgumentException($"Unknown strategy: {strategyName}")
            };
        }

        /// <summary>
        /// Create allocation strategy instance by method name
        /// </summary>
        private IAllocationStrategy CreateAllocationStrategy(string allocationMethod)
        {
            // Only these two exact names are accepted. Anything else throws and ends up as an
            // error row.
            return allocationMethod switch
            {
                "Compounding" => new CompoundingAllocationStrategy(),
                "Fixed Amount" => new FixedAllocationStrategy(),
                _ => throw new ArgumentException($"Unknown allocation method: {allocationMethod}")
            };
        }

        /// <summary>
        /// Convert PerformanceMetrics to Dictionary for serialization
        /// </summary>
        private static Dictionary<string, double> ConvertMetricsToDictionary(
            BrivaNex.RotationEngine.Interfaces.PerformanceMetrics metrics)
        {
            // The keys are display labels that other code can look up. Renaming one changes the
            // key anywhere these metrics are read.
            return new Dictionary<string, double>
            {
                ["CAGR"] = metrics.CAGR,
                ["Total Return"] = metrics.TotalReturn,
                ["Win Rate"] = metrics.WinRate,
                ["Total Trades"] = metrics.TotalTrades,
                ["Winners"] = metrics.Winners,
                ["Losers"] = metrics.Losers,
                ["Total Gains"] = metrics.TotalGains,
                ["Total Losses"] = metrics.TotalLosses,
                ["Max Drawdown"] = metrics.MaxDrawdown,
                ["Sharpe Ratio"] = metrics.SharpeRatio
            };
        }

        /// <summary>
        /// Export scanner results to CSV
        /// </summary>
        public static void ExportResultsToCSV(ScannerResults results, string filePath)
        {
            // The header has 18 columns, and each row below writes the same 18 values in the same
            // order. Keep both in step when adding or moving a column.
            var lines = new List<string>
            {
                "Watchlist,Strategy,Allocation,Initial Capital,Final Value,Return%,Offset Days,Start Date,Symbols,Excluded,CAGR,Total Gains,Total Losses,Win Rate,First Trade,Last Trade,Days To Next,Error"
            };

            foreach (var result in results.Results)
            {
                // Money and return values use two decimals. Win rate uses one decimal with a %
                // appended. Missing dates and a missing days-to-next value print N/A. The error
                // text is wrapped in double quotes and is empty when there was no error.
                var line = $"{result.WatchlistName},{result.StrategyName},{result.AllocationMethod}," +
                          $"{result.InitialCash:F2},{result.FinalValue:F2},{result.TotalReturn:F2}," +
                          $"{result.OffsetDays},{result.ActualStartDate?.ToString("yyyy-MM-dd") ?? "N/A"}," +
                          $"{result.NumSymbols},{result.ExcludedSymbols.Count}," +
                          $"{result.CAGR:F2},{result.TotalGains:F2},{result.TotalLosses:F2}," +
                          $"{result.WinRate:F1}%," +
                          $"{result.FirstTradeDate?.ToString("yyyy-MM-dd") ?? "N/A"}," +
                          $"{result.LastTradeDate?.ToString("yyyy-MM-dd") ?? "N/A"}," +
                          $"{result.DaysToNextTrade?.ToString() ?? "N/A"}," +
                          $"\"{result.Error ?? ""}\"";

                lines.Add(line);
            }

            // WriteAllLines creates the file or overwrites an existing one at filePath.
            File.WriteAllLines(filePath, lines);
        }
    }
}
