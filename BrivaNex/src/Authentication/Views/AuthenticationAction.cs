namespace BrivaNex.Authentication.Views
{
    /// <summary>
    /// Action chosen by the user after an authentication attempt
    /// </summary>
    public enum AuthenticationAction
    {
        /// <summary>
        /// Append new members at the end so existing numeric values stay unchanged.
        /// </summary>
        OK,
        Retry,
        Upgrade,
        Exit,
        Activate
    }
}
