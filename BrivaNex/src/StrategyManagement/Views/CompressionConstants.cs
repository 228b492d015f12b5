/*
 * Negative compression codes for calendar periods; the values match the global
 * CompressionConstants class.
 */
namespace BrivaNex.StrategyManagement.Views
{
    public static class CompressionConstants
    {
        public const int COMPRESSION_DAILY = -1;
        public const int COMPRESSION_WEEKLY = -2;
        public const int COMPRESSION_MONTHLY = -3;
    }
}
