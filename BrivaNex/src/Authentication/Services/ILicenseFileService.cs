using BrivaNex.Authentication.Models;

namespace BrivaNex.Authentication.Services
{
    /// <summary>
    /// Reads and writes the local license file holding user credentials
    /// </summary>
    public interface ILicenseFileService
    {
        bool LicenseFileExists();

        /// <summary>
        /// May return null, so callers must check the result before using the credentials.
        /// </summary>
        UserCredentials? LoadUserCredentials();

        bool SaveUserCredentials(UserCredentials credentials);

        bool DeleteLicenseFile();

        string GetLicenseFilePath();
    }
}
