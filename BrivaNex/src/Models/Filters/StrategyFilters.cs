namespace BrivaNex.Models.Filters
{
    /// <summary>
    /// Container for all filter conditions for a specific direction (long or short)
    /// </summary>
    public class StrategyFilters
    {
        /// <summary>
        /// ADX indicator filter
        /// </summary>
        public FilterCondition ADXFilter { get; set; } = new FilterCondition();

        /// <summary>
        /// Hull Moving Average filter
        /// </summary>
        public FilterCondition HullMAFilter { get; set; } = new FilterCondition();

        /// <summary>
        /// RSI indicator filter
        /// </summary>
        public FilterCondition RSIFilter { get; set; } = new FilterCondition();

        /// <summary>
        /// How to combine multiple filters
        /// </summary>
        public FilterLogic Logic { get; set; } = FilterLogic.AND;

        /// <summary>
        /// Count how many filters are currently enabled
        /// </summary>
        public int CountActiveFilters()
        {
            // Covers exactly the three filters. A new filter has to be added here, in
            // HasAnyEnabled and in Clone.
            int count = 0;
            if (ADXFilter.Enabled) count++;
            if (HullMAFilter.Enabled) count++;
            if (RSIFilter.Enabled) count++;
            return count;
        }

        /// <summary>
        /// Check if any filters are enabled
        /// </summary>
        public bool HasAnyEnabled()
        {
            return ADXFilter.Enabled || HullMAFilter.Enabled || RSIFilter.Enabled;
        }

        /// <summary>
        /// Create default filter set for long entries
        /// </summary>
        public static StrategyFilters CreateDefaultLong()
        {
            // Every filter starts disabled. The ADX threshold is the same for long and short,
            // while the Hull MA and RSI operators are mirrored in CreateDefaultShort. For the Hull
            // MA filter, Value is 0 because that comparison uses PriceReference instead.
            return new StrategyFilters
            {
                ADXFilter = new FilterCondition
                {
                    Enabled = false,
                    Operator = ComparisonOperator.GreaterThan,
                    Value = 20.0
                },
                HullMAFilter = new FilterCondition
                {
                    Enabled = false,
                    Operator = ComparisonOperator.GreaterThan,
                    PriceReference = PriceType.Close,
                    Value = 0.0  // Not used for this comparison
                },
                RSIFilter = new FilterCondition
                {
                    Enabled = false,
                    Operator = ComparisonOperator.LessThan,
                    Value = 30.0
                },
                Logic = FilterLogic.AND
            };
        }

        /// <summary>
        /// Create default filter set for short entries
        /// </summary>
        public static StrategyFilters CreateDefaultShort()
        {
            // Mirror of the long defaults: Hull MA uses LessThan instead of GreaterThan, and RSI
            // uses GreaterThan 70 instead of LessThan 30.
            return new StrategyFilters
            {
                ADXFilter = new FilterCondition
                {
                    Enabled = false,
                    Operator = ComparisonOperator.GreaterThan,
                    Value = 20.0
                },
                HullMAFilter = new FilterCondition
                {
                    Enabled = false,
                    Operator = ComparisonOperator.LessThan,
                    PriceReference = PriceType.Close,
                    Value = 0.0  // Not used for this comparison
                },
                RSIFilter = new FilterCondition
                {
                    Enabled = false,
                    Operator = ComparisonOperator.GreaterThan,
                    Value = 70.0
                },
                Logic = FilterLogic.AND
            };
        }

        /// <summary>
        /// Create a deep copy of this filter set
        /// </summary>
        public StrategyFilters Clone()
        {
            // Each condition is cloned, so editing the copy's filters never changes this instance.
            // Only Logic is copied by assignment.
            return new StrategyFilters
            {
                ADXFilter = this.ADXFilter.Clone(),
                HullMAFilter = this.HullMAFilter.Clone(),
                RSIFilter = this.RSIFilter.Clone(),
                Logic = this.Logic
            };
        }
    }
}
