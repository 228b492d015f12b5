/*
 * Holds a fixed table that maps each ClusterType to a short list of oscillator parameter sets,
 * with lookups over that table and plain records for a symbol's cluster assignment and per-cluster
 * statistics. IftParameterSet carries an oscillator code (1 to 4) plus a length and a smoothing
 * period. IftParameterClusters builds its dictionary once in a static initializer, and each lookup
 * reads from it, falling back to the Default entry when a cluster has no row. Lookups hand back
 * the stored List instances themselves, so a caller that edits a returned list changes what every
 * later lookup sees. SymbolCluster and ClusterStatistics are only filled and formatted elsewhere;
 * here they just define shape and text output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Analysis.Models
{
    /// <summary>
    /// IFT parameter set for cluster optimization
    /// </summary>
    public class IftParameterSet
    {
        /// <summary>
        /// Oscillator type (1=RSI, 2=Stoch, 3=ROC, 4=MACD)
        /// </summary>
        public int OscillatorType { get; set; }

        /// <summary>
        /// Oscillator length period
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Smoothing period (WMA)
        /// </summary>
        public int Smooth { get; set; }

        /// <summary>
        /// Optional description for this parameter set
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Turns the numeric code into a name, so any value outside 1 to 4 prints "Unknown" instead
        /// of throwing. For example, code 3 with Length 8, Smooth 2 and Description "x" gives
        /// "ROC(8,2) - x". An empty Description still leaves the trailing " - ".
        /// </summary>
        public override string ToString()
        {
            var oscName = OscillatorType switch
            {
                1 => "RSI",
                2 => "Stoch",
                3 => "ROC",
                4 => "MACD",
                _ => "Unknown"
            };
            return $"{oscName}({Length},{Smooth}) - {Description}";
        }
    }

    /// <summary>
    /// Static definitions for IFT parameter clusters
    /// </summary>
    public static class IftParameterClusters
    {
        /// <summary>
        /// Predefined parameter sets for different symbol clusters
        /// </summary>
        private static readonly Dictionary<ClusterType, List<IftParameterSet>> _clusterParameters = new()
        {
            [ClusterType.HighVolatility] = new List<IftParameterSet>
            {
                new() { OscillatorType = 3, Length = 8, Smooth = 2, Description = "ROC for momentum capture" },
                new() { OscillatorType = 2, Length = 10, Smooth = 3, Description = "Stoch for volatility" },
                new() { OscillatorType = 1, Length = 10, Smooth = 2, Description = "Fast RSI" }
            },

            [ClusterType.MediumVolatility] = new List<IftParameterSet>
            {
                new() { OscillatorType = 1, Length = 12, Smooth = 3, Description = "Standard RSI" },
                new() { OscillatorType = 4, Length = 12, Smooth = 3, Description = "MACD trend" },
                new() { OscillatorType = 2, Length = 12, Smooth = 3, Description = "Balanced Stoch" }
            },

            [ClusterType.LowVolatility] = new List<IftParameterSet>
            {
                new() { OscillatorType = 1, Length = 16, Smooth = 4, Description = "Smooth RSI" },
                new() { OscillatorType = 4, Length = 14, Smooth = 4, Description = "Smooth MACD" },
                new() { OscillatorType = 2, Length = 14, Smooth = 4, Description = "Smooth Stoch" }
            },

            [ClusterType.Financial] = new List<IftParameterSet>
            {
                new() { OscillatorType = 1, Length = 14, Smooth = 3, Description = "Classic RSI for financials" },
                new() { OscillatorType = 1, Length = 10, Smooth = 2, Description = "Fast RSI for banks" },
                new() { OscillatorType = 4, Length = 12, Smooth = 3, Description = "MACD for finance trends" }
            },

            [ClusterType.Technology] = new List<IftParameterSet>
            {
                new() { OscillatorType = 3, Length = 10, Smooth = 2, Description = "ROC for tech momentum" },
                new() { OscillatorType = 4, Length = 10, Smooth = 2, Description = "Fast MACD for tech" },
                new() { OscillatorType = 1, Length = 10, Smooth = 2, Description = "Fast RSI for tech" }
            },

            [ClusterType.Cyclical] = new List<IftParameterSet>
            {
                new() { OscillatorType = 4, Length = 12, Smooth = 3, Description = "MACD for cyclical trends" },
                new() { OscillatorType = 3, Length = 12, Smooth = 3, Description = "ROC for cyclical momentum" },
                new() { OscillatorType = 1, Length = 12, Smooth = 3, Description = "RSI for cyclical balance" }
            },

            [ClusterType.Defensive] = new List<IftParameterSet>
            {
                new() { OscillatorType = 1, Length = 16, Smooth = 4, Description = "Stable RSI for utilities" },
                new() { OscillatorType = 2, Length = 16, Smooth = 4, Description = "Stable Stoch for defensives" },
                new() { OscillatorType = 4, Length = 16, Smooth = 4, Description = "Stable MACD for defensives" }
            },

            [ClusterType.LargeCap] = new List<IftParameterSet>
            {
                new() { OscillatorType = 1, Length = 14, Smooth = 3, Description = "Standard RSI for large caps" },
                new() { OscillatorType = 4, Length = 14, Smooth = 3, Description = "MACD for large cap trends" },
                new() { OscillatorType = 2, Length = 14, Smooth = 3, Description = "Stoch for large caps" }
            },

            [ClusterType.MidCap] = new List<IftParameterSet>
            {
                new() { OscillatorType = 1, Length = 12, Smooth = 3, Description = "RSI for mid caps" },
                new() { OscillatorType = 3, Length = 12, Smooth = 3, Description = "ROC for mid cap momentum" },
                new() { OscillatorType = 4, Length = 12, Smooth = 3, Description = "MACD for mid caps" }
            },

            [ClusterType.SmallCap] = new List<IftParameterSet>
            {
                new() { OscillatorType = 3, Length = 8, Smooth = 2, Description = "Fast ROC for small caps" },
                new() { OscillatorType = 1, Length = 10, Smooth = 2, Description = "Fast RSI for small caps" },
                new() { OscillatorType = 2, Length = 10, Smooth = 2, Description = "Fast Stoch for small caps" }
            },

            [ClusterType.Default] = new List<IftParameterSet>
            {
                new() { OscillatorType = 1, Length = 14, Smooth = 3, Description = "Default RSI" },
                new() { OscillatorType = 2, Length = 14, Smooth = 3, Description = "Default Stoch" },
                new() { OscillatorType = 3, Length = 14, Smooth = 3, Description = "Default ROC" },
                new() { OscillatorType = 4, Length = 14, Smooth = 3, Description = "Default MACD" }
            }
        };

        /// <summary>
        /// Gets the recommended IFT parameters for a given cluster
        /// </summary>
        public static List<IftParameterSet> GetParametersForCluster(ClusterType clusterType)
        {
            // Any ClusterType without a key in the table gets the Default list, which has four
            // sets (one per oscillator code) instead of three. Either way the returned object is
            // the list stored in the table, not a copy, so adding or removing items on it alters
            // the shared data for all callers.
            return _clusterParameters.TryGetValue(clusterType, out var parameters)
                ? parameters
                : _clusterParameters[ClusterType.Default];
        }

        /// <summary>
        /// Gets the primary (first) IFT parameter set for a cluster
        /// </summary>
        public static IftParameterSet GetPrimaryParameterForCluster(ClusterType clusterType)
        {
            // Primary means position 0 in the table, so HighVolatility yields ROC(8,2) and
            // Financial yields RSI(14,3). Every table row has at least three sets, so the fallback
            // after ?? only comes into play if a caller has emptied the list it was handed.
            return GetParametersForCluster(clusterType).FirstOrDefault() ?? _clusterParameters[ClusterType.Default].First();
        }

        /// <summary>
        /// Gets all available cluster parameter mappings
        /// </summary>
        public static Dictionary<ClusterType, List<IftParameterSet>> GetAllClusterParameters()
        {
            // Copying the dictionary lets callers add or remove keys without touching the table.
            // The List values are still the same instances, though, so editing one of them changes
            // the shared data.
            return new Dictionary<ClusterType, List<IftParameterSet>>(_clusterParameters);
        }

        /// <summary>
        /// Gets all available cluster types
        /// </summary>
        public static List<ClusterType> GetAvailableClusters()
        {
            // Lists the table's keys, Default included, in the dictionary's own enumeration order;
            // no sorting is applied.
            return _clusterParameters.Keys.ToList();
        }

        /// <summary>
        /// Gets description for a cluster type
        /// </summary>
        public static string GetClusterDescription(ClusterType clusterType)
        {
            // These texts are fixed and independent of the parameter table. A value that matches
            // none of the named cases returns "Unknown cluster type".
            return clusterType switch
            {
                ClusterType.HighVolatility => "High volatility stocks with responsive parameters",
                ClusterType.MediumVolatility => "Medium volatility stocks with balanced parameters",
                ClusterType.LowVolatility => "Low volatility stocks with smooth parameters",
                ClusterType.Financial => "Financial sector with RSI focus",
                ClusterType.Technology => "Technology sector with momentum focus",
                ClusterType.Cyclical => "Cyclical sector with trend-following parameters",
                ClusterType.Defensive => "Defensive sector with stable parameters",
                ClusterType.LargeCap => "Large cap stocks with stable parameters",
                ClusterType.MidCap => "Mid cap stocks with balanced parameters",
                ClusterType.SmallCap => "Small cap stocks with responsive parameters",
                ClusterType.Default => "Default parameters for unclassified symbols",
                _ => "Unknown cluster type"
            };
        }
    }

    /// <summary>
    /// Represents a symbol's cluster assignment
    /// </summary>
    public class SymbolCluster
    {
        public string Symbol { get; set; } = string.Empty;
        public ClusterType ClusterType { get; set; }
        public double Volatility { get; set; }
        public double MarketCap { get; set; }
        public string Sector { get; set; } = string.Empty;
        public DateTime ClassificationDate { get; set; }
        public double ConfidenceScore { get; set; }

        // Additional metrics for clustering
        public double AverageVolume { get; set; }
        public double PriceRange { get; set; }
        public double TrendStrength { get; set; }
        public double BetaCoefficient { get; set; }

        /// <summary>
        /// Volatility is printed as stored with a literal percent sign and no scaling. A Volatility
        /// of 12.5 and a ConfidenceScore of 0.876 print as "12.50%" and "0.88". AverageVolume,
        /// PriceRange, TrendStrength, BetaCoefficient, MarketCap, Sector and ClassificationDate are
        /// left out of this text.
        /// </summary>
        public override string ToString()
        {
            return $"{Symbol} -> {ClusterType} (Volatility: {Volatility:F2}%, Confidence: {ConfidenceScore:F2})";
        }
    }

    /// <summary>
    /// Statistics for cluster performance analysis
    /// </summary>
    public class ClusterStatistics
    {
        public ClusterType ClusterType { get; set; }
        public int SymbolCount { get; set; }
        public double AverageVolatility { get; set; }
        public double AverageMarketCap { get; set; }
        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check unless
        /// something assigns null.
        /// </summary>
        public List<string> TopSymbols { get; set; } = new();
        public DateTime LastUpdated { get; set; }

        public override string ToString()
        {
            // Only the count and average volatility appear. AverageMarketCap, TopSymbols and
            // LastUpdated are left out, and the volatility gets a percent sign without scaling.
            return $"{ClusterType}: {SymbolCount} symbols, Avg Vol: {AverageVolatility:F2}%";
        }
    }
}
