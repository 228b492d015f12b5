namespace BrivaNex.Models
{
    /// <summary>
    /// Represents the category of an indicator for UI sorting and organization
    /// </summary>
    public enum IndicatorCategory
    {
        /// <summary>
        /// Trend-related indicators (trend direction, trend arrows)
        /// </summary>
        TrendDirection,

        /// <summary>
        /// Momentum oscillators (Stochastic, MACD, CCI, etc.)
        /// </summary>
        Momentum,

        /// <summary>
        /// RSI-based indicators
        /// </summary>
        RSI,

        /// <summary>
        /// Trend strength indicators (ADX, DMI, Aroon, etc.)
        /// </summary>
        TrendStrength,

        /// <summary>
        /// Volume-based indicators (OBV, Chaikin Money Flow, etc.)
        /// </summary>
        VolumeAnalysis,

        /// <summary>
        /// Volatility indicators (ATR, Bollinger Bands, Keltner Channel, etc.)
        /// </summary>
        Volatility,

        /// <summary>
        /// External library indicators (RT_, QQE_, SqueezePlus, Schaff)
        /// </summary>
        SmartIndicators,

        /// <summary>
        /// Other indicators that don't fit other categories (gaps, breakouts, Smart_Alerts, etc.)
        /// </summary>
        Other,

        /// <summary>
        /// Categories named by the indicator plug-ins
        /// </summary>
        Advanced,
        Custom,
        Indicator,
        MLPattern,
        Oscillator,
        OscillatorMomentum,
        Panel,
        PriceBased,
        RelativePerformance,
        Trend,
        TrendIndicator
    }
}
