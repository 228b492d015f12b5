/*
 * Carries the outcome of an authentication or activation call. Success builds a result with the
 * user, the demo flag and an optional expiry; Failure builds one with a message and a code. The
 * error strings default to empty rather than null, so callers can read them on any result.
 */
using BrivaNex.Authentication.Models;
using System;

namespace BrivaNex.Authentication.Models
{
    /// <summary>
    /// Result of authentication operation
    /// </summary>
    public class AuthenticationResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string ErrorCode { get; set; } = string.Empty;
        public UserCredentials UserInfo { get; set; }
        public bool IsDemo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Neither factory sets BasicData, so it stays null unless a caller assigns it.
        /// </summary>
        public object? BasicData { get; set; }

        /// <summary>
        /// Create success result
        /// </summary>
        public static AuthenticationResult Success(UserCredentials userInfo, bool isDemo = false, DateTime? expiryDate = null)
        {
            return new AuthenticationResult
            {
                IsSuccess = true,
                UserInfo = userInfo,
                IsDemo = isDemo,
                ExpiryDate = expiryDate
            };
        }

        /// <summary>
        /// Create failure result
        /// </summary>
        public static AuthenticationResult Failure(string errorMessage, string errorCode = "")
        {
            return new AuthenticationResult
            {
                IsSuccess = false,
                ErrorMessage = errorMessage,
                ErrorCode = errorCode
            };
        }
    }
}
