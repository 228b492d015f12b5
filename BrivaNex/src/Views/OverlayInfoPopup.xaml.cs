/*
 * Shows a read-only window describing one overlay: the constructor copies the overlay's name and
 * primary tag into the header fields and fills the description, and the close button only
 * dismisses the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivaNex.Models;

namespace BrivaNex.Views
{
    public partial class OverlayInfoPopup : Window
    {
        public OverlayInfoPopup(IndicatorFinalObject overlay)
        {
            InitializeComponent();

            this.Title = $"📖 {overlay.Name} - Information";
            OverlayNameText.Text = overlay.Name;
            OverlayCategoryText.Text = overlay.PrimaryTag.ToString();

            // Display description with priority: Description > BriefDescription > placeholder
            if (!string.IsNullOrEmpty(overlay.Description))
            {
                DescriptionText.Text = overlay.Description;
            }
            else if (!string.IsNullOrEmpty(overlay.BriefDescription))
            {
                DescriptionText.Text = overlay.BriefDescription;
            }
            else
            {
                // Reached when both texts are null or empty; the italic gray styling marks this
                // fallback as a placeholder rather than real content.
                DescriptionText.Text = "No description available for this overlay.";
                DescriptionText.FontStyle = FontStyles.Italic;
                DescriptionText.Foreground = System.Windows.Media.Brushes.Gray;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
