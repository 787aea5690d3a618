/*
 * Gives interface elements automation identifiers derived from their component definitions, and
 * builds a city building grid editor for one faction: a header, a scrollable tile grid and an
 * inspector panel. Automation ids are resolved from a component's explicit id, or composed from
 * its feature and input ids, normalized to ASCII letters, digits and underscores. Container
 * elements and interactive controls get their ids from separate entry points, so each component's
 * id lands on exactly one of them. The grid workbench shares one BuildingGridEditorState among the
 * header, the row list, the tile click handler and the inspector. Selecting a tile updates that
 * state, restyles the old and new tiles, and rebuilds the inspector.
 */
using HandyControl.Data;
using ZalleBex.Contracts.Products;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalleBex.Shell.Desktop.Rendering;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Each grid column needs at least this width, so a row's minimum width is MapWidth times this
    /// value and wide maps scroll sideways. The next two constants are the bounds that
    /// UpdateBuildingGridRowHeights clamps every row's height to.
    /// </summary>
    private const double BuildingGridTileMinimumWidth = 44;
    private const double BuildingGridTileMinimumHeight = 24;
    private const double BuildingGridTileMaximumHeight = 34;
    private const double BuildingGridInspectorHeight = 158;
    private const double CatalogOptionDrawerNameColumnWidth = 150;
    private const double CatalogOptionDrawerColumnGap = 14;
    private const double CatalogTableCategoryColumnWidth = 260;
    private const double CatalogTableColumnGap = 18;
    private const double CatalogTableDefaultNameColumnWidth = 260;
    private const double CatalogTableMinimumNameColumnWidth = 160;
    private const double CatalogTableMinimumIdColumnWidth = 220;
    private const double CatalogTableColumnSplitterWidth = 10;
    private const double CategoryCheckAddRowContentInset = 8;
    private const double CategoryCheckAddItemColumnGap = 8;
    private const double CategoryCheckAddTwoColumnMinimumWidth = 520;
    private const double CategoryCheckAddFooterSelectionAlignmentOffset = 2;
    private const int CategoryCheckAddSearchDebounceMilliseconds = 250;
    private const double CategoryCheckAddTableDefaultNameColumnWidth = 200;
    private const double CategoryCheckAddTableMinimumNameColumnWidth = 140;
    private const double CategoryCheckAddTableQualityColumnWidth = 104;
    private const double CategoryCheckAddTableMinimumQualityColumnWidth = 72;
    private const double CategoryCheckAddTableMaximumQualityColumnWidth = 420;
    private const double CategoryCheckAddTableQualityTextInset = 10;
    private const double CategoryCheckAddTableSecondaryMetadataColumnWidth = 136;
    private const double CategoryCheckAddTableMinimumSecondaryMetadataColumnWidth = 104;
    private const double CategoryCheckAddTableMaximumSecondaryMetadataColumnWidth = 260;
    private const double CategoryCheckAddTableSecondaryMetadataTextInset = 10;
    private const double CategoryCheckAddTableMetadataColumnWidth = 104;
    private const double CategoryCheckAddTableDescriptionMetadataMinimumWidth = 80;
    private const double CategoryCheckAddTableDescriptionMetadataPreferredMinimumWidth = 360;
    private const double CategoryCheckAddTableColumnSplitterWidth = 10;
    private const double CategoryCheckAddTablePanelSplitterWidth = 12;
    private const double CategoryCheckAddTableMinimumCategoryPanelWidth = 160;
    private const double CategoryCheckAddTableMinimumItemsPanelWidth = 320;
    private const double CategoryCheckAddTableMinimumTrailingSpace = 16;
    private const double CharacterEditorLabelMinimumWidth = 90;
    private const double CharacterEditorLabelMaximumWidth = 140;
    private const string ActionLineLabelWidthDataKey = "actionLineLabelWidth";
    private const string ActionLineInputWidthDataKey = "actionLineInputWidth";
    private const double CheckAddPanelDefaultMaxListHeight = 520;
    private const double CheckAddPanelGroupColumnWidth = 196;
    private const double CheckAddPanelGroupColumnMinimumWidth = 156;
    private const double CheckAddPanelGroupColumnMaximumWidth = 320;
    private const double CheckAddPanelGroupSplitterWidth = 10;
    private const int DeferredRuntimeGridActionLineThreshold = 50;
    private const int DeferredRuntimeInitialGridChildCount = 4;
    private const int DeferredRuntimeGridChildBatchSize = 4;
    private const int DeferredRuntimeContentActionLineThreshold = 48;
    private const int DeferredRuntimeInitialContentChildCount = 2;
    private const int DeferredRuntimeContentChildBatchSize = 1;
    private const int DeferredRuntimeSectionActionLineThreshold = 16;
    private const int DeferredRuntimeInitialSectionChildCount = 1;
    private const int DeferredRuntimeSectionChildBatchSize = 1;
    private const int EquipmentAffixDecimalPlaces = 2;
    private const double EquipmentAffixIncrement = 0.01;
    private const string EquipmentAffixValueFormat = "0.##";
    private const double EquipmentEditorSectionTabWidth = 136;
    private const double EquipmentEditorSectionTabHeight = 36;
    private const double EquipmentOptionDrawerWidth = 620;
    private const double EquipmentOptionDrawerMaxWidth = 680;
    private const double ActionLineLabelInputGap = 12;
    private const double CompactFlexibleRowSplitterWidth = 10;
    private const double StaticCatalogComposerBrowserMinimumWidth = 540;
    private const double StaticCatalogComposerPanelMinimumWidth = 320;
    private const double EntityEditorListMinimumWidth = 220;
    private const double EntityEditorPanelMinimumWidth = 560;
    private const double CompactActionButtonWidth = 62;
    private const double TallScrollablePanelHeight = 620;
    private const double StaticComposerRowLabelWidth = 70;
    private const int VirtualizedRuntimeGridActionLineThreshold = 32;
    /// <summary>
    /// Sets the automation id on a container element; components of an interactive type are skipped
    /// here because ApplyInteractiveAutomationId puts their id on the control itself.
    /// </summary>
    private static void ApplyAutomationId(UiComponentDefinition component, FrameworkElement element)
    {
        if (component is null || element is null)
        {
            return;
        }

        // For interactive types this returns early, so the id is never set twice within one
        // component's visuals.
        if (ShouldApplyAutomationIdToInteractiveControl(component))
        {
            return;
        }

        // An empty result means the component has no id and no usable feature/input pair, and the
        // element is left unnamed.
        var automationId = ResolveAutomationId(component);
        if (string.IsNullOrWhiteSpace(automationId))
        {
            return;
        }

        AutomationProperties.SetAutomationId(element, automationId);
        // For a NumericUpDown the id is also forwarded to its inner text box, which may wait until
        // the control loads.
        ApplyNumericTextBoxAutomationId(element, automationId);
    }

    /// <summary>
    /// The counterpart of ApplyAutomationId: it only acts when the component's type is in the
    /// interactive list. A null component gives an empty type there, so it returns without touching
    /// the element.
    /// </summary>
    private static void ApplyInteractiveAutomationId(UiComponentDefinition component, FrameworkElement element)
    {
        if (!ShouldApplyAutomationIdToInteractiveControl(component) || element is null)
        {
            return;
        }

        var automationId = ResolveAutomationId(component);
        if (string.IsNullOrWhiteSpace(automationId))
        {
            return;
        }

        AutomationProperties.SetAutomationId(element, automationId);
        ApplyNumericTextBoxAutomationId(element, automationId);
    }

    /// <summary>
    /// Names an inline input that belongs to an enclosing feature. It only acts when the component
    /// has an InputId but no FeatureId of its own, an inherited feature id is supplied, and the
    /// element has no automation id yet, so any id set earlier is never overwritten.
    /// </summary>
    private static void ApplyInheritedInlineAutomationId(
        UiComponentDefinition component,
        FrameworkElement element,
        string inheritedFeatureId)
    {
        if (component is null ||
            element is null ||
            string.IsNullOrWhiteSpace(inheritedFeatureId) ||
            !string.IsNullOrWhiteSpace(component.FeatureId) ||
            string.IsNullOrWhiteSpace(component.InputId) ||
            !string.IsNullOrWhiteSpace(AutomationProperties.GetAutomationId(element)))
        {
            return;
        }

        // For example, inherited feature "speed boost" with input "value" gives
        // "Action_speed_boost_value".
        var automationId = $"Action_{NormalizeAutomationId(inheritedFeatureId)}_{NormalizeAutomationId(component.InputId)}";
        AutomationProperties.SetAutomationId(element, automationId);
        ApplyNumericTextBoxAutomationId(element, automationId);
    }

    /// <summary>
    /// Does nothing for elements other than HandyControl's NumericUpDown or for a blank id.
    /// </summary>
    private static void ApplyNumericTextBoxAutomationId(FrameworkElement element, string automationId)
    {
        if (element is not global::HandyControl.Controls.NumericUpDown numeric ||
            string.IsNullOrWhiteSpace(automationId))
        {
            return;
        }

        // A control that is already loaded is handled at once; otherwise the work waits for the
        // Loaded event, when the control's template has been applied.
        if (numeric.IsLoaded)
        {
            ApplyNumericUpDownTextBoxAutomationId(numeric);
            return;
        }

        // The handler is declared before it is assigned so the lambda can unsubscribe itself,
        // which makes it run only on the first Loaded event even if the control is loaded again.
        RoutedEventHandler? loadedHandler = null;
        loadedHandler = (_, _) =>
        {
            numeric.Loaded -= loadedHandler;
            ApplyNumericUpDownTextBoxAutomationId(numeric);
        };
        numeric.Loaded += loadedHandler;
    }

    /// <summary>
    /// Depth-first, pre-order search. Each child is tested before its own subtree is searched, so
    /// the first match in visual tree order wins. It returns null for a null source or when nothing
    /// matches.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject? source)
        where T : DependencyObject
    {
        if (source is null)
        {
            return null;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(source);
        for (var index = 0; index < childCount; index += 1)
        {
            var child = VisualTreeHelper.GetChild(source, index);
            if (child is T matched)
            {
                return matched;
            }

            var descendant = FindVisualDescendant<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// Order of precedence: a non-blank explicit Id is returned unchanged, then the apply-line and
    /// toggle-line types with a feature id, then any feature id paired with an input id. Otherwise
    /// it returns an empty string, which callers treat as having no id.
    /// </summary>
    private static string ResolveAutomationId(UiComponentDefinition component)
    {
        if (!string.IsNullOrWhiteSpace(component?.Id))
        {
            return component.Id;
        }

        // The type is trimmed and lowercased here, so type values differing only in case or
        // surrounding spaces resolve alike.
        var type = (component?.Type ?? string.Empty).Trim().ToLowerInvariant();
        if (string.Equals(type, "apply-line", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(component?.FeatureId))
        {
            // For example, an apply-line with FeatureId "max hp" becomes "Action_max_hp_Apply".
            // InputId is ignored for this type and for toggle-line.
            return $"Action_{NormalizeAutomationId(component.FeatureId)}_Apply";
        }

        if (string.Equals(type, "toggle-line", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(component?.FeatureId))
        {
            return $"Action_{NormalizeAutomationId(component.FeatureId)}_Toggle";
        }

        // Reached for any other type, or for apply-line and toggle-line without a feature id.
        // Without both ids the component stays unnamed.
        if (!string.IsNullOrWhiteSpace(component?.FeatureId) &&
            !string.IsNullOrWhiteSpace(component?.InputId))
        {
            return $"Action_{NormalizeAutomationId(component.FeatureId)}_{NormalizeAutomationId(component.InputId)}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Lists the component types whose automation id belongs on the interactive control. A null
    /// component or an unknown type yields false, so its id goes on the container element.
    /// </summary>
    private static bool ShouldApplyAutomationIdToInteractiveControl(
        UiComponentDefinition component)
    {
        var type = (component?.Type ?? string.Empty).Trim().ToLowerInvariant();
        return type switch
        {
            "apply-line" or
            "toggle-line" or
            "search" or
            "button" or
            "toggle" or
            "hotkey" or
            "select" or
            "number" or
            "textbox" or
            "checkbox" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Turns free text into an id segment. ASCII letters and digits are kept, every run of other
    /// characters collapses into one underscore, and leading separators are dropped. Blank input,
    /// or input with no ASCII letters or digits (for example text made only of non-Latin
    /// characters), gives "item".
    /// </summary>
    private static string NormalizeAutomationId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "item";
        }

        // Sized to the untrimmed input, which is enough because each input character adds at most
        // one output character.
        var characters = new char[value.Length];
        var length = 0;
        var previousWasSeparator = false;
        foreach (var character in value.Trim())
        {
            if ((character >= 'a' && character <= 'z') ||
                (character >= 'A' && character <= 'Z') ||
                (character >= '0' && character <= '9'))
            {
                characters[length++] = character;
                previousWasSeparator = false;
                continue;
            }

            // Skipping here drops leading separators and collapses runs of them. For example,
            // "Gold--Cap!" yields "Gold_Cap_" before the final trim.
            if (length == 0 || previousWasSeparator)
            {
                continue;
            }

            characters[length++] = '_';
            previousWasSeparator = true;
        }

        // Only a trailing underscore can remain at this point, because leading ones were never
        // written. "Gold_Cap_" becomes "Gold_Cap".
        var normalized = new string(characters, 0, length).Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? "item" : normalized;
    }

    /// <summary>
    /// Builds the whole editor: a header row above an interaction area that holds the tile map and
    /// the inspector beneath it. If the options provide no state resolver, an empty default state
    /// is used, which makes the map show its placeholder.
    /// </summary>
    private FrameworkElement BuildBuildingGridWorkbench(
        UiComponentDefinition component,
        UiLayoutVisualBuilderOptions options)
    {
        var state = options?.ResolveBuildingGridEditorState?.Invoke(component) ?? new BuildingGridEditorState();
        var host = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = options?.FillAvailableHeight == true ? VerticalAlignment.Stretch : VerticalAlignment.Top,
            Margin = new Thickness(6, 6, 8, 10)
        };
        // The header row takes only the height it needs; the star row gives all remaining height
        // to the map and inspector.
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = CreateBuildingGridHeader(state);
        Grid.SetRow(header, 0);
        host.Children.Add(header);

        var inspectorHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // The inspector is built once now and rebuilt whenever the selection or the selected tile
        // changes, because its content is created from a snapshot of the state.
        inspectorHost.Content = CreateBuildingGridInspector(state, component, options);
        // Stored on the shared state so code outside this builder can restyle the selected tile
        // and rebuild the inspector after changing tile data. It closes over this inspectorHost,
        // so it only refreshes this instance of the editor.
        state.RefreshSelectedTileVisual = () =>
        {
            if (state.SelectedTile is not null)
            {
                PrepareBuildingGridTileVisual(state, state.SelectedTile, options);
                state.SelectedTile.NotifyVisualChanged();
            }

            inspectorHost.Content = CreateBuildingGridInspector(state, component, options);
        };

        // Runs on every tile click. A null request or a click on the tile that is already selected
        // does nothing, so reselecting never fires the selection callback.
        Action<BuildingGridTileSelectionRequest> selectTile = request =>
        {
            if (request?.Tile is null || ReferenceEquals(state.SelectedTile, request.Tile))
            {
                return;
            }

            var previousTile = state.SelectedTile;
            // The external callback runs before the state is updated, so during the callback
            // state.SelectedTile still holds the previously selected tile.
            options?.OnBuildingGridTileSelected?.Invoke(request);
            state.SelectedTileIndex = request.Tile.Index;
            state.SelectedTile = request.Tile;
            // The previous tile's visual is prepared again after the selection moves, so its look
            // reflects that it is no longer selected. The new tile is then prepared with its
            // selected look.
            if (previousTile is not null)
            {
                PrepareBuildingGridTileVisual(state, previousTile, options);
            }

            PrepareBuildingGridTileVisual(state, request.Tile, options);
            inspectorHost.Content = CreateBuildingGridInspector(state, component, options);
        };

        // The map row takes the spare height and the inspector row sizes to its content. MinHeight
        // keeps the map usable when the host leaves little room.
        var interactionHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 320
        };
        interactionHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        interactionHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var mapView = CreateBuildingGridView(state, component, options, selectTile);
        Grid.SetRow(mapView, 0);
        interactionHost.Children.Add(mapView);
        Grid.SetRow(inspectorHost, 1);
        interactionHost.Children.Add(inspectorHost);
        Grid.SetRow(interactionHost, 1);
        host.Children.Add(interactionHost);

        // The state is kept on Tag so code that finds the element later can reach the same state
        // object.
        host.Tag = state;
        // Invoked last, so the callback receives a fully assembled element tree.
        options?.OnElementBuilt?.Invoke(component, host);
        return host;
    }

    /// <summary>
    /// The header title falls back to a fixed prompt when no entity name is set. The right-hand
    /// text shows the map size only when both dimensions are positive.
    /// </summary>
    private static FrameworkElement CreateBuildingGridHeader(BuildingGridEditorState state)
    {
        var header = new Grid
        {
            Margin = new Thickness(4, 0, 4, 10)
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleText = string.IsNullOrWhiteSpace(state?.EntityName)
            ? "请选择左侧门派"
            : $"{state.EntityName} · 主城建筑";
        var title = new TextBlock
        {
            Text = titleText,
            FontSize = CategoryCheckAddTableMinimumTrailingSpace,
            FontWeight = FontWeights.SemiBold,
            Foreground = BuildingGridTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(title);

        // With a null state the lifted comparison is false, so the text is empty. A 12 by 8 map
        // shows "12 x 8".
        var mapSize = state?.MapWidth > 0 && state.MapHeight > 0
            ? $"{state.MapWidth} x {state.MapHeight}"
            : string.Empty;
        var meta = new TextBlock
        {
            Text = mapSize,
            FontSize = 12,
            Foreground = BuildingGridSubtleTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(meta, 1);
        header.Children.Add(meta);
        return header;
    }

    /// <summary>
    /// Returns a placeholder panel when there is nothing to draw. Otherwise it returns a
    /// virtualized ListBox with one item per display row, each row holding exactly MapWidth tiles.
    /// </summary>
    private FrameworkElement CreateBuildingGridView(
        BuildingGridEditorState state,
        UiComponentDefinition component,
        UiLayoutVisualBuilderOptions options,
        Action<BuildingGridTileSelectionRequest> onTileSelected)
    {
        // Non-positive dimensions or an empty or null tile list all lead to the placeholder, which
        // shows the state's status message or a default hint.
        if (state is null ||
            state.MapWidth <= 0 ||
            state.MapHeight <= 0 ||
            (state.Tiles?.Count ?? 0) == 0)
        {
            return new Border
            {
                MinHeight = 260,
                Background = BuildingGridBlockedBrush,
                BorderBrush = BuildingGridBlockedBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(state?.StatusMessage) ? "读取门派后显示主城建筑布局。" : state.StatusMessage,
                    Foreground = BuildingGridSubtleTextBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        var rowList = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(rowList, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(rowList, ScrollBarVisibility.Auto);
        // With recycling virtualization and item-based scrolling (CanContentScroll), only visible
        // rows get containers and scrolled-out rows reuse them, which keeps large maps cheap to
        // draw.
        VirtualizingPanel.SetIsVirtualizing(rowList, true);
        VirtualizingPanel.SetVirtualizationMode(rowList, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(rowList, true);
        var rowItemStyle = new Style(typeof(ListBoxItem));
        rowItemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        rowItemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        rowItemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        rowItemStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        // Each row container's height is bound to its row state's Height, which is how
        // UpdateBuildingGridRowHeights resizes the rows. Containers are made non-focusable so
        // focus goes to the tile buttons.
        rowItemStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, new Binding(nameof(BuildingGridRowState.Height))));
        rowItemStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));
        rowList.ItemContainerStyle = rowItemStyle;
        // Tiles are indexed by display position. Null tiles are skipped, and when two tiles share
        // a position the first one in list order wins. Tiles whose position falls outside the
        // map's width or height are never looked up, so they are not drawn.
        var tilesByPosition = state.Tiles
            .Where(tile => tile is not null)
            .GroupBy(tile => Tuple.Create(tile.DisplayRow, tile.DisplayColumn))
            .ToDictionary(group => group.Key, group => group.First());
        var rows = new List<BuildingGridRowState>();
        for (var row = 0; row < state.MapHeight; row += 1)
        {
            var rowTiles = new List<BuildingGridTileState>();
            for (var column = 0; column < state.MapWidth; column += 1)
            {
                // Every cell of the MapHeight by MapWidth rectangle gets a tile. Empty cells get a
                // synthetic blocked tile with Index -1, and its source row is mapped back through
                // ToSourceRow.
                tilesByPosition.TryGetValue(Tuple.Create(row, column), out var tile);
                // For a 3-wide, 2-high map with tiles only at (0,0) and (1,2), fillers are created
                // at (0,1), (0,2), (1,0) and (1,1). The filler at (1,1) shows row 2, column 2 in
                // its detail text, because the detail uses 1-based numbers.
                tile ??= new BuildingGridTileState
                {
                    Index = -1,
                    Row = state.ToSourceRow(row),
                    Column = column,
                    DisplayRow = row,
                    DisplayColumn = column,
                    StateKey = "blocked",
                    DisplayName = state.BlockedTileLabel,
                    Detail = $"第 {row + 1} 行 / 第 {column + 1} 列"
                };
                // Every tile, real or synthetic, is prepared before it is bound, so the template's
                // bindings find its visual properties already set.
                PrepareBuildingGridTileVisual(state, tile, options);
                rowTiles.Add(tile);
            }

            rows.Add(new BuildingGridRowState { Row = row, Tiles = rowTiles });
        }

        rowList.ItemsSource = rows;
        rowList.ItemTemplate = CreateBuildingGridRowTemplate(state, component, options, onTileSelected);
        // Row heights are recomputed when the list first loads and on every resize, so rows
        // stretch to fill the viewport within the tile height bounds.
        void UpdateRowHeights() => UpdateBuildingGridRowHeights(rowList, rows);
        rowList.SizeChanged += (_, _) => UpdateRowHeights();
        rowList.Loaded += (_, _) => UpdateRowHeights();

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = BuildingGridBlockedBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6),
            MinHeight = 300,
            Child = rowList
        };
    }

    /// <summary>
    /// Builds the row template in code. Each row is an ItemsControl over its Tiles laid out in a
    /// one-row UniformGrid, so all columns share the width equally. Each tile is a Button whose
    /// look and enabled state come from bindings to its tile state.
    /// </summary>
    private static DataTemplate CreateBuildingGridRowTemplate(
        BuildingGridEditorState state,
        UiComponentDefinition component,
        UiLayoutVisualBuilderOptions options,
        Action<BuildingGridTileSelectionRequest> onTileSelected)
    {
        var rowVisual = new FrameworkElementFactory(typeof(ItemsControl));
        rowVisual.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Tiles"));
        // The row's minimum width is MapWidth times BuildingGridTileMinimumWidth; a 10-column map
        // needs at least 440 units and scrolls sideways below that. Math.Max keeps at least one
        // column when the state is null or the width is zero.
        rowVisual.SetValue(FrameworkElement.MinWidthProperty, Math.Max(state?.MapWidth ?? 0, 1) * BuildingGridTileMinimumWidth);
        rowVisual.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 1));
        rowVisual.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        rowVisual.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        var rowPanel = new FrameworkElementFactory(typeof(UniformGrid));
        rowPanel.SetValue(UniformGrid.RowsProperty, 1);
        rowPanel.SetValue(UniformGrid.ColumnsProperty, Math.Max(state?.MapWidth ?? 0, 1));
        rowVisual.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(rowPanel));

        var tileVisual = new FrameworkElementFactory(typeof(Button));
        tileVisual.SetValue(FrameworkElement.MinHeightProperty, BuildingGridTileMinimumHeight);
        tileVisual.SetValue(FrameworkElement.MinWidthProperty, 42.0);
        tileVisual.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0));
        tileVisual.SetValue(Control.PaddingProperty, new Thickness(2, 1, 2, 1));
        tileVisual.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        tileVisual.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        tileVisual.SetBinding(Control.BackgroundProperty, new Binding(nameof(BuildingGridTileState.Background)));
        tileVisual.SetBinding(Control.BorderBrushProperty, new Binding(nameof(BuildingGridTileState.BorderBrush)));
        tileVisual.SetBinding(Control.BorderThicknessProperty, new Binding(nameof(BuildingGridTileState.BorderThickness)));
        // Tiles whose IsInteractive is false are disabled buttons, so they cannot raise Click and
        // never reach the selection handler.
        tileVisual.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(BuildingGridTileState.IsInteractive)));
        tileVisual.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(BuildingGridTileState.Detail)));
        tileVisual.SetBinding(AutomationProperties.NameProperty, new Binding(nameof(BuildingGridTileState.AutomationName)));
        if (onTileSelected is not null)
        {
            // The handler reads the clicked tile from the button's DataContext, which is set by
            // the template binding. The catalog id comes from the state, then from the component's
            // DynamicCatalogId, then falls back to an empty string.
            tileVisual.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, _) =>
            {
                if (((sender as FrameworkElement)?.DataContext as BuildingGridTileState) is { } tile)
                {
                    onTileSelected(new BuildingGridTileSelectionRequest
                    {
                        CatalogId = state?.CatalogId ?? component?.DynamicCatalogId ?? string.Empty,
                        SelectionKey = state?.SelectionKey ?? string.Empty,
                        Tile = tile
                    });
                }
            }));
        }

        // The tile content stacks the label, trimmed with an ellipsis on one line so narrow tiles
        // keep their height, above a smaller level line.
        var content = new FrameworkElementFactory(typeof(StackPanel));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(BuildingGridTileState.VisualLabel)));
        name.SetBinding(TextBlock.FontWeightProperty, new Binding(nameof(BuildingGridTileState.NameFontWeight)));
        name.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(BuildingGridTileState.Foreground)));
        name.SetValue(TextBlock.FontSizeProperty, 10.0);
        name.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        content.AppendChild(name);

        var level = new FrameworkElementFactory(typeof(TextBlock));
        level.SetBinding(TextBlock.TextProperty, new Binding(nameof(BuildingGridTileState.LevelText)));
        level.SetValue(TextBlock.FontSizeProperty, 8.0);
        level.SetValue(TextBlock.ForegroundProperty, BuildingGridSubtleTextBrush);
        level.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.AppendChild(level);
        tileVisual.AppendChild(content);
        rowVisual.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate { VisualTree = tileVisual });

        return new DataTemplate { VisualTree = rowVisual };
    }

    /// <summary>
    /// Gives every row the same height: the viewport height, less one unit of gap per row and a
    /// small inset allowance, divided by the row count and clamped to the tile height bounds. It
    /// does nothing before layout, while ActualHeight is still zero.
    /// </summary>
    private static void UpdateBuildingGridRowHeights(
        FrameworkElement viewport,
        IReadOnlyCollection<BuildingGridRowState> rows)
    {
        if (viewport is null || rows is null || rows.Count == 0 || viewport.ActualHeight <= 0)
        {
            return;
        }

        const double rowGap = 1;
        const double viewportInsetAllowance = 2;
        var availableHeight = Math.Max(
            0,
            viewport.ActualHeight - (rows.Count * rowGap) - viewportInsetAllowance);
        // With a 300-unit viewport and 10 rows, (300 - 10 - 2) / 10 = 28.8, which is within bounds
        // and kept. With 20 rows the estimate is 13.9, which is raised to 24, so the rows overflow
        // and the list scrolls. With 5 rows the estimate is 58.6, which is capped at 34.
        var estimatedRowHeight = availableHeight / rows.Count;
        var rowHeight = Math.Max(
            BuildingGridTileMinimumHeight,
            Math.Min(BuildingGridTileMaximumHeight, estimatedRowHeight));
        foreach (var row in rows)
        {
            row.Height = rowHeight;
        }
    }
}
