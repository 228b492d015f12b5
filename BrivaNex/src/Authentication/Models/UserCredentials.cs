using System;

namespace BrivaNex.Authentication.Models
{
    /// <summary>
    /// User credentials and license information
    /// </summary>
    public class UserCredentials
    {
        public string UserID { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string InstallID { get; set; } = string.Empty;
        public bool IsDemo { get; set; }
        public DateTime? ExpiryDate { get; set; }

        /// <summary>
        /// The parameterless constructor lets JsonSerializer build the object when the license file
        /// is loaded.
        /// </summary>
        public UserCredentials()
        {
        }

        public UserCredentials(string userId, string password, string installId = "", bool isDemo = false)
        {
            UserID = userId;
            Password = password;
            InstallID = installId;
            IsDemo = isDemo;
        }

        /// <summary>
        /// Check if credentials are valid for paid mode (requires InstallID)
        /// </summary>
        public bool IsValidForPaidMode()
        {
            // Paid mode needs all three strings non-empty and IsDemo false; an empty InstallID
            // alone is enough to fail.
            return !string.IsNullOrEmpty(UserID) && 
                   !string.IsNullOrEmpty(Password) && 
                   !string.IsNullOrEmpty(InstallID) && 
                   !IsDemo;
        }

        /// <summary>
        /// Check if credentials are valid for demo mode (no InstallID required)
        /// </summary>
        public bool IsValidForDemoMode()
        {
            return !string.IsNullOrEmpty(UserID) && IsDemo;
        }

        /// <summary>
        /// Check if UserID is numeric and > 100000 (indicating demo user)
        /// </summary>
        public bool IsDemoByUserID()
        {
            // For example, "100001" gives true and "100000" gives false; a non-numeric ID, or one
            // too large for int, falls back to the stored IsDemo flag.
            if (int.TryParse(UserID, out int userIdNum))
            {
                return userIdNum > 100000;
            }
            return IsDemo;
        }
    }
}
