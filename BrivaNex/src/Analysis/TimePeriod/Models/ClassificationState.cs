using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrivaNex.Analysis.TimePeriod.Models
{
    /// <summary>
    /// Represents a learned market regime state that can classify time buckets
    /// </summary>
    public class ClassificationState
    {
        /// <summary>
        /// Unique identifier for this state/regime
        /// </summary>
        [JsonPropertyName("stateId")]
        public int StateId { get; set; }

        /// <summary>
        /// Human-readable label for this regime (e.g., "Bullish Trending", "Bear Market Decline")
        /// </summary>
        [JsonPropertyName("label")]
        public string Label { get; set; }

        /// <summary>
        /// Trading system description for this regime - explains optimal indicator strategies
        /// Example: "Fast RSI (3,2) + MACD binary signals for quick trend reversal detection"
        /// </summary>
        [JsonPropertyName("systemDescription")]
        public string SystemDescription { get; set; }

        /// <summary>
        /// Average CMO characteristics for this regime
        /// </summary>
        [JsonPropertyName("avgCMO")]
        public double AverageCMO { get; set; }

        /// <summary>
        /// Average ADX characteristics for this regime
        /// </summary>
        [JsonPropertyName("avgADX")]
        public double AverageADX { get; set; }

        /// <summary>
        /// Average ATR characteristics for this regime
        /// </summary>
        [JsonPropertyName("avgATR")]
        public double AverageATR { get; set; }

        /// <summary>
        /// Average directional bias (-1 to 1, negative = bearish, positive = bullish)
        /// </summary>
        [JsonPropertyName("avgDirectionalBias")]
        public double AverageDirectionalBias { get; set; }

        /// <summary>
        /// Average volatility (absolute price change magnitude)
        /// </summary>
        [JsonPropertyName("avgVolatility")]
        public double AverageVolatility { get; set; }

        /// <summary>
        /// Typical time periods for this regime
        /// </summary>
        [JsonPropertyName("typicalTimePeriods")]
        public List<TimeSpan> TypicalTimePeriods { get; set; } = new();

        /// <summary>
        /// Buckets assigned to this state during training
        /// </summary>
        [JsonPropertyName("assignedBuckets")]
        public List<int> AssignedBuckets { get; set; } = new();

        /// <summary>
        /// Number of buckets that were assigned to this state
        /// </summary>
        [JsonPropertyName("bucketCount")]
        public int BucketCount { get; set; }

        /// <summary>
        /// Confidence score for this state (higher = more distinctive/reliable)
        /// </summary>
        [JsonPropertyName("confidenceScore")]
        public double ConfidenceScore { get; set; }

        /// <summary>
        /// Whether this state was manually labeled by the user
        /// </summary>
        [JsonPropertyName("isUserLabeled")]
        public bool IsUserLabeled { get; set; } = false;
    }

    /// <summary>
    /// Configuration for training classification states
    /// </summary>
    public class TrainingConfig
    {
        /// <summary>
        /// Number of states to train
        /// </summary>
        public int NumberOfStates { get; set; } = 5;

        /// <summary>
        /// Percentage of data to use for training vs testing (0.5 - 0.9)
        /// </summary>
        public double TrainingPercentage { get; set; } = 0.8;

        /// <summary>
        /// CMO period for analysis (default: 14)
        /// </summary>
        public int CMOPeriod { get; set; } = 14;

        /// <summary>
        /// ADX period for trend analysis (default: 14)
        /// </summary>
        public int ADXPeriod { get; set; } = 14;

        /// <summary>
        /// ATR period for volatility analysis (default: 14)
        /// </summary>
        public int ATRPeriod { get; set; } = 14;

        /// <summary>
        /// Whether to apply noise reduction/smoothing
        /// </summary>
        public bool ApplySmoothing { get; set; } = true;

        /// <summary>
        /// Window size for smoothing (default: 3)
        /// </summary>
        public int SmoothingWindow { get; set; } = 3;

        /// <summary>
        /// Maximum iterations for convergence
        /// </summary>
        public int MaxIterations { get; set; } = 100;

        /// <summary>
        /// Convergence tolerance
        /// </summary>
        public double Tolerance { get; set; } = 1e-6;

        /// <summary>
        /// Symbol being analyzed
        /// </summary>
        public string? Symbol { get; set; }

        /// <summary>
        /// Timeframe being analyzed (e.g., "D1", "M60", "M30", "M15", "M5", "M1")
        /// </summary>
        public string? TimeFrame { get; set; }

        /// <summary>
        /// File path being analyzed
        /// </summary>
        public string? FilePath { get; set; }
    }
}
