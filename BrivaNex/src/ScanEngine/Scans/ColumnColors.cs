namespace BrivaNex.ScanEngine.Scans
{
    public static class ColumnColors
    {
        /// <summary>
        /// Values mix a named colour and #RRGGBB hex, so consumers must accept both forms.
        /// </summary>
        public const string Symbol = "Transparent";
        public const string TotalProfit = "#90EE90"; // Light Green
        public const string ProfitFactor = "#FFFF00"; // Yellow
        public const string WinRate = "#FFB6C1"; // Light Pink
        public const string TotalTrades = "#00FFFF"; // Cyan
        public const string MaxDD = "#FF6B6B"; // Light Red
        public const string CurrentSignal = "#DDA0DD"; // Plum
        public const string OpenPL = "#98FB98"; // Pale Green
        public const string NextDayOrders = "#FFA500"; // Orange
    }
}
