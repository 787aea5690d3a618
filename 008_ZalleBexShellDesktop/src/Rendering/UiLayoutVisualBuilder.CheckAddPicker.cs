/*
 * Turns a picker definition into a two-card WPF view. Its "group" children become categories of
 * items, each with a search index, and its "toolbar" children become the top search and action bar
 * and the footer. The toolbars are built first, with child options that record every element built
 * into a shared dictionary. That lets the code find the concrete search bar, buttons, select-all
 * and count controls by their definitions and restyle them. Event handlers share captured locals:
 * the selected category, the query, suppression flags and the selection controller. The controller
 * is created last, so selection handlers that fire earlier skip their controller calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using HandyControl.Controls;
using HandyControl.Data;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Controls;
using ZalleBex.Shell.Desktop.Search;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        private FrameworkElement BuildCategoryCheckAddSplit(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            // A null options object counts as not filling, so every layout row and alignment below
            // falls back to Auto or Top.
            var fillAvailableHeight = options?.FillAvailableHeight == true;
            // Categories come from the "group" children, passed through AddCheckAddAllCategory.
            // The first entry in that result decides the initially selected category id.
            var categories = AddCheckAddAllCategory(ResolveCategoryCheckAddCategories(component), component);
            var singleSelection = IsCategoryCheckAddSingleSelection(component);
            // With no categories at all, the id becomes the empty string rather than null, so
            // later comparisons on it never meet a null.
            var selectedCategoryId = categories.FirstOrDefault()?.Id ?? string.Empty;
            var searchQuery = string.Empty;
            // This dictionary is passed into the child options and read back by
            // ResolveBuiltElement. The lookups further down only find controls after both toolbars
            // have been built with childOptions.
            var builtElements = new Dictionary<UiComponentDefinition, FrameworkElement>(ReferenceEqualityComparer.Instance);
            var childOptions = CreateCategoryCheckAddChildOptions(options, builtElements);
            var topToolbar = ResolveCategoryCheckAddTopToolbar(component);
            var footerToolbar = ResolveCategoryCheckAddFooterToolbar(component);
            // The top toolbar goes through BuildInner, while the footer goes through the dedicated
            // footer builder with padding 8. Both share childOptions, so all of their children
            // land in builtElements.
            var topToolbarView = topToolbar == null ? null : BuildInner(topToolbar, childOptions);
            var footerToolbarView = footerToolbar == null ? null : BuildCategoryCheckAddFooterToolbar(footerToolbar, childOptions, selectionLeadingInset: 8);
            if (topToolbarView != null)
            {
                ApplyCategoryCheckAddTopToolbarChrome(topToolbarView);
                topToolbarView.HorizontalAlignment = HorizontalAlignment.Stretch;
                topToolbarView.Margin = new Thickness(0);
            }

            if (footerToolbarView != null)
            {
                ApplyCategoryCheckAddFooterToolbarChrome(footerToolbarView);
                footerToolbarView.HorizontalAlignment = HorizontalAlignment.Stretch;
                footerToolbarView.Margin = new Thickness(0);
            }

            // Only the first "search" child of the top toolbar is wired as the search bar, but
            // every "button" child is restyled. Type matching ignores case throughout.
            var topSearchBarDefinition = topToolbar?.Children?.FirstOrDefault(child => string.Equals(child?.Type, "search", StringComparison.OrdinalIgnoreCase));
            var topButtonDefinitions = ((topToolbar?.Children ?? new List<UiComponentDefinition>())
                .Where(child => string.Equals(child?.Type, "button", StringComparison.OrdinalIgnoreCase))
                .ToList());
            // The first "checkbox" or "toggle" child of the footer becomes the select-all control.
            // "text" and "number" children supply the count display.
            var selectAllDefinition = footerToolbar?.Children?.FirstOrDefault(child => string.Equals(child?.Type, "checkbox", StringComparison.OrdinalIgnoreCase) || string.Equals(child?.Type, "toggle", StringComparison.OrdinalIgnoreCase));
            var countTextDefinition = footerToolbar?.Children?.FirstOrDefault(child => string.Equals(child?.Type, "text", StringComparison.OrdinalIgnoreCase));
            var countNumericDefinition = footerToolbar?.Children?.FirstOrDefault(child => string.Equals(child?.Type, "number", StringComparison.OrdinalIgnoreCase));
            var topSearchBar = ResolveBuiltElement<SearchBar>(builtElements, topSearchBarDefinition);
            var topActionButtons = topButtonDefinitions
                .Select(definition => ResolveBuiltElement<System.Windows.Controls.Button>(builtElements, definition))
                .Where(button => button != null)
                .ToList();
            // Each footer button keeps its definition alongside the built Button, because the
            // chrome helper takes the definition. Definitions whose element was not built, or is
            // not a Button, are dropped here.
            var footerActionDefinitions = ((footerToolbar?.Children ?? new List<UiComponentDefinition>())
                .Where(child => string.Equals(child?.Type, "button", StringComparison.OrdinalIgnoreCase))
                .Select(child => new { Definition = child, Button = ResolveBuiltElement<System.Windows.Controls.Button>(builtElements, child) })
                .Where(child => child.Button != null)
                .ToList());
            var selectAllControl = ResolveBuiltElement<FrameworkElement>(builtElements, selectAllDefinition);
            var countTextBlock = ResolveBuiltElement<System.Windows.Controls.TextBlock>(builtElements, countTextDefinition);
            var countNumeric = ResolveBuiltElement<NumericUpDown>(builtElements, countNumericDefinition);
            // When the text child has no text, a built-in template with a {count} placeholder is
            // used.
            var countTextTemplate = FirstNonEmpty(countTextDefinition?.Text, "已选 {count} 项");

            if (topSearchBar != null)
            {
                // Setting Width to NaN clears any fixed width so that the stretch alignment takes
                // effect. MinWidth only ever grows, to at least 320.
                topSearchBar.Width = double.NaN;
                topSearchBar.MinWidth = Math.Max(topSearchBar.MinWidth, 320);
                topSearchBar.HorizontalAlignment = HorizontalAlignment.Stretch;
                topSearchBar.MinHeight = 42;
                topSearchBar.FontSize = 14;
                topSearchBar.VerticalAlignment = VerticalAlignment.Center;
            }

            foreach (var button in topActionButtons)
            {
                // Top buttons get chrome with no definition, while footer buttons below pass
                // theirs. Both loops raise MinWidth without shrinking a larger existing value.
                ApplyCategoryCheckAddActionButtonChrome(button, null);
                button.MinWidth = Math.Max(button.MinWidth, 92);
                button.Height = 40;
                button.Padding = new Thickness(18, 0, 18, 0);
                button.VerticalAlignment = VerticalAlignment.Center;
            }

            foreach (var button in footerActionDefinitions)
            {
                ApplyCategoryCheckAddActionButtonChrome(button.Button, button.Definition);
                button.Button.MinWidth = Math.Max(button.Button.MinWidth, 74);
                button.Button.Height = BuildingGridTileMaximumHeight;
                button.Button.Padding = new Thickness(12, 0, 12, 0);
                button.Button.VerticalAlignment = VerticalAlignment.Center;
            }

            if (countTextBlock != null)
            {
                countTextBlock.FontSize = 14;
                countTextBlock.Foreground = CategoryCheckAddFooterCountBrush;
                countTextBlock.VerticalAlignment = VerticalAlignment.Center;
            }

            if (selectAllControl != null)
            {
                selectAllControl.VerticalAlignment = VerticalAlignment.Center;
                // The select-all control is made unfocusable with no focus visual. Clicking it
                // therefore does not move keyboard focus out of the item list.
                selectAllControl.SetValue(FrameworkElement.FocusVisualStyleProperty, null);
                selectAllControl.SetValue(UIElement.FocusableProperty, false);
                if (selectAllControl is System.Windows.Controls.CheckBox checkBox)
                {
                    checkBox.FontSize = 14;
                    checkBox.FontWeight = FontWeights.SemiBold;
                }
            }

            if (countNumeric != null)
            {
                countNumeric.Height = 34;
                // When the numeric box sits inside a StackPanel, that panel's first TextBlock is
                // treated as its label and restyled. If there is no such panel or TextBlock, only
                // the height change applies.
                var stack = FindVisualAncestor<System.Windows.Controls.StackPanel>(countNumeric);
                if (stack != null)
                {
                    stack.VerticalAlignment = VerticalAlignment.Center;
                    var countLabel = stack.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
                    if (countLabel != null)
                    {
                        countLabel.FontSize = 15;
                        countLabel.FontWeight = FontWeights.SemiBold;
                        countLabel.Margin = new Thickness(0, 0, 10, 0);
                    }
                }
            }

            var categoryList = CreateCategoryCheckAddCategoryList(options?.AllowInteraction == true);
            var categoryItems = categories.Select(category => new CategoryCheckAddCategoryListItem(category.Id, category.Label, category.Definition)).ToList();
            categoryList.ItemsSource = categoryItems;
            // Index 0 is selected before the category SelectionChanged handler is attached further
            // down, so this initial selection triggers no refresh.
            categoryList.SelectedIndex = categoryItems.Count > 0 ? 0 : -1;
            // The variables declared here are captured by the handlers and by ApplySearch. The
            // suppress flags let code change a control without its own change handler reacting.
            var currentFilteredItems = new List<CategoryCheckAddItemDefinition>();
            var suppressSelectAllChange = false;
            var suppressItemCheckedChange = false;
            var suppressSearchRefresh = false;
            var suppressCategorySelectionChanged = false;
            var pendingSearchQuery = string.Empty;
            System.Windows.Threading.DispatcherTimer searchDebounceTimer = null;
            // This starts as null because the controller needs callbacks that exist only after the
            // handlers are wired. Every handler checks it for null before use.
            UiCatalogSelectionController selectionController = null;
            // Normalizes the query, then refreshes the items only when the normalized text differs
            // from the stored searchQuery by ordinal comparison. For example, typing the same
            // query twice refreshes once.
            void ApplySearch(string query, bool updateControl = true)
            {
                query = ZalleBex.Shell.Desktop.Search.UiSearchTextMatcher.NormalizeQuery(query);
                // When a caller asks for the control to be updated and the query counts as an
                // explicit clear, the search bar text is emptied while suppressSearchRefresh is
                // true. Any re-entrant ApplySearch raised by that change returns early, and the
                // finally block restores the flag even if setting Text throws.
                if (updateControl && ZalleBex.Shell.Desktop.Search.UiSearchTextMatcher.IsExplicitClear(query) && topSearchBar is not null)
                {
                    pendingSearchQuery = string.Empty;
                    suppressSearchRefresh = true;
                    try
                    {
                        topSearchBar.Text = string.Empty;
                    }
                    finally
                    {
                        suppressSearchRefresh = false;
                    }
                }

                if (suppressSearchRefresh || string.Equals(searchQuery, query, StringComparison.Ordinal))
                {
                    return;
                }

                searchQuery = query;
                RefreshCategoryCheckAddItems();
            }

            var itemList = CreateCategoryCheckAddItemList(options?.AllowInteraction == true);
            itemList.Margin = new Thickness(0, 6, 0, 0);
            itemList.VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top;
            // The per-row checkbox callback. It acts only when interaction is allowed and
            // suppressItemCheckedChange is false, and the sender must be a CheckBox whose Tag
            // holds the row's CategoryCheckAddItemDefinition with a non-blank Id, the item key.
            itemList.ItemTemplate = BuildCategoryCheckAddItemTemplate(options?.AllowInteraction == true, singleSelection, (sender, e) =>
            {
                if (options?.AllowInteraction != true || suppressItemCheckedChange)
                {
                    return;
                }

                if (sender is not System.Windows.Controls.CheckBox checkBox)
                {
                    return;
                }

                if ((checkBox.Tag as CategoryCheckAddItemDefinition)?.Id is not string itemKey || string.IsNullOrWhiteSpace(itemKey))
                {
                    return;
                }

                // The state-change notification is sent before ToggleInternal runs, so
                // SerializeCurrentValue reflects the selection as it was before this toggle.
                options?.InvokeControlStateChanged(component, SerializeCurrentValue());
                if (selectionController != null)
                {
                    selectionController.ToggleInternal(itemKey);
                    RefreshCategoryCheckAddItems();
                }
            });

            if (options?.AllowInteraction == true)
            {
                // Makes a click anywhere on a row act on that row. A click inside a CheckBox
                // returns at once and is left to the checkbox's own handling.
                itemList.PreviewMouseLeftButtonDown += (sender, e) =>
                {
                    if (e.OriginalSource is not DependencyObject source)
                    {
                        return;
                    }

                    var clickedCheckBox = FindVisualAncestor<System.Windows.Controls.CheckBox>(source);
                    if (clickedCheckBox != null)
                    {
                        return;
                    }

                    var container = FindVisualAncestor<ListBoxItem>(source);
                    // Only rows whose content is a CategoryCheckAddItemDefinition marked selectable
                    // react; other rows fall through to the ListBox's default behaviour.
                    if (container?.Content is not CategoryCheckAddItemDefinition entry || !entry.IsSelectable)
                    {
                        return;
                    }

                    var checkBox = FindVisualDescendant<System.Windows.Controls.CheckBox>(container);
                    if (checkBox != null)
                    {
                        // In single selection, a row click selects that item through the
                        // controller instead of flipping its checkbox. Setting Handled stops the
                        // ListBox from also running its own selection logic.
                        if (singleSelection)
                        {
                            options?.InvokeControlStateChanged(component, SerializeCurrentValue());
                            if (selectionController != null)
                            {
                                selectionController.SelectSingleInternal(entry.Definition?.Id);
                                RefreshCategoryCheckAddItems();
                            }
                            e.Handled = true;
                            return;
                        }

                        // In multi selection, flipping IsChecked raises the checkbox's Checked or
                        // Unchecked event, which reaches the template callback above. That
                        // callback then performs the toggle and the refresh.
                        checkBox.IsChecked = checkBox.IsChecked != true;
                        e.Handled = true;
                    }
                    else if (singleSelection)
                    {
                        options?.InvokeControlStateChanged(component, SerializeCurrentValue());
                        if (selectionController != null)
                        {
                            selectionController.SelectSingleInternal(entry.Definition?.Id);
                            RefreshCategoryCheckAddItems();
                        }
                        e.Handled = true;
                    }
                };
            }

            var suppressItemSelectionChanged = false;
            // Keyboard or programmatic selection changes only matter in single-selection mode. The
            // items are refreshed only when SelectSingleInternal reports that it changed
            // something.
            itemList.SelectionChanged += (_, _) =>
            {
                if (suppressItemSelectionChanged || options?.AllowInteraction != true)
                {
                    return;
                }

                if (itemList.SelectedItem is not CategoryCheckAddItemDefinition entry || !entry.IsSelectable)
                {
                    return;
                }

                if (singleSelection)
                {
                    if (selectionController != null && selectionController.SelectSingleInternal(entry.Definition?.Id))
                    {
                        RefreshCategoryCheckAddItems();
                    }
                }
            };

            // The hint shares the single grid cell with the item list and starts collapsed, so the
            // two overlap in the same space.
            var itemEmptyHint = BuildEmptyHint("当前分类下没有匹配项。");
            itemEmptyHint.Visibility = Visibility.Collapsed;
            var itemPanel = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top
            };
            itemPanel.Children.Add(itemList);
            itemPanel.Children.Add(itemEmptyHint);

            categoryList.SelectionChanged += (_, _) =>
            {
                // The category handler ignores changes while suppressCategorySelectionChanged is
                // set, and when the selected item is not a category entry, such as after the
                // selection is cleared.
                if (suppressCategorySelectionChanged || categoryList.SelectedItem is not CategoryCheckAddCategoryListItem category)
                {
                    return;
                }

                selectedCategoryId = category.Id;
                RefreshCategoryCheckAddItems();
            };

            if (topSearchBar != null)
            {
                // When the search bar unloads, any pending debounce timer is stopped and released,
                // and the pending query is cleared. A later reload therefore starts with no queued
                // search.
                topSearchBar.Unloaded += (_, _) =>
                {
                    if (searchDebounceTimer != null)
                    {
                        searchDebounceTimer.Stop();
                        searchDebounceTimer = null;
                    }

                    pendingSearchQuery = string.Empty;
                };

                // An explicit search cancels any pending debounce timer and applies the query at
                // once. It passes updateControl false, so the search bar's text is never rewritten
                // from inside its own event.
                topSearchBar.SearchStarted += (_, e) =>
                {
                    if (searchDebounceTimer != null)
                    {
                        searchDebounceTimer.Stop();
                        searchDebounceTimer = null;
                    }

                    ApplySearch(e?.Info, updateControl: false);
                };
            }

            // CheckBox derives from ToggleButton, so this branch takes check boxes and the next
            // one takes any other toggle button. Both route checked and unchecked states to
            // SetSelectableItemsSelected unless suppressSelectAllChange is set.
            if (selectAllControl is System.Windows.Controls.CheckBox selectAllCheckBox)
            {
                selectAllCheckBox.Checked += (_, _) =>
                {
                    if (!suppressSelectAllChange)
                    {
                        SetSelectableItemsSelected(true);
                    }
                };

                selectAllCheckBox.Unchecked += (_, _) =>
                {
                    if (!suppressSelectAllChange)
                    {
                        SetSelectableItemsSelected(false);
                    }
                };
            }
            else if (selectAllControl is System.Windows.Controls.Primitives.ToggleButton selectAllToggleButton)
            {
                selectAllToggleButton.Checked += (_, _) =>
                {
                    if (!suppressSelectAllChange)
                    {
                        SetSelectableItemsSelected(true);
                    }
                };

                selectAllToggleButton.Unchecked += (_, _) =>
                {
                    if (!suppressSelectAllChange)
                    {
                        SetSelectableItemsSelected(false);
                    }
                };
            }

            // The delegate reads selectionController when it is called, not now, so it returns an
            // empty list whenever the controller is absent.
            var catalogState = new System.Func<IReadOnlyList<string>>(() => selectionController?.CurrentValues ?? new List<string>());

            // Assigning the captured variable here makes the controller visible to every handler
            // wired above. RefreshCategoryCheckAddItems is passed as the controller's callback.
            selectionController = new UiCatalogSelectionController(catalogState, RefreshCategoryCheckAddItems);
            // The caller receives the controller together with its component. This runs before
            // EnsureCategoryCheckAddAllCategorySelected, so the controller exists when that call
            // runs.
            options?.OnCatalogSelectionControllerBuilt?.Invoke(component, selectionController);
            EnsureCategoryCheckAddAllCategorySelected();

            // Shows the selected category's rows that match the query, copies the controller's
            // selection onto the rows, and updates the count and the select-all state.
            void RefreshCategoryCheckAddItems()
            {
                var selectedCategory = categories.FirstOrDefault(category => string.Equals(category.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                    ?? categories.FirstOrDefault();
                suppressItemCheckedChange = true;
                suppressItemSelectionChanged = true;
                try
                {
                    foreach (var item in categories.SelectMany(category => category.Items))
                    {
                        item.SetIsSelected(selectionController?.IsSelected(item.Id) == true, true);
                    }

                    currentFilteredItems = FilterCategoryCheckAddItems(selectedCategory?.Items, searchQuery, true);
                    itemList.ItemsSource = currentFilteredItems;
                    itemList.SelectedItem = null;
                }
                finally
                {
                    suppressItemCheckedChange = false;
                    suppressItemSelectionChanged = false;
                }

                itemList.Visibility = currentFilteredItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                // The empty hint shares the list's grid cell; it is found there because the row
                // handlers above run this before the hint's own declaration.
                if ((itemList.Parent as Panel)?.Children.OfType<FrameworkElement>().FirstOrDefault(child => !ReferenceEquals(child, itemList)) is { } emptyHint)
                {
                    emptyHint.Visibility = currentFilteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                var selectedItems = categories.SelectMany(category => category.Items).Where(item => item.IsSelectable && item.IsSelected).ToList();
                if (countTextBlock != null)
                {
                    countTextBlock.Text = singleSelection
                        ? FormatSingleSelectionText(selectedItems.FirstOrDefault())
                        : FormatCountText(countTextTemplate, selectionController?.CurrentValues.Count ?? 0);
                }

                SyncSelectAllControl(selectAllControl, currentFilteredItems, ref suppressSelectAllChange);
            }

            // Select-all and clear-all act on the visible selectable rows only.
            void SetSelectableItemsSelected(bool selected)
            {
                if (selectionController == null)
                {
                    return;
                }

                options?.InvokeControlStateChanged(component, SerializeCurrentValue());
                foreach (var item in currentFilteredItems.Where(item => item.IsSelectable && selectionController.IsSelected(item.Id) != selected))
                {
                    selectionController.ToggleInternal(item.Id);
                }

                RefreshCategoryCheckAddItems();
            }

            // The selected ids in choice order, joined with commas.
            string SerializeCurrentValue()
            {
                return string.Join(",", selectionController?.CurrentValues ?? new List<string>());
            }

            // Starts on the first (combined) category and shows its rows.
            void EnsureCategoryCheckAddAllCategorySelected()
            {
                if (categories.Count > 0 && !string.Equals(selectedCategoryId, categories[0].Id, StringComparison.OrdinalIgnoreCase))
                {
                    suppressCategorySelectionChanged = true;
                    selectedCategoryId = categories[0].Id;
                    categoryList.SelectedIndex = 0;
                    suppressCategorySelectionChanged = false;
                }

                RefreshCategoryCheckAddItems();
            }

            // ---------- 外层布局：分类列表在左，项目列表在右 ----------
            var splitGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top
            };
            // The two card columns share the width 3:7 after the fixed gap column is removed. For
            // example, 1000 px minus a 20 px gap leaves 980, split as 294 and 686.
            splitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            splitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CatalogTableColumnGap) });
            splitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });

            var leftGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            leftGrid.VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top;
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Only the category list row can stretch, and only when filling the height. The title
            // and divider rows always size to their content.
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = fillAvailableHeight ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            leftGrid.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(component?.Label) ? "分类列表" : component.Label,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });

            var leftToolbarDivider = new Border
            {
                Height = 1,
                Background = CategoryCheckAddToolbarDividerBrush,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(leftToolbarDivider, 1);
            leftGrid.Children.Add(leftToolbarDivider);

            Grid.SetRow(categoryList, 2);
            leftGrid.Children.Add(categoryList);

            var rightGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            rightGrid.VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top;
            // Missing toolbars get zero-height rows rather than removed rows, so the item panel
            // always stays in row 1.
            rightGrid.RowDefinitions.Add(new RowDefinition { Height = topToolbarView == null ? new GridLength(0) : GridLength.Auto });
            rightGrid.RowDefinitions.Add(new RowDefinition { Height = fillAvailableHeight ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            rightGrid.RowDefinitions.Add(new RowDefinition { Height = footerToolbarView == null ? new GridLength(0) : GridLength.Auto });

            if (topToolbarView != null)
            {
                rightGrid.Children.Add(topToolbarView);
            }

            Grid.SetRow(itemPanel, 1);
            rightGrid.Children.Add(itemPanel);

            if (footerToolbarView != null)
            {
                Grid.SetRow(footerToolbarView, 2);
                rightGrid.Children.Add(footerToolbarView);
            }

            var leftCard = CreateCategoryCheckAddCard(leftGrid, fillAvailableHeight);
            Grid.SetColumn(leftCard, 0);
            splitGrid.Children.Add(leftCard);

            var rightCard = CreateCategoryCheckAddCard(rightGrid, fillAvailableHeight);
            Grid.SetColumn(rightCard, 2);
            splitGrid.Children.Add(rightCard);

            options?.OnElementBuilt?.Invoke(component, splitGrid);
            return splitGrid;
        }

        /// <summary>
        /// Walks the children in order and keeps only those of type "group". Each group becomes a
        /// category, and each of its children becomes an item with fallback ids and labels.
        /// </summary>
        private static IReadOnlyList<CategoryCheckAddCategoryDefinition> ResolveCategoryCheckAddCategories(UiComponentDefinition component)
        {
            var categories = new List<CategoryCheckAddCategoryDefinition>();
            foreach (var child in component?.Children ?? new List<UiComponentDefinition>())
            {
                if (!string.Equals(child?.Type, "group", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The fallback id uses the count of categories already added, so non-group
                // children do not advance it. For example, groups without ids after one named
                // group get "category_1", then "category_2".
                var categoryId = string.IsNullOrWhiteSpace(child.Id) ? $"category_{categories.Count}" : child.Id;
                var label = FirstNonEmpty(child.Label, child.Text, categoryId);
                var items = (child.Children ?? new List<UiComponentDefinition>())
                    .Select((item, index) =>
                    {
                        // The label is the first non-empty value among Label, Text and Id, else a
                        // numbered default from the 1-based position. A null item still yields an
                        // entry here.
                        var itemLabel = FirstNonEmpty(item?.Label, item?.Text, item?.Id, $"项目 {index + 1}");
                        var metadataText = ResolveCategoryCheckAddItemMetadataText(item);
                        var qualityText = ResolveCategoryCheckAddItemQualityText(item);
                        var secondaryMetadataText = ResolveCategoryCheckAddItemSecondaryMetadataText(item);
                        // A missing item id becomes "{categoryId}_item_{index}" with a 0-based
                        // index. For example, the first unnamed item in "fruit" is "fruit_item_0".
                        return new CategoryCheckAddItemDefinition(
                            string.IsNullOrWhiteSpace(item?.Id) ? $"{categoryId}_item_{index}" : item.Id,
                            itemLabel,
                            BuildCategoryCheckAddSearchIndex(itemLabel, metadataText, qualityText, secondaryMetadataText, item),
                            item);
                    })
                    .ToList();

                categories.Add(new CategoryCheckAddCategoryDefinition(categoryId, label, child, items));
            }

            return categories;
        }

        private static UiComponentDefinition ResolveCategoryCheckAddTopToolbar(UiComponentDefinition component)
        {
            var toolbars = (component?.Children ?? new List<UiComponentDefinition>())
                .Where(child => string.Equals(child?.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The top toolbar is the first toolbar whose Id contains "top", "header" or "search",
            // ignoring case. Failing that, it is simply the first toolbar.
            return toolbars.FirstOrDefault(toolbar => ContainsAny(toolbar?.Id, "top", "header", "search"))
                   ?? toolbars.FirstOrDefault();
        }

        private static UiComponentDefinition ResolveCategoryCheckAddFooterToolbar(UiComponentDefinition component)
        {
            var toolbars = (component?.Children ?? new List<UiComponentDefinition>())
                .Where(child => string.Equals(child?.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var footer = toolbars.FirstOrDefault(IsCategoryCheckAddFooterToolbar);
            // Without a recognisable footer, the last toolbar serves as footer only when there are
            // at least two toolbars. A lone unmarked toolbar is therefore top only.
            return footer ?? (toolbars.Count > 1 ? toolbars.Last() : null);
        }

        private static bool IsCategoryCheckAddFooterToolbar(UiComponentDefinition toolbar)
        {
            if (toolbar == null)
            {
                return false;
            }

            // A toolbar counts as a footer when its Id contains "footer" or "bottom", or its
            // ComponentCatalogId contains "footer", "bottom" or "apply-bar". It also counts when
            // any child has the id "add_button", matched ignoring case.
            if (ContainsAny(toolbar.Id, "footer", "bottom") || ContainsAny(toolbar.ComponentCatalogId, "footer", "bottom", "apply-bar"))
            {
                return true;
            }

            return (toolbar.Children ?? new List<UiComponentDefinition>())
                .Any(child => string.Equals(child?.Id, "add_button", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A case-insensitive substring test. A blank source always returns false and blank tokens
        /// are skipped; for example, "page-Footer" matches "footer".
        /// </summary>
        private static bool ContainsAny(string source, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }

            foreach (var token in tokens ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(token) &&
                    source.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static string BuildCategoryCheckAddSearchIndex(string displayText, string metadataText, string qualityText, string secondaryMetadataText, UiComponentDefinition item)
        {
            // The part order sets the word order of the index: label, quality, secondary metadata,
            // metadata, ValueText, then Id.
            var parts = new[]
            {
                displayText,
                qualityText,
                secondaryMetadataText,
                metadataText,
                item?.ValueText,
                item?.Id
            };
            // Blank parts are dropped before joining with single spaces. For example, "Apple",
            // null, "", "fresh", "A1" and "p1" join as "Apple fresh A1 p1" before BuildSearchIndex
            // runs.
            return ZalleBex.Shell.Desktop.Search.UiSearchTextMatcher.BuildSearchIndex(string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part))));
        }
    }
}
