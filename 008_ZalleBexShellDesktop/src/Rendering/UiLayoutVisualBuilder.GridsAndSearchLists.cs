/*
 * Builds the WPF visuals for group, two- and three-column grid, and search-scroll panel nodes, and
 * handles the session scroll memory those panels use. Each builder picks its chrome from the
 * node's Chrome string or Id, builds child nodes through BuildNode, and wraps them in a panel and
 * a Border. Long grids are filled in batches of four on the dispatcher at Background priority, so
 * the first rows show at once. Search lists save their vertical offset per state key in
 * searchScrollVerticalOffsetsByKey, restore it on every Loaded, and lose it only when
 * ClearSessionState is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Rendering;

internal sealed partial class UiLayoutVisualBuilder
{
    private FrameworkElement BuildGroup(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
    {
        // Measured only once: it decides the container type, the row layout and the vertical
        // alignment of the outer Border, so these three always agree.
        var fillAvailableHeight = ShouldStretchVirtualizedRuntimeGroup(component, options);
        var isBasicFunctionSection = IsBasicFunctionSectionChrome(component);
        var isCharacterEditorSection = IsCharacterEditorSectionChrome(component);
        // The title-hidden chrome also counts as a basic section, so this flag is only true
        // together with isBasicFunctionSection.
        var hideBasicFunctionSectionTitle = IsBasicFunctionSectionTitleHiddenChrome(component);
        // Basic sections always use the frameless Border, whatever their Chrome value says about
        // frames.
        var useFramelessChrome = IsFramelessChrome(component) || isBasicFunctionSection;
        var isStaticComposerConfigGroup = IsStaticComposerConfigGroup(component);
        // A Grid is used when the group must stretch, because a vertical StackPanel gives its
        // children unlimited height and a star row could never take the remaining space.
        FrameworkElement container = fillAvailableHeight
            ? new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            }
            : new StackPanel { Orientation = Orientation.Vertical };

        // Both container types derive from Panel, so the title and child host can be added to
        // either one in the same way.
        var panel = (Panel)container;
        FrameworkElement title;
        if (!isBasicFunctionSection)
        {
            title = isCharacterEditorSection
                ? BuildCharacterEditorSectionTitle(component)
                : new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(component?.Label) ? "未命名分组" : component!.Label,
                    FontSize = isStaticComposerConfigGroup ? 13 : 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = LabelBrush,
                    Margin = isStaticComposerConfigGroup
                        ? new Thickness(0, 0, 0, 10)
                        : new Thickness(0, 0, 0, 12)
                };
        }
        else
        {
            // The accent title is built even when it will be hidden; the check below decides
            // whether it is added.
            title = BuildBasicFunctionSectionTitle(component);
        }

        if (!hideBasicFunctionSectionTitle)
        {
            // In the Grid container the title has no row set, so it stays in row 0, the Auto row
            // added below.
            panel.Children.Add(title);
        }

        Panel childHost;
        if (fillAvailableHeight)
        {
            var containerGrid = (Grid)container;
            // Row 0 sizes to the title, or collapses to zero height when the title is hidden; row
            // 1 takes all the remaining height for the children.
            containerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            containerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            childHost = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Only this row assignment puts the children under the title; without it they would
            // share row 0 with the title.
            Grid.SetRow(childHost, 1);
        }
        else
        {
            childHost = new StackPanel { Orientation = Orientation.Vertical };
        }

        foreach (var child in component?.Children ?? [])
        {
            var childElement = BuildNode(child, options);
            // In a stretching group every child is told to fill the host cell, overriding any
            // alignment BuildNode set.
            if (childHost is Grid && childElement is FrameworkElement stretchableChild)
            {
                stretchableChild.HorizontalAlignment = HorizontalAlignment.Stretch;
                stretchableChild.VerticalAlignment = VerticalAlignment.Stretch;
            }

            childHost.Children.Add(childElement);
        }

        if (childHost is StackPanel stackHost && !fillAvailableHeight)
        {
            // Removes the bottom margin of the last stacked child, so the space below the content
            // comes from the Border padding alone.
            TrimTrailingChildMargin(stackHost, Orientation.Vertical);
        }

        // The empty hint is added after the trim, so its own margin is kept as it is.
        if (childHost.Children.Count == 0)
        {
            childHost.Children.Add(BuildEmptyHint("空分组"));
        }

        ((Panel)container).Children.Add(childHost);

        if (useFramelessChrome)
        {
            // Frameless groups have no background or frame. Static composer groups get only a
            // 1-pixel top divider, with CatalogOptionDrawerColumnGap of padding below it.
            return new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = isStaticComposerConfigGroup ? PanelDividerBrush : Brushes.Transparent,
                BorderThickness = isStaticComposerConfigGroup ? new Thickness(0, 1, 0, 0) : new Thickness(0),
                Padding = isStaticComposerConfigGroup
                    ? new Thickness(0, CatalogOptionDrawerColumnGap, 0, 0)
                    : new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
                Child = container
            };
        }

        // Framed groups: static composer and character editor sections use radius 8, all others
        // 12. Padding is tightest for static composer groups (12 above and below) and uses
        // CategoryCheckAddTableMinimumTrailingSpace on every side for ordinary groups.
        return new Border
        {
            Background = GroupBackgroundBrush,
            BorderBrush = GroupBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = isStaticComposerConfigGroup || isCharacterEditorSection
                ? new CornerRadius(8)
                : new CornerRadius(12),
            Padding = isStaticComposerConfigGroup
                ? new Thickness(CatalogOptionDrawerColumnGap, 12, CatalogOptionDrawerColumnGap, 12)
                : isCharacterEditorSection
                    ? new Thickness(CatalogOptionDrawerColumnGap)
                    : new Thickness(CategoryCheckAddTableMinimumTrailingSpace),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
            Child = container
        };
    }

    private static bool IsFramelessChrome(UiComponentDefinition? component)
    {
        // Chrome values match without regard to case; a null component or Chrome compares unequal
        // and gives false.
        return string.Equals(component?.Chrome, "frameless", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBasicFunctionSectionChrome(UiComponentDefinition? component)
    {
        // Title-hidden sections are included, so they also get the accent title and frameless
        // chrome, only without the title shown.
        return string.Equals(component?.Chrome, "basic-section", StringComparison.OrdinalIgnoreCase) ||
            IsBasicFunctionSectionTitleHiddenChrome(component);
    }

    private static bool IsBasicFunctionSectionTitleHiddenChrome(UiComponentDefinition? component)
    {
        return string.Equals(component?.Chrome, "basic-section-title-hidden", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCharacterEditorSectionChrome(UiComponentDefinition? component)
    {
        return string.Equals(component?.Chrome, "character-editor-section", StringComparison.OrdinalIgnoreCase);
    }

    private static FrameworkElement BuildCharacterEditorSectionTitle(UiComponentDefinition? component)
    {
        return BuildAccentSectionTitle(component, showDivider: false, bottomMargin: 8);
    }

    private static FrameworkElement BuildBasicFunctionSectionTitle(UiComponentDefinition? component)
    {
        return BuildAccentSectionTitle(component, showDivider: true, bottomMargin: 12);
    }

    /// <summary>
    /// Builds a fixed-height title row: a 3-wide accent bar, a 10-wide gap, then the label. With
    /// showDivider there is a 12-wide gap and a star column holding a 1-pixel rule that fills the
    /// rest of the width; without it, a star filler ends the row.
    /// </summary>
    private static FrameworkElement BuildAccentSectionTitle(
        UiComponentDefinition? component,
        bool showDivider,
        double bottomMargin)
    {
        // Height comes from BuildingGridTileMinimumHeight, so the accent title always has this
        // height, whatever the font size.
        var title = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Height = BuildingGridTileMinimumHeight,
            Margin = new Thickness(0, 0, 0, bottomMargin),
            UseLayoutRounding = true
        };
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 3 is the gap before the divider, or the trailing filler when there is no divider;
        // so the divider always sits in column 4.
        title.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = showDivider ? new GridLength(12) : new GridLength(1, GridUnitType.Star)
        });
        if (showDivider)
        {
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // The accent bar has no column set and so goes in column 0, whose width of 3 matches the
        // bar.
        title.Children.Add(new Border
        {
            Width = 3,
            Height = 17,
            Background = BasicFunctionSectionAccentBrush,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        });

        var text = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(component?.Label) ? "未命名分组" : component!.Label,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = LabelBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, 2);
        title.Children.Add(text);

        if (showDivider)
        {
            var divider = new Border
            {
                Height = 1,
                Background = PanelDividerBrush,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true
            };
            Grid.SetColumn(divider, 4);
            title.Children.Add(divider);
        }

        return title;
    }

    private static bool IsStaticComposerConfigGroup(UiComponentDefinition? component)
    {
        // Found by substring of the Id, ignoring case, so any Id containing either marker counts;
        // a null or empty Id never matches.
        var id = component?.Id ?? string.Empty;
        return id.IndexOf("_static_catalog_composer_basic", StringComparison.OrdinalIgnoreCase) >= 0 ||
            id.IndexOf("_static_catalog_composer_extension", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private FrameworkElement BuildGrid2(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
    {
        return BuildGridColumns(component, options, columns: 2, emptyHint: "空双列网格");
    }

    private FrameworkElement BuildGrid3(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
    {
        return BuildGridColumns(component, options, columns: 3, emptyHint: "空三列网格");
    }

    private FrameworkElement BuildGridColumns(
        UiComponentDefinition? component,
        UiLayoutVisualBuilderOptions options,
        int columns,
        string emptyHint)
    {
        // Null children are dropped here, and the list is kept as it is, because the deferred
        // batches index into it by position.
        var children = (component?.Children ?? [])
            .Where(child => child is not null)
            .ToList();
        // Rows are 5 apart when any child is an action line; otherwise the value of
        // DeferredRuntimeSectionActionLineThreshold is used as the gap.
        var rowGap = HasActionLineChildren(component)
            ? 5
            : DeferredRuntimeSectionActionLineThreshold;
        var presentation = new UniformGrid
        {
            Columns = Math.Max(1, columns),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The virtualized path builds its own visuals and returns at once; the UniformGrid made
        // above is then not used.
        if (ShouldVirtualizeRuntimeGridBuild(options, component, children.Count))
        {
            return BuildVirtualizedRuntimeGridColumns(component, options, children, columns, emptyHint, rowGap);
        }

        if (ShouldDeferRuntimeGridBuild(options, component, children.Count))
        {
            // Deferred mode adds up to four children now and queues the rest. With 10 children:
            // 0–3 now, then 4–7 and 8–9 in later dispatcher passes.
            var immediateCount = Math.Min(4, children.Count);
            for (var index = 0; index < immediateCount; index++)
            {
                AddGridChild(presentation, children[index], options, rowGap);
            }

            // The presentation grid is returned before the remaining children exist; they appear
            // as the queued batches run.
            BeginDeferredRuntimeBuild(presentation, () =>
                AddDeferredGridChildren(presentation, children, immediateCount, options, rowGap));
        }
        else
        {
            foreach (var child in children)
            {
                AddGridChild(presentation, child, options, rowGap);
            }
        }

        // Only an empty child list leaves the grid empty here, since deferred mode adds at least
        // one child at once whenever there are any.
        if (presentation.Children.Count == 0)
        {
            presentation.Children.Add(BuildEmptyHint(emptyHint));
        }

        // Without a label the bare grid is returned; with one it is stacked under a small 12-point
        // heading.
        if (string.IsNullOrWhiteSpace(component?.Label))
        {
            return presentation;
        }

        return new StackPanel
        {
            Orientation = Orientation.Vertical,
            Children =
            {
                new TextBlock
                {
                    // component cannot be null here, because the label check above would have
                    // returned already.
                    Text = component.Label,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = LabelBrush,
                    Margin = new Thickness(2, 0, 0, 8)
                },
                presentation
            }
        };
    }

    private static bool HasActionLineChildren(UiComponentDefinition? component)
    {
        return (component?.Children ?? []).Any(IsActionLineComponent);
    }

    private void AddGridChild(
        UniformGrid? grid,
        UiComponentDefinition? child,
        UiLayoutVisualBuilderOptions options,
        double rowGap)
    {
        if (grid is null || child is null)
        {
            return;
        }

        var childElement = BuildNode(child, options);
        // Every cell gets a right margin of BuildingGridTileMinimumHeight as the column gap and
        // rowGap below it, replacing any margin BuildNode set.
        childElement.Margin = new Thickness(0, 0, BuildingGridTileMinimumHeight, rowGap);
        grid.Children.Add(childElement);
    }

    private void AddDeferredGridChildren(
        UniformGrid? grid,
        IReadOnlyList<UiComponentDefinition>? children,
        int startIndex,
        UiLayoutVisualBuilderOptions options,
        double rowGap)
    {
        // Ends the batch chain when there is nothing left, including a start index past the end.
        if (grid is null || children is null || startIndex >= children.Count)
        {
            return;
        }

        // Once IsDeferredRuntimeBuildTargetConnected reports the grid as not connected, this batch
        // and all later ones are dropped.
        if (!IsDeferredRuntimeBuildTargetConnected(grid))
        {
            return;
        }

        // Adds at most four children per pass; endIndex is the start of the next batch.
        var endIndex = Math.Min(startIndex + 4, children.Count);
        for (var index = startIndex; index < endIndex; index++)
        {
            AddGridChild(grid, children[index], options, rowGap);
        }

        if (endIndex >= children.Count)
        {
            return;
        }

        // Each next batch is queued at Background priority, so input and rendering can run between
        // batches; the chain ends when a batch reaches the end of the list.
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            AddDeferredGridChildren(grid, children, endIndex, options, rowGap);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void TrimTrailingChildMargin(Panel? panel, Orientation orientation)
    {
        if (panel is null || panel.Children.Count == 0)
        {
            return;
        }

        // A last child that is not a FrameworkElement has no margin to trim and is left alone.
        if (panel.Children[panel.Children.Count - 1] is not FrameworkElement element)
        {
            return;
        }

        var margin = element.Margin;
        // Only the trailing side along the stacking direction is zeroed: the bottom for vertical
        // panels and the right for horizontal ones.
        element.Margin = orientation == Orientation.Vertical
            ? new Thickness(margin.Left, margin.Top, margin.Right, 0)
            : new Thickness(margin.Left, margin.Top, 0, margin.Bottom);
    }

    private static UiLayoutVisualBuilderOptions CreateToolbarChildOptions(UiLayoutVisualBuilderOptions? source)
    {
        // With no source options, toolbar children are built interactive and with inline fields.
        if (source is null)
        {
            return new UiLayoutVisualBuilderOptions
            {
                AllowInteraction = true,
                RenderInlineFields = true
            };
        }

        // Copies every callback and setting, but always forces RenderInlineFields on, so toolbar
        // children render their fields inline even when the parent does not. A new option property
        // must be added here too, or toolbar children will not get it.
        return new UiLayoutVisualBuilderOptions
        {
            AllowInteraction = source.AllowInteraction,
            OnElementBuilt = source.OnElementBuilt,
            OnCatalogSelectionControllerBuilt = source.OnCatalogSelectionControllerBuilt,
            OnSearchScrollItemSelected = source.OnSearchScrollItemSelected,
            OnCopyTextRequested = source.OnCopyTextRequested,
            ResolveFeaturePresentation = source.ResolveFeaturePresentation,
            ResolveLockedInteraction = source.ResolveLockedInteraction,
            OnLockedInteraction = source.OnLockedInteraction,
            OnWarningNotificationRequested = source.OnWarningNotificationRequested,
            ResolveSectionSwitcherSelectedSectionId = source.ResolveSectionSwitcherSelectedSectionId,
            OnSectionSwitcherSelectionChanged = source.OnSectionSwitcherSelectionChanged,
            ResolveSelectOptions = source.ResolveSelectOptions,
            ResolveStructuredBlockContent = source.ResolveStructuredBlockContent,
            OnWindowRightDrawerRequested = source.OnWindowRightDrawerRequested,
            ResolveEquipmentEditorState = source.ResolveEquipmentEditorState,
            OnEquipmentAffixCommandAsync = source.OnEquipmentAffixCommandAsync,
            ResolveBuildingGridEditorState = source.ResolveBuildingGridEditorState,
            OnBuildingGridTileSelected = source.OnBuildingGridTileSelected,
            FillAvailableHeight = source.FillAvailableHeight,
            SimulateRuntimeLayout = source.SimulateRuntimeLayout,
            RenderInlineFields = true,
            DisableDeferredRuntimeBuild = source.DisableDeferredRuntimeBuild
        };
    }

    private static UiLayoutVisualBuilderOptions CreateGeneratedContentOptions(UiLayoutVisualBuilderOptions? source)
    {
        // With no source options, generated content uses the runtime defaults from CreateRuntime.
        if (source is null)
        {
            return UiLayoutVisualBuilderOptions.CreateRuntime();
        }

        // Same copy as the toolbar options except RenderInlineFields, which is taken from the
        // source as it is; both copies must be kept in step when options gain a property.
        return new UiLayoutVisualBuilderOptions
        {
            AllowInteraction = source.AllowInteraction,
            OnElementBuilt = source.OnElementBuilt,
            OnCatalogSelectionControllerBuilt = source.OnCatalogSelectionControllerBuilt,
            OnSearchScrollItemSelected = source.OnSearchScrollItemSelected,
            OnCopyTextRequested = source.OnCopyTextRequested,
            ResolveFeaturePresentation = source.ResolveFeaturePresentation,
            ResolveLockedInteraction = source.ResolveLockedInteraction,
            OnLockedInteraction = source.OnLockedInteraction,
            OnWarningNotificationRequested = source.OnWarningNotificationRequested,
            ResolveSectionSwitcherSelectedSectionId = source.ResolveSectionSwitcherSelectedSectionId,
            OnSectionSwitcherSelectionChanged = source.OnSectionSwitcherSelectionChanged,
            ResolveSelectOptions = source.ResolveSelectOptions,
            ResolveStructuredBlockContent = source.ResolveStructuredBlockContent,
            OnWindowRightDrawerRequested = source.OnWindowRightDrawerRequested,
            ResolveEquipmentEditorState = source.ResolveEquipmentEditorState,
            OnEquipmentAffixCommandAsync = source.OnEquipmentAffixCommandAsync,
            ResolveBuildingGridEditorState = source.ResolveBuildingGridEditorState,
            OnBuildingGridTileSelected = source.OnBuildingGridTileSelected,
            FillAvailableHeight = source.FillAvailableHeight,
            SimulateRuntimeLayout = source.SimulateRuntimeLayout,
            RenderInlineFields = source.RenderInlineFields,
            DisableDeferredRuntimeBuild = source.DisableDeferredRuntimeBuild
        };
    }

    public void ClearSessionState()
    {
        // Forgets all saved scroll offsets, so every search list opens at the top until it is
        // scrolled again.
        searchScrollVerticalOffsetsByKey.Clear();
    }

    private void AttachSearchScrollState(ListBox listBox, string stateKey)
    {
        // Lists with no state key are not tracked, so their scroll position is not kept.
        if (listBox is null || string.IsNullOrWhiteSpace(stateKey))
        {
            return;
        }

        // These flags live in the closure and are shared by every Loaded of this list box, which
        // can fire again each time it re-enters the visual tree.
        var observerAttached = false;
        var restoreCompleted = false;
        listBox.Loaded += (_, _) =>
        {
            var scrollViewer = FindDescendant<ScrollViewer>(listBox);
            if (scrollViewer is null)
            {
                return;
            }

            // The ScrollChanged handler is added only on the first Loaded that finds a
            // ScrollViewer, so later Loaded events do not stack duplicate handlers.
            if (!observerAttached)
            {
                observerAttached = true;
                scrollViewer.ScrollChanged += (_, args) =>
                {
                    // Scroll events raised before a pending restore, such as the initial layout at
                    // offset 0, are ignored so they cannot overwrite the saved offset.
                    if (!restoreCompleted)
                    {
                        return;
                    }

                    searchScrollVerticalOffsetsByKey[stateKey] = args.VerticalOffset;
                };
            }

            // Restores on every Loaded, so a list that is shown again returns to where it was
            // left.
            restoreCompleted = false;
            RestoreSearchScrollOffset(scrollViewer, stateKey, () => restoreCompleted = true);
        };
    }

    private void RestoreSearchScrollOffset(ScrollViewer scrollViewer, string stateKey, Action? onCompleted)
    {
        // Without a viewer there is nothing to restore, but the callback still runs so tracking
        // can start.
        if (scrollViewer is null)
        {
            onCompleted?.Invoke();
            return;
        }

        // Runs at ContextIdle so the list has been laid out and its extent is known before
        // scrolling; an earlier call could be clamped to a smaller extent.
        scrollViewer.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // Missing keys and offsets of 0 or less are skipped, leaving the list at its
                // default position.
                if (searchScrollVerticalOffsetsByKey.TryGetValue(stateKey, out var verticalOffset) && verticalOffset > 0)
                {
                    scrollViewer.ScrollToVerticalOffset(verticalOffset);
                }
            }
            finally
            {
                // In finally, so tracking starts even if scrolling throws.
                onCompleted?.Invoke();
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// An Id gives the key as it is, trimmed; a label gives a key with a SearchScroll: prefix, so
    /// it cannot clash with an Id; with neither, the empty key turns tracking off.
    /// </summary>
    private static string ResolveSearchScrollStateKey(UiComponentDefinition? component)
    {
        if (!string.IsNullOrWhiteSpace(component?.Id))
        {
            return component.Id.Trim();
        }

        if (!string.IsNullOrWhiteSpace(component?.Label))
        {
            return $"SearchScroll:{component.Label.Trim()}";
        }

        return string.Empty;
    }

    private FrameworkElement BuildSearchScrollPanelFrame(
        UiComponentDefinition? component,
        FrameworkElement? header,
        FrameworkElement? contentHost,
        UiLayoutVisualBuilderOptions? options)
    {
        var fillAvailableHeight = options?.FillAvailableHeight == true;
        if (contentHost is not null)
        {
            // Without fill mode the content is capped at 620 units tall, so a long list scrolls
            // inside the panel and does not grow the page.
            contentHost.MaxHeight = fillAvailableHeight ? double.PositiveInfinity : 620;
            contentHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            contentHost.VerticalAlignment = fillAvailableHeight
                ? VerticalAlignment.Stretch
                : VerticalAlignment.Top;
        }

        Grid frameContent = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top
        };
        // A missing header collapses row 0 to zero height; the content row stretches only in fill
        // mode.
        frameContent.RowDefinitions.Add(new RowDefinition
        {
            Height = header is null ? new GridLength(0) : GridLength.Auto
        });
        frameContent.RowDefinitions.Add(new RowDefinition
        {
            Height = fillAvailableHeight ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
        });
        if (header is not null)
        {
            Grid.SetRow(header, 0);
            frameContent.Children.Add(header);
        }
        if (contentHost is not null)
        {
            Grid.SetRow(contentHost, 1);
            frameContent.Children.Add(contentHost);
        }

        // The frame gets CatalogTableColumnGap of padding; the label, when present, is added by
        // WrapScrollablePanelLabel.
        Border frame = CreateRuntimePanelFrame(frameContent, fillAvailableHeight, new Thickness(CatalogTableColumnGap));
        return WrapScrollablePanelLabel(component?.Label, frame, fillAvailableHeight);
    }

    private FrameworkElement? BuildSearchScrollToolbar(
        UiComponentDefinition? component,
        UiComponentDefinition? toolbarDefinition,
        UiLayoutVisualBuilderOptions? options,
        out HandyControl.Controls.SearchBar? searchBar)
    {
        // Set first, so every return path leaves the out parameter defined.
        searchBar = null;
        if (toolbarDefinition is null)
        {
            // A component with no toolbar definition gets the fixed search box and apply button.
            return BuildLegacySearchScrollToolbar(component, options, out searchBar);
        }

        var toolbarChildren = (toolbarDefinition.Children ?? [])
            .Where(child => child is not null)
            .ToList();
        if (toolbarChildren.Count == 0)
        {
            // A toolbar definition with no usable children means no toolbar at all, and searchBar
            // stays null.
            return null;
        }

        var childOptions = CreateToolbarChildOptions(options);
        var content = new Grid
        {
            Margin = new Thickness(0)
        };
        // Only the first search-type child takes the star column; a second search child is placed
        // like any other item.
        var searchNode = toolbarChildren.FirstOrDefault(child =>
            string.Equals(child.Type, "search", StringComparison.OrdinalIgnoreCase));
        var columnIndex = 0;
        if (searchNode is not null)
        {
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var searchElement = BuildNode(searchNode, childOptions);
            // The 10-unit gap after the search box is kept only when other toolbar items follow
            // it.
            searchElement.Margin = new Thickness(0, 0, toolbarChildren.Count > 1 ? 10 : 0, 0);
            searchElement.HorizontalAlignment = HorizontalAlignment.Stretch;
            searchElement.VerticalAlignment = VerticalAlignment.Center;
            // The SearchBar is found inside whatever BuildNode returned, so callers get it even
            // when it is wrapped.
            searchBar = FindDescendant<HandyControl.Controls.SearchBar>(searchElement);
            if (searchBar is not null)
            {
                // A search node without an explicit width is made to fill the star column; an
                // explicit width is kept.
                if (!searchNode.Width.HasValue)
                {
                    searchBar.Width = double.NaN;
                    searchBar.HorizontalAlignment = HorizontalAlignment.Stretch;
                }
            }

            Grid.SetColumn(searchElement, columnIndex++);
            content.Children.Add(searchElement);
        }

        // The other children keep their order and each takes an Auto column to the right of the
        // search box.
        foreach (var childNode in toolbarChildren)
        {
            if (ReferenceEquals(childNode, searchNode))
            {
                continue;
            }

            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var childElement = BuildNode(childNode, childOptions);
            // Every item but the first gets a 10-unit left gap; the first item after a search box
            // takes its gap from the box's right margin, so the items are spaced evenly.
            childElement.Margin = content.Children.Count > (searchNode is not null ? 1 : 0)
                ? new Thickness(10, 0, 0, 0)
                : new Thickness(0);
            childElement.VerticalAlignment = VerticalAlignment.Center;
            if (string.Equals(childNode.Type, "button", StringComparison.OrdinalIgnoreCase))
            {
                // Button nodes get the action-button styling on the Button found inside their
                // element.
                ApplyCategoryCheckAddActionButtonChrome(FindDescendant<Button>(childElement));
            }

            Grid.SetColumn(childElement, columnIndex++);
            content.Children.Add(childElement);
        }

        if (content.Children.Count == 0)
        {
            return null;
        }

        // Both toolbar forms share this frame: a 1-pixel bottom divider with 10 units of padding
        // above it and 6 units of margin below it.
        return new Border
        {
            Child = content,
            BorderBrush = CategoryCheckAddToolbarDividerBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 10),
            Margin = new Thickness(0, 0, 0, 6)
        };
    }

    private FrameworkElement BuildLegacySearchScrollToolbar(
        UiComponentDefinition? component,
        UiLayoutVisualBuilderOptions? options,
        out HandyControl.Controls.SearchBar? searchBar)
    {
        // Requires non-null options, which are dereferenced here. When interaction is off, the
        // search box ignores pointer input.
        searchBar = new HandyControl.Controls.SearchBar
        {
            Width = double.NaN,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = options!.AllowInteraction,
            IsRealTime = true
        };
        // Uses the component's placeholder and falls back to a fixed default when it is blank.
        HandyControl.Controls.InfoElement.SetPlaceholder(searchBar, string.IsNullOrWhiteSpace(component?.Placeholder) ? "搜索" : component!.Placeholder);
        ApplySearchBarChrome(searchBar);

        // The button text comes from the component's Text, with a fixed default when it is blank.
        var applyButton = CreatePrimaryActionButton(
            string.IsNullOrWhiteSpace(component?.Text) ? "读取" : component!.Text,
            options.AllowInteraction);
        applyButton.Margin = new Thickness(10, 0, 0, 0);

        var content = new Grid
        {
            Margin = new Thickness(0)
        };
        // The search box fills the star column and the button sits to its right at its natural
        // width.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(searchBar, 0);
        Grid.SetColumn(applyButton, 1);
        content.Children.Add(searchBar);
        content.Children.Add(applyButton);

        return new Border
        {
            Child = content,
            BorderBrush = CategoryCheckAddToolbarDividerBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 10),
            Margin = new Thickness(0, 0, 0, 6)
        };
    }
}
