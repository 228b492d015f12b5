/*
 * Dialog for editing a strategy's notes, with a placeholder written into the text box itself. The
 * placeholder is recognised only by exact comparison with GetPlaceholderText, and the focus
 * handlers and Save all depend on that. Save stores the notes on the strategy and through
 * UserNotesManager; Cancel writes back the value captured when the dialog opened. Both set
 * DialogResult before closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaNex.Backtest.Views
{
    /// <summary>
    /// Popup window for editing strategy user notes
    /// </summary>
    public partial class StrategyNotesPopup : Window
    {
        private readonly StrategyDefinition _strategy;
        private readonly string _originalNotes;
        
        public StrategyNotesPopup(StrategyDefinition strategy)
        {
            InitializeComponent();
            
            _strategy = strategy;
            // Captured at open with null turned into an empty string, so Cancel restores "" when
            // the strategy had no notes.
            _originalNotes = strategy.UserNotes ?? string.Empty;
            
            this.Title = $"📝 {strategy.DisplayName} - Personal Notes";
            HeaderText.Text = $"Notes for {strategy.DisplayName}";
            
            // Initialize text box with placeholder or existing content
            if (!string.IsNullOrEmpty(strategy.UserNotes))
            {
                NotesTextBox.Text = strategy.UserNotes;
            }
            else
            {
                ShowPlaceholder();
            }
            
            // Set up placeholder behavior
            NotesTextBox.GotFocus += NotesTextBox_GotFocus;
            NotesTextBox.LostFocus += NotesTextBox_LostFocus;
        }
        
        private void ShowPlaceholder()
        {
            NotesTextBox.Text = GetPlaceholderText();
            NotesTextBox.Foreground = Brushes.Gray;
            NotesTextBox.FontStyle = FontStyles.Italic;
        }
        
        private void ClearPlaceholder()
        {
            // Clears only while the box still holds the placeholder, so real notes are kept when
            // the box gains focus.
            if (NotesTextBox.Text == GetPlaceholderText())
            {
                NotesTextBox.Text = "";
                NotesTextBox.Foreground = Brushes.Black;
                NotesTextBox.FontStyle = FontStyles.Normal;
            }
        }
        
        private string GetPlaceholderText()
        {
            return $"Add your notes about {_strategy.DisplayName} usage, market conditions, or personal observations...";
        }
        
        private void NotesTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ClearPlaceholder();
        }
        
        private void NotesTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text is swapped for the placeholder, so notes made only of spaces
            // end up saved as empty.
            if (string.IsNullOrWhiteSpace(NotesTextBox.Text))
            {
                ShowPlaceholder();
            }
        }
        
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string notes = NotesTextBox.Text;
            
            // If it's the placeholder text, save as empty
            if (notes == GetPlaceholderText())
            {
                // Saving the untouched placeholder stores an empty string instead of the prompt
                // text.
                notes = string.Empty;
            }
            
            _strategy.UserNotes = notes;
            // The in-memory strategy is updated first, then the notes are persisted under its
            // StrategyKey.
            UserNotesManager.SaveNotes(_strategy.StrategyKey, notes);
            
            // DialogResult true tells a ShowDialog caller that the notes were saved.
            this.DialogResult = true;
            this.Close();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Restores the notes captured when the dialog opened, undoing any in-memory change.
            _strategy.UserNotes = _originalNotes;
            this.DialogResult = false;
            this.Close();
        }
    }
}
