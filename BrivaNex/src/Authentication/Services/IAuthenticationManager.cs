using System.Threading.Tasks;
using BrivaNex.Authentication.Models;

namespace BrivaNex.Authentication.Services
{
    /// <summary>
    /// Manages authentication state and orchestrates authentication operations
    /// </summary>
    public interface IAuthenticationManager
    {
        /// <summary>
        /// Gets or sets whether authentication is enabled for this build
        /// </summary>
        bool IsEnabled { get; set; }
        
        /// <summary>
        /// Performs the complete authentication flow including license activation
        /// </summary>
        /// <returns>Authentication result indicating success or failure with user action</returns>
        Task<AuthenticationResult> AuthenticateAsync();
        
        /// <summary>
        /// Activates or upgrades license with user credentials
        /// </summary>
        /// <param name="userID">User ID</param>
        /// <param name="password">Authentication key</param>
        /// <param name="installID">Optional Install ID for Paid version</param>
        /// <param name="isDemo">Whether this is demo activation</param>
        /// <returns>Authentication result</returns>
        Task<AuthenticationResult> ActivateAsync(string userID, string password, string installID = "", bool isDemo = false);
        
        /// <summary>
        /// Checks if the current license is valid and active
        /// </summary>
        /// <returns>True if license is valid, false otherwise</returns>
        bool HasValidLicense();
        
        /// <summary>
        /// Logs out the current user and removes license file
        /// </summary>
        void Logout();
        
        /// <summary>
        /// Gets the current authenticated user credentials
        /// </summary>
        /// <returns>Current user credentials or null if not authenticated</returns>
        UserCredentials? GetCurrentUser();
    }
}
