/*
 * Shows the chart's current symbol, source and compression and lets the user type a replacement
 * symbol. The window closes either with SelectedSymbol set and CustomDialogResult true, or with
 * OpenAdvancedDialog set. The outcome is kept in these properties rather than in DialogResult.
 */
using System.Windows;

namespace BrivaNex
{
    /// <summary>
    /// Replace Symbol: a new symbol on the chart's current source, or a request for the full
    /// SymbolSelectorWindow (OpenAdvancedDialog).
    /// </summary>
    public partial class QuickReplaceDialog : Window
    {
        public string SelectedSymbol { get; private set; }
        public bool OpenAdvancedDialog { get; private set; }
        public bool? CustomDialogResult { get; private set; }

        public QuickReplaceDialog(string currentSymbol, string currentSource, string currentCompression)
        {
            InitializeComponent();
            CurrentText.Text = $"Current: {currentSymbol}  ({currentSource}, {currentCompression})";
            SymbolTextBox.Text = currentSymbol;
            // Focusing and selecting all on Loaded lets typing overwrite the prefilled symbol at
            // once.
            Loaded += (s, e) => { SymbolTextBox.Focus(); SymbolTextBox.SelectAll(); };
        }

        private void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            string symbol = SymbolTextBox.Text.Trim();
            // A blank or whitespace-only entry leaves the dialog open with nothing set.
            if (string.IsNullOrEmpty(symbol))
                return;
            SelectedSymbol = symbol;
            CustomDialogResult = true;
            Close();
        }

        private void AdvancedButton_Click(object sender, RoutedEventArgs e)
        {
            // The advanced path leaves CustomDialogResult null and SelectedSymbol unset.
            OpenAdvancedDialog = true;
            Close();
        }
    }
}
