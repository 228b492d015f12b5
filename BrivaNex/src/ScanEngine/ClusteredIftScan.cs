using BrivaNex.Analysis;
using BrivaNex.Analysis.Models;
using BrivaNex.Models;
using System.Data;

namespace BrivaNex.ScanEngine
{
    /// <summary>
    /// Clustered IFT Scanner that uses technical characteristics to apply appropriate
    /// oscillator parameters before highlighting signals.
    /// </summary>
    public class ClusteredIftScan : IScan
    {
        private readonly ClusterAnalyzer _clusterAnalyzer;
        private readonly TechnicalClusterManager _techClusterManager;
        private readonly Dictionary<string, SymbolCluster> _sessionClusters;
        private readonly double _buyThreshold;
        private readonly double _sellThreshold;
        private readonly bool _showAllSymbols;

        // Static collection for universal clustering across all symbols
        private static readonly Dictionary<string, List<MarketData>> _allSymbols = new();
        /// <summary>
        /// One lock guards all the static state below, which every instance of this class and its
        /// subclasses shares, so all clustered scans fill one collection and one cluster cache.
        /// </summary>
        private static readonly object _lockObject = new();
        /// <summary>
        /// Set by the background clustering task when it finishes, including when it fails. Run and
        /// IsScanComplete read it to leave the placeholder phases.
        /// </summary>
        private static bool _universalClusteringCompleted = false;
        /// <summary>
        /// Set on the first call that meets a transition condition, so clustering is started once
        /// per reset.
        /// </summary>
        private static bool _collectionPhaseComplete = false;  // Track collection phase
        private static DateTime _lastSymbolTime = DateTime.Now;
        /// <summary>
        /// MinValue means no symbol has arrived since the last reset. The first collected symbol
        /// starts the timeout clock.
        /// </summary>
        private static DateTime _collectionStartTime = DateTime.MinValue;
        private static readonly Dictionary<string, SymbolCluster> _universalClusters = new();
        /// <summary>
        /// Zero means no count was given. Collection then waits for 223 symbols, or for the 8
        /// second fallback.
        /// </summary>
        private static int _expectedSymbolCount = 0; // Set by SetSymbolCount

        /// <summary>
        /// Constructing any instance clears the shared state and resets the expected count to zero,
        /// so call SetSymbolCount after construction.
        /// </summary>
        public ClusteredIftScan(double buyThreshold = -0.5, double sellThreshold = 0.5, bool showAllSymbols = false)
        {
            _clusterAnalyzer = new ClusterAnalyzer();
            _techClusterManager = new TechnicalClusterManager();
            _sessionClusters = new Dictionary<string, SymbolCluster>();
            _buyThreshold = buyThreshold;
            _sellThreshold = sellThreshold;
            _showAllSymbols = showAllSymbols;

            // Reset static cache on construction
            ResetUniversalClustering();
        }

        /// <summary>
        /// Pre-set the total symbol count for deterministic clustering
        /// </summary>
        public void SetSymbolCount(int count)
        {
            lock (_lockObject)
            {
                // Static, so it applies to every instance. Zero restores the default trigger of
                // 223 symbols.
                _expectedSymbolCount = count;
            }
        }

        public virtual string Name => _showAllSymbols ? "IFT Clustered Analysis (All)" : "IFT Clustered Signals";

        public List<string> OutputColumns => new List<string>
        {
            "Symbol", "Cluster", "OscType", "Length", "Smooth",
            "CurrentIFT", "Signal", "Price", "Volume", "Volatility", "Confidence"
        };

        /// <summary>
        /// Only reported to callers. Run does not check the bar count itself.
        /// </summary>
        public int BarsRequired => 100; // Need sufficient data for clustering analysis

        /// <summary>
        /// Check if universal clustering is complete and all symbols have been processed
        /// </summary>
        public static bool IsScanComplete()
        {
            lock (_lockObject)
            {
                return _universalClusteringCompleted;
            }
        }

        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            // The 11 data columns come first, then 11 matching "_Background" string columns that
            // hold colour names, 22 columns in all.
            var table = new DataTable();

            // Create columns for data
            foreach (var col in OutputColumns)
            {
                // No type is given, so these columns are strings and the numbers written below are
                // stored as text.
                table.Columns.Add(col);
            }

