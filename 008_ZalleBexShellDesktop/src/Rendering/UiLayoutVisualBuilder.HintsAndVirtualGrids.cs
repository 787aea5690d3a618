/*
 * Builds WPF elements for several layout component kinds: text labels, bordered empty-state hints,
 * grey skeleton sections for a loading workspace editor, and a virtualized ListBox for large grids
 * of action lines. Predicates decide which component types count as containers and whether a
 * subtree holds a grid big enough to virtualize. The grid path cuts the children into rows of the
 * column count and feeds those rows as items to a recycling ListBox. Each row is drawn by a data
 * template whose presenter receives this builder, the options and the row gap. The label helpers
 * compare an action line's caption with the label of its only input after stripping one trailing
 * verb suffix, so a duplicate caption can be merged or hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Rendering;

using Binding = System.Windows.Data.Binding;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Ids starting with "Workspace_SelectedTitle_" get title styling: a larger font size from a
    /// shared constant, SemiBold weight and a fixed dark slate color. Other text uses size 13 in
    /// LabelBrush. Blank text falls back to "文本". A null component or a null Width leaves MaxWidth
    /// at infinity, so the text only wraps at the width its parent gives it.
    /// </summary>
    private FrameworkElement BuildText(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        // The prefix test ignores case, so an id such as "workspace_selectedtitle_X" also gets
        // title styling.
        var isSectionActionLineTitle = !string.IsNullOrWhiteSpace(component?.Id) &&
                                       component.Id.StartsWith("Workspace_SelectedTitle_", StringComparison.OrdinalIgnoreCase);
        var textBlock = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(component?.Text) ? "文本" : component.Text,
            FontSize = isSectionActionLineTitle ? DeferredRuntimeSectionActionLineThreshold : 13,
            FontWeight = isSectionActionLineTitle ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = isSectionActionLineTitle
                ? new SolidColorBrush(Color.FromRgb(36, 49, 63))
                : LabelBrush,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = component?.Width ?? double.PositiveInfinity,
        };
        // The callback runs after all properties are set, so subscribers see the finished element.
        // It is invoked even when component is null.
        options?.OnElementBuilt?.Invoke(component, textBlock);
        return textBlock;
    }

    /// <summary>
    /// The text is used as given with no fallback, so a null or blank hint draws an empty bordered
    /// box.
    /// </summary>
    private static FrameworkElement BuildEmptyHint(string text)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = HintBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(CatalogOptionDrawerColumnGap),
            Child = new TextBlock
            {
                Text = text,
                Foreground = HintForegroundBrush,
                FontSize = 12,
            }
        };
    }

    /// <summary>
    /// The match ignores case but does not trim. A null component or a null Type becomes an empty
    /// string and gives false. A new container type is only treated as one once it is added to this
    /// list.
    /// </summary>
    private static bool IsContainer(UiComponentDefinition component)
    {
        var type = component?.Type ?? string.Empty;
        return string.Equals(type, "stack", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "row", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "group", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "grid-2", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "grid-3", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "scroll-view", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "search-scroll-panel", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "content-scroll-panel", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "section-switcher", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "check-add-panel", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "category-check-add-split", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "category-check-add-table-split", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "catalog-table", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "card", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "feature-card", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "toolbar", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "toggle-line", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "apply-line", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "feature-block", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "form-block", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "static-composer-form-row", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, "static-composer-perk-row", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only "info-tooltip" matches, ignoring case and without trimming, unlike the trimmed type
    /// test in HasLargeRuntimeActionGrid.
    /// </summary>
    private static bool IsInfoTooltip(UiComponentDefinition component)
    {
        return string.Equals(component?.Type, "info-tooltip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Depth-first search that returns true as soon as any node in the subtree, this one included,
    /// is a grid-2 or grid-3 with more children than the threshold and passes
    /// HasActionLineChildren. The type is trimmed and lowercased, so " Grid-3 " matches here even
    /// though IsContainer would not accept it.
    /// </summary>
    private static bool HasLargeRuntimeActionGrid(UiComponentDefinition component)
    {
        if (component == null)
        {
            return false;
        }

        var type = (component.Type ?? string.Empty).Trim().ToLowerInvariant();
        // The child count includes null entries. It is tested before HasActionLineChildren, so
        // small grids never reach that call.
        if ((type == "grid-2" || type == "grid-3") &&
            (component.Children?.Count ?? 0) > VirtualizedRuntimeGridActionLineThreshold &&
            HasActionLineChildren(component))
        {
            return true;
        }

        // Null children are recursed into as well and return false at the top of the call.
        foreach (var child in component.Children ?? new List<UiComponentDefinition>())
        {
            if (HasLargeRuntimeActionGrid(child))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The caller supplies childCount rather than this method reading component.Children, and the
    /// component's type is not checked here. The comparison is strict, so a grid with exactly the
    /// threshold number of children is built normally.
    /// </summary>
    private static bool ShouldVirtualizeRuntimeGridBuild(
        UiLayoutVisualBuilderOptions options,
        UiComponentDefinition component,
        int childCount)
    {
        return IsRuntimeInteractiveBuild(options) &&
               childCount > VirtualizedRuntimeGridActionLineThreshold &&
               HasActionLineChildren(component);
    }

    /// <summary>
    /// Stretching applies only in a runtime interactive build whose options ask to fill the
    /// available height. A null options object fails the second test.
    /// </summary>
    private static bool ShouldStretchVirtualizedRuntimeGroup(
        UiComponentDefinition component,
        UiLayoutVisualBuilderOptions options)
    {
        if (!IsRuntimeInteractiveBuild(options) || options?.FillAvailableHeight != true)
        {
            return false;
        }

        // Null entries are dropped before counting. A group holding [null, grid-3 with many action
        // lines] has one child and can stretch, while two non-null children never stretch.
        var children = (component?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child != null)
            .ToList();
        return children.Count == 1 && HasLargeRuntimeActionGrid(children[0]);
    }

    /// <summary>
    /// Lines that use a toggle switch keep their own trimmed label, or "锁定项" when it is blank.
    /// Other lines start from their label or "应用项". When the sole input's label is equivalent after
    /// normalization, the input's wording wins. Example: a line label "生命值修改" with input label
    /// "生命值" both normalize to "生命值", so "生命值" is returned.
    /// </summary>
    private static string ResolveActionLineDisplayLabel(UiComponentDefinition component, bool useToggleSwitch)
    {
        var fallbackLabel = useToggleSwitch ? "锁定项" : "应用项";
        var label = string.IsNullOrWhiteSpace(component?.Label) ? fallbackLabel : component.Label.Trim();
        if (useToggleSwitch)
        {
            return label;
        }
        var inputLabel = ResolveSingleInlineInputLabel(component);
        if (!string.IsNullOrWhiteSpace(inputLabel) &&
            AreSingleInputLabelsEquivalent(label, inputLabel))
        {
            return inputLabel;
        }
        return label;
    }

    /// <summary>
    /// Generic input labels "数值" or "值" are always hidden. Otherwise the field label is hidden when
    /// it matches the display label. Because ResolveActionLineDisplayLabel may already have
    /// returned the input label, that match then holds and the caption is not shown twice.
    /// </summary>
    private static bool ShouldSuppressSingleInlineFieldLabel(UiComponentDefinition component, string displayLabel)
    {
        var inputLabel = ResolveSingleInlineInputLabel(component);
        if (string.Equals(inputLabel, "数值", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(inputLabel, "值", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return !string.IsNullOrWhiteSpace(inputLabel) &&
               AreSingleInputLabelsEquivalent(displayLabel, inputLabel);
    }

    /// <summary>
    /// Null children are ignored, so a line with one real child among nulls still counts as having
    /// a single input. Zero, or two or more, non-null children give an empty string.
    /// </summary>
    private static string ResolveSingleInlineInputLabel(UiComponentDefinition component)
    {
        var children = (component?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child != null)
            .ToList();
        if (children.Count != 1)
        {
            return string.Empty;
        }
        // The ?? only skips null, so a whitespace Label is chosen over Text and trims to an empty
        // string.
        return (children[0].Label ?? children[0].Text ?? string.Empty).Trim();
    }

    /// <summary>
    /// After normalization the comparison is ordinal and case-sensitive. A blank left side never
    /// matches, so two blank labels are not equivalent.
    /// </summary>
    private static bool AreSingleInputLabelsEquivalent(string left, string right)
    {
        var normalizedLeft = NormalizeSingleInputLabel(left);
        var normalizedRight = NormalizeSingleInputLabel(right);
        return !string.IsNullOrWhiteSpace(normalizedLeft) &&
               string.Equals(normalizedLeft, normalizedRight, StringComparison.Ordinal);
    }

    /// <summary>
    /// At most one suffix is removed: the first one in array order that matches. Example: "X修改设置"
    /// does not end in "修改", does end in "设置", and becomes "X修改".
    /// </summary>
    private static string NormalizeSingleInputLabel(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        foreach (var suffix in new[] { "修改", "设置", "应用" })
        {
            // The length check keeps a label that is exactly a suffix, so "设置" stays "设置" instead
            // of becoming empty and failing every comparison.
            if (normalized.EndsWith(suffix, StringComparison.Ordinal) &&
                normalized.Length > suffix.Length)
            {
                normalized = normalized.Substring(0, normalized.Length - suffix.Length).Trim();
                break;
            }
        }
        return normalized;
    }

    /// <summary>
    /// Keys compare without regard to case, so keys that differ only in case share one stored
    /// offset.
    /// </summary>
    private readonly Dictionary<string, double> searchScrollVerticalOffsetsByKey =
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A zero or negative column count is raised to 1. With no children the empty hint replaces the
    /// list. Without a label the content is returned bare.
    /// </summary>
    private FrameworkElement BuildVirtualizedRuntimeGridColumns(
        UiComponentDefinition component,
        UiLayoutVisualBuilderOptions options,
        IReadOnlyList<UiComponentDefinition> children,
        int columns,
        string emptyHint,
        double rowGap)
    {
        var safeColumns = Math.Max(1, columns);
        var rows = BuildVirtualizedRuntimeGridRows(children, safeColumns);
        // The hint appears only when children is null or empty. Three null children with three
        // columns still give one row with no items, so a list is shown.
        var content = rows.Count == 0
            ? BuildEmptyHint(emptyHint)
            : CreateVirtualizedRuntimeGridList(rows, options, safeColumns, rowGap);
        if (string.IsNullOrWhiteSpace(component?.Label))
        {
            return content;
        }

        // The label sits in an Auto row and the content in a star row. The star row gives the list
        // a bounded height, which its ScrollViewer needs in order to scroll and virtualize.
        var host = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        host.Children.Add(new TextBlock
        {
            Text = component.Label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = LabelBrush,
            Margin = new Thickness(2, 0, 0, 8)
        });
        Grid.SetRow(content, 1);
        host.Children.Add(content);
        return host;
    }

    /// <summary>
    /// Chunks children by position. Example: 7 children with 3 columns start rows at indices 0, 3
    /// and 6, giving rows of 3, 3 and 1. Nulls are removed after each chunk is taken, so a row can
    /// be shorter than the column count, and later items do not move up to fill the gap.
    /// </summary>
    private static IReadOnlyList<VirtualizedRuntimeGridRow> BuildVirtualizedRuntimeGridRows(
        IReadOnlyList<UiComponentDefinition> children,
        int columns)
    {
        var rows = new List<VirtualizedRuntimeGridRow>();
        if (children == null || children.Count == 0)
        {
            return rows;
        }

        var safeColumns = Math.Max(1, columns);
        for (var index = 0; index < children.Count; index += safeColumns)
        {
            rows.Add(new VirtualizedRuntimeGridRow(
                children.Skip(index).Take(safeColumns).Where(child => child != null).ToList()));
        }

        return rows;
    }

    private ListBox CreateVirtualizedRuntimeGridList(
        IReadOnlyList<VirtualizedRuntimeGridRow> rows,
        UiLayoutVisualBuilderOptions options,
        int columns,
        double rowGap)
    {
        // Each item is a whole row, so virtualization realizes rows rather than single action
        // lines. Focus is disabled on the list itself.
        var list = new ListBox
        {
            ItemsSource = rows,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Focusable = false
        };
        // Hit testing is on only when AllowInteraction is exactly true. Without it, mouse clicks
        // and wheel input do not reach the rows.
        list.IsHitTestVisible = options?.AllowInteraction == true;
        // Item-based scrolling keeps the virtualizing panel active. Pixel scrolling would turn
        // ListBox virtualization off.
        ScrollViewer.SetCanContentScroll(list, true);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        // With horizontal scrolling disabled, each row is given the viewport width to share among
        // its columns.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(list, true);
        // Recycling reuses item containers and their row presenters for different rows while
        // scrolling, instead of creating new ones per row.
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Item);
        list.ItemContainerStyle = CreateVirtualizedRuntimeGridItemContainerStyle();
        list.ItemTemplate = CreateVirtualizedRuntimeGridRowTemplate(options, columns, rowGap);
        return list;
    }

    /// <summary>
    /// Removes all ListBoxItem chrome: padding, margin, border, background and the focus visual.
    /// The default template is replaced by a bare ContentPresenter, so rows show no selection or
    /// hover highlight. Every item gets the same automation name, "功能行".
    /// </summary>
    private static Style CreateVirtualizedRuntimeGridItemContainerStyle()
    {
        var style = new Style(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Control.PaddingProperty, new Thickness(0)),
                new Setter(FrameworkElement.MarginProperty, new Thickness(0)),
                new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                new Setter(Control.BackgroundProperty, Brushes.Transparent),
                new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                new Setter(UIElement.FocusableProperty, false),
                new Setter(System.Windows.Automation.AutomationProperties.NameProperty, "功能行")
            }
        };
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        // These TemplatedParent bindings pass the row item and the list's ItemTemplate through to
        // the presenter that replaces the default template.
        contentPresenter.SetBinding(ContentPresenter.ContentProperty,
            new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        contentPresenter.SetBinding(ContentPresenter.ContentTemplateProperty,
            new Binding("ContentTemplate") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        contentPresenter.SetBinding(ContentPresenter.ContentTemplateSelectorProperty,
            new Binding("ContentTemplateSelector") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        var template = new ControlTemplate(typeof(ListBoxItem))
        {
            VisualTree = contentPresenter
        };
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Each realized row creates a VirtualizedRuntimeGridRowPresenter given this builder, the
    /// options, the row gap and the column count, raised to at least 1, through UniformGrid's
    /// Columns property. The template keeps references to the builder and options for as long as
    /// the list uses it.
    /// </summary>
    private DataTemplate CreateVirtualizedRuntimeGridRowTemplate(
        UiLayoutVisualBuilderOptions options,
        int columns,
        double rowGap)
    {
        var template = new DataTemplate(typeof(VirtualizedRuntimeGridRow));
        var rowFactory = new FrameworkElementFactory(typeof(VirtualizedRuntimeGridRowPresenter));
        rowFactory.SetValue(VirtualizedRuntimeGridRowPresenter.BuilderProperty, this);
        rowFactory.SetValue(VirtualizedRuntimeGridRowPresenter.OptionsProperty, options);
        rowFactory.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, Math.Max(1, columns));
        rowFactory.SetValue(VirtualizedRuntimeGridRowPresenter.RowGapProperty, rowGap);
        template.VisualTree = rowFactory;
        return template;
    }

    /// <summary>
    /// Shows three fixed sections with 3, 5 and 5 placeholder rows. The component's contents are
    /// not read; it is only passed to OnElementBuilt.
    /// </summary>
    private FrameworkElement BuildWorkspaceEditorSkeleton(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.Children.Add(CreateSkeletonSection("状态", 3));
        panel.Children.Add(CreateSkeletonSection("基础属性", 5));
        panel.Children.Add(CreateSkeletonSection("战斗属性", 5));
        options?.OnElementBuilt?.Invoke(component, panel);
        return panel;
    }

    /// <summary>
    /// A blank title falls back to "编辑项". A rowCount of zero or less draws only the title.
    /// </summary>
    private static FrameworkElement CreateSkeletonSection(string title, int rowCount)
    {
        var inner = new StackPanel { Orientation = Orientation.Vertical };
        inner.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(title) ? "编辑项" : title,
            FontSize = CatalogOptionDrawerColumnGap,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(114, 128, 144)),
            Margin = new Thickness(0, 0, 0, 10)
        });
        for (var index = 0; index < rowCount; index++)
        {
            inner.Children.Add(CreateSkeletonRow(index));
        }

        // An alpha of 132 makes the near-white section background partly see-through.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(132, 248, 251, 253)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(CategoryCheckAddTableMinimumTrailingSpace),
            Margin = new Thickness(0, 0, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = inner
        };
    }

    /// <summary>
    /// Four columns: a 64-wide cell for the first block, a gap sized by a shared constant, a star
    /// column for the label bar, and a 110-wide value cell. The first row has no top margin and
    /// later rows sit 6 below the previous one.
    /// </summary>
    private static FrameworkElement CreateSkeletonRow(int index)
    {
        var row = new Grid
        {
            MinHeight = BuildingGridTileMaximumHeight,
            Margin = new Thickness(0, index == 0 ? 0 : 6, 0, 0)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CatalogTableColumnGap) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });

        var initialValue = CreateSkeletonBlock(58, 28, 8);
        Grid.SetColumn(initialValue, 0);
        row.Children.Add(initialValue);

        // Label widths cycle with the index: index 0 gives 140, 1 gives 158, 2 gives 176 and 3
        // gives 140 again, so stacked rows do not look identical.
        var label = CreateSkeletonBlock(140 + (index % 3) * 18, 13, 6);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 2);
        row.Children.Add(label);

        var value = CreateSkeletonBlock(100, 28, 8);
        Grid.SetColumn(value, 3);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Each block has a fixed size and is aligned left and centered vertically, so it never
    /// stretches to fill its column. Each call creates a new brush.
    /// </summary>
    private static Border CreateSkeletonBlock(double width, double height, double radius)
    {
        return new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Color.FromRgb(226, 235, 244)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
