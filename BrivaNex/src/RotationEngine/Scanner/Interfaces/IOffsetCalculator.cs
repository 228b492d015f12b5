namespace BrivaNex.RotationEngine.Scanner.Interfaces
{
    /// <summary>
    /// Interface for calculating day offsets for different watchlists.
    /// </summary>
    public interface IOffsetCalculator
    {
        /// <summary>
        /// Calculates the day offset for a given watchlist and target day count.
        /// </summary>
        /// <param name="watchlistName">Name of the watchlist to analyze</param>
        /// <param name="numDays">Target number of day tabs</param>
        /// <returns>Day offset to achieve the target number of days</returns>
        /// <exception cref="ArgumentException">Thrown when watchlist not found</exception>
        /// <exception cref="InvalidOperationException">Thrown when no suitable offset found</exception>
        int CalculateOffset(string watchlistName, int numDays);
    }
}
