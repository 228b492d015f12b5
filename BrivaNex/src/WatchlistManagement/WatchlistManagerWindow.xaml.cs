/*
 * Lets the user browse, create, rename, delete and edit symbol watchlists kept by the
 * WatchlistManager singleton. The window builds a sorted ObservableCollection of display rows, and
 * each row holds a reference to the manager's own WatchlistCollection object. Selecting exactly
 * one row loads it into the editor and sets _currentEditingItem. The add-symbol, remove-symbol,
 * save and cancel handlers all act on that shared field. Symbol edits change the watchlist's Items
 * collection in memory right away. Save writes "Name, Symbol" lines to a .txt file under
 * UserData\Watchlists beside the executable, adds new watchlists to the manager and re-sorts the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.Services;
using BrivaNex.Models;

namespace BrivaNex.WatchlistManagement
{
    public partial class WatchlistManagerWindow : Window
    {
        /// <summary>
        /// Rows bound to WatchlistListView. The field is created in LoadWatchlists. Re-sorting
        /// clears and re-adds into this same instance rather than replacing it, so the ListView
        /// binding set once in LoadWatchlists keeps working.
        /// </summary>
        private ObservableCollection<WatchlistDisplayItem> _watchlistItems;
        /// <summary>
        /// The row currently loaded in the editor, or null when nothing is loaded. Only
        /// LoadWatchlistIntoEditor sets it and only ClearEditor clears it, so any change of the
        /// ListView selection also changes or clears it.
        /// </summary>
        private WatchlistDisplayItem _currentEditingItem;

        public WatchlistManagerWindow()
        {
            // Must run before InitializeWindow, because that method reads the named controls
            // created here.
            InitializeComponent();
            InitializeWindow();
        }

        /// <summary>
        /// Starts with every editing button disabled; the selection handlers enable them later.
        /// NewButton, BulkImportButton and CancelButton are not disabled here, so they are usable
        /// from the start. The handlers are attached before LoadWatchlists binds the list.
        /// </summary>
        private void InitializeWindow()
        {
            // Set initial button states
            EditButton.IsEnabled = false;
            DeleteButton.IsEnabled = false;
            MergeButton.IsEnabled = false;
            RemoveSymbolButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
            AddSymbolButton.IsEnabled = false;

            // Wire up events
            WatchlistListView.SelectionChanged += WatchlistListView_SelectionChanged;
            SymbolsDataGrid.SelectionChanged += SymbolsDataGrid_SelectionChanged;
            NewButton.Click += NewButton_Click;
            EditButton.Click += EditButton_Click;
            DeleteButton.Click += DeleteButton_Click;
            MergeButton.Click += MergeButton_Click;
            AddSymbolButton.Click += AddSymbolButton_Click;
            RemoveSymbolButton.Click += RemoveSymbolButton_Click;
            BulkImportButton.Click += BulkImportButton_Click;
            SaveButton.Click += SaveButton_Click;
            CancelButton.Click += CancelButton_Click;

            // Load watchlists
            LoadWatchlists();
        }

        /// <summary>
        /// Builds one row per manager watchlist. LoadWatchlistContent is called on each watchlist
        /// before its row is made, so ItemCount reflects the loaded items. A missing file gives
        /// LastUpdated the value DateTime.MinValue. If any watchlist throws, the whole load stops
        /// before ItemsSource is set, and the list stays empty apart from the error box.
        /// </summary>
        private void LoadWatchlists()
        {
            try
            {
                // Initialize the watchlist items collection
                _watchlistItems = new ObservableCollection<WatchlistDisplayItem>();

                // Load watchlists from the manager
                var watchlistManager = WatchlistManager.Instance;

                foreach (var watchlist in watchlistManager.Watchlists)
                {
                    // Load the full watchlist content
                    watchlistManager.LoadWatchlistContent(watchlist);

                    // FilePath is copied from the watchlist. The rest of the window treats an
                    // empty FilePath as meaning the watchlist has never been saved.
                    var displayItem = new WatchlistDisplayItem
                    {
                        Name = watchlist.Name,
                        ItemCount = watchlist.Items.Count,
                        IsSelected = false,
                        FilePath = watchlist.FilePath,
                        LastUpdated = File.Exists(watchlist.FilePath) ? File.GetLastWriteTime(watchlist.FilePath) : DateTime.MinValue,
                        WatchlistCollection = watchlist // Store reference to original watchlist
                    };

                    _watchlistItems.Add(displayItem);
                }

                // Bind to ListView
                WatchlistListView.ItemsSource = _watchlistItems;

                // Sort watchlists alphabetically by name for better user experience
                var sortedItems = _watchlistItems.OrderBy(x => x.Name).ToList();
                // Sorts with the default culture-aware string comparer. For example, rows "beta",
                // "Alpha" become "Alpha", "beta", not ordinal order. The sort happens in place on
                // the bound collection, so the ListView just receives Reset and Add notifications.
                _watchlistItems.Clear();
                foreach (var item in sortedItems)
                {
                    _watchlistItems.Add(item);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading watchlists: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edit is enabled only when exactly one row is selected, Delete when at least one is, and
        /// Merge when two or more are. With three rows selected, Edit is off, Delete and Merge are
        /// on, and the editor is cleared. Setting SelectedItem to null in code also lands in the
        /// else branch.
        /// </summary>
        private void WatchlistListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var hasSelection = WatchlistListView.SelectedItem != null;
            EditButton.IsEnabled = hasSelection && WatchlistListView.SelectedItems.Count == 1;
            DeleteButton.IsEnabled = hasSelection;
            MergeButton.IsEnabled = WatchlistListView.SelectedItems.Count > 1;

            if (hasSelection && WatchlistListView.SelectedItems.Count == 1)
            {
                var selectedItem = WatchlistListView.SelectedItem as WatchlistDisplayItem;
                if (selectedItem != null)
                {
                    LoadWatchlistIntoEditor(selectedItem);
                }
            }
            else
            {
                ClearEditor();
            }
        }

        /// <summary>
        /// Clearing ItemsSource first forces the grid to rebind even when the same collection is
        /// assigned again. The grid is bound directly to the watchlist's own Items, so grid edits
        /// and symbol add/remove take effect in memory at once, before any Save.
        /// </summary>
        private void LoadWatchlistIntoEditor(WatchlistDisplayItem item)
        {
            _currentEditingItem = item;
            WatchlistNameTextBox.Text = item.Name;
            SymbolsDataGrid.ItemsSource = null;
            SymbolsDataGrid.ItemsSource = item.WatchlistCollection.Items;
            SaveButton.IsEnabled = true;
            AddSymbolButton.IsEnabled = true;
        }

        /// <summary>
        /// Resets only the editor side. The ListView selection and RemoveSymbolButton are left as
        /// they are.
        /// </summary>
        private void ClearEditor()
        {
            _currentEditingItem = null;
            WatchlistNameTextBox.Text = "";
            SymbolsDataGrid.ItemsSource = null;
            SaveButton.IsEnabled = false;
            AddSymbolButton.IsEnabled = false;
        }

        private void SymbolsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tracks only whether a grid row is selected, not whether a watchlist is loaded;
            // RemoveSymbolButton_Click checks that separately.
            RemoveSymbolButton.IsEnabled = SymbolsDataGrid.SelectedItem != null;
        }

        /// <summary>
        /// Starts a watchlist that exists only in memory. Its row is added to the display list but
        /// not to the manager; Save does that later. The initial name is the trimmed text already
        /// in the name box, or "New Watchlist" if the box is empty. For example, "  Tech  " gives
        /// "Tech". The new row goes at the end and is not sorted, and no duplicate-name check
        /// happens until Save.
        /// </summary>
        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check if there's already text in the name box
                var enteredName = WatchlistNameTextBox.Text?.Trim() ?? string.Empty;
                var defaultName = string.IsNullOrEmpty(enteredName) ? "New Watchlist" : enteredName;

                // Create a new WatchlistCollection object (not saved to file yet)
                var newWatchlistCollection = new WatchlistCollection(defaultName);

                // Create new display item
                var newItem = new WatchlistDisplayItem
                {
                    Name = defaultName,
                    ItemCount = 0,
                    IsSelected = false,
                    FilePath = "", // Will be set when saved
                    LastUpdated = DateTime.Now,
                    WatchlistCollection = newWatchlistCollection
                };

                // Add to the collection
                _watchlistItems.Add(newItem);

                // Select the new item
                WatchlistListView.SelectedItem = newItem;

                // Load it into editor
                if (newItem.WatchlistCollection.Items == null)
                {
                    // Guarantees a non-null Items collection before the grid binds to it, because
                    // add, remove and save all read it.
                    newItem.WatchlistCollection.Items = new ObservableCollection<WatchlistItem>();
                }
                // Called directly after the null check, so the grid binds the non-null collection
                // whether or not the SelectionChanged raised by the assignment above already
                // loaded the row.
                LoadWatchlistIntoEditor(newItem);

                // Focus on the name field and select all text
                WatchlistNameTextBox.Focus();
                WatchlistNameTextBox.SelectAll();

                MessageBox.Show("New watchlist created. Please enter a name and add symbols.", "New Watchlist", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating new watchlist: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Changes no state. Selecting the row has already loaded it into the editor, so this only
        /// moves focus to the name box.
        /// </summary>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedItem = WatchlistListView.SelectedItem as WatchlistDisplayItem;
                if (selectedItem != null)
                {
                    // Move focus to the name field and select all text
                    WatchlistNameTextBox.Focus();
                    WatchlistNameTextBox.SelectAll();

                    MessageBox.Show("You can now edit the watchlist name, data source, and symbols.", "Edit Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Please select a watchlist to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error entering edit mode: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copied into a list because removing rows from _watchlistItems in the loop below
                // changes SelectedItems while it is being read.
                var selectedItems = WatchlistListView.SelectedItems.Cast<WatchlistDisplayItem>().ToList();
                if (selectedItems.Count == 0)
                {
                    MessageBox.Show("Please select one or more watchlists to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Confirm deletion
                string confirmMessage;
                if (selectedItems.Count == 1)
                {
                    confirmMessage = $"Are you sure you want to delete the watchlist '{selectedItems[0].Name}'?\n\nThis action cannot be undone.";
                }
                else
                {
                    var watchlistNames = string.Join(", ", selectedItems.Select(x => $"'{x.Name}'"));
                    confirmMessage = $"Are you sure you want to delete {selectedItems.Count} watchlists?\n\n" +
                                   $"Watchlists: {watchlistNames}\n\n" +
                                   $"This action cannot be undone.";
                }

                var result = MessageBox.Show(confirmMessage, "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    int deletedCount = 0;
                    int errorCount = 0;
                    var errors = new List<string>();

                    // Each watchlist is handled on its own. A failure is recorded and the loop
                    // moves on. Because the file is deleted first, a failed delete leaves that
                    // watchlist both in the manager and in the list. For example, with three
                    // selected and one file locked, the summary reads "2 watchlist(s) deleted"
                    // plus one error line, with a warning icon.
                    foreach (var item in selectedItems)
                    {
                        try
                        {
                            // Delete the file if it exists
                            if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                            {
                                // Unsaved watchlists have an empty FilePath, so they skip this
                                // step and only lose their row and any manager entry.
                                File.Delete(item.FilePath);
                            }

                            // Remove from the manager's watchlists if it has a collection
                            var watchlistToRemove = WatchlistManager.Instance.Watchlists
                                .FirstOrDefault(x => x == item.WatchlistCollection);
                            // Matches the exact collection object this display item refers to.
                            if (watchlistToRemove != null)
                            {
                                // Removal is by object identity, so another watchlist with the
                                // same name stays in the manager.
                                WatchlistManager.Instance.Watchlists.Remove(watchlistToRemove);
                            }

                            // Remove from display
                            _watchlistItems.Remove(item);
                            deletedCount++;
                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            errors.Add($"'{item.Name}': {ex.Message}");
                        }
                    }

                    // Clear editor if we deleted the currently selected watchlist
                    if (_currentEditingItem != null && selectedItems.Contains(_currentEditingItem))
                    {
                        // Contains compares by reference, because WatchlistDisplayItem does not
                        // override Equals. The editor is cleared whenever the edited row was among
                        // those chosen, even if deleting that row failed.
                        ClearEditor();
                    }

                    // Show summary message
                    var summaryMessage = $"{deletedCount} watchlist(s) deleted successfully.";
                    if (errorCount > 0)
                    {
                        summaryMessage += $"\n\n{errorCount} watchlist(s) could not be deleted:\n" + string.Join("\n", errors);
                    }

                    MessageBox.Show(summaryMessage, "Deletion Complete", MessageBoxButton.OK,
                        errorCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting watchlist(s): {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MergeButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Merge functionality will be implemented in a later step.", "Coming Soon", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Symbols from the picker go straight into the edited watchlist's Items; nothing is
        /// written to disk until Save. Duplicates are compared case-insensitively against the
        /// current Items, which already include symbols added earlier in this same loop. For
        /// example, with "AAPL" present and "aapl", "MSFT", "msft" picked, one symbol is added and
        /// two are skipped.
        /// </summary>
        private void AddSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentEditingItem == null)
                {
                    MessageBox.Show("Please select or create a watchlist first.", "No Watchlist Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var symbolPicker = new SymbolPickerDialog(DataSourceType.Web5Min, false);
                symbolPicker.Owner = this;

                var result = symbolPicker.ShowDialog();

                if (result == true && symbolPicker.SelectedSymbols.Count > 0)
                {
                    // State is checked again after the modal dialog closes, before anything is
                    // written into the collection.
                    if (_currentEditingItem == null || _currentEditingItem.WatchlistCollection == null)
                    {
                        MessageBox.Show("The watchlist is no longer available for editing.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    int addedCount = 0;
                    int duplicateCount = 0;

                    foreach (var symbolItem in symbolPicker.SelectedSymbols)
                    {
                        // Check for duplicates
                        if (_currentEditingItem.WatchlistCollection.Items.Any(x =>
                            x.Symbol.Equals(symbolItem.Symbol, StringComparison.OrdinalIgnoreCase)))
                        {
                            duplicateCount++;
                            continue;
                        }

                        // Add to the watchlist's observable collection
                        _currentEditingItem.WatchlistCollection.Items.Add(symbolItem);
                        addedCount++;
                    }

                    // Update the display item count
                    _currentEditingItem.ItemCount = _currentEditingItem.WatchlistCollection.Items.Count;

                    // Notify UI that ItemCount has changed (including ListView row)
                    var selectedListItem = WatchlistListView.SelectedItem as WatchlistDisplayItem;
                    if (selectedListItem != null)
                    {
                        selectedListItem.NotifyPropertyChanged("ItemCount");
                        // Force refresh of the ListView row
                        WatchlistListView.SelectedItem = null;
                        WatchlistListView.SelectedItem = selectedListItem;
                    }

                    // The DataGrid will automatically refresh because it's bound to the observable collection
                    // But let's force a refresh to ensure it appears
                    SymbolsDataGrid.ItemsSource = null;
                    // Rebinds the grid to the same Items collection, in the same null-then-assign
                    // way as LoadWatchlistIntoEditor.
                    SymbolsDataGrid.ItemsSource = _currentEditingItem.WatchlistCollection.Items;

                    // Ensure buttons are enabled after adding symbols
                    SaveButton.IsEnabled = true;
                    AddSymbolButton.IsEnabled = true;
                    // The grid rebind above drops its selection, so there is no row to remove
                    // until the user picks one.
                    RemoveSymbolButton.IsEnabled = false; // Disable until a symbol is selected

                    // Show result message if there were duplicates
                    if (duplicateCount > 0)
                    {
                        MessageBox.Show($"{duplicateCount} duplicate symbol(s) were skipped.",
                            "Duplicates Skipped", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    // Ensure the ListView is still selected if it was selected before
                    if (WatchlistListView.SelectedItem == null)
                    {
                        // Selecting the edited row again raises SelectionChanged, which reloads
                        // the editor when exactly one row ends up selected.
                        WatchlistListView.SelectedItem = _currentEditingItem;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding symbols: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the grid's selected WatchlistItem from the edited watchlist after a Yes
        /// confirmation. The change is in memory only until Save. The null checks on both the grid
        /// selection and the edited row fall through to the warning when either is missing.
        /// </summary>
        private void RemoveSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = SymbolsDataGrid.SelectedItem as WatchlistItem;
                if (item != null && _currentEditingItem != null)
                {
                    var result = MessageBox.Show($"Are you sure you want to remove '{item.Symbol}' from this watchlist?",
                        "Confirm Removal", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        _currentEditingItem.WatchlistCollection.Items.Remove(item);

                        // Update the display item count
                        _currentEditingItem.ItemCount = _currentEditingItem.WatchlistCollection.Items.Count;

                        // Notify UI that ItemCount has changed (including ListView row)
                        var selectedListItem = WatchlistListView.SelectedItem as WatchlistDisplayItem;
                        if (selectedListItem != null)
                        {
                            selectedListItem.NotifyPropertyChanged("ItemCount");
                            // Force refresh of the ListView row
                            WatchlistListView.SelectedItem = null;
                            WatchlistListView.SelectedItem = selectedListItem;
                        }

                        // Refresh the DataGrid
                        SymbolsDataGrid.ItemsSource = null;
                        SymbolsDataGrid.ItemsSource = _currentEditingItem.WatchlistCollection.Items;

                        // Ensure buttons are enabled
                        SaveButton.IsEnabled = true;
                        AddSymbolButton.IsEnabled = true;
                        RemoveSymbolButton.IsEnabled = false; // Disable until another symbol is selected

                        // Ensure the ListView is still selected if it was selected before
                        if (WatchlistListView.SelectedItem == null)
                        {
                            WatchlistListView.SelectedItem = _currentEditingItem;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Please select a symbol to remove.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error removing symbol: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BulkImportButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Bulk import functionality will be implemented in a later step.", "Coming Soon", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Runs in this order: validate the name, reject a duplicate name, write the new file,
        /// delete the old file after a rename, update the row and collection, add a new watchlist
        /// to the manager, then re-sort. Writing before deleting means a failed write leaves the
        /// old file in place. The duplicate check ignores case and includes unsaved rows, so "tech"
        /// is rejected while another row is named "Tech".
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentEditingItem == null)
                {
                    MessageBox.Show("No watchlist is currently being edited.", "Nothing to Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var newName = WatchlistNameTextBox.Text.Trim();
                if (string.IsNullOrEmpty(newName))
                {
                    MessageBox.Show("Please enter a watchlist name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    WatchlistNameTextBox.Focus();
                    return;
                }

                // Check if name changed and if new name already exists
                if (_watchlistItems.Any(x => x != _currentEditingItem && x.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("A watchlist with this name already exists. Please choose a different name.", "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                    WatchlistNameTextBox.Focus();
                    return;
                }

                // Generate file path
                var sanitizedName = string.Join("_", newName.Split(Path.GetInvalidFileNameChars())) + ".txt";
                var filePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", "Watchlists"), sanitizedName);

                // Save watchlist content to file
                SaveWatchlistToFile(_currentEditingItem.WatchlistCollection, filePath);

                // Check if this is a new item (file path is empty)
                bool isNewItem = string.IsNullOrEmpty(_currentEditingItem.FilePath);

                // When a saved watchlist is renamed, its previous file is removed
                var oldFilePath = _currentEditingItem.FilePath;
                // Paths are compared in full form and ignoring case. A rename that only changes
                // case, such as "tech" to "Tech", points at the file just written and so must not
                // delete it. A new watchlist skips this step, because its old path is empty.
                if (!isNewItem && !string.Equals(Path.GetFullPath(oldFilePath), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase) && File.Exists(oldFilePath))
                {
                    File.Delete(oldFilePath);
                }

                // Update the display item properties
                _currentEditingItem.Name = newName;
                // FilePath is replaced only after isNewItem and oldFilePath were read above. Doing
                // it earlier would make every save look like an update and would lose the old path
                // needed for the rename cleanup.
                _currentEditingItem.FilePath = filePath;
                _currentEditingItem.LastUpdated = DateTime.Now;
                _currentEditingItem.ItemCount = _currentEditingItem.WatchlistCollection.Items.Count;

                // Update the watchlist collection name and file path
                _currentEditingItem.WatchlistCollection.Name = newName;
                _currentEditingItem.WatchlistCollection.FilePath = filePath;

                // Add to manager's watchlists if it's a new watchlist
                if (isNewItem)
                {
                    // Only new watchlists are added here; saved ones already hold the same
                    // WatchlistCollection object the manager lists.
                    WatchlistManager.Instance.Watchlists.Add(_currentEditingItem.WatchlistCollection);
                }

                // Refresh display - this will re-sort alphabetically
                RefreshWatchlistDisplay();

                // The reselection that follows raises SelectionChanged, so the saved row is loaded
                // into the editor again with its stored name.
                var message = isNewItem ? "created" : "updated";
                MessageBox.Show($"Watchlist '{newName}' has been {message} successfully.", "Save Successful", MessageBoxButton.OK, MessageBoxImage.Information);

                // Re-select the saved item in the ListView
                WatchlistListView.SelectedItem = _currentEditingItem;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving watchlist: {ex.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one "Name, Symbol" line per item, in collection order. File.WriteAllLines
        /// replaces any existing file, and an empty watchlist produces an empty file.
        /// CreateDirectory also creates any missing parent folders of UserData\Watchlists.
        /// </summary>
        private void SaveWatchlistToFile(WatchlistCollection watchlist, string filePath)
        {
            // Format the content as "Name, Symbol" lines
            var lines = new List<string>();
            foreach (var item in watchlist.Items)
            {
                lines.Add($"{item.Name}, {item.Symbol}");
            }

            // Ensure directory exists
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Write to file
            File.WriteAllLines(filePath, lines);
        }

        /// <summary>
        /// Sorts the same way as LoadWatchlists but keeps the current row objects. Unsaved rows and
        /// in-memory symbol edits therefore survive, where reloading from the manager would drop
        /// them.
        /// </summary>
        private void RefreshWatchlistDisplay()
        {
            // Read before Clear, because clearing the bound collection removes the ListView
            // selection.
            var selectedItem = WatchlistListView.SelectedItem as WatchlistDisplayItem;

            // Re-sort the existing items alphabetically, keeping unsaved watchlists and edits
            var sortedItems = _watchlistItems.OrderBy(x => x.Name).ToList();
            _watchlistItems.Clear();
            foreach (var item in sortedItems)
            {
                _watchlistItems.Add(item);
            }

            // Restore selection if there was one
            if (selectedItem != null)
            {
                // Matching is by exact, case-sensitive Name. The editing item was renamed before
                // this call, so a renamed watchlist is found under its new name. Selecting it
                // raises SelectionChanged, which makes the restored item the one being edited.
                var restoredItem = _watchlistItems.FirstOrDefault(x => x.Name == selectedItem.Name);
                if (restoredItem != null)
                {
                    WatchlistListView.SelectedItem = restoredItem;
                }
            }
        }

        /// <summary>
        /// Discarding applies only to a row that has never been saved, and only after a Yes. For a
        /// saved watchlist the editor is just cleared: symbol edits already made in its Items stay
        /// in memory, and the ListView selection stays. A No answer keeps the unsaved row loaded.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentEditingItem != null)
                {
                    // Check if this is a new unsaved watchlist
                    if (string.IsNullOrEmpty(_currentEditingItem.FilePath))
                    {
                        var result = MessageBox.Show("You have an unsaved new watchlist. Do you want to discard it?",
                            "Unsaved Changes", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            // Remove the unsaved new watchlist
                            _watchlistItems.Remove(_currentEditingItem);
                            ClearEditor();
                        }
                        // If No, just stay in editor mode
                    }
                    else
                    {
                        // For existing watchlists, just clear editor
                        ClearEditor();
                    }
                }
                else
                {
                    // Clear any remaining editor state
                    ClearEditor();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error canceling edit: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
    /// <summary>
    /// Row model for the watchlist list. Only IsSelected raises PropertyChanged when set; changes
    /// to ItemCount and the other plain properties reach the UI only through NotifyPropertyChanged
    /// or by rebinding.
    /// </summary>
    public class WatchlistDisplayItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Name { get; set; }
        public int ItemCount { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string FilePath { get; set; }
        public DateTime LastUpdated { get; set; }

        // Reference to the actual WatchlistCollection object
        public WatchlistCollection WatchlistCollection { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A public way for the window to raise PropertyChanged for properties that do not notify
        /// by themselves, as it does for ItemCount.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the same event as NotifyPropertyChanged, but is protected and virtual, so
        /// subclasses can raise or extend change notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
