/*
 * Shows a modal color picker and returns the chosen color, or null if the user cancels or closes
 * it. ShowColorDialog builds the whole window in code: a wrap panel of swatch buttons, red, green
 * and blue sliders, a preview rectangle, and OK and Cancel buttons. The sliders hold the color
 * being edited. Swatch clicks write their components into the sliders, the sliders' ValueChanged
 * handler repaints the preview, and OK reads the sliders back into a captured result variable.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrivaNex.Helpers
{
    public static class ColorDialogHelper
    {
        /// <summary>
        /// The alpha of initialColor is not kept. The sliders carry only R, G and B, and results
        /// come from Color.FromRgb, so a returned color always has alpha 255. The call blocks until
        /// the window closes because ShowDialog is modal.
        /// </summary>
        public static Color? ShowColorDialog(Color initialColor)
        {
            // Create a new window for our custom color dialog
            var colorDialog = new Window
            {
                Title = "Select Color",
                Width = 320,
                Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Owner = Application.Current.MainWindow
            };

            var mainPanel = new StackPanel();

            // Color input sliders
            var redSlider = new Slider { Name = "RedSlider", Minimum = 0, Maximum = 255, Value = initialColor.R, Margin = new Thickness(5) };
            var greenSlider = new Slider { Name = "GreenSlider", Minimum = 0, Maximum = 255, Value = initialColor.G, Margin = new Thickness(5) };
            var blueSlider = new Slider { Name = "BlueSlider", Minimum = 0, Maximum = 255, Value = initialColor.B, Margin = new Thickness(5) };

            // Standard colors grid with more common colors
            var standardColors = new WrapPanel { Margin = new Thickness(5) };
            // The sliders must exist before this call because each swatch's click handler captures
            // them to set their values.
            AddColorButtons(standardColors, initialColor, redSlider, greenSlider, blueSlider);

            // Add title and standard colors
            mainPanel.Children.Add(new TextBlock { Text = "Common Colors:", Margin = new Thickness(5) });
            mainPanel.Children.Add(standardColors);

            mainPanel.Children.Add(new TextBlock { Text = "Custom Color:", Margin = new Thickness(5, 15, 5, 5) });

            mainPanel.Children.Add(new TextBlock { Text = "Red:", Margin = new Thickness(5, 5, 5, 0) });
            mainPanel.Children.Add(redSlider);
            mainPanel.Children.Add(new TextBlock { Text = "Green:", Margin = new Thickness(5, 5, 5, 0) });
            mainPanel.Children.Add(greenSlider);
            mainPanel.Children.Add(new TextBlock { Text = "Blue:", Margin = new Thickness(5, 5, 5, 0) });
            mainPanel.Children.Add(blueSlider);

            // RGB preview rectangle
            var previewRect = new Rectangle
            {
                Width = 100,
                Height = 50,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Fill = new SolidColorBrush(initialColor),
                Margin = new Thickness(5, 15, 5, 5)
            };

            // Update preview when sliders change
            RoutedPropertyChangedEventHandler<double> updatePreview = (s, e) =>
            {
                // The byte casts truncate each slider's double value, so a drag to 127.8 yields
                // 127. The 0 to 255 slider range keeps every cast in bounds.
                var newColor = Color.FromRgb(
                    (byte)redSlider.Value,
                    (byte)greenSlider.Value,
                    (byte)blueSlider.Value);
                previewRect.Fill = new SolidColorBrush(newColor);
            };

            // These handlers are attached after the sliders are seeded, so setting their starting
            // values does not fire updatePreview. The preview's first fill comes straight from
            // initialColor instead.
            redSlider.ValueChanged += updatePreview;
            greenSlider.ValueChanged += updatePreview;
            blueSlider.ValueChanged += updatePreview;

            mainPanel.Children.Add(new TextBlock { Text = "Preview:", Margin = new Thickness(5, 15, 5, 0) });
            mainPanel.Children.Add(previewRect);

            // OK and Cancel buttons
            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(5, 15, 5, 5)
            };

            var okButton = new Button { Content = "OK", Width = 75, Margin = new Thickness(5) };
            var cancelButton = new Button { Content = "Cancel", Width = 75, Margin = new Thickness(5) };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            mainPanel.Children.Add(buttonPanel);

            colorDialog.Content = mainPanel;

            // Final selected color
            Color? result = null;

            okButton.Click += (s, e) =>
            {
                // This reads the sliders at click time, with the same truncation the preview uses,
                // so the returned color matches what the preview last showed.
                result = Color.FromRgb((byte)redSlider.Value, (byte)greenSlider.Value, (byte)blueSlider.Value);
                colorDialog.DialogResult = true;
                colorDialog.Close();
            };

            cancelButton.Click += (s, e) =>
            {
                // Cancel and closing through the title bar both make ShowDialog return something
                // other than true, so the method returns null.
                colorDialog.DialogResult = false;
                colorDialog.Close();
            };

            // Show dialog and return result
            if (colorDialog.ShowDialog() == true)
            {
                // This is reached only after OK, which assigns result before setting DialogResult
                // to true.
                return result;
            }
            return null;
        }

        /// <summary>
        /// Adds sixteen swatches, and the order of these calls fixes their order in the wrap panel.
        /// </summary>
        private static void AddColorButtons(WrapPanel panel, Color initialColor, Slider redSlider, Slider greenSlider, Slider blueSlider)
        {
            // Standard colors
            AddColorButton(panel, Colors.Black, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.White, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Red, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Green, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Blue, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Yellow, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Cyan, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Magenta, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Gray, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.LightGray, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.DarkGray, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Orange, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Brown, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Purple, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Pink, initialColor, redSlider, greenSlider, blueSlider);
            AddColorButton(panel, Colors.Lime, initialColor, redSlider, greenSlider, blueSlider);
        }

        /// <summary>
        /// A swatch starts highlighted only when its color equals initialColor exactly, alpha
        /// included. For example, Colors.Red (A 255, R 255, G 0, B 0) highlights the red swatch,
        /// while the same red with alpha 128 highlights none.
        /// </summary>
        private static void AddColorButton(WrapPanel panel, Color color, Color initialColor, Slider redSlider, Slider greenSlider, Slider blueSlider)
        {
            var button = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(color),
                BorderBrush = color == initialColor ? Brushes.Gold : Brushes.Gray,
                BorderThickness = color == initialColor ? new Thickness(2) : new Thickness(1)
            };

            button.Click += (s, e) =>
            {
                // Clear highlight from all buttons
                foreach (var child in panel.Children.OfType<Button>())
                {
                    // Every child of the panel is a swatch button, so this loop resets all borders
                    // before the clicked one is marked. Dragging a slider does not move the
                    // highlight.
                    child.BorderBrush = Brushes.Gray;
                    child.BorderThickness = new Thickness(1);
                }

                // Highlight selected button
                button.BorderBrush = Brushes.Gold;
                button.BorderThickness = new Thickness(2);

                // Update sliders to match color
                redSlider.Value = color.R;
                // Each assignment raises ValueChanged only when the value differs, so the preview
                // repaints up to three times per click and ends on the swatch color.
                greenSlider.Value = color.G;
                blueSlider.Value = color.B;
            };

            // The same panel is the collection the click handler scans to clear highlights, so
            // every swatch added here takes part in that reset.
            panel.Children.Add(button);
        }
    }
}
