/*
 * Tags for classifying indicators: one primary category from a plain enum, and any mix of
 * secondary traits from a flags enum.
 */
namespace BrivaNex.Models
{
    public enum IndicatorPrimaryTag
    {
        None,
        Trend,
        Momentum,
        Regime,
        MeanReversion,
        PositionSizing,
        SqueezeSetup,
        Confirmation,
        MachineLearning,
        BB,
        Chart,
        Cycle,
        LaguerreFamily,
        Moving_Averages,
        Oscillator,
        Others,
        ProprietaryIndicators,
        Ranging,
        Reversal,
        Smoothing,
        Utility,
        Volatility
    }

    /// <summary>
    /// Each member is a distinct bit, so tags combine with |. For example, RSI | Stochastic is 1 +
    /// 2 = 3, and a tag is present when (value &amp; tag) != 0. The highest bit used is 1 &lt;&lt;
    /// 23, which fits in an int.
    /// </summary>
    [System.Flags]
    public enum IndicatorSecondaryTag
    {
        None = 0,
        RSI = 1 << 0,
        Stochastic = 1 << 1,
        Ehlers = 1 << 2,
        Schaff = 1 << 3,
        Jurik = 1 << 4,
        Averages = 1 << 5,
        Bands = 1 << 6,
        ATR = 1 << 7,
        Volume = 1 << 8,
        Adaptive = 1 << 9,
        Ichimoku = 1 << 10,
        Cyclical = 1 << 11,
        Directional = 1 << 12,
        FIR = 1 << 13,
        General = 1 << 14,
        HistoricalVolatility = 1 << 15,
        MA = 1 << 16,
        MeanReversion = 1 << 17,
        Oscillator = 1 << 18,
        Price = 1 << 19,
        SmoothingBased = 1 << 20,
        Volatility = 1 << 21,
        VolatilityBased = 1 << 22,
        VolatilityIndicators = 1 << 23
    }
}
