namespace BrivaNex.Models.Filters
{
    /// <summary>
    /// Logic operator applied when combining multiple conditions or groups.
    /// </summary>
    public enum FilterLogic
    {
        /// <summary>
        /// AND is the zero value, so an unset field combines conditions with AND.
        /// </summary>
        AND,
        OR
    }
}
