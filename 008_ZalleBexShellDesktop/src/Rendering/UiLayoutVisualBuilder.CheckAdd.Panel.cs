/*
 * Builds an option picker panel from a layout definition: a top toolbar with a search bar, the
 * item list (optionally beside a resizable group list) and a footer toolbar with select-all, a
 * selected count and action buttons. Toolbar children are built first into a reference-keyed map
 * so the panel can find its search bar, select-all, count text, number box and buttons and restyle
 * and wire them. Every handler shares the local filter state and one UiCatalogSelectionController,
 * which is created only after all handlers are attached and before the first list refresh. Item
 * rows come from the group definitions, flattened with optional group header rows that can never
 * be selected.
 */
namespace ZalleBex.Shell.Desktop.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HandyControl.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Data;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Localization;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using SearchBar = HandyControl.Controls.SearchBar;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// 构建选项配置器：上方工具栏 + 中间列表 + 底部操作栏。
    /// 项目检索使用顶部搜索框内置的 SearchBar；底部只保留共享选中数量展示。
    /// </summary>
    private FrameworkElement BuildCheckAddPanel(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        // A null options object means the panel keeps its natural height and is wrapped in a card
        // rather than stretching to fill its host.
        var fillAvailableHeight = options?.FillAvailableHeight ?? false;
        var rawCategories = ResolveCheckAddGroups(component);
        // Only when the group split is used is an extra all-items category put in front, and the
        // items are then taken from the categories and de-duplicated rather than read straight
        // from the component's children.
        var useGroupSplit = ShouldUseCheckAddGroupSplit(rawCategories);
        var categories = useGroupSplit
            ? AddCheckAddAllCategory(rawCategories, component)
            : rawCategories;
        var singleSelection = IsCategoryCheckAddSingleSelection(component);
        // Compact row templates are used only for the split layout with multiple selection; single
        // selection and the flat list keep the full item template.
        var useCompactItemRows = useGroupSplit && !singleSelection;
        var items = useGroupSplit
            ? ResolveUniqueSelectableCheckAddItems(categories)
            : ResolveCheckAddItems(component).ToList();
        // The first category is the one the group list selects at start, so this must match that
        // selection; it is empty when there are no categories.
        var selectedCategoryId = categories.FirstOrDefault()?.Id ?? string.Empty;
        var searchQuery = string.Empty;
        // Holds the rows currently shown, in display order; the controller's visible-id delegate
        // and the item SelectionChanged handler both index into it, so it must stay in step with
        // the list's items.
        var currentFilteredItems = new List<CategoryCheckAddItemDefinition>();
        // Set while code writes the select-all IsChecked, so the Checked and Unchecked handlers
        // don't select or deselect every visible item in response.
        var suppressSelectAllChange = false;
        var suppressItemCheckedChange = false;
        var suppressSearchRefresh = false;
        var suppressCategorySelectionChanged = false;
        var pendingSearchQuery = string.Empty;
        DispatcherTimer? searchDebounceTimer = null;
        // Stays null until the handlers below are wired; every handler either checks it for null
        // or can only fire after it has been assigned.
        UiCatalogSelectionController? selectionController = null;
        // Keyed by reference identity, so two toolbar definitions with equal values still map to
        // their own built elements.
        var builtElements = new Dictionary<UiComponentDefinition, FrameworkElement>(ReferenceEqualityComparer.Instance);

        var childOptions = CreateCategoryCheckAddChildOptions(options, builtElements);
        var topToolbar = ResolveCategoryCheckAddTopToolbar(component);
        var footerToolbar = ResolveCategoryCheckAddFooterToolbar(component);
        FrameworkElement? footerSelectionPanel = null;
        var topHost = topToolbar is null ? null : BuildInner(topToolbar, childOptions);
        // The footer builder passes back its selection panel, which the group split host later
        // moves so it lines up with the item column.
        var footerHost = footerToolbar is null ? null : BuildCategoryCheckAddFooterToolbar(
            footerToolbar,
            childOptions,
            ResolveCheckAddFooterLeadingInset(useGroupSplit),
            footer => footerSelectionPanel = footer);
        if (topHost is not null)
        {
            ApplyCategoryCheckAddTopToolbarChrome(topHost);
            topHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            topHost.Margin = new Thickness(0);
        }

        if (footerHost is not null)
        {
            ApplyCategoryCheckAddFooterToolbarChrome(footerHost);
            footerHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            footerHost.Margin = new Thickness(0);
        }

        // For each role only the first toolbar child of the matching type is used; a select-all
        // can be either a checkbox or a toggle definition.
        var searchDefinition = (topToolbar?.Children ?? new List<UiComponentDefinition>())
            .FirstOrDefault(child => string.Equals(child?.Type, "search", StringComparison.OrdinalIgnoreCase));
        var selectAllDefinition = (footerToolbar?.Children ?? new List<UiComponentDefinition>())
            .FirstOrDefault(child => string.Equals(child?.Type, "checkbox", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(child?.Type, "toggle", StringComparison.OrdinalIgnoreCase));
        var countDefinition = (footerToolbar?.Children ?? new List<UiComponentDefinition>())
            .FirstOrDefault(child => string.Equals(child?.Type, "text", StringComparison.OrdinalIgnoreCase));
        var sliderDefinition = (footerToolbar?.Children ?? new List<UiComponentDefinition>())
            .FirstOrDefault(child => string.Equals(child?.Type, "number", StringComparison.OrdinalIgnoreCase));
        // Button definitions whose built element is missing or isn't a Button are dropped, so the
        // styling loop below can assume a non-null Button.
        var actionButtons = (footerToolbar?.Children ?? new List<UiComponentDefinition>())
            .Where(child => string.Equals(child?.Type, "button", StringComparison.OrdinalIgnoreCase))
            .Select(definition => new { Definition = definition, Button = ResolveBuiltElement<Button>(builtElements, definition) })
            .Where(button => button.Button is not null)
            .ToList();

        var topSearchBar = ResolveBuiltElement<SearchBar>(builtElements, searchDefinition);
        var selectAllControl = ResolveBuiltElement<FrameworkElement>(builtElements, selectAllDefinition);
        var countTextBlock = ResolveBuiltElement<TextBlock>(builtElements, countDefinition);
        var sliderControl = ResolveBuiltElement<NumericUpDown>(builtElements, sliderDefinition);
        // The template text is used as given unless the definition's text is empty, in which case
        // the built-in count template is used.
        var countTextTemplate = FirstNonEmpty(countDefinition?.Text, "已选 {count} 项");
        if (topSearchBar is not null)
        {
            // Setting Width to NaN makes the width automatic, so the Stretch alignment below can
            // widen the search bar to its column, while it never gets narrower than 320.
            topSearchBar.Width = double.NaN;
            topSearchBar.MinWidth = Math.Max(topSearchBar.MinWidth, 320);
            topSearchBar.HorizontalAlignment = HorizontalAlignment.Stretch;
            topSearchBar.MinHeight = 42;
            topSearchBar.FontSize = CatalogOptionDrawerColumnGap;
            topSearchBar.VerticalAlignment = VerticalAlignment.Center;
        }

        if (countTextBlock is not null)
        {
            countTextBlock.FontSize = CatalogOptionDrawerColumnGap;
            countTextBlock.Foreground = CategoryCheckAddFooterCountBrush;
            countTextBlock.VerticalAlignment = VerticalAlignment.Center;
        }

        foreach (var actionButton in actionButtons)
        {
            ApplyCategoryCheckAddActionButtonChrome(actionButton.Button!, actionButton.Definition);
            // Keeps any larger minimum width the button already had, but never allows less than
            // 74.
            actionButton.Button!.MinWidth = Math.Max(actionButton.Button.MinWidth, 74);
            actionButton.Button.Height = BuildingGridTileMaximumHeight;
            actionButton.Button.Padding = new Thickness(12, 0, 12, 0);
            actionButton.Button.VerticalAlignment = VerticalAlignment.Center;
        }

        if (selectAllControl is not null)
        {
            selectAllControl.VerticalAlignment = VerticalAlignment.Center;
            // Select-all takes no keyboard focus and draws no focus rectangle, so clicking it
            // leaves focus where it was.
            selectAllControl.SetValue(FrameworkElement.FocusVisualStyleProperty, null);
            selectAllControl.SetValue(UIElement.FocusableProperty, false);
            if (selectAllControl is CheckBox selectAllCheckBox)
            {
                selectAllCheckBox.FontSize = CatalogOptionDrawerColumnGap;
                selectAllCheckBox.FontWeight = FontWeights.SemiBold;
            }
        }

        if (sliderControl is not null)
        {
            sliderControl.Height = BuildingGridTileMaximumHeight;
            // Walks up the visual tree to the StackPanel that holds the number box and styles that
            // panel's first TextBlock as its label; nothing is changed if either one is not found.
            if (FindVisualAncestor<StackPanel>(sliderControl) is { } sliderPanel)
            {
                sliderPanel.VerticalAlignment = VerticalAlignment.Center;
                if (sliderPanel.Children.OfType<TextBlock>().FirstOrDefault() is { } sliderLabel)
                {
                    sliderLabel.FontSize = 15;
                    sliderLabel.FontWeight = FontWeights.SemiBold;
                    sliderLabel.Margin = new Thickness(0, 0, 10, 0);
                }
            }
        }

        ListBox? categoryList = null;
        List<CategoryCheckAddCategoryListItem>? categoryListItems = null;
        if (useGroupSplit)
        {
            categoryList = CreateCategoryCheckAddCategoryList(options?.AllowInteraction ?? false);
            categoryList.Margin = new Thickness(0, 8, 0, 0);
            categoryList.VerticalAlignment = fillAvailableHeight
                ? VerticalAlignment.Stretch
                : VerticalAlignment.Top;
            categoryListItems = categories
                .Select(category => new CategoryCheckAddCategoryListItem(category.Id, category.Label, category.Definition))
                .ToList();
            categoryList.ItemsSource = categoryListItems;
            // This selection is set before the SelectionChanged handler is attached below, so it
            // does not trigger a refresh; the first refresh happens once the controller exists.
            categoryList.SelectedIndex = categoryListItems.Count > 0 ? 0 : -1;
        }

        var itemList = CreateCategoryCheckAddItemList(options?.AllowInteraction ?? false);
        itemList.Margin = new Thickness(0, 6, 0, 0);
        itemList.VerticalAlignment = fillAvailableHeight
            ? VerticalAlignment.Stretch
            : VerticalAlignment.Top;
        // When the panel fills its host the list grows without limit; otherwise its height is
        // capped by the component and it scrolls beyond that.
        itemList.MaxHeight = fillAvailableHeight
            ? double.PositiveInfinity
            : ResolveCheckAddPanelMaxListHeight(component);

        {
            // Applies a checkbox click to the controller. Group headers, untagged boxes and clicks
            // before the controller exists are ignored. With single selection, checking clears
            // everything and then selects only this id, and unchecking deselects it only if it is
            // selected. With multiple selection the id simply follows the box's IsChecked.
            void ToggleCategoryCheckAddItem(CheckBox checkBox)
            {
                var definition = checkBox.Tag as CategoryCheckAddItemDefinition;
                var controller = selectionController;
                if (definition is null || definition.IsGroupHeader || controller is null)
                {
                    return;
                }

                var shouldSelect = checkBox.IsChecked == true;
                if (singleSelection)
                {
                    if (shouldSelect)
                    {
                        controller.ClearSelection();
                        controller.Toggle(definition.Id, checkBox.IsChecked == true);
                    }
                    else if (controller.IsSelected(definition.Id))
                    {
                        controller.Toggle(definition.Id, false);
                    }
                }
                else
                {
                    controller.Toggle(definition.Id, checkBox.IsChecked == true);
                }
            }

            // Each row's checkbox click is sent through ToggleCategoryCheckAddItem, so all
            // checkbox changes go through the same selection rules.
            var itemTemplateWithToggle = BuildCategoryCheckAddItemTemplate(options?.AllowInteraction ?? false, singleSelection, (s, e) =>
            {
                var cb = s as CheckBox;
                if (cb is not null) ToggleCategoryCheckAddItem(cb);
            });

            // The compact row template wraps the checkbox template, so the click wiring stays the
            // same in both layouts.
            itemList.ItemTemplate = useCompactItemRows
                ? BuildCategoryCheckAddItemRowTemplate(itemTemplateWithToggle)
                : itemTemplateWithToggle;

            if (options?.AllowInteraction == true)
            {
                // With single selection, one click anywhere on a selectable row selects that row
                // even when the click misses its checkbox. Double clicks, header rows and multiple
                // selection are ignored here.
                itemList.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    if (!singleSelection || ReferenceEquals(selectionController, null) || e.ClickCount != 1)
                    {
                        return;
                    }

                    if (ItemsControl.ContainerFromElement(itemList, e.OriginalSource as DependencyObject) is not ListBoxItem
                        {
                            DataContext: CategoryCheckAddItemDefinition definition,
                        }
                        || definition.IsGroupHeader)
                    {
                        return;
                    }

                    // A click that lands on a checkbox is left to that checkbox's own click
                    // handler so the toggle is not applied twice.
                    var clickedCheckBox = e.OriginalSource is DependencyObject clickSource ? FindVisualAncestor<CheckBox>(clickSource) : null;
                    if (clickedCheckBox is not null)
                    {
                        return;
                    }

                    // Marking the event handled stops the ListBox from also changing its
                    // selection. A temporary checked CheckBox sends the click through the
                    // single-selection path: clear everything, then select this id, so clicking a
                    // row that is already selected keeps it selected.
                    e.Handled = true;
                    ToggleCategoryCheckAddItem(new CheckBox
                    {
                        Tag = definition,
                        IsChecked = true,
                    });
                };
            }

            // Resetting SelectedIndex to -1 inside the handler raises SelectionChanged again; this
            // flag makes that nested call do nothing.
            var suppressItemSelectionChanged = false;
            itemList.SelectionChanged += (_, _) =>
            {
                // The index is checked against currentFilteredItems, which assumes the list shows
                // exactly those rows in the same order.
                if (!suppressItemSelectionChanged && singleSelection && itemList is not null
                    && itemList.SelectedIndex >= 0
                    && itemList.SelectedIndex < currentFilteredItems.Count)
                {
                    suppressItemSelectionChanged = true;
                    var item = currentFilteredItems[itemList.SelectedIndex];
                    // Selecting a row in the list works as a toggle: if the row was already chosen
                    // the selection ends up empty, otherwise only this row is selected. Header
                    // rows change nothing.
                    if (!item.IsGroupHeader)
                    {
                        var wasSelected = selectionController?.IsSelected(item.Id) ?? false;
                        selectionController?.ClearSelection();
                        if (!wasSelected)
                        {
                            selectionController?.Toggle(item.Id, true);
                        }
                    }

                    // The list's own selection is always cleared again, so the controller alone
                    // holds what is chosen and the same row can be picked again later.
                    itemList.SelectedIndex = -1;
                    suppressItemSelectionChanged = false;
                }
            };

            // The hint shares the grid cell with the list and starts hidden, so it sits on top of
            // the list when it is shown.
            var itemEmptyHint = BuildEmptyHint("没有匹配项。");
            itemEmptyHint.Visibility = Visibility.Collapsed;

            var itemListHost = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
            };
            itemListHost.Children.Add(itemList);
            itemListHost.Children.Add(itemEmptyHint);

            if (categoryList is not null)
            {
                // Switching group changes which rows are shown, so the list is refreshed first and
                // the controller then re-syncs the checkboxes against the new rows; the search
                // watermark follows the chosen group's label.
                categoryList.SelectionChanged += (_, _) =>
                {
                    if (suppressCategorySelectionChanged)
                    {
                        return;
                    }

                    if (categoryList.SelectedItem is not CategoryCheckAddCategoryListItem selectedCategory)
                    {
                        return;
                    }

                    selectedCategoryId = selectedCategory.Id;
                    RefreshItemList();
                    selectionController!.Refresh();
                    if (topSearchBar is not null)
                    {
                        ZalleBex.Shell.Desktop.Localization.DesktopLocalization.SetTextBoxWatermark(
                            topSearchBar,
                            ResolveCategoryCheckAddSearchWatermark(selectedCategory.Label, singleSelection));
                    }
                };
            }

            if (topSearchBar is not null)
            {
                // Stops the debounce timer when the search bar is unloaded so no tick fires after
                // the bar has left the tree.
                topSearchBar.Unloaded += (_, _) =>
                {
                    searchDebounceTimer?.Stop();
                    searchDebounceTimer = null;
                };
                // The query is normalized and applied only when a search starts, not on every
                // keystroke.
                topSearchBar.SearchStarted += (_, e) =>
                {
                    searchQuery = NormalizeSearchText(e.Info);
                    RefreshItemList();
                };
            }

            if (selectAllControl is CheckBox selectAllCheckBox)
            {
                // Select-all acts only on the rows currently shown, through the controller's
                // visible-id delegate; an indeterminate state goes to neither handler.
                selectAllCheckBox.Checked += (_, _) =>
                {
                    if (!suppressSelectAllChange && selectAllCheckBox.IsChecked == true)
                    {
                        selectionController?.SelectAllVisible();
                    }
                };
                selectAllCheckBox.Unchecked += (_, _) =>
                {
                    if (!suppressSelectAllChange && selectAllCheckBox.IsChecked == false)
                    {
                        selectionController?.DeselectAllVisible();
                    }
                };
            }
            else if (selectAllControl is ToggleButton selectAllToggleButton)
            {
                selectAllToggleButton.Checked += (_, _) =>
                {
                    if (!suppressSelectAllChange && selectAllToggleButton.IsChecked == true)
                    {
                        selectionController?.SelectAllVisible();
                    }
                };
                selectAllToggleButton.Unchecked += (_, _) =>
                {
                    if (!suppressSelectAllChange && selectAllToggleButton.IsChecked == false)
                    {
                        selectionController?.DeselectAllVisible();
                    }
                };
            }

            // The third delegate is evaluated on every call, so select-all and deselect-all always
            // act on the current filter result with header rows left out; the second delegate
            // keeps the checkboxes in step after the selection changes.
            selectionController = new UiCatalogSelectionController(
                () => selectionController?.CurrentValues ?? new List<string>(),
                () => SyncFilteredCheckboxState(),
                () => currentFilteredItems
                    .Where(item => !item.IsGroupHeader)
                    .Select(item => item.Id)
                    .ToList());
            // The host receives the controller before the first refresh, so it can read or set the
            // selection from the start.
            options?.OnCatalogSelectionControllerBuilt?.Invoke(component, selectionController);

            // The first population happens only now, because the row bindings and select-all both
            // depend on the controller.
            RefreshItemList();

            // Shows the active group's rows (every row without the group split) that match the
            // query, then brings the check marks, count and select-all up to date.
            void RefreshItemList()
            {
                var activeItems = useGroupSplit
                    ? categories.FirstOrDefault(category => string.Equals(category.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase))?.Items
                    : items;
                currentFilteredItems = FilterCategoryCheckAddItems(activeItems, searchQuery, true);
                ResetListBoxScrollToTop(itemList);
                itemList.ItemsSource = useCompactItemRows
                    ? BuildCategoryCheckAddItemRows(currentFilteredItems)
                    : currentFilteredItems;
                itemList.Visibility = currentFilteredItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                itemEmptyHint.Visibility = currentFilteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                SyncFilteredCheckboxState();
            }

            // Copies the controller's selection onto every row and refreshes the count and the
            // select-all state of the visible rows.
            void SyncFilteredCheckboxState()
            {
                suppressItemCheckedChange = true;
                try
                {
                    foreach (var item in categories.SelectMany(category => category.Items).Concat(items))
                    {
                        item.SetIsSelected(selectionController?.IsSelected(item.Id) == true, true);
                    }
                }
                finally
                {
                    suppressItemCheckedChange = false;
                }

                if (countTextBlock is not null)
                {
                    countTextBlock.Text = singleSelection
                        ? FormatSingleSelectionText(items.FirstOrDefault(item => item.IsSelectable && item.IsSelected))
                        : FormatCountText(countTextTemplate, selectionController?.CurrentValues.Count ?? 0);
                }

                SyncSelectAllControl(selectAllControl, currentFilteredItems, ref suppressSelectAllChange);
            }

            var contentGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
            };
            // A missing toolbar gets a zero-height row instead of a removed row, so the list is
            // always in row 1 and the footer in row 2; the list row takes the remaining height
            // only when the panel fills its host.
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = topHost is null ? new GridLength(0) : GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = fillAvailableHeight ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = footerHost is null ? new GridLength(0) : GridLength.Auto });
            if (topHost is not null)
            {
                contentGrid.Children.Add(topHost);
            }

            // Without the group split the list host goes straight into the middle row.
            var hostForItemList = useGroupSplit && categoryList is not null
                ? CreateCheckAddGroupSplitHost(
                    categoryList,
                    itemListHost,
                    fillAvailableHeight,
                    options?.AllowInteraction ?? false,
                    footerSelectionPanel)
                : itemListHost;
            Grid.SetRow(hostForItemList, 1);
            contentGrid.Children.Add(hostForItemList);
            if (footerHost is not null)
            {
                Grid.SetRow(footerHost, 2);
                contentGrid.Children.Add(footerHost);
            }

            // In the card branch fillAvailableHeight is always false, so the card is always built
            // at its natural height.
            FrameworkElement host = fillAvailableHeight
                ? contentGrid
                : CreateCategoryCheckAddCard(contentGrid, fillAvailableHeight);
            options?.OnElementBuilt?.Invoke(component, host);
            return host;
        }
    }

    /// <summary>
    /// Lays out three columns: the group list, a 10-wide splitter and the item list taking the
    /// rest. Dragging the splitter resizes only the group column, within its minimum width and a
    /// maximum of 320, and the footer selection panel is shifted so it keeps lining up with the
    /// item column.
    /// </summary>
    private static FrameworkElement CreateCheckAddGroupSplitHost(
        FrameworkElement groupList,
        FrameworkElement itemListHost,
        bool fillAvailableHeight,
        bool allowInteraction,
        FrameworkElement? footerSelectionPanel)
    {
        var host = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
        };
        var groupColumn = new ColumnDefinition
        {
            Width = new GridLength(CheckAddPanelGroupColumnWidth),
            MinWidth = CheckAddPanelGroupColumnMinimumWidth,
            MaxWidth = 320,
        };
        host.ColumnDefinitions.Add(groupColumn);
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        groupList.HorizontalAlignment = HorizontalAlignment.Stretch;
        groupList.VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        Grid.SetColumn(groupList, 0);
        host.Children.Add(groupList);

        var splitter = CreateCheckAddGroupSplitter(allowInteraction);
        Grid.SetColumn(splitter, 1);
        host.Children.Add(splitter);

        // Every change in the group list's width updates the footer panel's left margin: the list
        // width plus the 10-wide splitter, 8 and 2 more. For example, a 200-wide group list gives
        // a margin of 220.
        groupList.SizeChanged += (_, args) =>
        {
            if (footerSelectionPanel is null)
            {
                return;
            }

            footerSelectionPanel.Margin = new Thickness(
                args.NewSize.Width + 10 + 8 + 2,
                0,
                0,
                0);
        };

        Grid.SetColumn(itemListHost, 2);
        host.Children.Add(itemListHost);

        return host;
    }

    /// <summary>
    /// When interaction is not allowed the splitter is disabled and shows the arrow cursor, so the
    /// group column keeps its width. ShowsPreview false makes the columns resize live during a
    /// drag, and the top margin of 8 matches the group list's top margin.
    /// </summary>
    private static GridSplitter CreateCheckAddGroupSplitter(bool allowInteraction)
    {
        return new GridSplitter
        {
            Width = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            Cursor = allowInteraction ? Cursors.SizeWE : Cursors.Arrow,
            Focusable = false,
            IsEnabled = allowInteraction,
            Margin = new Thickness(0, 8, 0, 0),
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = GridResizeDirection.Columns,
            ShowsPreview = false,
            Template = CreateCheckAddGroupSplitterTemplate(),
        };
    }

    /// <summary>
    /// A transparent full-width border catches the mouse over the whole 10-wide column while only a
    /// 1-wide rail in its centre is drawn. Hovering or dragging widens the rail to 2 and paints it
    /// with the accent brush; the setters reach the rail through its template name. GridSplitter
    /// derives from Thumb, which is why IsDragging can trigger here.
    /// </summary>
    private static ControlTemplate CreateCheckAddGroupSplitterTemplate()
    {
        var template = new ControlTemplate(typeof(GridSplitter));
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        root.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);

        var visibleRail = new FrameworkElementFactory(typeof(Border))
        {
            Name = "SplitterRail",
        };
        visibleRail.SetValue(FrameworkElement.WidthProperty, 1.0);
        visibleRail.SetValue(Border.BackgroundProperty, CategoryCheckAddToolbarDividerBrush);
        visibleRail.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        visibleRail.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        root.AppendChild(visibleRail);

        template.VisualTree = root;

        var hoverTrigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true,
        };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, BasicFunctionSectionAccentBrush, "SplitterRail"));
        hoverTrigger.Setters.Add(new Setter(FrameworkElement.WidthProperty, 2.0, "SplitterRail"));
        template.Triggers.Add(hoverTrigger);

        var dragTrigger = new Trigger
        {
            Property = Thumb.IsDraggingProperty,
            Value = true,
        };
        dragTrigger.Setters.Add(new Setter(Border.BackgroundProperty, BasicFunctionSectionAccentBrush, "SplitterRail"));
        dragTrigger.Setters.Add(new Setter(FrameworkElement.WidthProperty, 2.0, "SplitterRail"));
        template.Triggers.Add(dragTrigger);

        return template;
    }

    /// <summary>
    /// Gives the footer's left inset before any layout pass: 8 alone, or, beside a group column,
    /// its initial width plus the 10-wide splitter plus 8. Once the group list is laid out, its
    /// SizeChanged handler replaces this with the measured width plus 20.
    /// </summary>
    private static double ResolveCheckAddFooterLeadingInset(bool useGroupSplit)
    {
        const double anchorBottomMargin = 8;
        if (!useGroupSplit)
        {
            return anchorBottomMargin;
        }

        return CheckAddPanelGroupColumnWidth + 10 + anchorBottomMargin;
    }

    /// <summary>
    /// 解析 category_check_add 看板的选项数据：跳过 toolbar 子节点，展开各分组节点下的子项；
    /// 存在多个分组或具名分组时插入分组标题行。
    /// </summary>
    private static IReadOnlyList<CategoryCheckAddItemDefinition> ResolveCheckAddItems(UiComponentDefinition component)
    {
        // Headers come out as header rows; every other flattened node becomes a selectable item
        // with an id, a display label and a search index built from its label and metadata texts.
        var result = new List<CategoryCheckAddItemDefinition>();

        // A child counts as a group if it is not a toolbar and has child nodes, catalog rows or
        // answers, or a non-blank label or text.
        static bool IsCheckAddGroupNode(UiComponentDefinition? child)
        {
            return child is not null
                   && !string.Equals(child.Type, "toolbar", StringComparison.OrdinalIgnoreCase)
                   && (
                       child.Children.Count > 0
                       || child.CatalogData.Rows.Count > 0
                       || child.CatalogData.Answers.Count > 0
                       || !string.IsNullOrWhiteSpace(child.Label)
                       || !string.IsNullOrWhiteSpace(child.Text)
                   );
        }

        // A blank label counts as an all-items label. Otherwise spaces are removed and the
        // full-width slash becomes an ASCII slash before the label is compared, ignoring case,
        // with a fixed set of all-items labels.
        static bool IsAllItemsGroupLabel(string? label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return true;
            }

            var normalized = label.Replace(" ", string.Empty).Replace("／", "/");
            return normalized.Equals("全部", StringComparison.OrdinalIgnoreCase)
                   || normalized.Equals("全部洗码时段", StringComparison.OrdinalIgnoreCase)
                   || normalized.Equals("全部时段", StringComparison.OrdinalIgnoreCase)
                   || normalized.Equals("全部洗码时段/单吸", StringComparison.OrdinalIgnoreCase);
        }

        // Null children and toolbar children are dropped here, so toolbars never become group
        // headers or items.
        var children = (component?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child is not null
                            && !string.Equals(child.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var itemNodes = children
            .Where(IsCheckAddGroupNode)
            .ToList();
        // Headers appear when there is more than one group, or when a single group has a real
        // name. For example, one group with a blank label gets no header, while two groups get one
        // header each.
        var showGroupHeaders = itemNodes.Count > 1
                               || itemNodes.Any(group => !IsAllItemsGroupLabel(FirstNonEmpty(group?.Label, group?.Text, group?.Id)));
        foreach (var itemNode in FlattenCheckAddItemDefinitions(children, showGroupHeaders))
        {
            if (IsCheckAddGroupHeaderNode(itemNode))
            {
                result.Add(CategoryCheckAddItemDefinition.CreateGroupHeader(
                    FirstNonEmpty(itemNode?.Label, itemNode?.Text, itemNode?.Id),
                    itemNode));
                continue;
            }

            // The fallback id and label use the current result count, which also counts header
            // rows. For example, a header row followed by an item with no id gives the id
            // CheckAddItem_1 and the fallback label number 2.
            var id = string.IsNullOrWhiteSpace(itemNode?.Id)
                ? $"CheckAddItem_{result.Count}"
                : itemNode!.Id;
            var label = FirstNonEmpty(itemNode?.Label, itemNode?.Text, itemNode?.Id, $"项目 {result.Count + 1}");
            var metadata = ResolveCategoryCheckAddItemMetadataText(itemNode);
            var qualityGateText = ResolveCategoryCheckAddItemQualityText(itemNode);
            var secondaryMetadata = ResolveCategoryCheckAddItemSecondaryMetadataText(itemNode);
            // The search index covers the label and all three metadata texts, so a search can also
            // match on metadata that is not part of the label.
            result.Add(new CategoryCheckAddItemDefinition(
                id,
                label,
                BuildCategoryCheckAddSearchIndex(label, metadata, qualityGateText, secondaryMetadata, itemNode),
                itemNode));
        }

        return result;
    }
}
