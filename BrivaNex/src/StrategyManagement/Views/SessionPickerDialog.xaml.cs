/*
 * Lists saved strategy sessions that are not already open in a session window, and hands the
 * chosen session's file path back to the caller. The constructor fills the list straight away. The
 * caller should read SelectedFilePath only after ShowDialog returns true, because only Open_Click
 * sets it.
 */
using System;
using System.Windows;
using System.Linq;
using BrivaNex.StrategyManagement.Services;

namespace BrivaNex.StrategyManagement.Views
{
    public partial class SessionPickerDialog : Window
    {
        public string SelectedFilePath { get; private set; }

        public SessionPickerDialog()
        {
            InitializeComponent();
            LoadAvailableSessions();
        }

        private void LoadAvailableSessions()
        {
            try
            {
                // Saved sessions are matched to open ones by exact, case-sensitive FilePath string
                // equality, so the same file written with different casing stays in the list.
                var sessions = StrategySessionManager.Instance.GetAvailableSessions();
                
                // Get currently open sessions
                var openSessions = SessionWindowManager.Instance.GetOpenSessions()
                    .Select(s => s.FilePath)
                    .ToHashSet();
                
                // Filter out sessions that are already open
                var availableSessions = sessions.Where(s => !openSessions.Contains(s.FilePath)).ToList();
                
                // When no session is left to offer, the list is hidden and Open is disabled.
                // Otherwise Open is left for SessionsList_SelectionChanged to enable once an item
                // is picked.
                if (availableSessions.Count == 0)
                {
                    NoSessionsLabel.Visibility = Visibility.Visible;
                    SessionsList.Visibility = Visibility.Collapsed;
                    OpenButton.IsEnabled = false;
                }
                else
                {
                    NoSessionsLabel.Visibility = Visibility.Collapsed;
                    SessionsList.Visibility = Visibility.Visible;
                    SessionsList.ItemsSource = availableSessions;
                }
            }
            catch (Exception ex)
            {
                // If either manager throws, the list and label keep whatever visibility they had
                // and the dialog still opens.
                MessageBox.Show($"Error loading sessions: {ex.Message}", "Load Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // A click with no selection does nothing: the dialog stays open and SelectedFilePath
            // stays null.
            if (SessionsList.SelectedItem is SessionFileInfo selected)
            {
                SelectedFilePath = selected.FilePath;
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SessionsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            OpenButton.IsEnabled = SessionsList.SelectedItem != null;
        }
    }
}
