namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Indicator classification used by the optimization engine.
    /// </summary>
    public enum IndicatorType
    {
        /// <summary>
        /// Separate from IndicatorCategory and IndicatorPrimaryTag, which classify indicators for
        /// the UI.
        /// </summary>
        RSI,
        MACD,
        CCI,
        CMO,
        Universal,
        ADX,
        ZeroLag  // Jurik HMA Colored (Simple/Optimal toggle)
    }
}
