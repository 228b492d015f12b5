/*
 * Runs trading-strategy backtests from the WPF interface, either once for a given set of inputs or
 * as a grid search over parameter ranges. The grid search expands each range into values and forms
 * every combination. It loads bar data once, from preloaded bars or from a file located through
 * DataPathHelper, and runs one BacktestEngine per combination in parallel behind a cancellable
 * progress window. The outcomes are gathered into a concurrent bag, turned into a DataTable sorted
 * by total profit and shown in a results window that can hand chosen parameters back to the caller
 * through a callback. The single run loads data the same way, converts the engine's trades into
 * Trade records with bar indices, and attaches the strategy's effective parameters to the result;
 * both paths apply entry filters saved for the strategy key and fix the quantity at one.
 */
using Microsoft.Win32;
using BrivaNex.Helpers;
using BrivaNex.Models;
using BrivaNex.Models.Filters;
using BrivaNex.Services.WebDataProvider;
using BrivaNex.Views;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex.Backtest
{
    public static class BacktestRunner
    {
        /// <summary>
        /// Chooses the degree of parallelism and builds a matching info line for the progress
        /// window. An explicit maxThreads wins; otherwise machines with two or fewer cores leave
        /// one core free, so 2 cores give 1 thread, 1 core gives Math.Max(1, 0) = 1, and 8 cores
        /// give 8. The TextBlock is a WPF element tied to the thread that creates it, so this has
        /// to run on the UI thread, as it does from OptimizeStrategy before the work moves into
        /// Task.Run.
        /// </summary>
        private static (ParallelOptions parallelOptions, TextBlock systemInfo) GetSystemOptimizedParallelism(int? maxThreads = null)
        {
            try
            {
                bool isLowEndSystem = Environment.ProcessorCount <= 2;

                // Determine thread count
                int threadCount = maxThreads ?? (isLowEndSystem ?
                    Math.Max(1, Environment.ProcessorCount - 1) : Environment.ProcessorCount);

                // Create system info text
                var systemInfo = new TextBlock
                {
                    Text = $"System: {Environment.ProcessorCount} cores\nUsing {threadCount} threads",
                    Margin = new Thickness(20, 0, 20, 10),
                    TextAlignment = TextAlignment.Center
                };

                // Create parallel options
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = threadCount
                };

                return (parallelOptions, systemInfo);
            }
            catch (Exception ex)
            {
                // If building the options fails, for example because ParallelOptions rejects a
                // maxThreads of zero or below -1, this falls back to one thread per logical
                // processor with a shorter info text.
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                };

                // Create system info text
                var systemInfo = new TextBlock
                {
                    Text = $"Using {Environment.ProcessorCount} threads",
                    Margin = new Thickness(20, 0, 20, 10),
                    TextAlignment = TextAlignment.Center
                };

                return (parallelOptions, systemInfo);
            }
        }
        /// <summary>
        /// Grid-search optimizer that keeps no state between calls: everything lives in locals
        /// captured by the parallel loop and the UI handlers. It runs on the UI thread and awaits
        /// only the parallel section, so the wait window stays responsive. Each path either returns
        /// early after a message box or ends in the modal results window, and any exception not
        /// handled by an inner catch lands in the outer catch at the end.
        /// </summary>
        public static async Task OptimizeStrategy(
            Window owner,
            string symbol,
            string source,
            StrategyDefinition strategyDef,
            Dictionary<string, (double start, double end, double step)> ranges,
            Dictionary<string, double>? defaultValues = null,
            List<MarketData>? preloadedBars = null,
            int? maxThreads = null, // Optional parameter to limit threads
            Action<Dictionary<string, object>>? onParametersTransfer = null)
        {
            // Force garbage collection BEFORE starting optimization
            GC.Collect();
            // The first collection queues unreachable objects that have finalizers. Waiting for
            // those finalizers and collecting again also reclaims what they released, so the run
            // starts from a smaller heap.
            GC.WaitForPendingFinalizers();
            GC.Collect();
            try
            {
                // Validate ranges
                var missing = strategyDef.Parameters
                    .Where(p => ranges.ContainsKey(p.Name))
                    .Select(p => p.Name)
                    .Except(ranges.Keys)
                    .ToList();

                if (missing.Any())
                {
                    MessageBox.Show(owner,
                        "Missing ranges for: " + string.Join(", ", missing),
                        "Optimization Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Generate combinations
                var combos = new List<Dictionary<string, double>> { new() };

                // Each range becomes floor((end - start) / step) + 1 evenly spaced values counted
                // from start. For start 10, end 20 and step 5 that is floor(2) + 1 = 3 values: 10,
                // 15 and 20. An end that is not on the grid is dropped, so end 22 still gives 10,
                // 15 and 20. If end is below start the count goes negative and Enumerable.Range
                // throws, which the outer catch reports as a critical error.
                var cc = ranges.Select(kv =>
                    (kv.Key, values: Enumerable.Range(0, (int)Math.Floor((kv.Value.end - kv.Value.start) / kv.Value.step) + 1)
                        .Select(i => kv.Value.start + i * kv.Value.step).ToList()))
                    .ToList();

                // Builds the Cartesian product by copying each partial dictionary once per value
                // of the next parameter. Starting from one empty dictionary, ranges with 3 and 4
                // values give 1 × 3 × 4 = 12 combinations. With no ranges at all the list stays
                // one empty dictionary, and a single backtest runs on defaults alone.
                foreach (var pv in cc)
                {
                    combos = combos.SelectMany(dict => pv.values.Select(val =>
                        new Dictionary<string, double>(dict) { [pv.Key] = val })).ToList();
                }

                // The count is exact here because the whole list is already built. Above 10,000
                // combinations the user must confirm before anything is loaded.
                if (combos.Count > 10000)
                {
                    var confirmResult = MessageBox.Show(owner,
                        $"This will test {combos.Count:N0} combinations. Continue?",
                        "Large Optimization", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    // Any answer other than Yes, including closing the box, ends the method before
                    // data is loaded or any window opens.
                    if (confirmResult != MessageBoxResult.Yes) return;
                }

                // Load data once
                List<MarketData> data;
                // An empty preloaded list counts as absent and falls through to loading from disk.
                // The same list instance is then handed to every backtest of the run.
                if (preloadedBars != null && preloadedBars.Count > 0)
                {
                    data = preloadedBars;
                }
                else
                {
                    var filePath = DataPathHelper.GetFilePathForSymbol(symbol, source);
                    // Paths recognized by the web data converters are not plain files, so the
                    // existence check applies only to paths that none of them claims.
                    if (!WebEODDataConverter.IsWebEODPath(filePath) && !Web30mDataConverter.IsWeb30mPath(filePath) && !Web5mDataConverter.IsWeb5mPath(filePath) && !File.Exists(filePath))
                    {
                        MessageBox.Show(owner, $"Data not found for {symbol}/{source}", "Error");
                        return;
                    }
                    data = MarketDataLoader.ReadMarketData(filePath);
                    if (data.Count == 0) { MessageBox.Show(owner, "Empty data file", "Error"); return; }
                }


                // Create simple wait window
                var waitWin = new Window
                {
                    Title = "Optimization Progress",
                    Owner = owner,
                    WindowStyle = WindowStyle.ToolWindow,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Width = 350,
                    Height = 250,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var panel = new StackPanel { Margin = new Thickness(20) };

                // Get system info and parallel options
                var (parallelOptions, systemInfo) = GetSystemOptimizedParallelism(maxThreads);
                panel.Children.Add(systemInfo);

                var progressText = new TextBlock
                {
                    Text = "Preparing optimization...",
                    Margin = new Thickness(0, 10, 0, 5),
                    TextAlignment = TextAlignment.Center
                };
                panel.Children.Add(progressText);

                var progressBar = new ProgressBar
                {
                    Height = 20,
                    Margin = new Thickness(0, 5, 0, 15),
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0
                };
                panel.Children.Add(progressBar);

                var cancelButton = new Button
                {
                    Content = "Cancel",
                    Padding = new Thickness(20, 5, 20, 5),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                panel.Children.Add(cancelButton);

                waitWin.Content = panel;
                // Show is non-modal, so this method carries on, and the await below leaves the UI
                // thread free to repaint progress and handle Cancel.
                waitWin.Show();

                // Setup cancellation
                var cts = new CancellationTokenSource();
                // Cancel only signals the token. Parallel.ForEach stops starting new combinations,
                // while those already running finish. Disabling the button ignores further clicks.
                cancelButton.Click += (s, e) =>
                {
                    progressText.Text = "Cancelling...";
                    cancelButton.IsEnabled = false;
                    cts.Cancel();
                };
                // The token is attached after the options are built but before the loop starts, so
                // the loop observes it.
                parallelOptions.CancellationToken = cts.Token;

                // Shared results collection
                var resultsBag = new ConcurrentBag<(Dictionary<string, double> params_, BacktestResult result, string error)>();

                // Progress tracking
                int totalCombos = combos.Count;
                // completedCombos and errorCount are shared by all worker threads and are changed
                // only through Interlocked.Increment.
                int completedCombos = 0;
                int errorCount = 0;

                // Execute optimization
                try
                {
                    // Task.Run moves the blocking Parallel.ForEach off the UI thread. If the token
                    // is already cancelled before the delegate starts, awaiting it throws
                    // OperationCanceledException, which the cancelled branch below handles.
                    await Task.Run(() =>
                    {
                        try
                        {
                            // Each combination builds its own inputs, strategy and engine. Workers
                            // therefore share only the definition, the bar list, the counters and
                            // the result bag. A failure in one combination is recorded with its
                            // message and does not stop the others.
                            Parallel.ForEach(combos, parallelOptions, (combo, loopState) =>
                            {
                                try
                                {
                                    // Create parameters for this combo
                                    var inputs = new Dictionary<string, object>();

                                    // Add default values first
                                    if (defaultValues != null)
                                    {
                                        // Defaults go in first so that the optimized values
                                        // written below override them for the same key. The
                                        // definition's own default is used, since the window's
                                        // double turns a Boolean or String default into 0.
                                        foreach (var kv in defaultValues)
                                            inputs[kv.Key] = strategyDef.Parameters.FirstOrDefault(p => p.Name == kv.Key)?.DefaultValue ?? kv.Value;
                                    }

                                    // Override with optimization values
                                    foreach (var kv in combo)
                                    {
                                        // Optimized values are converted to the parameter's
                                        // declared type. Names not found in the definition are
                                        // passed on as raw doubles.
                                        var param = strategyDef.Parameters.FirstOrDefault(p => p.Name == kv.Key);
                                        if (param != null)
                                        {
                                            // Integer uses Math.Round, which rounds halves to
                                            // even, so 2.5 becomes 2 and 3.5 becomes 4. Boolean is
                                            // true for any non-zero value, so a range from 0 to 1
                                            // with step 1 tests false and then true. String
                                            // receives the double's text, such as "14".
                                            object valueToAdd = param.Type switch
                                            {
                                                ParameterType.Integer => (int)Math.Round(kv.Value),
                                                ParameterType.Double => kv.Value,
                                                ParameterType.Boolean => kv.Value != 0,
                                                ParameterType.String => kv.Value.ToString(),
                                                _ => kv.Value
                                            };
                                            inputs[kv.Key] = valueToAdd;
                                        }
                                        else
                                        {
                                            inputs[kv.Key] = kv.Value;
                                        }
                                    }

                                    // Create and configure strategy
                                    var strategy = StrategyFactory.CreateStrategy(strategyDef, inputs);
                                    strategy.Symbol = symbol;
                                    // Quantity is fixed at one for every combination, as in
                                    // RunStrategy.
                                    strategy.Quantity = 1;

                                    // Apply saved filters if any
                                    var savedFilters = EntryFiltersDialog.GetSavedFilters(strategyDef.StrategyKey);
                                    // Filters are looked up again inside every combination, so
                                    // each run uses whatever is saved for this strategy key at the
                                    // moment it starts.
                                    if (savedFilters.HasValue)
                                    {
                                        strategy.LongFilters = savedFilters.Value.LongFilters;
                                        strategy.ShortFilters = savedFilters.Value.ShortFilters;
                                    }

                                    // Run backtest
                                    var engine = new BacktestEngine(strategy, data, false) { Verbose = false };
                                    // Verbose is off for optimization runs, whereas RunStrategy
                                    // turns it on.
                                    var result = engine.RunWithResult();

                                    resultsBag.Add((combo, result, null));
                                }
                                catch (Exception ex)
                                {
                                    // A failed combination is stored with a null result and the
                                    // exception text. It later appears as a zero-filled row, with
                                    // the message in the Error column.
                                    resultsBag.Add((combo, null, ex.Message));
                                    Interlocked.Increment(ref errorCount);
                                }

                                // Update progress
                                var current = Interlocked.Increment(ref completedCombos);
                                // The UI is refreshed on every tenth completion and on the last
                                // one, so 25 combinations update at 10, 20 and 25.
                                // Dispatcher.Invoke blocks the worker until the UI thread has
                                // applied the update.
                                if (current % 10 == 0 || current == totalCombos)
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        progressText.Text = $"Processing {current:N0} of {totalCombos:N0} combinations... " +
                                                          (errorCount > 0 ? $"({errorCount} errors)" : "");
                                        // For 25 of 200 combinations the bar shows 25 / 200 × 100
                                        // = 12.5.
                                        progressBar.Value = (double)current / totalCombos * 100;
                                    });
                                }
                            });
                        }
                        catch (OperationCanceledException)
                        {
                            // Normal cancellation
                        }
                    }, cts.Token);

                    // A cancellation raised inside the loop is caught within the task, so control
                    // still reaches this line, and the combinations finished so far go on to the
                    // results table. The one-second delay keeps the message visible before the
                    // window closes.
                    progressText.Text = "Optimization completed successfully!";
                    await Task.Delay(1000);
                }
                catch (OperationCanceledException)
                {
                    // Reached only when the task was cancelled before Parallel.ForEach began;
                    // cancellation during the loop is handled inside the task.
                    MessageBox.Show(owner, "Optimization was cancelled.", "Cancelled",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    waitWin.Close();
                    return;
                }
                catch (Exception ex)
                {
                    // Errors that escape the task end the run without showing any results;
                    // per-combination failures never get here.
                    MessageBox.Show(owner, $"Error during optimization: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    waitWin.Close();
                    return;
                }

                // The window is closed here on the normal path. The two catch branches above close
                // it themselves before returning.
                waitWin.Close();

                // Process results
                if (resultsBag.Count == 0)
                {
                    MessageBox.Show(owner, "No results were generated.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only successful runs go into the list handed to the results window, while the
                // table built below also lists failures.
                var results = resultsBag.Where(r => r.result != null)
                                       .Select(r => (r.params_, r.result))
                                       .ToList();

                // Create DataTable for results
                var dt = new DataTable();
                // Adds one double column per optimized parameter, named after its range key. These
                // names match the keys of every combination dictionary, which the rows below rely
                // on.
                foreach (var key in ranges.Keys)
                    dt.Columns.Add(key, typeof(double));

                // Add calculated columns
                dt.Columns.Add("TotalProfit", typeof(double));
                dt.Columns.Add("TotalTrades", typeof(int));
                dt.Columns.Add("ProfitFactor", typeof(double));
                dt.Columns.Add("MaxDrawdown", typeof(double));
                dt.Columns.Add("LongTrades", typeof(int));
                dt.Columns.Add("LongNetProfit", typeof(double));
                dt.Columns.Add("LongProfitFactor", typeof(double));
                dt.Columns.Add("ShortTrades", typeof(int));
                dt.Columns.Add("ShortNetProfit", typeof(double));
                dt.Columns.Add("ShortProfitFactor", typeof(double));

                // The Error column exists only when at least one combination failed, and writes to
                // it are guarded by the same count.
                if (errorCount > 0)
                {
                    dt.Columns.Add("Error", typeof(string));
                }

                // Add rows
                foreach (var (params_, r, error) in resultsBag.OrderByDescending(x => x.result?.TotalProfit ?? double.MinValue))
                {
                    // Rows are added in descending order of total profit. Failed runs sort as
                    // double.MinValue, so they come after every successful run, including losing
                    // ones.
                    var row = dt.NewRow();

                    // Add parameter values
                    foreach (var kv in params_)
                    {
                        row[kv.Key] = kv.Value;
                    }

                    if (r != null)
                    {
                        // Add result values
                        row["TotalProfit"] = r.TotalProfit;
                        row["TotalTrades"] = r.TotalTrades;
                        row["ProfitFactor"] = r.ProfitFactor;
                        row["MaxDrawdown"] = r.MaxDrawdown;
                        row["LongTrades"] = r.LongTrades;
                        row["LongNetProfit"] = r.LongProfit;
                        // The per-side profit factors are computed here from the result's trade
                        // list, not read from the result.
                        row["LongProfitFactor"] = CalculateLongProfitFactor(r);
                        row["ShortTrades"] = r.ShortTrades;
                        row["ShortNetProfit"] = r.ShortProfit;
                        row["ShortProfitFactor"] = CalculateShortProfitFactor(r);
                    }
                    else
                    {
                        // Default values for failed backtests
                        row["TotalProfit"] = 0;
                        row["TotalTrades"] = 0;
                        row["ProfitFactor"] = 0;
                        row["MaxDrawdown"] = 0;
                        row["LongTrades"] = 0;
                        row["LongNetProfit"] = 0;
                        row["LongProfitFactor"] = 0;
                        row["ShortTrades"] = 0;
                        row["ShortNetProfit"] = 0;
                        row["ShortProfitFactor"] = 0;
                    }

                    if (errorCount > 0 && !string.IsNullOrEmpty(error))
                    {
                        row["Error"] = error;
                    }

                    dt.Rows.Add(row);
                }


                // Show results window
                new OptimizationResultsWindow(dt, results, ranges, onParametersTransfer)
                {
                    // The dialog receives the full table, the successful results, the ranges and
                    // the caller's callback, and this method returns only after the dialog closes.
                    // The title counts every combination, failed ones included.
                    Owner = owner,
                    Title = $"Optimization Results - {symbol} ({totalCombos} combinations)"
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Catches anything outside the guarded sections, such as a negative range count or
                // a failure while building the table or the results window, and shows the stack
                // trace to the user.
                MessageBox.Show(owner, $"Critical error: {ex.Message}\n\n{ex.StackTrace}",
                    "Critical Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs one backtest on the UI thread and returns its result with the effective parameters
        /// attached. When setup fails in a way it detects, it returns a new BacktestResult that
        /// carries only the copy of the inputs. If an exception is thrown before the engine
        /// returns, the method returns null.
        /// </summary>
        public static BacktestResult? RunStrategy(
            Window owner,
            string symbol,
            string source,
            StrategyDefinition strategyDefinition,
            Dictionary<string, object> userInputs,
            List<MarketData>? preloadedBars = null)
        {
            // 1) Load data
            // Load instrument data
            List<MarketData> data;
            // Starts empty so that a result obtained before a later exception still ends with a
            // list rather than null.
            var spotTrades = new List<Trade>(); // Always spot trades now

            // Preserve original parameters for result matching
            Dictionary<string, object> originalParameters = new Dictionary<string, object>(userInputs);

            // Declare result at wider scope so it can be accessed later
            BacktestResult result = null;

            try
            {
                // Create strategy
                var strategy = StrategyFactory.CreateStrategy(strategyDefinition, userInputs);

                // A null strategy ends the run with a result that holds only the copied inputs,
                // the same shape as the data-loading failures below.
                if (strategy == null)
                {
                    MessageBox.Show(owner, "Failed to create strategy instance.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return new BacktestResult { Parameters = originalParameters };
                }

                strategy.Symbol = symbol;
                // Use the provided userInputs, not just empty strategy parameters

                // Always use quantity 1 since no lot sizes in spot market
                strategy.Quantity = 1;

                // Apply saved filters if any
                var savedFilters = EntryFiltersDialog.GetSavedFilters(strategyDefinition.StrategyKey);
                if (savedFilters.HasValue)
                {
                    strategy.LongFilters = savedFilters.Value.LongFilters;
                    strategy.ShortFilters = savedFilters.Value.ShortFilters;
                }

                // Use preloaded data if available, otherwise load from file
                if (preloadedBars != null && preloadedBars.Count > 0)
                {
                    data = preloadedBars;
                    if (data.Count > 1)
                    {
                        var timeDiff = (data[1].DateTime - data[0].DateTime).TotalMinutes;
                    }
                }
                else
                {
                    // Get just the file path
                    // Clean approach using centralized DataPathHelper:
                    string filePath = DataPathHelper.GetFilePathForSymbol(symbol, source);

                    if (!WebEODDataConverter.IsWebEODPath(filePath) && !Web30mDataConverter.IsWeb30mPath(filePath) && !Web5mDataConverter.IsWeb5mPath(filePath) && !File.Exists(filePath))
                    {
                        MessageBox.Show(owner, $"Data file not found for {symbol} in {source}.",
                                "Missing File", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return new BacktestResult { Parameters = originalParameters };
                    }

                    data = MarketDataLoader.ReadMarketData(filePath);
                    if (data == null || data.Count == 0)
                    {
                        MessageBox.Show(owner, "No data loaded.", "Error",
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                        return new BacktestResult { Parameters = originalParameters };
                    }
                }

                // 3) Run a backtest
                var engine = new BacktestEngine(strategy, data, false) { Verbose = true };
                // Runs the engine and then copies its trades into new Trade records. EntryIndex
                // and ExitIndex come from an exact DateTime match against the bar list and are -1
                // when no bar matches, or, for ExitIndex, when the trade has no exit time. Each
                // lookup scans the list, so the cost grows with trades times bars.
                result = engine.RunWithResult();

                // Convert strategy trades to spot trades (no lot conversion)
                var convertedTrades = result.SpotTrades?.Select(bt => new Trade
                {
                    Symbol = symbol,
                    EntryTime = bt.EntryTime,
                    EntryPrice = bt.EntryPrice,
                    ExitTime = bt.ExitTime,
                    ExitPrice = bt.ExitPrice,
                    PositionType = bt.PositionType,
                    EntryIndex = data.FindIndex(d => d.DateTime == bt.EntryTime),
                    ExitIndex = bt.ExitTime.HasValue ? data.FindIndex(d => d.DateTime == bt.ExitTime.Value) : -1,
                    EntryReason = bt.EntryReason,
                    ExitReason = bt.ExitReason,
                    Quantity = bt.Quantity,
                    StopLoss = bt.StopLoss,
                    TakeProfit = bt.TakeProfit,
                    IsReversal = bt.IsReversal,
                    IsStopLoss = bt.IsStopLoss,
                    HoldingBars = bt.HoldingBars,
                    EntryRSI = bt.EntryRSI,
                    EntryThreshold = bt.EntryThreshold,
                    EntryRSIPeriod = bt.EntryRSIPeriod
                }).ToList();

                // Handle null result and ensure trades is not null
                spotTrades = convertedTrades ?? new List<Trade>();

                // 4) Gather strategy parameters for optimization replay
                if (strategy != null)
                {
                    // For each definition parameter this reads back the public property of that
                    // name, or failing that the public field, so the stored parameters hold the
                    // values the instance actually has and override the copied inputs. A null
                    // value keeps the input value. A member that throws on reading, or a name that
                    // is ambiguous, is skipped by the empty catch.
                    var loggingStrategy = strategy;
                    foreach (var param in strategyDefinition.Parameters)
                    {
                        try
                        {
                            // Try to get property value if it exists
                            var prop = loggingStrategy.GetType().GetProperty(param.Name);
                            if (prop != null)
                            {
                                var value = prop.GetValue(loggingStrategy);
                                if (value != null)
                                    originalParameters[param.Name] = value;
                            }
                            else
                            {
                                // Try to get field value
                                var fld = loggingStrategy.GetType().GetField(param.Name);
                                if (fld != null)
                                {
                                    var value = fld.GetValue(loggingStrategy);
                                    if (value != null)
                                        originalParameters[param.Name] = value;
                                }
                            }
                        }
                        catch { /* If we can't read a parameter, just skip it */ }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the method still falls through. If the engine had already
                // produced a result, that result is returned with the parameters and the trade
                // list attached; otherwise null is returned.
                MessageBox.Show(owner, $"Error running backtest: {ex.Message}", "Backtest Error",
                   MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // 5) Attach original parameters to result for later passing back to the UI
            if (result != null)
            {
                // Make sure the StrategyKey is always included for proper replay
                if (!originalParameters.ContainsKey("StrategyKey"))
                    originalParameters["StrategyKey"] = strategyDefinition.StrategyKey;

                // Replacing SpotTrades means callers see the converted Trade records carrying the
                // symbol and bar indices.
                result.Parameters = originalParameters;
                result.SpotTrades = spotTrades;

            }

            // 6) Return the backtest results (now always SpotTrades)
            return result;
        }



        /// <summary>
        /// Calculate Profit Factor for long trades only
        /// </summary>
        private static double CalculateLongProfitFactor(BacktestResult result)
        {
            // Profit factor is gross profit over the absolute gross loss of long trades. A trade
            // with a null ProfitLoss fails both comparisons and is ignored. Example: wins of 300
            // and 100 against a loss of -200 give 400 / 200 = 2.0. With no losing trades the
            // result is positive infinity if anything was won and 0 otherwise, and with no long
            // trades it is 0.
            var longTrades = result.SpotTrades.Where(t => t.PositionType == PositionType.Long).ToList();
            if (!longTrades.Any()) return 0.0;

            var grossProfit = longTrades.Where(t => t.ProfitLoss > 0).Sum(t => t.ProfitLoss ?? 0);
            var grossLoss = Math.Abs(longTrades.Where(t => t.ProfitLoss < 0).Sum(t => t.ProfitLoss ?? 0));

            if (grossLoss != 0)
            {
                return grossProfit / grossLoss;
            }
            else
            {
                return grossProfit > 0 ? double.PositiveInfinity : 0.0;
            }
        }

        /// <summary>
        /// Calculate Profit Factor for short trades only
        /// </summary>
        private static double CalculateShortProfitFactor(BacktestResult result)
        {
            // Same calculation over short trades. Wins of 150 against losses of -50 and -100 give
            // 150 / 150 = 1.0, and a single winning short with no losses gives positive infinity.
            var shortTrades = result.SpotTrades.Where(t => t.PositionType == PositionType.Short).ToList();
            if (!shortTrades.Any()) return 0.0;

            var grossProfit = shortTrades.Where(t => t.ProfitLoss > 0).Sum(t => t.ProfitLoss ?? 0);
            var grossLoss = Math.Abs(shortTrades.Where(t => t.ProfitLoss < 0).Sum(t => t.ProfitLoss ?? 0));

            if (grossLoss != 0)
            {
                return grossProfit / grossLoss;
            }
            else
            {
                return grossProfit > 0 ? double.PositiveInfinity : 0.0;
            }
        }

        /// <summary>
        /// Determine if a result is "actionable" - profitable and robust
        /// </summary>
        private static string GetRobustnessCategory(RobustnessAnalyzer.RobustnessResult robustnessResult)
        {
            // Use the existing IsActionable property and add some additional criteria
            if (robustnessResult.IsActionable)
                return "Actionable";

            // Results the analyzer already marks actionable are taken first. Otherwise a score of
            // at least 50 together with a positive total profit counts as Promising. A score of 60
            // with a profit of exactly 0 falls to Poor, as does any non-actionable result scoring
            // below 50.
            if (robustnessResult.RobustnessScore >= 50 && robustnessResult.BacktestResult.TotalProfit > 0)
                return "Promising";

            return "Poor";
        }
    }
}
