// Stand-in for the licence library (Activation.dll) and the licence server behind it, which cannot be had here:
// every call answers not authorised, with the reason, so nothing passes the program's licence gate.
namespace Activation
{
    public static class LicenceClient
    {
        private const string Reason = "not authorised: the licence server cannot be reached from this build";

        public static void BasicAuth(string userID, string password, string installID,
            out bool pSuccess, out object pBasicData, out string pErr)
        {
            pSuccess = false;
            pBasicData = null;
            pErr = $"User {userID} {Reason}";
        }

        public static void ProductActivationTA(string userID, short installID, byte location, byte timeout,
            string authenticationID, out bool pSuccess, out string pErr, out string pErrCode)
        {
            pSuccess = false;
            pErr = $"Activation of install {installID} for {userID} {Reason}";
            pErrCode = "NOT_AUTHORISED";
        }

        public static void ProductAuthenticationTA(string userID, short installID, byte location, byte timeout,
            string authenticationID, out bool pSuccess, out object pDataInfo, out string pErr)
        {
            pSuccess = false;
            pDataInfo = null;
            pErr = $"Authentication of install {installID} for {userID} {Reason}";
        }

        public static void DemoActivation(string userID, string productID, string authenticationID,
            out bool pSuccess, out string pErr, out string pErrCode)
        {
            pSuccess = false;
            pErr = $"Demo activation of {productID} for {userID} {Reason}";
            pErrCode = "NOT_AUTHORISED";
        }

        public static void DemoAuthentication(string userID, string productID, string authenticationID,
            out bool pSuccess, out object pDataInfo, out string pErr, out string pErrCode)
        {
            pSuccess = false;
            pDataInfo = null;
            pErr = $"Demo authentication of {productID} for {userID} {Reason}";
            pErrCode = "NOT_AUTHORISED";
        }
    }
}
