/*
 * Card control that shows a title, a value and an optional subtitle, with a configurable value
 * color. Each dependency property has a change callback that copies the new value straight into a
 * named element from the XAML, so those elements are updated in code rather than by binding. A
 * null value becomes an empty string, and an empty subtitle collapses its text block. The value
 * color defaults to a fixed RGB brush, and the color callback falls back to the same RGB when
 * given null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaNex.Backtest.Controls
{
    public partial class PerformanceCard : UserControl
    {
        public PerformanceCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Change callbacks fire only when a value actually changes, so while a property stays at
        /// its empty default, its text block keeps whatever the XAML gave it.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(PerformanceCard),
                new PropertyMetadata(string.Empty, OnTitleChanged));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(PerformanceCard),
                new PropertyMetadata(string.Empty, OnValueChanged));

        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register("Subtitle", typeof(string), typeof(PerformanceCard),
                new PropertyMetadata(string.Empty, OnSubtitleChanged));

        /// <summary>
        /// This default brush instance is shared by every card, because metadata defaults belong to
        /// the property, not to each instance.
        /// </summary>
        public static readonly DependencyProperty ValueColorProperty =
            DependencyProperty.Register("ValueColor", typeof(Brush), typeof(PerformanceCard),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x2C, 0x3E, 0x50)), OnValueColorChanged));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public string Subtitle
        {
            get { return (string)GetValue(SubtitleProperty); }
            set { SetValue(SubtitleProperty, value); }
        }

        public Brush ValueColor
        {
            get { return (Brush)GetValue(ValueColorProperty); }
            set { SetValue(ValueColorProperty, value); }
        }

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var card = d as PerformanceCard;
            if (card != null)
            {
                card.TitleText.Text = e.NewValue as string ?? string.Empty;
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var card = d as PerformanceCard;
            if (card != null)
            {
                card.ValueText.Text = e.NewValue as string ?? string.Empty;
            }
        }

        private static void OnSubtitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var card = d as PerformanceCard;
            if (card != null)
            {
                // For example, setting Subtitle to "" after "Sharpe 1.2" clears the text and
                // collapses the block, so it takes no layout space.
                var subtitle = e.NewValue as string ?? string.Empty;
                card.SubtitleText.Text = subtitle;
                // Hide subtitle if empty
                card.SubtitleText.Visibility = string.IsNullOrEmpty(subtitle) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private static void OnValueColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var card = d as PerformanceCard;
            if (card != null)
            {
                // A null brush falls back to a new brush with the default's RGB, so the value text
                // keeps a visible foreground.
                card.ValueText.Foreground = e.NewValue as Brush ?? new SolidColorBrush(Color.FromRgb(0x2C, 0x3E, 0x50));
            }
        }
    }
}
