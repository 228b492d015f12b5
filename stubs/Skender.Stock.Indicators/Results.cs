// Stand-in replacement for the Skender.Stock.Indicators library: the result types, one per bar, null until the look-back is filled.
namespace Skender.Stock.Indicators
{
    public abstract class ResultBase { public DateTime Date { get; set; } }

    public class SmaResult : ResultBase { public double? Sma { get; set; } }
    public class EmaResult : ResultBase { public double? Ema { get; set; } }
    public class WmaResult : ResultBase { public double? Wma { get; set; } }
    public class HmaResult : ResultBase { public double? Hma { get; set; } }
    public class RsiResult : ResultBase { public double? Rsi { get; set; } }
    public class CciResult : ResultBase { public double? Cci { get; set; } }
    public class CmoResult : ResultBase { public double? Cmo { get; set; } }
    public class AtrResult : ResultBase { public double? Atr { get; set; } }
    public class MfiResult : ResultBase { public double? Mfi { get; set; } }
    public class StcResult : ResultBase { public double? Stc { get; set; } }
    public class ParabolicSarResult : ResultBase { public double? Sar { get; set; } }

    public class AdxResult : ResultBase
    {
        public double? Pdi { get; set; }
        public double? Mdi { get; set; }
        public double? Adx { get; set; }
    }

    /// <summary>
    /// Skender's MacdResult also has FastEma and SlowEma; this stub does not.
    /// </summary>
    public class MacdResult : ResultBase
    {
        public double? Macd { get; set; }
        public double? Signal { get; set; }
        public double? Histogram { get; set; }
    }

    /// <summary>
    /// Skender's version also has PercentB, ZScore and Width; this stub does not.
    /// </summary>
    public class BollingerBandsResult : ResultBase
    {
        public double? Sma { get; set; }
        public double? UpperBand { get; set; }
        public double? LowerBand { get; set; }
    }

    /// <summary>
    /// Skender's StochResult also has PercentJ; this stub does not.
    /// </summary>
    public class StochResult : ResultBase
    {
        public double? Oscillator { get; set; }
        public double? Signal { get; set; }
        public double? K => Oscillator;
        public double? D => Signal;
    }

    public class StochRsiResult : ResultBase
    {
        public double? StochRsi { get; set; }
        public double? Signal { get; set; }
    }

    public class SmiResult : ResultBase
    {
        public double? Smi { get; set; }
        public double? Signal { get; set; }
    }

    public class SuperTrendResult : ResultBase
    {
        public decimal? SuperTrend { get; set; }
        public decimal? UpperBand { get; set; }
        public decimal? LowerBand { get; set; }
    }

    public class SlopeResult : ResultBase
    {
        public double? Slope { get; set; }
        public double? RSquared { get; set; }
        public decimal? Line { get; set; }
    }

    public class HtlResult : ResultBase
    {
        public int? DcPeriods { get; set; }
    }
}
