/*
 * Decides at startup whether the application may continue, returning true to proceed and false to
 * exit. HandleAuthenticationAsync skips everything when the manager reports authentication
 * disabled. Otherwise it tries the stored license first, sends a failed login to a status dialog
 * and sends a missing or invalid license to the activation window. An exception is shown in an
 * error dialog whose answer either ends startup or falls back to activation. Every dialog is
 * modal, so each step waits until the user closes the window, and ShowAuthenticationInfo
 * separately summarizes the current user.
 */
using BrivaNex.Authentication.Models;
using BrivaNex.Authentication.Services;
using BrivaNex.Authentication.Views;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace BrivaNex.Authentication
{
    /// <summary>
    /// Handles authentication during application startup
    /// </summary>
    public static class AuthenticationStartup
    {
        /// <summary>
        /// Handle authentication during application startup
        /// </summary>
        /// <param name="authManager">Authentication manager</param>
        /// <returns>True if authentication successful, false if application should exit</returns>
        public static async Task<bool> HandleAuthenticationAsync(IAuthenticationManager authManager)
        {
            // Errors from the license check, authentication and dialogs in this block are caught
            // below and turned into a user choice.
            try
            {
                // Check if authentication is enabled in configuration
                if (!authManager.IsEnabled)
                {
                    return true; // Skip authentication if disabled
                }

                // Check if we have a valid license file
                if (authManager.HasValidLicense())
                {
                    // Try to authenticate with existing credentials
                    var authResult = await authManager.AuthenticateAsync();
                    // When login with the stored license succeeds, the current user is queried and
                    // startup continues.
                    if (authResult.IsSuccess)
                    {
                        authManager.GetCurrentUser();
                        return true;
                    }
                    else
                    {
                        // Authentication failed - handle based on failure type
                        return await HandleAuthenticationFailure(authManager, authResult);
                    }
                }
                else
                {
                    // No valid license - show activation dialog for new users
                    return await HandleNewUserActivation(authManager);
                }
            }
            catch (Exception ex)
            {                
                // Show error and allow user to decide
                var action = AuthenticationStatusWindow.ShowAuthenticationError(
                    $"An unexpected error occurred during authentication:\n\n{ex.Message}",
                    canRetry: true,
                    canUpgrade: false,
                    forceExit: true);

                // Exit ends startup, and any other choice from the error dialog falls through to a
                // fresh activation attempt.
                if (action == AuthenticationAction.Exit)
                {
                    return false;
                }

                // A second failure during the fallback activation is swallowed and treated as
                // exit, since no further recovery step follows.
                try
                {
                    return await HandleNewUserActivation(authManager);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Handle authentication failure scenarios
        /// </summary>
        private static async Task<bool> HandleAuthenticationFailure(IAuthenticationManager authManager, AuthenticationResult authResult)
        {
            // Because it is built with the manager, this status window preloads saved credentials
            // and can run a paid activation itself, recording the outcome in ActivationResult.
            var statusWindow = new AuthenticationStatusWindow(authManager);
            statusWindow.Title = "License Expired - TA2025";
            var dialogResult = statusWindow.ShowDialog();
            
            // Startup continues only if the dialog closed with DialogResult true and its recorded
            // activation succeeded. Closing the window or cancelling yields false, while a failed
            // attempt keeps that dialog open.
            if (dialogResult == true && 
                statusWindow.ActivationResult != null && 
                statusWindow.ActivationResult.IsSuccess)
            {
                // Activation successful
                return true;
            }
            
            // Activation failed or was cancelled
            return false;
        }

        /// <summary>
        /// Handle activation for new users or license upgrades
        /// </summary>
        private static async Task<bool> HandleNewUserActivation(IAuthenticationManager authManager, bool isUpgrade = false)
        {
            // The activation window collects the user ID, the password and, for paid licenses, the
            // installation ID, then calls ActivateAsync itself.
            var activationWindow = new ActivationWindow(authManager);
            
            if (isUpgrade)
            {
                activationWindow.Title = "Upgrade to Paid License - BrivaNex";
            }
            
            var dialogResult = activationWindow.ShowDialog();
            
            // The activation window stores ActivationResult and sets DialogResult true only after
            // a successful activation, so this branch means a license was activated.
            if (dialogResult == true && activationWindow.ActivationResult != null)
            {
                authManager.GetCurrentUser();
                return true;
            }
            else if (activationWindow.WasCancelled)
            {
                // Only an explicit cancel reaches this prompt; closing the window any other way
                // returns false directly in the branch below.
                var action = AuthenticationStatusWindow.ShowAuthenticationError(
                    "Activation was cancelled. The application requires a valid license to run.",
                    canRetry: true,
                    canUpgrade: false,
                    forceExit: true);
                switch (action)
                {
                    case AuthenticationAction.Retry:
                        // Retry opens a new activation window recursively, carrying the same
                        // isUpgrade flag.
                        return await HandleNewUserActivation(authManager, isUpgrade);
                    
                    case AuthenticationAction.Exit:
                        return false;
                    
                    default:
                        // Unknown action - only terminate the app
                        return false;
                }
            }
            else
            {
                return false;
            }
            
        }

        /// <summary>
        /// Show authentication information dialog
        /// </summary>
        /// <param name="authManager">Authentication manager</param>
        public static void ShowAuthenticationInfo(IAuthenticationManager authManager)
        {
            // Without a user there is nothing to summarize, so an error dialog that does not force
            // exit is shown instead.
            var user = authManager.GetCurrentUser();
            if (user == null)
            {
                AuthenticationStatusWindow.ShowAuthenticationError(
                    "No authenticated user found.", 
                    canRetry: true, 
                    canUpgrade: false, 
                    forceExit: false);
                return;
            }

            // Builds a three-line message: the user ID, the license type, then either a demo note
            // or, for paid users, the installation ID, e.g. "User: u1", "License Type: Paid",
            // "Installation ID: 2".
            string infoMessage = $"User: {user.UserID}\n";
            infoMessage += $"License Type: {(user.IsDemo ? "Demo" : "Paid")}\n";
            
            if (user.IsDemo)
            {
                infoMessage += $"Note: This is a demo license with limited functionality.";
            }
            else
            {
                infoMessage += $"Installation ID: {user.InstallID}";
            }

            AuthenticationStatusWindow.ShowAuthenticationSuccess(infoMessage);
        }
    }
}
