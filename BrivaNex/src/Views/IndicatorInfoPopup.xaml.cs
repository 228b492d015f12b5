/*
 * Shows a read-only window for one indicator: its name, its category taken from PrimaryTag, and a
 * description. The description is the full text if present, else the brief text, else a gray
 * italic notice. The close button only closes the window.
 */
using System.Windows;
using BrivaNex.Models;

namespace BrivaNex.Views
{
    public partial class IndicatorInfoPopup : Window
    {
        public IndicatorInfoPopup(IndicatorFinalObject indicator)
        {
            InitializeComponent();
            
            // Set title
            Title = $"📖 {indicator.Name} - Information";
            
            // Populate fields
            IndicatorNameText.Text = indicator.Name;
            // PrimaryTag is shown through ToString, so the category reads as whatever text that
            // value produces.
            IndicatorCategoryText.Text = indicator.PrimaryTag.ToString();
            
            // Set description - prefer full Description, fall back to BriefDescription
            if (!string.IsNullOrEmpty(indicator.Description))
            {
                DescriptionText.Text = indicator.Description;
            }
            else if (!string.IsNullOrEmpty(indicator.BriefDescription))
            {
                DescriptionText.Text = indicator.BriefDescription;
            }
            else
            {
                DescriptionText.Text = "No description available for this indicator.";
                // The italic gray styling is applied only in this fallback case, which marks the
                // text as a notice rather than indicator content.
                DescriptionText.FontStyle = System.Windows.FontStyles.Italic;
                DescriptionText.Foreground = System.Windows.Media.Brushes.Gray;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
