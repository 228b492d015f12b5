// Stand-in replacement for the OoplesFinance.StockIndicators library: the enums BrivaNex names or
// parses from its settings strings.
namespace OoplesFinance.StockIndicators.Enums
{
    public enum MovingAvgType
    {
        SimpleMovingAverage,
        ExponentialMovingAverage,
        WeightedMovingAverage,
        WildersSmoothingMethod,
        Smma,
        McginleyDynamic
    }

    /// <summary>The price a calculation reads from each bar.</summary>
    public enum InputName
    {
        Close,
        UserInput,
        TypicalPrice,
        FullTypicalPrice,
        MedianPrice,
        WeightedClose
    }
}
