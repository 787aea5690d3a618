/*
 * Runs one categorized checklist: typing in the search bar is debounced for 250 ms, then the
 * applied query can move the view back to the first category tab and rebuilds the visible item
 * list, the empty hint, the count text and the select-all state. Each change to a check mark goes
 * through ApplyCategoryCheckAddItemSelection or ApplyVisibleSelection. These set item flags,
 * refresh containers where needed and raise the UiCatalogSelectionController's SelectionChanged
 * event for the page runtime. The suppress flags are shared by all handlers: code sets one before
 * it changes a control itself, so the control's own change events do not run the user handlers
 * again. The file also defines the data passed to option drawers, the renderer's optional hooks,
 * lock state and select options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HandyControl.Controls;
using HandyControl.Data;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Binding;
using ZalleBex.Shell.Desktop.Runtime;

namespace ZalleBex.Shell.Desktop.Rendering
{
    // Builds interactive or preview MainWindow content from the layout-first structured UI definition.
    internal sealed partial class UiLayoutVisualBuilder
    {
        // Holds the state and event handlers of one category-check-add list.
        private sealed partial class CategoryCheckAddRuntime
        {
            // Updates the selection count text and the select-all state for the visible items.
            internal void SetCategoryCheckAddSelectionState(IReadOnlyList<CategoryCheckAddItemDefinition> filteredItems)
            {
                // The count is taken from every item in the selected category, even items the
                // search hides, while the select-all state below uses only the visible items.
                var selectedCategory = GetSelectedCatalogSelectionCategory();
                var selectedCount = selectedCategory?.Items.Count(item => item.IsSelectable && item.IsSelected) ?? 0;
                var selectedItem = selectedCategory?.Items.FirstOrDefault(item => item.IsSelectable && item.IsSelected);
                if (countTextBlock is not null)
                {
                    // In single-selection mode the label shows the first selected item (or null if
                    // none) instead of a count.
                    countTextBlock.Text = singleSelection
                        ? FormatSingleSelectionText(selectedItem)
                        : FormatCountText(countTextTemplate, selectedCount);
                }

                // A null list counts as empty, and the null-conditional check skips null entries.
                var visibleSelectableItems = (filteredItems ?? Array.Empty<CategoryCheckAddItemDefinition>())
                    .Where(item => item?.IsSelectable == true)
                    .ToList();
                // Tri-state result: no visible selectable items gives false, all selected gives
                // true, some selected gives null (indeterminate), none gives false; e.g. 3 visible
                // with 1 selected gives null.
                bool? checkBoxState = visibleSelectableItems.Count == 0
                    ? false
                    : visibleSelectableItems.All(item => item.IsSelected)
                        ? true
                        : visibleSelectableItems.Any(item => item.IsSelected)
                            ? null
                            : false;

                // Setting IsChecked below raises Checked/Unchecked; the flag stops those handlers
                // from running ApplyVisibleSelection, and finally clears it even if a setter
                // throws.
                suppressSelectAllChange = true;
                try
                {
                    switch (selectAllControl)
                    {
                        // CheckBox derives from ToggleButton, so this case must come first; only
                        // the CheckBox receives the indeterminate null.
                        case System.Windows.Controls.CheckBox checkBox:
                            checkBox.IsChecked = checkBoxState;
                            break;
                        case System.Windows.Controls.Primitives.ToggleButton toggleButton:
                            // A plain toggle button shows a partial selection as unchecked.
                            toggleButton.IsChecked = checkBoxState ?? false;
                            break;
                    }
                }
                finally
                {
                    suppressSelectAllChange = false;
                }
            }

            // Keeps the category-check-add list and right action rail aligned with the current search state.
            internal void RefreshCategoryCheckAddVisibleItems()
            {
                ResetListBoxScrollToTop(itemList);
                // The filtered list is kept in currentFilteredItems so that
                // ClearCategoryCheckAddRuntimeSelections can recompute state without filtering
                // again.
                currentFilteredItems = GetFilteredCatalogSelectionItems();
                itemList.ItemsSource = currentFilteredItems;
                // The list and the empty hint are always in opposite states, so exactly one of
                // them shows.
                itemList.Visibility = currentFilteredItems.Count == 0
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
                itemEmptyHint.Visibility = currentFilteredItems.Count == 0
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                SetCategoryCheckAddSelectionState(currentFilteredItems);
            }

            // Moves back to the first category tab while a search query is active.
            internal void RestoreDefaultCategoryAfterClearedSearch()
            {
                // Only acts when the applied query is non-blank, a tab other than the first is
                // selected, and at least one category exists.
                if (string.IsNullOrWhiteSpace(searchQuery) ||
                    categoryList.SelectedIndex == 0 ||
                    categories.Count == 0)
                {
                    return;
                }

                // Without this flag, OnCategoryCheckAddCategoryChanged would run, clear every
                // selection and wipe the search text the user just entered.
                suppressCategorySelectionChanged = true;
                try
                {
                    // The id is set before the index so the next filter pass reads the first
                    // category.
                    selectedCategoryId = categories[0].Id;
                    categoryList.SelectedIndex = 0;
                }
                finally
                {
                    suppressCategorySelectionChanged = false;
                }
            }

            // Cancels the previous deferred search request while the user is still editing the keyword.
            internal void CancelPendingSearchRefresh()
            {
                searchDebounceTimer?.Stop();
                // Resets the pending text to the query already applied, so text that was typed but
                // not yet applied is discarded.
                pendingSearchQuery = searchQuery;
            }

            // Applies the searched keyword only after the user pauses typing, keeping shared-tab search responsive.
            internal void QueueSearchRefresh(string query)
            {
                // A null query is treated as an empty search.
                pendingSearchQuery = query ?? string.Empty;
                if (searchDebounceTimer is null)
                {
                    // Created once on first use on the list's dispatcher and reused; Background
                    // priority lets input work run ahead of the refresh.
                    searchDebounceTimer = new System.Windows.Threading.DispatcherTimer(
                        System.Windows.Threading.DispatcherPriority.Background,
                        itemList.Dispatcher)
                    {
                        Interval = TimeSpan.FromMilliseconds(250)
                    };
                    searchDebounceTimer.Tick += (_, _) =>
                    {
                        // Stopping first makes each pause fire the refresh once. Order: apply the
                        // query, possibly jump to the first tab, then rebuild the list.
                        searchDebounceTimer.Stop();
                        searchQuery = pendingSearchQuery;
                        RestoreDefaultCategoryAfterClearedSearch();
                        RefreshCategoryCheckAddVisibleItems();
                    };
                }

                // Stop then Start restarts the full interval, so every keystroke delays the
                // refresh; keys at 0, 100 and 200 ms give one tick at about 450 ms.
                searchDebounceTimer.Stop();
                searchDebounceTimer.Start();
            }

            // Refreshes the visible ListBox item containers after a bulk checkbox update.
            internal void RefreshCategoryCheckAddItemContainers()
            {
                // Regenerates item containers so check boxes show flags that were changed without
                // notification.
                itemList.Items.Refresh();
            }

            // Refreshes visible containers without re-entering item checked/unchecked handlers.
            internal void RefreshCategoryCheckAddItemContainersSuppressed()
            {
                // Regenerated containers can apply check states again; the flag keeps the item
                // checked/unchecked handlers from treating that as user input.
                suppressItemCheckedChange = true;
                try
                {
                    RefreshCategoryCheckAddItemContainers();
                }
                finally
                {
                    suppressItemCheckedChange = false;
                }
            }

            // Requests the page-level catalog selection runtime to refresh its visible summary and add target.
            internal void NotifyCatalogSelectionChanged()
            {
                // Does nothing when no controller was attached.
                selectionController?.NotifySelectionChanged();
            }

            // Clears all category-check-add selections across all catalog categories, not only the active category tab.
            internal void ClearAllCategoryCheckAddSelections(bool notify = false)
            {
                // Walks every category, not just the filtered view; notify defaults to false for
                // bulk clears whose callers refresh the containers themselves.
                foreach (var item in categories.SelectMany(category => category.Items).Where(item => item.IsSelectable))
                {
                    item.SetIsSelected(false, notify);
                }
            }

            // Applies one user check/uncheck operation with single-selection propagation across every catalog category.
            internal void ApplyCategoryCheckAddItemSelection(CategoryCheckAddItemDefinition item, bool selected)
            {
                // Null or non-selectable items are ignored and no change notification is sent.
                if (item is null || !item.IsSelectable)
                {
                    return;
                }

                // Checking under single selection clears every category first; e.g. with A
                // selected in category 1, checking B in category 2 leaves only B selected.
                if (singleSelection && selected)
                {
                    ClearAllCategoryCheckAddSelections(notify: true);
                    item.SetIsSelected(true, notify: true);
                    NotifyCatalogSelectionChanged();
                    return;
                }

                // Unchecking under single selection affects only that item.
                if (singleSelection)
                {
                    item.SetIsSelected(false, notify: true);
                    NotifyCatalogSelectionChanged();
                    return;
                }

                // Multi-selection changes only this item's flag.
                item.SetIsSelected(selected, notify: true);
                NotifyCatalogSelectionChanged();
            }

            // Switches visible candidate items when the left category tab changes.
            internal void OnCategoryCheckAddCategoryChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                // Skipped while RestoreDefaultCategoryAfterClearedSearch changes the tab, and when
                // the selection is not a category entry (for example null).
                if (suppressCategorySelectionChanged ||
                    categoryList.SelectedItem is not CategoryCheckAddCategoryListItem selectedCategory)
                {
                    return;
                }

                // Changing tab drops selections in every category and notifies before the new
                // category id is stored.
                ClearAllCategoryCheckAddSelections();
                NotifyCatalogSelectionChanged();
                selectedCategoryId = selectedCategory.Id;
                searchQuery = string.Empty;
                // Stops a queued tick that would otherwise apply the old keyword after the reset.
                CancelPendingSearchRefresh();
                if (topSearchBar is not null)
                {
                    // Prevents clearing the bar text from queuing a new search through
                    // OnCategoryCheckAddSearchTextChanged.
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

                // Rebuilds with the new category and an empty query.
                RefreshCategoryCheckAddVisibleItems();
            }

            // Applies the pending deferred search at once when the HandyControl SearchBar raises its search event.
            internal void OnCategoryCheckAddSearchChanged(object sender, System.Windows.RoutedEventArgs e)
            {
                // This applies the typed keyword at once instead of waiting on the timer.
                searchDebounceTimer?.Stop();
                searchQuery = pendingSearchQuery ?? searchQuery;
                RestoreDefaultCategoryAfterClearedSearch();
                RefreshCategoryCheckAddVisibleItems();
            }

            // Refreshes candidates as the user types into the HandyControl SearchBar.
            internal void OnCategoryCheckAddSearchTextChanged(object sender, FunctionEventArgs<string> args)
            {
                if (!suppressSearchRefresh)
                {
                    // args.Info carries the bar's current text; programmatic resets are ignored
                    // through the flag.
                    QueueSearchRefresh(args.Info);
                }
            }

            // Selects every currently visible item and leaves hidden items unchanged.
            internal void OnSelectAllVisibleItemsChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                // The flag is set while SetCategoryCheckAddSelectionState updates the control,
                // which keeps those updates from looping back here.
                if (!suppressSelectAllChange)
                {
                    ApplyVisibleSelection(shouldSelectAll: true);
                }
            }

            // Clears all currently visible items and leaves hidden items unchanged.
            internal void OnSelectAllVisibleItemsUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                if (!suppressSelectAllChange)
                {
                    ApplyVisibleSelection(shouldSelectAll: false);
                }
            }

            // Treats toolbar-button selection like checkbox selection for the current visible rows.
            internal void OnSelectAllVisibleItemsSelected(object sender, System.Windows.RoutedEventArgs e)
            {
                if (!suppressSelectAllChange)
                {
                    // Same path as the checkbox Checked handler.
                    ApplyVisibleSelection(shouldSelectAll: true);
                }
            }

            // Treats toolbar-button deselection like checkbox deselection for the current visible rows.
            internal void OnSelectAllVisibleItemsDeselected(object sender, System.Windows.RoutedEventArgs e)
            {
                if (!suppressSelectAllChange)
                {
                    // Same path as the checkbox Unchecked handler.
                    ApplyVisibleSelection(shouldSelectAll: false);
                }
            }

            // Applies one select-all or clear-all operation to the currently visible items.
            internal void ApplyVisibleSelection(bool shouldSelectAll)
            {
                // Filters again instead of using currentFilteredItems, so the operation matches
                // the current category and query.
                var items = GetFilteredCatalogSelectionItems();
                // Under single selection, select-all means selecting only the first selectable
                // visible item after clearing every category; visible [X not selectable, Y, Z]
                // leaves only Y selected.
                if (singleSelection)
                {
                    ClearAllCategoryCheckAddSelections();
                    if (shouldSelectAll)
                    {
                        // Set without notification because the containers are regenerated right
                        // after.
                        items.FirstOrDefault(item => item.IsSelectable)?.SetIsSelected(true, false);
                    }

                    // The suppressed refresh keeps regenerated check boxes from re-entering
                    // ApplyCategoryCheckAddItemSelection, which would clear the selection again.
                    RefreshCategoryCheckAddItemContainersSuppressed();
                    SetCategoryCheckAddSelectionState(items);
                    NotifyCatalogSelectionChanged();
                    return;
                }

                // Only visible selectable items change; items hidden by the query or in other
                // categories keep their flags.
                foreach (var item in items.Where(item => item.IsSelectable))
                {
                    item.SetIsSelected(shouldSelectAll, false);
                }

                // The containers are refreshed before the state is recomputed and listeners are
                // notified.
                RefreshCategoryCheckAddItemContainers();
                SetCategoryCheckAddSelectionState(items);
                NotifyCatalogSelectionChanged();
            }

            // Returns the distinct ids of all selected items across every catalog category.
            internal IReadOnlyList<string> GetCategoryCheckAddSelectedIds()
            {
                // Blank ids are dropped, and ids that differ only in letter case count once, with
                // the first spelling kept; "a1" and "A1" yield one id.
                return categories
                    .SelectMany(category => category.Items)
                    .Where(item => item.IsSelectable && item.IsSelected)
                    .Select(item => item.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Clears all runtime checkbox selections owned by this category-check-add instance.
            internal void ClearCategoryCheckAddRuntimeSelections()
            {
                // Clears without per-item notification, then refreshes the containers once,
                // recomputes state for the cached visible list and notifies the controller once.
                ClearAllCategoryCheckAddSelections();
                RefreshCategoryCheckAddItemContainersSuppressed();
                SetCategoryCheckAddSelectionState(currentFilteredItems);
                NotifyCatalogSelectionChanged();
            }
        }
    }

    // Describes a shell drawer that renders one generated dictionary option selector.
    internal sealed class CatalogOptionDrawerRequest
    {
        public string Title { get; set; } = "选择词条";

        public string ActionLabel { get; set; } = "选择";

        public IReadOnlyList<CatalogOptionDrawerItem> Options { get; set; } = Array.Empty<CatalogOptionDrawerItem>();

        /// <summary>
        /// No default; stays null unless the caller supplies a loader.
        /// </summary>
        public Func<IReadOnlyList<CatalogOptionDrawerItem>> LoadOptions { get; set; }

        // Marks pickers whose available level boundaries are already baked into item default levels.
        public bool HideLevelPicker { get; set; }

        public string SelectedValue { get; set; } = string.Empty;

        /// <summary>
        /// Starts at level 1 unless the caller sets another value.
        /// </summary>
        public int SelectedLevel { get; set; } = 1;

        public string LevelPickerLabel { get; set; } = "等级";

        /// <summary>
        /// Receives the chosen option; null unless assigned.
        /// </summary>
        public Action<CatalogOptionDrawerSelection> OnSelected { get; set; }
    }

    // Represents the option chosen from a catalog drawer before its owning instance is confirmed.
    internal sealed class CatalogOptionDrawerSelection
    {
        public CatalogOptionDrawerItem Item { get; set; }

        public string Value { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to level 1, matching the request's SelectedLevel default.
        /// </summary>
        public int Level { get; set; } = 1;

        public string LevelLabel { get; set; } = string.Empty;
    }

    // Carries a converter dictionary option and rich text into the specialized drawer UI.
    internal sealed class CatalogOptionDrawerItem
    {
        public string Value { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string CategoryKey { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Detail { get; set; } = string.Empty;

        /// <summary>
        /// Null means the option carries no default level.
        /// </summary>
        public int? DefaultLevel { get; set; }

        public string SearchText { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list, never null, unless a caller assigns null.
        /// </summary>
        public IReadOnlyList<CatalogOptionDrawerLevelOption> LevelOptions { get; set; } = Array.Empty<CatalogOptionDrawerLevelOption>();
    }

    // Defines optional runtime hooks for the visual layout renderer.
    internal sealed class UiLayoutVisualBuilderOptions
    {
        public Action<UiComponentDefinition, FrameworkElement> OnElementBuilt { get; set; }

        public Action<UiComponentDefinition, UiCatalogSelectionController> OnCatalogSelectionControllerBuilt { get; set; }

        // Receives a catalog list's serialized selection before a user change is applied.
        public Action<UiComponentDefinition, string> OnControlStateChanged { get; set; }

        public Action<UiComponentDefinition> OnSearchScrollItemSelected { get; set; }

        public Action<string> OnCopyTextRequested { get; set; }

        public Func<string, UiFeaturePresentationState> ResolveFeaturePresentation { get; set; }

        public Func<UiComponentDefinition, UiLockedInteractionState> ResolveLockedInteraction { get; set; }

        public Action<string> OnLockedInteraction { get; set; }

        public Action<string> OnWarningNotificationRequested { get; set; }

        public Func<UiComponentDefinition, string> ResolveSectionSwitcherSelectedSectionId { get; set; }

        public Action<UiComponentDefinition, UiComponentDefinition> OnSectionSwitcherSelectionChanged { get; set; }

        public Func<UiComponentDefinition, UiResolvedSelectOptions> ResolveSelectOptions { get; set; }

        public Func<UiComponentDefinition, UiComponentDefinition> ResolveStructuredBlockContent { get; set; }

        public Action<UiWindowRightDrawerRequest> OnWindowRightDrawerRequested { get; set; }

        public Func<UiComponentDefinition, EquipmentEditorState> ResolveEquipmentEditorState { get; set; }

        // Executes one selected equipment affix action through the page runtime instead of hidden controls.
        public Func<EquipmentAffixCommandRequest, System.Threading.Tasks.Task<EquipmentAffixCommandResult>> OnEquipmentAffixCommandAsync { get; set; }

        public Func<UiComponentDefinition, BuildingGridEditorState> ResolveBuildingGridEditorState { get; set; }

        public Action<BuildingGridTileSelectionRequest> OnBuildingGridTileSelected { get; set; }

        /// <summary>
        /// Layout flags default to false.
        /// </summary>
        public bool FillAvailableHeight { get; set; }

        public bool SimulateRuntimeLayout { get; set; }

        public bool RenderInlineFields { get; set; }

        /// <summary>
        /// Gives the same values as a new instance, since AllowInteraction already defaults to
        /// true; every hook stays null.
        /// </summary>
        public static UiLayoutVisualBuilderOptions CreateRuntime()
        {
            return new UiLayoutVisualBuilderOptions
            {
                AllowInteraction = true
            };
        }

        /// <summary>
        /// Defaults to true, so preview builds must set it to false explicitly.
        /// </summary>
        public bool AllowInteraction { get; set; } = true;

        // Renders page content eagerly, including stacked folded panels; formal MainWindow keeps the
        // default lazy path so fixed toolbars/sidebars populate on the first frame.
        public bool DisableDeferredRuntimeBuild { get; set; }

        public void InvokeControlStateChanged(UiComponentDefinition component, string value)
        {
            OnControlStateChanged?.Invoke(component, value ?? string.Empty);
        }
    }

    // Describes a renderer-side temporary lock for a card interaction.
    internal sealed class UiLockedInteractionState
    {
        /// <summary>
        /// Defaults to unlocked with an empty message.
        /// </summary>
        public bool IsLocked { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    // Exposes one catalog selection's selected ids, clearing and change notifications to the page runtime.
    internal sealed class UiCatalogSelectionController
    {
        /// <summary>
        /// Either delegate may be null; the public methods then return empty or do nothing.
        /// </summary>
        private readonly Func<IReadOnlyList<string>> getSelectedIds;
        private readonly Action clearSelection;
        private readonly Func<IReadOnlyList<string>> getVisibleIds;

        /// <summary>
        /// clearSelection is also the view refresh run after every change made through this
        /// controller; getVisibleIds feeds SelectAllVisible and DeselectAllVisible.
        /// </summary>
        public UiCatalogSelectionController(Func<IReadOnlyList<string>> getSelectedIds, Action clearSelection, Func<IReadOnlyList<string>> getVisibleIds = null)
        {
            this.getSelectedIds = getSelectedIds;
            this.clearSelection = clearSelection;
            this.getVisibleIds = getVisibleIds;
        }

        /// <summary>
        /// The ids chosen through Toggle, ToggleInternal and SelectSingleInternal, in choice order.
        /// </summary>
        public List<string> CurrentValues { get; } = new List<string>();

        /// <summary>
        /// Raised only through NotifySelectionChanged, which CategoryCheckAddRuntime calls after
        /// each selection change.
        /// </summary>
        public event Action SelectionChanged;

        public IReadOnlyList<string> GetSelectedIds()
        {
            // A null delegate or a null result both give an empty list.
            return getSelectedIds?.Invoke() ?? Array.Empty<string>();
        }

        public void ClearSelection()
        {
            var hadSelection = CurrentValues.Count > 0;
            CurrentValues.Clear();
            // A null delegate makes this a no-op.
            clearSelection?.Invoke();
            if (hadSelection)
            {
                NotifySelectionChanged();
            }
        }

        public bool IsSelected(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && CurrentValues.Contains(id, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Adds or removes one id without refreshing the view.</summary>
        public void ToggleInternal(string id)
        {
            SetSelected(id, !IsSelected(id));
        }

        /// <summary>Makes id the only selected value; false when it already was or is blank.</summary>
        public bool SelectSingleInternal(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || (CurrentValues.Count == 1 && IsSelected(id)))
            {
                return false;
            }

            CurrentValues.Clear();
            CurrentValues.Add(id);
            NotifySelectionChanged();
            return true;
        }

        public void Toggle(string id, bool selected)
        {
            SetSelected(id, selected);
            Refresh();
        }

        public void SelectAllVisible()
        {
            foreach (var id in getVisibleIds?.Invoke() ?? Array.Empty<string>())
            {
                SetSelected(id, true);
            }

            Refresh();
        }

        public void DeselectAllVisible()
        {
            foreach (var id in getVisibleIds?.Invoke() ?? Array.Empty<string>())
            {
                SetSelected(id, false);
            }

            Refresh();
        }

        /// <summary>Runs the view refresh so the list shows CurrentValues again.</summary>
        public void Refresh()
        {
            clearSelection?.Invoke();
        }

        private void SetSelected(string id, bool selected)
        {
            if (string.IsNullOrWhiteSpace(id) || IsSelected(id) == selected)
            {
                return;
            }

            if (selected)
            {
                CurrentValues.Add(id);
            }
            else
            {
                CurrentValues.RemoveAll(value => string.Equals(value, id, StringComparison.OrdinalIgnoreCase));
            }

            NotifySelectionChanged();
        }

        public void NotifySelectionChanged()
        {
            SelectionChanged?.Invoke();
        }
    }

    // Represents a selectable option in the generic TabsPanel field selector.
    internal sealed class UiLayoutSelectOption
    {
        public UiLayoutSelectOption(string value, string text)
        {
            // Null inputs become empty strings, so Value and Text are never null.
            Value = value ?? string.Empty;
            Text = text ?? string.Empty;
        }

        public string Value { get; }

        public string Text { get; }

        // Keeps the closed ComboBox readable before the popup container template is applied.
        public override string ToString()
        {
            // Text is returned so the closed ComboBox shows the label instead of the type name.
            return Text;
        }
    }
}
