namespace BrivaNex.Models.Filters
{
    /// <summary>
    /// Determines how a filter condition should read its value from bar data.
    /// </summary>
    public enum PriceType
    {
        /// <summary>Compare against bar.Close.</summary>
        Close,

        /// <summary>Compare against bar.Open.</summary>
        Open,

        /// <summary>Compare against bar.High.</summary>
        High,

        /// <summary>Compare against bar.Low.</summary>
        Low,

        /// <summary>Compare against a numeric indicator value from bar data.</summary>
        NumericValue
    }
}
