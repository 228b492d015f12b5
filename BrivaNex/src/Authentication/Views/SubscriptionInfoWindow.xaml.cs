/*
 * Shows the license holder's details in a window and lets them refresh the subscription expiry
 * from the server. On construction it loads credentials from the license file and fills the name,
 * client ID, masked password, install ID and a volume-serial authorisation code, then asks the
 * server for the expiry date, falling back to reflection over the BasicAuth payload when the
 * primary call gives none. Verification and Save share _credentials and _pendingVerifiedExpiry:
 * Verification stages a server date only when it is later than the local one and enables Save, and
 * Save writes that date into the credentials and persists them. Blocking service calls run on the
 * thread pool via Task.Run, and each await resumes on the UI thread before any control is touched.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using BrivaNex.Authentication.Models;
using BrivaNex.Authentication.Services;
using BrivaNex.Services;

namespace BrivaNex.Authentication.Views
{
    /// <summary>
    /// Displays subscription information (UserName, ClientID, Password, SubscriptionDate, AuthCode, InstallID)
    /// and allows the user to run Verification — which contacts the server and updates the license
    /// expiry date — followed by Save, which persists the updated credentials to the license file.
    /// </summary>
    public partial class SubscriptionInfoWindow : Window
    {
        private readonly ILicenseFileService _licenseFileService;
        private readonly IActivationService _activationService;
        /// <summary>
        /// Null when the license file yielded no credentials; every handler checks this before
        /// using it.
        /// </summary>
        private UserCredentials? _credentials;

        /// <summary>Expiry date returned by the server after a successful Verification call.</summary>
        private DateTime? _pendingVerifiedExpiry;

        // ── PInvoke — GetVolumeInformation (kernel32) ──────────────────────
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName,
            StringBuilder lpVolumeNameBuffer,
            int nVolumeNameSize,
            out int lpVolumeSerialNumber,
            out int lpMaximumComponentLength,
            out int lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// Services are created directly here rather than injected, so this window always works
        /// against the real license file and activation server.
        /// </summary>
        public SubscriptionInfoWindow()
        {
            // Must run before LoadUserInfo, which writes to the named controls that
            // InitializeComponent creates.
            InitializeComponent();
            this.AttachOwnerActivationFix();
            _licenseFileService = new LicenseFileService();
            _activationService = new ActivationService();
            // LoadUserInfo is async void, so the constructor returns at its first await and the
            // rest of the loading finishes later on the UI thread; its own try/catch reports any
            // failure, since nothing can await it.
            LoadUserInfo();
        }

        // ── Init ───────────────────────────────────────────────────────────

        private async void LoadUserInfo()
        {
            // Any unexpected exception in the whole load sequence ends up in a single error dialog
            // instead of escaping an async void method.
            try
            {
                _credentials = _licenseFileService.LoadUserCredentials();

                if (_credentials != null)
                {
                    // Placeholder shown while the BasicAuth round trip is in flight.
                    txtUserName.Text = "Loading...";
                    await LoadUserNameFromServerAsync();

                    txtClientID.Text = _credentials.UserID;
                    // Only asterisks are shown, never the stored password, and at most ten of them
                    // so the length is not fully revealed; a 14-character password shows as 10
                    // stars, a 6-character one as 6.
                    if (!string.IsNullOrEmpty(_credentials.Password))
                        txtPassword.Password = new string('*', Math.Min(_credentials.Password.Length, 10));

                    // The combo box holds the fixed choices 1 to 4, and the stored InstallID picks
                    // the entry by position, so "3" selects index 2.
                    cmbInstallID.Items.Add("1");
                    cmbInstallID.Items.Add("2");
                    cmbInstallID.Items.Add("3");
                    cmbInstallID.Items.Add("4");
                    if (!string.IsNullOrEmpty(_credentials.InstallID) &&
                        int.TryParse(_credentials.InstallID, out int installId))
                        cmbInstallID.SelectedIndex = installId - 1;
                    else
                        cmbInstallID.SelectedIndex = 0;
                }
                else
                {
                    txtUserName.Text = "Not Authenticated";
                    txtClientID.Text = "N/A";
                    txtPassword.Password = "**********";
                }

                // Kept in its own try so a failed volume query only changes this one field and the
                // subscription date still loads afterwards.
                try
                {
                    long volSerial = GetAuthorisationCode();
                    txtAuthCode.Text = volSerial.ToString();
                }
                catch { txtAuthCode.Text = "Unable to retrieve"; }

                // Runs last, after the name lookup, so the two server calls happen one after the
                // other rather than at the same time.
                await LoadSubscriptionDateAsync();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, $"Error loading user information: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the serial number of the volume holding the current directory; for a current
        /// directory of "D:\\app" the root passed in is "D:\\". The serial arrives as an int and is
        /// returned widened to long.
        /// </summary>
        private static long GetAuthorisationCode()
        {
            var volumeLabel = new StringBuilder(260);
            var fileSystemName = new StringBuilder(260);

            // Both buffers are passed with the same capacity they were allocated with, 260
            // characters, so the API cannot write past them.
            if (!GetVolumeInformation(
                    Path.GetPathRoot(Environment.CurrentDirectory) ?? "C:\\",
                    volumeLabel, 260, out int volumeSerial,
                    out _, out _, fileSystemName, 260))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            return volumeSerial;
        }

        private async Task LoadUserNameFromServerAsync()
        {
            try
            {
                if (_credentials == null)
                {
                    txtUserName.Text = "Unknown User";
                    return;
                }

                // BasicAuth is a blocking call, so it runs on a pool thread; the await returns to
                // the UI thread, which is what makes the text box writes below legal.
                var authResult = await Task.Run(() =>
                    _activationService.BasicAuth(_credentials.UserID, _credentials.Password));

                if (authResult.IsSuccess && authResult.BasicData != null)
                {
                    // Names are tried in this order and the first non-blank match wins, so a
                    // payload with an empty Name but UserName "abc" shows "abc".
                    string? name = GetReflectedStringValue(authResult.BasicData,
                        "Name", "UserName", "ClientName", "DisplayName", "FullName");

                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        txtUserName.Text = name;
                    }
                    else
                    {
                        LogAllProperties(authResult.BasicData);
                        // With no usable name field the client ID stands in for the display name,
                        // the same fallback used when authentication fails or throws.
                        txtUserName.Text = _credentials.UserID;
                    }
                }
                else
                {
                    txtUserName.Text = _credentials.UserID;
                }
            }
            catch (Exception)
            {
                // Any failure here leaves a readable value in the name box instead of the
                // "Loading..." placeholder.
                txtUserName.Text = _credentials?.UserID ?? "Unknown User";
            }
        }

        private async Task LoadSubscriptionDateAsync()
        {
            try
            {
                if (_credentials == null)
                {
                    txtSubscriptionDate.Text = "N/A";
                    return;
                }

                // Demo credentials skip both server calls entirely.
                if (_credentials.IsDemo || _credentials.IsDemoByUserID())
                {
                    txtSubscriptionDate.Text = "Demo Mode";
                    return;
                }

                txtSubscriptionDate.Text = "Checking...";

                // Primary: use ProductAuthentication, which may return the expiry date
                var authResult = await Task.Run(() =>
                    _activationService.ProductAuthentication(
                        _credentials.UserID,
                        _credentials.Password,
                        _credentials.InstallID));

                // When ProductAuthentication supplies an expiry date, the BasicAuth fallback is
                // never called.
                if (authResult.ExpiryDate.HasValue)
                {
                    txtSubscriptionDate.Text = authResult.ExpiryDate.Value.ToString("dd-MM-yyyy");
                    return;
                }

                // Fallback: use BasicAuth and check for EndDate / ExpiryDate / SubscriptionEnd field
                var basicResult = await Task.Run(() =>
                    _activationService.BasicAuth(_credentials.UserID, _credentials.Password));

                if (basicResult.IsSuccess && basicResult.BasicData != null)
                {
                    // The candidate names are tried in order; only members typed DateTime or
                    // DateTime? are considered, and the first date above MinValue wins.
                    DateTime? d = GetReflectedDateValue(basicResult.BasicData,
                        "EndDate", "ExpiryDate", "SubscriptionEnd", "ValidUpto",
                        "SubEndDate", "ExpirationDate", "ValidTo");

                    if (d.HasValue && d.Value > DateTime.MinValue)
                    {
                        txtSubscriptionDate.Text = d.Value.ToString("dd-MM-yyyy");
                        return;
                    }

                    LogAllProperties(basicResult.BasicData);
                }

                // The final label comes from the first ProductAuthentication result, not from
                // BasicAuth, so a successful check without any date still shows "Active".
                txtSubscriptionDate.Text = authResult.IsSuccess ? "Active" : "Expired";
            }
            catch (Exception)
            {
                // Any exception from either server call, or from the demo checks, ends in this
                // label rather than a dialog.
                txtSubscriptionDate.Text = "Unable to fetch";
            }
        }

        // ── Verification ───────────────────────────────────────────────────

        /// <summary>
        /// Checks the server for the latest subscription expiry, and if the server
        /// returns a later date, stages it for saving and enables the Save button.
        /// </summary>
        private async void Verification_Click(object sender, RoutedEventArgs e)
        {
            // Save is disabled and any earlier staged date cleared first, so a previous
            // verification can never be saved after a newer one fails or returns an equal or
            // earlier date.
            btnVerification.IsEnabled = false;
            btnVerification.Content = "Checking…";
            btnSave.IsEnabled = false;
            _pendingVerifiedExpiry = null;

            try
            {
                if (_credentials == null)
                {
                    ThemedMessageBox.Show(this,
                        "No credentials loaded. Please activate the product first.",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_credentials.IsDemo || _credentials.IsDemoByUserID())
                {
                    ThemedMessageBox.Show(this,
                        "Demo mode does not support subscription verification.",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                txtSubscriptionDate.Text = "Checking…";

                AuthenticationResult authResult;
                // Only exceptions from the server call are caught here, so a network failure gets
                // its own message and label; the finally block below still restores the
                // Verification button on this and every other return.
                try
                {
                    authResult = await Task.Run(() =>
                        _activationService.ProductAuthentication(
                            _credentials.UserID,
                            _credentials.Password,
                            _credentials.InstallID));
                }
                catch (Exception ex)
                {
                    txtSubscriptionDate.Text = "Verification failed";
                    ThemedMessageBox.Show(this,
                        $"Verification failed: {ex.Message}.\n\nPlease check your internet connection and try again, or contact support.",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A failed result overwrites the label with "Expired" whatever the local file
                // says, and the server's own message is preferred when it has one.
                if (!authResult.IsSuccess)
                {
                    txtSubscriptionDate.Text = "Expired";
                    string errMsg = !string.IsNullOrWhiteSpace(authResult.ErrorMessage)
                        ? authResult.ErrorMessage!
                        : "Server reported the subscription is not active.";
                    ThemedMessageBox.Show(this,
                        $"Verification failed: {errMsg}",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!authResult.ExpiryDate.HasValue)
                {
                    txtSubscriptionDate.Text = "Active (no end date)";
                    ThemedMessageBox.Show(this,
                        "Subscription is active. No expiry date returned by the server.",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The server date is shown even when it is not staged for saving.
                DateTime serverExpiry = authResult.ExpiryDate.Value;
                txtSubscriptionDate.Text = serverExpiry.ToString("dd-MM-yyyy");

                DateTime? localExpiry = _credentials.ExpiryDate;

                // Only stage an update when the server date is strictly later than the local date
                if (!localExpiry.HasValue || serverExpiry.Date > localExpiry.Value.Date)
                {
                    _pendingVerifiedExpiry = serverExpiry;
                    btnSave.IsEnabled = true;
                    ThemedMessageBox.Show(this,
                        $"Subscription updated. Server expiry: {serverExpiry:dd-MM-yyyy}.\n\n" +
                        "Click Save to update the local license file.",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (serverExpiry.Date == localExpiry.Value.Date)
                {
                    ThemedMessageBox.Show(this,
                        $"Subscription verified. Already up to date — valid until {serverExpiry:dd-MM-yyyy}.",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ThemedMessageBox.Show(this,
                        $"Server returned an earlier expiry date ({serverExpiry:dd-MM-yyyy}) than your local file ({localExpiry.Value:dd-MM-yyyy}). " +
                        "This may indicate a server issue. Save has been disabled. Please contact support if the local date is incorrect.",
                        "Verification", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Runs on every path, including the early returns, so the button cannot stay stuck
                // on "Checking…".
                btnVerification.IsEnabled = true;
                btnVerification.Content = "Verification";
            }
        }

        // ── Save ───────────────────────────────────────────────────────────

        /// <summary>
        /// Writes the server-verified expiry date to credentials and persists it to the license file.
        /// Only active when Verification has confirmed a later expiry date.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Save needs a date staged by a successful Verification; this guards against the
            // handler running while nothing is staged.
            if (!_pendingVerifiedExpiry.HasValue)
            {
                ThemedMessageBox.Show(this,
                    "No verified expiry date to save. Please run Verification first.",
                    "Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_credentials == null)
            {
                ThemedMessageBox.Show(this,
                    "No credentials loaded. Cannot save.",
                    "Save", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DateTime expiry = _pendingVerifiedExpiry.Value;
            // The in-memory credentials are updated before the write, so they carry the new date
            // even if saving fails.
            _credentials.ExpiryDate = expiry;

            bool saved = _licenseFileService.SaveUserCredentials(_credentials);

            // Only a successful write disables Save and clears the staged date; after a failure
            // both stay as they are, so the user can press Save again.
            if (saved)
            {
                ThemedMessageBox.Show(this,
                    $"Subscription updated successfully. New expiry: {expiry:dd-MM-yyyy}.",
                    "Save", MessageBoxButton.OK, MessageBoxImage.Information);

                btnSave.IsEnabled = false;
                _pendingVerifiedExpiry = null;
            }
            else
            {
                ThemedMessageBox.Show(this,
                    "Failed to save license file. Please contact support.",
                    "Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Cancel ─────────────────────────────────────────────────────────

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing drops any staged expiry that was not saved; the license file is written only
            // by Save_Click.
            Close();
        }

        // ── Help ───────────────────────────────────────────────────────────

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // Static guidance only; the Installation ID cannot be changed from here.
            ThemedMessageBox.Show(this,
                "Installation ID help:\n\n" +
                "The Installation ID identifies this specific installation of the software. " +
                "Contact support if you need to change this value.",
                "Help - Installation ID", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ── Property reflection helpers ────────────────────────────────────

        /// <summary>
        /// Tries each candidate name across both properties and fields of <paramref name="obj"/>.
        /// Returns the first non-empty string found, or <c>null</c> when none match.
        /// </summary>
        private static string? GetReflectedStringValue(object obj, params string[] names)
        {
            Type t = obj.GetType();
            foreach (var name in names)
            {
                // For each name the public instance property is checked before a public field of
                // the same name, and ToString is used, so non-string values such as numbers also
                // match.
                var propInfo = t.GetProperty(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (propInfo != null)
                {
                    string? val = propInfo.GetValue(obj)?.ToString();
                    // Null, empty and whitespace-only values are skipped so the search moves on to
                    // the next member or name.
                    if (!string.IsNullOrWhiteSpace(val))
                        return val;
                }

                var fieldInfo = t.GetField(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (fieldInfo != null)
                {
                    string? val = fieldInfo.GetValue(obj)?.ToString();
                    if (!string.IsNullOrWhiteSpace(val))
                        return val;
                }
            }
            // Null tells the caller that no listed name gave a usable value, which triggers its
            // fallback.
            return null;
        }

        /// <summary>
        /// Tries each candidate name across both properties and fields of <paramref name="obj"/>
        /// looking for a <see cref="DateTime"/> value. Returns the first valid (non-MinValue) date,
        /// or <c>null</c> when none is found.
        /// </summary>
        private static DateTime? GetReflectedDateValue(object obj, params string[] names)
        {
            Type t = obj.GetType();
            foreach (var name in names)
            {
                var propInfo = t.GetProperty(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // A member typed DateTime? is read as a boxed value, and a null DateTime? boxes to
                // null, so the pattern test below rejects it and the search continues.
                if (propInfo != null &&
                    (propInfo.PropertyType == typeof(DateTime) || propInfo.PropertyType == typeof(DateTime?)))
                {
                    var val = propInfo.GetValue(obj);
                    // DateTime.MinValue, the default of an unset DateTime, is treated the same as
                    // no value.
                    if (val is DateTime dt && dt > DateTime.MinValue) return dt;
                }

                var fieldInfo = t.GetField(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (fieldInfo != null &&
                    (fieldInfo.FieldType == typeof(DateTime) || fieldInfo.FieldType == typeof(DateTime?)))
                {
                    var val = fieldInfo.GetValue(obj);
                    if (val is DateTime dt && dt > DateTime.MinValue) return dt;
                }
            }
            // Null means none of the listed names held a real date.
            return null;
        }

        /// <summary>
        /// Reads every public instance property and field of <paramref name="obj"/> via
        /// reflection. Used when none of the known field names match.
        /// </summary>
        private static void LogAllProperties(object obj)
        {
            Type t = obj.GetType();
            // Each public property and field value is read and discarded; any getter that throws
            // is skipped, so this method never throws for a given payload.
            foreach (var p in t.GetProperties(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                try { _ = p.GetValue(obj); }
                catch { /* ignore properties that throw on access */ }
            }
            foreach (var f in t.GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                try { _ = f.GetValue(obj); }
                catch { /* ignore fields that throw on access */ }
            }
        }
    }
}
