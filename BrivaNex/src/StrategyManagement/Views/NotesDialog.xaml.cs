/*
 * A modal notes editor: the text box starts with the given text, null being treated as empty. Save
 * copies the edited text into Notes and returns true, while Cancel returns false and leaves Notes
 * at its initial value.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex.StrategyManagement.Views
{
    public partial class NotesDialog : Window
    {
        public string Notes { get; private set; } = "";

        public NotesDialog(string initialNotes = "")
        {
            InitializeComponent();
            NotesTextBox.Text = initialNotes ?? "";
            Notes = initialNotes ?? "";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Notes = NotesTextBox.Text ?? "";
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
