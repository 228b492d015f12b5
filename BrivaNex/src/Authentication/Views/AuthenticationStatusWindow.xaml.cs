/*
 * Modal status dialog used both for license-problem notices and for re-activating a paid license.
 * Built with an authentication manager, it preloads saved credentials, and its activate button
 * validates input and calls ActivateAsync for a paid license. It stays open on failure and closes
 * with DialogResult true on success. Built without a manager, as the static Show helpers do, the
 * activate button just records Activate and closes. UserAction starts as Exit, and the install ID
 * combo box accepts digit input up to 12 characters.
 */
using BrivaNex.Authentication.Models;
using BrivaNex.Authentication.Services;
using BrivaNex.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivaNex.Authentication.Views
{
    public partial class AuthenticationStatusWindow : Window
    {
        /// <summary>
        /// Both services are null when the parameterless constructor is used; OnActivate and
        /// LoadExistingCredentials check for that to choose the prompt-only mode.
        /// </summary>
        private readonly IAuthenticationManager _authManager;
        private readonly ILicenseFileService _licenseFileService;
        
        /// <summary>
        /// Defaults to Exit, so any close that does not go through activate, including the window's
        /// close button, reports Exit.
        /// </summary>
        public AuthenticationAction UserAction { get; private set; } = AuthenticationAction.Exit;
        public AuthenticationResult? ActivationResult { get; private set; }

        /// <summary>
        /// Parameterless form used by the static Show helpers: no manager is available and no
        /// credentials are loaded.
        /// </summary>
        public AuthenticationStatusWindow()
        {
            InitializeComponent();
            WindowExtensions.AttachOwnerActivationFix(this);
        }

        public AuthenticationStatusWindow(IAuthenticationManager authManager)
        {
            InitializeComponent();
            WindowExtensions.AttachOwnerActivationFix(this);
            _authManager = authManager;
            // The license file service is created directly here, so it is a separate instance from
            // the singleton registered in the container.
            _licenseFileService = new LicenseFileService();
            LoadExistingCredentials();
        }

        /// <summary>
        /// Prefills the client ID and, when the saved installation ID is a number from 1 to 4,
        /// selects the matching combo item. For example, "3" selects index 2, while "7" or "abc"
        /// leaves the selection unchanged.
        /// </summary>
        private void LoadExistingCredentials()
        {
            try
            {
                if (_licenseFileService == null)
                    return;

                var credentials = _licenseFileService.LoadUserCredentials();
                if (credentials != null)
                {
                    txtClientID.Text = credentials.UserID;
                    if (!string.IsNullOrEmpty(credentials.InstallID))
                    {
                        // Try to set the combo box selection
                        if (int.TryParse(credentials.InstallID, out int installIndex) && installIndex >= 1 && installIndex <= 4)
                        {
                            cmbInstallID.SelectedIndex = installIndex - 1; // 0-based index
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Continue with empty values if credentials can't be loaded
            }
        }

        /// <summary>
        /// Shows an authentication error dialog and returns the user's chosen action
        /// </summary>
        /// <param name="message">Error message to display</param>
        /// <param name="canRetry">Whether to show the retry option</param>
        /// <param name="canUpgrade">Whether to show the upgrade option</param>
        /// <param name="forceExit">Whether to force exit (remove cancel option)</param>
        /// <returns>User's chosen action</returns>
        public static AuthenticationAction ShowAuthenticationError(string message, bool canRetry = true, bool canUpgrade = false, bool forceExit = false)
        {
            // Uses the parameterless constructor, so the activate button only reports Activate.
            // The returned value is whatever UserAction holds when the modal dialog closes.
            var window = new AuthenticationStatusWindow();
            window.txtUserName.Text = "License Expired";
            window.ShowDialog();
            return window.UserAction;
        }

        /// <summary>
        /// Shows a minimal authentication success notification
        /// </summary>
        /// <param name="message">Success message to display</param>
        /// <returns>User's chosen action</returns>
        public static AuthenticationAction ShowAuthenticationSuccess(string message)
        {
            // Follows the same pattern as ShowAuthenticationError with a different heading; the
            // returned action is Exit unless activate was pressed.
            var window = new AuthenticationStatusWindow();
            window.txtUserName.Text = "Authentication Success";
            window.ShowDialog();
            return window.UserAction;
        }

        /// <summary>
        /// Shows a demo expired dialog
        /// </summary>
        /// <param name="message">Demo expired message</param>
        /// <returns>User's chosen action</returns>
        public static AuthenticationAction ShowDemoExpired(string message)
        {
            var window = new AuthenticationStatusWindow();
            window.txtUserName.Text = "Demo Expired";
            window.ShowDialog();
            return window.UserAction;
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            // Without a manager the window is only a prompt: pressing activate hands the choice
            // back to the caller instead of activating.
            if (_authManager == null)
            {
                UserAction = AuthenticationAction.Activate;
                DialogResult = true;
                Close();
                return;
            }

            // Validate inputs
            if (string.IsNullOrWhiteSpace(txtClientID.Text))
            {
                MessageBox.Show(
                    "Please enter your Client/Email ID.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                MessageBox.Show(
                    "Please enter your password.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // An empty or blank installation ID falls back to "1"; otherwise the trimmed combo
            // text is used.
            var installId = !string.IsNullOrWhiteSpace(cmbInstallID.Text) ? cmbInstallID.Text.Trim() : "1";

            try
            {
                // Show progress
                txtUserName.Text = "Activating...";
                
                // Attempt activation with the provided credentials
                ActivationResult = await _authManager.ActivateAsync(
                     txtClientID.Text,
                    txtPassword.Password,
                    installId,
                    false // Paid license
                );

                // Only success closes the dialog. On failure the dialog stays open so the user can
                // correct the input, and ActivationResult keeps the failed result.
                if (ActivationResult.IsSuccess)
                {
                    MessageBox.Show(
                        "Activation successful!",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    UserAction = AuthenticationAction.Activate;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // Show error message and keep the dialog open
                    txtUserName.Text = "License Expired";
                    MessageBox.Show(
                        ActivationResult.ErrorMessage,
                        "Activation Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // The heading doubles as a status line: it reads "Activating..." during the call
                // and is reset here after an exception.
                txtUserName.Text = "License Expired";
                MessageBox.Show(
                    $"An error occurred during activation:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Cancel reports Exit, matching the default, and closes with DialogResult false.
            UserAction = AuthenticationAction.Exit;
            DialogResult = false;
            Close();
        }

        private void CmbInstallID_Loaded(object sender, RoutedEventArgs e)
        {
            // Find the TextBox within the ComboBox template and set MaxLength
            if (sender is ComboBox comboBox)
            {
                // The editable text part can be found only after the ComboBox template is applied,
                // which is why this runs on Loaded.
                if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is TextBox textBox)
                {
                    textBox.MaxLength = 12;
                }
            }
        }

        /// <summary>
        /// Each typed chunk must parse as an integer. "5" is accepted, while "a" or "-" is dropped
        /// by marking the event handled.
        /// </summary>
        private void CmbInstallID_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only allow numeric input (0-9)
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Installation ID help:\n\n" +
                "The Installation ID identifies this specific installation of the software. " +
                "Contact support if you need to change this value.",
                "Help - Installation ID",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
