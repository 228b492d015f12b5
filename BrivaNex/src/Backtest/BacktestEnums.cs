/*
 * Enumerations for the backtest engine: how long/short conflicts are resolved, when fills happen,
 * how setups and trends are classified, how stops are checked and how stop distance is measured,
 * and the action taken on each bar.
 */
namespace BrivaNex.Backtest
{
    public enum ConflictResolution
    {
        PreferLong,
        PreferShort,
        Skip,
        Custom
    }

    public enum ExecutionTiming
    {
        AtClose,
        AtNextOpen
    }

    public enum SetupType
    {
        None,
        GapUp,
        GapDown,
        BreakoutUp,
        BreakoutDown,
        Ambiguous
    }

    public enum StopLossMethod
    {
        CloseOnly,
        IntraBar
    }

    public enum StopLossType
    {
        None,
        Percentage,
        FixedAmount,
        Points
    }

    public enum TradingAction
    {
        None,
        EnterLong,
        EnterShort,
        ExitLong,
        ExitShort,
        StopLoss,
        Hold
    }

    public enum TrendDirection
    {
        Bullish,
        Bearish,
        Neutral
    }
}
