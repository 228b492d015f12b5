/*
 * Drives login and activation against a stored license file and an activation service, and keeps
 * the last successfully authenticated user in memory. AuthenticateAsync reads the stored
 * credentials and rechecks them with BasicAuth, then runs demo or paid authentication depending on
 * the stored flag or the UserID. ActivateAsync calls the service first and writes the license file
 * only after success. Both methods turn any exception into a failure result, and both succeed
 * without any service call when IsEnabled is false. Logout clears the in-memory user and deletes
 * the file.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using BrivaNex.Authentication.Models;

namespace BrivaNex.Authentication.Services
{
    /// <summary>
    /// Manages authentication state and license validation
    /// </summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        private readonly ILicenseFileService _licenseFileService;
        private readonly IActivationService _activationService;
        /// <summary>
        /// Null until a successful AuthenticateAsync or ActivateAsync assigns it; Logout resets it
        /// to null.
        /// </summary>
        private UserCredentials _currentUser;

        /// <summary>
        /// Defaults to true; when false, both AuthenticateAsync and ActivateAsync skip the file and
        /// the service and succeed with a placeholder user.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        public AuthenticationManager(
            ILicenseFileService licenseFileService,
            IActivationService activationService)
        {
            _licenseFileService = licenseFileService;
            _activationService = activationService;
        }

        /// <summary>
        /// Checks if a valid license file exists
        /// </summary>
        public bool HasValidLicense()
        {
            // Only tests that the file exists and does not read or decrypt it, so a damaged file
            // passes here and fails later at load.
            return _licenseFileService.LicenseFileExists();
        }

        /// <summary>
        /// Gets the current authenticated user
        /// </summary>
        public UserCredentials GetCurrentUser()
        {
            return _currentUser;
        }

        /// <summary>
        /// Performs authentication using existing license file
        /// </summary>
        public async Task<AuthenticationResult> AuthenticateAsync()
        {
            try
            {
                // If authentication is disabled, always return success
                if (!IsEnabled)
                {
                    // Unlike the bypass in ActivateAsync, this placeholder is not stored in
                    // _currentUser, so GetCurrentUser keeps its previous value.
                    return AuthenticationResult.Success(new UserCredentials("bypass", "bypass"), false);
                }

                // Check if license file exists
                if (!HasValidLicense())
                {
                    return AuthenticationResult.Failure(
                        "No license file found. Please activate your license.",
                        "");
                }

                // Load credentials from license file
                var credentials = _licenseFileService.LoadUserCredentials();
                // LoadUserCredentials returns null for a missing, undecryptable or unparsable
                // file, so all of those cases end here.
                if (credentials == null)
                {
                    return AuthenticationResult.Failure(
                        "Failed to load user credentials from license file.",
                        "");
                }

                // Cross-check: Call BasicAuth to verify credentials are still valid
                var basicAuthResult = await Task.Run(() =>
                    _activationService.BasicAuth(credentials.UserID, credentials.Password));

                // An empty or whitespace service message is replaced with a generic one, so the
                // caller always gets text.
                if (!basicAuthResult.IsSuccess)
                {
                    return AuthenticationResult.Failure(
                        string.IsNullOrWhiteSpace(basicAuthResult.ErrorMessage) ? "Invalid User ID or password."
                                    : basicAuthResult.ErrorMessage,
                        "");
                }

                // Authenticate based on mode
                AuthenticationResult result;

                // Demo is chosen if the stored flag is set or the UserID parses as an integer
                // above 100000. For example, "100001" goes to demo even with IsDemo false, while
                // "100000" or "abc" with IsDemo false take the paid path.
                if (credentials.IsDemo || credentials.IsDemoByUserID())
                {
                    // Demo mode authentication
                    result = await Task.Run(() =>
                        _activationService.DemoAuthentication(credentials.UserID));
                }
                else
                {
                    // Paid mode authentication
                    if (!credentials.IsValidForPaidMode())
                    {
                        // Reached when UserID, Password or InstallID is empty, since IsDemo is
                        // already false on this branch.
                        return AuthenticationResult.Failure("Invalid credentials for paid mode. InstallID is required.", "");
                    }

                    result = await Task.Run(() =>
                        _activationService.ProductAuthentication(
                            credentials.UserID,
                            credentials.Password,
                            credentials.InstallID));
                }

                // Store current user if authentication successful
                if (result.IsSuccess)
                {
                    // The user is stored only on success, so a failed reauthentication leaves any
                    // earlier _currentUser in place.
                    _currentUser = credentials;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from the file service or from the activation calls become a failure
                // carrying the exception message and an empty code.
                return AuthenticationResult.Failure($"Authentication error: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Performs activation with provided credentials
        /// </summary>
        public async Task<AuthenticationResult> ActivateAsync(string userID, string password, string installID = "", bool isDemo = false)
        {
            try
            {
                // If authentication is disabled, always return success
                if (!IsEnabled)
                {
                    // Unlike the bypass in AuthenticateAsync, this one stores the placeholder
                    // user, but it writes no license file.
                    var bypassUser = new UserCredentials("bypass", "bypass");
                    _currentUser = bypassUser;
                    return AuthenticationResult.Success(bypassUser, false);
                }

                AuthenticationResult activationResult;

                // Demo activation skips BasicAuth and never checks the password; on success the
                // credentials are saved with whatever password was passed.
                if (isDemo)
                {
                    // Demo activation
                    activationResult = await Task.Run(() =>
                        _activationService.DemoActivation(userID));
                }
                else
                {
                    // Basic authentication with product credentials
                    var basicResult = await Task.Run(() =>
                        _activationService.BasicAuth(userID, password));

                    // Stops before ProductActivation, so rejected credentials never reach
                    // activation.
                    if (!basicResult.IsSuccess)
                    {
                        return AuthenticationResult.Failure(
                            string.IsNullOrWhiteSpace(basicResult.ErrorMessage) ? "Invalid User ID or password."
                                : basicResult.ErrorMessage,
                            "");
                    }

                    // Product activation
                    activationResult = await Task.Run(() =>
                        _activationService.ProductActivation(userID, password, installID));

                    // After a successful activation, ProductAuthentication runs so that an account
                    // with no active subscription is rejected before anything is written to disk.
                    if (activationResult.IsSuccess)
                    {
                        // Verify subscription is still active after activation
                        var subscriptionCheck = await Task.Run(() =>
                            _activationService.ProductAuthentication(userID, password, installID));

                        if (!subscriptionCheck.IsSuccess)
                        {
                            // Subscription expired/disabled - don't save license
                            return AuthenticationResult.Failure(
                                "Subscription expired. Please renew your subscription to continue.",
                                "");
                        }
                    }
                }

                // If activation/verification succeeded, save credentials
                if (activationResult.IsSuccess)
                {
                    // Built from the method arguments, not from the service result; the expiry
                    // date is returned in the result but is not set on these stored credentials.
                    var credentials = new UserCredentials(userID, password, installID, isDemo);

                    // Save to license file
                    var saved = _licenseFileService.SaveUserCredentials(credentials);
                    if (saved)
                    {
                        _currentUser = credentials;
                        return AuthenticationResult.Success(credentials, isDemo, activationResult.ExpiryDate);
                    }
                    else
                    {
                        // No call here reverses the activation that succeeded above; only the
                        // local file write failed.
                        return AuthenticationResult.Failure("Activation succeeded but failed to save license file.", "");
                    }
                }

                // Reached only when activation failed; the service result passes through
                // unchanged, including its error code.
                return activationResult;
            }
            catch (Exception ex)
            {
                return AuthenticationResult.Failure($"Activation error: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Clears authentication and logs out user
        /// </summary>
        public void Logout()
        {
            try
            {
                // The in-memory user is cleared before the delete, so it is null even if deletion
                // throws. Exceptions are swallowed, and the boolean from DeleteLicenseFile is
                // ignored.
                _currentUser = null;

                // Delete license file on logout
                _licenseFileService.DeleteLicenseFile();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks if demo has expired based on expiry date
        /// </summary>
        public bool IsDemoExpired(DateTime? expiryDate)
        {
            // A missing expiry date counts as not expired.
            if (!expiryDate.HasValue)
            {
                return false;
            }

            // Uses local time with a strict comparison, so at exactly the expiry instant the demo
            // is not yet expired.
            return DateTime.Now > expiryDate.Value;
        }

        /// <summary>
        /// Gets user-friendly error message from error code
        /// </summary>
        public string GetFriendlyErrorMessage(string errorMessage, string errorCode)
        {
            // An empty message returns before the code is looked at, so even a known code gets
            // this generic text.
            if (string.IsNullOrEmpty(errorMessage))
            {
                return "Unknown authentication error occurred.";
            }

            // Map common error codes to friendly messages
            switch (errorCode?.ToUpper())
            {
                // The code is upper-cased first, so "expired" also matches; a null code falls
                // through to default.
                case "EXPIRED":
                    return "Your demo period has expired. Please upgrade to a paid license.";

                case "INVALID_USER":
                    return "Invalid user credentials. Please check your User ID and password.";

                case "NETWORK_ERROR":
                    return "Unable to connect to authentication server. Please check your internet connection.";

                default:
                    // Return the original error message if no mapping found
                    return errorMessage;
            }
        }
    }
}
