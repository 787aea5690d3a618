/*
 * Drives the catalog picker's behaviour after its visuals exist, in two state holders. The
 * category browser shows one category at a time, with search, column sort, single or multi
 * selection and an optional cap. The list state shows either a flat item list or one category's
 * list, keeping group headers and optional compact rows. User events (check, row click,
 * select-all, category change, search typing) change each item's IsSelected through
 * ApplyItemSelection or ApplyAllSelection. RefreshItemCheckedState and UpdateCountText then bring
 * the list, counter and select-all control up to date, and NotifySelectionChanged reports to the
 * selection controller. The suppress* flags mark programmatic UI changes so the matching event
 * handlers ignore the events those changes raise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using HandyControl.Data;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Search;

namespace ZalleBex.Shell.Desktop.Rendering;

internal sealed partial class UiLayoutVisualBuilder
{
    private sealed partial class CategoryCheckAddBrowserState
    {
        internal Button? ResolveButton(UiComponentDefinition definition)
        {
            return ResolveBuiltElement<Button>(builtElements, definition);
        }

        /// <summary>
        /// Pairs the definition with its built button (or null) so a caller can bind the
        /// definition's action to the control that was created for it.
        /// </summary>
        internal (UiComponentDefinition Definition, Button? Button) ResolveButtonBinding(UiComponentDefinition definition)
        {
            return (definition, ResolveBuiltElement<Button>(builtElements, definition));
        }

        /// <summary>
        /// Handles checks raised by an item's toggle, which bubble up to the list; the toggle's
        /// DataContext is the item it belongs to.
        /// </summary>
        internal void ItemList_OnChecked(object sender, RoutedEventArgs args)
        {
            // Set while the code itself rewrites checked states, so only real user toggles get
            // past this point.
            if (suppressItemCheckedChange)
            {
                return;
            }

            if (args.OriginalSource is ToggleButton toggle)
            {
                if (toggle.DataContext is CategoryCheckAddItemDefinition item && item.IsSelectable)
                {
                    ApplyItemSelection(item, toggle.IsChecked ?? false);
                    UpdateCountText(currentFilteredItems);
                }
            }
        }

        /// <summary>
        /// Row clicks outside the toggle select the row's item. Clicks inside the toggle are left
        /// to ItemList_OnChecked, so one click is never applied twice.
        /// </summary>
        internal void ItemList_OnItemClick(object sender, MouseButtonEventArgs args)
        {
            var source = args.OriginalSource as DependencyObject;
            if (FindAncestor<ToggleButton>(source) is not null)
            {
                return;
            }

            if (FindAncestor<ListBoxItem>(source)?.DataContext is not CategoryCheckAddItemDefinition item || !item.IsSelectable)
            {
                return;
            }

            // In single-selection mode a row click always selects, so a row click cannot clear the
            // only choice. In multi mode it flips the item: a selected item becomes unselected.
            ApplyItemSelection(item, singleSelection || !item.IsSelected);
            // Row highlight is not the selection model; clearing it keeps the ListBox from showing
            // a second, different "selected" state.
            itemList.SelectedItem = null;
            UpdateCountText(currentFilteredItems);
            // Marks the click handled so the ListBox does not go on to select the row itself.
            args.Handled = true;
        }

        /// <summary>
        /// Any row selection the ListBox makes on its own is undone at once, since IsSelected on
        /// the items is the only selection state.
        /// </summary>
        internal void ItemList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (suppressItemSelectionChanged)
            {
                return;
            }

            if (itemList.SelectedItem is not null)
            {
                // Setting SelectedItem to null raises this event again; the flag makes that nested
                // call return early.
                suppressItemSelectionChanged = true;
                itemList.SelectedItem = null;
                suppressItemSelectionChanged = false;
            }
        }

        internal CategoryCheckAddCategoryDefinition? GetSelectedCategory()
        {
            // Matches the remembered id ignoring case. An unknown or null id falls back to the
            // first category, so the result is null only when there are no categories.
            return categories.FirstOrDefault(category => string.Equals(category.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                ?? categories.FirstOrDefault();
        }

        /// <summary>
        /// Returns the active category's items after the search filter, then sorted by the current
        /// column and direction; with no categories the result is an empty list.
        /// </summary>
        internal List<CategoryCheckAddItemDefinition> GetFilteredItems()
        {
            var activeCategory = GetSelectedCategory();
            if (activeCategory is null)
            {
                return new List<CategoryCheckAddItemDefinition>();
            }

            return ApplyCategoryCheckAddTableSort(
                FilterCategoryCheckAddItems(activeCategory.Items, searchQuery, string.IsNullOrWhiteSpace(sortColumn)),
                sortColumn,
                sortAscending);
        }

        /// <summary>
        /// The counter counts only the active category's selected items, while the select-all state
        /// uses just the items passed in, normally the visible ones.
        /// </summary>
        internal void UpdateCountText(IReadOnlyList<CategoryCheckAddItemDefinition>? filteredItems)
        {
            var activeCategory = GetSelectedCategory();
            var selectedCount = activeCategory is null
                ? 0
                : activeCategory.Items.Count(item => item.IsSelectable && item.IsSelected);
            var selectedItem = activeCategory is null
                ? null
                : activeCategory.Items.FirstOrDefault(item => item.IsSelectable && item.IsSelected);
            if (countTextBlock is not null)
            {
                // Single mode shows the chosen item (or whatever FormatSingleSelectionText gives
                // for null). Multi mode fills the count template, e.g. three ticked items give the
                // template filled with 3.
                countTextBlock.Text = singleSelection
                    ? FormatSingleSelectionText(selectedItem)
                    : FormatCountText(countTextTemplate, selectedCount);
            }

            var selectableVisibleItems = (filteredItems ?? Array.Empty<CategoryCheckAddItemDefinition>())
                .Where(item => item?.IsSelectable ?? false)
                .ToList();
            var selectAllState = ResolveSelectAllState(selectableVisibleItems);

            // Writing IsChecked fires Checked/Unchecked on the select-all control; the flag stops
            // those handlers from selecting or clearing everything in response.
            suppressSelectAllChange = true;
            try
            {
                if (selectAllControl is CheckBox selectAllCheckBox)
                {
                    selectAllCheckBox.IsChecked = selectAllState;
                }
                else if (selectAllControl is ToggleButton selectAllToggle)
                {
                    // A plain toggle has no indeterminate look here, so a partial selection (null)
                    // is shown as unchecked.
                    selectAllToggle.IsChecked = selectAllState ?? false;
                }
            }
            finally
            {
                suppressSelectAllChange = false;
            }
        }

        /// <summary>
        /// Rebuilds the visible list from the current category, query and sort, then swaps between
        /// the list and the empty hint.
        /// </summary>
        internal void RefreshDisplayedItems()
        {
            // Scroll is reset before the new source is set, so a new result set starts at its
            // first row.
            ResetListBoxScrollToTop(itemList);

            currentFilteredItems = GetFilteredItems();
            itemList.ItemsSource = currentFilteredItems;
            itemList.Visibility = currentFilteredItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            itemEmptyHint.Visibility = currentFilteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateCountText(currentFilteredItems);
        }

        /// <summary>
        /// When a query is applied while a category other than the first is shown, the view moves
        /// to the first category so the search runs over that category's items.
        /// </summary>
        internal void ClearCurrentScopeSearch()
        {
            // No-op with an empty query, when the first category is already shown, or when there
            // are no categories, so categories[0] is never read on an empty list.
            if (string.IsNullOrWhiteSpace(searchQuery) || categoryList.SelectedIndex == 0 || categories.Count == 0)
            {
                return;
            }

            // Moving the list programmatically must not run CategoryList_OnSelectionChanged, which
            // would clear all selections and wipe the query.
            suppressCategorySelectionChanged = true;
            try
            {
                selectedCategoryId = categories[0].Id;
                categoryList.SelectedIndex = 0;
            }
            finally
            {
                suppressCategorySelectionChanged = false;
            }
        }

        /// <summary>
        /// Stops any pending debounce and makes the pending query equal the applied one, so text
        /// typed but not yet applied is dropped rather than applied later.
        /// </summary>
        internal void FlushPendingSearch()
        {
            searchDebounceTimer?.Stop();
            pendingSearchQuery = searchQuery;
        }

        /// <summary>
        /// Debounces search typing: each call restarts a 250 ms timer, and only when no further
        /// call arrives in that time is the last query applied and the list rebuilt.
        /// </summary>
        internal void ScheduleSearchRefresh(string? query)
        {
            pendingSearchQuery = query ?? string.Empty;
            if (searchDebounceTimer is null)
            {
                // Created once on first use, on the list's dispatcher at Background priority, so
                // the tick runs on the UI thread after pending input and rendering work.
                searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, itemList.Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(250),
                };
                // The handler is attached only when the timer is created, so repeated calls never
                // stack up handlers.
                searchDebounceTimer.Tick += (_, _) =>
                {
                    // Stopping inside the tick makes the timer one-shot per burst of typing
                    // instead of firing every 250 ms.
                    searchDebounceTimer.Stop();
                    searchQuery = pendingSearchQuery;
                    // Must run after searchQuery is updated, because ClearCurrentScopeSearch
                    // checks that field to decide whether to move category.
                    ClearCurrentScopeSearch();
                    RefreshDisplayedItems();
                };
            }

            // Stop then Start restarts the interval from now; Start alone would leave a running
            // timer on its current interval.
            searchDebounceTimer.Stop();
            searchDebounceTimer.Start();
        }

        internal void RefreshItems()
        {
            itemList.Items.Refresh();
        }

        /// <summary>
        /// Re-reads the items into the list after their IsSelected values were changed in code; the
        /// flag keeps the Checked events this may raise from being treated as user clicks.
        /// </summary>
        internal void RefreshItemCheckedState()
        {
            suppressItemCheckedChange = true;
            try
            {
                RefreshItems();
            }
            finally
            {
                suppressItemCheckedChange = false;
            }
        }

        internal void NotifySelectionChanged()
        {
            selectionController?.NotifySelectionChanged();
        }

        /// <summary>
        /// Clears every selectable item in every category, including the active one; notify is
        /// passed to each item's SetIsSelected.
        /// </summary>
        internal void ClearOtherCategorySelections(bool notify = false)
        {
            foreach (var item in categories.SelectMany(category => category.Items).Where(item => item.IsSelectable))
            {
                item.SetIsSelected(false, notify);
            }
        }

        /// <summary>
        /// The single entry point for changing one item from user input. It applies
        /// single-selection and the max limit, then always notifies the controller once.
        /// </summary>
        internal void ApplyItemSelection(CategoryCheckAddItemDefinition? item, bool selected)
        {
            if (item is null || !item.IsSelectable)
            {
                return;
            }

            // The previous flag value is saved and restored, so a call made while an outer caller
            // already suppresses check events leaves that suppression in place.
            var previous = suppressItemCheckedChange;
            suppressItemCheckedChange = true;
            try
            {
                // Selecting in single mode clears every other item in all categories first, so at
                // most one item is ever selected.
                if (singleSelection && selected)
                {
                    ClearOtherCategorySelections(notify: true);
                    item.SetIsSelected(true, notify: true);
                    NotifySelectionChanged();
                    return;
                }

                if (singleSelection)
                {
                    item.SetIsSelected(false, notify: true);
                    NotifySelectionChanged();
                    return;
                }

                // Counts selected items other than this one. Example: with maxSelection 3 and
                // three others already selected, the count is 3 >= 3, so ticking a fourth is
                // refused.
                if (selected && maxSelection.HasValue
                    && uniqueSelectableItems.Count(candidate => candidate.IsSelected && !string.Equals(candidate.Id, item.Id, StringComparison.OrdinalIgnoreCase)) >= maxSelection.Value)
                {
                    // The user's check has already shown in the UI, so the item is forced back to
                    // unselected and the list refreshed to remove the tick, then a warning is
                    // raised.
                    item.SetIsSelected(false, notify: true);
                    RefreshItemCheckedState();
                    options?.OnWarningNotificationRequested?.Invoke($"最多选择 {maxSelection.Value} 项。");
                    NotifySelectionChanged();
                    return;
                }

                item.SetIsSelected(selected, notify: true);
                NotifySelectionChanged();
            }
            finally
            {
                suppressItemCheckedChange = previous;
            }
        }

        /// <summary>
        /// Clicking the current sort column flips its direction; clicking another column sorts by
        /// it ascending. Example: name, name gives ascending then descending.
        /// </summary>
        internal void ApplyTableSort(string nextSortColumn)
        {
            // Sort requests for columns that are turned off are ignored, so the list is never
            // ordered by a hidden value.
            if (!tableColumns.ShowMetadataColumn && string.Equals(nextSortColumn, "metadata", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!tableColumns.ShowQualityColumn && string.Equals(nextSortColumn, "quality", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!tableColumns.ShowSecondaryMetadataColumn && string.Equals(nextSortColumn, "secondaryMetadata", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.Equals(sortColumn, nextSortColumn, StringComparison.OrdinalIgnoreCase))
            {
                sortAscending = !sortAscending;
            }
            else
            {
                // A null column name becomes empty, which GetFilteredItems reads as no sort
                // column.
                sortColumn = nextSortColumn ?? string.Empty;
                sortAscending = true;
            }

            // Sort indicators are updated before the rebuild so header arrows match the new order.
            refreshSortIndicators?.Invoke(sortColumn, sortAscending);
            RefreshDisplayedItems();
        }

        /// <summary>
        /// Switching category discards all selections and the search, then shows the new category
        /// from the top.
        /// </summary>
        internal void CategoryList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (suppressCategorySelectionChanged)
            {
                return;
            }

            if (categoryList.SelectedItem is not CategoryCheckAddCategoryListItem selectedCategory)
            {
                return;
            }

            // Selections are cleared without per-item notification; the single
            // NotifySelectionChanged after it reports the change once.
            ClearOtherCategorySelections();
            NotifySelectionChanged();
            selectedCategoryId = selectedCategory.Id;
            searchQuery = string.Empty;
            // Cancels any debounced query so a late tick cannot reapply old text to the new
            // category.
            FlushPendingSearch();
            if (topSearchBar is not null)
            {
                // Clearing the search bar text can raise search events; this flag makes
                // SearchBarRefresh_OnSearchStarted ignore them.
                suppressSearchRefresh = true;
                try
                {
                    SetSearchBarText(topSearchBar, string.Empty);
                }
                finally
                {
                    suppressSearchRefresh = false;
                }
            }

            RefreshDisplayedItems();
        }

        /// <summary>
        /// Cancels the pending debounce, applies the pending query at once and rebuilds the list.
        /// </summary>
        internal void SearchRefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            searchDebounceTimer?.Stop();
            searchQuery = pendingSearchQuery ?? searchQuery;
            ClearCurrentScopeSearch();
            RefreshDisplayedItems();
        }

        internal void SearchBarRefresh_OnSearchStarted(object sender, FunctionEventArgs<string> args)
        {
            if (suppressSearchRefresh)
            {
                return;
            }

            ScheduleSearchRefresh(args.Info);
        }

        /// <summary>
        /// The four select-all handlers share one rule: skip events caused by UpdateCountText
        /// syncing the control, otherwise select or clear the visible items.
        /// </summary>
        internal void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (suppressSelectAllChange)
            {
                return;
            }

            ApplyAllSelection(true);
        }

        internal void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (suppressSelectAllChange)
            {
                return;
            }

            ApplyAllSelection(false);
        }

        internal void SelectAllToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (suppressSelectAllChange)
            {
                return;
            }

            ApplyAllSelection(true);
        }

        internal void SelectAllToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (suppressSelectAllChange)
            {
                return;
            }

            ApplyAllSelection(false);
        }

        /// <summary>
        /// Select-all acts on the visible (filtered) items. With no cap, or when clearing, it sets
        /// each visible selectable item directly; with a cap it only fills the remaining room.
        /// </summary>
        internal void ApplyAllSelection(bool shouldSelectAll)
        {
            var filteredItems = GetFilteredItems();
            if (singleSelection)
            {
                // In single mode "select all" means clear everything and select the first visible
                // selectable item; unchecking just clears.
                ClearOtherCategorySelections();
                if (shouldSelectAll)
                {
                    filteredItems.FirstOrDefault(item => item.IsSelectable)?.SetIsSelected(true, false);
                }

                RefreshItemCheckedState();
                UpdateCountText(filteredItems);
                NotifySelectionChanged();
                return;
            }

            var selectableFiltered = filteredItems.Where(item => item.IsSelectable).ToList();
            if (!shouldSelectAll || !maxSelection.HasValue)
            {
                foreach (var item in selectableFiltered)
                {
                    // notify is false here; the list refresh and one NotifySelectionChanged below
                    // report the whole batch at once.
                    item.SetIsSelected(shouldSelectAll, notify: false);
                }
            }
            else
            {
                // The capacity is counted over all unique selectable items, not just the visible
                // ones. Example: max 5 with 2 selected leaves room for 3; with 6 unselected
                // visible, the first 3 are ticked and a warning is raised.
                var currentSelectedCount = uniqueSelectableItems.Count(item => item.IsSelected);
                // Math.Max keeps the room at zero when more items are already selected than the
                // cap allows, since Take needs a non-negative count.
                var remainingCapacity = Math.Max(0, maxSelection.Value - currentSelectedCount);
                var unselected = selectableFiltered.Where(item => !item.IsSelected).ToList();
                foreach (var item in unselected.Take(remainingCapacity))
                {
                    item.SetIsSelected(true, notify: false);
                }

                if (unselected.Count > remainingCapacity)
                {
                    options?.OnWarningNotificationRequested?.Invoke($"最多选择 {maxSelection.Value} 项。");
                }
            }

            RefreshItemCheckedState();
            UpdateCountText(filteredItems);
            NotifySelectionChanged();
        }

        /// <summary>
        /// Gathers selected ids across all categories, skipping blank ids and merging ids that
        /// differ only by letter case, first occurrence kept.
        /// </summary>
        internal IReadOnlyList<string> GetSelectedItemIds()
        {
            return categories
                .SelectMany(category => category.Items)
                .Where(item => item.IsSelectable && item.IsSelected)
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Clears every selection and updates the list, counter, select-all control and controller
        /// in that order.
        /// </summary>
        internal void ClearCategorySelections()
        {
            ClearOtherCategorySelections();
            RefreshItemCheckedState();
            UpdateCountText(currentFilteredItems);
            NotifySelectionChanged();
        }

        internal void SortByName()
        {
            ApplyTableSort("name");
        }

        internal void SortByQuality()
        {
            ApplyTableSort("quality");
        }

        internal void SortBySecondaryMetadata()
        {
            ApplyTableSort("secondaryMetadata");
        }

        internal void SortByMetadata()
        {
            ApplyTableSort("metadata");
        }
    }

    private sealed partial class CategoryCheckAddListState
    {
        /// <summary>
        /// Only stored here through SetFooterSelectionPanel.
        /// </summary>
        public FrameworkElement? footerSelectionPanel;
        public Dictionary<UiComponentDefinition, FrameworkElement>? builtElements;
        /// <summary>
        /// Same role as in the browser: true while code changes checked states, so
        /// ItemList_OnChecked ignores them.
        /// </summary>
        public bool suppressItemCheckedChange;
        public List<CategoryCheckAddItemDefinition> currentFilteredItems = new();
        public ListBox itemList = null!;
        public bool suppressItemSelectionChanged;
        public IReadOnlyList<CategoryCheckAddCategoryDefinition> categories = Array.Empty<CategoryCheckAddCategoryDefinition>();
        public string? selectedCategoryId;
        /// <summary>
        /// When true, items come from the selected category; when false, the whole flat items list
        /// is shown.
        /// </summary>
        public bool useGroupSplit;
        public IReadOnlyList<CategoryCheckAddItemDefinition> items = Array.Empty<CategoryCheckAddItemDefinition>();
        public string? searchQuery;
        public TextBlock? countTextBlock;
        public string? countTextTemplate;
        public bool suppressSelectAllChange;
        public FrameworkElement? selectAllControl;
        /// <summary>
        /// When true, the list is bound to rows built from the filtered items rather than to the
        /// items themselves.
        /// </summary>
        public bool useCompactItemRows;
        public FrameworkElement itemEmptyHint = null!;
        public ListBox? categoryList;
        public bool suppressCategorySelectionChanged;
        /// <summary>
        /// Debounce timer for search text; null until first needed.
        /// </summary>
        public DispatcherTimer? searchDebounceTimer;
        public string? pendingSearchQuery;
        public UiCatalogSelectionController? selectionController;
        public bool singleSelection;
        public HandyControl.Controls.SearchBar? topSearchBar;
        public bool suppressSearchRefresh;

        internal void SetFooterSelectionPanel(FrameworkElement panel)
        {
            footerSelectionPanel = panel;
        }

        internal (UiComponentDefinition Definition, Button? Button) ResolveButtonBinding(UiComponentDefinition definition)
        {
            return (definition, ResolveBuiltElement<Button>(builtElements, definition));
        }

        /// <summary>
        /// Only checks whose source is a CheckBox are treated as item ticks; other toggles in a row
        /// are ignored.
        /// </summary>
        internal void ItemList_OnChecked(object sender, RoutedEventArgs args)
        {
            if (suppressItemCheckedChange)
            {
                return;
            }

            if (args.OriginalSource is CheckBox checkBox)
            {
                if (checkBox.DataContext is CategoryCheckAddItemDefinition item && item.IsSelectable)
                {
                    ApplyItemSelection(item, checkBox.IsChecked ?? false);
                    UpdateCountText(currentFilteredItems);
                }
            }
        }

        /// <summary>
        /// A click inside the CheckBox is left to ItemList_OnChecked; a click elsewhere on the row
        /// flips the item found from the clicked element.
        /// </summary>
        internal void ItemList_OnItemClick(object sender, MouseButtonEventArgs args)
        {
            var source = args.OriginalSource as DependencyObject;
            if (FindAncestor<CheckBox>(source) is not null)
            {
                return;
            }

            var item = FindCategoryCheckAddItem(source);
            if (item is null)
            {
                return;
            }

            if (!item.IsSelectable)
            {
                return;
            }

            // There is no single-selection mode here, so a row click always flips the item.
            ApplyItemSelection(item, !item.IsSelected);
            itemList.SelectedItem = null;
            UpdateCountText(currentFilteredItems);
            args.Handled = true;
        }

        internal void ItemList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (suppressItemSelectionChanged)
            {
                return;
            }

            if (itemList.SelectedItem is not null)
            {
                suppressItemSelectionChanged = true;
                itemList.SelectedItem = null;
                suppressItemSelectionChanged = false;
            }
        }

        internal CategoryCheckAddCategoryDefinition? GetSelectedCategory()
        {
            return categories.FirstOrDefault(category => string.Equals(category.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                ?? categories.FirstOrDefault();
        }

        /// <summary>
        /// Returns the flat list without group split; otherwise the selected category's items, or
        /// an empty list when there are no categories.
        /// </summary>
        internal IReadOnlyList<CategoryCheckAddItemDefinition> GetActiveItems()
        {
            if (!useGroupSplit)
            {
                return items;
            }

            return GetSelectedCategory()?.Items ?? Array.Empty<CategoryCheckAddItemDefinition>();
        }

        /// <summary>
        /// With no query every active item is returned, group headers included. With a query, a
        /// header is kept only if a matching item follows it before the next header.
        /// </summary>
        internal List<CategoryCheckAddItemDefinition> GetFilteredItems()
        {
            var activeItems = GetActiveItems();
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                return activeItems.ToList();
            }

            var filteredItems = new List<CategoryCheckAddItemDefinition>();
            // Holds the most recent header until its first match. Example: [H1, a, b, H2, c] with
            // b and c matching gives [H1, b, H2, c], and H1 is added only once.
            CategoryCheckAddItemDefinition? pendingGroupHeader = null;
            foreach (var item in activeItems)
            {
                // A new header replaces an unused one, so a group with no matches leaves no header
                // behind.
                if (item.IsGroupHeader)
                {
                    pendingGroupHeader = item;
                }
                else if (UiSearchTextMatcher.Matches(item.SearchText, searchQuery))
                {
                    if (pendingGroupHeader is not null)
                    {
                        filteredItems.Add(pendingGroupHeader);
                        pendingGroupHeader = null;
                    }

                    filteredItems.Add(item);
                }
            }

            return filteredItems;
        }

        internal void UpdateCountText(IReadOnlyList<CategoryCheckAddItemDefinition>? filteredItems)
        {
            // The counter counts selected items in the whole items list, not only the visible or
            // active ones.
            var selectedCount = items.Count(item => item.IsSelectable && item.IsSelected);
            if (countTextBlock is not null)
            {
                countTextBlock.Text = FormatCountText(countTextTemplate, selectedCount);
            }

            var selectableVisibleItems = (filteredItems ?? Array.Empty<CategoryCheckAddItemDefinition>())
                .Where(item => item?.IsSelectable ?? false)
                .ToList();
            bool? selectAllState;
            // Select-all shows unchecked with nothing selectable, checked when all visible
            // selectable items are selected, and indeterminate (null) for a partial selection.
            if (selectableVisibleItems.Count == 0)
            {
                selectAllState = false;
            }
            else if (selectableVisibleItems.All(item => item.IsSelected))
            {
                selectAllState = true;
            }
            else if (selectableVisibleItems.Any(item => item.IsSelected))
            {
                selectAllState = null;
            }
            else
            {
                selectAllState = false;
            }

            suppressSelectAllChange = true;
            try
            {
                if (selectAllControl is CheckBox selectAllCheckBox)
                {
                    selectAllCheckBox.IsChecked = selectAllState;
                }
                else if (selectAllControl is ToggleButton selectAllToggle)
                {
                    selectAllToggle.IsChecked = selectAllState ?? false;
                }
            }
            finally
            {
                suppressSelectAllChange = false;
            }
        }

        internal void RefreshDisplayedItems()
        {
            ResetListBoxScrollToTop(itemList);

            // Count and empty-hint checks use the flat filtered list even when compact rows are
            // bound, so a list of only headers still counts as non-empty.
            currentFilteredItems = GetFilteredItems();
            itemList.ItemsSource = useCompactItemRows
                ? (IEnumerable)BuildCategoryCheckAddItemRows(currentFilteredItems)
                : currentFilteredItems;
            itemList.Visibility = currentFilteredItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            itemEmptyHint.Visibility = currentFilteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateCountText(currentFilteredItems);
        }

        internal void ClearCurrentScopeSearch()
        {
            // Moving to the first category only applies with group split and a category list; in
            // flat mode there is nothing to move.
            if (string.IsNullOrWhiteSpace(searchQuery) || !useGroupSplit || categoryList is null || categoryList.SelectedIndex == 0 || categories.Count == 0)
            {
                return;
            }

            // Prevents the category change handler from running its own clear-and-reset logic for
            // this programmatic move.
            suppressCategorySelectionChanged = true;
            try
            {
                selectedCategoryId = categories[0].Id;
                categoryList.SelectedIndex = 0;
            }
            finally
            {
                suppressCategorySelectionChanged = false;
            }
        }

        /// <summary>
        /// Cancels the debounce and drops the text typed but not yet applied, keeping the applied
        /// query.
        /// </summary>
        internal void FlushPendingSearch()
        {
            searchDebounceTimer?.Stop();
            pendingSearchQuery = searchQuery;
        }
    }
}