            // Create corresponding background columns
            foreach (var col in OutputColumns)
            {
                table.Columns.Add(col + "_Background", typeof(string));
            }

            try
            {
                // First, collect this symbol's data
                bool isCollecting = CollectSymbolForUniversalClustering(symbol, marketData);

                if (isCollecting)
                {
                    // Still collecting phase - return a placeholder row so the scan continues
                    var row = table.NewRow();
                    row["Symbol"] = symbol;
                    row["Cluster"] = "Collecting...";
                    row["OscType"] = "Pending";
                    row["Length"] = 0;
                    row["Smooth"] = 0;
                    row["CurrentIFT"] = 0.0;
                    row["Signal"] = "Collecting";
                    // LastOrDefault covers an empty list: price and volume then fall back to 0.
                    row["Price"] = marketData.LastOrDefault()?.Close ?? 0;
                    row["Volume"] = marketData.LastOrDefault()?.Volume ?? 0;
                    row["Volatility"] = 0.0;
                    row["Confidence"] = 0.0;

                    // Set background colors
                    foreach (var col in OutputColumns)
                    {
                        row[col + "_Background"] = "LightYellow";
                    }

                    table.Rows.Add(row);
                    return table;
                }

                // Clustering phase - show "in progress" message but keep scan running
                if (!_universalClusteringCompleted)
                {
                    var row = table.NewRow();
                    row["Symbol"] = symbol;
                    row["Cluster"] = "Clustering...";
                    row["OscType"] = "Processing";
                    row["Length"] = 0;
                    row["Smooth"] = 0;
                    row["CurrentIFT"] = 0.0;
                    row["Signal"] = "Clustering";
                    row["Price"] = marketData.LastOrDefault()?.Close ?? 0;
                    row["Volume"] = marketData.LastOrDefault()?.Volume ?? 0;
                    row["Volatility"] = 0.0;
                    row["Confidence"] = 0.0;

                    // Set background colors
                    foreach (var col in OutputColumns)
                    {
                        row[col + "_Background"] = "LightBlue";
                    }

                    table.Rows.Add(row);
                    return table;
                }

                // Final phase - get cluster and parameters, then analyze this symbol
                var cluster = GetUniversalCluster(symbol);
                // Parameters depend only on the cluster type, so every symbol in one cluster gets
                // the same oscillator settings.
                var primaryParams = GetParametersForSymbol(symbol, cluster);

                // Classify technical patterns for context
                var techProfile = _clusterAnalyzer.CreateTechnicalProfile(symbol, marketData);

                // Calculate IFT with cluster-specific parameters
                var closePrices = marketData.Select(m => m.Close).ToList();
                // Only closing prices feed the oscillator. Type, length and smoothing come from
                // the cluster, not from this symbol.
                var iftResult = IndicatorCalculator.CalculateIFTOscillator(
                    closePrices,
                    primaryParams.OscillatorType,
                    primaryParams.Length,
                    primaryParams.Smooth);

                // A missing or empty "IFT" series returns the table with columns but no rows, so
                // the symbol drops out of the results.
                if (!iftResult.TryGetValue("IFT", out var iftValues) || !iftValues.Any())
                {
                    return table;
                }

                var currentIft = iftValues.LastOrDefault();
                // A NaN last value also drops the symbol from the results.
                if (double.IsNaN(currentIft))
                {
                    return table;
                }

                // Determine signal with cluster awareness
                var signal = DetermineSignal(iftValues, currentIft, techProfile.IsDowntrend);

                // Only add row if showing all symbols or has interesting signal
                if (!_showAllSymbols && signal == "Hold")
                {
                    // With showAllSymbols off, only Hold is skipped. "Downtrend" counts as a
                    // signal and is kept.
                    return table; // Skip this symbol
                }

                // Add row with cluster data
                var resultRow = table.NewRow();
                resultRow["Symbol"] = symbol;
                resultRow["Cluster"] = cluster.ClusterType.ToString();
                resultRow["OscType"] = GetOscillatorName(primaryParams.OscillatorType);
                resultRow["Length"] = primaryParams.Length;
                resultRow["Smooth"] = primaryParams.Smooth;
                resultRow["CurrentIFT"] = Math.Round(currentIft, 4);
                resultRow["Signal"] = signal;
                resultRow["Price"] = Math.Round(marketData.Last().Close, 2);
                resultRow["Volume"] = marketData.Last().Volume;
                resultRow["Volatility"] = Math.Round(cluster.Volatility, 2);
                resultRow["Confidence"] = Math.Round(cluster.ConfidenceScore, 2);

                // Set background colors with cluster awareness
                SetRowBackgroundColors(resultRow, signal, cluster.ClusterType, currentIft);
                table.Rows.Add(resultRow);
            }
            catch (Exception)
            {
                // Silently handle errors
            }

