namespace BrivaNex.Authentication.Models
{
    /// <summary>
    /// Activation constants for license validation
    /// </summary>
    public static class ActivationConstants
    {
        /// <summary>
        /// Hardcoded authentication key for basic authentication. Stored in code.
        /// </summary>
        public const string BASIC_AUTH_KEY = "<BASIC_AUTH_KEY>";

        /// <summary>
        /// Hardcoded authentication key for Professional activation. Stored in code.
        /// </summary>
        public const string PAID_AUTH_KEY = "<PAID_AUTH_KEY>";

        /// <summary>
        /// Hardcoded authentication key for Demo activation. Stored in code.
        /// </summary>
        public const string DEMO_AUTH_KEY = "<DEMO_AUTH_KEY>";

        /// <summary>
        /// Product identifier for the main product
        /// </summary>
        public const string MAIN_PRO_ID = "TA";

        /// <summary>
        /// License filename for user credentials
        /// </summary>
        public const string LICENSE_FILENAME = "TA2025User.dat";
    }
}
