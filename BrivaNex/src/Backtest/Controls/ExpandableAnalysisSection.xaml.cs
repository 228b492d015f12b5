/*
 * Collapsible container control whose header text, expanded flag and body content are dependency
 * properties. Each property's change callback pushes the new value into a named element from the
 * XAML: the header text block, the content area, or the rotating icon together with the content
 * border. Clicking the header only flips IsExpanded. The expanded callback then does the visual
 * work, so setting IsExpanded from a binding or from code looks the same as a click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace BrivaNex.Backtest.Controls
{
    /// <summary>
    /// A reusable expandable section for analysis content.
    /// Provides a clean expandable/collapsible container with animations.
    /// </summary>
    public partial class ExpandableAnalysisSection : UserControl
    {
        /// <summary>
        /// WPF does not run the change callback for a default value, so this default reaches the
        /// text block only if the XAML sets the same text.
        /// </summary>
        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register(nameof(HeaderText), typeof(string), typeof(ExpandableAnalysisSection),
                new PropertyMetadata("Analysis Section", OnHeaderTextChanged));

        /// <summary>
        /// The callback runs only on a real change, so the collapsed look at startup comes from the
        /// XAML, not from UpdateExpandedState.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(ExpandableAnalysisSection),
                new PropertyMetadata(false, OnIsExpandedChanged));

        /// <summary>
        /// Typed as object so any element or data can be hosted; the callback hands it straight to
        /// ContentArea.
        /// </summary>
        public static readonly DependencyProperty AnalysisContentProperty =
            DependencyProperty.Register(nameof(AnalysisContent), typeof(object), typeof(ExpandableAnalysisSection),
                new PropertyMetadata(null, OnAnalysisContentChanged));

        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public object AnalysisContent
        {
            get => GetValue(AnalysisContentProperty);
            set => SetValue(AnalysisContentProperty, value);
        }

        public ExpandableAnalysisSection()
        {
            InitializeComponent();
        }

        private void HeaderButton_Click(object sender, RoutedEventArgs e)
        {
            // Going through the property setter lets bindings on IsExpanded see the toggle, and
            // the same callback animates it.
            IsExpanded = !IsExpanded;
        }

        private static void OnHeaderTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ExpandableAnalysisSection section)
            {
                // A null header falls back to the same text as the property default.
                section.HeaderTextBlock.Text = e.NewValue as string ?? "Analysis Section";
            }
        }

        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ExpandableAnalysisSection section)
            {
                section.UpdateExpandedState((bool)e.NewValue);
            }
        }

        private static void OnAnalysisContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ExpandableAnalysisSection section)
            {
                section.ContentArea.Content = e.NewValue;
            }
        }

        private void UpdateExpandedState(bool isExpanded)
        {
            // Animate the ▶ icon rotation
            int targetAngle = isExpanded ? 90 : 0;
            // Only To is set, so the rotation starts from the current angle; collapsing partway
            // through an expand, say at 45°, turns back from 45° to 0° over the full 200 ms.
            var rotationAnimation = new DoubleAnimation
            {
                To = targetAngle,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // BeginAnimation replaces any animation still running on the angle, so rapid clicks
            // don't stack.
            IconRotation.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation);

            // Show/hide content
            var visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;
            // Collapsed, unlike Hidden, removes the body from layout so the section shrinks to its
            // header; this switch is immediate while the icon is still turning.
            ContentBorder.Visibility = visibility;
        }
    }
}
