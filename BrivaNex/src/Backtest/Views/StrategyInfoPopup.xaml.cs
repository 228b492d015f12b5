/*
 * Read-only window that fills its text elements from a StrategyDefinition in the constructor and
 * closes when its button is clicked.
 */
using System.Windows;
using System.Windows.Media;

namespace BrivaNex.Backtest.Views
{
    /// <summary>
    /// Simple popup for displaying strategy information (description, type, etc.)
    /// </summary>
    public partial class StrategyInfoPopup : Window
    {
        public StrategyInfoPopup(StrategyDefinition strategy)
        {
            InitializeComponent();
            
            this.Title = $"📖 {strategy.DisplayName} - Information";
            StrategyNameText.Text = strategy.DisplayName;
            // A null type shows the generic label "Strategy".
            StrategyTypeText.Text = strategy.StrategyType ?? "Strategy";
            
            // Set description or placeholder
            if (!string.IsNullOrEmpty(strategy.Description))
            {
                DescriptionText.Text = strategy.Description;
            }
            else
            {
                // A null or empty description is replaced by gray italic text, so the gap reads as
                // a placeholder rather than real content.
                DescriptionText.Text = "No description available for this strategy.";
                DescriptionText.FontStyle = FontStyles.Italic;
                DescriptionText.Foreground = Brushes.Gray;
            }
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
