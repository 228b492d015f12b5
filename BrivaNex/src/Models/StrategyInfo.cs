namespace BrivaNex.Models
{
    #region Enums
    /// <summary>
    /// Defines where an indicator should be plotted in the UI
    /// </summary>
    public enum PanelLocation
    {
        /// <summary>
        /// Plot on the main chart series
        /// </summary>
        MainChart,
        
        /// <summary>
        /// Plot on a separate panel/subchart
        /// </summary>
        SeparatePanel,
        
        /// <summary>
        /// Overlay on the price chart
        /// </summary>
        OverlayOnPrice,
        
        /// <summary>
        /// Custom panel location specified by the indicator
        /// </summary>
        Custom
    }

    /// <summary>
    /// Defines the type of plot for rendering
    /// </summary>
    public enum PlotType
    {
        /// <summary>Standard line chart (e.g., moving averages)</summary>
        Line,
        
        /// <summary>Histogram/bar chart (e.g., MACD histogram)</summary>
        Histogram,
        
        /// <summary>Dots/scatter plot (e.g., Parabolic SAR)</summary>
        Dots,
        
        /// <summary>Columns/bars (e.g., volume)</summary>
        Columns,
        
        /// <summary>Area/filled line chart (e.g., equity curves)</summary>
        Area,
        
        /// <summary>Candle series (for indicators that need OHLC display)</summary>
        Candle,

        /// <summary>Fill-above: fills gap between value and SmartLevel when SmartLevel > value</summary>
        FillAbove,

        /// <summary>Fill-below: fills gap between value and SmartLevel when SmartLevel &lt; value</summary>
        FillBelow
    }

    /// <summary>
    /// Defines color mode for plotting
    /// </summary>
    public enum PlotColorMode
    {
        /// <summary>Fixed color specified in PlotColor</summary>
        Fixed,
        
        /// <summary>Use application theme colors</summary>
        ThemeBased,
        
        /// <summary>Colors changed based on conditions (e.g., rising/falling)</summary>
        Conditional,

        /// <summary>Other names the indicator plug-ins use for the modes above</summary>
        Custom = Fixed,
        CustomColor = Fixed,
        CustomFixed = Fixed,
        Static = Fixed,
        Theme = ThemeBased,
        ThemeAuto = ThemeBased,
        ThemeColor = ThemeBased,
        ThemeColorIndex = ThemeBased,
        ThemeCycle = ThemeBased,
        ThemeDependent = ThemeBased,
        ThemeWithFocus = ThemeBased,
        Single = ThemeBased,
        Dynamic = ThemeBased,
        Directional = ThemeBased,
        PaletteColor = ThemeBased
    }

    /// <summary>
    /// Defines signal types that indicators can generate
    /// </summary>
    public enum SignalDirection
    {
        /// <summary>Long/bullish signal</summary>
        Long = 1,

        /// <summary>Short/bearish signal</summary>
        Short = 2,
        
        /// <summary>Both long and short signals</summary>
        Both = Long | Short
    }

    /// <summary>
    /// Defines conditional coloring logic for plots
    /// </summary>
    public enum ConditionalColorType
    {
        /// <summary>Color based on rising/falling (Optimal: green/red)</summary>
        RisingFalling,
        
        /// <summary>Color based on threshold (above = green, below = red)</summary>
        Threshold,
        
        /// <summary>Custom conditional logic (e.g., RSI overbought/oversold)</summary>
        Custom
    }
    #endregion
}
