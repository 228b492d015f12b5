/*
 * Builds and shows a modal WPF dialog in place of the standard message box and returns which
 * button was pressed. Every overload funnels into the owner-taking Show, which stacks a body row
 * (optional glyph plus wrapped message) above a footer row of buttons. Colors are bound by
 * resource key, so the dialog follows the active theme. Each button's click handler stores its
 * result in a captured local and closes the window; ShowDialog blocks until then, so the value
 * read afterwards is the clicked button's result, or None if the window closes any other way.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivaNex.Services
{
    /// <summary>
    /// A themed replacement for MessageBox — paints a footer bar and theme-aware buttons.
    /// </summary>
    public static class ThemedMessageBox
    {
        public static MessageBoxResult Show(string message) 
            => Show(null, message, "Message", MessageBoxButton.OK, MessageBoxImage.None);
        public static MessageBoxResult Show(string message, string title) 
            => Show(null, message, title, MessageBoxButton.OK, MessageBoxImage.None);
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons)
            => Show(null, message, title, buttons, MessageBoxImage.None);
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
            => Show(null, message, title, buttons, icon);

        public static MessageBoxResult Show(Window? owner, string message)
            => Show(owner, message, "Message", MessageBoxButton.OK, MessageBoxImage.None);

        /// <summary>
        /// Closing with the title-bar button leaves the result as None; Escape returns Cancel or No
        /// only when a button marked IsCancel exists, which the plain OK layout lacks.
        /// </summary>
        public static MessageBoxResult Show(Window? owner, string message, string title,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None)
        {
            MessageBoxResult result = MessageBoxResult.None;

            // With no explicit owner the dialog still gets the main window as owner, if there is
            // one, but is centered on the screen rather than on that window.
            var dlg = new Window
            {
                Title = title ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 360,
                MaxWidth = 560,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner ?? Application.Current?.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            // SetResourceReference looks the key up dynamically, so a later theme swap recolors an
            // open dialog; a key that is not found leaves the property at its default.
            dlg.SetResourceReference(Control.BackgroundProperty, "MainBackgroundBrush");
            dlg.AttachOwnerActivationFix();

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Body: icon glyph + message
            var body = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(20, 18, 20, 18)
            };

            string? glyph = null;
            string? glyphKey = null;
            // MessageBoxImage aliases share values (Hand and Stop equal Error, Exclamation equals
            // Warning, Asterisk equals Information), so only None shows no glyph.
            switch (icon)
            {
                case MessageBoxImage.Question: glyph = "?"; glyphKey = "AccentBrush"; break;
                case MessageBoxImage.Information: glyph = "ℹ"; glyphKey = "AccentBrush"; break;
                case MessageBoxImage.Warning: glyph = "⚠"; glyphKey = "BearishRed"; break;
                case MessageBoxImage.Error: glyph = "⛔"; glyphKey = "BearishRed"; break;
            }
            if (glyph != null)
            {
                var iconTb = new TextBlock
                {
                    Text = glyph,
                    FontSize = 26,
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // glyphKey is set in the same case as glyph, so it is non-null here.
                iconTb.SetResourceReference(TextBlock.ForegroundProperty, glyphKey!);
                body.Children.Add(iconTb);
            }

            // Under SizeToContent the text would only wrap once the window reached its own 560
            // MaxWidth; this narrower bound makes it wrap earlier.
            var messageTb = new TextBlock
            {
                Text = message ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                MaxWidth = 460
            };
            messageTb.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
            body.Children.Add(messageTb);
            Grid.SetRow(body, 0);
            root.Children.Add(body);

            // Footer: themed button bar
            var footer = new Border
            {
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            footer.SetResourceReference(Border.BackgroundProperty, "PanelBackgroundBrush");
            footer.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            var buttons_Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            result = MessageBoxResult.None;
            // Local function so each button's handler can capture both result and dlg; the earlier
            // reset to None has no effect, since nothing assigns result before it.
            Button MkBtn(string content, MessageBoxResult r, bool isDefault = false, bool isCancel = false, string? accentKey = null)
            {
                var b = new Button
                {
                    Content = content,
                    MinWidth = 80,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = isDefault,
                    IsCancel = isCancel
                };
                if (accentKey != null)
                {
                    b.SetResourceReference(Control.BackgroundProperty, accentKey);
                    b.SetResourceReference(Control.ForegroundProperty, "AccentForegroundBrush");
                }
                // Writes the captured local, not a copy, so Show sees the value once ShowDialog
                // returns.
                b.Click += (s, e) => { result = r; dlg.Close(); };
                return b;
            }

            // The affirmative button is added last, so it sits at the right edge, and takes
            // IsDefault so Enter clicks it; in YesNoCancel the No button gets neither flag. The
            // default branch also catches any value outside the three listed cases.
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    buttons_Panel.Children.Add(MkBtn("Cancel", MessageBoxResult.Cancel, isCancel: true));
                    buttons_Panel.Children.Add(MkBtn("OK", MessageBoxResult.OK, isDefault: true, accentKey: "AccentBrush"));
                    break;
                case MessageBoxButton.YesNo:
                    buttons_Panel.Children.Add(MkBtn("No", MessageBoxResult.No, isCancel: true));
                    buttons_Panel.Children.Add(MkBtn("Yes", MessageBoxResult.Yes, isDefault: true, accentKey: "AccentBrush"));
                    break;
                case MessageBoxButton.YesNoCancel:
                    buttons_Panel.Children.Add(MkBtn("Cancel", MessageBoxResult.Cancel, isCancel: true));
                    buttons_Panel.Children.Add(MkBtn("No", MessageBoxResult.No));
                    buttons_Panel.Children.Add(MkBtn("Yes", MessageBoxResult.Yes, isDefault: true, accentKey: "AccentBrush"));
                    break;
                default: // OK
                    buttons_Panel.Children.Add(MkBtn("OK", MessageBoxResult.OK, isDefault: true, accentKey: "AccentBrush"));
                    break;
            }

            footer.Child = buttons_Panel;
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);

            dlg.Content = root;
            dlg.ShowDialog();
            return result;
        }
    }
}
