using System.Windows;

namespace BrivaNex
{
    /// <summary>
    /// Asks for one line of text. ShowDialog is true after OK; Answer holds the text.
    /// </summary>
    public partial class InputDialog : Window
    {
        public InputDialog(string prompt, string title, Window owner = null)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            if (owner != null)
                Owner = owner;
            Loaded += (s, e) => { AnswerTextBox.Focus(); AnswerTextBox.SelectAll(); };
        }

        public string Answer => AnswerTextBox.Text;

        public void SetInitialText(string text)
        {
            AnswerTextBox.Text = text;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
