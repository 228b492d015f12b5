using System.ComponentModel;
using System.Windows;

namespace BrivaNex.Controls
{
    /// <summary>
    /// Loading dialog with animated spinner for long operations
    /// Usage:
    ///   var dialog = new LoadingDialog("Loading market data...");
    ///   dialog.Owner = this; // Keep for correct drag-to-monitor behaviour; see AttachOwnerActivationFix
    ///   dialog.Show();
    ///   // ... do work ...
    ///   dialog.ForceClose();
    /// </summary>
    public partial class LoadingDialog : Window
    {
        /// <summary>
        /// Stays false until ForceClose, so OnClosing cancels every other close request.
        /// </summary>
        private bool _allowClose = false;

        public LoadingDialog(string message = "Processing...")
        {
            InitializeComponent();
            // Prevent focus steal on Owner close; see WindowExtensions.AttachOwnerActivationFix.
            Services.WindowExtensions.AttachOwnerActivationFix(this);
            LoadingText.Text = message;

            // Do not steal foreground from the window that spawned the dialog.
            ShowActivated = false;
        }

        /// <summary>
        /// Update the loading message from any thread
        /// </summary>
        public void UpdateMessage(string message)
        {
            if (Dispatcher.CheckAccess())
            {
                LoadingText.Text = message;
            }
            else
            {
                // Invoke blocks the calling thread until the UI thread has set the text.
                Dispatcher.Invoke(() => LoadingText.Text = message);
            }
        }

        /// <summary>
        /// Prevent closing via Alt+F4, X button or Close() (must call ForceClose())
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Force close the dialog (call from code when operation completes)
        /// </summary>
        public void ForceClose()
        {
            // Runs on the dialog's dispatcher, so any thread may call it. The caller waits until
            // Close finishes, so a caller the UI thread is itself waiting on would deadlock.
            Dispatcher.Invoke(() =>
            {
                _allowClose = true;
                Close();
            });
        }
    }
}
