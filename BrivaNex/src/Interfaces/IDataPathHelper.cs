namespace BrivaNex.Interfaces
{
    /// <summary>
    /// Interface for data path helper operations
    /// </summary>
    public interface IDataPathHelper
    {
        /// <summary>
        /// Gets the file path for a specific symbol using the configured data path
        /// </summary>
        /// <param name="symbol">The symbol name (e.g., "ACN", "NVDA", "AAPL")</param>
        /// <param name="folderName">The folder name (e.g., "EOD", "5min", "30min")</param>
        /// <returns>Full path to the symbol file, or null if not found</returns>
        string? GetFilePathForSymbol(string symbol, string folderName);
    }
}
