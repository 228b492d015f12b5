/*
 * Edits the free-text notes of one overlay in a dialog. The constructor loads existing notes or a
 * gray italic placeholder, the focus handlers clear and restore that placeholder, and Save or
 * Cancel writes the overlay's Notes and sets DialogResult before closing. The placeholder sits in
 * the same text box as real notes and is recognised only by exact text comparison.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivaNex.Models;

namespace BrivaNex.Views
{
    public partial class OverlayNotesPopup : Window
    {
        private readonly IndicatorFinalObject _overlay;
        /// <summary>
        /// Snapshot of the notes when the window opened, with null turned into empty, so Cancel
        /// restores an empty string rather than null.
        /// </summary>
        private readonly string _originalNotes;

        public OverlayNotesPopup(IndicatorFinalObject overlay)
        {
            InitializeComponent();

            _overlay = overlay;
            _originalNotes = overlay.Notes ?? string.Empty;

            this.Title = $"📝 {overlay.Name} - Personal Notes";
            HeaderText.Text = $"Notes for {overlay.Name}";

            // Load existing notes or show placeholder
            if (!string.IsNullOrEmpty(overlay.Notes))
            {
                NotesTextBox.Text = overlay.Notes;
            }
            else
            {
                ShowPlaceholder();
            }

            // Toggle the placeholder as the text box gains and loses focus
            NotesTextBox.GotFocus += NotesTextBox_GotFocus;
            NotesTextBox.LostFocus += NotesTextBox_LostFocus;
        }

        private void ShowPlaceholder()
        {
            NotesTextBox.Text = GetPlaceholderText();
            NotesTextBox.Foreground = System.Windows.Media.Brushes.Gray;
            NotesTextBox.FontStyle = FontStyles.Italic;
        }

        private void ClearPlaceholder()
        {
            // Clears only when the text equals the placeholder exactly, so real notes keep their
            // content and styling when the box is focused again.
            if (NotesTextBox.Text == GetPlaceholderText())
            {
                NotesTextBox.Text = "";
                NotesTextBox.Foreground = System.Windows.Media.Brushes.Black;
                NotesTextBox.FontStyle = FontStyles.Normal;
            }
        }

        private string GetPlaceholderText()
        {
            return $"Add your notes about {_overlay.Name} settings, visual cues, or preferences...";
        }

        private void NotesTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ClearPlaceholder();
        }

        private void NotesTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text counts as empty here, so it is replaced by the placeholder and
            // a later Save stores an empty string.
            if (string.IsNullOrWhiteSpace(NotesTextBox.Text))
            {
                ShowPlaceholder();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Get notes content, excluding placeholder text
            string notesContent = NotesTextBox.Text;
            if (notesContent == GetPlaceholderText())
            {
                notesContent = string.Empty;
            }

            // The overlay object is changed in place, so the caller sees the new notes through its
            // own reference.
            _overlay.Notes = notesContent;
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _overlay.Notes = _originalNotes; // Restore original notes
            this.DialogResult = false;
            this.Close();
        }
    }
}
