namespace BrivaNex.Authentication.Models
{
    /// <summary>
    /// Basic user authentication structure
    /// </summary>
    public struct Basic
    {
        /// <summary>
        /// This is a struct, so each copy is independent and changing a copy leaves the stored
        /// value unchanged.
        /// </summary>
        public string UserID;
        public string Name;
        public string Email;
        public bool IsActive;
    }
}
