namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// How the market regime of the index is read
    /// </summary>
    public enum RegimeMethod
    {
        SMA,
        HullMA,
        ADX,
        DualEMA
    }

    /// <summary>
    /// Regime assumed when the index has too little data on a date
    /// </summary>
    public enum RegimeFallback
    {
        Bullish,
        Bearish
    }

    /// <summary>
    /// Regime filter settings: the index is bullish when its close is above the SMA/Hull MA
    /// (by BufferPercent), when ADX is above Threshold with +DI over -DI, or when the fast EMA
    /// (Period) is above the slow EMA (Period2) by SeparationPercent; for ConfirmationBars bars in a row.
    /// </summary>
    public class RegimeConfiguration
    {
        public RegimeMethod Method { get; set; } = RegimeMethod.SMA;
        public int Period { get; set; } = 100;
        public int Period2 { get; set; } = 50;
        public double Threshold { get; set; } = 25;
        public double BufferPercent { get; set; }
        public double SeparationPercent { get; set; }
        public int ConfirmationBars { get; set; } = 1;
        public RegimeFallback DefaultWhenMissing { get; set; } = RegimeFallback.Bullish;
    }
}
