/*
 * Shows or hides a spinner through a bool dependency property that drives Visibility, with the
 * constructor setting the starting state and a change callback handling each later change, while a
 * second property holds the message text with a default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BrivaNex.Controls
{
    /// <summary>
    /// Animated loading spinner control
    /// Usage: <controls:LoadingSpinner IsVisible="{Binding IsLoading}" LoadingText="Loading market data..."/>
    /// </summary>
    public partial class LoadingSpinner : UserControl
    {
        /// <summary>
        /// Registered with default false and OnIsVisibleChanged, so setting true from a binding
        /// makes the control Visible and false collapses it.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(
                nameof(IsVisible), 
                typeof(bool), 
                typeof(LoadingSpinner), 
                new PropertyMetadata(false, OnIsVisibleChanged));

        /// <summary>
        /// Defaults to "Processing..." when no text is set.
        /// </summary>
        public static readonly DependencyProperty LoadingTextProperty =
            DependencyProperty.Register(
                nameof(LoadingText), 
                typeof(string), 
                typeof(LoadingSpinner), 
                new PropertyMetadata("Processing..."));

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public string LoadingText
        {
            get => (string)GetValue(LoadingTextProperty);
            set => SetValue(LoadingTextProperty, value);
        }

        public LoadingSpinner()
        {
            InitializeComponent();
            // Collapsed rather than Hidden, so the spinner takes no layout space while off.
            Visibility = IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast holds because the property is registered only on LoadingSpinner.
            var spinner = (LoadingSpinner)d;
            // Runs only when the value changes. The constructor applies the initial state for
            // the default false.
            spinner.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
