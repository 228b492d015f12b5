using BrivaNex.Analysis.Models;
using BrivaNex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Analysis
{
    /// <summary>
    /// Main interface for cluster analysis - determines stock characteristics
    /// for optimized IFT parameter selection
    /// </summary>
    public class ClusterAnalyzer
    {
        private readonly TechnicalClusterAnalyzer _techAnalyzer;
        private readonly TechnicalClusterManager _clusterManager;

        public ClusterAnalyzer()
        {
            _techAnalyzer = new TechnicalClusterAnalyzer();
            _clusterManager = new TechnicalClusterManager();
        }

        /// <summary>
        /// Create technical profile for a single symbol
        /// </summary>
        public TechnicalClusterAnalyzer.TechnicalProfile CreateTechnicalProfile(string symbol, List<MarketData> marketData)
        {
            return _techAnalyzer.CreateTechnicalProfile(symbol, marketData);
        }

        /// <summary>
        /// Classify a single symbol into optimal cluster based on its characteristics
        /// </summary>
        public SymbolCluster ClassifySymbol(string symbol, List<MarketData> marketData)
        {
            if (marketData == null || marketData.Count < 50)
            {
                return CreateDefaultCluster(symbol);
            }

            var techProfile = _techAnalyzer.CreateTechnicalProfile(symbol, marketData);
            var confidence = CalculateConfidenceScore(techProfile, marketData);
            var clusterType = _techAnalyzer.ClassifyFromTechnicalProfile(techProfile);
            
            var cluster = new SymbolCluster
            {
                Symbol = symbol,
                ClassificationDate = DateTime.Now,
                Volatility = techProfile.Volatility,
                MarketCap = 0, // No longer using market cap!
                Sector = GetSectorFromClusterType(clusterType),
                AverageVolume = CalculateAverageVolume(marketData),
                PriceRange = techProfile.RangeExpansion * 10.0, // Scale for backward compatibility
                TrendStrength = techProfile.TrendStrength,
                BetaCoefficient = techProfile.ResponseSpeed * 2.0, // Scale for backward compatibility
                ClusterType = clusterType,
                ConfidenceScore = confidence
            };

            return cluster;
        }

        /// <summary>
        /// Classify multiple symbols using technical statistical clustering
        /// </summary>
        public List<SymbolCluster> ClassifySymbols(List<string> symbols, Func<string, List<MarketData>> dataProvider)
        {
            // First, discover technical clusters
            _clusterManager.DiscoverClusters(symbols, dataProvider, 8);

            // Then classify all symbols using the discovered technical clusters
            var results = new List<SymbolCluster>();

            foreach (var symbol in symbols)
            {
                try
                {
                    var data = dataProvider(symbol);
                    var cluster = ClassifySymbol(symbol, data);
                    results.Add(cluster);
                }
                catch (Exception)
                {
                    results.Add(CreateDefaultCluster(symbol));
                }
            }

            return results;
        }

        /// <summary>
        /// Map technical cluster names to ClusterType enum
        /// </summary>
        private ClusterType MapTechnicalClusterToEnum(string clusterName, TechnicalClusterAnalyzer.TechnicalProfile techProfile)
        {
            // Try to map based on cluster name first
            if (clusterName.Contains("HighVol")) return ClusterType.HighVolatility;
            if (clusterName.Contains("LowVol")) return ClusterType.LowVolatility;
            if (clusterName.Contains("MedVol")) return ClusterType.MediumVolatility;
            if (clusterName.Contains("Trending")) return ClusterType.Cyclical;
            if (clusterName.Contains("MeanRev")) return ClusterType.Defensive;
            if (clusterName.Contains("Fast")) return ClusterType.SmallCap;
            if (clusterName.Contains("Slow")) return ClusterType.LargeCap;

            // Fallback to profile-based classification
            if (techProfile.Volatility > 3.0) return ClusterType.HighVolatility;
            if (techProfile.Volatility < 1.0) return ClusterType.LowVolatility;
            if (techProfile.TrendStrength > 30) return ClusterType.Cyclical;
            if (techProfile.MeanReversion > 0.7) return ClusterType.Defensive;
            if (techProfile.ResponseSpeed > 0.6) return ClusterType.Technology;
            if (techProfile.ResponseSpeed < 0.3) return ClusterType.Financial;

            return ClusterType.MediumVolatility;
        }

        /// <summary>
        /// Calculate confidence score for classification with technical analysis
        /// </summary>
        private double CalculateConfidenceScore(TechnicalClusterAnalyzer.TechnicalProfile techProfile, List<MarketData> marketData)
        {
            // Data quality factor (0-1): More data = higher confidence
            var dataFactor = Math.Min(1.0, Math.Max(0.3, marketData.Count / 80.0));

            // Volatility clarity factor: Clear volatility signal = higher confidence
            var volatilityClarity = techProfile.Volatility switch
            {
                >= 8 => 0.2,  // Very high: clear signal but rare
                >= 5 => 0.4,  // High: clear signal
                >= 2 and <= 4 => 0.9,  // Medium: most stocks, good clarity
                >= 1 => 0.6,  // Low: some clarity
                _ => 0.3      // Very low: unclear
            };

            // Trend clarity factor: Strong or weak trends = higher confidence
            var trendClarity = techProfile.TrendStrength switch
            {
                >= 40 => 1.0,  // Very strong trend - clear signal
                >= 30 => 0.8,  // Strong trend - clear signal
                >= 20 => 0.6,  // Moderate trend
                >= 15 => 0.4,  // Weak trend
                _ => 0.2       // No trend - unclear classification
            };

            // Technical consistency factor: Stable price ranges = higher confidence
            var priceStability = Math.Max(0.2, Math.Min(1.0, techProfile.PriceStability * 1.5));

            // Mean reversion clarity: Clear mean reversion or trending patterns
            var meanReversionClarity = techProfile.MeanReversion switch
            {
                >= 0.8 => 1.0,   // Strong mean reversion - clear pattern
                >= 0.6 => 0.8,   // Good mean reversion
                >= 0.4 => 0.6,   // Some mean reversion
                >= 0.2 => 0.4,   // Weak mean reversion
                _ => 0.2         // No clear pattern
            };

            // Volume profile factor
            var volumeFactor = Math.Max(0.2, Math.Min(1.0, techProfile.VolumeProfile * 1.3));

            // Calculate weighted confidence score
            var rawConfidence = (dataFactor * 0.15) +
                               (volatilityClarity * 0.25) +
                               (trendClarity * 0.25) +
                               (priceStability * 0.15) +
                               (meanReversionClarity * 0.15) +
                               (volumeFactor * 0.05);

            // Map raw confidence to a spread-out confidence distribution
            double confidence;
            if (rawConfidence < 0.5)
            {
                // Lower range: up to 0.5 with quadratic curve
                confidence = 0.3 + Math.Pow(rawConfidence * 2.0, 2.0) * 0.2;
            }
            else if (rawConfidence > 0.7)
            {
                // Upper range: 0.7-1.0 with square-root curve
                confidence = 0.7 + Math.Pow((rawConfidence - 0.7) / 0.3, 0.5) * 0.3;
            }
            else
            {
                // Middle range: 0.5-0.7 with linear mapping
                confidence = 0.5 + (rawConfidence - 0.5) / 0.2 * 0.2;
            }

            // Penalize symbols that are hard to classify (weak trend + high volatility)
            if (techProfile.TrendStrength < 15 && techProfile.Volatility > 6)
            {
                confidence *= 0.7; // 30% penalty for unclear signals
            }

            // Bonus for very clear classifications
            if (techProfile.TrendStrength > 35 && techProfile.Volatility >= 2 && techProfile.Volatility <= 4)
            {
                confidence = Math.Min(1.0, confidence * 1.15); // 15% bonus for clear trending symbols
            }

            return Math.Max(0.3, Math.Min(1.0, confidence));
        }

        /// <summary>
        /// Calculate average volume over available data
        /// </summary>
        private double CalculateAverageVolume(List<MarketData> marketData)
        {
            var recentData = marketData.TakeLast(20).Select(m => m.Volume).Where(v => v > 0);
            return recentData.Any() ? recentData.Average() : 0;
        }

        /// <summary>
        /// Get descriptive sector name from technical cluster type
        /// </summary>
        private string GetSectorFromClusterType(ClusterType clusterType)
        {
            return clusterType switch
            {
                ClusterType.HighVolatility => "High Volatility",
                ClusterType.LowVolatility => "Low Volatility", 
                ClusterType.MediumVolatility => "Medium Volatility",
                ClusterType.Technology => "Technology",
                ClusterType.Financial => "Financial",
                ClusterType.Cyclical => "Cyclical",
                ClusterType.Defensive => "Defensive",
                ClusterType.SmallCap => "Small Cap",
                ClusterType.LargeCap => "Large Cap",
                _ => "Balanced"
            };
        }

        /// <summary>
        /// Create default cluster when classification fails
        /// </summary>
        private SymbolCluster CreateDefaultCluster(string symbol)
        {
            return new SymbolCluster
            {
                Symbol = symbol,
                ClusterType = ClusterType.Default,
                ClassificationDate = DateTime.Now,
                ConfidenceScore = 0.3,
                Volatility = 2.5,
                MarketCap = 0,
                Sector = "Unknown"
            };
        }
    }

    /// <summary>
    /// Debug helper for cluster classification - prints technical profiles and cluster assignments
    /// </summary>
    public static class ClusterDebugHelper
    {
        /// <summary>
        /// Print detailed technical profiles for testing
        /// </summary>
        public static void PrintTechnicalProfiles(List<string> symbols, Func<string, List<MarketData>> dataProvider)
        {
            var analyzer = new TechnicalClusterAnalyzer();

            foreach (var symbol in symbols.Take(10))
            {
                try
                {
                    var data = dataProvider(symbol);
                    if (data == null || data.Count < 50) continue;

                    var techProfile = analyzer.CreateTechnicalProfile(symbol, data);
                    var cluster = analyzer.ClassifyFromTechnicalProfile(techProfile);

                    Console.WriteLine($"{symbol.PadRight(12)} | " +
                             $"{techProfile.Volatility:F2}  | " +
                             $"{techProfile.TrendStrength:F1}  | " +
                             $"{techProfile.MeanReversion:F2}  | " +
                             $"{techProfile.ResponseSpeed:F2}  | " +
                             $"{techProfile.NoiseLevel:F2}  | " +
                             $"{techProfile.RangeExpansion:F2}  | " +
                             $"{techProfile.PriceStability:F2}  | " +
                             $"{techProfile.VolumeProfile:F2}  | " +
                             $"{cluster}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{symbol.PadRight(12)} | ERROR: {ex.Message}");
                }
            }

            Console.WriteLine("Vol = Volatility (%), Trend = Trend Strength (0-100), MeanR = Mean Reversion (0-1)");
            Console.WriteLine("Resp = Response Speed (0-1), Noise = Noise Level (0-1), Range = Range Expansion (0-1)");
            Console.WriteLine("Stab = Price Stability (0-1), VolP = Volume Profile (0-1)");
        }

        /// <summary>
        /// Print statistical clustering summary
        /// </summary>
        public static void PrintClusteringSummary(List<string> symbols, Func<string, List<MarketData>> dataProvider)
        {
            var clusterManager = new TechnicalClusterManager();

            // Discover clusters
            clusterManager.DiscoverClusters(symbols, dataProvider, 8);

            // Get cluster profiles
            var profiles = clusterManager.GetAllClusterProfiles();

            // Get classifications for each symbol
            foreach (var symbol in symbols)
            {
                var clusterId = clusterManager.GetClusterIdForSymbol(symbol);
                var clusterName = clusterManager.GetClusterNameForSymbol(symbol);
                var ifParams = clusterManager.GetOptimalParametersForSymbol(symbol);
                
                Console.WriteLine($"{symbol.PadRight(12)} -> Cluster {clusterId}: {clusterName.PadRight(20)} | {ifParams}");
            }

            // Print cluster summary
            var clusterGroups = symbols.GroupBy(s => clusterManager.GetClusterIdForSymbol(s))
                                     .ToDictionary(g => g.Key, g => g.Count())
                                     .OrderByDescending(x => x.Value);

            foreach (var cluster in clusterGroups)
            {
                var profile = clusterManager.GetClusterProfile(cluster.Key);
                Console.WriteLine($"Cluster {cluster.Key}: {cluster.Value} symbols ({profile?.Name ?? "Unknown"})");
            }
        }
    }
}
