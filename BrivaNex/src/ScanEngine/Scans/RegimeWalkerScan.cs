/*
 * Computes a market regime for one symbol and returns a DataTable that always holds exactly one
 * row. Bars become Skender quotes, then a linear-regression slope with R² is computed over _length
 * bars and ATR over _atrLength bars. The slope is scaled into ATR units to give a direction score,
 * and GetRegimeCode combines that score with R² into one of six codes. The last bar's code drives
 * the displayed texts and colours through GetRegimeDetails, and GetRegimeRank compares it with the
 * previous bar's code to fill the Change column. Short input, missing indicator values and thrown
 * exceptions each produce a placeholder row instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Skender.Stock.Indicators;
using BrivaNex.Models;

namespace BrivaNex.ScanEngine.Scans
{
    /// <summary>
    /// All configuration is held in readonly fields set once by the constructor, so Run keeps no
    /// state between calls and each call builds its own table.
    /// </summary>
    public class RegimeWalkerScan : IScan
    {
        /// <summary>
        /// Window for the regression slope and R². It is also the multiplier that turns the per-bar
        /// slope into a move over the whole window.
        /// </summary>
        private readonly int _length;
        /// <summary>
        /// Read only by BarsRequired, where it adds extra bars to the minimum input size; Run does
        /// not otherwise use it.
        /// </summary>
        private readonly int _velocityLength;
        private readonly int _atrLength;
        /// <summary>
        /// Symmetric band for the direction score: above +threshold is up, below -threshold is
        /// down, and anything in between is neutral.
        /// </summary>
        private readonly double _directionThreshold;
        /// <summary>
        /// R² cutoff that separates the stable regimes (trend or flat) from the fragile and choppy
        /// ones.
        /// </summary>
        private readonly double _stabilityThreshold;

        public string Name => "Regime Walker";

        /// <summary>
        /// Each display column is followed by a matching *_Background column that carries its
        /// colour, either as a hex string or a named colour.
        /// </summary>
        public List<string> OutputColumns => new()
        {
            "Symbol",
            "Interprete",
            "Interprete_Background",
            "Bias",
            "Bias_Background",
            "Confidence",
            "Confidence_Background",
            "Action",
            "Action_Background",
            "Change",
            "Change_Background"
        };

        /// <summary>
        /// With the defaults this is max(20, 20) + 5 + 10 = 35 bars. Run compares the input count
        /// against this value before doing any calculation.
        /// </summary>
        public int BarsRequired => Math.Max(_length, _atrLength) + _velocityLength + 10;

        /// <summary>
        /// Passes the same values that the optional parameters already default to.
        /// </summary>
        public RegimeWalkerScan() : this(20, 5, 20, 0.5, 0.5) { }

        public RegimeWalkerScan(
            int length = 20,
            int velocityLength = 5,
            int atrLength = 20,
            double directionThreshold = 0.5,
            double stabilityThreshold = 0.5)
        {
            _length = length;
            _velocityLength = velocityLength;
            _atrLength = atrLength;
            _directionThreshold = directionThreshold;
            _stabilityThreshold = stabilityThreshold;
        }

        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            var dt = new DataTable();
            
            dt.Columns.Add("Symbol");
            dt.Columns.Add("Interprete", typeof(string));
            dt.Columns.Add("Interprete_Background", typeof(string));
            dt.Columns.Add("Bias", typeof(string));
            dt.Columns.Add("Bias_Background", typeof(string));
            dt.Columns.Add("Confidence", typeof(string));
            dt.Columns.Add("Confidence_Background", typeof(string));
            dt.Columns.Add("Action", typeof(string));
            dt.Columns.Add("Action_Background", typeof(string));
            dt.Columns.Add("Change", typeof(string));
            dt.Columns.Add("Change_Background", typeof(string));

            // Instead of returning an empty table, this adds a labelled placeholder row so the
            // symbol still appears in the results.
            if (marketData == null || marketData.Count < BarsRequired)
            {
                var emptyRow = dt.NewRow();
                emptyRow["Symbol"] = symbol;
                emptyRow["Interprete"] = "Insufficient Data";
                emptyRow["Interprete_Background"] = "Gray";
                emptyRow["Bias"] = "N/A";
                emptyRow["Bias_Background"] = "Transparent";
                emptyRow["Confidence"] = "N/A";
                emptyRow["Confidence_Background"] = "Transparent";
                emptyRow["Action"] = "N/A";
                emptyRow["Action_Background"] = "Transparent";
                emptyRow["Change"] = "";
                emptyRow["Change_Background"] = "Transparent";
                dt.Rows.Add(emptyRow);
                return dt;
            }

            try
            {
                // Casting double to decimal throws OverflowException for NaN, infinity or
                // out-of-range values. Such an exception is caught below and turned into an
                // "Error" row.
                var quotes = marketData.Select(m => new Quote
                {
                    Date = m.DateTime,
                    Open = (decimal)m.Open,
                    High = (decimal)m.High,
                    Low = (decimal)m.Low,
                    Close = (decimal)m.Close,
                    Volume = (decimal)m.Volume
                }).ToList();

                // Calculate Slope and ATR
                var slopeResults = quotes.GetSlope(_length).ToList();
                // Skender returns one result per quote in input order, with null values during
                // warm-up. This keeps the same index aligned across quotes, slope results and ATR
                // results.
                var atrResults = quotes.GetAtr(_atrLength).ToList();

                // Get latest (current) regime
                int lastIndex = slopeResults.Count - 1;
                // The previous bar's regime is computed the same way and is used only to fill the
                // Change column.
                int previousIndex = lastIndex - 1;

                // Warm-up nulls at the last index, or fewer than two results, lead to a "Calc
                // Error" row. The ! operators below rely on this check having passed.
                if (lastIndex < 1 || !slopeResults[lastIndex].Slope.HasValue || 
                    !slopeResults[lastIndex].RSquared.HasValue || !atrResults[lastIndex].Atr.HasValue)
                {
                    var emptyRow = dt.NewRow();
                    emptyRow["Symbol"] = symbol;
                    emptyRow["Interprete"] = "Calc Error";
                    emptyRow["Interprete_Background"] = "Gray";
                    emptyRow["Bias"] = "N/A";
                    emptyRow["Bias_Background"] = "Transparent";
                    emptyRow["Confidence"] = "N/A";
                    emptyRow["Confidence_Background"] = "Transparent";
                    emptyRow["Action"] = "N/A";
                    emptyRow["Action_Background"] = "Transparent";
                    emptyRow["Change"] = "";
                    emptyRow["Change_Background"] = "Transparent";
                    dt.Rows.Add(emptyRow);
                    return dt;
                }

                // Calculate current regime
                double currentSlope = (double)slopeResults[lastIndex].Slope!.Value;
                double currentStability = (double)slopeResults[lastIndex].RSquared!.Value;
                double currentAtr = (double)atrResults[lastIndex].Atr!.Value;
                // Slope per bar times _length gives the price move over the window, and dividing
                // by ATR expresses it in volatility units. For example, slope 0.3, length 20 and
                // ATR 4 give 0.3 × 20 / 4 = 1.5, which is above 0.5 and so counts as up. A zero
                // ATR forces a direction of 0, which lands in FLAT or CHOPPY.
                double currentDirection = currentAtr > 0 ? currentSlope * _length / currentAtr : 0;
                double currentDisplayStability = currentStability;
                int currentRegime = GetRegimeCode(currentDirection, currentDisplayStability, _directionThreshold, _stabilityThreshold);

                // Get regime details for current
                var currentDetails = GetRegimeDetails(currentRegime);

                // Check if regime quality changed from previous
                int previousRegime = 0;
                // These stay blank and Transparent when the regime is unchanged or when the
                // previous bar lacks indicator values.
                string changeText = "";
                string changeBackground = "Transparent";

                // All three previous values must be present; otherwise the comparison is skipped
                // instead of treated as an error.
                if (previousIndex >= 0 && slopeResults[previousIndex].Slope.HasValue && 
                    slopeResults[previousIndex].RSquared.HasValue && atrResults[previousIndex].Atr.HasValue)
                {
                    double previousSlope = (double)slopeResults[previousIndex].Slope!.Value;
                    double previousStability = (double)slopeResults[previousIndex].RSquared!.Value;
                    double previousAtr = (double)atrResults[previousIndex].Atr!.Value;
                    double previousDirection = previousAtr > 0 ? previousSlope * _length / previousAtr : 0;
                    double previousDisplayStability = previousStability;
                    previousRegime = GetRegimeCode(previousDirection, previousDisplayStability, _directionThreshold, _stabilityThreshold);

                    if (currentRegime != previousRegime)
                    {
                        // A lower rank means a more bullish regime. For example, previous CHOPPY
                        // (rank 4) to current FRAGILE UP (rank 2) gives 2 < 4, so the text is "▲
                        // from CHOPPY". Distinct codes 1 to 6 map to distinct ranks, so the else
                        // branch is reached only on a real downgrade.
                        int currentRank = GetRegimeRank(currentRegime);
                        int previousRank = GetRegimeRank(previousRegime);
                        string previousName = GetRegimeShortName(previousRegime);

                        if (currentRank < previousRank)
                        {
                            // Regime improved
                            changeText = $"▲ from {previousName}";
                            changeBackground = "#90EE90"; // Green
                        }
                        else
                        {
                            // Regime worsened
                            changeText = $"▼ from {previousName}";
                            changeBackground = "#F08080"; // Red
                        }
                    }
                }

                var newRow = dt.NewRow();
                newRow["Symbol"] = symbol;
                newRow["Interprete"] = currentDetails.Interpretation;
                newRow["Interprete_Background"] = currentDetails.InterpreteColor;
                newRow["Bias"] = currentDetails.Bias;
                newRow["Bias_Background"] = currentDetails.BiasColor;
                newRow["Confidence"] = currentDetails.Confidence;
                newRow["Confidence_Background"] = currentDetails.ConfidenceColor;
                newRow["Action"] = currentDetails.Action;
                newRow["Action_Background"] = currentDetails.ActionColor;
                newRow["Change"] = changeText;
                newRow["Change_Background"] = changeBackground;

                dt.Rows.Add(newRow);
            }
            catch (Exception ex)
            {
                // The Bias column is reused to show the first 20 characters of the exception
                // message.
                var emptyRow = dt.NewRow();
                emptyRow["Symbol"] = symbol;
                emptyRow["Interprete"] = "Error";
                emptyRow["Interprete_Background"] = "Gray";
                emptyRow["Bias"] = ex.Message.Length > 20 ? ex.Message[..20] : ex.Message;
                emptyRow["Bias_Background"] = "Transparent";
                emptyRow["Confidence"] = "N/A";
                emptyRow["Confidence_Background"] = "Transparent";
                emptyRow["Action"] = "N/A";
                emptyRow["Action_Background"] = "Transparent";
                emptyRow["Change"] = "";
                emptyRow["Change_Background"] = "Transparent";
                dt.Rows.Add(emptyRow);
            }

            // Every path above adds exactly one row before reaching this return.
            return dt;
        }

        // Regime logic methods
        private int GetRegimeCode(double direction, double stability, double dirThreshold, double stabThreshold)
        {
            const int TREND_UP = 1;
            const int TREND_DOWN = 2;
            const int FRAGILE_UP = 3;
            const int FRAGILE_DOWN = 4;
            const int FLAT = 5;
            const int CHOPPY = 6;

            // R² exactly at the threshold counts as stable, while direction must strictly exceed
            // its band. So direction 0.5 with stability 0.5 and default thresholds gives FLAT.
            bool highStability = stability >= stabThreshold;

            if (highStability)
            {
                if (direction > dirThreshold) return TREND_UP;
                if (direction < -dirThreshold) return TREND_DOWN;
                return FLAT;
            }
            else
            {
                if (direction > dirThreshold) return FRAGILE_UP;
                if (direction < -dirThreshold) return FRAGILE_DOWN;
                return CHOPPY;
            }
        }

        /// <summary>
        /// GetRegimeCode only produces codes 1 to 6, so the default arm is not reached from Run.
        /// </summary>
        private int GetRegimeRank(int regimeCode)
        {
            // Lower rank = better regime
            // Order: TrendUp(1) > FragileUp(3) > Flat(5) > Choppy(6) > FragileDown(4) > TrendDown(2)
            return regimeCode switch
            {
                1 => 1, // TREND_UP
                3 => 2, // FRAGILE_UP
                5 => 3, // FLAT
                6 => 4, // CHOPPY
                4 => 5, // FRAGILE_DOWN
                2 => 6, // TREND_DOWN
                _ => 4  // Unknown - middle
            };
        }

        /// <summary>
        /// Used only for the "from" label in the Change column, naming the previous regime.
        /// </summary>
        private string GetRegimeShortName(int regimeCode)
        {
            return regimeCode switch
            {
                1 => "TREND UP",
                2 => "TREND DOWN",
                3 => "FRAGILE UP",
                4 => "FRAGILE DOWN",
                5 => "FLAT",
                6 => "CHOPPY",
                _ => "UNKNOWN"
            };
        }

        /// <summary>
        /// Maps each code to four text fields and four colours that Run copies straight into the
        /// row. Codes outside 1 to 6 fall back to the neutral UNKNOWN set.
        /// </summary>
        private RegimeResult GetRegimeDetails(int regimeCode)
        {
            return regimeCode switch
            {
                1 => new RegimeResult
                {
                    Interpretation = "STRUCTURED UPTREND",
                    InterpreteColor = "#00FF00", // Green
                    Bias = "BULLISH",
                    BiasColor = "#00FF00", // Green
                    Confidence = "HIGH",
                    ConfidenceColor = "#00BFFF", // Sky blue
                    Action = "Trend-following LONG strategies favored",
                    ActionColor = "#D4EDDA" // Green-ish
                },
                2 => new RegimeResult
                {
                    Interpretation = "STRUCTURED DOWNTREND",
                    InterpreteColor = "#FF0000", // Red
                    Bias = "BEARISH",
                    BiasColor = "#FF0000", // Red
                    Confidence = "HIGH",
                    ConfidenceColor = "#00BFFF", // Sky blue
                    Action = "Defensive positioning or SHORT strategies",
                    ActionColor = "#F8D7DA" // Red-ish
                },
                3 => new RegimeResult
                {
                    Interpretation = "FRAGILE UPSIDE",
                    InterpreteColor = "#FFFF00", // Yellow background
                    Bias = "Cautious BULL",
                    BiasColor = "#90EE90", // Light green
                    Confidence = "LOW",
                    ConfidenceColor = "#FFA500", // Orange
                    Action = "Momentum exists but unreliable - reduce size",
                    ActionColor = "#FFF3CD" // Yellow-ish
                },
                4 => new RegimeResult
                {
                    Interpretation = "FRAGILE DOWNSIDE",
                    InterpreteColor = "#FFFF00", // Yellow background
                    Bias = "Cautious BEAR",
                    BiasColor = "#FFB6C1", // Light pink
                    Confidence = "LOW",
                    ConfidenceColor = "#FFA500", // Orange
                    Action = "Weakness without conviction - reduce size",
                    ActionColor = "#FFF3CD" // Yellow-ish
                },
                5 => new RegimeResult
                {
                    Interpretation = "STABLE BUT FLAT",
                    InterpreteColor = "#808080", // Gray
                    Bias = "NEUTRAL",
                    BiasColor = "#808080", // Gray
                    Confidence = "MEDIUM",
                    ConfidenceColor = "#FFFF00", // Yellow
                    Action = "Range-bound conditions - mean reversion",
                    ActionColor = "#E2E3E5" // Gray-ish
                },
                6 => new RegimeResult
                {
                    Interpretation = "CHOPPY - NO EDGE",
                    InterpreteColor = "#00FFFF", // Cyan
                    Bias = "NONE",
                    BiasColor = "#00FFFF", // Cyan
                    Confidence = "VERY LOW",
                    ConfidenceColor = "#FF6347", // Tomato
                    Action = "Consider sitting out",
                    ActionColor = "#D1ECF1" // Cyan-ish
                },
                _ => new RegimeResult
                {
                    Interpretation = "UNKNOWN",
                    InterpreteColor = "Gray",
                    Bias = "N/A",
                    BiasColor = "Transparent",
                    Confidence = "N/A",
                    ConfidenceColor = "Transparent",
                    Action = "N/A",
                    ActionColor = "Transparent"
                }
            };
        }

        /// <summary>
        /// The defaults of empty text and Transparent match the neutral values used in the
        /// placeholder rows.
        /// </summary>
        private class RegimeResult
        {
            public string Interpretation { get; set; } = "";
            public string InterpreteColor { get; set; } = "Transparent";
            public string Bias { get; set; } = "";
            public string BiasColor { get; set; } = "Transparent";
            public string Confidence { get; set; } = "";
            public string ConfidenceColor { get; set; } = "Transparent";
            public string Action { get; set; } = "";
            public string ActionColor { get; set; } = "Transparent";
        }
    }
}
