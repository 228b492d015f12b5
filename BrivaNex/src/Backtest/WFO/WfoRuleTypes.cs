using System;
using System.Collections.Generic;
using BrivaNex.Models;

namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Parameter definition for dynamic WFO testing
    /// </summary>
    public class ParameterDefinition
    {
        public string Name { get; set; }
        public object MinValue { get; set; }
        public object MaxValue { get; set; }
        /// <summary>
        /// Null for list definitions. For ranges it must have the same boxed type as MinValue.
        /// </summary>
        public object StepSize { get; set; }
        /// <summary>
        /// Taken from the runtime type of MinValue, or of the first list value. Range(…, 10, …) and
        /// Range(…, 10.0, …) are therefore walked differently.
        /// </summary>
        public Type ValueType { get; set; }
        
        /// <summary>
        /// Optional list of specific values to test for this parameter (overrides MinValue/MaxValue/StepSize)
        /// </summary>
        public object[] ValueList { get; set; }
        
        /// <summary>
        /// True if this parameter uses a discrete value list instead of range
        /// </summary>
        public bool UseValueList => ValueList != null && ValueList.Length > 0;
        
        /// <summary>
        /// Private constructor - use static factory methods to create definitions
        /// </summary>
        private ParameterDefinition()
        {
        }

        /// <summary>
        /// Create a parameter definition that tests a continuous range of values
        /// </summary>
        public static ParameterDefinition Range(string name, object minValue, object maxValue, object stepSize)
        {
            // A null minValue throws here through GetType.
            return new ParameterDefinition
            {
                Name = name,
                MinValue = minValue,
                MaxValue = maxValue,
                StepSize = stepSize,
                ValueType = minValue.GetType(),
                ValueList = null
            };
        }

        /// <summary>
        /// Create a parameter definition that tests a specific list of discrete values
        /// </summary>
        public static ParameterDefinition List(string name, params object[] values)
        {
            // An empty list is rejected because ValueType and MinValue are read from values[0].
            if (values == null || values.Length == 0)
                throw new ArgumentException("Value list cannot be null or empty", nameof(values));

            // MinValue and MaxValue are the first and last entries, not the smallest and largest.
            // List("x", 5, 2, 9) gives 5 and 9.
            return new ParameterDefinition
            {
                Name = name,
                ValueList = values,
                ValueType = values[0].GetType(),
                MinValue = values[0],
                MaxValue = values[values.Length - 1],
                StepSize = null
            };
        }

        /// <summary>
        /// Constructor for continuous range parameters
        /// </summary>
        [Obsolete("Use ParameterDefinition.Range() for clarity")]
        public ParameterDefinition(string name, object minValue, object maxValue, object stepSize) : this()
        {
            Name = name;
            MinValue = minValue;
            MaxValue = maxValue;
            StepSize = stepSize;
            // A null minValue throws here, as in Range.
            ValueType = minValue.GetType();
            ValueList = null;
        }

        /// <summary>
        /// Constructor for discrete value list parameters
        /// </summary>
        [Obsolete("Use ParameterDefinition.List() for clarity")]
        public ParameterDefinition(string name, params object[] values) : this()
        {
            if (values == null || values.Length == 0)
                throw new ArgumentException("Value list cannot be null or empty", nameof(values));
                
            Name = name;
            ValueList = values;
            ValueType = values[0].GetType();
            MinValue = values[0];
            MaxValue = values[values.Length - 1];
            StepSize = null;
        }
    }

    /// <summary>
    /// Result of signal generation containing entry and exit signals
    /// </summary>
    public class SignalResult
    {
        public bool EnterLong { get; set; }
        public bool EnterShort { get; set; }
        public bool ExitLong { get; set; }
        public bool ExitShort { get; set; }
    }

    /// <summary>
    /// Position state for optimization purposes
    /// </summary>
    public class PositionState
    {
        public int Position { get; set; } // 1 = long, -1 = short, 0 = flat
        public double EntryPrice { get; set; }
    }

    /// <summary>
    /// Result of profit/loss simulation
    /// </summary>
    public class ProfitLossResult
    {
        public double ProfitLoss { get; set; }
        public PositionState FinalPositionState { get; set; }
    }

    /// <summary>
    /// Cache key of a data series for the WFO rules: the bar count, the first and last timestamps
    /// to the minute and a hash of the closes. An empty list throws at First().
    /// </summary>
    public static class WfoDataKey
    {
        public static string For(List<MarketData> data) =>
            $"{data.Count}_{data.First().DateTime:yyyyMMddHHmm}_{data.Last().DateTime:yyyyMMddHHmm}_{data.Aggregate(17, (h, d) => unchecked(h * 31 + d.Close.GetHashCode()))}";
    }
}
