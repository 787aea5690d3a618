/*
 * Turns layout component definitions into WPF elements for content scroll panels and search scroll
 * lists. BuildContentScrollPanel chooses one of two frames. A single workbench child or a section
 * switcher gets a pinned frame; anything else gets a height-capped scroll frame, built all at once
 * or spread over background dispatcher passes. In every case the result is finally wrapped in a
 * loading overlay when a visible loading indicator child exists. Both frame kinds share
 * CreateScrollablePanelFrame for the border and WrapScrollablePanelLabel for the optional title
 * row. The search list helpers pick the toolbar, project and flatten the remaining children into
 * items, and build a virtualized flat ListBox styled entirely in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Search;

namespace ZalleBex.Shell.Desktop.Rendering;

using Binding = System.Windows.Data.Binding;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Picks the toolbar child for a search scroll component. A toolbar whose Id matches top,
    /// header or search through ContainsAny wins, then the first toolbar, then null. Type matching
    /// ignores case, and a null component or child list yields no toolbar.
    /// </summary>
    private static UiComponentDefinition? ResolveSearchScrollToolbar(UiComponentDefinition component)
    {
        var toolbars = (component?.Children ?? new List<UiComponentDefinition>())
            .Where(child => string.Equals(child?.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return toolbars.FirstOrDefault(toolbar => ContainsAny(toolbar?.Id, "top", "header", "search"))
            ?? toolbars.FirstOrDefault();
    }

    /// <summary>
    /// Collects the item definitions shown below the toolbar, in child order. Only the chosen
    /// toolbar is skipped, by reference identity, so any other toolbar children remain items. Each
    /// child goes through the options' ResolveStructuredBlockContent hook; when the hook is absent
    /// or returns null the child is used as is, otherwise the projected result is flattened.
    /// Example: children [toolbar, A, B], where B projects to a stack of [B1, B2], give [A, B1,
    /// B2].
    /// </summary>
    private static IReadOnlyList<UiComponentDefinition> ResolveSearchScrollItemDefinitions(
        UiComponentDefinition component,
        UiComponentDefinition? toolbarDefinition,
        UiLayoutVisualBuilderOptions options)
    {
        var children = new List<UiComponentDefinition>();
        foreach (var child in component?.Children ?? new List<UiComponentDefinition>())
        {
            if (child == null || ReferenceEquals(child, toolbarDefinition))
            {
                continue;
            }

            var resolvedChild = options?.ResolveStructuredBlockContent?.Invoke(child);
            if (resolvedChild == null)
            {
                children.Add(child);
                continue;
            }

            children.AddRange(FlattenSearchScrollProjectedItems(resolvedChild));
        }

        return children;
    }

    /// <summary>
    /// Expands a projected item by one level only: a stack becomes its non-null children, any other
    /// type becomes a one-item list, and null becomes empty. Stacks nested inside the stack stay
    /// whole and are not expanded again.
    /// </summary>
    private static IReadOnlyList<UiComponentDefinition> FlattenSearchScrollProjectedItems(UiComponentDefinition? component)
    {
        if (component == null)
        {
            return Array.Empty<UiComponentDefinition>();
        }

        if (string.Equals(component.Type, "stack", StringComparison.OrdinalIgnoreCase))
        {
            return (component.Children ?? new List<UiComponentDefinition>())
                .Where(child => child != null)
                .ToList();
        }

        return new[] { component };
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree below source that returns the first element
    /// of type T; source itself is never tested. Only visual children count, so parts that have no
    /// visual tree yet are not found, and the result is null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject source) where T : DependencyObject
    {
        if (source == null)
        {
            return null;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(source);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(source, index);
            if (child is T typed)
            {
                return typed;
            }

            var nested = FindDescendant<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks visual parents starting from source itself, so source is returned when it is already a
    /// T; returns null at the root or for null input.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        DependencyObject? current = source;
        while (current != null)
        {
            if (current is T typed)
            {
                return typed;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Builds a content scroll panel from the component's non-null children and always returns it
    /// through WrapLoadingOverlay.
    /// </summary>
    private FrameworkElement BuildContentScrollPanel(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        var children = (component?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child != null)
            .ToList();
        // Only the last loading-indicator child is taken out and kept for the overlay; if several
        // exist, the earlier ones stay in the list as ordinary children.
        var loadingIndicator = children.LastOrDefault(IsLoadingIndicatorComponent);
        if (loadingIndicator != null)
        {
            children = children
                .Where(child => !ReferenceEquals(child, loadingIndicator))
                .ToList();
        }
        // A lone workbench child gets the pinned frame with no scroll viewer, so it is laid out at
        // the panel's size instead of inside an outer scroller.
        if (children.Count == 1 &&
            string.Equals(children[0]?.Type, "building-grid-workbench", StringComparison.OrdinalIgnoreCase))
        {
            return WrapLoadingOverlay(
                BuildPinnedContentPanelFrame(
                    component,
                    BuildNode(children[0], options),
                    options,
                    null),
                loadingIndicator,
                options);
        }

        // The first section switcher takes over the whole panel. Its header goes into the title
        // row as an accessory and its content fills a pinned frame, so no other child is built.
        // When BuildSectionSwitcherParts returns null, the switcher falls through to the normal
        // path and is built like any other child.
        var sectionSwitcherIndex = children.FindIndex(IsSectionSwitcherComponent);
        var sectionSwitcherParts = sectionSwitcherIndex >= 0
            ? BuildSectionSwitcherParts(children[sectionSwitcherIndex], options)
            : null;
        if (sectionSwitcherIndex >= 0 && sectionSwitcherParts != null)
        {
            // OnElementBuilt receives the header, not the content, as the element built for the
            // switcher definition.
            options?.OnElementBuilt?.Invoke(children[sectionSwitcherIndex], sectionSwitcherParts.Header);
            return WrapLoadingOverlay(
                BuildPinnedContentPanelFrame(component, sectionSwitcherParts.Content, options, sectionSwitcherParts.Header),
                loadingIndicator,
                options);
        }

        var body = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // When ShouldDeferRuntimeContentBuild agrees, only the first two children are built now.
        // With six children, items 0 and 1 appear at once, followed by a hint, and
        // AddDeferredContentChildren adds items 2 to 5 later, one per background pass.
        if (sectionSwitcherParts == null && ShouldDeferRuntimeContentBuild(options, children))
        {
            var immediateCount = Math.Min(2, children.Count);
            for (var index = 0; index < immediateCount; index++)
            {
                body.Children.Add(BuildNode(children[index], options));
            }

            var loadingHint = BuildDeferredContentHint();
            body.Children.Add(loadingHint);
            BeginDeferredRuntimeBuild(body, () => AddDeferredContentChildren(body, children, immediateCount, options, loadingHint));
        }
        else
        {
            for (var index = 0; index < children.Count; index++)
            {
                body.Children.Add(index == sectionSwitcherIndex && sectionSwitcherParts != null
                    ? sectionSwitcherParts.Content
                    : BuildNode(children[index], options));
            }

            // Trimming waits until the last child is in place; the deferred path trims at its own
            // final step instead.
            TrimTrailingChildMargin(body, Orientation.Vertical);
        }

        // An empty panel gets an empty-area hint so the frame is never blank; the deferred path
        // never reaches this with zero children because the loading hint is already present.
        if (body.Children.Count == 0)
        {
            body.Children.Add(BuildEmptyHint("当前滚动区还没有内容。"));
        }

        // Without FillAvailableHeight the scroll area is capped at 620 units of height; with it,
        // BuildScrollablePanelFrame lifts the cap.
        return WrapLoadingOverlay(
            BuildScrollablePanelFrame(
                component,
                header: null,
                body,
                panelHeight: 620d,
                options: options,
                headerAccessory: sectionSwitcherParts?.Header),
            loadingIndicator,
            options);
    }

    /// <summary>
    /// Adds one child per call starting at startIndex, then reschedules itself at Background
    /// dispatcher priority so input and rendering run between items. The chain stops silently once
    /// the list is exhausted, or when IsDeferredRuntimeBuildTargetConnected reports the body as not
    /// connected. Going through the dispatcher instead of direct recursion keeps long child lists
    /// from deepening the call stack, and the work always runs on the thread that owns body.
    /// </summary>
    private void AddDeferredContentChildren(
        StackPanel body,
        IReadOnlyList<UiComponentDefinition> children,
        int startIndex,
        UiLayoutVisualBuilderOptions? options,
        FrameworkElement? loadingHint)
    {
        if (body == null || children == null || startIndex >= children.Count)
        {
            return;
        }

        if (!IsDeferredRuntimeBuildTargetConnected(body))
        {
            return;
        }

        // The hint is removed before each add and put back afterwards, so it stays the last child
        // until the final item, after which it is not re-added.
        if (loadingHint != null && body.Children.Contains(loadingHint))
        {
            body.Children.Remove(loadingHint);
        }

        // Batch size is one: endIndex is startIndex + 1 capped at the count. For example,
        // startIndex 4 of 5 children builds index 4, trims margins and finishes.
        var endIndex = Math.Min(startIndex + 1, children.Count);
        for (var index = startIndex; index < endIndex; index++)
        {
            body.Children.Add(BuildNode(children[index], options));
        }

        if (endIndex >= children.Count)
        {
            TrimTrailingChildMargin(body, Orientation.Vertical);
            return;
        }

        if (loadingHint != null)
        {
            body.Children.Add(loadingHint);
        }

        body.Dispatcher.BeginInvoke(
            new Action(() => AddDeferredContentChildren(body, children, endIndex, options, loadingHint)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private static FrameworkElement BuildDeferredContentHint()
    {
        return new TextBlock
        {
            Text = "正在加载更多编辑项。",
            FontSize = 12d,
            Foreground = HintForegroundBrush,
            Margin = new Thickness(2d, 4d, 0d, 0d)
        };
    }

    /// <summary>
    /// Builds a two-row grid, an optional header and then a scroll viewer, inside the panel border
    /// and optional title row. Without FillAvailableHeight the grid sits at the top, the second row
    /// sizes to content, and the viewer grows up to panelHeight before it scrolls. With it, the
    /// second row takes the remaining star space and the viewer stretches with no cap.
    /// </summary>
    private FrameworkElement BuildScrollablePanelFrame(
        UiComponentDefinition component,
        FrameworkElement? header,
        FrameworkElement? scrollContent,
        double panelHeight,
        UiLayoutVisualBuilderOptions? options,
        FrameworkElement? headerAccessory = null)
    {
        var fillAvailableHeight = options?.FillAvailableHeight ?? false;
        var outerGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top
        };
        // A null header collapses row 0 to zero height so the scroll viewer starts at the top
        // edge.
        outerGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = header == null ? new GridLength(0d) : GridLength.Auto
        });
        outerGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = fillAvailableHeight ? new GridLength(1d, GridUnitType.Star) : GridLength.Auto
        });

        if (header != null)
        {
            Grid.SetRow(header, 0);
            outerGrid.Children.Add(header);
        }

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = fillAvailableHeight ? double.PositiveInfinity : panelHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
            Content = scrollContent
        };
        // A ScrollViewer measures its content with unlimited height, so Stretch alone cannot make
        // the content fill. Binding MinHeight to ViewportHeight makes the content at least as tall
        // as the visible area while still letting it grow and scroll.
        if (fillAvailableHeight && scrollContent != null)
        {
            BindingOperations.SetBinding(
                scrollContent,
                FrameworkElement.MinHeightProperty,
                new Binding(nameof(ScrollViewer.ViewportHeight))
                {
                    Source = scrollViewer,
                    Mode = BindingMode.OneWay
                });
        }

        Grid.SetRow(scrollViewer, 1);
        outerGrid.Children.Add(scrollViewer);
        // Registered with handledEventsToo set to true, so it runs even after another handler
        // marked the event handled. PreviewMouseWheel tunnels from the outside in, so the wheel is
        // left unhandled for a nested scroller that can scroll, and when this panel is at its end.
        // Handling the preview event also marks the bubbling MouseWheel as handled.
        scrollViewer.AddHandler(
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler((_, args) =>
            {
                // With nothing to scroll, the event is left unhandled so an enclosing scroller or
                // an inner control can still use it.
                if (args == null || scrollViewer.ScrollableHeight <= 0d)
                {
                    return;
                }

                var nestedScrollViewer = args.OriginalSource is Visual originalVisual
                    ? FindAncestor<ScrollViewer>(originalVisual)
                    : null;
                if (nestedScrollViewer != null &&
                    !ReferenceEquals(nestedScrollViewer, scrollViewer) &&
                    nestedScrollViewer.ScrollableHeight > 0d)
                {
                    return;
                }

                if ((args.Delta > 0 && scrollViewer.VerticalOffset <= 0d) ||
                    (args.Delta < 0 && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight))
                {
                    return;
                }

                // One WPF wheel notch is 120 delta units, and each notch becomes one LineUp or
                // LineDown. Delta 240 gives two lines up and Delta -120 one line down. A
                // fine-grained Delta of 40 still moves one line because of the Math.Max floor.
                var notchCount = Math.Max(1, Math.Abs(args.Delta) / 120);
                for (var index = 0; index < notchCount; index++)
                {
                    if (args.Delta > 0)
                    {
                        scrollViewer.LineUp();
                    }
                    else
                    {
                        scrollViewer.LineDown();
                    }
                }

                args.Handled = true;
            }),
            true);

        var wrapper = CreateScrollablePanelFrame(component, outerGrid, fillAvailableHeight);
        return WrapScrollablePanelLabel(component?.Label, wrapper, fillAvailableHeight, headerAccessory);
    }

    /// <summary>
    /// Frames content without a scroll viewer, so the content is laid out at the frame's size.
    /// Content is forced to stretch horizontally, and vertically too in fill mode; a null content
    /// is replaced by the empty-area hint.
    /// </summary>
    private FrameworkElement BuildPinnedContentPanelFrame(
        UiComponentDefinition component,
        FrameworkElement? content,
        UiLayoutVisualBuilderOptions? options,
        FrameworkElement? headerAccessory)
    {
        var fillAvailableHeight = options?.FillAvailableHeight ?? false;
        if (content != null)
        {
            content.HorizontalAlignment = HorizontalAlignment.Stretch;
            content.VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        }

        var shell = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top
        };
        if (content != null)
        {
            shell.Children.Add(content);
        }
        else
        {
            shell.Children.Add(BuildEmptyHint("当前滚动区还没有内容。"));
        }

        var wrapper = CreateScrollablePanelFrame(component, shell, fillAvailableHeight);
        return WrapScrollablePanelLabel(component?.Label, wrapper, fillAvailableHeight, headerAccessory);
    }

    /// <summary>
    /// Frameless chrome gets a transparent border with no padding or border thickness. Everything
    /// else goes to CreateRuntimePanelFrame with a uniform CatalogTableColumnGap thickness. Both
    /// branches return a Border, so callers treat them alike.
    /// </summary>
    private static Border CreateScrollablePanelFrame(
        UiComponentDefinition component,
        FrameworkElement child,
        bool fillAvailableHeight)
    {
        if (IsFramelessChrome(component))
        {
            return new Border
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0d),
                Padding = new Thickness(0d),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
                Child = child
            };
        }

        return CreateRuntimePanelFrame(child, fillAvailableHeight, new Thickness(CatalogTableColumnGap));
    }

    /// <summary>
    /// Adds a title row above the frame when there is a label or an accessory; with neither, the
    /// wrapper is returned untouched. The title row is auto-sized and the frame row follows the
    /// same fill rule as the frame, so the title never scrolls with the content.
    /// </summary>
    private static FrameworkElement WrapScrollablePanelLabel(
        string? label,
        FrameworkElement? wrapper,
        bool fillAvailableHeight,
        FrameworkElement? accessory = null)
    {
        if (string.IsNullOrWhiteSpace(label) && accessory == null)
        {
            return wrapper!;
        }

        if (wrapper != null)
        {
            wrapper.HorizontalAlignment = HorizontalAlignment.Stretch;
            wrapper.VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        }

        var panel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top
        };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition
        {
            Height = fillAvailableHeight ? new GridLength(1d, GridUnitType.Star) : GridLength.Auto
        });

        // The two-unit left inset applies only when a label is shown, and the 10-unit bottom
        // margin separates the title row from the frame.
        var labelRow = new Grid
        {
            Margin = new Thickness(string.IsNullOrWhiteSpace(label) ? 0d : 2d, 0d, 0d, 10d)
        };
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        if (!string.IsNullOrWhiteSpace(label))
        {
            var labelTextBlock = new TextBlock
            {
                Text = label,
                FontSize = CatalogOptionDrawerColumnGap,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelTextBlock, 0);
            labelRow.Children.Add(labelTextBlock);
        }

        // An accessory without an explicit Width (NaN) stretches across the star column, while one
        // with a fixed Width keeps it and hugs the left. A 30-unit gap follows a label; there is
        // none when the accessory stands alone.
        if (accessory != null)
        {
            accessory.HorizontalAlignment = double.IsNaN(accessory.Width)
                ? HorizontalAlignment.Stretch
                : HorizontalAlignment.Left;
            accessory.VerticalAlignment = VerticalAlignment.Center;
            accessory.Margin = new Thickness(string.IsNullOrWhiteSpace(label) ? 0d : 30d, 0d, 0d, 0d);
            Grid.SetColumn(accessory, 1);
            labelRow.Children.Add(accessory);
        }

        Grid.SetRow(labelRow, 0);
        panel.Children.Add(labelRow);

        if (wrapper != null)
        {
            Grid.SetRow(wrapper, 1);
            panel.Children.Add(wrapper);
        }

        return panel;
    }

    private static bool IsLoadingIndicatorComponent(UiComponentDefinition? component)
    {
        return string.Equals(component?.Type, "loading-indicator", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stacks a loading indicator over the content when the indicator definition is visible.
    /// Content and indicator share one grid cell, with the indicator on top at ZIndex 1. The
    /// content stays in the tree but stops receiving mouse input.
    /// </summary>
    private FrameworkElement? WrapLoadingOverlay(
        FrameworkElement? content,
        UiComponentDefinition? loadingIndicator,
        UiLayoutVisualBuilderOptions? options)
    {
        if (content == null || loadingIndicator == null || !IsLoadingIndicatorVisible(loadingIndicator))
        {
            return content;
        }

        content.IsHitTestVisible = false;
        var host = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        host.Children.Add(content);

        var indicator = BuildLoadingIndicator(loadingIndicator, options);
        if (indicator != null)
        {
            Panel.SetZIndex(indicator, 1);
            host.Children.Add(indicator);
        }

        return host;
    }

    /// <summary>
    /// Value works as an on/off flag cut at 0.5: 1 shows, 0 and 0.5 hide, and a missing value
    /// shows, so an indicator without a value is visible.
    /// </summary>
    private static bool IsLoadingIndicatorVisible(UiComponentDefinition? component)
    {
        if (component == null)
        {
            return false;
        }

        if (component.Value.HasValue)
        {
            return component.Value.Value > 0.5d;
        }

        return true;
    }

    private static bool IsSectionSwitcherComponent(UiComponentDefinition component)
    {
        return string.Equals(component?.Type, "section-switcher", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes a fixed-size button that, with allowInteraction false, still renders but ignores mouse
    /// hits. The ButtonPrimary style is applied only when the application resource lookup finds a
    /// Style; otherwise the default button style remains.
    /// </summary>
    private static Button CreatePrimaryActionButton(string content, bool allowInteraction)
    {
        var button = new Button
        {
            Content = content ?? string.Empty,
            Width = CompactActionButtonWidth,
            Height = 30d,
            IsHitTestVisible = allowInteraction
        };

        if (Application.Current.TryFindResource("ButtonPrimary") is Style primaryButtonStyle)
        {
            button.Style = primaryButtonStyle;
        }

        return button;
    }
    /// <summary>
    /// Builds the list for search scroll items, with single selection and a transparent, borderless
    /// look.
    /// </summary>
    private static ListBox CreateSearchScrollListBox(bool allowInteraction)
    {
        var listBox = new ListBox
        {
            BorderThickness = new Thickness(0d),
            Background = Brushes.Transparent,
            Padding = new Thickness(0d),
            IsHitTestVisible = allowInteraction,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            SelectionMode = SelectionMode.Single
        };
        // Item-based scrolling is kept on because UI virtualization depends on it. In Recycling
        // mode containers are reused as the user scrolls, so per-item visuals must come from the
        // style and data template, not from values set on a container.
        ScrollViewer.SetCanContentScroll(listBox, true);
        ScrollViewer.SetVerticalScrollBarVisibility(listBox, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(listBox, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(listBox, true);
        VirtualizingPanel.SetVirtualizationMode(listBox, VirtualizationMode.Recycling);
        listBox.ItemContainerStyle = CreateZalleBexFlatListItemStyle(
            new Thickness(8d, 8d, 8d, 8d),
            CatalogOptionDrawerColumnGap);
        listBox.ItemTemplate = BuildZalleBexFlatListItemDataTemplate();

        return listBox;
    }

    /// <summary>
    /// Item container style that is transparent at rest, with triggers for hover, selected, and
    /// selected while hovered. When several triggers apply, the later one wins, so the MultiTrigger
    /// added last gives the selected-hover brush instead of the plain selected one.
    /// FocusVisualStyle is cleared so keyboard focus draws no dashed outline.
    /// </summary>
    private static Style CreateZalleBexFlatListItemStyle(Thickness padding, double fontSize)
    {
        var style = new Style(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, padding),
                new Setter(FrameworkElement.MarginProperty, new Thickness(0d, 2d, 0d, 2d)),
                new Setter(Control.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.BorderBrushProperty, Brushes.Transparent),
                new Setter(Control.BorderThicknessProperty, new Thickness(0d)),
                new Setter(Control.FontSizeProperty, fontSize),
                new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(44, 58, 72))),
                new Setter(FrameworkElement.CursorProperty, Cursors.Hand),
                new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                new Setter(Control.TemplateProperty, BuildZalleBexFlatListItemTemplate())
            }
        };

        var hoverTrigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectableItemHoverBackgroundBrush));
        style.Triggers.Add(hoverTrigger);

        var selectedTrigger = new Trigger
        {
            Property = ListBoxItem.IsSelectedProperty,
            Value = true
        };
        selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectableItemSelectedBackgroundBrush));
        style.Triggers.Add(selectedTrigger);

        var selectedHoverTrigger = new MultiTrigger();
        selectedHoverTrigger.Conditions.Add(new Condition(ListBoxItem.IsSelectedProperty, true));
        selectedHoverTrigger.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
        selectedHoverTrigger.Setters.Add(new Setter(
            Control.BackgroundProperty,
            SelectableItemSelectedHoverBackgroundBrush));
        style.Triggers.Add(selectedHoverTrigger);

        return style;
    }

    /// <summary>
    /// Replaces the ListBoxItem template with a rounded Border whose Background is bound to the
    /// item's Background; without that binding the trigger brushes would have no visible effect.
    /// The presenter uses Padding as its margin, so the 8-unit padding from
    /// CreateSearchScrollListBox insets each item's content.
    /// </summary>
    private static ControlTemplate BuildZalleBexFlatListItemTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10d));
        border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Control.Background))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ContentControl.Content))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        presenter.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding(nameof(ContentControl.ContentTemplate))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        presenter.SetBinding(ContentPresenter.ContentTemplateSelectorProperty, new Binding(nameof(ContentControl.ContentTemplateSelector))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        presenter.SetBinding(FrameworkElement.MarginProperty, new Binding(nameof(Control.Padding))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding(nameof(Control.HorizontalContentAlignment))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        presenter.SetBinding(FrameworkElement.VerticalAlignmentProperty, new Binding(nameof(Control.VerticalContentAlignment))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        border.AppendChild(presenter);

        return new ControlTemplate(typeof(ListBoxItem))
        {
            VisualTree = border
        };
    }

    /// <summary>
    /// Shared data template for list items. Text binds to the DisplayText path by name, so the path
    /// is resolved only at runtime against the item.
    /// </summary>
    private static DataTemplate BuildZalleBexFlatListItemDataTemplate()
    {
        var template = new DataTemplate(typeof(SearchScrollListItemViewModel));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("DisplayText"));
        text.SetValue(TextBlock.FontSizeProperty, 15d);
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(40, 55, 72)));
        text.SetValue(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Left);
        text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        template.VisualTree = text;
        return template;
    }

    /// <summary>
    /// Maps a definition to a list item view model. The search index is built once here from the
    /// searchable text. IsCompleted is true only for a Value above zero; a null component or a
    /// missing Value counts as zero.
    /// </summary>
    private static SearchScrollListItemViewModel BuildSearchScrollListItem(UiComponentDefinition component)
    {
        var label = ResolveDisplayText(component);
        return new SearchScrollListItemViewModel(
            component: component,
            displayText: label,
            searchText: UiSearchTextMatcher.BuildSearchIndex(ResolveSearchableText(component)),
            isSelected: (component?.Value ?? 0d) > 0d);
    }
}
