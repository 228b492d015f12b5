/*
 * Groups symbols by technical behaviour using k-means over eight profile features, then picks one
 * of nine IFT oscillator settings for each group by scoring its signals. DiscoverClusters builds a
 * profile per symbol through TechnicalClusterAnalyzer. DetermineOptimalK runs KMeansCluster once
 * for each candidate k and keeps the k with the largest drop in summed distance, limited to 2–6.
 * KMeansCluster then runs once more with that k. Each resulting group is summarised by
 * CreateClusterProfile, which fetches market data again through the same dataProvider to score the
 * candidate settings. The fixed random seed makes repeated runs on the same input give the same
 * grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;
using BrivaNex.Models;
using BrivaNex.Analysis.Models;

namespace BrivaNex.Analysis
{
    /// <summary>
    /// Statistical cluster discovery using k-means clustering and validation
    /// </summary>
    public class StatisticalClusterDiscovery
    {
        /// <summary>
        /// Created once in the constructor and reused for every symbol; it is the class's only
        /// field, so separate DiscoverClusters calls share no results.
        /// </summary>
        private readonly TechnicalClusterAnalyzer _techAnalyzer;
        
        /// <summary>
        /// Result for one discovered group: its member symbols, averaged features, generated name,
        /// chosen oscillator settings, a 0–1 similarity score and its member count.
        /// </summary>
        public class ClusterProfile
        {
            public int ClusterId { get; set; }
            public string Name { get; set; } = string.Empty;
            public List<string> Symbols { get; set; } = new List<string>();
            public TechnicalCharacteristics Characteristics { get; set; } = new TechnicalCharacteristics();
            public IftParameterSet OptimalParameters { get; set; } = new IftParameterSet();
            public double IntraClusterSimilarity { get; set; }
            public int SampleSize { get; set; }
        }
        
        /// <summary>
        /// Averages of the raw profile features, in the profile's own units; the /5 and /50 scaling
        /// used for distance is not applied here.
        /// </summary>
        public class TechnicalCharacteristics
        {
            public double AvgVolatility { get; set; }
            public double AvgTrendStrength { get; set; }
            public double AvgMeanReversion { get; set; }
            public double AvgResponseSpeed { get; set; }
            public double AvgNoiseLevel { get; set; }
            public double AvgRangeExpansion { get; set; }
            public double AvgPriceStability { get; set; }
            public double AvgVolumeProfile { get; set; }
        }
        
        public StatisticalClusterDiscovery()
        {
            _techAnalyzer = new TechnicalClusterAnalyzer();
        }
        
        /// <summary>
        /// Discover clusters through statistical analysis
        /// </summary>
        public List<ClusterProfile> DiscoverClusters(List<string> symbols, Func<string, List<MarketData>> dataProvider, int maxClusters = 8)
        {
            // Step 1: Create technical profiles for all symbols
            var profiles = new List<TechnicalClusterAnalyzer.TechnicalProfile>();
            
            // Each symbol is fetched and profiled independently, so one bad symbol does not stop
            // the others.
            foreach (var symbol in symbols)
            {
                // Any exception from dataProvider or CreateTechnicalProfile drops that symbol
                // silently, so the returned clusters can list fewer symbols than were passed in.
                try
                {
                    var data = dataProvider(symbol);
                    var profile = _techAnalyzer.CreateTechnicalProfile(symbol, data);
                    profiles.Add(profile);
                }
                catch (Exception)
                {
                    // Skip symbols whose profile cannot be created
                }
            }
            
            // With fewer than three usable profiles, including none, a fixed default cluster is
            // returned instead, because k-means would be asked for at least two clusters and would
            // index `i % 0` on an empty list.
            if (profiles.Count < 3)
            {
                // Fallback to single cluster
                return CreateSingleCluster(profiles);
            }
            
            // Step 2: Perform k-means clustering
            var clusters = PerformKMeansClustering(profiles, maxClusters);
            
            // Step 3: For each cluster, find optimal parameters
            var clusterProfiles = new List<ClusterProfile>();
            // Ids follow k-means output order and are assigned before the sort below, so after
            // sorting an id no longer matches a cluster's position in the list.
            int clusterId = 1;
            
            foreach (var cluster in clusters)
            {
                var clusterProfile = CreateClusterProfile(cluster, clusterId++, dataProvider);
                clusterProfiles.Add(clusterProfile);
            }
            
            // OrderByDescending is a stable sort, so clusters of equal size keep their id order.
            return clusterProfiles.OrderByDescending(c => c.SampleSize).ToList();
        }
        
        /// <summary>
        /// Perform k-means clustering on technical profiles
        /// </summary>
        private List<List<TechnicalClusterAnalyzer.TechnicalProfile>> PerformKMeansClustering(
            List<TechnicalClusterAnalyzer.TechnicalProfile> profiles, int maxClusters)
        {
            // Determine optimal number of clusters using elbow method
            int optimalK = DetermineOptimalK(profiles, maxClusters);
            
            // Perform k-means clustering
            return KMeansCluster(profiles, optimalK);
        }
        
        /// <summary>
        /// Elbow method to determine optimal number of clusters
        /// </summary>
        private int DetermineOptimalK(List<TechnicalClusterAnalyzer.TechnicalProfile> profiles, int maxClusters)
        {
            // The entry at index k-1 holds the total distance for k clusters.
            var wcss = new List<double>();
            
            // Calculate WCSS for different k values
            for (int k = 1; k <= Math.Min(maxClusters, profiles.Count); k++)
            {
                // Each candidate k runs a full k-means pass with the same seed, so the cost grows
                // with maxClusters.
                var clusters = KMeansCluster(profiles, k);
                double totalWCSS = 0;
                
                foreach (var cluster in clusters)
                {
                    var centroid = CalculateCentroid(cluster);
                    foreach (var profile in cluster)
                    {
                        double distance = CalculateDistance(profile, centroid);
                        // Plain Euclidean distances are summed here, not their squares.
                        totalWCSS += distance;
                    }
                }
                
                wcss.Add(totalWCSS);
            }
            
            // Find elbow point (simplified)
            int optimalK = 1;
            double maxImprovement = 0;
            
            // Picks the k whose step from k-1 gives the largest single drop. For example, totals
            // [10, 6, 5, 4.5] give drops 4, 1 and 0.5, so i=1 wins and k=2.
            for (int i = 1; i < wcss.Count; i++)
            {
                double improvement = wcss[i - 1] - wcss[i];
                if (improvement > maxImprovement)
                {
                    maxImprovement = improvement;
                    optimalK = i + 1;
                }
            }
            
            // The result is forced into 2–6 regardless of maxClusters. A maxClusters of 1 or less
            // still yields 2, and a maxClusters of 8 can never yield more than 6.
            return Math.Max(2, Math.Min(optimalK, 6)); // Keep reasonable range
        }
        
        /// <summary>
        /// Simple k-means clustering implementation
        /// </summary>
        private List<List<TechnicalClusterAnalyzer.TechnicalProfile>> KMeansCluster(
            List<TechnicalClusterAnalyzer.TechnicalProfile> profiles, int k)
        {
            // A new generator with the same seed on every call means a given profile list always
            // shuffles the same way, so each k starts from the first k entries of one fixed order.
            var random = new Random(42); // Fixed seed for reproducibility
            var clusters = new List<List<TechnicalClusterAnalyzer.TechnicalProfile>>();
            
            for (int i = 0; i < k; i++)
            {
                clusters.Add(new List<TechnicalClusterAnalyzer.TechnicalProfile>());
            }
            
            // Initialize centroids randomly
            var centroids = new List<TechnicalClusterAnalyzer.TechnicalProfile>();
            // OrderBy computes each key once per element, so every profile gets exactly one random
            // sort key.
            var shuffled = profiles.OrderBy(x => random.Next()).ToList();
            
            for (int i = 0; i < k; i++)
            {
                // The modulo wraps when k exceeds the profile count. The duplicate centroids then
                // gain no members, because ties go to the lower index.
                centroids.Add(shuffled[i % shuffled.Count]);
            }
            
            // Iterate until convergence
            bool converged = false;
            // Caps the loop at 50 passes if centroids keep moving more than the tolerance.
            int maxIterations = 50;
            int iterations = 0;
            
            while (!converged && iterations < maxIterations)
            {
                // Clear clusters
                foreach (var cluster in clusters)
                    cluster.Clear();
                
                // Assign profiles to nearest centroid
                foreach (var profile in profiles)
                {
                    int nearestCluster = 0;
                    double minDistance = double.MaxValue;
                    
                    for (int i = 0; i < centroids.Count; i++)
                    {
                        double distance = CalculateDistance(profile, centroids[i]);
                        // The strict comparison assigns a profile that is equally near several
                        // centroids to the first of them.
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            nearestCluster = i;
                        }
                    }
                    
                    clusters[nearestCluster].Add(profile);
                }
                
                // Update centroids
                var newCentroids = new List<TechnicalClusterAnalyzer.TechnicalProfile>();
                for (int i = 0; i < k; i++)
                {
                    if (clusters[i].Any())
                    {
                        newCentroids.Add(CalculateCentroid(clusters[i]));
                    }
                    else
                    {
                        // Keeping the previous centroid keeps the list length at k, so the
                        // index-wise convergence check below stays aligned.
                        newCentroids.Add(centroids[i]); // Keep old centroid if cluster is empty
                    }
                }
                
                // Check convergence
                converged = true;
                for (int i = 0; i < k; i++)
                {
                    // The tolerance is measured in the scaled feature space of CalculateDistance.
                    // Every centroid must move 0.1 or less for the loop to stop.
                    if (CalculateDistance(centroids[i], newCentroids[i]) > 0.1)
                    {
                        converged = false;
                        break;
                    }
                }
                
                // The clusters returned reflect the assignment to the centroids from before this
                // update.
                centroids = newCentroids;
                iterations++;
            }
            
            // Empty groups are dropped, so fewer than k clusters can come back.
            return clusters.Where(c => c.Any()).ToList();
        }
        
        /// <summary>
        /// Calculate Euclidean distance between two technical profiles
        /// </summary>
        private double CalculateDistance(TechnicalClusterAnalyzer.TechnicalProfile p1, 
                                       TechnicalClusterAnalyzer.TechnicalProfile p2)
        {
            // Volatility is divided by 5 and trend strength by 50, and the other six features are
            // used raw. For example, volatility 3 vs 1 and trend 40 vs 20, with the rest equal,
            // each contribute 0.4, giving sqrt(0.16+0.16) ≈ 0.57.
            var features1 = new[] {
                p1.Volatility / 5.0, p1.TrendStrength / 50.0, p1.MeanReversion,
                p1.ResponseSpeed, p1.NoiseLevel, p1.RangeExpansion,
                p1.PriceStability, p1.VolumeProfile
            };
            
            var features2 = new[] {
                p2.Volatility / 5.0, p2.TrendStrength / 50.0, p2.MeanReversion,
                p2.ResponseSpeed, p2.NoiseLevel, p2.RangeExpansion,
                p2.PriceStability, p2.VolumeProfile
            };
            
            // Zip pairs the eight features by position; the Symbol field plays no part in the
            // distance.
            return Math.Sqrt(features1.Zip(features2, (f1, f2) => Math.Pow(f1 - f2, 2)).Sum());
        }
        
        /// <summary>
        /// Calculate centroid of a cluster
        /// </summary>
        private TechnicalClusterAnalyzer.TechnicalProfile CalculateCentroid(
            List<TechnicalClusterAnalyzer.TechnicalProfile> cluster)
        {
            // An empty cluster yields a default profile. KMeansCluster never calls this with an
            // empty group, since it checks Any first.
            if (!cluster.Any())
                return new TechnicalClusterAnalyzer.TechnicalProfile();
            
            // Averages the unscaled features, so the centroid is in the same units as the member
            // profiles and can be passed straight to CalculateDistance.
            return new TechnicalClusterAnalyzer.TechnicalProfile
            {
                Symbol = "CENTROID",
                Volatility = cluster.Average(p => p.Volatility),
                TrendStrength = cluster.Average(p => p.TrendStrength),
                MeanReversion = cluster.Average(p => p.MeanReversion),
                ResponseSpeed = cluster.Average(p => p.ResponseSpeed),
                NoiseLevel = cluster.Average(p => p.NoiseLevel),
                RangeExpansion = cluster.Average(p => p.RangeExpansion),
                PriceStability = cluster.Average(p => p.PriceStability),
                VolumeProfile = cluster.Average(p => p.VolumeProfile)
            };
        }
        
        /// <summary>
        /// Create cluster profile with optimal parameters
        /// </summary>
        private ClusterProfile CreateClusterProfile(
            List<TechnicalClusterAnalyzer.TechnicalProfile> cluster, 
            int clusterId, 
            Func<string, List<MarketData>> dataProvider)
        {
            var centroid = CalculateCentroid(cluster);
            
            // Copies the raw centroid averages, which are the units the thresholds in
            // GenerateClusterName assume.
            var characteristics = new TechnicalCharacteristics
            {
                AvgVolatility = centroid.Volatility,
                AvgTrendStrength = centroid.TrendStrength,
                AvgMeanReversion = centroid.MeanReversion,
                AvgResponseSpeed = centroid.ResponseSpeed,
                AvgNoiseLevel = centroid.NoiseLevel,
                AvgRangeExpansion = centroid.RangeExpansion,
                AvgPriceStability = centroid.PriceStability,
                AvgVolumeProfile = centroid.VolumeProfile
            };
            
            // Generate cluster name based on dominant characteristics
            string clusterName = GenerateClusterName(characteristics);
            
            // Find optimal parameters for this cluster
            var optimalParams = OptimizeParametersForCluster(cluster, dataProvider);
            
            return new ClusterProfile
            {
                ClusterId = clusterId,
                Name = clusterName,
                Symbols = cluster.Select(p => p.Symbol).ToList(),
                Characteristics = characteristics,
                SampleSize = cluster.Count,
                IntraClusterSimilarity = CalculateIntraClusterSimilarity(cluster),
                OptimalParameters = optimalParams
            };
        }
        
        /// <summary>
        /// Generate descriptive name for cluster based on characteristics
        /// </summary>
        private string GenerateClusterName(TechnicalCharacteristics characteristics)
        {
            var traits = new List<string>();
            
            // Volatility level
            if (characteristics.AvgVolatility > 3.0) traits.Add("HighVol");
            else if (characteristics.AvgVolatility < 1.0) traits.Add("LowVol");
            else traits.Add("MedVol");
            
            // Trend vs Range
            if (characteristics.AvgTrendStrength > 30) traits.Add("Trending");
            else if (characteristics.AvgMeanReversion > 0.7) traits.Add("MeanRev");
            else traits.Add("Balanced");
            
            // Speed characteristics
            if (characteristics.AvgResponseSpeed > 0.6) traits.Add("Fast");
            else if (characteristics.AvgResponseSpeed < 0.3) traits.Add("Slow");
            
            return string.Join("_", traits);
        }
        
        /// <summary>
        /// Calculate how similar instruments are within the cluster
        /// </summary>
        private double CalculateIntraClusterSimilarity(List<TechnicalClusterAnalyzer.TechnicalProfile> cluster)
        {
            // A single member counts as perfectly similar.
            if (cluster.Count < 2) return 1.0;
            
            var centroid = CalculateCentroid(cluster);
            // The score is 1 minus half the average distance to the centroid, floored at 0. An
            // average distance of 0.5 gives 0.75, and any average of 2 or more gives 0.
            var avgDistance = cluster.Average(p => CalculateDistance(p, centroid));
            
            // Convert to similarity score (0-1)
            return Math.Max(0, 1.0 - (avgDistance / 2.0));
        }
        
        /// <summary>
        /// Optimize parameters for a cluster using quick backtesting
        /// </summary>
        private IftParameterSet OptimizeParametersForCluster(
            List<TechnicalClusterAnalyzer.TechnicalProfile> cluster, 
            Func<string, List<MarketData>> dataProvider)
        {
            // Test a few representative parameter sets
            var testParams = new List<IftParameterSet>
            {
                new IftParameterSet { OscillatorType = 1, Length = 10, Smooth = 2, Description = "Fast RSI" },
                new IftParameterSet { OscillatorType = 1, Length = 14, Smooth = 3, Description = "Standard RSI" },
                new IftParameterSet { OscillatorType = 1, Length = 20, Smooth = 4, Description = "Slow RSI" },
                new IftParameterSet { OscillatorType = 2, Length = 10, Smooth = 2, Description = "Fast Stoch" },
                new IftParameterSet { OscillatorType = 2, Length = 14, Smooth = 3, Description = "Standard Stoch" },
                new IftParameterSet { OscillatorType = 3, Length = 8, Smooth = 2, Description = "Fast ROC" },
                new IftParameterSet { OscillatorType = 3, Length = 12, Smooth = 3, Description = "Standard ROC" },
                new IftParameterSet { OscillatorType = 4, Length = 10, Smooth = 2, Description = "Fast MACD" },
                new IftParameterSet { OscillatorType = 4, Length = 14, Smooth = 3, Description = "Standard MACD" }
            };
            
            // If no candidate scores above zero, the first set (length 10, smooth 2, type 1) is
            // returned.
            var bestParams = testParams.First();
            // Starting at zero with a strict comparison means a candidate must score above zero to
            // win, and on a tie the earlier candidate is kept.
            double bestScore = 0;
            
            // Sample a few symbols from cluster for testing
            var testSymbols = cluster.Take(Math.Min(5, cluster.Count)).ToList();
            
            // Only the first five members in cluster order are tested, and dataProvider is called
            // once per member per candidate, so up to 45 calls are made per cluster.
            foreach (var testParam in testParams)
            {
                double totalScore = 0;
                int validTests = 0;
                
                foreach (var symbol in testSymbols)
                {
                    try
                    {
                        var data = dataProvider(symbol.Symbol);
                        double score = EvaluateParameterSet(data, testParam);
                        totalScore += score;
                        validTests++;
                    }
                    catch (Exception)
                    {
                        // Skip failed tests
                    }
                }
                
                // Failed symbols are left out of the average rather than counted as zero, and a
                // candidate with no successful test is skipped.
                if (validTests > 0)
                {
                    double avgScore = totalScore / validTests;
                    if (avgScore > bestScore)
                    {
                        bestScore = avgScore;
                        bestParams = testParam;
                    }
                }
            }
            
            return bestParams;
        }
        
        /// <summary>
        /// Quick evaluation of parameter set using simple metrics
        /// </summary>
        private double EvaluateParameterSet(List<MarketData> marketData, IftParameterSet parameters)
        {
            // Series shorter than 100 bars score 0, which cannot beat the starting best score.
            if (marketData.Count < 100) return 0;
            
            // Calculate IFT signal
            var iftResults = IndicatorCalculator.CalculateIFTOscillator(
                marketData.Select(m => m.Close).ToList(),
                parameters.OscillatorType,
                parameters.Length,
                parameters.Smooth);
            
            // A result without an "IFT" entry, or with an empty one, scores 0.
            if (!iftResults.TryGetValue("IFT", out var iftValues) || !iftValues.Any())
                return 0;
            
            // Simple evaluation metrics
            int signals = CountSignalCrossings(iftValues);
            double avgStrength = MeasureSignalStrength(iftValues);
            double consistency = MeasureSignalConsistency(iftValues);
            
            // Combined score emphasizing quality over quantity
            double score = (avgStrength * 0.5) + (consistency * 0.3) + (Math.Min(signals / 20.0, 1.0) * 0.2);
            
            // Each part lies in 0–1 and the weights sum to 1, so the score lies in 0–1. For
            // example, strength 0.4, consistency 0.5 and 10 crossings give 0.2 + 0.15 + 0.1 =
            // 0.45, and crossings stop adding once there are 20.
            return score;
        }
        
        /// <summary>
        /// Count signal crossings through key levels
        /// </summary>
        private int CountSignalCrossings(List<double> iftValues)
        {
            int crossings = 0;
            for (int i = 1; i < iftValues.Count; i++)
            {
                // Pairs that include a NaN are skipped. Only upward moves through -0.5 and
                // downward moves through +0.5 count: -0.7 → -0.4 counts, while 0.4 → 0.6 does not.
                if (!double.IsNaN(iftValues[i]) && !double.IsNaN(iftValues[i - 1]))
                {
                    // Count crossings through +-0.5 levels
                    if ((iftValues[i - 1] < -0.5 && iftValues[i] >= -0.5) ||
                        (iftValues[i - 1] > 0.5 && iftValues[i] <= 0.5))
                    {
                        crossings++;
                    }
                }
            }
            return crossings;
        }
        
        /// <summary>
        /// Measure signal strength as the share of values beyond the +-0.5 levels
        /// </summary>
        private double MeasureSignalStrength(List<double> iftValues)
        {
            // NaN values, such as the warm-up bars, are left out of both the numerator and the
            // denominator.
            var validValues = iftValues.Where(v => !double.IsNaN(v)).ToList();
            if (!validValues.Any()) return 0;
            
            var strongValues = validValues.Where(v => Math.Abs(v) > 0.5).ToList();
            if (!strongValues.Any()) return 0;
            
            // For example, 30 values beyond ±0.5 out of 100 valid values give 0.3.
            return (double)strongValues.Count / validValues.Count;
        }
        
        /// <summary>
        /// Measure signal consistency (low variance in signal strength)
        /// </summary>
        private double MeasureSignalConsistency(List<double> iftValues)
        {
            var validValues = iftValues.Where(v => !double.IsNaN(v)).ToList();
            if (validValues.Count < 2) return 0;
            
            double mean = validValues.Average();
            // This is the population variance, dividing by n. Values alternating between +0.6 and
            // -0.6 have a standard deviation of 0.6, so the consistency is 0.4.
            double variance = validValues.Select(v => Math.Pow(v - mean, 2)).Average();
            double stdDev = Math.Sqrt(variance);
            
            // Lower standard deviation = more consistent signals
            return Math.Max(0, 1.0 - stdDev);
        }
        
        /// <summary>
        /// Create single cluster when insufficient data for clustering
        /// </summary>
        private List<ClusterProfile> CreateSingleCluster(List<TechnicalClusterAnalyzer.TechnicalProfile> profiles)
        {
            // The characteristics, similarity and parameters are fixed values, not derived from
            // the profiles, and SampleSize here can be 0, 1 or 2.
            var cluster = new ClusterProfile
            {
                ClusterId = 1,
                Name = "Default_Cluster",
                Symbols = profiles.Select(p => p.Symbol).ToList(),
                Characteristics = new TechnicalCharacteristics
                {
                    AvgVolatility = 2.0,
                    AvgTrendStrength = 25.0,
                    AvgMeanReversion = 0.5,
                    AvgResponseSpeed = 0.5,
                    AvgNoiseLevel = 0.5,
                    AvgRangeExpansion = 0.5,
                    AvgPriceStability = 0.5,
                    AvgVolumeProfile = 0.5
                },
                OptimalParameters = new IftParameterSet { OscillatorType = 1, Length = 14, Smooth = 3, Description = "Default RSI" },
                SampleSize = profiles.Count,
                IntraClusterSimilarity = 0.5
            };
            
            return new List<ClusterProfile> { cluster };
        }
    }
}
