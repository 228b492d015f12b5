using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex
{
    /// <summary>
    /// Helper class for generating area fill data series for oscillator indicators
    /// Creates overbought and oversold shaded areas
    /// </summary>
    public static class AreaFillHelper
    {
        /// <summary>
        /// Configuration for an area fill
        /// </summary>
        public class FillConfiguration
        {
            public string Name { get; set; }                    // e.g., "Overbought", "Oversold"
            public double LevelValue { get; set; }              // Level value (e.g., 70 or -70)
            public FillType Type { get; set; }                    // AboveLevel or BelowLevel
            public string LowerSeriesKey { get; set; }            // Key for lower bound data series
            public string UpperSeriesKey { get; set; }            // Key for upper bound data series
        }

        /// <summary>
        /// Type of area fill
        /// </summary>
        public enum FillType
        {
            AboveLevel,          // Fill above the level (e.g., overbought)
            BelowLevel,          // Fill below the level (e.g., oversold)
            BetweenLevels        // Fill between two levels
        }

        /// <summary>
        /// Creates area fill data series based on indicator values and fill configurations
        /// </summary>
        /// <param name="indicatorValues">The indicator's calculated values</param>
        /// <param name="fillConfigs">List of fill configurations</param>
        /// <param name="dataPoints">Number of data points (should match indicatorValues.Count)</param>
        /// <returns>Dictionary of series name to data values</returns>
        public static Dictionary<string, List<double>> CreateFillSeries(
            List<double> indicatorValues,
            List<FillConfiguration> fillConfigs,
            int dataPoints)
        {
            // indicatorValues must hold exactly dataPoints values. The fill pass reads indices
            // below dataPoints, while HandleCrossings writes the fill lists up to
            // indicatorValues.Count.
            var result = new Dictionary<string, List<double>>();

            foreach (var config in fillConfigs)
            {
                // NaN marks bars with no fill, which leaves gaps in the shaded area. NaN indicator
                // values fail both comparisons and stay unfilled, and BetweenLevels leaves both
                // lists entirely NaN.
                var lowerValues = Enumerable.Repeat(double.NaN, dataPoints).ToList();
                var upperValues = Enumerable.Repeat(double.NaN, dataPoints).ToList();

                for (int i = 0; i < dataPoints; i++)
                {
                    var value = indicatorValues[i];

                    switch (config.Type)
                    {
                        case FillType.AboveLevel:
                            // Fill from the level to the indicator value when value > level
                            if (value > config.LevelValue)
                            {
                                lowerValues[i] = config.LevelValue;
                                upperValues[i] = value;
                            }
                            break;

                        case FillType.BelowLevel:
                            // Fill from the indicator value to the level when value < level
                            if (value < config.LevelValue)
                            {
                                lowerValues[i] = value;
                                upperValues[i] = config.LevelValue;
                            }
                            break;

                        case FillType.BetweenLevels:
                            // Not handled here - would need two additional config parameters
                            break;
                    }
                }

                // Handle level crossings by collapsing the fill onto the level
                HandleCrossings(indicatorValues, config, lowerValues, upperValues);

                // Store the series
                result[config.LowerSeriesKey] = lowerValues;
                // Results are keyed by series key, so a later config with the same keys replaces
                // an earlier one.
                result[config.UpperSeriesKey] = upperValues;
            }

            return result;
        }

        /// <summary>
        /// Creates additional series containing the horizontal levels for fill reference
        /// </summary>
        /// <param name="levels">Dictionary of seriesName -> levelValue</param>
        /// <param name="dataPoints">Number of data points</param>
        /// <returns>Dictionary of series names to constant value series</returns>
        public static Dictionary<string, List<double>> CreateLevelSeries(
            Dictionary<string, double> levels,
            int dataPoints)
        {
            var result = new Dictionary<string, List<double>>();

            foreach (var level in levels)
            {
                // Each level gets its own list of dataPoints copies of its value, and dataPoints 0
                // gives empty lists.
                result[level.Key] = Enumerable.Repeat(level.Value, dataPoints).ToList();
            }

            return result;
        }

        /// <summary>
        /// Handles situations where oscillator crosses level levels
        /// Creates smooth filling by staying at level until crossing
        /// </summary>
        /// <param name="indicatorValues">Indicator values</param>
        /// <param name="config">Fill configuration</param>
        /// <param name="lowerValues">Lower bound values to be modified</param>
        /// <param name="upperValues">Upper bound values to be modified</param>
        private static void HandleCrossings(
            List<double> indicatorValues,
            FillConfiguration config,
            List<double> lowerValues,
            List<double> upperValues)
        {
            // Checks each pair of consecutive bars. At a crossing, the neighbouring bar on the
            // outside is pinned to a zero-height fill at the level, so the shaded area starts and
            // ends on the level line instead of stopping at the last bar beyond it. A bar between
            // two crossings gets the same level values from both.
            var dataPoints = indicatorValues.Count;

            for (int i = 1; i < dataPoints; i++)
            {
                var currentValue = indicatorValues[i];
                var prevValue = indicatorValues[i - 1];

                switch (config.Type)
                {
                    case FillType.AboveLevel:
                        // Crossing above level: fill from level up to crossing point
                        if (prevValue <= config.LevelValue && currentValue > config.LevelValue)
                        {
                            // Force level filling at previous bar
                            lowerValues[i - 1] = config.LevelValue;
                            upperValues[i - 1] = config.LevelValue;
                        }
                        // Crossing below level: fill from level down to crossing point
                        else if (prevValue > config.LevelValue && currentValue <= config.LevelValue)
                        {
                            // Force level filling at current bar
                            lowerValues[i] = config.LevelValue;
                            upperValues[i] = config.LevelValue;
                        }
                        break;

                    case FillType.BelowLevel:
                        // Crossing below level (negative): fill from level down to crossing
                        if (prevValue >= config.LevelValue && currentValue < config.LevelValue)
                        {
                            // Force level filling at previous bar
                            lowerValues[i - 1] = config.LevelValue;
                            upperValues[i - 1] = config.LevelValue;
                        }
                        // Crossing above level: fill from level up to crossing
                        else if (prevValue < config.LevelValue && currentValue >= config.LevelValue)
                        {
                            // Force level filling at current bar
                            lowerValues[i] = config.LevelValue;
                            upperValues[i] = config.LevelValue;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Creates fill configuration for typical oscillator (0-based with fixed levels)
        /// </summary>
        /// <param name="indicatorPrefix">Name prefix for the indicator (e.g., "CFB")</param>
        /// <param name="resistanceLevel">Overbought level (e.g., 70)</param>
        /// <param name="supportLevel">Oversold level (e.g., -70)</param>
        /// <returns>List of fill configurations</returns>
        public static List<FillConfiguration> CreateOscillatorFillConfigs(
            string indicatorPrefix,
            double resistanceLevel,
            double supportLevel)
        {
            // Series keys come from indicatorPrefix, so two indicators sharing a prefix produce
            // colliding keys.
            return new List<FillConfiguration>
            {
                // Overbought fill (fill area above level)
                new FillConfiguration
                {
                    Name = "Overbought",
                    LevelValue = resistanceLevel,
                    Type = FillType.AboveLevel,
                    LowerSeriesKey = $"{indicatorPrefix}_FillLower",
                    UpperSeriesKey = $"{indicatorPrefix}_FillUpper"
                },
                // Oversold fill (fill area below level)
                new FillConfiguration
                {
                    Name = "Oversold",
                    LevelValue = supportLevel,
                    Type = FillType.BelowLevel,
                    LowerSeriesKey = $"{indicatorPrefix}_SupportFillLower",
                    UpperSeriesKey = $"{indicatorPrefix}_SupportFillUpper"
                }
            };
        }
    }
}
