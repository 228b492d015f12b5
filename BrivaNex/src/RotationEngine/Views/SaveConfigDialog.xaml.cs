/*
 * Modal dialog that asks for a configuration name, exposes it through ConfigName, and closes with
 * DialogResult true only when the name is not blank.
 */
using System.Windows;
using BrivaNex.Services;

namespace BrivaNex.RotationEngine.Views
{
    public partial class SaveConfigDialog : Window
    {
        public SaveConfigDialog()
        {
            InitializeComponent();
            WindowExtensions.AttachOwnerActivationFix(this);
            ConfigNameTextBox.Focus();
        }

        /// <summary>
        /// Reads and writes the text box directly, so a caller can prefill a name before showing
        /// the dialog and read it back afterward; the text is returned untrimmed.
        /// </summary>
        public string ConfigName
        {
            get => ConfigNameTextBox.Text;
            set => ConfigNameTextBox.Text = value;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A name such as "   " counts as blank, so the dialog stays open and focus returns to
            // the box.
            if (string.IsNullOrWhiteSpace(ConfigNameTextBox.Text))
            {
                MessageBox.Show("Please enter a configuration name.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                ConfigNameTextBox.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
