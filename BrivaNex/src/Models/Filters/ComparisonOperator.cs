namespace BrivaNex.Models.Filters
{
    /// <summary>
    /// Comparison operator used when evaluating filter conditions.
    /// Shared across ScanEngine and StrategyManagement filter modules.
    /// </summary>
    public enum ComparisonOperator
    {
        GreaterThan,
        GreaterOrEqual,
        LessThan,
        LessOrEqual,
        Equal,
        NotEqual,
        /// <summary>
        /// Rising and Falling describe a direction rather than a comparison with a fixed level.
        /// </summary>
        Rising,
        Falling
    }
}
