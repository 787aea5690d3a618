/*
 * Supplies the nested helper types the layout builder uses for category pickers: row models, list
 * entries, an identity comparer, a sort-arrow glyph, a text cell with an overflow tooltip, and the
 * width state of a resizable table. A picker row computes its text, sort keys, brushes and font
 * settings once when it is built. Group header rows get blank metadata and can never be selected.
 * CategoryCheckAddTableColumnState keeps the name, quality, secondary and metadata column widths
 * clamped against the measured width, and raises one burst of change notifications so bound column
 * lengths and text margins update together. OverflowTooltipTextBlock shows its text on one line,
 * trimmed to fit, and offers the full text as a tooltip only when the text is wider than the cell
 * or had line breaks, tabs or runs of spaces collapsed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Search;
namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        private sealed partial class CategoryCheckAddItemDefinition : INotifyPropertyChanged
        {
            /// <summary>
            /// Computes every display, sort and style value once; all of them are get-only, so a
            /// row never restyles after it is built. In each column group the text is resolved
            /// first, because the sort value, brush and font settings that follow take that text as
            /// input. Header rows skip the resolvers and get empty text, null sort values,
            /// LabelBrush, normal weight and size 13.
            /// </summary>
            private CategoryCheckAddItemDefinition(
                string id,
                string displayText,
                string searchText,
                UiComponentDefinition definition,
                bool isGroupHeader)
            {
                // Null strings become empty so bindings and search matching never see null;
                // definition is stored as given, without a null check.
                Id = id ?? string.Empty;
                DisplayText = displayText ?? string.Empty;
                SearchText = searchText ?? string.Empty;
                Definition = definition;
                IsGroupHeader = isGroupHeader;
                // IsSelectable is always the inverse of IsGroupHeader, and SetIsSelected relies on
                // this to keep headers unselected.
                IsSelectable = !isGroupHeader;
                QualityText = isGroupHeader
                    ? string.Empty
                    : ResolveCategoryCheckAddItemQualityText(definition);
                // The sort resolver receives the already resolved QualityText, so QualityText must
                // be assigned before this line.
                QualitySortValue = isGroupHeader
                    ? (double?)null
                    : ResolveCategoryCheckAddItemQualitySortValue(definition, QualityText);
                // The quality colour comes from the same metadata-brush resolver that
                // MetadataForeground uses below, fed with the quality text instead.
                QualityForeground = isGroupHeader
                    ? LabelBrush
                    : ResolveCategoryCheckAddItemMetadataBrush(QualityText);
                QualityFontWeight = isGroupHeader
                    ? FontWeights.Normal
                    : ResolveCategoryCheckAddItemQualityFontWeight(QualityText);
                // Header rows use a fixed size of 13, the same value OverflowTooltipTextBlock uses
                // as its default FontSize.
                QualityFontSize = isGroupHeader
                    ? 13d
                    : ResolveCategoryCheckAddItemQualityFontSize(QualityText);
                SecondaryMetadataText = isGroupHeader
                    ? string.Empty
                    : ResolveCategoryCheckAddItemSecondaryMetadataText(definition);
                SecondaryMetadataSortValue = isGroupHeader
                    ? (double?)null
                    : ResolveCategoryCheckAddItemSecondaryMetadataSortValue(definition, SecondaryMetadataText);
                // The secondary metadata brush and weight resolvers take both the definition and
                // the text, while the quality and metadata ones take only the text.
                SecondaryMetadataForeground = isGroupHeader
                    ? LabelBrush
                    : ResolveCategoryCheckAddItemSecondaryMetadataBrush(definition, SecondaryMetadataText);
                SecondaryMetadataFontWeight = isGroupHeader
                    ? FontWeights.Normal
                    : ResolveCategoryCheckAddItemSecondaryMetadataFontWeight(definition, SecondaryMetadataText);
                MetadataText = isGroupHeader
                    ? string.Empty
                    : ResolveCategoryCheckAddItemMetadataText(definition);
                MetadataSortValue = isGroupHeader
                    ? (double?)null
                    : ResolveCategoryCheckAddItemMetadataSortValue(definition, MetadataText);
                MetadataForeground = isGroupHeader
                    ? LabelBrush
                    : ResolveCategoryCheckAddItemMetadataBrush(MetadataText);
                MetadataFontWeight = isGroupHeader
                    ? FontWeights.Normal
                    : ResolveCategoryCheckAddItemMetadataFontWeight(MetadataText);
            }

            /// <summary>
            /// Builds a non-selectable header row with an empty Id. Its search text is built from
            /// the header label with UiSearchTextMatcher.BuildSearchIndex, so a header label can
            /// take part in search matching like any other row.
            /// </summary>
            public static CategoryCheckAddItemDefinition CreateGroupHeader(
                string displayText,
                UiComponentDefinition definition)
            {
                return new CategoryCheckAddItemDefinition(
                    string.Empty,
                    displayText,
                    UiSearchTextMatcher.BuildSearchIndex(displayText),
                    definition,
                    true);
            }

            public string Id { get; }
            public string DisplayText { get; }
            public string SearchText { get; }
            public string QualityText { get; }
            public double? QualitySortValue { get; }
            public Brush QualityForeground { get; }
            public FontWeight QualityFontWeight { get; }
            public double QualityFontSize { get; }
            public string SecondaryMetadataText { get; }
            public double? SecondaryMetadataSortValue { get; }
            public Brush SecondaryMetadataForeground { get; }
            public FontWeight SecondaryMetadataFontWeight { get; }
            public string MetadataText { get; }
            public double? MetadataSortValue { get; }
            public Brush MetadataForeground { get; }
            public FontWeight MetadataFontWeight { get; }
            public UiComponentDefinition Definition { get; }
            public bool IsGroupHeader { get; }
            public bool IsSelectable { get; }
            /// <summary>
            /// The setter always notifies; SetIsSelected is the route that can skip the
            /// PropertyChanged event.
            /// </summary>
            public bool IsSelected
            {
                get => isSelected;
                set => SetIsSelected(value, true);
            }

            /// <summary>
            /// Forces the value to false on rows that are not selectable, so a header stays
            /// unselected even when a binding or a select-all pushes true. It returns early when
            /// nothing changes, so no event is raised. With notify false the field changes
            /// silently. Example: calling it on a header with true makes value false; if isSelected
            /// is already false the method returns and raises nothing.
            /// </summary>
            public void SetIsSelected(bool value, bool notify)
            {
                if (!IsSelectable)
                {
                    value = false;
                }

                if (isSelected == value)
                {
                    return;
                }

                isSelected = value;
                if (notify)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Entry for the category list: Id and Label are never null; Definition is kept as passed.
        /// </summary>
        private sealed class CategoryCheckAddCategoryListItem
        {
            public CategoryCheckAddCategoryListItem(
                string id,
                string label,
                UiComponentDefinition definition)
            {
                Id = id ?? string.Empty;
                Label = label ?? string.Empty;
                Definition = definition;
            }

            public string Id { get; }
            public string Label { get; }
            public UiComponentDefinition Definition { get; }
        }

        /// <summary>
        /// Compares definitions by object identity only, whatever Equals override
        /// UiComponentDefinition may have. Two distinct instances with equal contents therefore
        /// stay separate keys in a dictionary or set.
        /// </summary>
        private sealed class ReferenceEqualityComparer
            : IEqualityComparer<UiComponentDefinition>
        {
            public static readonly ReferenceEqualityComparer Instance = new();

            public bool Equals(UiComponentDefinition? x, UiComponentDefinition? y)
            {
                return ReferenceEquals(x, y);
            }

            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash, which agrees with
            /// ReferenceEquals in Equals; null maps to 0.
            /// </summary>
            public int GetHashCode(UiComponentDefinition obj)
            {
                return obj is null
                    ? 0
                    : RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Sort indicator for a table header. When idle it shows two dimmed arrows stacked up and
        /// down; when active it shows one arrow pointing in the sort direction.
        /// </summary>
        private sealed class CategoryCheckAddSortGlyph : Grid
        {
            private readonly Path idleUpArrow;
            private readonly Path idleDownArrow;
            private readonly Path activeArrow;

            /// <summary>
            /// The glyph is square, with both sides set by CatalogOptionDrawerColumnGap, and sits 5
            /// px to the right of the header text.
            /// </summary>
            public CategoryCheckAddSortGlyph()
            {
                Width = CatalogOptionDrawerColumnGap;
                Height = CatalogOptionDrawerColumnGap;
                Margin = new Thickness(5, 0, 0, 0);
                VerticalAlignment = VerticalAlignment.Center;

                idleUpArrow = CreateArrow(
                    CatalogTableSortUpGeometry,
                    VerticalAlignment.Top,
                    new Thickness(0, 2, 0, 0));
                idleDownArrow = CreateArrow(
                    CatalogTableSortDownGeometry,
                    VerticalAlignment.Bottom,
                    new Thickness(0, 0, 0, 2));
                // The active arrow starts hidden with the up geometry; SetState swaps its Data to
                // match the sort direction each time the glyph becomes active.
                activeArrow = CreateArrow(
                    CatalogTableSortUpGeometry,
                    VerticalAlignment.Center,
                    new Thickness(0));
                activeArrow.Visibility = Visibility.Collapsed;

                Children.Add(idleUpArrow);
                Children.Add(idleDownArrow);
                Children.Add(activeArrow);
                // Every new glyph starts idle; the ascending argument is ignored while inactive.
                SetState(false, true);
            }

            /// <summary>
            /// Active: hides both idle arrows and shows one arrow, up for ascending and down for
            /// descending, in the active brush at full opacity. Inactive: hides the active arrow
            /// and shows both idle arrows in the idle brush at 0.72 opacity. Each branch sets every
            /// visibility it relies on, so calls can come in any order.
            /// </summary>
            public void SetState(bool active, bool ascending)
            {
                if (active)
                {
                    idleUpArrow.Visibility = Visibility.Collapsed;
                    idleDownArrow.Visibility = Visibility.Collapsed;
                    activeArrow.Visibility = Visibility.Visible;
                    activeArrow.Data = ascending
                        ? CatalogTableSortUpGeometry
                        : CatalogTableSortDownGeometry;
                    activeArrow.Fill = CatalogTableSortActiveBrush;
                    activeArrow.Opacity = 1;
                    return;
                }

                activeArrow.Visibility = Visibility.Collapsed;
                idleUpArrow.Visibility = Visibility.Visible;
                idleDownArrow.Visibility = Visibility.Visible;
                idleUpArrow.Fill = CatalogTableSortIdleBrush;
                idleDownArrow.Fill = CatalogTableSortIdleBrush;
                idleUpArrow.Opacity = 0.72;
                idleDownArrow.Opacity = 0.72;
            }

            /// <summary>
            /// Stretch.Fill scales the geometry into the 8 by 5 box whatever its own coordinates
            /// are, so the up and down geometries render at the same size.
            /// </summary>
            private static Path CreateArrow(
                Geometry data,
                VerticalAlignment verticalAlignment,
                Thickness margin)
            {
                return new Path
                {
                    Data = data,
                    Width = 8,
                    Height = 5,
                    Stretch = Stretch.Fill,
                    Fill = CatalogTableSortIdleBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = verticalAlignment,
                    Margin = margin,
                    SnapsToDevicePixels = true
                };
            }
        }

        /// <summary>
        /// Text cell that shows its text on one line with a character ellipsis and shows the full,
        /// uncollapsed text in a tooltip only when something is hidden.
        /// </summary>
        private sealed class OverflowTooltipTextBlock : Grid
        {
            /// <summary>
            /// Measured text must exceed the cell width by more than this 1 px before it counts as
            /// overflow, so sub-pixel rounding does not raise a tooltip.
            /// </summary>
            private const double OverflowTolerance = 1d;

            /// <summary>
            /// All four properties share OnTextVisualPropertyChanged, so any change is copied to
            /// the inner TextBlock and the tooltip is evaluated again.
            /// </summary>
            public static readonly DependencyProperty TextProperty =
                DependencyProperty.Register(
                    nameof(Text),
                    typeof(string),
                    typeof(OverflowTooltipTextBlock),
                    new PropertyMetadata(
                        string.Empty,
                        OnTextVisualPropertyChanged));

            /// <summary>
            /// Defaults to CategoryCheckAddDescriptionMetadataBrush; UpdateTextVisual also falls
            /// back to it when Foreground is set to null.
            /// </summary>
            public static readonly DependencyProperty ForegroundProperty =
                DependencyProperty.Register(
                    nameof(Foreground),
                    typeof(Brush),
                    typeof(OverflowTooltipTextBlock),
                    new PropertyMetadata(
                        CategoryCheckAddDescriptionMetadataBrush,
                        OnTextVisualPropertyChanged));

            public static readonly DependencyProperty FontSizeProperty =
                DependencyProperty.Register(
                    nameof(FontSize),
                    typeof(double),
                    typeof(OverflowTooltipTextBlock),
                    new PropertyMetadata(
                        13d,
                        OnTextVisualPropertyChanged));

            public static readonly DependencyProperty FontWeightProperty =
                DependencyProperty.Register(
                    nameof(FontWeight),
                    typeof(FontWeight),
                    typeof(OverflowTooltipTextBlock),
                    new PropertyMetadata(
                        FontWeights.Normal,
                        OnTextVisualPropertyChanged));

            private readonly System.Windows.Controls.ToolTip overflowToolTip;
            private readonly System.Windows.Controls.TextBlock overflowToolTipText;
            private readonly System.Windows.Controls.TextBlock textBlock;

            public OverflowTooltipTextBlock()
            {
                // A transparent background, unlike a null one, makes the whole Grid hit-testable
                // in WPF, so hovering over empty space beside short text still reaches the tooltip
                // logic.
                Background = Brushes.Transparent;
                // The inner TextBlock is not hit-testable, so mouse input and tooltip handling
                // fall to the Grid that owns the tooltip.
                textBlock = new System.Windows.Controls.TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                    IsHitTestVisible = false
                };
                // Tooltip text wraps at 620 px, so very long values show as a block instead of one
                // line as wide as the screen.
                overflowToolTipText = new System.Windows.Controls.TextBlock
                {
                    MaxWidth = 620,
                    TextWrapping = TextWrapping.Wrap
                };
                overflowToolTip = new System.Windows.Controls.ToolTip
                {
                    Content = overflowToolTipText
                };
                ToolTip = overflowToolTip;
                // The first show waits CategoryCheckAddSearchDebounceMilliseconds. A between-show
                // delay of 0 makes neighbouring cells show their tooltips at once, and a show
                // duration of 120000 ms keeps a tooltip up for two minutes.
                System.Windows.Controls.ToolTipService.SetInitialShowDelay(
                    this,
                    CategoryCheckAddSearchDebounceMilliseconds);
                System.Windows.Controls.ToolTipService.SetBetweenShowDelay(this, 0);
                System.Windows.Controls.ToolTipService.SetShowDuration(this, 120000);
                Children.Add(textBlock);

                // Visuals are applied again on Loaded because overflow needs a real ActualWidth,
                // which is 0 before layout.
                Loaded += (_, _) =>
                {
                    UpdateTextVisual();
                    UpdateOverflowToolTip();
                };
                // Closing the tooltip on Unloaded stops it from staying open after the cell leaves
                // the visual tree.
                Unloaded += (_, _) => overflowToolTip.IsOpen = false;
                // Column resizing changes the cell width, so whether the text fits has to be
                // checked again.
                SizeChanged += (_, _) => UpdateOverflowToolTip();
                // Marking ToolTipOpening as handled cancels the tooltip, so it appears only when
                // UpdateOverflowToolTip reports hidden content.
                ToolTipOpening += (_, args) =>
                {
                    if (!UpdateOverflowToolTip())
                    {
                        args.Handled = true;
                    }
                };
            }

            public string Text
            {
                get => (string)GetValue(TextProperty);
                set => SetValue(TextProperty, value);
            }

            public Brush Foreground
            {
                get => (Brush)GetValue(ForegroundProperty);
                set => SetValue(ForegroundProperty, value);
            }

            public double FontSize
            {
                get => (double)GetValue(FontSizeProperty);
                set => SetValue(FontSizeProperty, value);
            }

            public FontWeight FontWeight
            {
                get => (FontWeight)GetValue(FontWeightProperty);
                set => SetValue(FontWeightProperty, value);
            }

            /// <summary>
            /// Registered only on this type, so the cast of dependencyObject always holds.
            /// </summary>
            private static void OnTextVisualPropertyChanged(
                DependencyObject dependencyObject,
                DependencyPropertyChangedEventArgs e)
            {
                ((OverflowTooltipTextBlock)dependencyObject).UpdateTextVisual();
            }

            /// <summary>
            /// The visible text is the collapsed single-line form, while the tooltip keeps the
            /// original Text. Font settings are copied here because the inner TextBlock is not
            /// bound to this control's properties.
            /// </summary>
            private void UpdateTextVisual()
            {
                textBlock.Text = CollapseInlineText(Text);
                textBlock.Foreground = Foreground ?? CategoryCheckAddDescriptionMetadataBrush;
                textBlock.FontSize = FontSize;
                textBlock.FontWeight = FontWeight;
                UpdateOverflowToolTip();
            }

            /// <summary>
            /// Returns whether a tooltip should show and sets its text to the full source text or
            /// to empty. It returns false when the collapsed text is blank or before layout
            /// (ActualWidth 0). Otherwise there are two triggers: the text is wider than the cell,
            /// or collapsing changed it. Example: "Red\nBlue" displays as "Red Blue"; the strings
            /// differ, so the tooltip shows the original with its line break even when the cell is
            /// wide enough.
            /// </summary>
            private bool UpdateOverflowToolTip()
            {
                string sourceText = Text ?? string.Empty;
                string inlineText = CollapseInlineText(sourceText);
                if (string.IsNullOrWhiteSpace(inlineText)
                    || ActualWidth <= 0)
                {
                    overflowToolTipText.Text = string.Empty;
                    return false;
                }

                // Example: cell ActualWidth 202.6, so the limit is 203.6; a measured width of
                // 203.4 is no overflow, and 204 is.
                bool visuallyOverflows =
                    ResolveUnconstrainedTextWidth(inlineText)
                    > ActualWidth + OverflowTolerance;
                bool encodedOverflow =
                    !string.Equals(sourceText, inlineText, StringComparison.Ordinal);
                overflowToolTipText.Text =
                    visuallyOverflows || encodedOverflow
                        ? sourceText
                        : string.Empty;
                return visuallyOverflows || encodedOverflow;
            }

            /// <summary>
            /// Measures a fresh TextBlock with infinite room to get the natural single-line width.
            /// The visible block cannot be used, because its size is limited by the cell. Font
            /// family, size, stretch and style come from the displayed block, so both use the same
            /// font.
            /// </summary>
            private double ResolveUnconstrainedTextWidth(string inlineText)
            {
                var measureTextBlock = new System.Windows.Controls.TextBlock
                {
                    Text = inlineText,
                    FontFamily = textBlock.FontFamily,
                    FontSize = textBlock.FontSize,
                    FontStretch = textBlock.FontStretch,
                    FontStyle = textBlock.FontStyle,
                    FontWeight = FontWeight,
                    FlowDirection = FlowDirection,
                    TextWrapping = TextWrapping.NoWrap
                };
                measureTextBlock.Measure(new Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));
                return measureTextBlock.DesiredSize.Width;
            }

            /// <summary>
            /// Turns CR, LF and tab into spaces, splits on spaces dropping empty parts, and joins
            /// with single spaces, which trims the ends and collapses runs. Example: "  A\t\tB\r\nC
            /// " becomes "A B C". Null or whitespace-only input returns an empty string. Other
            /// whitespace characters pass through unchanged.
            /// </summary>
            private static string CollapseInlineText(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return string.Empty;
                }

                return string.Join(
                    " ",
                    value.Replace('\r', ' ')
                        .Replace('\n', ' ')
                        .Replace('\t', ' ')
                        .Split(
                            new[] { ' ' },
                            StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// Width model for the picker table: a name column, then optional quality, secondary and
        /// metadata columns. A 10 px splitter follows the name column when any trailing column is
        /// shown, and one sits between each pair of shown trailing columns. Only the stored widths
        /// and availableWidth are state; grid lengths, margins and the flexible metadata width are
        /// computed on every read.
        /// </summary>
        private sealed class CategoryCheckAddTableColumnState : INotifyPropertyChanged
        {
            /// <summary>
            /// The constructor forces this false when the metadata column is hidden, so the
            /// flexible sizing rules only run for a visible column.
            /// </summary>
            private readonly bool useFlexibleMetadataColumn;
            /// <summary>
            /// Stays 0 until the first resize or adjust call; the Resolve methods and
            /// MetadataColumnWidth treat a value of 0 or less as not yet measured and return
            /// default widths.
            /// </summary>
            private double availableWidth;
            /// <summary>
            /// Set once the user drags the name splitter; after that CoerceToAvailableWidth keeps
            /// the user's width instead of widening the name column to fill the table.
            /// </summary>
            private bool nameColumnAdjusted;
            /// <summary>
            /// Starting widths, used until the first clamp against a measured width.
            /// </summary>
            private double nameColumnWidth = 200;
            private double qualityColumnWidth = 104;
            private double secondaryMetadataColumnWidth = 136;

            public CategoryCheckAddTableColumnState(
                bool showQualityColumn,
                bool showSecondaryMetadataColumn,
                bool showMetadataColumn,
                bool useFlexibleMetadataColumn)
            {
                ShowQualityColumn = showQualityColumn;
                ShowSecondaryMetadataColumn = showSecondaryMetadataColumn;
                ShowMetadataColumn = showMetadataColumn;
                this.useFlexibleMetadataColumn =
                    showMetadataColumn && useFlexibleMetadataColumn;
            }

            public bool ShowQualityColumn { get; }
            public bool ShowSecondaryMetadataColumn { get; }
            public bool ShowMetadataColumn { get; }

            /// <summary>
            /// The splitter after the name column exists only when at least one trailing column is
            /// shown.
            /// </summary>
            public bool ShowTrailingColumns
            {
                get
                {
                    return ShowQualityColumn
                        || ShowSecondaryMetadataColumn
                        || ShowMetadataColumn;
                }
            }

            /// <summary>
            /// A splitter follows a trailing column only when another shown column comes after it:
            /// quality needs secondary or metadata, and secondary needs metadata.
            /// </summary>
            public bool HasQualitySplitter
            {
                get
                {
                    return ShowQualityColumn
                        && (ShowSecondaryMetadataColumn || ShowMetadataColumn);
                }
            }

            public bool HasSecondaryMetadataSplitter
            {
                get { return ShowSecondaryMetadataColumn && ShowMetadataColumn; }
            }

            /// <summary>
            /// The setter floors the width at 140 and ignores changes under half a pixel, so
            /// sub-pixel jitter during a drag raises no notifications.
            /// </summary>
            public double NameColumnWidth
            {
                get => nameColumnWidth;
                private set
                {
                    double clampedWidth = Math.Max(140, value);
                    if (Math.Abs(nameColumnWidth - clampedWidth) < 0.5)
                    {
                        return;
                    }

                    nameColumnWidth = clampedWidth;
                    NotifyColumnPropertiesChanged();
                }
            }

            /// <summary>
            /// A hidden column reports 0, so the sums in margins and maximum widths can add it
            /// without checking visibility. The setter clamps between the minimum and maximum
            /// quality width constants.
            /// </summary>
            public double QualityColumnWidth
            {
                get => ShowQualityColumn ? qualityColumnWidth : 0;
                private set
                {
                    double clampedWidth = Math.Min(
                        CategoryCheckAddTableMaximumQualityColumnWidth,
                        Math.Max(
                            CategoryCheckAddTableMinimumQualityColumnWidth,
                            value));
                    if (Math.Abs(qualityColumnWidth - clampedWidth) < 0.5)
                    {
                        return;
                    }

                    qualityColumnWidth = clampedWidth;
                    NotifyColumnPropertiesChanged();
                }
            }

            /// <summary>
            /// Same pattern as quality, with a fixed range of 104 to 260 and a reported 0 when
            /// hidden.
            /// </summary>
            public double SecondaryMetadataColumnWidth
            {
                get => ShowSecondaryMetadataColumn ? secondaryMetadataColumnWidth : 0;
                private set
                {
                    double clampedWidth = Math.Min(
                        260,
                        Math.Max(
                            104,
                            value));
                    if (Math.Abs(secondaryMetadataColumnWidth - clampedWidth) < 0.5)
                    {
                        return;
                    }

                    secondaryMetadataColumnWidth = clampedWidth;
                    NotifyColumnPropertiesChanged();
                }
            }

            /// <summary>
            /// Hidden: 0. Not flexible: a fixed 104. Flexible but not yet measured: the preferred
            /// minimum constant. Otherwise it takes the width left after the other columns and
            /// splitters, floored at the minimum constant. Example: available 900, name 200,
            /// splitters 10 each, quality 104, secondary 136 leaves 900 - 470 = 430, minus
            /// CategoryCheckAddTableMinimumTrailingSpace.
            /// </summary>
            public double MetadataColumnWidth
            {
                get
                {
                    if (!ShowMetadataColumn)
                    {
                        return 0;
                    }

                    if (!useFlexibleMetadataColumn)
                    {
                        return 104;
                    }

                    if (availableWidth <= 0)
                    {
                        return CategoryCheckAddTableDescriptionMetadataPreferredMinimumWidth;
                    }

                    double reservedWidth =
                        availableWidth
                        - NameColumnWidth
                        - (ShowTrailingColumns ? 10 : 0)
                        - QualityColumnWidth
                        - (HasQualitySplitter ? 10 : 0)
                        - SecondaryMetadataColumnWidth
                        - (HasSecondaryMetadataSplitter ? 10 : 0)
                        - CategoryCheckAddTableMinimumTrailingSpace;
                    return Math.Max(
                        CategoryCheckAddTableDescriptionMetadataMinimumWidth,
                        reservedWidth);
                }
            }

            /// <summary>
            /// Pixel GridLengths for binding column definitions; the splitter columns collapse to 0
            /// when their splitter is absent.
            /// </summary>
            public GridLength NameColumnGridLength => new(NameColumnWidth);

            public GridLength SplitterColumnGridLength =>
                new(ShowTrailingColumns ? 10 : 0);

            public GridLength QualityColumnGridLength => new(QualityColumnWidth);

            public GridLength QualitySplitterColumnGridLength =>
                new(HasQualitySplitter ? 10 : 0);

            public GridLength SecondaryMetadataColumnGridLength =>
                new(SecondaryMetadataColumnWidth);

            public GridLength SecondaryMetadataSplitterColumnGridLength =>
                new(HasSecondaryMetadataSplitter ? 10 : 0);

            public GridLength MetadataColumnGridLength => new(MetadataColumnWidth);

            /// <summary>
            /// Left offset for the quality text: the name column, its splitter, and 10 more when
            /// quality is shown. Example: name 200 gives 200 + 10 + 10 = 220.
            /// </summary>
            public Thickness QualityTextMargin
            {
                get
                {
                    return new Thickness(
                        NameColumnWidth
                        + (ShowTrailingColumns ? 10 : 0)
                        + (ShowQualityColumn ? 10 : 0),
                        0,
                        0,
                        0);
                }
            }

            /// <summary>
            /// Example with every column shown: 200 + 10 + 104 + 10 + 10 = 334, which is the
            /// secondary column start plus 10.
            /// </summary>
            public Thickness SecondaryMetadataTextMargin
            {
                get
                {
                    return new Thickness(
                        NameColumnWidth
                        + (ShowTrailingColumns ? 10 : 0)
                        + QualityColumnWidth
                        + (HasQualitySplitter ? 10 : 0)
                        + (ShowSecondaryMetadataColumn ? 10 : 0),
                        0,
                        0,
                        0);
                }
            }

            /// <summary>
            /// Start of the metadata column with no added padding. Example: 200 + 10 + 104 + 10 +
            /// 136 + 10 = 470, the same sum MetadataColumnWidth subtracts.
            /// </summary>
            public Thickness MetadataColumnMargin
            {
                get
                {
                    return new Thickness(
                        NameColumnWidth
                        + (ShowTrailingColumns ? 10 : 0)
                        + QualityColumnWidth
                        + (HasQualitySplitter ? 10 : 0)
                        + SecondaryMetadataColumnWidth
                        + (HasSecondaryMetadataSplitter ? 10 : 0),
                        0,
                        0,
                        0);
                }
            }

            /// <summary>
            /// Applies a splitter drag delta. Marking the column as adjusted stops later coercion
            /// from auto-widening it. SetNameColumnWidth then clamps the result and clamps the
            /// trailing columns again.
            /// </summary>
            public void AdjustNameColumnWidth(double horizontalChange, double availableWidth)
            {
                nameColumnAdjusted = true;
                SetAvailableWidth(availableWidth);
                SetNameColumnWidth(NameColumnWidth + horizontalChange, availableWidth);
            }

            /// <summary>
            /// Drags on a hidden column are ignored, so its stored width never changes while it is
            /// not shown.
            /// </summary>
            public void AdjustQualityColumnWidth(double horizontalChange, double availableWidth)
            {
                if (!ShowQualityColumn)
                {
                    return;
                }

                SetAvailableWidth(availableWidth);
                SetQualityColumnWidth(QualityColumnWidth + horizontalChange, availableWidth);
            }

            public void AdjustSecondaryMetadataColumnWidth(
                double horizontalChange,
                double availableWidth)
            {
                if (!ShowSecondaryMetadataColumn)
                {
                    return;
                }

                SetAvailableWidth(availableWidth);
                SetSecondaryMetadataColumnWidth(
                    SecondaryMetadataColumnWidth + horizontalChange,
                    availableWidth);
            }

            /// <summary>
            /// Call on container resize. When the user has never dragged, the width is known and no
            /// trailing columns exist, the name column grows to its maximum; otherwise the current
            /// width is kept and clamped again. Example: available 600 with no trailing columns
            /// gives a name width of max(140, 600 - CategoryCheckAddTableMinimumTrailingSpace).
            /// </summary>
            public void CoerceToAvailableWidth(double availableWidth)
            {
                SetAvailableWidth(availableWidth);
                double updatedNameWidth = !nameColumnAdjusted
                    && availableWidth > 0
                    && !ShowTrailingColumns
                        ? ResolveMaximumNameColumnWidth(availableWidth)
                        : NameColumnWidth;
                SetNameColumnWidth(updatedNameWidth, availableWidth);
                SetQualityColumnWidth(QualityColumnWidth, availableWidth);
                SetSecondaryMetadataColumnWidth(
                    SecondaryMetadataColumnWidth,
                    availableWidth);
            }

            /// <summary>
            /// Floors at 0 and ignores changes under half a pixel. A real change notifies
            /// everything, because MetadataColumnWidth is derived from availableWidth.
            /// </summary>
            private void SetAvailableWidth(double value)
            {
                double clampedWidth = Math.Max(0, value);
                if (Math.Abs(availableWidth - clampedWidth) < 0.5)
                {
                    return;
                }

                availableWidth = clampedWidth;
                NotifyColumnPropertiesChanged();
            }

            /// <summary>
            /// Clamps the name width to at least 140 and at most the space left by the other
            /// columns. ResolveMaximumNameColumnWidth also never returns less than 140. Quality and
            /// secondary are clamped afterwards, because their maximums shrink as the name column
            /// grows.
            /// </summary>
            private void SetNameColumnWidth(double value, double availableWidth)
            {
                SetAvailableWidth(availableWidth);
                double maximumNameColumnWidth =
                    ResolveMaximumNameColumnWidth(availableWidth);
                NameColumnWidth = Math.Min(
                    Math.Max(140, value),
                    maximumNameColumnWidth);
                SetQualityColumnWidth(QualityColumnWidth, availableWidth);
                SetSecondaryMetadataColumnWidth(
                    SecondaryMetadataColumnWidth,
                    availableWidth);
            }

            /// <summary>
            /// A hidden quality column keeps its stored width untouched. Otherwise the width is
            /// kept between the minimum constant and what the current layout leaves free; the
            /// property setter also applies the fixed maximum.
            /// </summary>
            private void SetQualityColumnWidth(double value, double availableWidth)
            {
                if (!ShowQualityColumn)
                {
                    return;
                }

                SetAvailableWidth(availableWidth);
                double maximumQualityColumnWidth =
                    ResolveMaximumQualityColumnWidth(availableWidth);
                QualityColumnWidth = Math.Min(
                    Math.Max(
                        CategoryCheckAddTableMinimumQualityColumnWidth,
                        value),
                    maximumQualityColumnWidth);
            }

            /// <summary>
            /// Same as quality, but the width stays between 104 and the space the current layout
            /// leaves free.
            /// </summary>
            private void SetSecondaryMetadataColumnWidth(
                double value,
                double availableWidth)
            {
                if (!ShowSecondaryMetadataColumn)
                {
                    return;
                }

                SetAvailableWidth(availableWidth);
                double maximumSecondaryMetadataColumnWidth =
                    ResolveMaximumSecondaryMetadataColumnWidth(availableWidth);
                SecondaryMetadataColumnWidth = Math.Min(
                    Math.Max(
                        104,
                        value),
                    maximumSecondaryMetadataColumnWidth);
            }

            /// <summary>
            /// Largest name width that still leaves every shown trailing column, splitter and the
            /// minimum trailing space. The metadata column is counted at its flexible minimum or at
            /// 104. Before measuring, the default constant is returned. Example: available 900 with
            /// every column shown, fixed metadata, quality 104 and secondary 136 reserves 10 + 104
            /// + 10 + 136 + 10 + 104 = 374, leaving 526 minus the trailing space, floored at 140.
            /// </summary>
            private double ResolveMaximumNameColumnWidth(double availableWidth)
            {
                if (availableWidth <= 0)
                {
                    return CategoryCheckAddTableDefaultNameColumnWidth;
                }

                double fixedMetadataWidth = useFlexibleMetadataColumn
                    ? CategoryCheckAddTableDescriptionMetadataMinimumWidth
                    : 104;
                double reservedWidth = ShowTrailingColumns ? 10 : 0;
                if (ShowQualityColumn)
                {
                    reservedWidth += QualityColumnWidth;
                }

                if (HasQualitySplitter)
                {
                    reservedWidth += 10;
                }

                if (ShowSecondaryMetadataColumn)
                {
                    reservedWidth += SecondaryMetadataColumnWidth;
                }

                if (HasSecondaryMetadataSplitter)
                {
                    reservedWidth += 10;
                }

                if (ShowMetadataColumn)
                {
                    reservedWidth += fixedMetadataWidth;
                }

                double maximumWidth = availableWidth
                    - reservedWidth
                    - CategoryCheckAddTableMinimumTrailingSpace;
                return Math.Max(140, maximumWidth);
            }

            /// <summary>
            /// When nothing follows the quality column, or before measuring, only the fixed maximum
            /// applies. Otherwise it subtracts the name column, the name splitter (always present
            /// while quality is shown), the other splitters and columns, and the metadata reserve.
            /// The result stays between the minimum and maximum constants even when the subtraction
            /// goes negative.
            /// </summary>
            private double ResolveMaximumQualityColumnWidth(double availableWidth)
            {
                if (!ShowQualityColumn)
                {
                    return 0;
                }

                if (!ShowSecondaryMetadataColumn && !ShowMetadataColumn
                    || availableWidth <= 0)
                {
                    return CategoryCheckAddTableMaximumQualityColumnWidth;
                }

                double reservedMetadataWidth = ShowMetadataColumn
                    ? useFlexibleMetadataColumn
                        ? CategoryCheckAddTableDescriptionMetadataMinimumWidth
                        : 104
                    : 0;
                double maximumWidth = availableWidth
                    - NameColumnWidth
                    - 10
                    - (HasQualitySplitter ? 10 : 0)
                    - SecondaryMetadataColumnWidth
                    - (HasSecondaryMetadataSplitter ? 10 : 0)
                    - reservedMetadataWidth
                    - CategoryCheckAddTableMinimumTrailingSpace;
                return Math.Max(
                    CategoryCheckAddTableMinimumQualityColumnWidth,
                    Math.Min(
                        CategoryCheckAddTableMaximumQualityColumnWidth,
                        maximumWidth));
            }

            /// <summary>
            /// 260 when metadata does not follow or the width is unmeasured. Otherwise the
            /// remaining space is capped to the 104 to 260 range, so a narrow table still gets 104.
            /// </summary>
            private double ResolveMaximumSecondaryMetadataColumnWidth(double availableWidth)
            {
                if (!ShowSecondaryMetadataColumn)
                {
                    return 0;
                }

                if (!ShowMetadataColumn || availableWidth <= 0)
                {
                    return 260;
                }

                double reservedMetadataWidth = useFlexibleMetadataColumn
                    ? CategoryCheckAddTableDescriptionMetadataMinimumWidth
                    : 104;
                double maximumWidth = availableWidth
                    - NameColumnWidth
                    - 10
                    - QualityColumnWidth
                    - (HasQualitySplitter ? 10 : 0)
                    - (HasSecondaryMetadataSplitter ? 10 : 0)
                    - reservedMetadataWidth
                    - CategoryCheckAddTableMinimumTrailingSpace;
                return Math.Max(
                    104,
                    Math.Min(
                        260,
                        maximumWidth));
            }

            /// <summary>
            /// Each derived property is computed from several fields, so every width change
            /// announces all fourteen of them. The Show and Has flags are never announced; they are
            /// fixed by the constructor.
            /// </summary>
            private void NotifyColumnPropertiesChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameColumnWidth)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameColumnGridLength)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QualityColumnWidth)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QualityColumnGridLength)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QualitySplitterColumnGridLength)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecondaryMetadataColumnWidth)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecondaryMetadataColumnGridLength)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecondaryMetadataSplitterColumnGridLength)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetadataColumnWidth)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetadataColumnGridLength)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SplitterColumnGridLength)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QualityTextMargin)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecondaryMetadataTextMargin)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MetadataColumnMargin)));
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Category filter entry with Key and Label that are never null.
        /// </summary>
        private sealed class OptionDrawerCategoryFilter
        {
            public OptionDrawerCategoryFilter(string key, string label)
            {
                Key = key ?? string.Empty;
                Label = label ?? string.Empty;
            }

            public string Key { get; }
            public string Label { get; }
        }

        /// <summary>
        /// Section of the equipment editor. It wraps its Id and Label in a UiComponentDefinition of
        /// type "equipment-editor-section". A null content factory becomes one that returns an
        /// empty Grid, so CreateContent can always be called.
        /// </summary>
        private sealed class EquipmentEditorSection
        {
            public EquipmentEditorSection(
                string id,
                string label,
                Func<FrameworkElement> createContent)
            {
                Id = id ?? string.Empty;
                Label = label ?? string.Empty;
                Component = new UiComponentDefinition
                {
                    Type = "equipment-editor-section",
                    Id = Id,
                    Label = Label
                };
                CreateContent = createContent ?? (() => new Grid());
            }

            public string Id { get; }
            public string Label { get; }
            public UiComponentDefinition Component { get; }
            public Func<FrameworkElement> CreateContent { get; }
        }

        private sealed partial class SearchScrollListItemViewModel
        {
            /// <summary>
            /// Stores the component as given, turns null texts into empty strings, and sets the
            /// starting selection through the IsSelected property.
            /// </summary>
            public SearchScrollListItemViewModel(
                UiComponentDefinition component,
                string displayText,
                string searchText,
                bool isSelected)
            {
                Component = component;
                DisplayText = displayText ?? string.Empty;
                SearchText = searchText ?? string.Empty;
                IsSelected = isSelected;
            }

            public UiComponentDefinition Component { get; }
        }
    }
}
