namespace BrivaNex.Backtest.WFO
{
    /// <summary>
    /// Anchor type for walk-forward optimization.
    /// </summary>
    public enum WfoAnchorType
    {
        /// <summary>
        /// BarBased anchors by bar count, and CustomDates uses explicit dates.
        /// </summary>
        Daily,
        Weekly,
        Monthly,
        BarBased,
        CustomDates
    }

    /// <summary>
    /// Strategy profile for WFO — drives default anchor settings in the UI.
    /// </summary>
    public enum StrategyProfile
    {
        Intraday,
        Overnight,
        Swing,
        Scalping,
        Custom
    }

    /// <summary>
    /// Day of week anchor for weekly WFO windows.
    /// </summary>
    public enum WeeklyAnchorDay
    {
        /// <summary>
        /// Only Monday and Friday are available as weekly anchors.
        /// </summary>
        Monday,
        Friday
    }

    /// <summary>
    /// Trading day anchor for monthly WFO windows.
    /// </summary>
    public enum MonthlyAnchorDay
    {
        /// <summary>
        /// Only the first or last trading day can anchor a monthly window.
        /// </summary>
        FirstTradingDay,
        LastTradingDay
    }
}
