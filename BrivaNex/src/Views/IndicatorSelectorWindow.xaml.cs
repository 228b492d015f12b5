using BrivaNex.Models;
using BrivaNex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrivaNex.Views
{
    public partial class IndicatorSelectorWindow : Window
    {
        // ==================== CONFIGURATION ====================

        private readonly string ITEM_TYPE_NAME;
        /// <summary>
        /// This caps both the stored recent list and the number shown in the Recent tab.
        /// </summary>
        private const int MAX_RECENT_ITEMS = 10;

        // ==================== PUBLIC PROPERTIES ====================

        /// <summary>
        /// Delegate that returns the chart's current instances (existing + staged),
        /// so the tree can show nested instance rows under each catalog item.
        /// Set by the host before ShowDialog().
        /// </summary>
        public Func<List<ExistingElementInstance>> GetCurrentInstances { get; set; }

        /// <summary>
        /// Top chart-level instance cap. When the chart already holds this many
        /// instances, the selector disables adding new ones (overflow guard).
        /// </summary>
        private const int MAX_SELECTIONS = 3;

        /// <summary>
        /// Per-row callback fired when the user picks an indicator in the tree.
        /// The host stages the instance and refreshes the chart.
        /// </summary>
        public Action<NewElementInstance> OnAddInstance { get; set; }

        /// <summary>
        /// Selected indicators (returned when dialog closes)
        /// </summary>
        public List<string> SelectedIndicators { get; private set; } = new List<string>();

        /// <summary>
        /// Convenience property for a single selected indicator (backward compatibility)
        /// </summary>
        public string SelectedIndicator => SelectedIndicators.FirstOrDefault();

        /// <summary>
        /// Pre-selected indicators to show as checked (can be single or multiple)
        /// </summary>
        public IEnumerable<string> PreSelectedIndicators { get; set; }

        private List<IndicatorFinalObject> _allItems = new List<IndicatorFinalObject>();
        private HashSet<string> _favorites = new HashSet<string>();
        private List<string> _recents = new List<string>();

        // ==================== INSTANCE-ADD INFRASTRUCTURE ====================
        //
        // Session-local state for the tree-click-to-add flow. Populated by
        // reading <see cref="GetCurrentInstances"/> on every refresh.

        private List<ExistingElementInstance> _currentInstances = new List<ExistingElementInstance>();

        // Catalog item names the user has ticked in the bulk-checkbox column
        // at the left of each row. On "Apply", each ticked item is added with
        // its default settings. Cleared once applied or via "Clear Selection".
        private HashSet<string> _checkedItemNames = new HashSet<string>();

        // ==================== VIEW MODES ====================

        private enum QuickAccessMode
        {
            Core,
            Favorites,
            Recent
        }

        /// <summary>
        /// Core matches the first sub tab, which the TabControl selects on load.
        /// </summary>
        private QuickAccessMode _currentQuickAccessMode = QuickAccessMode.Core;

        // ==================== CONSTRUCTOR ====================

        public IndicatorSelectorWindow() : this("Indicator") { }

        protected IndicatorSelectorWindow(string itemTypeName)
        {
            ITEM_TYPE_NAME = itemTypeName;
            InitializeComponent();
            LoadData();
            // GetCurrentInstances is assigned by the host after construction, so the first read
            // waits for Loaded. LoadData needs nothing from the host and runs right away.
            Loaded += (s, e) => RefreshFromChart();
        }

        /// <summary>
        /// Re-read the chart's current instances and refresh the tree.
        /// Clears the bulk-add selection whenever the slot pool is full
        /// (an empty check set is the canonical "no items checked" state
        /// once slots are exhausted — there's nowhere to add them).
        /// </summary>
        private void RefreshFromChart()
        {
            // A missing delegate or a null result both count as an empty chart, so
            // TotalInstanceCount is 0 and every row stays enabled.
            _currentInstances = GetCurrentInstances?.Invoke() ?? new List<ExistingElementInstance>();
            // When no slots remain, ticks can never be applied, so they are dropped. AddItemRow
            // then draws every checkbox unticked and disabled.
            if (TotalInstanceCount() >= MAX_SELECTIONS)
                _checkedItemNames.Clear();
            // Panels must be rebuilt before UpdateBulkUi, which walks the freshly built rows
            // through EnumerateBulkRows to set their disabled state.
            RefreshAllItemsPanel();
            RefreshQuickAccessPanel();
            UpdateLimitUi();
            UpdateBulkUi();
        }

        // ==================== DATA LOADING ====================

        private void LoadData()
        {
            // Favorites start from the catalog's IsFavorite flags. Star toggles change only
            // _favorites, which SaveFavorites persists.
            _allItems = IndicatorSelectorService.LoadAllIndicators(ITEM_TYPE_NAME);
            _favorites = new HashSet<string>(_allItems.Where(i => i.IsFavorite).Select(i => i.Name));
            _recents = IndicatorSelectorService.LoadRecents(ITEM_TYPE_NAME);
        }

        // ==================== UI REFRESH ====================

        private void RefreshAllItemsPanel()
        {
            AllItemsPanel.Children.Clear();

            // Both the query and the fields are lowered, so matching ignores case. An empty query
            // matches everything. The query can hit either the name or the primary tag.
            var searchText = SearchBox.Text?.ToLower() ?? "";
            var filteredItems = _allItems
                .Where(i => string.IsNullOrEmpty(searchText) ||
                           i.Name.ToLower().Contains(searchText) ||
                           i.PrimaryTag.ToString().ToLower().Contains(searchText))
                .OrderBy(i => i.Name)
                .ToList();

            foreach (var item in filteredItems)
            {
                AddItemRow(AllItemsPanel, item, showFavoriteStar: true);
            }
        }

        private void RefreshQuickAccessPanel()
        {
            QuickAccessPanel.Children.Clear();

            List<IndicatorFinalObject> itemsToShow;
            switch (_currentQuickAccessMode)
            {
                case QuickAccessMode.Core:
                    itemsToShow = _allItems.Where(i => i.IsCore).ToList();
                    break;
                case QuickAccessMode.Favorites:
                    itemsToShow = _allItems.Where(i => _favorites.Contains(i.Name)).ToList();
                    break;
                case QuickAccessMode.Recent:
                    itemsToShow = GetRecentItems();
                    break;
                default:
                    itemsToShow = new List<IndicatorFinalObject>();
                    break;
            }

            var searchText = SearchBox.Text?.ToLower() ?? "";
            if (!string.IsNullOrEmpty(searchText))
            {
                itemsToShow = itemsToShow.Where(i =>
                    i.Name.ToLower().Contains(searchText) ||
                    i.PrimaryTag.ToString().ToLower().Contains(searchText)).ToList();
            }

            // Recent keeps most-recent-first order from _recents; the other modes sort by name.
            if (_currentQuickAccessMode != QuickAccessMode.Recent)
                itemsToShow = itemsToShow.OrderBy(i => i.Name).ToList();

            // Only Quick Access shows an empty-state message; an empty search result in All
            // Indicators leaves the panel blank.
            if (itemsToShow.Count == 0)
            {
                AddEmptyMessage();
                return;
            }

            foreach (var item in itemsToShow)
            {
                AddItemRow(QuickAccessPanel, item, showFavoriteStar: false);
            }
        }

        private List<IndicatorFinalObject> GetRecentItems()
        {
            var recentItems = new List<IndicatorFinalObject>();
            // At most MAX_RECENT_ITEMS names are looked up. Names missing from the catalog,
            // matched by exact case, are skipped, so fewer may show.
            foreach (var name in _recents.Take(MAX_RECENT_ITEMS))
            {
                var item = _allItems.FirstOrDefault(i => i.Name == name);
                if (item != null)
                    recentItems.Add(item);
            }
            return recentItems;
        }

        private void AddEmptyMessage()
        {
            string message;
            switch (_currentQuickAccessMode)
            {
                case QuickAccessMode.Core:
                    message = $"No core {ITEM_TYPE_NAME.ToLower()}s defined.";
                    break;
                case QuickAccessMode.Favorites:
                    message = $"No favorite {ITEM_TYPE_NAME.ToLower()}s yet.\nClick the ⭐ star on any {ITEM_TYPE_NAME.ToLower()} in 'All {ITEM_TYPE_NAME}s' to add it here.";
                    break;
                case QuickAccessMode.Recent:
                    message = $"No recently used {ITEM_TYPE_NAME.ToLower()}s.";
                    break;
                default:
                    message = "No items.";
                    break;
            }

            var emptyText = new TextBlock
            {
                Text = message,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(20, 30, 20, 30),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };

            emptyText.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            QuickAccessPanel.Children.Add(emptyText);
        }

        // ===================================================================
        // TREE ROW — vertical shell: catalog row + nested instance rows (if any)
        // ===================================================================

        private void AddItemRow(StackPanel panel, IndicatorFinalObject item, bool showFavoriteStar)
        {
            // ---------- Nested instance rows for this item ----------

            var nestedInstances = _currentInstances
                .Where(i => string.Equals(i.ElementName, item.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // ---------- Outer stack holding the catalog row + nested rows ----------

            // Overflow guard: lock the whole catalog row once the chart's
            // instance count hits MAX_SELECTIONS. Visual de-emph + disabled
            // child controls + arrow cursor communicates the state.
            bool isAtInstanceCap = TotalInstanceCount() >= MAX_SELECTIONS;

            var itemStack = new StackPanel { Orientation = Orientation.Vertical };

            // ---------- Catalog row ----------

            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 8, 10, 8),
                Tag = item,
                Height = 38,
                Cursor = isAtInstanceCap ? Cursors.Arrow : Cursors.Hand,
                Opacity = isAtInstanceCap ? 0.55 : 1.0,
                ToolTip = isAtInstanceCap
                    ? $"Maximum {MAX_SELECTIONS} indicator instances reached"
                    : $"Click to add new {item.Name} instance"
            };
            row.SetResourceReference(Border.BackgroundProperty, "MainBackgroundBrush");
            row.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            // The fifth column exists only with the star; the star button is placed in column 4.
            if (showFavoriteStar)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            // Bulk-add checkbox — quiet, fits the dark theme. Tied to the
            // chart's 3-slot pool: when all 3 slots are taken, the checkbox
            // disables — you can't add more, so you shouldn't be able to
            // queue up a batch either.
            bool isFlowABlocked = isAtInstanceCap;
            // Tag holds the item name. BulkCheckBox_Toggled and EnumerateBulkRowsIn read it back
            // as a string.
            var checkBox = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsEnabled = !isFlowABlocked,
                ToolTip = isFlowABlocked
                    ? $"Maximum {MAX_SELECTIONS} indicator instances reached"
                    : "Tick to bulk-add with default params",
                Tag = item.Name,
                Cursor = isFlowABlocked ? Cursors.Arrow : Cursors.Hand
            };
            // IsChecked is restored before the handlers are attached, so rebuilding a row does not
            // fire BulkCheckBox_Toggled or touch _checkedItemNames.
            checkBox.IsChecked = _checkedItemNames.Contains(item.Name);
            checkBox.Checked += BulkCheckBox_Toggled;
            checkBox.Unchecked += BulkCheckBox_Toggled;
            Grid.SetColumn(checkBox, 0);
            grid.Children.Add(checkBox);

            var nameStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var nameText = new TextBlock
            {
                Text = item.Name,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Medium
            };
            nameStack.Children.Add(nameText);

            if (item.SupportsAlgoSetup)
            {
                var badgeText = new TextBlock
                {
                    Text = "BF",
                    FontSize = 9,
                    FontWeight = FontWeights.Bold
                };
                badgeText.SetResourceReference(TextBlock.ForegroundProperty, "AccentForegroundBrush");

                var badge = new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = badgeText,
                    ToolTip = "Best Fit optimization available"
                };
                badge.SetResourceReference(Border.BackgroundProperty, "BullishGreen");

                nameStack.Children.Add(badge);
            }

            Grid.SetColumn(nameStack, 1);
            grid.Children.Add(nameStack);

            var tagText = new TextBlock
            {
                Text = item.PrimaryTag.ToString(),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11
            };
            tagText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            Grid.SetColumn(tagText, 2);
            grid.Children.Add(tagText);

            var paramsText = new TextBlock
            {
                Text = $"{item.Parameters?.Count ?? 0} params",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            paramsText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            Grid.SetColumn(paramsText, 3);
            grid.Children.Add(paramsText);

            if (showFavoriteStar)
            {
                var starButton = new Button
                {
                    Content = _favorites.Contains(item.Name) ? "⭐" : "☆",
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = item.Name,
                    Cursor = Cursors.Hand,
                    ToolTip = _favorites.Contains(item.Name) ? "Remove from favorites" : "Add to favorites"
                };
                starButton.Click += StarButton_Click;
                Grid.SetColumn(starButton, 4);
                grid.Children.Add(starButton);
            }

            row.Child = grid;

            // These handlers call IsFlowABlocked at event time rather than using isAtInstanceCap.
            // Ticks that fill the remaining slots therefore block clicks without a rebuild.
            row.MouseEnter += (s, e) =>
            {
                if (!IsFlowABlocked())
                    row.SetResourceReference(Border.BackgroundProperty, "HoverBackgroundBrush");
            };
            row.MouseLeave += (s, e) =>
            {
                if (!IsFlowABlocked())
                    row.SetResourceReference(Border.BackgroundProperty, "MainBackgroundBrush");
            };
            row.MouseLeftButtonUp += (s, e) =>
            {
                if (IsFlowABlocked())
                    return;
                TryAddInstance(item);
            };

            itemStack.Children.Add(row);

            // ---------- Nested instance sub-rows (one per existing instance) ----------

            foreach (var instance in nestedInstances)
            {
                // Nested rows hold a TextBlock, not a Grid. They sit after Children[0], so
                // EnumerateBulkRowsIn never treats them as catalog rows.
                var nestedRow = new Border
                {
                    Padding = new Thickness(48, 3, 10, 3),
                    BorderThickness = new Thickness(0)
                };
                nestedRow.SetResourceReference(Border.BackgroundProperty, "PanelBackgroundBrush");

                var nestedText = new TextBlock
                {
                    Text = $"└── {item.Name} ({FormatInstanceParams(instance.Parameters)})",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                nestedText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                nestedRow.Child = nestedText;

                itemStack.Children.Add(nestedRow);
            }

            panel.Children.Add(itemStack);
        }

        /// <summary>
        /// Format an instance's parameter values as "14, 12, ..." (at most five)
        /// — skips null/hidden internals (DataSource/Compression on SMA-like
        /// indicators). Caller passes the ExistingElementInstance.Parameters
        /// dictionary directly.
        /// </summary>
        private static string FormatInstanceParams(Dictionary<string, object> parameters)
        {
            // Both null and empty parameter sets display as "default".
            if (parameters == null || parameters.Count == 0)
                return "default";

            // Nulls and hidden names are filtered before Take(5), so up to five visible values are
            // shown. The order is the dictionary's enumeration order.
            var parts = parameters
                .Where(kvp => kvp.Value != null
                              && !IsHiddenParamName(kvp.Key))
                .Take(5)
                .Select(kvp => FormatValue(kvp.Value));

            var joined = string.Join(", ", parts);
            // If every entry was null or hidden, the label falls back to "default" instead of
            // empty parentheses.
            return string.IsNullOrWhiteSpace(joined) ? "default" : joined;
        }

        private static bool IsHiddenParamName(string name) =>
            string.Equals(name, "DataSource", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Compression", StringComparison.OrdinalIgnoreCase);

        private static string FormatValue(object v)
        {
            if (v is double d)
            {
                // Doubles within 1e-9 of a whole number print without decimals; others keep at
                // most two. Example: 14.0 gives "14", 2.5 gives "2.5", 0.12345 gives "0.12".
                if (Math.Abs(d - Math.Round(d)) < 1e-9) return ((long)Math.Round(d)).ToString();
                return d.ToString("0.##");
            }
            return v?.ToString() ?? "";
        }

        // ===================================================================
        // INSTANCE-ADD PLUMBING — TryAddInstance, limits, bulk, eligibility
        // ===================================================================

        private int TotalInstanceCount() => _currentInstances?.Count ?? 0;

        /// <summary>
        /// Add a single instance for <paramref name="item"/>. Silent no-op
        /// when the chart's 3-slot pool is already exhausted — the visual
        /// disable handles discoverability. When slots remain, the host's
        /// <see cref="OnAddInstance"/> callback is responsible for per-path
        /// parameter resolution and staging.
        /// </summary>
        private void TryAddInstance(IndicatorFinalObject item)
        {
            if (item == null) return;
            // The row is already disabled at the cap; this check also covers a click that lands
            // before a rebuild.
            if (TotalInstanceCount() >= MAX_SELECTIONS) return;

            // Callback unwired (host shouldn't let this happen) — report and abort.
            if (OnAddInstance == null)
            {
                MessageBox.Show("Internal error: OnAddInstance callback not wired.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Owner keeps the input dialog modal over, and centred on, this window.
            var inputWindow = new IndicatorInputWindow(item.Name) { Owner = this };
            // A cancelled or closed input dialog (false or null) adds nothing and leaves recents
            // untouched.
            if (inputWindow.ShowDialog() != true)
                return;

            // Null results from the input window become empty dictionaries, so the host never
            // receives null Parameters or PlotSelections.
            var newInstance = new NewElementInstance
            {
                ElementName = item.Name,
                Parameters = inputWindow.UserInputs ?? new Dictionary<string, object>(),
                PlotSelections = inputWindow.PlotSelections ?? new Dictionary<string, bool>()
            };

            // On failure the error is shown, and recents and panels are left as they were.
            try
            {
                OnAddInstance(newInstance);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to add {item.Name}: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Move the picked indicator to the front of the recent list.
            _recents.Remove(item.Name);
            // Remove then Insert keeps each name at most once. Example: [A, B, C] with B picked
            // becomes [B, A, C].
            _recents.Insert(0, item.Name);
            // Keeps at most MAX_RECENT_ITEMS; picking an 11th new name drops the oldest.
            if (_recents.Count > MAX_RECENT_ITEMS)
                _recents = _recents.Take(MAX_RECENT_ITEMS).ToList();
            SaveRecents();

            // Re-reads the chart, so a successful add updates the counter, the caps and the nested
            // rows.
            RefreshFromChart();
        }

        /// <summary>
        /// Refresh the limit counter and the slot-limit message banner. The
        /// counter shows current/3 instances; the banner appears only when
        /// the chart's slot pool is fully exhausted.
        /// </summary>
        private void UpdateLimitUi()
        {
            int currentTotal = TotalInstanceCount();
            SelectionCountText.Text = $"{currentTotal} / {MAX_SELECTIONS} instances";
            LimitMessageText.Visibility = (currentTotal >= MAX_SELECTIONS)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Fires whenever a row's bulk-add checkbox is toggled. Updates the
        /// checked-name set and refreshes the per-row disable state
        /// (unticked rows become disabled once the ticked count reaches the
        /// remaining-slot count, so the user can't queue more than the chart
        /// can hold) and the Apply / Clear buttons.
        /// </summary>
        private void BulkCheckBox_Toggled(object sender, RoutedEventArgs e)
        {
            // Ignores senders that aren't a checkbox tagged with a name.
            if (!(sender is CheckBox cb) || !(cb.Tag is string name))
                return;

            if (cb.IsChecked == true)
                _checkedItemNames.Add(name);
            else
                _checkedItemNames.Remove(name);

            // Re-evaluates the quota, so a tick or untick enables or disables the other rows at
            // once.
            UpdateBulkUi();
        }

        /// <summary>
        /// Re-derives per-row disabled state + the Apply/Clear button
        /// visibility from the current <see cref="_checkedItemNames"/> and
        /// chart occupancy. Locks new checkbox tics once the pending
        /// additions would hit MAX_SELECTIONS; previously-ticked rows stay
        /// enabled so the user can untick them.
        /// </summary>
        private void UpdateBulkUi()
        {
            // ---------- Apply / Clear buttons ----------
            bool anyChecked = _checkedItemNames.Count > 0;
            ApplySelectedButton.Visibility = anyChecked
                ? Visibility.Visible : Visibility.Collapsed;
            ClearSelectionButton.Visibility = anyChecked
                ? Visibility.Visible : Visibility.Collapsed;

            // ---------- Per-row disable when remaining slots exhausted ----------
            // Once the ticked rows fill the remaining slots, further ticks
            // would queue up un-applyable additions. Unchecking any row
            // re-frees a slot and re-enables the others.
            int totalNow = TotalInstanceCount();
            int remainingSlots = MAX_SELECTIONS - totalNow;
            // With no slots left, the rows keep the disabled state AddItemRow gave them at build
            // time.
            if (remainingSlots <= 0)
                return;

            // Example: 1 instance on the chart leaves 2 slots. Once two rows are ticked, every
            // unticked checkbox disables, while the two ticked ones stay enabled so they can be
            // unticked.
            bool quotaReached = _checkedItemNames.Count >= remainingSlots;

            foreach (var (border, cb, name) in EnumerateBulkRows())
            {
                bool eligible = _checkedItemNames.Contains(name) || !quotaReached;
                cb.IsEnabled = eligible;
                cb.Cursor = eligible ? Cursors.Hand : Cursors.Arrow;
                cb.ToolTip = eligible
                    ? "Tick to bulk-add with default params"
                    : $"Maximum {MAX_SELECTIONS} indicator selections reached — uncheck one to pick another";
                // Row dimming follows the quota alone, so ticked rows dim too; clicking any row is
                // blocked through IsFlowABlocked.
                border.Opacity = quotaReached ? 0.55 : 1.0;
                border.Cursor = quotaReached ? Cursors.Arrow : Cursors.Hand;
                border.ToolTip = quotaReached
                    ? "Apply or clear selected indicators before adding more"
                    : $"Click to add new {name} instance";
            }
        }

        /// <summary>
        /// True when the chart's slot pool is full (3/3) or the ticked rows
        /// already fill the remaining slots — the row-click flow is blocked then.
        /// </summary>
        private bool IsFlowABlocked()
        {
            // Same rule as UpdateBulkUi. Row clicks stop when the chart is full or when the ticks
            // already claim every remaining slot.
            int remainingSlots = MAX_SELECTIONS - TotalInstanceCount();
            if (remainingSlots <= 0)
                return true;
            return _checkedItemNames.Count >= remainingSlots;
        }

        /// <summary>
        /// Walk all catalog rows in the active panels, yielding the outer
        /// card border, the bulk checkbox, and the catalog item name.
        /// </summary>
        private IEnumerable<(Border border, CheckBox cb, string name)> EnumerateBulkRows()
        {
            // Both panels are walked even when their tab is hidden, because each holds its own
            // copy of the rows.
            foreach (var r in EnumerateBulkRowsIn(AllItemsPanel))
                yield return r;
            foreach (var r in EnumerateBulkRowsIn(QuickAccessPanel))
                yield return r;
        }

        /// <summary>
        /// Walk one tree panel's child StackPanels (one per item row +
        /// nested children), yielding each catalog row's outer card border,
        /// the bulk checkbox inside, and the item name from the checkbox tag.
        /// </summary>
        private static IEnumerable<(Border border, CheckBox cb, string name)> EnumerateBulkRowsIn(Panel panel)
        {
            if (panel == null) yield break;
            foreach (var child in panel.Children)
            {
                // This walk relies on the shape built by AddItemRow: an outer StackPanel whose
                // first child is the catalog Border, holding a Grid whose first CheckBox carries
                // the item name in Tag. Changing that layout makes rows drop out silently. The
                // empty-message TextBlock fails the type check and is skipped.
                if (!(child is StackPanel outer) || outer.Children.Count == 0)
                    continue;
                if (!(outer.Children[0] is Border border))
                    continue;
                if (!(border.Child is Grid grid))
                    continue;
                var cb = grid.Children.OfType<CheckBox>().FirstOrDefault();
                if (cb == null) continue;
                if (!(cb.Tag is string name))
                    continue;
                yield return (border, cb, name);
            }
        }

        /// <summary>
        /// Apply handler: adds a default-params instance for each item in
        /// <see cref="_checkedItemNames"/>, capped by remaining chart slots.
        /// All ticks are cleared afterwards; when fewer items than requested
        /// were added, a message reports how many made it.
        /// </summary>
        private void ApplySelectedButton_Click(object sender, RoutedEventArgs e)
        {
            if (_checkedItemNames.Count == 0) return;
            if (OnAddInstance == null)
            {
                MessageBox.Show("Internal error: OnAddInstance callback not wired.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            BulkAddMessageText.Visibility = Visibility.Collapsed;

            // Items are added in catalog order, not tick order. A ticked name with no catalog
            // entry is never added and is not counted in requested.
            var selectedItems = _allItems
                .Where(i => _checkedItemNames.Contains(i.Name))
                .ToList();

            int requested = selectedItems.Count;
            int currentTotal = TotalInstanceCount();
            // Slots are taken once from the current snapshot and counted down locally.
            // _currentInstances is not re-read until RefreshFromChart at the end.
            int remainingSlots = MAX_SELECTIONS - currentTotal;
            int addedCount = 0;

            foreach (var item in selectedItems)
            {
                if (remainingSlots <= 0) break;

                var newInstance = new NewElementInstance
                {
                    ElementName = item.Name,
                    Parameters = item.DefaultSettings != null
                        ? new Dictionary<string, object>(item.DefaultSettings)
                        : new Dictionary<string, object>(),
                    PlotSelections = new Dictionary<string, bool>()
                };

                try
                {
                    OnAddInstance(newInstance);
                    // Recents are updated only after the host accepts the instance. Each success
                    // moves to the front, so the last one added ends up first.
                    _recents.Remove(item.Name);
                    _recents.Insert(0, item.Name);
                    addedCount++;
                    remainingSlots--;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to add {item.Name}: {ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The first failure stops the batch. Later ticked items are not tried, and
                    // addedCount stays below requested.
                    break;
                }
            }

            // Trimmed once after the loop. In between, the list may briefly exceed
            // MAX_RECENT_ITEMS.
            if (_recents.Count > MAX_RECENT_ITEMS)
                _recents = _recents.Take(MAX_RECENT_ITEMS).ToList();
            SaveRecents();

            // All ticks are cleared, including items skipped for lack of slots or after a failure.
            _checkedItemNames.Clear();

            // Shown whenever fewer items were added than requested. The text stays until the next
            // Apply or Clear Selection.
            if (addedCount < requested)
            {
                BulkAddMessageText.Text = $"Only {addedCount} indicator(s) added — maximum {MAX_SELECTIONS} reached";
                BulkAddMessageText.Visibility = Visibility.Visible;
            }

            // Rebuilds rows from the host's list. Added instances appear only if
            // GetCurrentInstances includes what OnAddInstance staged.
            RefreshFromChart();
        }

        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            _checkedItemNames.Clear();
            BulkAddMessageText.Visibility = Visibility.Collapsed;
            RefreshFromChart();
        }

        // ==================== EVENT HANDLERS ====================

        private void StarButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // Tag is the item name set on the star button in AddItemRow.
            var name = button.Tag as string;

            if (_favorites.Contains(name))
            {
                _favorites.Remove(name);
                // The button is updated in place instead of rebuilding the All Indicators panel.
                // Only the Favorites view depends on the set and is refreshed.
                button.Content = "☆";
                button.ToolTip = "Add to favorites";
            }
            else
            {
                _favorites.Add(name);
                button.Content = "⭐";
                button.ToolTip = "Remove from favorites";
            }

            SaveFavorites();

            if (_currentQuickAccessMode == QuickAccessMode.Favorites)
                RefreshQuickAccessPanel();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void QuickAccessSubTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so only events raised by the sub tab control itself switch
            // the mode.
            if (e.Source != QuickAccessSubTabs)
                return;

            // Index order follows the XAML tab order: Core, Favorites, Recent. Anything else falls
            // back to Core.
            _currentQuickAccessMode = QuickAccessSubTabs.SelectedIndex switch
            {
                0 => QuickAccessMode.Core,
                1 => QuickAccessMode.Favorites,
                2 => QuickAccessMode.Recent,
                _ => QuickAccessMode.Core
            };

            RefreshQuickAccessPanel();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both panels are rebuilt so each reflects the new query.
            RefreshAllItemsPanel();
            RefreshQuickAccessPanel();
        }

        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises TextChanged, which rebuilds both panels.
            SearchBox.Text = "";
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ==================== PERSISTENCE METHODS ====================

        private void SaveFavorites() =>
            IndicatorSelectorService.SaveFavorites(_favorites.ToList(), ITEM_TYPE_NAME);

        private void SaveRecents() =>
            IndicatorSelectorService.SaveRecents(_recents, ITEM_TYPE_NAME);

    }
}
