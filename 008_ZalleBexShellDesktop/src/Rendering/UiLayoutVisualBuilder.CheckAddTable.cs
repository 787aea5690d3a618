/*
 * Builds a two-pane selection view from a component definition: a category list on the left and a
 * sortable item table on the right, with an optional top toolbar and footer toolbar. The toolbars
 * are built first through the shared builder with child options that carry a reference-keyed map
 * of built elements. The method then looks up the search bar, action buttons, select-all control,
 * count text and page-size control in that map by their definition's type and restyles them. The
 * view's state lives in local variables captured by the event lambdas: selected category, search
 * text, sort column and direction, suppression flags and the debounce timer. The table grid goes
 * into the right card, the category list into the left card, and a splitter joins them; the left
 * width comes from layout data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Controls;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfPanel = System.Windows.Controls.Panel;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfControl = System.Windows.Controls.Control;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfFontStyleConverter = System.Windows.FontStyleConverter;
using WpfFontWeightConverter = System.Windows.FontWeightConverter;
using WpfFontWeights = System.Windows.FontWeights;
using WpfGrid = System.Windows.Controls.Grid;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfKeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using WpfKeys = System.Windows.Input.Key;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;
using WpfMouse = System.Windows.Input.Mouse;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfObject = System.Object;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfPlacementMode = System.Windows.Controls.Primitives.PlacementMode;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfSize = System.Windows.Size;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfStatusBar = System.Windows.Controls.Primitives.StatusBar;
using WpfSystemFonts = System.Windows.SystemFonts;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfThickness = System.Windows.Thickness;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfTreeView = System.Windows.Controls.TreeView;
using WpfUIElement = System.Windows.UIElement;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfCornerRadius = System.Windows.CornerRadius;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace ZalleBex.Shell.Desktop.Rendering;
internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Does nothing until the list box is loaded, because before that its template's ScrollViewer
    /// may not exist yet to be found among its descendants.
    /// </summary>
    private static void ResetListBoxScrollToTop(ListBox listBox)
    {
        if (listBox is null ||
            !listBox.IsLoaded)
        {
            return;
        }

        // Any InvalidOperationException from walking the visual tree or scrolling is swallowed, so
        // the reset never fails its caller and is done only when possible.
        try
        {
            System.Windows.Controls.ScrollViewer? scrollViewer = FindDescendant<System.Windows.Controls.ScrollViewer>(listBox);
            if (scrollViewer is null)
            {
                return;
            }

            // ScrollToHome moves to the top-left corner; the vertical offset is then also set to 0
            // explicitly.
            scrollViewer.ScrollToHome();
            scrollViewer.ScrollToVerticalOffset(0);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Sets Text by reflection on the runtime type instead of through a typed property. A null
    /// search bar, or one without a public writable Text property, is left as it is. A null text is
    /// written as an empty string.
    /// </summary>
    private static void SetSearchBarText(SearchBar searchBar, string text)
    {
        System.Reflection.PropertyInfo? textProperty = searchBar?.GetType().GetProperty("Text");
        if (textProperty is not null &&
            textProperty.CanWrite)
        {
            textProperty.SetValue(searchBar, text ?? string.Empty);
        }
    }

    /// <summary>
    /// A blank template falls back to a built-in text with the count inserted. Otherwise a template
    /// containing {count} has it replaced, and one without it gets the count appended after a
    /// space. For example, "{count} chosen" with 3 gives "3 chosen", and "Selected" with 3 gives
    /// "Selected 3".
    /// </summary>
    private static string FormatCountText(string template, int count)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return "已选 " + count + " 项";
        }

        return template.IndexOf("{count}", StringComparison.OrdinalIgnoreCase) >= 0
            ? template.Replace("{count}", count.ToString(), StringComparison.OrdinalIgnoreCase)
            : template + " " + count;
    }

    /// <summary>
    /// Falls back to a fixed placeholder when there is no selected item or its DisplayText is
    /// blank.
    /// </summary>
    private static string FormatSingleSelectionText(CategoryCheckAddItemDefinition? selectedItem)
    {
        return "当前选中：" + FirstNonEmpty(selectedItem?.DisplayText, "未选择");
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or an empty string when none
    /// is, including for a null array. For example, FirstNonEmpty(null, " ", "a") returns "a". The
    /// build method uses it for every default text.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the outer split grid. Everything that changes while the view is in use is kept in
    /// locals of this method and shared only through the lambdas wired below, so each call yields
    /// an independent view with its own state.
    /// </summary>
    private FrameworkElement BuildCategoryCheckAddTableSplit(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)

    {

        // Null options count as not filling. This flag picks Stretch or Top alignment and star or
        // Auto rows for every grid built below.
        bool fillAvailableHeight = options?.FillAvailableHeight == true;
        // After AddCheckAddAllCategory, the first entry of this list becomes the initially
        // selected category, both as selectedCategoryId and as index 0 of the category list.
        List<CategoryCheckAddCategoryDefinition> categories =
            AddCheckAddAllCategory(ResolveCategoryCheckAddCategories(component), component).ToList();
        bool singleSelection = IsCategoryCheckAddSingleSelection(component);
        // Single-selection mode forces a limit of one. Otherwise the limit comes from the
        // component and may be null.
        int? maxSelection = singleSelection ? 1 : ResolveCategoryCheckAddMaxSelection(component);
        IReadOnlyList<CategoryCheckAddItemDefinition> uniqueSelectableItems =
            ResolveUniqueSelectableCheckAddItems(categories);
        // With no categories the selected id starts as an empty string.
        string selectedCategoryId = categories.FirstOrDefault()?.Id ?? string.Empty;
        string searchQuery = string.Empty;
        string sortColumn = string.Empty;
        bool sortAscending = true;
        // Keyed by reference, so each definition object maps to the element built for it even if
        // two definitions compare equal by value. The lookups below read controls from this map
        // after the toolbars are built with childOptions.
        Dictionary<UiComponentDefinition, FrameworkElement> builtElements = new(ReferenceEqualityComparer.Instance);
        UiLayoutVisualBuilderOptions childOptions = CreateCategoryCheckAddChildOptions(options, builtElements);
        UiComponentDefinition? topToolbarDefinition = ResolveCategoryCheckAddTopToolbar(component);
        UiComponentDefinition? footerToolbarDefinition = ResolveCategoryCheckAddFooterToolbar(component);
        // The toolbars are built here, before any ResolveBuiltElement lookup that reads
        // builtElements. Either one is null when its definition is absent.
        FrameworkElement? topToolbar = topToolbarDefinition is null ? null : BuildInner(topToolbarDefinition, childOptions);
        FrameworkElement? footerToolbar = footerToolbarDefinition is null
            ? null
            : BuildCategoryCheckAddFooterToolbar(footerToolbarDefinition, childOptions, 8, null);

        // After the chrome is applied, the alignment is set to Stretch and the margin to zero so
        // the toolbar spans the full width of the table column.
        if (topToolbar is not null)
        {
            ApplyCategoryCheckAddTopToolbarChrome(topToolbar);
            topToolbar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            topToolbar.Margin = new System.Windows.Thickness(0);
        }

        if (footerToolbar is not null)
        {
            ApplyCategoryCheckAddFooterToolbarChrome(footerToolbar);
            footerToolbar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            footerToolbar.Margin = new System.Windows.Thickness(0);
        }

        // Only the first child whose type is "search", compared case-insensitively, is used. A
        // missing toolbar yields an empty list and so no search bar.
        UiComponentDefinition? topSearchDefinition = (topToolbarDefinition?.Children ?? new List<UiComponentDefinition>())
            .FirstOrDefault(child => string.Equals(child?.Type, "search", StringComparison.OrdinalIgnoreCase));
        SearchBar? topSearchBar = ResolveBuiltElement<SearchBar>(builtElements, topSearchDefinition);
        if (topSearchBar is not null)
        {
            // A NaN width is Auto in WPF. With MinWidth 0 and Stretch, the search bar takes
            // whatever width its container gives it.
            topSearchBar.Width = double.NaN;
            topSearchBar.MinWidth = 0;
            topSearchBar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            topSearchBar.MinHeight = 42;
            topSearchBar.FontSize = CatalogOptionDrawerColumnGap;
            topSearchBar.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        }

        // Every "button" child of the top toolbar gets the same chrome, and definitions without a
        // built Button are skipped. Math.Max keeps a larger existing minimum: 120 stays 120, while
        // 60 becomes 92.
        foreach (Button action in (topToolbarDefinition?.Children ?? new List<UiComponentDefinition>())
                     .Where(child => string.Equals(child?.Type, "button", StringComparison.OrdinalIgnoreCase))
                     .ToList()
                     .Select(child => ResolveBuiltElement<Button>(builtElements, child))
                     .Where(button => button is not null))
        {
            ApplyCategoryCheckAddActionButtonChrome(action!, null);
            action!.MinWidth = Math.Max(action.MinWidth, 92);
            action.Height = 40;
            action.Padding = new System.Windows.Thickness(
                CatalogTableColumnGap,
                0,
                CatalogTableColumnGap,
                0);
            action.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        }

        // In the footer, the first checkbox or toggle child is the select-all control, the first
        // "text" child is the count and the first "number" child is the page size. Further
        // children of the same type are ignored.
        UiComponentDefinition? selectAllDefinition = (footerToolbarDefinition?.Children ?? new List<UiComponentDefinition>()).FirstOrDefault(
            child => string.Equals(child?.Type, "checkbox", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(child?.Type, "toggle", StringComparison.OrdinalIgnoreCase));
        UiComponentDefinition? countTextDefinition = (footerToolbarDefinition?.Children ?? new List<UiComponentDefinition>()).FirstOrDefault(
            child => string.Equals(child?.Type, "text", StringComparison.OrdinalIgnoreCase));
        UiComponentDefinition? pageSizeDefinition = (footerToolbarDefinition?.Children ?? new List<UiComponentDefinition>()).FirstOrDefault(
            child => string.Equals(child?.Type, "number", StringComparison.OrdinalIgnoreCase));
        FrameworkElement? selectAllControl = ResolveBuiltElement<FrameworkElement>(builtElements, selectAllDefinition);
        TextBlock? countTextBlock = ResolveBuiltElement<TextBlock>(builtElements, countTextDefinition);
        NumericUpDown? pageSizeControl = ResolveBuiltElement<NumericUpDown>(builtElements, pageSizeDefinition);
        // When the text definition is missing or blank, the template falls back to a default that
        // contains {count}.
        string countTextTemplate = FirstNonEmpty(countTextDefinition?.Text, "已选 {count} 项");
        // Footer buttons pass their own definition into the chrome, while top toolbar buttons pass
        // null. They keep any minimum width above 74.
        foreach ((UiComponentDefinition definition, Button? button) in (footerToolbarDefinition?.Children ?? new List<UiComponentDefinition>())
                     .Where(child => string.Equals(child?.Type, "button", StringComparison.OrdinalIgnoreCase))
                     .Select(child => (Definition: child, Button: ResolveBuiltElement<Button>(builtElements, child)))
                     .Where(item => item.Button is not null))
        {
            ApplyCategoryCheckAddActionButtonChrome(button!, definition);
            button!.MinWidth = Math.Max(button.MinWidth, 74);
            button.Height = BuildingGridTileMaximumHeight;
            button.Padding = new System.Windows.Thickness(12, 0, 12, 0);
            button.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        }

        if (countTextBlock is not null)
        {
            countTextBlock.FontSize = CatalogOptionDrawerColumnGap;
            countTextBlock.Foreground = CategoryCheckAddFooterCountBrush;
            countTextBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        }

        if (selectAllControl is not null)
        {
            selectAllControl.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // With no focus visual and Focusable false, clicking select-all does not take keyboard
            // focus away from the table or search bar.
            selectAllControl.SetValue(FrameworkElement.FocusVisualStyleProperty, null);
            selectAllControl.SetValue(System.Windows.Controls.Control.FocusableProperty, false);
            // The control is hidden in single-selection mode, where at most one item may be
            // chosen, but its event handlers are still attached below.
            if (singleSelection)
            {
                selectAllControl.Visibility = Visibility.Collapsed;
            }

            if (selectAllControl is System.Windows.Controls.CheckBox selectAllCheckBox)
            {
                selectAllCheckBox.FontSize = CatalogOptionDrawerColumnGap;
                selectAllCheckBox.FontWeight = System.Windows.FontWeights.SemiBold;
            }
        }
        if (pageSizeControl is not null)
        {
            pageSizeControl.Height = BuildingGridTileMaximumHeight;
            // The nearest StackPanel above the page-size control is treated as its label row, and
            // the first TextBlock in that panel is styled as the label. If either is not found,
            // only the control's height is set.
            StackPanel? pageSizePanel = FindVisualAncestor<StackPanel>(pageSizeControl);
            if (pageSizePanel is not null)
            {
                pageSizePanel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                TextBlock? pageSizeLabel = pageSizePanel.Children.OfType<TextBlock>().FirstOrDefault();
                if (pageSizeLabel is not null)
                {
                    pageSizeLabel.FontSize = 15;
                    pageSizeLabel.FontWeight = System.Windows.FontWeights.SemiBold;
                    pageSizeLabel.Margin = new System.Windows.Thickness(0, 0, 10, 0);
                }
            }
        }

        // Null options mean no interaction. The same flag is passed to the item list, row
        // template, header and splitter.
        ListBox categoryList = CreateCategoryCheckAddCategoryList(options?.AllowInteraction == true);
        List<CategoryCheckAddCategoryListItem> categoryItems = categories
            .Select(category => new CategoryCheckAddCategoryListItem(
                category.Id,
                category.Label,
                category.Definition))
            .ToList();
        categoryList.ItemsSource = categoryItems;
        // Index 0 matches selectedCategoryId, and -1 is used when there are no categories. The
        // SelectionChanged handler is attached only further down, so this initial selection does
        // not run HandleCategoryChanged.
        categoryList.SelectedIndex = categoryItems.Count == 0 ? -1 : 0;
        // These locals are the mutable state shared by the handler lambdas below. Each call to
        // this method gets its own set, which lasts as long as those closures do.
        List<CategoryCheckAddItemDefinition> currentFilteredItems = new();
        bool suppressSelectAllChange = false;
        bool suppressItemCheckedChange = false;
        bool suppressSearchRefresh = false;
        bool suppressCategorySelectionChanged = false;
        string pendingSearchQuery = string.Empty;
        DispatcherTimer? searchDebounceTimer = null;
        UiCatalogSelectionController? selectionController = null;
        // Column visibility is worked out once from the categories and the component. The same
        // object is stored in itemList.Tag and passed to the header, so rows and header share one
        // column layout.
        CategoryCheckAddTableColumnState tableColumns = new(
            ShouldShowCategoryCheckAddTableQuality(categories),
            ShouldShowCategoryCheckAddTableSecondaryMetadata(categories),
            ShouldShowCategoryCheckAddTableMetadata(categories),
            IsDescriptionMetadataKind(component));
        ListBox itemList = CreateCategoryCheckAddItemList(options?.AllowInteraction == true);
        itemList.ItemContainerStyle = CreateCategoryCheckAddTableItemContainerStyle();
        itemList.Tag = tableColumns;
        itemList.Margin = new System.Windows.Thickness(0);
        itemList.VerticalAlignment = fillAvailableHeight
            ? WpfVerticalAlignment.Stretch
            : WpfVerticalAlignment.Top;
        // Each row check box reports changes to HandleTableRowCheckChanged; the second event
        // argument is ignored.
        itemList.ItemTemplate = BuildCategoryCheckAddTableItemTemplate(
            options?.AllowInteraction == true,
            singleSelection,
            (checkBox, _) => HandleTableRowCheckChanged(checkBox));
        // The mouse-down preview handler is attached only when interaction is allowed, while
        // SelectionChanged below is always wired.
        if (options?.AllowInteraction == true)
        {
            itemList.PreviewMouseLeftButtonDown += HandleTableRowMouseLeftButtonDown;
        }

        bool suppressItemSelectionChanged = false;
        itemList.SelectionChanged += (sender, eventArgs) => HandleTableRowSelectionChanged(eventArgs);
        // The empty hint uses the component's empty-table message and starts collapsed. It shares
        // a grid cell with the item list.
        FrameworkElement itemEmptyHint = BuildEmptyHint(ResolveCategoryCheckAddTableEmptyMessage(component));
        itemEmptyHint.Visibility = Visibility.Collapsed;
        // This is filled through the header builder's out parameter and must not be called before
        // that builder returns.
        Action<string, bool>? refreshSortIndicators = null;

        categoryList.SelectionChanged += (_, _) => HandleCategoryChanged();
        if (topSearchBar is not null)
        {
            // Cleanup of the debounce timer is tied to the search bar's Unloaded event.
            // SearchStarted bypasses the debounce and applies the query at once, with a null Info
            // treated as empty.
            topSearchBar.Unloaded += (_, _) => DisposeSearchDebounceTimer();
            topSearchBar.SearchStarted += (_, eventArgs) =>
                ApplySearchImmediately(eventArgs?.Info ?? string.Empty);
        }

        // CheckBox derives from ToggleButton, so check boxes take the first branch and any other
        // toggle button takes the second. Other element types get no select-all handlers.
        if (selectAllControl is System.Windows.Controls.CheckBox checkBox)
        {
            checkBox.Checked += (_, _) => HandleSelectAllChanged(true);
            checkBox.Unchecked += (_, _) => HandleSelectAllChanged(false);
        }
        else if (selectAllControl is System.Windows.Controls.Primitives.ToggleButton toggleButton)
        {
            toggleButton.Checked += (_, _) => HandleSelectAllChanged(true);
            toggleButton.Unchecked += (_, _) => HandleSelectAllChanged(false);
        }

        // The controller receives two callbacks: one that reads the aggregate selected ids and one
        // that refreshes the count text and select-all state. It is then handed to the caller
        // together with the component.
        selectionController = new UiCatalogSelectionController(
            () => ResolveAggregateSelectedItemIds(),
            () => UpdateSelectionCountAndSelectAll());
        options?.OnCatalogSelectionControllerBuilt?.Invoke(component, selectionController);

        // The item list and the empty hint are both added to the same single cell, so the hint
        // overlays the list area.
        WpfGrid listStack = new()
        {
            HorizontalAlignment = WpfHorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight
                ? WpfVerticalAlignment.Stretch
                : WpfVerticalAlignment.Top
        };
        listStack.Children.Add(itemList);
        listStack.Children.Add(itemEmptyHint);

        // Besides the three metadata header labels, the column state and the mode flags, the
        // header gets one clear-sort callback and three sort callbacks. Each sort callback passes
        // a column name followed by four further key strings exactly as given.
        FrameworkElement itemHeader = CreateCategoryCheckAddTableHeader(
            ResolveCategoryCheckAddTablePrimaryMetadataHeader(component),
            ResolveCategoryCheckAddTableSecondaryMetadataHeader(component),
            ResolveCategoryCheckAddTableMetadataHeader(component),
            tableColumns,
            singleSelection,
            options?.AllowInteraction == true,
            () => ClearAllSort(toggleSelection: true),
            () => ToggleSortByColumn("name", "product_name", "publicIdentifier", "RequestName", "name"),
            () => ToggleSortByColumn(
                "quality",
                "table_quality",
                "sortKey",
                "quality",
                "metadataQuality"),
            () => ToggleSortByColumn(
                "metadataPrimary",
                "table_metadata_primary",
                "metadataPrimaryValue",
                "challenge",
                "publicationFileMetadata.interpretationNodes[0].value"),
            out refreshSortIndicators);
        // The automation id is the normalized component id, or "catalog_add_table" when the id is
        // blank, followed by "_Header".
        AutomationProperties.SetAutomationId(
            itemHeader,
            NormalizeAutomationId(FirstNonEmpty(component?.Id, "catalog_add_table")) + "_Header");
        // The indicators first show the initial state: no sort column and ascending.
        refreshSortIndicators(sortColumn, sortAscending);
        // This runs after the header, sort callback and all handlers are in place.
        InitializeCategoryListToCurrentCategory();

        WpfGrid leftContent = CreateCategoryCheckAddLeftContent(component, categoryList, fillAvailableHeight);
        WpfGrid tableSplit = new()
        {
            HorizontalAlignment = WpfHorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight
                ? WpfVerticalAlignment.Stretch
                : WpfVerticalAlignment.Top
        };
        // There are four rows: toolbar, header, list and footer. A missing toolbar or footer gets
        // a zero-height row rather than no row, so the header always stays in row 1 and the list
        // in row 2. Only the list row stretches when filling height.
        tableSplit.RowDefinitions.Add(new WpfRowDefinition { Height = topToolbar is null ? new System.Windows.GridLength(0) : System.Windows.GridLength.Auto });
        tableSplit.RowDefinitions.Add(new WpfRowDefinition { Height = System.Windows.GridLength.Auto });
        tableSplit.RowDefinitions.Add(new WpfRowDefinition { Height = fillAvailableHeight ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : System.Windows.GridLength.Auto });
        tableSplit.RowDefinitions.Add(new WpfRowDefinition { Height = footerToolbar is null ? new System.Windows.GridLength(0) : System.Windows.GridLength.Auto });
        if (topToolbar is not null)
        {
            tableSplit.Children.Add(topToolbar);
        }
        WpfGrid.SetRow(itemHeader, 1);
        tableSplit.Children.Add(itemHeader);
        WpfGrid.SetRow(listStack, 2);
        tableSplit.Children.Add(listStack);
        if (footerToolbar is not null)
        {
            WpfGrid.SetRow(footerToolbar, 3);
            tableSplit.Children.Add(footerToolbar);
        }

        // The split is assembled last, and OnElementBuilt receives it before it is returned.
        WpfGrid split = CreateCategoryCheckAddResizableSplit(component, leftContent, tableSplit, fillAvailableHeight, options?.AllowInteraction == true);

        options?.OnElementBuilt?.Invoke(component, split);
        return split;

        // Shows the selected category's rows that match the query, in the current sort order.
        // The header's primary metadata column sorts the rows by their metadata values.
        void RefreshTableItems()
        {
            CategoryCheckAddCategoryDefinition? category = categories.FirstOrDefault(candidate => string.Equals(candidate.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                ?? categories.FirstOrDefault();
            string rowSortColumn = string.Equals(sortColumn, "metadataPrimary", StringComparison.OrdinalIgnoreCase) ? "metadata" : sortColumn;
            ResetListBoxScrollToTop(itemList);
            currentFilteredItems = ApplyCategoryCheckAddTableSort(
                FilterCategoryCheckAddItems(category?.Items, searchQuery, string.IsNullOrWhiteSpace(sortColumn)),
                rowSortColumn,
                sortAscending);
            itemList.ItemsSource = currentFilteredItems;
            itemList.Visibility = currentFilteredItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            itemEmptyHint.Visibility = currentFilteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSelectionCountAndSelectAll();
        }

        // Applies one user choice: single selection replaces the choice, and a full selection
        // refuses one more item with a warning and puts the check mark back.
        void SelectTableItem(CategoryCheckAddItemDefinition item, bool selected)
        {
            if (selectionController is null || item is null || !item.IsSelectable)
            {
                return;
            }

            if (selected && singleSelection)
            {
                selectionController.SelectSingleInternal(item.Id);
                selectionController.Refresh();
                return;
            }

            if (selected && maxSelection.HasValue && !selectionController.IsSelected(item.Id)
                && selectionController.CurrentValues.Count >= maxSelection.Value)
            {
                options?.OnWarningNotificationRequested?.Invoke($"最多选择 {maxSelection.Value} 项。");
                selectionController.Refresh();
                return;
            }

            selectionController.Toggle(item.Id, selected);
        }

        void HandleTableRowCheckChanged(object sender)
        {
            if (!suppressItemCheckedChange && sender is System.Windows.Controls.CheckBox { DataContext: CategoryCheckAddItemDefinition item } rowCheckBox)
            {
                SelectTableItem(item, rowCheckBox.IsChecked == true);
            }
        }

        // A click on a row outside its check box ticks or unticks it; in single selection it
        // selects the row.
        void HandleTableRowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source
                || FindVisualAncestor<System.Windows.Controls.CheckBox>(source) is not null
                || FindVisualAncestor<System.Windows.Controls.ListBoxItem>(source)?.DataContext is not CategoryCheckAddItemDefinition item
                || !item.IsSelectable)
            {
                return;
            }

            SelectTableItem(item, singleSelection || !item.IsSelected);
            e.Handled = true;
        }

        // The list's own row highlight is dropped; the check marks carry the selection.
        void HandleTableRowSelectionChanged(SelectionChangedEventArgs e)
        {
            if (suppressItemSelectionChanged || itemList.SelectedItem is null)
            {
                return;
            }

            suppressItemSelectionChanged = true;
            itemList.SelectedItem = null;
            suppressItemSelectionChanged = false;
        }

        void HandleCategoryChanged()
        {
            if (suppressCategorySelectionChanged || categoryList.SelectedItem is not CategoryCheckAddCategoryListItem category)
            {
                return;
            }

            selectedCategoryId = category.Id;
            RefreshTableItems();
        }

        void DisposeSearchDebounceTimer()
        {
            searchDebounceTimer?.Stop();
            searchDebounceTimer = null;
            pendingSearchQuery = string.Empty;
        }

        void ApplySearchImmediately(string query)
        {
            DisposeSearchDebounceTimer();
            searchQuery = NormalizeSearchText(query);
            RefreshTableItems();
        }

        // Ticks or unticks the visible rows; ticking stops at the selection limit.
        void HandleSelectAllChanged(bool selected)
        {
            if (suppressSelectAllChange || selectionController is null || singleSelection)
            {
                return;
            }

            foreach (CategoryCheckAddItemDefinition item in currentFilteredItems.Where(item => item.IsSelectable && selectionController.IsSelected(item.Id) != selected))
            {
                if (selected && maxSelection.HasValue && selectionController.CurrentValues.Count >= maxSelection.Value)
                {
                    options?.OnWarningNotificationRequested?.Invoke($"最多选择 {maxSelection.Value} 项。");
                    break;
                }

                selectionController.ToggleInternal(item.Id);
            }

            selectionController.Refresh();
        }

        IReadOnlyList<string> ResolveAggregateSelectedItemIds()
        {
            return selectionController?.CurrentValues.ToList() ?? new List<string>();
        }

        // Copies the controller's selection onto the rows of every category, then updates the
        // count text and the select-all state of the visible rows.
        void UpdateSelectionCountAndSelectAll()
        {
            suppressItemCheckedChange = true;
            try
            {
                foreach (CategoryCheckAddItemDefinition item in categories.SelectMany(category => category.Items))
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
                    ? FormatSingleSelectionText(uniqueSelectableItems.FirstOrDefault(item => item.IsSelected))
                    : FormatCountText(countTextTemplate, selectionController?.CurrentValues.Count ?? 0);
            }

            SyncSelectAllControl(selectAllControl, currentFilteredItems, ref suppressSelectAllChange);
        }

        // The leading header cell: back to catalog order, and with toggleSelection the visible
        // rows flip between all ticked and none.
        void ClearAllSort(bool toggleSelection)
        {
            sortColumn = string.Empty;
            sortAscending = true;
            refreshSortIndicators?.Invoke(sortColumn, sortAscending);
            RefreshTableItems();
            if (toggleSelection)
            {
                HandleSelectAllChanged(ResolveSelectAllState(currentFilteredItems.Where(item => item.IsSelectable).ToList()) != true);
            }
        }

        // Clicking the sorted column flips the direction; another column sorts ascending. The
        // further keys name the same column in the catalog's source data and do not change the
        // order. Hidden columns are not sortable.
        void ToggleSortByColumn(string column, params string[] sourceKeys)
        {
            if ((string.Equals(column, "quality", StringComparison.OrdinalIgnoreCase) && !tableColumns.ShowQualityColumn)
                || (string.Equals(column, "metadataPrimary", StringComparison.OrdinalIgnoreCase) && !tableColumns.ShowMetadataColumn))
            {
                return;
            }

            if (string.Equals(sortColumn, column, StringComparison.OrdinalIgnoreCase))
            {
                sortAscending = !sortAscending;
            }
            else
            {
                sortColumn = column ?? string.Empty;
                sortAscending = true;
            }

            refreshSortIndicators?.Invoke(sortColumn, sortAscending);
            RefreshTableItems();
        }

        void InitializeCategoryListToCurrentCategory()
        {
            suppressCategorySelectionChanged = true;
            categoryList.SelectedIndex = categoryItems.FindIndex(item => string.Equals(item.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase));
            suppressCategorySelectionChanged = false;
            RefreshTableItems();
        }
    }
    /// <summary>
    /// Stacks a centered heading, a 1-pixel divider and the category list in three rows. Only the
    /// list row stretches, and only when filling the available height.
    /// </summary>
    private static WpfGrid CreateCategoryCheckAddLeftContent(UiComponentDefinition component, ListBox categoryList, bool fillAvailableHeight)
    {
        WpfGrid panel = new()
        {
            HorizontalAlignment = WpfHorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight
                ? WpfVerticalAlignment.Stretch
                : WpfVerticalAlignment.Top
        };
        panel.RowDefinitions.Add(new WpfRowDefinition { Height = System.Windows.GridLength.Auto });
        panel.RowDefinitions.Add(new WpfRowDefinition { Height = System.Windows.GridLength.Auto });
        panel.RowDefinitions.Add(new WpfRowDefinition { Height = fillAvailableHeight ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : System.Windows.GridLength.Auto });

        TextBlock label = new()
        {
            Text = "分类",
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = LabelBrush,
            HorizontalAlignment = WpfHorizontalAlignment.Stretch,
            TextAlignment = WpfTextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(label);

        Border divider = new()
        {
            Height = 1,
            Background = CategoryCheckAddToolbarDividerBrush,
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        };
        WpfGrid.SetRow(divider, 1);
        panel.Children.Add(divider);

        WpfGrid.SetRow(categoryList, 2);
        panel.Children.Add(categoryList);
        return panel;
    }

    /// <summary>
    /// Builds three columns: the category pane with its width from layout data and a minimum of
    /// 160, a 12-pixel column for the splitter, and a star-sized table column with a minimum of
    /// 320. The splitter is created with the same width as its column.
    /// </summary>
    private static WpfGrid CreateCategoryCheckAddResizableSplit(
        UiComponentDefinition component,
        FrameworkElement leftContent,
        FrameworkElement rightContent,
        bool fillAvailableHeight,
        bool allowInteraction)
    {
        WpfGrid split = new()
        {
            HorizontalAlignment = WpfHorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight
                ? WpfVerticalAlignment.Stretch
                : WpfVerticalAlignment.Top
        };
        split.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(ResolveCategoryCheckAddCategoryPanelWidth(component)),
            MinWidth = 160
        });
        split.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(12)
        });
        split.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
            MinWidth = 320
        });
        Border leftCard = CreateCategoryCheckAddCard(leftContent, fillAvailableHeight);
        WpfGrid.SetColumn(leftCard, 0);
        split.Children.Add(leftCard);
        GridSplitter splitter = CreateModernVerticalGridSplitter(12, allowInteraction);
        WpfGrid.SetColumn(splitter, 1);
        split.Children.Add(splitter);
        Border rightCard = CreateCategoryCheckAddCard(rightContent, fillAvailableHeight);
        WpfGrid.SetColumn(rightCard, 2);
        split.Children.Add(rightCard);
        return split;
    }

    /// <summary>
    /// Missing data, a non-number such as the string "300", NaN or infinity all give 260. A valid
    /// number is clamped by Math.Max(160, Math.Min(limit, width)), so 100 becomes 160 and the upper
    /// bound is the shared width constant. This matches the column's own MinWidth of 160.
    /// </summary>
    private static double ResolveCategoryCheckAddCategoryPanelWidth(UiComponentDefinition component)
    {
        if (component?.AdditionalData is null ||
            !component.AdditionalData.TryGetValue("categoryPanelWidth", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out double width) ||
            double.IsNaN(width) ||
            double.IsInfinity(width))
        {
            return 260;
        }

        return Math.Max(
            160,
            Math.Min(
                CategoryCheckAddTableDescriptionMetadataPreferredMinimumWidth,
                width));
    }
}
