namespace BrivaNex.ScanEngine
{
    /// <summary>
    /// Configuration limits for parallel scanning
    /// </summary>
    public static class ScanLimits
    {
        /// <summary>
        /// Maximum number of concurrent scans allowed
        /// </summary>
        public const int MAX_CONCURRENT_SCANS = 4;

        /// <summary>
        /// Recommended number of symbols per scan for optimal performance
        /// </summary>
        public const int RECOMMENDED_SYMBOLS_PER_SCAN = 50;
    }
}
