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
        MachineLearning
    }

    /// <summary>
    /// These are flags: combine tags with | and test them with HasFlag or a bitwise AND.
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
        Ichimoku = 1 << 10
    }
}
