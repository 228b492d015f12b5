/// <summary>
/// The same codes are declared in BrivaNex.StrategyManagement.Views.CompressionConstants;
/// change both together.
/// </summary>
public static class CompressionConstants
{
    public const int COMPRESSION_DAILY = -1;
    public const int COMPRESSION_WEEKLY = -2;
    public const int COMPRESSION_MONTHLY = -3;
}
