/*
 * Builds the WPF visuals, in code, for two catalog views: an option drawer list and a catalog
 * table. For the drawer, it cleans up an item's level options, picks a default level from them,
 * and creates a virtualized two-column ListView whose item style, row template and cell templates
 * all come from factory methods here. For the table, it assembles a category list, a search bar, a
 * sortable header, a row list with an empty hint and a selected-ID strip, then lays them out in a
 * two-column grid. The table's event handlers share mutable locals (category, query, selected row)
 * through closures and call RefreshCatalogTable after each change.
 */
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Search;
using ContentControl = System.Windows.Controls.ContentControl;
using DockPanel = System.Windows.Controls.DockPanel;
using Border = System.Windows.Controls.Border;
using ListBox = System.Windows.Controls.ListBox;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;
using Selector = System.Windows.Controls.Primitives.Selector;
using IOPath = System.IO.Path;
using WpfBrushes = System.Windows.Media.Brushes;

namespace ZalleBex.Shell.Desktop.Rendering;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Returns the item's usable levels: null entries and values of zero or below are dropped,
    /// duplicates keep only their first occurrence, and the rest are sorted ascending. Example:
    /// values 3 ("A"), 0, 2, 3 ("B") give 2, then 3 labelled "A".
    /// </summary>
    private static IEnumerable<CatalogOptionDrawerLevelOption> ResolveCatalogOptionDrawerLevelOptions(CatalogOptionDrawerItem item)
    {
        var options = (item?.LevelOptions ?? Array.Empty<CatalogOptionDrawerLevelOption>())
            .Where(option => option is not null && option.Value > 0)
            .GroupBy(option => option.Value)
            .Select(group => group.First())
            .OrderBy(option => option.Value)
            .ToList();
        // When no usable level remains, or the item itself is null, this falls back to levels 1 to
        // 3 labelled LV1 to LV3. That fallback is a deferred Select, so each enumeration creates
        // new option objects; comparing them by reference across enumerations will not match.
        return options.Count > 0 ? options : Enumerable.Range(1, 3).Select(level => new CatalogOptionDrawerLevelOption { Value = level, Label = $"LV{level}" });
    }

    /// <summary>
    /// Keeps the item's DefaultLevel only if some option has exactly that value; otherwise it takes
    /// the first option's value, and 1 when options is null or empty. Example: default 5 with
    /// options 2 and 3 gives 2.
    /// </summary>
    private static int ResolveCatalogOptionDrawerDefaultLevel(CatalogOptionDrawerItem item, IReadOnlyList<CatalogOptionDrawerLevelOption> options)
    {
        // A null item gives 0 here. The level resolver never returns values of 0 or below, so with
        // its output a missing default falls through to the lowest level.
        var defaultLevel = item?.DefaultLevel ?? 0;
        return options is not null && options.Any(option => option.Value == defaultLevel)
            ? defaultLevel
            : options?.FirstOrDefault()?.Value ?? 1;
    }

    private static ListView CreateCatalogOptionDrawerListView()
    {
        // The list allows single selection only, and its items are stretched so the row template
        // can fill the full width.
        var listView = new ListView
        {
            BorderThickness = new Thickness(1),
            BorderBrush = PanelBorderBrush,
            Background = new SolidColorBrush(Color.FromRgb(250, 253, 255)),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            SelectionMode = SelectionMode.Single,
            Padding = new Thickness(0),
        };
        // Item virtualization with container recycling keeps long option lists cheap. It needs a
        // virtualizing panel and item-based scrolling (CanContentScroll true); with pixel
        // scrolling WPF turns virtualization off.
        var itemsPanel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
        listView.ItemsPanel = new ItemsPanelTemplate(itemsPanel);
        VirtualizingPanel.SetIsVirtualizing(listView, true);
        VirtualizingPanel.SetVirtualizationMode(listView, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(listView, true);
        ScrollViewer.SetVerticalScrollBarVisibility(listView, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(listView, ScrollBarVisibility.Auto);
        // Because containers are recycled, all per-row visuals must come from bindings in this
        // style and its templates, never from state set on one container.
        listView.ItemContainerStyle = CreateCatalogOptionDrawerListViewItemStyle();

        // Users may drag the two columns into a different order; the cell templates do not depend
        // on column position.
        var gridView = new GridView { AllowsColumnReorder = true };
        // The name column uses the shared width constant; its cell template adds a right margin
        // equal to the column gap so long names stay clear of the description.
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "名称",
            Width = CatalogOptionDrawerNameColumnWidth,
            CellTemplate = CreateCatalogOptionDrawerNameCellTemplate(),
        });
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "描述",
            Width = 430,
            CellTemplate = CreateCatalogOptionDrawerDescriptionCellTemplate(),
        });
        listView.View = gridView;
        return listView;
    }

    /// <summary>
    /// The template it installs replaces the default ListViewItem chrome, so every background and
    /// foreground change for hover and selection has to come from the setters and triggers below.
    /// </summary>
    private static Style CreateCatalogOptionDrawerListViewItemStyle()
    {
        var style = new Style(typeof(ListViewItem));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 42.0));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, WpfBrushes.Transparent));
        style.Setters.Add(new Setter(Control.BackgroundProperty, WpfBrushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(38, 52, 66))));
        // A null focus visual removes the dashed keyboard-focus rectangle around rows.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
        style.Setters.Add(new Setter(Control.TemplateProperty, CreateCatalogOptionDrawerListViewItemTemplate()));

        // Triggers added later win when several apply at once. So selected overrides hover, and
        // the selected-plus-hover MultiTrigger, added last, overrides both.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectableItemHoverBackgroundBrush));
        style.Triggers.Add(hoverTrigger);

        var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectableItemSelectedBackgroundBrush));
        selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(38, 52, 66))));
        style.Triggers.Add(selectedTrigger);

        // IsSelectionActive turns false when the list loses keyboard focus. This trigger keeps the
        // same selected colors then, so the selection does not fade when focus moves elsewhere.
        var selectedInactiveTrigger = new MultiTrigger();
        selectedInactiveTrigger.Conditions.Add(new System.Windows.Condition(ListBoxItem.IsSelectedProperty, true));
        selectedInactiveTrigger.Conditions.Add(new System.Windows.Condition(Selector.IsSelectionActiveProperty, false));
        selectedInactiveTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectableItemSelectedBackgroundBrush));
        selectedInactiveTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(38, 52, 66))));
        style.Triggers.Add(selectedInactiveTrigger);

        var selectedHoverTrigger = new MultiTrigger();
        selectedHoverTrigger.Conditions.Add(new System.Windows.Condition(ListBoxItem.IsSelectedProperty, true));
        selectedHoverTrigger.Conditions.Add(new System.Windows.Condition(UIElement.IsMouseOverProperty, true));
        selectedHoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectableItemSelectedHoverBackgroundBrush));
        style.Triggers.Add(selectedHoverTrigger);

        return style;
    }

    /// <summary>
    /// The Border binds its brush, thickness, background and padding to the templated ListViewItem.
    /// That is how the style's setters and triggers reach what is drawn; without these bindings the
    /// hover and selection colors would not show.
    /// </summary>
    private static ControlTemplate CreateCatalogOptionDrawerListViewItemTemplate()
    {
        var template = new ControlTemplate(typeof(ListViewItem));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var rowPresenter = new FrameworkElementFactory(typeof(GridViewRowPresenter));
        rowPresenter.SetBinding(GridViewRowPresenter.ContentProperty, new System.Windows.Data.Binding("Content")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        // A GridViewRowPresenter draws cells only when it has a column set. Binding Columns to the
        // nearest ListView's View.Columns shares the GridView's columns, including any reordering
        // and resizing by the user.
        rowPresenter.SetBinding(GridViewRowPresenter.ColumnsProperty, new System.Windows.Data.Binding("View.Columns")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ListView), 1),
        });
        rowPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        rowPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        rowPresenter.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        border.AppendChild(rowPresenter);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Both cell templates bind by nameof, so renaming the property on CatalogOptionDrawerItem
    /// breaks the build instead of silently showing blank cells.
    /// </summary>
    private static DataTemplate CreateCatalogOptionDrawerNameCellTemplate()
    {
        var template = new DataTemplate(typeof(CatalogOptionDrawerItem));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CatalogOptionDrawerItem.Text)));
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(38, 52, 66)));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, CatalogOptionDrawerColumnGap, 0));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.VisualTree = text;
        return template;
    }

    private static DataTemplate CreateCatalogOptionDrawerDescriptionCellTemplate()
    {
        var template = new DataTemplate(typeof(CatalogOptionDrawerItem));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CatalogOptionDrawerItem.Description)));
        text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(86, 101, 118)));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.VisualTree = text;
        return template;
    }

    /// <summary>
    /// A null sequence becomes empty. A null, empty or whitespace query returns the input
    /// unchanged. Otherwise this returns a deferred filter that runs again each time it is
    /// enumerated.
    /// </summary>
    private static IEnumerable<CatalogOptionDrawerItem> FilterCatalogOptionDrawerItems(IEnumerable<CatalogOptionDrawerItem> options, string? query)
    {
        var items = options ?? Array.Empty<CatalogOptionDrawerItem>();
        if (string.IsNullOrWhiteSpace(query))
        {
            return items;
        }

        // A null item or a null SearchText is matched as an empty string instead of throwing.
        return items.Where(item => UiSearchTextMatcher.Matches(item?.SearchText ?? string.Empty, query));
    }

    private FrameworkElement BuildCatalogTable(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        // The fields below are locals captured by the event handlers and header callbacks further
        // down. They act as the table's shared state for its lifetime: the handlers change them
        // and then call RefreshCatalogTable.
        var fillAvailableHeight = options?.FillAvailableHeight ?? false;
        var categories = AddCatalogTableAllCategory(ResolveCatalogTableCategories(component), component);
        // The first category, which comes out of AddCatalogTableAllCategory, starts as the active
        // one; with no categories the id is empty.
        var selectedCategoryId = categories.FirstOrDefault()?.Id ?? string.Empty;
        var searchQuery = string.Empty;
        var sortColumn = string.Empty;
        var sortAscending = true;
        CatalogTableRowDefinition? selectedRow = null;
        var currentRows = new List<CatalogTableRowDefinition>();
        var columnState = new CatalogTableColumnState();
        var automationId = NormalizeAutomationId(FirstNonEmpty(component?.Id, component?.Type, "catalog_table"));

        var categoryList = CreateCatalogTableCategoryList(options?.AllowInteraction ?? false);
        AutomationProperties.SetAutomationId(categoryList, automationId + "_Categories");
        var categoryViewModels = categories
            .Select(category => new CatalogTableCategoryListItem(category.Id, category.Label, category.Definition))
            .ToList();
        categoryList.ItemsSource = categoryViewModels;
        // Index 0 is set before any handler is attached, so this first selection does not run the
        // category handler.
        categoryList.SelectedIndex = categoryViewModels.Count > 0 ? 0 : -1;

        SearchBar? searchBar = new()
        {
            Width = double.NaN,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 42,
            FontSize = CatalogOptionDrawerColumnGap,
            IsRealTime = true,
            IsHitTestVisible = options?.AllowInteraction ?? false,
        };
        AutomationProperties.SetAutomationId(searchBar, automationId + "_Search");
        HandyControl.Controls.InfoElement.SetPlaceholder(searchBar, string.IsNullOrWhiteSpace(component?.Placeholder) ? "搜索中文名或 ID" : component!.Placeholder);
        ApplySearchBarChrome(searchBar);

        var rowList = CreateCatalogTableRowList(options?.AllowInteraction ?? false, columnState);
        AutomationProperties.SetAutomationId(rowList, automationId + "_Rows");
        var emptyHint = BuildEmptyHint("没有匹配项。");
        emptyHint.Visibility = Visibility.Collapsed;

        // A read-only TextBox, unlike a TextBlock, lets the user select and copy the ID by hand.
        // Selecting all on focus makes that a single action.
        TextBox selectedIdText = new()
        {
            Text = "未选择",
            FontSize = 13,
            Foreground = CatalogTableCopyDisabledBrush,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            BorderThickness = new Thickness(0),
            Background = WpfBrushes.Transparent,
            Padding = new Thickness(0),
            Cursor = Cursors.IBeam,
            MinHeight = BuildingGridTileMaximumHeight,
        };
        selectedIdText.GotKeyboardFocus += (_, _) => selectedIdText.SelectAll();
        AutomationProperties.SetAutomationId(selectedIdText, automationId + "_SelectedId");

        var copyButton = CreatePrimaryActionButton("复制 ID", options?.AllowInteraction ?? false);
        copyButton.Width = 92;
        copyButton.Height = BuildingGridTileMaximumHeight;
        copyButton.Padding = new Thickness(12, 0, 12, 0);
        copyButton.VerticalAlignment = VerticalAlignment.Center;
        // The copy button stays disabled until the row selection handler enables it for a row that
        // has a definition.
        copyButton.IsEnabled = false;
        AutomationProperties.SetAutomationId(copyButton, automationId + "_CopyId");
        // This delegate is filled through the out parameter of CreateCatalogTableHeader further
        // down. It is still null when the first refresh runs on the next line.
        Action<string, bool>? refreshSortIndicators = null;
        RefreshCatalogTable(false);

        // Without AllowInteraction no handler is attached, and the lists, search bar and button
        // are built without hit testing or with interaction off, so the table is display only.
        if (options?.AllowInteraction ?? false)
        {
            categoryList.SelectionChanged += (_, _) =>
            {
                // Items without a Definition are ignored, so selecting one keeps the previous
                // category and rows.
                if (categoryList.SelectedItem is not CatalogTableCategoryListItem selectedCategoryViewModel
                    || selectedCategoryViewModel.Definition == null)
                {
                    return;
                }

                selectedCategoryId = selectedCategoryViewModel.Id;
                RefreshCatalogTable(false);
            };

            searchBar.SearchStarted += (_, _) =>
            {
                searchQuery = searchBar.Text?.Trim() ?? string.Empty;
                // A new query clears the selected row before the refresh, so the saved selection
                // never points at a row from the old results.
                selectedRow = null;
                RefreshCatalogTable(false);
            };

            rowList.SelectionChanged += (_, _) =>
            {
                // When the selection is cleared, SelectedItem is null and this returns early, so
                // this handler leaves the shown ID and the button state unchanged.
                if (rowList.SelectedItem is not CatalogTableRowListItem row || row.Definition == null)
                {
                    return;
                }

                selectedRow = row.Definition;
                selectedIdText.Text = selectedRow.CopyValue;
                copyButton.IsEnabled = true;
            };

            // A double-click on a row and the copy button both call the same copy helper, so they
            // copy the same value.
            rowList.MouseDoubleClick += (_, _) => CopySelectedCatalogTableId();
            copyButton.Click += (_, _) => CopySelectedCatalogTableId();
        }

        var filterPanel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
        };
        filterPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        filterPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // When filling the available height, the category list gets the star row and scrolls
        // inside it; otherwise every row sizes to its content.
        filterPanel.RowDefinitions.Add(new RowDefinition { Height = fillAvailableHeight ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        filterPanel.Children.Add(new TextBlock
        {
            Text = "分类",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(62, 79, 96)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
        });
        var filterDivider = new Border
        {
            Height = 1,
            Background = CategoryCheckAddToolbarDividerBrush,
            Margin = new Thickness(0, 0, 0, 10),
        };
        Grid.SetRow(filterDivider, 1);
        filterPanel.Children.Add(filterDivider);
        Grid.SetRow(categoryList, 2);
        filterPanel.Children.Add(categoryList);

        var searchStrip = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 10),
        };
        searchStrip.Children.Add(searchBar);

        // The row list and the empty hint share one grid cell. Only one of them should be visible
        // at a time, which is why the hint starts collapsed.
        var tableArea = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
        };
        tableArea.Children.Add(rowList);
        tableArea.Children.Add(emptyHint);

        var selectedIdGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        selectedIdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        selectedIdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        selectedIdGrid.Children.Add(selectedIdText);
        Grid.SetColumn(copyButton, 1);
        selectedIdGrid.Children.Add(copyButton);

        var selectedIdRow = new Border
        {
            BorderBrush = CategoryCheckAddToolbarDividerBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Margin = new Thickness(0, 12, 0, 0),
            Child = selectedIdGrid,
        };

        var tableCard = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
        };
        tableCard.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tableCard.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The table area is the only star row, so the search strip, header and ID strip keep their
        // natural height and the rows take the rest.
        tableCard.RowDefinitions.Add(new RowDefinition { Height = fillAvailableHeight ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        tableCard.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tableCard.Children.Add(searchStrip);

        // Both header callbacks do the same thing: read the current search text, clear the
        // selected row and refresh. The sort state itself is handled inside the header through
        // columnState.
        var headerRow = CreateCatalogTableHeader(columnState, options?.AllowInteraction ?? false, () =>
        {
            searchQuery = searchBar.Text?.Trim() ?? string.Empty;
            selectedRow = null;
            RefreshCatalogTable(false);
        }, () =>
        {
            searchQuery = searchBar.Text?.Trim() ?? string.Empty;
            selectedRow = null;
            RefreshCatalogTable(false);
        }, out refreshSortIndicators);
        // Draws the starting sort indicator state, which is no sort column and ascending order.
        refreshSortIndicators(sortColumn, sortAscending);
        Grid.SetRow(headerRow, 1);
        tableCard.Children.Add(headerRow);

        Grid.SetRow(tableArea, 2);
        tableCard.Children.Add(tableArea);
        Grid.SetRow(selectedIdRow, 3);
        tableCard.Children.Add(selectedIdRow);

        var contentLayout = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
        };
        // Fixed 260-pixel category column, a gap column, then the table filling the remaining
        // width.
        contentLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        contentLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CatalogTableColumnGap) });
        contentLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var filterFrame = CreateRuntimePanelFrame(filterPanel, fillAvailableHeight, new Thickness(CatalogTableColumnGap));
        Grid.SetColumn(filterFrame, 0);
        contentLayout.Children.Add(filterFrame);

        var tableFrame = CreateRuntimePanelFrame(tableCard, fillAvailableHeight, new Thickness(CatalogTableColumnGap));
        Grid.SetColumn(tableFrame, 2);
        contentLayout.Children.Add(tableFrame);

        // OnElementBuilt receives the finished root before it is returned, so callers can inspect
        // or register it.
        options?.OnElementBuilt?.Invoke(component, contentLayout);
        return contentLayout;

        // Shows the active category's rows that match the query, in the header's sort order.
        // Without keepSelection, or when the selected row is gone, the ID strip is reset.
        void RefreshCatalogTable(bool keepSelection)
        {
            var category = categories.FirstOrDefault(candidate => string.Equals(candidate.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                ?? categories.FirstOrDefault();
            var rows = (category?.Rows ?? Array.Empty<CatalogTableRowDefinition>())
                .Where(row => UiSearchTextMatcher.Matches(row.SearchText, searchQuery));
            if (string.Equals(columnState.SortColumn, "name", StringComparison.OrdinalIgnoreCase))
            {
                rows = columnState.SortAscending
                    ? rows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                    : rows.OrderByDescending(row => row.Name, StringComparer.CurrentCultureIgnoreCase);
            }
            else if (string.Equals(columnState.SortColumn, "id", StringComparison.OrdinalIgnoreCase))
            {
                rows = columnState.SortAscending
                    ? rows.OrderBy(row => row.CopyValue, StringComparer.OrdinalIgnoreCase)
                    : rows.OrderByDescending(row => row.CopyValue, StringComparer.OrdinalIgnoreCase);
            }

            currentRows = rows.ToList();
            rowList.ItemsSource = currentRows.Select(row => new CatalogTableRowListItem(row)).ToList();
            rowList.Visibility = currentRows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            emptyHint.Visibility = currentRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!keepSelection || selectedRow is null || !currentRows.Contains(selectedRow))
            {
                selectedRow = null;
                selectedIdText.Text = "未选择";
                copyButton.IsEnabled = false;
            }
        }

        // Hands the selected row's ID to the page's copy hook, or to the clipboard without one.
        void CopySelectedCatalogTableId()
        {
            if (string.IsNullOrWhiteSpace(selectedRow?.CopyValue))
            {
                return;
            }

            if (options?.OnCopyTextRequested is { } copyText)
            {
                copyText(selectedRow.CopyValue);
                return;
            }

            Clipboard.SetText(selectedRow.CopyValue);
        }
    }

    /// <summary>
    /// Starts from the category-check-add list and then forces single selection and recycling
    /// virtualization. Item-based scrolling is turned on because virtualization needs it.
    /// </summary>
    private static ListBox CreateCatalogTableCategoryList(bool allowInteraction)
    {
        var list = CreateCategoryCheckAddCategoryList(allowInteraction);
        list.SelectionMode = SelectionMode.Single;
        ScrollViewer.SetCanContentScroll(list, true);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        return list;
    }
}
