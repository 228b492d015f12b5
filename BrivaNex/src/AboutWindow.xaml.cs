/*
 * Builds an About dialog: the constructor creates the XAML elements, then fills the version text
 * and logo. Each loader catches its own exceptions, so a failure keeps the XAML defaults and the
 * window still opens.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using BrivaNex.Services;

namespace BrivaNex
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Must run before the loaders, which set VersionTextBlock and AppLogoImage.
            InitializeComponent();
            this.AttachOwnerActivationFix();
            LoadVersionFromAssembly();
            LoadAppLogo();
        }

        /// <summary>
        /// Read the version that ships with the assembly.
        /// </summary>
        private void LoadVersionFromAssembly()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    VersionTextBlock.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";
                }
            }
            catch
            {
                // Keep whatever the .xaml gives us by default.
            }
        }

        private void LoadAppLogo()
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the image fully during EndInit, and Freeze makes it read-only so
                // it can be shared across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri("pack://application:,,,/Documentation/images/icon2.ico", UriKind.Absolute);
                image.EndInit();
                image.Freeze();

                AppLogoImage.Source = image;
            }
            catch
            {
                // Leave the logo empty if the resource can't be loaded.
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
