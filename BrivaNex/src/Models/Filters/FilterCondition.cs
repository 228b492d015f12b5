namespace BrivaNex.Models.Filters
{
    /// <summary>
    /// Represents a single filter condition with operator and value
    /// </summary>
    public class FilterCondition
    {
        /// <summary>
        /// Whether this filter is enabled
        /// </summary>
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Comparison operator
        /// </summary>
        public ComparisonOperator Operator { get; set; } = ComparisonOperator.GreaterThan;

        /// <summary>
        /// Threshold value for comparison
        /// </summary>
        public double Value { get; set; } = 0;

        /// <summary>
        /// Price reference (Open/High/Low/Close) - only used for comparison filters
        /// </summary>
        public PriceType PriceReference { get; set; } = PriceType.Open;

        /// <summary>
        /// Create a copy of this filter condition
        /// </summary>
        public FilterCondition Clone()
        {
            // Copies every property. A property added to the class must also be added here, or
            // clones will silently reset it to its default.
            return new FilterCondition
            {
                Enabled = this.Enabled,
                Operator = this.Operator,
                Value = this.Value,
                PriceReference = this.PriceReference
            };
        }
    }
}