            // An exception anywhere above returns the full column layout with no rows, because the
            // only rows are added just before each return. The symbol silently drops out.
            return table;
        }

        /// <summary>
        /// A downtrend overrides everything, then crossings back through a threshold are tested
        /// before plain levels. With -0.5/0.5: previous -0.6 and current -0.5 give "Buy"; previous
        /// -0.4 and current -0.6 give "Strong Buy"; previous 0.8 and current 0.7 give "Strong
        /// Sell".
        /// </summary>
        private string DetermineSignal(List<double> iftValues, double currentIft, bool isDowntrend)
        {
            // Apply downtrend filter - don't generate buy signals in downtrend
            if (isDowntrend)
            {
                // Returned before any IFT test, so a downtrend symbol never gets Buy or Sell from
                // this method.
                return "Downtrend";
            }

            // Standard IFT signal logic
            if (iftValues.Count < 2) return "Hold";

            // The second-to-last value is the previous bar. A single value already returned Hold
            // above, even when it lies beyond a threshold.
            var prevIft = iftValues[iftValues.Count - 2];

            if (prevIft < _buyThreshold && currentIft >= _buyThreshold)
                return "Buy";
            if (prevIft > _sellThreshold && currentIft <= _sellThreshold)
                return "Sell";
            if (currentIft < _buyThreshold)
                return "Strong Buy";
            if (currentIft > _sellThreshold)
                return "Strong Sell";

            return "Hold";
        }

