/*
 * Keeps two in-memory maps: one from upper-cased symbol to integer cluster id, and one from id to
 * discovered cluster profile. The constructor fills them from a JSON cache file, and a discovery
 * run replaces both and rewrites that file. Every per-symbol query first resolves the id through
 * GetClusterIdForSymbol. That method assigns an unknown symbol to the cluster with the largest
 * SampleSize and records the assignment in memory only. Parameter, name, similar-symbol and
 * recommendation lookups then read the profile for that id and fall back to fixed defaults when
 * none exists. Both maps are plain dictionaries shared by all methods, with no locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaNex.Analysis.Models;
using BrivaNex.Models;

namespace BrivaNex.Analysis
{
    /// <summary>
    /// Manages technical cluster discovery and assignment for trading symbols
    /// </summary>
    public class TechnicalClusterManager
    {
        private readonly StatisticalClusterDiscovery _clusterDiscovery;
        private readonly TechnicalClusterAnalyzer _techAnalyzer;
        /// <summary>
        /// Every write path in this class upper-cases keys except the cache load, which copies keys
        /// as stored; they were upper-cased when saved.
        /// </summary>
        private readonly Dictionary<string, int> _symbolToClusterMap;
        /// <summary>
        /// Keyed by each profile's ClusterId, so a discovery result with two profiles sharing an id
        /// keeps only the later one.
        /// </summary>
        private readonly Dictionary<int, StatisticalClusterDiscovery.ClusterProfile> _clusterProfiles;

        // Cache for cluster data
        private readonly string _cacheFilePath;
        /// <summary>
        /// Defines the JSON file's shape: both maps plus the time they were written.
        /// </summary>
        private class ClusterCacheData
        {
            public Dictionary<string, int> SymbolToClusterMap { get; set; } = new();
            public Dictionary<int, StatisticalClusterDiscovery.ClusterProfile> ClusterProfiles { get; set; } = new();
            public DateTime LastUpdated { get; set; }
        }

        public TechnicalClusterManager()
        {
            _clusterDiscovery = new StatisticalClusterDiscovery();
            _techAnalyzer = new TechnicalClusterAnalyzer();
            _symbolToClusterMap = new Dictionary<string, int>();
            _clusterProfiles = new Dictionary<int, StatisticalClusterDiscovery.ClusterProfile>();
            // The cache lives in a "progdata" folder under the application's base directory, so
            // each install location has its own file.
            _cacheFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", "technical_clusters.json");

            // Loading in the constructor lets a new instance answer lookups from an earlier
            // discovery right away. If the file is missing or unreadable, the maps stay empty.
            LoadCachedClusters();
        }

        /// <summary>
        /// Discovers clusters from historical market data
        /// </summary>
        public void DiscoverClusters(List<string> symbols,
            Func<string, List<MarketData>> dataProvider,
            int maxClusters = 8)
        {
            // Perform clustering
            var clusters = _clusterDiscovery.DiscoverClusters(symbols, dataProvider, maxClusters);

            // Store results
            _symbolToClusterMap.Clear();
            // Both maps are emptied first so symbols from an earlier run don't keep stale ids.
            // This also drops any assignments made by ClassifyNewSymbol. If a symbol appears in
            // two clusters, it ends up with the id of the one enumerated later.
            _clusterProfiles.Clear();

            foreach (var cluster in clusters)
            {
                _clusterProfiles[cluster.ClusterId] = cluster;

                foreach (var symbol in cluster.Symbols)
                {
                    // Upper-casing here matches GetClusterIdForSymbol, which upper-cases before
                    // its lookup, so queries ignore letter case. The profile's own Symbols list
                    // keeps the casing it came with.
                    _symbolToClusterMap[symbol.ToUpper()] = cluster.ClusterId;
                }
            }

            // Save to cache
            SaveClusters();

            // Log summary
            LogClusterSummary(clusters);
        }

        /// <summary>
        /// Gets the optimal IFT parameters for a given symbol
        /// </summary>
        public IftParameterSet GetOptimalParametersForSymbol(string symbol)
        {
            // Resolving the id may add the symbol to the map as a side effect (see
            // ClassifyNewSymbol).
            var clusterId = GetClusterIdForSymbol(symbol);

            if (_clusterProfiles.TryGetValue(clusterId, out var profile))
            {
                // Parameters come from the discovered profile, not from the static
                // IftParameterClusters table.
                return profile.OptimalParameters;
            }

            // Return default if no cluster found
            return new IftParameterSet
            {
                OscillatorType = 1, // RSI
                Length = 14,
                Smooth = 3,
                Description = "Default RSI"
            };
        }

        /// <summary>
        /// Gets the cluster ID for a symbol (with fallback to dynamic classification)
        /// </summary>
        public int GetClusterIdForSymbol(string symbol)
        {
            // A null symbol throws here. Every public per-symbol query goes through this method.
            var upperSymbol = symbol.ToUpper();

            if (_symbolToClusterMap.TryGetValue(upperSymbol, out var clusterId))
            {
                return clusterId;
            }

            // If not in our map, do dynamic classification
            return ClassifyNewSymbol(symbol);
        }

        /// <summary>
        /// Gets the cluster name for a symbol
        /// </summary>
        public string GetClusterNameForSymbol(string symbol)
        {
            var clusterId = GetClusterIdForSymbol(symbol);

            if (_clusterProfiles.TryGetValue(clusterId, out var profile))
            {
                return profile.Name;
            }

            // Reached when no profiles are loaded: the id then comes back as 1 with no profile
            // behind it.
            return "Unknown";
        }

        /// <summary>
        /// Gets detailed information about a cluster
        /// </summary>
        public StatisticalClusterDiscovery.ClusterProfile? GetClusterProfile(int clusterId)
        {
            return _clusterProfiles.TryGetValue(clusterId, out var profile) ? profile : null;
        }

        /// <summary>
        /// Gets all available cluster profiles
        /// </summary>
        public List<StatisticalClusterDiscovery.ClusterProfile> GetAllClusterProfiles()
        {
            // Sorting by ClusterId gives callers a stable order regardless of dictionary
            // enumeration.
            return _clusterProfiles.Values.OrderBy(c => c.ClusterId).ToList();
        }

        /// <summary>
        /// Gets symbols in a specific cluster
        /// </summary>
        public List<string> GetSymbolsInCluster(int clusterId)
        {
            if (_clusterProfiles.TryGetValue(clusterId, out var profile))
            {
                // ToList returns a new list, so callers can change it without altering the
                // profile's membership.
                return profile.Symbols.ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets recommendations for a symbol based on technical similarity
        /// </summary>
        public ClusterRecommendation GetRecommendationForSymbol(string symbol, List<MarketData>? marketData = null)
        {
            // The id is resolved again inside GetOptimalParametersForSymbol and GetSimilarSymbols.
            // Once the first call has stored a dynamic assignment, those later calls find it and
            // agree with this id.
            var clusterId = GetClusterIdForSymbol(symbol);
            var profile = GetClusterProfile(clusterId);
            var parameters = GetOptimalParametersForSymbol(symbol);

            // Confidence is the cluster's intra-cluster similarity, or 0.5 when no profile exists.
            var recommendation = new ClusterRecommendation
            {
                Symbol = symbol,
                ClusterId = clusterId,
                ClusterName = profile?.Name ?? "Unknown",
                RecommendedParameters = parameters,
                Confidence = profile?.IntraClusterSimilarity ?? 0.5,
                SimilarSymbols = GetSimilarSymbols(symbol, 5)
            };

            // If we have market data, we can provide more detailed analysis
            if (marketData != null)
            {
                // Only runs when market data is supplied. Without it, TechnicalProfile stays null
                // and ClusterFit stays 0.
                var techProfile = _techAnalyzer.CreateTechnicalProfile(symbol, marketData);
                recommendation.TechnicalProfile = techProfile;
                recommendation.ClusterFit = CalculateClusterFit(techProfile, profile);
            }

            return recommendation;
        }

        /// <summary>
        /// Classifies a new symbol to the most similar existing cluster
        /// </summary>
        private int ClassifyNewSymbol(string symbol)
        {
            // Assign to the largest cluster
            var largestCluster = _clusterProfiles.Values.OrderByDescending(c => c.SampleSize).FirstOrDefault();

            if (largestCluster != null)
            {
                // Storing the choice makes later lookups return the same id without re-sorting. It
                // is never written to the cache, and the next DiscoverClusters clears it.
                _symbolToClusterMap[symbol.ToUpper()] = largestCluster.ClusterId;
                return largestCluster.ClusterId;
            }

            // With no profiles at all, nothing is stored and 1 is returned. Callers then find no
            // profile 1 and use their own fallbacks.
            return 1; // Default to cluster 1
        }

        /// <summary>
        /// Gets similar symbols based on cluster membership
        /// </summary>
        private List<string> GetSimilarSymbols(string symbol, int count)
        {
            var clusterId = GetClusterIdForSymbol(symbol);
            var clusterSymbols = GetSymbolsInCluster(clusterId);

            // Return other symbols in the same cluster
            return clusterSymbols.Where(s => !string.Equals(s, symbol, StringComparison.OrdinalIgnoreCase)).Take(count).ToList();
        }

        /// <summary>
        /// Calculates how well a symbol fits its assigned cluster
        /// </summary>
        private double CalculateClusterFit(TechnicalClusterAnalyzer.TechnicalProfile profile,
            StatisticalClusterDiscovery.ClusterProfile? cluster)
        {
            // No profile means no reference values to compare against, so the fit is 0.
            if (cluster == null) return 0.0;

            var clusterChar = cluster.Characteristics;

            // Calculate similarity across all dimensions
            var volatilityFit = 1.0 - Math.Abs(profile.Volatility - clusterChar.AvgVolatility) / 5.0;
            var trendFit = 1.0 - Math.Abs(profile.TrendStrength - clusterChar.AvgTrendStrength) / 50.0;
            var meanRevFit = 1.0 - Math.Abs(profile.MeanReversion - clusterChar.AvgMeanReversion);
            var speedFit = 1.0 - Math.Abs(profile.ResponseSpeed - clusterChar.AvgResponseSpeed);
            var noiseFit = 1.0 - Math.Abs(profile.NoiseLevel - clusterChar.AvgNoiseLevel);

            var overallFit = new[] { volatilityFit, trendFit, meanRevFit, speedFit, noiseFit }.Average();

            // Single terms can go negative on large distances; only the average is floored at 0.
            // No term can exceed 1, so no upper clamp is needed.
            return Math.Max(0, overallFit);
        }

        /// <summary>
        /// Logs summary of discovered clusters
        /// </summary>
        private void LogClusterSummary(List<StatisticalClusterDiscovery.ClusterProfile> clusters)
        {
            // Largest clusters print first; each line shows at most five symbols and adds "..."
            // when there are more.
            foreach (var cluster in clusters.OrderByDescending(c => c.SampleSize))
            {
                Console.WriteLine($"  Symbols: {cluster.SampleSize} ({string.Join(", ", cluster.Symbols.Take(5))}{(cluster.Symbols.Count > 5 ? "..." : "")})");
            }
        }

        /// <summary>
        /// Saves cluster data to cache file
        /// </summary>
        private void SaveClusters()
        {
            try
            {
                // The path was built with Path.Combine over a folder, so it always has a directory
                // part.
                var cacheDir = Path.GetDirectoryName(_cacheFilePath)!;
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }

                // The live maps are serialized directly, so the file reflects their state at this
                // moment.
                var cacheData = new ClusterCacheData
                {
                    SymbolToClusterMap = _symbolToClusterMap,
                    ClusterProfiles = _clusterProfiles,
                    LastUpdated = DateTime.Now
                };

                // Newtonsoft writes int dictionary keys as JSON strings and converts them back to
                // ints on load.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(cacheData, Newtonsoft.Json.Formatting.Indented);
                // Any failure in directory creation or writing is swallowed: memory state stays as
                // it is and the caller gets no signal.
                File.WriteAllText(_cacheFilePath, json);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads cached cluster data if available
        /// </summary>
        private void LoadCachedClusters()
        {
            try
            {
                // Entries are merged into the existing maps rather than replacing them. From the
                // constructor, those maps are still empty.
                if (File.Exists(_cacheFilePath))
                {
                    var json = File.ReadAllText(_cacheFilePath);
                    // If deserialization throws, nothing has been copied yet, and the catch below
                    // leaves the maps unchanged.
                    var cacheData = Newtonsoft.Json.JsonConvert.DeserializeObject<ClusterCacheData>(json);

                    if (cacheData != null)
                    {
                        foreach (var kvp in cacheData.SymbolToClusterMap)
                        {
                            _symbolToClusterMap[kvp.Key] = kvp.Value;
                        }

                        foreach (var kvp in cacheData.ClusterProfiles)
                        {
                            _clusterProfiles[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears the cache (forces re-discovery)
        /// </summary>
        public void ClearCache()
        {
            // Unlike save and load, this has no try block, so an error while deleting the file
            // propagates to the caller after memory has already been cleared.
            _symbolToClusterMap.Clear();
            _clusterProfiles.Clear();

            if (File.Exists(_cacheFilePath))
            {
                File.Delete(_cacheFilePath);
            }
        }

        /// <summary>
        /// Gets statistics about the discovered clusters
        /// </summary>
        public TechnicalClusterStatistics GetClusterStatistics()
        {
            // TotalSymbols counts map entries, including dynamic assignments, so it can exceed the
            // sum of SampleSize. LastUpdated is the time of this call, not the cache time. The
            // Count guards prevent Average from throwing on an empty sequence.
            return new TechnicalClusterStatistics
            {
                TotalClusters = _clusterProfiles.Count,
                TotalSymbols = _symbolToClusterMap.Count,
                AverageClusterSize = _clusterProfiles.Count > 0 ? _clusterProfiles.Values.Average(c => c.SampleSize) : 0,
                AverageIntraClusterSimilarity = _clusterProfiles.Count > 0 ? _clusterProfiles.Values.Average(c => c.IntraClusterSimilarity) : 0,
                LastUpdated = DateTime.Now
            };
        }
    }

    /// <summary>
    /// Recommendation for a symbol based on technical clustering
    /// </summary>
    public class ClusterRecommendation
    {
        public string Symbol { get; set; } = string.Empty;
        public int ClusterId { get; set; }
        public string ClusterName { get; set; } = string.Empty;
        public IftParameterSet RecommendedParameters { get; set; } = new();
        public double Confidence { get; set; }
        /// <summary>
        /// ClusterFit is only computed when market data was passed in; otherwise it is 0 and
        /// TechnicalProfile is null.
        /// </summary>
        public double ClusterFit { get; set; }
        public List<string> SimilarSymbols { get; set; } = new();
        public TechnicalClusterAnalyzer.TechnicalProfile? TechnicalProfile { get; set; }
    }

    /// <summary>
    /// Statistics about technical clustering
    /// </summary>
    public class TechnicalClusterStatistics
    {
        public int TotalClusters { get; set; }
        public int TotalSymbols { get; set; }
        public double AverageClusterSize { get; set; }
        public double AverageIntraClusterSimilarity { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
