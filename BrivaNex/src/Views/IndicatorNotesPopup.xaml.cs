/*
 * Edits the personal notes of one indicator in a text box that shows a gray italic placeholder
 * while empty. Focus events swap the placeholder out and back in. Save writes the text to the
 * indicator's Notes, turning placeholder text into an empty string. Cancel writes back the value
 * captured at construction.
 */
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex.Views
{
    public partial class IndicatorNotesPopup : Window
    {
        private readonly IndicatorFinalObject _indicator;
        /// <summary>
        /// Null is captured as an empty string, so Cancel stores "" where Notes was null.
        /// </summary>
        private readonly string _originalNotes;

        public IndicatorNotesPopup(IndicatorFinalObject indicator)
        {
            InitializeComponent();
            
            _indicator = indicator;
            _originalNotes = indicator.Notes ?? string.Empty;
            
            // Set title
            Title = $"📝 {indicator.Name} - Personal Notes";
            
            // Set header
            HeaderText.Text = $"Notes for {indicator.Name}";
            
            // Load existing notes
            if (!string.IsNullOrEmpty(indicator.Notes))
            {
                NotesTextBox.Text = indicator.Notes;
            }
            else
            {
                // The placeholder lives in the same Text property as real notes, so later code
                // finds it by comparing against GetPlaceholderText. Typed text identical to the
                // placeholder is therefore treated as empty.
                ShowPlaceholder();
            }
            
            // Handle placeholder behavior
            NotesTextBox.GotFocus += NotesTextBox_GotFocus;
            NotesTextBox.LostFocus += NotesTextBox_LostFocus;
        }
        
        private void ShowPlaceholder()
        {
            NotesTextBox.Text = GetPlaceholderText();
            NotesTextBox.Foreground = System.Windows.Media.Brushes.Gray;
            NotesTextBox.FontStyle = System.Windows.FontStyles.Italic;
        }
        
        private void ClearPlaceholder()
        {
            // Only the exact placeholder string is cleared, so focusing a box with real notes
            // leaves them alone. Clearing sets the text to plain black.
            if (NotesTextBox.Text == GetPlaceholderText())
            {
                NotesTextBox.Text = "";
                NotesTextBox.Foreground = System.Windows.Media.Brushes.Black;
                NotesTextBox.FontStyle = System.Windows.FontStyles.Normal;
            }
        }
        
        private string GetPlaceholderText()
        {
            return $"Add your notes about {_indicator.Name} signals, timeframes, or interpretation tips...";
        }
        
        private void NotesTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ClearPlaceholder();
        }
        
        private void NotesTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that is only whitespace is swapped for the placeholder when focus leaves the
            // box, and once that happens Save stores an empty string.
            if (string.IsNullOrWhiteSpace(NotesTextBox.Text))
            {
                ShowPlaceholder();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Save notes to indicator (excluding placeholder text)
            string notesToSave = NotesTextBox.Text;
            // This check runs again at save time because the box may still be showing the
            // placeholder if it never received focus.
            if (notesToSave == GetPlaceholderText())
            {
                notesToSave = string.Empty;
            }
            _indicator.Notes = notesToSave;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Restore original notes (in case anything changed)
            _indicator.Notes = _originalNotes;
            DialogResult = false;
            Close();
        }
    }
}