        private string GetOscillatorName(int oscType)
        {
            // Codes 1 to 4 have names; any other code shows "Unknown".
            return oscType switch
            {
                1 => "RSI",
                2 => "Stoch",
                3 => "ROC",
                4 => "MACD",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Only Signal, Cluster and CurrentIFT get a colour from the values. Every other background
        /// is filled with "Transparent" at the end.
        /// </summary>
        private void SetRowBackgroundColors(DataRow row, string signal, ClusterType clusterType, double currentIft)
        {
            // Signal background color
            string signalBg = signal switch
            {
                "Buy" => "LightGreen",
                "Strong Buy" => "Green",
                "Sell" => "LightCoral",
                "Strong Sell" => "Red",
                "Downtrend" => "DarkOrange",
                _ => "Transparent"
            };
            row["Signal_Background"] = signalBg;

            // Cluster background color
            string clusterBg = clusterType switch
            {
                ClusterType.HighVolatility => "LightYellow",
                ClusterType.LowVolatility => "LightBlue",
                ClusterType.Financial => "LightGreen",
                ClusterType.Technology => "LightCyan",
                ClusterType.LargeCap => "LightGray",
                ClusterType.SmallCap => "Pink",
                _ => "Transparent"
            };
            row["Cluster_Background"] = clusterBg;

            // IFT value background color
            string iftBg = currentIft < -0.5 ? "LightGreen" :
                          currentIft > 0.5 ? "LightCoral" : "Transparent";
            // These bands are fixed at ±0.5 whatever thresholds this instance uses.
            row["CurrentIFT_Background"] = iftBg;

            // Set other columns to transparent by default
            foreach (var col in OutputColumns)
            {
                // Background columns have no default value, so any cell not set above is DBNull.
                if (row[col + "_Background"] == DBNull.Value)
                    row[col + "_Background"] = "Transparent";
            }
        }

        /// <summary>
        /// Collect symbol data for universal clustering. Returns true if still collecting.
        /// </summary>
        private bool CollectSymbolForUniversalClustering(string symbol, List<MarketData> marketData)
        {
            // The checks and the transition run under the shared lock, so only one caller can
            // start the clustering task.
            lock (_lockObject)
            {
                // Initialize collection start time
                if (_collectionStartTime == DateTime.MinValue)
                {
                    // The timeout counts from the first symbol seen after a reset, not from
                    // construction.
                    _collectionStartTime = DateTime.Now;
                }

                // Collect this symbol if we haven't seen it
                if (!_allSymbols.ContainsKey(symbol))
                {
                    // The first data stored for a symbol is kept. A later pass over the same
                    // symbol does not replace its bars.
                    _allSymbols[symbol] = marketData;
                    _lastSymbolTime = DateTime.Now;
                }

                // Check if we should transition from collection to clustering
                if (!_collectionPhaseComplete)
                {
                    var elapsedTime = DateTime.Now - _collectionStartTime;
                    // Example: with an expected count of 200, the 200th distinct symbol triggers
                    // clustering. With no count set, the 223rd does. Otherwise, once 8 seconds
                    // have passed, the next call does, however few symbols are collected. The
                    // timeout is only checked when a call arrives.
                    bool shouldTransition = false;

                    // Determine when to transition to clustering phase
                    if (_expectedSymbolCount > 0 && _allSymbols.Count >= _expectedSymbolCount)
                    {
                        // We have all expected symbols
                        shouldTransition = true;
                    }
                    else if (_expectedSymbolCount == 0 && _allSymbols.Count >= 223)
                    {
                        // Default case - assume 223 symbols (known universe size)
                        shouldTransition = true;
                    }
                    else if (elapsedTime.TotalSeconds >= 8)
                    {
                        // Timeout-based transition as fallback
                        shouldTransition = true;
                    }

                    if (shouldTransition)
                    {
                        // Set before the task starts, still under the lock, so later calls skip
                        // this block.
                        _collectionPhaseComplete = true;
                        // Start clustering in background
                        Task.Run(() =>
                        {
                            try
                            {
                                // Runs on a thread-pool task. Callers keep getting placeholder
                                // rows until it sets the completed flag.
                                PerformTrueUniversalClustering();
                            }
                            catch (Exception)
                            {
                                // Silently handle clustering errors
                            }
                        });

                        // The symbol that triggered clustering is still reported as collecting.
                        return true; // Transitioning to clustering phase
                    }
                }

                // After the transition this stays true until the background task finishes, so
                // every symbol gets a placeholder meanwhile.
                return !_universalClusteringCompleted; // Still collecting if we haven't finished clustering
            }
        }

        /// <summary>
        /// Perform universal clustering once we have ALL symbols, then assign final clusters
        /// </summary>
        private void PerformTrueUniversalClustering()
        {
            int actualCount = _allSymbols.Count;

            try
            {
                var symbolList = _allSymbols.Keys.ToList();

                // Clear existing cache for fresh clustering
                _techClusterManager.ClearCache();

                // Calculate optimal cluster count based on symbol universe
                int targetClusters = CalculateOptimalClusterCount(actualCount);

                // Perform clustering with optimal cluster count
                _techClusterManager.DiscoverClusters(symbolList, sym => _allSymbols[sym], targetClusters);

                // Assign every symbol to its correct cluster and POPULATE STATIC CACHE
                int assignedCount = 0;
                foreach (var symbol in symbolList)
                {
                    try
                    {
                        // Cache keys are upper-cased so lookups ignore case. A symbol whose
                        // classification throws is left out and later falls back to direct
                        // classification.
                        var cluster = _clusterAnalyzer.ClassifySymbol(symbol, _allSymbols[symbol]);

                        // Store in static universal clusters cache for true universal lookup
                        _universalClusters[symbol.ToUpper()] = cluster;

                        assignedCount++;
                    }
                    catch (Exception)
                    {
                        // Silently handle individual symbol classification errors
                    }
                }

                // Set after the cache loop, so a completed flag means every symbol that could be
                // classified is in the cache.
                _universalClusteringCompleted = true;
            }
            catch (Exception)
            {
                // Also set on failure, so waiting scans move on to per-symbol classification
                // instead of being polled forever.
                _universalClusteringCompleted = true; // Mark as done even if failed
            }
        }

        /// <summary>
        /// Get cluster assignment from universal cache or classify if needed
        /// </summary>
        private SymbolCluster GetUniversalCluster(string symbol)
        {
            // First try static universal clusters cache (PRIMARY SOURCE)
            if (_universalClusters.TryGetValue(symbol.ToUpper(), out var cached))
            {
                // Example: "abc" finds the entry stored under "ABC".
                return cached;
            }

            // Try to classify with any available data
            if (_allSymbols.TryGetValue(symbol, out var marketData))
            {
                try
                {
                    // The collected data is keyed by the exact symbol, unlike the upper-cased
                    // cache.
                    return _clusterAnalyzer.ClassifySymbol(symbol, marketData);
                }
                catch (Exception)
                {
                    // Continue to default
                }
            }

            // Last resort default classification
            return new SymbolCluster
            {
                Symbol = symbol,
                ClusterType = ClusterType.Default,
                ConfidenceScore = 0.3,
                Volatility = 2.5
            };
        }

        /// <summary>
        /// Calculate optimal number of clusters based on symbol universe size
        /// </summary>
        private int CalculateOptimalClusterCount(int symbolCount)
        {
            // Example: 49 symbols give 5 clusters, 223 give 8, and 225 give 10.
            return symbolCount switch
            {
                >= 1000 => 15,  // Very large universe - more clusters
                >= 500 => 12,   // Large universe
                >= 225 => 10,   // Medium-large universe
                >= 100 => 8,    // Medium universe
                >= 50 => 6,     // Small universe
                _ => 5          // Very small universe
            };
        }

        /// <summary>
        /// Get primary parameter set for symbol based on its cluster assignment
        /// </summary>
        private IftParameterSet GetParametersForSymbol(string symbol, SymbolCluster cluster)
        {
            // Use universal parameter set for clustered strategy
            var parameterSet = IftParameterClusters.GetPrimaryParameterForCluster(cluster.ClusterType);

            // CLUSTER-DRIVEN STRATEGY: No per-symbol optimization
            // Parameters are purely determined by cluster type for consistency

            return parameterSet;
        }

        /// <summary>
        /// Pre-set expected symbol count for immediate universal classification
        /// </summary>
        public static void SetExpectedSymbolCount(int count)
        {
            // Writes the same static count as SetSymbolCount.
            lock (_lockObject)
            {
                _expectedSymbolCount = count;
            }
        }

        /// <summary>
        /// Reset universal clustering state for new scan session
        /// </summary>
        private static void ResetUniversalClustering()
        {
            lock (_lockObject)
            {
                // Clears data shared by every instance, including any clustered scan that is still
                // running.
                _allSymbols.Clear();
                _universalClusters.Clear();
                _universalClusteringCompleted = false;
                _collectionPhaseComplete = false; // Reset collection phase
                _lastSymbolTime = DateTime.Now;
                _collectionStartTime = DateTime.MinValue; // Reset collection start time
                // Zero restores the 223 symbol default trigger.
                _expectedSymbolCount = 0; // Reset expected count for new scan
            }
        }
    }

    /// <summary>
    /// Specialized scan for active trading signals only
    /// </summary>
    public class ClusteredIftSignalScan : ClusteredIftScan
    {
        public ClusteredIftSignalScan() : base(-0.5, 0.5, showAllSymbols: false) { }
    }

    /// <summary>
    /// Comprehensive analysis scan showing all symbols and their cluster assignments
    /// </summary>
    public class ClusteredIftAnalysisScan : ClusteredIftScan
    {
        public ClusteredIftAnalysisScan() : base(-0.5, 0.5, showAllSymbols: true) { }
    }

    /// <summary>
    /// Aggressive scan with stricter thresholds for overbought/oversold detection
    /// </summary>
    public class ClusteredIftOversoldScan : ClusteredIftScan
    {
        /// <summary>
        /// A steady IFT of -0.6 is Hold here but Strong Buy in the ±0.5 scans.
        /// </summary>
        public ClusteredIftOversoldScan() : base(buyThreshold: -0.7, sellThreshold: 0.7, showAllSymbols: false) { }

        public override string Name => "IFT Clustered Oversold";
    }

    /// <summary>
    /// Sensitive scan with wider thresholds for early signal detection
    /// </summary>
    public class ClusteredIftOverboughtScan : ClusteredIftScan
    {
        /// <summary>
        /// A steady IFT of -0.4 is Strong Buy here but Hold in the ±0.5 scans.
        /// </summary>
        public ClusteredIftOverboughtScan() : base(buyThreshold: -0.3, sellThreshold: 0.3, showAllSymbols: false) { }

        public override string Name => "IFT Clustered Overbought";
    }
}
