namespace BrivaNex.AlgoSetup
{
    /// <summary>
    /// Current position held by a strategy: none, long or short.
    /// </summary>
    public enum PositionState
    {
        /// <summary>
        /// Flat is the zero value, so a default field means no open position.
        /// </summary>
        Flat,
        Long,
        Short
    }
}
