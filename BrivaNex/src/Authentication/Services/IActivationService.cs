/*
 * Authenticates and activates licences. Product calls take a user ID, password and install ID,
 * demo calls take only the user ID, and every call returns an AuthenticationResult.
 */
using BrivaNex.Authentication.Models;

namespace BrivaNex.Authentication.Services
{
    /// <summary>
    /// Performs license activation and authentication operations
    /// </summary>
    public interface IActivationService
    {
        AuthenticationResult BasicAuth(string userID, string password);

        AuthenticationResult ProductActivation(string userID, string password, string installID);

        AuthenticationResult ProductAuthentication(string userID, string password, string installID);

        AuthenticationResult DemoActivation(string userID);

        AuthenticationResult DemoAuthentication(string userID);
    }
}
