namespace BrivaNex.AlgoSetup.Models
{
    /// <summary>Controls which trade entry directions the engine accepts.</summary>
    public enum TradeDirection        { Long = 1, Short = 2, Both = 3 }

    /// <summary>Controls which entry directions are accepted in a separate forward WFO run.</summary>
    public enum TradeDirectionFilter  { Both = 0, LongOnly = 1, ShortOnly = 2 }
}
