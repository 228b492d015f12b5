namespace BrivaNex.Models
{
    /// <summary>
    /// Defines how an area fill is placed relative to its levels
    /// </summary>
    public enum AreaFillType
    {
        AboveLevel,
        BelowLevel,
        BetweenLevels
    }

    /// <summary>
    /// Defines how bars are colored
    /// </summary>
    public enum BarColorType
    {
        Simple,
        ThresholdBased,
        ValueBased,
        Gradient
    }

    /// <summary>
    /// Resolution of the loaded market data
    /// </summary>
    public enum DataResolution
    {
        /// <summary>
        /// Separate from DataSourceType, which also lists web-fed sources.
        /// </summary>
        FiveMin,
        ThirtyMin,
        Daily
    }

    /// <summary>
    /// Arrangement of chart windows
    /// </summary>
    public enum TileMode
    {
        Horizontal,
        Vertical,
        Grid,
        Cascade
    }
}
