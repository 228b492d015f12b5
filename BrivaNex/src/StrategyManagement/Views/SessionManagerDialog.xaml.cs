/*
 * Shows two lists, saved sessions not open in any session window and the session windows that are
 * open now, and routes row buttons to StrategySessionManager for file work and to
 * SessionWindowManager for window work. Row buttons carry their target in Tag, a file path string
 * for saved sessions and a Guid for open windows, and a handler does nothing when the Tag has
 * another type. LoadSessionData rebuilds both lists after each action and whenever
 * SessionWindowManager raises SessionOpened or SessionClosed. The constructor subscribes to those
 * events and OnClosed must remove the handlers.
 */
using BrivaNex.StrategyManagement.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BrivaNex.StrategyManagement.Views
{
    /// <summary>
    /// Dialog for managing recent session files and open session windows
    /// </summary>
    public partial class SessionManagerDialog : Window
    {
        public string? SelectedFilePath { get; private set; }
        public bool ShouldCreateNewSession { get; private set; }

        public SessionManagerDialog()
        {
            InitializeComponent();

            // Subscribe to session window manager events
            SessionWindowManager.Instance.SessionOpened += OnSessionChanged;
            SessionWindowManager.Instance.SessionClosed += OnSessionChanged;

            // The first load comes after InitializeComponent because it writes to the named list
            // and label controls.
            LoadSessionData();
        }

        /// <summary>
        /// BeginInvoke queues the reload on this dialog's dispatcher instead of running it inside
        /// the event call, so the controls are touched from the UI thread whichever thread raised
        /// the event.
        /// </summary>
        private void OnSessionChanged(object sender, SessionWindowEventArgs e)
        {
            // Refresh the data when sessions are opened or closed
            Dispatcher.BeginInvoke(() => LoadSessionData());
        }

        /// <summary>
        /// SessionWindowManager.Instance holds this dialog through both handlers, so removing them
        /// here keeps a closed dialog from staying alive and reloading controls of a window that is
        /// gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribe from events
            SessionWindowManager.Instance.SessionOpened -= OnSessionChanged;
            SessionWindowManager.Instance.SessionClosed -= OnSessionChanged;

            base.OnClosed(e);
        }

        /// <summary>
        /// Only closes the window, with no reload here, so the open list changes through the
        /// SessionClosed subscription if closing raises that event; a Guid with no window gives
        /// null and nothing happens.
        /// </summary>
        private void CloseSession_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is Guid sessionId)
            {
                try
                {
                    var sessionWindow = SessionWindowManager.Instance.GetSessionWindow(sessionId);
                    sessionWindow?.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error closing session: {ex.Message}", "Close Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Both lists are reloaded together because the recent list depends on which sessions are
        /// open.
        /// </summary>
        private void LoadSessionData()
        {
            LoadRecentSessions();
            LoadOpenSessions();
        }

        private void LoadRecentSessions()
        {
            try
            {
                var recentSessions = StrategySessionManager.Instance.GetAvailableSessions();
                // Paths of open sessions go into a set so the filter below is a lookup for each
                // recent entry; three saved sessions with one of them open leave two rows.
                var openSessionPaths = SessionWindowManager.Instance.GetOpenSessions()
                    .Select(s => s.FilePath).ToHashSet();

                // Only list sessions that are not currently open
                var availableForDisplay = recentSessions.Where(s => !openSessionPaths.Contains(s.FilePath)).ToList();

                // When nothing is left to show, the placeholder label takes the list's place, and
                // ItemsSource keeps its old value but the list is collapsed.
                if (availableForDisplay.Count == 0)
                {
                    NoRecentSessionsLabel.Visibility = Visibility.Visible;
                    RecentSessionsList.Visibility = Visibility.Collapsed;
                }
                else
                {
                    NoRecentSessionsLabel.Visibility = Visibility.Collapsed;
                    RecentSessionsList.Visibility = Visibility.Visible;
                    RecentSessionsList.ItemsSource = availableForDisplay;
                }
            }
            catch (Exception ex)
            {
                // A failure only reports the message and leaves both controls as the previous load
                // set them.
                MessageBox.Show($"Error loading recent sessions: {ex.Message}", "Load Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadOpenSessions()
        {
            try
            {
                var openSessions = SessionWindowManager.Instance.GetOpenSessions();

                // Zero open sessions shows the placeholder label instead of the list, the same
                // toggle used for the recent list.
                if (openSessions.Count == 0)
                {
                    NoOpenSessionsLabel.Visibility = Visibility.Visible;
                    OpenSessionsList.Visibility = Visibility.Collapsed;
                }
                else
                {
                    NoOpenSessionsLabel.Visibility = Visibility.Collapsed;
                    OpenSessionsList.Visibility = Visibility.Visible;
                    OpenSessionsList.ItemsSource = openSessions;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading open sessions: {ex.Message}", "Load Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Hides a recent entry and leaves the file alone; the prompt shows only the file name,
        /// taken from the full path in the button's Tag.
        /// </summary>
        private void RemoveFromRecent_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string filePath)
            {
                var fileName = Path.GetFileName(filePath);

                var result = MessageBox.Show(
                    $"Remove this session from the recent list?\n\n{fileName}\n\nThe session file will NOT be deleted - it will just be hidden from the recent list.",
                    "Remove from Recent List",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        StrategySessionManager.Instance.HideSessionFromRecentList(filePath);
                        // The lists reload before the confirmation message, so the entry is
                        // already gone while the message is on screen.
                        LoadSessionData();
                        MessageBox.Show($"'{fileName}' has been removed from the recent list.\n\nThe file still exists and can be opened using 'Open File' button.",
                            "Removed from Recent List", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error removing from recent list: {ex.Message}", "Remove Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Acts on the list's selected item rather than a row button's Tag and asks twice before
        /// deleting, and with no selection it only shows a hint.
        /// </summary>
        private void DeleteSessionFile_Click(object sender, RoutedEventArgs e)
        {
            var selectedSession = RecentSessionsList.SelectedItem as SessionFileInfo;
            if (selectedSession != null)
            {
                var result = MessageBox.Show(
                    $"?? PERMANENTLY DELETE this session file?\n\n{selectedSession.DisplayName}\n\nThis action CANNOT be undone!",
                    "?? Confirm PERMANENT Deletion",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // Double confirmation
                    var confirmResult = MessageBox.Show(
                        "Are you ABSOLUTELY SURE?\n\nThis will permanently delete the session file!",
                        "?? Final Confirmation",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Error);

                    if (confirmResult == MessageBoxResult.Yes)
                    {
                        try
                        {
                            StrategySessionManager.Instance.DeleteSession(selectedSession.FilePath);
                            LoadSessionData();
                            MessageBox.Show($"Session file deleted permanently.",
                                "Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error deleting session file: {ex.Message}",
                                "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Please select a session from the list to delete.",
                    "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Checks every listed session, open or not, for a file on disk; File.Exists also returns
        /// false for invalid or inaccessible paths, so those entries count as missing too.
        /// </summary>
        private void CleanupMissingFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Find listed sessions whose files no longer exist
                var allSessions = StrategySessionManager.Instance.GetAvailableSessions();
                var missingFiles = allSessions.Where(s => !File.Exists(s.FilePath)).ToList();

                if (missingFiles.Count == 0)
                {
                    MessageBox.Show("No missing files found. All recent sessions have valid files.",
                        "Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var result = MessageBox.Show(
                    $"Found {missingFiles.Count} sessions with missing files.\n\nRemove them from the recent list?",
                    "Cleanup Missing Files",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Each entry is hidden on its own and a failure is skipped, so the count
                    // covers only successes; three missing entries with one throwing report 2.
                    int cleanedUp = 0;
                    foreach (var missingSession in missingFiles)
                    {
                        try
                        {
                            StrategySessionManager.Instance.HideSessionFromRecentList(missingSession.FilePath);
                            cleanedUp++;
                        }
                        catch (Exception)
                        {
                            // Continue with other files if one fails
                        }
                    }

                    // One reload after the loop refreshes the lists once for the whole batch.
                    LoadSessionData();
                    MessageBox.Show($"Removed {cleanedUp} sessions with missing files from the recent list.",
                        "Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during cleanup: {ex.Message}", "Cleanup Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NewSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog shows the new window itself and reloads the lists at once, along with
                // any refresh that SessionOpened brings.
                var newSessionWindow = SessionWindowManager.Instance.OpenNewSession();
                newSessionWindow.Show();
                LoadSessionData(); // Refresh the lists
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating new session: {ex.Message}", "New Session Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The file picker starts in StrategySessionManager.SessionsFolder but still allows other
        /// folders and all file types.
        /// </summary>
        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Open Strategy Session",
                    Filter = "Strategy Session Files (*.json)|*.json|All Files (*.*)|*.*",
                    InitialDirectory = StrategySessionManager.SessionsFolder
                };

                // A file already open in a session window is not opened a second time; the user is
                // told and the method returns without reloading.
                if (openDialog.ShowDialog() == true)
                {
                    // Check if this session file is already open
                    if (SessionWindowManager.Instance.IsSessionFileOpen(openDialog.FileName))
                    {
                        MessageBox.Show("This session file is already open.", "Session Already Open",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // OpenExistingSession may return null, in which case nothing is shown but the
                    // lists are still reloaded.
                    var sessionWindow = SessionWindowManager.Instance.OpenExistingSession(openDialog.FileName);
                    sessionWindow?.Show();
                    LoadSessionData(); // Refresh the lists
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening session: {ex.Message}", "Open Session Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as OpenFile_Click, but the path comes from the row's Tag instead of a file
        /// picker.
        /// </summary>
        private void OpenRecent_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string filePath)
            {
                try
                {
                    // Check if this session file is already open
                    if (SessionWindowManager.Instance.IsSessionFileOpen(filePath))
                    {
                        // Show message that session is already open
                        MessageBox.Show("This session is already open.", "Session Already Open",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var sessionWindow = SessionWindowManager.Instance.OpenExistingSession(filePath);
                    sessionWindow?.Show();
                    LoadSessionData(); // Refresh the lists
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error opening session: {ex.Message}", "Open Session Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Deletes the file at the row's Tag path after one confirmation, unlike
        /// DeleteSessionFile_Click, which uses the list selection and asks twice.
        /// </summary>
        private void DeleteSession_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string filePath)
            {
                var result = MessageBox.Show(
                    $"Are you sure you want to delete this session file?\n\n{Path.GetFileName(filePath)}\n\nThis action cannot be undone.",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // DELETE THE ACTUAL FILE
                        StrategySessionManager.Instance.DeleteSession(filePath);
                        LoadSessionData(); // Refresh the lists
                        MessageBox.Show("Session file deleted successfully.", "Delete Complete",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error deleting session: {ex.Message}", "Delete Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void ActivateSession_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is Guid sessionId)
            {
                try
                {
                    var sessionWindow = SessionWindowManager.Instance.GetSessionWindow(sessionId);
                    // Activate alone leaves a minimized window minimized, so the window is
                    // restored to Normal first; an unknown Guid gives null and nothing happens.
                    if (sessionWindow != null)
                    {
                        // Restore window if minimized
                        if (sessionWindow.WindowState == WindowState.Minimized)
                        {
                            sessionWindow.WindowState = WindowState.Normal;
                        }

                        // Bring to front and activate
                        sessionWindow.Activate();
                        sessionWindow.Focus();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error activating session: {ex.Message}", "Activation Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadSessionData();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The delete button is enabled only while a recent entry is selected, since that selection
        /// is what DeleteSessionFile_Click deletes.
        /// </summary>
        private void RecentSessionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DeleteSelectedButton.IsEnabled = RecentSessionsList.SelectedItem != null;
        }
    }
}
