/*
 * Keeps a map of symbol classifications keyed by upper-cased symbol and a second map that groups
 * the same entries by cluster type. The constructor loads the map from a JSON cache in a progdata
 * folder under the application base directory. Each classify or remove call writes to the map,
 * then rebuilds the groups and saves the whole map back to that file. Lookups of unknown symbols
 * return a default classification that is never stored. Scanning fetches data for each symbol,
 * uses the primary IFT parameters of its cluster, runs caller-supplied logic, and records the
 * current oscillator value for each hit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.Analysis.Models;
using BrivaNex.Models;
using Newtonsoft.Json;

namespace BrivaNex.Analysis
{
    /// <summary>
    /// Manages symbol clustering and provides IFT parameter recommendations
    /// </summary>
    public class SymbolClusterManager
    {
        /// <summary>
        /// Supplies the classifications written by ClassifySymbols and ClassifySymbol.
        /// </summary>
        private readonly ClusterAnalyzer _analyzer;
        /// <summary>
        /// Used only by GetIftParametersForSymbol, which ignores the cluster map.
        /// </summary>
        private readonly TechnicalClusterManager _techManager;
        /// <summary>
        /// Every write in this class upper-cases the key, so lookups are case-insensitive as long
        /// as callers go through these methods; cached keys are copied exactly as stored in the
        /// file.
        /// </summary>
        private readonly Dictionary<string, SymbolCluster> _symbolClusters;
        /// <summary>
        /// Derived entirely from _symbolClusters by UpdateClusterGroups and holds the same
        /// SymbolCluster instances; any change to _symbolClusters must be followed by a rebuild, or
        /// group lookups and statistics go stale.
        /// </summary>
        private readonly Dictionary<ClusterType, List<SymbolCluster>> _clusterGroups;
        /// <summary>
        /// Resolves to something like &lt;base&gt;/progdata/symbol_clusters.json.
        /// </summary>
        private readonly string _cacheFilePath;

        public SymbolClusterManager()
        {
            _analyzer = new ClusterAnalyzer();
            _techManager = new TechnicalClusterManager();
            _symbolClusters = new Dictionary<string, SymbolCluster>();
            _clusterGroups = new Dictionary<ClusterType, List<SymbolCluster>>();
            _cacheFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", "symbol_clusters.json");
            
            // Runs last so both dictionaries exist before cached entries and groups are filled in.
            LoadCachedClusters();
        }

        /// <summary>
        /// Gets the cluster for a specific symbol
        /// </summary>
        public SymbolCluster GetClusterForSymbol(string symbol)
        {
            // The symbol is upper-cased for the lookup, so a null symbol throws here. A miss
            // builds a fresh Default cluster with confidence 0.3 and volatility 2.5, stamped with
            // the current time; it is not added to the map, so repeated misses return different
            // instances.
            if (_symbolClusters.TryGetValue(symbol.ToUpper(), out var cluster))
            {
                return cluster;
            }

            // Return default cluster if symbol not found
            return new SymbolCluster
            {
                Symbol = symbol,
                ClusterType = ClusterType.Default,
                ClassificationDate = DateTime.Now,
                ConfidenceScore = 0.3,
                Volatility = 2.5,
                Sector = "Unknown"
            };
        }

        /// <summary>
        /// Gets the optimal IFT parameters for a symbol based on its cluster
        /// </summary>
        public List<IftParameterSet> GetIftParametersForSymbol(string symbol)
        {
            // Takes the technical manager's choice and wraps it in a one-element list, without
            // consulting the symbol's stored cluster.
            var technicalParams = _techManager.GetOptimalParametersForSymbol(symbol);
            
            // Return the technically optimal parameter set
            return new List<IftParameterSet> { technicalParams };
        }

        /// <summary>
        /// Gets the primary IFT parameter for a symbol
        /// </summary>
        public IftParameterSet GetPrimaryIftParameterForSymbol(string symbol)
        {
            // An unknown symbol falls back to ClusterType.Default, so it gets the Default
            // cluster's primary parameter.
            var cluster = GetClusterForSymbol(symbol);
            return IftParameterClusters.GetPrimaryParameterForCluster(cluster.ClusterType);
        }

        /// <summary>
        /// Classifies all symbols and updates clusters
        /// </summary>
        public void ClassifySymbols(List<string> symbols, Func<string, List<MarketData>> dataProvider)
        {
            // Use multi-factor clustering
            var classifications = _analyzer.ClassifySymbols(symbols, dataProvider);
            
            // Update local cache
            foreach (var classification in classifications)
            {
                // Overwrites existing entries; symbols the analyzer did not return keep their old
                // classification.
                _symbolClusters[classification.Symbol.ToUpper()] = classification;
            }

            // Update cluster groups
            UpdateClusterGroups();

            // Save to cache
            SaveClusters();
        }

        /// <summary>
        /// Classifies a single symbol
        /// </summary>
        public void ClassifySymbol(string symbol, List<MarketData> marketData)
        {
            // Replaces any earlier classification for this symbol; the groups rebuild and the full
            // save that follow run even for one symbol.
            var cluster = _analyzer.ClassifySymbol(symbol, marketData);
            _symbolClusters[symbol.ToUpper()] = cluster;

            // Update cluster groups
            UpdateClusterGroups();

            // Save to cache
            SaveClusters();
        }

        /// <summary>
        /// Gets all symbols in a specific cluster
        /// </summary>
        public List<SymbolCluster> GetSymbolsInCluster(ClusterType clusterType)
        {
            // A cluster type with no symbols has no key at all, because UpdateClusterGroups only
            // creates lists for types that occur.
            if (_clusterGroups.TryGetValue(clusterType, out var symbols))
            {
                // Returns a copy so callers cannot add to or remove from the internal group list;
                // the elements themselves are shared.
                return symbols.ToList();
            }
            return new List<SymbolCluster>();
        }

        /// <summary>
        /// Gets all clusters and their symbols
        /// </summary>
        public Dictionary<ClusterType, List<SymbolCluster>> GetAllClusters()
        {
            // Shallow copy: the dictionary is new but its lists are the internal ones, so changing
            // them alters _clusterGroups until the next rebuild.
            return new Dictionary<ClusterType, List<SymbolCluster>>(_clusterGroups);
        }

        /// <summary>
        /// Gets statistics for each cluster
        /// </summary>
        public ClusterStatistics GetClusterStatistics(ClusterType clusterType)
        {
            var symbols = GetSymbolsInCluster(clusterType);
            
            // Needed because Average throws on an empty sequence; in this case the averages and
            // TopSymbols keep their default values.
            if (!symbols.Any())
            {
                return new ClusterStatistics
                {
                    ClusterType = clusterType,
                    SymbolCount = 0,
                    LastUpdated = DateTime.Now
                };
            }

            // Market cap averages only positive values; caps of 100, 0 and 300 average to 200, not
            // 133. TopSymbols holds at most ten names, ordered by descending confidence.
            return new ClusterStatistics
            {
                ClusterType = clusterType,
                SymbolCount = symbols.Count,
                AverageVolatility = symbols.Average(s => s.Volatility),
                AverageMarketCap = symbols.Where(s => s.MarketCap > 0).Any() 
                    ? symbols.Where(s => s.MarketCap > 0).Average(s => s.MarketCap) 
                    : 0,
                TopSymbols = symbols.OrderByDescending(s => s.ConfidenceScore).Take(10).Select(s => s.Symbol).ToList(),
                LastUpdated = DateTime.Now
            };
        }

        /// <summary>
        /// Gets cluster statistics for all clusters
        /// </summary>
        public List<ClusterStatistics> GetAllClusterStatistics()
        {
            var stats = new List<ClusterStatistics>();
            
            // Visits every enum value, copying each group through GetClusterStatistics, and keeps
            // only those with at least one symbol.
            foreach (ClusterType clusterType in Enum.GetValues<ClusterType>())
            {
                var clusterStats = GetClusterStatistics(clusterType);
                if (clusterStats.SymbolCount > 0)
                {
                    stats.Add(clusterStats);
                }
            }

            // The largest clusters come first.
            return stats.OrderByDescending(s => s.SymbolCount).ToList();
        }

        /// <summary>
        /// Re-calculates all clusters for existing symbols
        /// </summary>
        public void RecalculateAllClusters(Func<string, List<MarketData>> dataProvider)
        {
            // The keys are copied first because ClassifySymbols writes into this same dictionary.
            // Because they are the stored keys, the data provider receives upper-cased symbols.
            var symbols = _symbolClusters.Keys.ToList();
            ClassifySymbols(symbols, dataProvider);
        }

        /// <summary>
        /// Removes symbol from all clusters
        /// </summary>
        public void RemoveSymbolFromClusters(string symbol)
        {
            var upperSymbol = symbol.ToUpper();
            // The rebuild and save happen only when an entry was actually removed.
            if (_symbolClusters.Remove(upperSymbol))
            {
                UpdateClusterGroups();
                SaveClusters();
            }
        }

        /// <summary>
        /// Clears all cluster data
        /// </summary>
        public void ClearAllClusters()
        {
            // Saving the empty map overwrites the cache file, so the clearing persists into the
            // next session.
            _symbolClusters.Clear();
            _clusterGroups.Clear();
            SaveClusters();
        }

        /// <summary>
        /// Scans symbols with cluster-specific IFT parameters
        /// </summary>
        public IftScanResult ScanSymbolsWithClusteredIft(List<string> symbols, 
            Func<string, List<MarketData>> dataProvider,
            Func<string, List<MarketData>, IftParameterSet, bool> scanLogic)
        {
            // Collects only symbols whose scan logic reported a signal.
            var results = new List<IftScanSymbolResult>();

            foreach (var symbol in symbols)
            {
                // Any exception from the provider, the scan logic or the IFT calculation skips
                // just that symbol.
                try
                {
                    var marketData = dataProvider(symbol);
                    // Symbols with no data or fewer than 50 bars are skipped silently but still
                    // counted in TotalSymbolsScanned.
                    if (marketData == null || marketData.Count < 50) continue;

                    var cluster = GetClusterForSymbol(symbol);
                    // Resolves the cluster again internally, so it matches the cluster type
                    // reported in the result.
                    var iftParams = GetPrimaryIftParameterForSymbol(symbol);

                    // The scan logic receives the same parameter set later used to compute the
                    // reported IFT value.
                    var signal = scanLogic(symbol, marketData, iftParams);
                    
                    if (signal)
                    {
                        // Calculate current IFT value
                        var iftValue = CalculateIFTOscillator(marketData, iftParams);
                        // Yields 0 when the oscillator produced no non-NaN values.
                        var currentIft = iftValue.LastOrDefault();

                        results.Add(new IftScanSymbolResult
                        {
                            Symbol = symbol,
                            ClusterType = cluster.ClusterType,
                            IftParameter = iftParams,
                            CurrentIftValue = currentIft,
                            SignalTriggered = true,
                            LastPrice = marketData.Last().Close,
                            Volume = marketData.Last().Volume,
                            ScanTime = DateTime.Now
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Log error for this symbol but continue scanning
                    System.Diagnostics.Debug.WriteLine($"[SYMBOL-CLUSTER] Error scanning symbol {symbol}: {ex.Message}");
                }
            }

            // TotalSymbolsScanned counts every input symbol, including skipped and failed ones,
            // while SignalsFound equals the number of results.
            return new IftScanResult
            {
                Results = results,
                TotalSymbolsScanned = symbols.Count,
                SignalsFound = results.Count,
                ScanTime = DateTime.Now,
                ClusterStatistics = GetAllClusterStatistics()
            };
        }

        // Private methods

        private List<double> CalculateIFTOscillator(List<MarketData> marketData, IftParameterSet parameters)
        {
            // Only closing prices feed the oscillator.
            var prices = marketData.Select(m => m.Close).ToList();
            var result = IndicatorCalculator.CalculateIFTOscillator(prices, 
                parameters.OscillatorType, 
                parameters.Length, 
                parameters.Smooth);

            // A result without an "IFT" series gives an empty list, which the scan reports as a
            // current value of 0. Otherwise NaN entries are dropped, so the last element is the
            // latest defined value, not necessarily the latest bar.
            if (!result.TryGetValue("IFT", out var iftResult))
            {
                return new List<double>();
            }

            // Remove NaN values and return valid results
            return iftResult.Where(v => !double.IsNaN(v)).ToList();
        }

        /// <summary>
        /// Updates the cluster groups dictionary
        /// </summary>
        private void UpdateClusterGroups()
        {
            // A full rebuild on each change; a cluster type whose last symbol was removed loses
            // its key.
            _clusterGroups.Clear();
            
            foreach (var symbol in _symbolClusters.Values)
            {
                if (!_clusterGroups.ContainsKey(symbol.ClusterType))
                {
                    _clusterGroups[symbol.ClusterType] = new List<SymbolCluster>();
                }
                _clusterGroups[symbol.ClusterType].Add(symbol);
            }
        }

        /// <summary>
        /// Saves clusters to cache
        /// </summary>
        private void SaveClusters()
        {
            // Failures are only written to debug output; the in-memory state stays as it is and
            // the file may lag behind it.
            try
            {
                var directory = Path.GetDirectoryName(_cacheFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The whole map is rewritten on each save, replacing the previous file.
                var json = JsonConvert.SerializeObject(_symbolClusters, Formatting.Indented);
                File.WriteAllText(_cacheFilePath, json);
                System.Diagnostics.Debug.WriteLine($"[SYMBOL-CLUSTER] Saved {_symbolClusters.Count} clusters to cache");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SYMBOL-CLUSTER] Error saving clusters: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads cached clusters from file
        /// </summary>
        private void LoadCachedClusters()
        {
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    var json = File.ReadAllText(_cacheFilePath);
                    // Content that deserializes to null is ignored and leaves the map empty.
                    var cachedData = JsonConvert.DeserializeObject<Dictionary<string, SymbolCluster>>(json);
                    
                    if (cachedData != null)
                    {
                        foreach (var item in cachedData)
                        {
                            // Merges into the map, which is still empty when called from the
                            // constructor.
                            _symbolClusters[item.Key] = item.Value;
                        }
                        UpdateClusterGroups();
                        System.Diagnostics.Debug.WriteLine($"[SYMBOL-CLUSTER] Loaded {_symbolClusters.Count} cached clusters");
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable or malformed cache leaves the manager empty, and the next save
                // overwrites that file.
                System.Diagnostics.Debug.WriteLine($"[SYMBOL-CLUSTER] Error loading cached clusters: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Result of cluster-based IFT scanning
    /// </summary>
    public class IftScanResult
    {
        /// <summary>
        /// Holds only symbols that triggered a signal, not every symbol scanned.
        /// </summary>
        public List<IftScanSymbolResult> Results { get; set; } = new List<IftScanSymbolResult>();
        public int TotalSymbolsScanned { get; set; }
        public int SignalsFound { get; set; }
        public DateTime ScanTime { get; set; }
        /// <summary>
        /// Covers all non-empty clusters at scan time, not only the clusters of the scanned
        /// symbols.
        /// </summary>
        public List<ClusterStatistics> ClusterStatistics { get; set; } = new List<ClusterStatistics>();
    }

    /// <summary>
    /// Individual symbol result from clustered scanning
    /// </summary>
    public class IftScanSymbolResult
    {
        public string Symbol { get; set; } = string.Empty;
        public ClusterType ClusterType { get; set; }
        public IftParameterSet IftParameter { get; set; } = new IftParameterSet();
        /// <summary>
        /// The last non-NaN oscillator value, or 0 when none exists.
        /// </summary>
        public double CurrentIftValue { get; set; }
        /// <summary>
        /// Always true in results built by ScanSymbolsWithClusteredIft, since only triggered
        /// symbols are added.
        /// </summary>
        public bool SignalTriggered { get; set; }
        public double LastPrice { get; set; }
        /// <summary>
        /// Taken from the last bar, like LastPrice.
        /// </summary>
        public double Volume { get; set; }
        public DateTime ScanTime { get; set; }
    }
}
