namespace BrivaNex.Common
{
    /// <summary>
    /// Canonical compression/timeframe code scheme. Single source of truth.
    /// Negative = higher timeframe (not intraday); 0 = raw/hybrid; positive = N-minute.
    /// </summary>
    public static class Compression
    {
        public const int None = 0;       // raw/hybrid (no compression)
        public const int Min1 = 1;
        public const int Min5 = 5;
        public const int Min15 = 15;
        public const int Min30 = 30;
        public const int Min60 = 60;
        public const int Daily = -1;
        public const int Weekly = -2;
        public const int Monthly = -3;
        public const int DailyServer = -4; // EOD forced source; overlay treats as non-intraday

        /// <summary>
        /// The three tests cover every int and exactly one is true, so DailyServer (-4) counts as a
        /// higher timeframe.
        /// </summary>
        public static bool IsIntraday(int code) => code > 0;
        public static bool IsHigherTF(int code) => code < 0;
        public static bool IsNone(int code) => code == 0;

        /// <summary>
        /// Codes not listed fall back to "N-min", so 240 gives "240-min".
        /// </summary>
        public static string ToLabel(int code) => code switch
        {
            None => "Raw",
            Min1 => "1-min",
            Min5 => "5-min",
            Min15 => "15-min",
            Min30 => "30-min",
            Min60 => "60-min",
            Daily => "Daily",
            Weekly => "Weekly",
            Monthly => "Monthly",
            DailyServer => "EOD Server",
            _ => $"{code}-min"
        };
    }
}
