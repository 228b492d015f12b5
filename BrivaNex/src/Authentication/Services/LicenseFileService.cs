using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrivaNex.Authentication.Models;

namespace BrivaNex.Authentication.Services
{
    /// <summary>
    /// Handles encrypted license file operations
    /// </summary>
    public class LicenseFileService : ILicenseFileService
    {
        private readonly string _licenseFilePath;
        private readonly byte[] _encryptionKey;

        public LicenseFileService()
        {
            // The file sits in the application base directory, so it is shared by every Windows
            // user of this install, while its contents are protected per user.
            _licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TA2025User.dat");

            // This key is used only to read files in the older AES format.
            _encryptionKey = Encoding.UTF8.GetBytes("REPLACE_WITH_KEY");
        }

        /// <summary>
        /// Checks if license file exists
        /// </summary>
        public bool LicenseFileExists()
        {
            return File.Exists(_licenseFilePath);
        }

        /// <summary>
        /// Gets the full path to the license file
        /// </summary>
        public string GetLicenseFilePath()
        {
            return _licenseFilePath;
        }

        /// <summary>
        /// Loads user credentials from encrypted file
        /// </summary>
        public UserCredentials LoadUserCredentials()
        {
            try
            {
                if (!LicenseFileExists())
                {
                    return null;
                }

                byte[] encryptedData = File.ReadAllBytes(_licenseFilePath);
                string decryptedJson = DecryptData(encryptedData);
                bool isLegacyFormat = false;

                // Protected-data decryption returns empty for files from another user or machine,
                // or in the older format; the AES reader is tried next.
                if (string.IsNullOrEmpty(decryptedJson))
                {
                    decryptedJson = DecryptLegacyData(encryptedData);
                    // The legacy flag is set only when the AES reader actually produced text.
                    isLegacyFormat = !string.IsNullOrEmpty(decryptedJson);
                }

                if (string.IsNullOrEmpty(decryptedJson))
                {
                    return null;
                }

                // Malformed JSON throws and is caught below as null; the literal JSON null also
                // yields null.
                var credentials = JsonSerializer.Deserialize<UserCredentials>(decryptedJson);

                // Rewrite files from the older format in the current protected format
                if (isLegacyFormat && credentials != null)
                {
                    // The rewrite's result is ignored, so the loaded credentials are returned even
                    // if saving in the current format fails.
                    SaveUserCredentials(credentials);
                }

                return credentials;
            }
            catch (Exception)
            {
                // Return null on any error
                return null;
            }
        }

        /// <summary>
        /// Saves user credentials to encrypted file
        /// </summary>
        public bool SaveUserCredentials(UserCredentials credentials)
        {
            try
            {
                // Serialize to JSON
                string json = JsonSerializer.Serialize(credentials, new JsonSerializerOptions
                {
                    WriteIndented = false
                });

                // Encrypt data
                byte[] encryptedData = EncryptData(json);

                // Ensure directory exists
                string directory = Path.GetDirectoryName(_licenseFilePath);
                // Guards against a path with no directory part, for which GetDirectoryName returns
                // null or empty.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write encrypted data
                File.WriteAllBytes(_licenseFilePath, encryptedData);

                return true;
            }
            catch (Exception)
            {
                // Serialization, protection and file errors all map to false.
                return false;
            }
        }

        /// <summary>
        /// Deletes the license file
        /// </summary>
        public bool DeleteLicenseFile()
        {
            try
            {
                if (LicenseFileExists())
                {
                    File.Delete(_licenseFilePath);
                }
                // A file that is already missing counts as a successful delete.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Encrypts string data using the Windows data protection API for the current user
        /// </summary>
        private byte[] EncryptData(string data)
        {
            // CurrentUser scope ties the bytes to this Windows user account; a file copied to
            // another account or machine fails to unprotect.
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(data), null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Decrypts byte data back to string using the Windows data protection API
        /// </summary>
        private string DecryptData(byte[] encryptedData)
        {
            try
            {
                // Unprotect throws for bytes it did not produce, including older AES files; this
                // is caught below as an empty string.
                byte[] plain = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Decrypts byte data in the older AES file format back to string
        /// </summary>
        private string DecryptLegacyData(byte[] encryptedData)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    // An AES key must be 16, 24 or 32 bytes long; any other length throws here and
                    // returns empty.
                    aes.Key = _encryptionKey;

                    // Extract IV from the beginning of encrypted data
                    byte[] iv = new byte[16]; // AES IV is always 16 bytes
                    // The layout is a 16-byte IV followed by ciphertext; a file shorter than 16
                    // bytes makes the copy throw and returns empty.
                    Array.Copy(encryptedData, 0, iv, 0, iv.Length);
                    aes.IV = iv;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // Aes.Create defaults to CBC with PKCS7 padding, so a wrong key usually
                        // surfaces as a padding error during the read, which returns empty.
                        using (MemoryStream ms = new MemoryStream(encryptedData, iv.Length, encryptedData.Length - iv.Length))
                        {
                            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                            {
                                using (StreamReader reader = new StreamReader(cs))
                                {
                                    return reader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

    }
}
