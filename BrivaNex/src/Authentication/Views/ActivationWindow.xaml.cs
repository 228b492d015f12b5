/*
 * Modal dialog that collects license credentials and activates them through the authentication
 * manager. The demo and paid radio buttons toggle which fields are shown: demo hides the
 * installation ID and shows a note, while paid requires the installation ID. OnActivate validates
 * the fields, shows a progress overlay that disables both buttons and awaits ActivateAsync. On
 * success it records ActivationResult, shows a message for 1.5 seconds and closes with
 * DialogResult true. OnCancel sets WasCancelled so callers can tell an explicit cancel from other
 * ways of closing, and error messages stay in the window so the user can try again.
 */
using BrivaNex.Authentication.Models;
using BrivaNex.Authentication.Services;
using BrivaNex.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex.Authentication.Views
{
    public partial class ActivationWindow : Window
    {
        private readonly IAuthenticationManager _authenticationManager;

        /// <summary>
        /// Indicates the result of the activation attempt
        /// </summary>
        public AuthenticationResult? ActivationResult { get; private set; }

        /// <summary>
        /// Indicates if the user cancelled the activation
        /// </summary>
        public bool WasCancelled { get; private set; }

        /// <summary>
        /// Control access waits for Loaded, where the UI is first matched to the selected license
        /// type and the user ID box gets focus.
        /// </summary>
        public ActivationWindow(IAuthenticationManager authenticationManager)
        {
            InitializeComponent();
            WindowExtensions.AttachOwnerActivationFix(this);
            _authenticationManager = authenticationManager;
            
            // Set up event handlers
            Loaded += (sender, e) => 
            {
                UpdateUIForLicenseType();
                txtUserID.Focus();
            };
        }

        private void OnLicenseTypeChanged(object sender, RoutedEventArgs e)
        {
            UpdateUIForLicenseType();
        }

        /// <summary>
        /// The null guard is needed because the radio buttons' change handler can fire during
        /// InitializeComponent, before every named control has been assigned.
        /// </summary>
        private void UpdateUIForLicenseType()
        {
            // Check if controls are loaded before accessing them
            if (rbDemo == null || lblInstallID == null || txtInstallID == null || 
                tbDemoNote == null || txtUserID == null)
            {
                return;
            }

            bool isDemo = rbDemo.IsChecked == true;
            
            // Show/hide Install ID for demo users (they don't need it)
            lblInstallID.Visibility = isDemo ? Visibility.Collapsed : Visibility.Visible;
            txtInstallID.Visibility = isDemo ? Visibility.Collapsed : Visibility.Visible;
            
            // Show/hide demo note
            tbDemoNote.Visibility = isDemo ? Visibility.Visible : Visibility.Collapsed;
            
            // Update User ID field label and placeholder
            // Check if txtUserID value is empty or contains placeholder text
            if (string.IsNullOrEmpty(txtUserID.Text) || txtUserID.Text.Contains("Enter"))
            {
                // This runs only for empty text or text containing "Enter", which counts as
                // placeholder, so a typed ID survives a switch of license type. The Tag holds the
                // hint: "Email" for demo and "ID" for paid.
                txtUserID.Text = "";
                txtUserID.Tag = isDemo ? "Email" : "ID";
            }
        }

        /// <summary>
        /// This is async void because it is a WPF event handler, so exceptions from ActivateAsync
        /// are caught below and shown in the window.
        /// </summary>
        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            // Clear any previous messages
            HideMessages();

            // Validate input
            if (string.IsNullOrWhiteSpace(txtUserID.Text))
            {
                // The prompt follows the selected type, asking for an email for demo and a user ID
                // for paid.
                ShowError(rbDemo.IsChecked == true ? "Please enter your Email." : "Please enter your User ID.");
                txtUserID.Focus();
                return;
            }

            bool isDemo = rbDemo.IsChecked == true;

            if (string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                ShowError("Please enter your password.");
                txtPassword.Focus();
                return;
            }

            // The installation ID is required only for paid activation; for demo it is hidden but
            // its trimmed text is still passed to ActivateAsync.
            if (!isDemo && string.IsNullOrWhiteSpace(txtInstallID.Text))
            {
                ShowError("Please enter your Installation ID.");
                txtInstallID.Focus();
                return;
            }

            // Show progress
            ShowProgress(true);

            try
            {
                // Attempt activation
                var result = await _authenticationManager.ActivateAsync(
                    txtUserID.Text.Trim(),
                    txtPassword.Password,
                    txtInstallID.Text.Trim(),
                    isDemo);

                // Hide progress
                ShowProgress(false);

                if (result.IsSuccess)
                {
                    ActivationResult = result;
                    
                    string message = isDemo ? "Demo license activated successfully!" : "Paid license activated successfully!";
                    // An expiry line is appended only for demo licenses that report a date,
                    // formatted as abbreviated month, two-digit day and four-digit year.
                    if (result.ExpiryDate.HasValue && isDemo)
                    {
                        message += $"\nDemo expires on: {result.ExpiryDate.Value:MMM dd, yyyy}";
                    }
                    
                    ShowSuccess(message);
                    
                    // Wait a moment to show success message, then close
                    await Task.Delay(1500);
                    
                    // DialogResult true together with a stored ActivationResult is what the
                    // startup code checks to treat activation as successful.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                ShowProgress(false);
                ShowError($"An error occurred during activation: {ex.Message}");
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // WasCancelled is set before closing so the caller can offer a retry for an explicit
            // cancel.
            WasCancelled = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Disabling both buttons while the request runs prevents a second activation or a cancel
        /// until the call returns.
        /// </summary>
        private void ShowProgress(bool show)
        {
            progressGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            btnActivate.IsEnabled = !show;
            btnCancel.IsEnabled = !show;
        }

        /// <summary>
        /// The error and success panels exclude each other: showing one collapses the other, and
        /// HideMessages collapses both.
        /// </summary>
        private void ShowError(string message)
        {
            txtError.Text = message;
            errorBorder.Visibility = Visibility.Visible;
            successBorder.Visibility = Visibility.Collapsed;
        }

        private void ShowSuccess(string message)
        {
            txtSuccess.Text = message;
            successBorder.Visibility = Visibility.Visible;
            errorBorder.Visibility = Visibility.Collapsed;
        }

        private void HideMessages()
        {
            errorBorder.Visibility = Visibility.Collapsed;
            successBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Get the activation parameters for external use
        /// </summary>
        public (string UserID, string Password, string InstallID, bool IsDemo) GetActivationParameters()
        {
            // Returns the values OnActivate sends, with the ID fields trimmed and the password
            // left as is.
            return (
                txtUserID.Text.Trim(),
                txtPassword.Password,
                txtInstallID.Text.Trim(),
                rbDemo.IsChecked == true
            );
        }
    }
}
