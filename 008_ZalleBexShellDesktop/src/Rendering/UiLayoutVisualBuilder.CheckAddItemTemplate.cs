/*
 * Builds, in code, the WPF row template and container style for a list of
 * CategoryCheckAddItemDefinition entries, and filters those entries by a search query. The
 * template puts every column in one grid cell. Each column's width, margin and visibility come
 * from the Tag of the nearest enclosing ListBox, so one template can serve lists with different
 * column layouts. Data triggers switch a row between the normal entry look and a group heading,
 * and tint its background by selection and mouse hover. The filter keeps a group heading only
 * ahead of the first matching row under it, so groups with no matches vanish from search results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ZalleBex.Shell.Desktop.Search;

namespace ZalleBex.Shell.Desktop.Rendering
{
    using Binding = System.Windows.Data.Binding;

    internal sealed partial class UiLayoutVisualBuilder
    {
        /// <summary>
        /// Returns a template whose visual tree is a rounded Border named ItemBorder, wrapping a
        /// clipping Grid that holds the ItemContent grid. singleSelection leaves out the check box
        /// entirely, and allowInteraction decides whether the check box takes clicks.
        /// onCheckedChanged, when not null, is attached to each check box. The element names set
        /// below are the TargetName values the trigger setters use, so renaming an element without
        /// its setters breaks those setters.
        /// </summary>
        private static DataTemplate BuildCategoryCheckAddTableItemTemplate(
            bool allowInteraction,
            bool singleSelection,
            RoutedEventHandler onCheckedChanged)
        {
            DataTemplate template = new(typeof(CategoryCheckAddItemDefinition));

            FrameworkElementFactory itemBorderFactory = new(typeof(Border));
            itemBorderFactory.Name = "ItemBorder";
            itemBorderFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            itemBorderFactory.SetValue(Border.PaddingProperty, new Thickness(0));
            itemBorderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            itemBorderFactory.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            // The resting background. The hover, selected and heading triggers replace it by
            // targeting ItemBorder.
            itemBorderFactory.SetValue(Border.BackgroundProperty, CategoryCheckAddItemBackgroundBrush);
            itemBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            // Entry rows have a fixed height of 48; groupHeaderTrigger swaps in a different height
            // for headings.
            itemBorderFactory.SetValue(FrameworkElement.HeightProperty, 48.0);
            itemBorderFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            itemBorderFactory.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);

            FrameworkElementFactory clipFactory = new(typeof(Grid));
            // ClipToBounds keeps columns that are pushed sideways by their Tag-driven margins from
            // drawing outside the row.
            clipFactory.SetValue(UIElement.ClipToBoundsProperty, true);

            // The grid has no row or column definitions, so every child shares one cell. Each
            // child is placed only by its alignment and the width and margin read from the ListBox
            // Tag. The 8-unit margin is replaced for headings.
            FrameworkElementFactory contentGridFactory = new(typeof(Grid));
            contentGridFactory.Name = "ItemContent";
            contentGridFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 8, 8, 8));
            contentGridFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

            FrameworkElementFactory qualityTextFactory = new(typeof(TextBlock));
            qualityTextFactory.Name = "QualityText";
            qualityTextFactory.SetBinding(TextBlock.TextProperty, new Binding("QualityText"));
            qualityTextFactory.SetBinding(TextBlock.ForegroundProperty, new Binding("QualityForeground"));
            qualityTextFactory.SetBinding(TextBlock.FontWeightProperty, new Binding("QualityFontWeight"));
            qualityTextFactory.SetBinding(TextBlock.FontSizeProperty, new Binding("QualityFontSize"));
            // Text, colour, weight and size come from the item, but the horizontal position comes
            // from the list's Tag, so all rows line up on the same column offsets.
            qualityTextFactory.SetBinding(FrameworkElement.MarginProperty, CreateCategoryCheckAddTableListColumnBinding("QualityTextMargin"));
            qualityTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            qualityTextFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
            qualityTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            qualityTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Not hit-testable, so clicks over the quality text reach the row itself.
            qualityTextFactory.SetValue(UIElement.IsHitTestVisibleProperty, false);

            FrameworkElementFactory secondaryMetadataTextFactory = new(typeof(TextBlock));
            secondaryMetadataTextFactory.Name = "SecondaryMetadataText";
            secondaryMetadataTextFactory.SetBinding(TextBlock.TextProperty, new Binding("SecondaryMetadataText"));
            secondaryMetadataTextFactory.SetBinding(TextBlock.ForegroundProperty, new Binding("SecondaryMetadataForeground"));
            secondaryMetadataTextFactory.SetBinding(TextBlock.FontWeightProperty, new Binding("SecondaryMetadataFontWeight"));
            secondaryMetadataTextFactory.SetBinding(FrameworkElement.WidthProperty, CreateCategoryCheckAddTableListColumnBinding("SecondaryMetadataColumnWidth"));
            secondaryMetadataTextFactory.SetBinding(FrameworkElement.MarginProperty, CreateCategoryCheckAddTableListColumnBinding("SecondaryMetadataTextMargin"));
            secondaryMetadataTextFactory.SetValue(TextBlock.FontSizeProperty, 13.0);
            secondaryMetadataTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            secondaryMetadataTextFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
            secondaryMetadataTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            secondaryMetadataTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            secondaryMetadataTextFactory.SetValue(UIElement.IsHitTestVisibleProperty, false);

            // Unlike the other text columns, this one stays hit-testable and stretches to the full
            // row height.
            FrameworkElementFactory metadataTextFactory = new(typeof(OverflowTooltipTextBlock));
            metadataTextFactory.Name = "MetadataText";
            metadataTextFactory.SetBinding(OverflowTooltipTextBlock.TextProperty, new Binding("MetadataText"));
            metadataTextFactory.SetBinding(OverflowTooltipTextBlock.ForegroundProperty, new Binding("MetadataForeground"));
            metadataTextFactory.SetBinding(OverflowTooltipTextBlock.FontWeightProperty, new Binding("MetadataFontWeight"));
            metadataTextFactory.SetBinding(FrameworkElement.WidthProperty, CreateCategoryCheckAddTableListColumnBinding("MetadataColumnWidth"));
            metadataTextFactory.SetBinding(FrameworkElement.MarginProperty, CreateCategoryCheckAddTableListColumnBinding("MetadataColumnMargin"));
            metadataTextFactory.SetValue(OverflowTooltipTextBlock.FontSizeProperty, 13.0);
            metadataTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            metadataTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);

            FrameworkElementFactory groupHeaderTextFactory = new(typeof(TextBlock));
            groupHeaderTextFactory.Name = "GroupHeaderText";
            groupHeaderTextFactory.SetBinding(TextBlock.TextProperty, new Binding("DisplayText"));
            // Collapsed by default and shown only by groupHeaderTrigger. It binds the same
            // DisplayText as NameText, so one property serves both roles.
            groupHeaderTextFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            groupHeaderTextFactory.SetValue(TextBlock.FontSizeProperty, 13.0);
            groupHeaderTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            groupHeaderTextFactory.SetValue(TextBlock.ForegroundProperty, CategoryCheckAddGroupHeaderBrush);
            groupHeaderTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            groupHeaderTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            groupHeaderTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // LastChildFill with the default left dock puts the check box, when there is one, at
            // the left edge. The name text then fills the rest of NameColumnWidth, and
            // ClipToBounds cuts off anything wider.
            FrameworkElementFactory nameHostFactory = new(typeof(DockPanel));
            nameHostFactory.Name = "NameHost";
            nameHostFactory.SetBinding(FrameworkElement.WidthProperty, CreateCategoryCheckAddTableListColumnBinding("NameColumnWidth"));
            nameHostFactory.SetValue(DockPanel.LastChildFillProperty, true);
            nameHostFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            nameHostFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            nameHostFactory.SetValue(UIElement.ClipToBoundsProperty, true);

            FrameworkElementFactory nameTextFactory = new(typeof(TextBlock));
            nameTextFactory.Name = "NameText";
            nameTextFactory.SetBinding(TextBlock.TextProperty, new Binding("DisplayText"));
            // The item's Id and DisplayText are exposed to UI Automation on the name text, and
            // again on the check box below.
            nameTextFactory.SetBinding(AutomationProperties.AutomationIdProperty, new Binding("Id"));
            nameTextFactory.SetBinding(AutomationProperties.NameProperty, new Binding("DisplayText"));
            nameTextFactory.SetValue(TextBlock.FontSizeProperty, CatalogOptionDrawerColumnGap);
            nameTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            nameTextFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(36, 49, 63)));
            nameTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            nameTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            nameTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // Children draw in the order they are appended. NameHost is appended last, after the
            // optional check box is added to it, so it sits above the other columns wherever they
            // overlap.
            contentGridFactory.AppendChild(qualityTextFactory);
            contentGridFactory.AppendChild(secondaryMetadataTextFactory);
            contentGridFactory.AppendChild(metadataTextFactory);
            contentGridFactory.AppendChild(groupHeaderTextFactory);

            // In single-selection mode there is no check box; selection shows only through the
            // background triggers.
            if (!singleSelection)
            {
                FrameworkElementFactory checkBoxFactory = new(typeof(CheckBox));
                checkBoxFactory.Name = "SelectableCheckBox";
                // OneWay, so ticking the box never writes IsSelected back; the item changes only
                // through whatever onCheckedChanged does. Checked and Unchecked are also raised
                // when the bound IsSelected changes the box, so the handler runs for data-driven
                // changes as well as clicks.
                checkBoxFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
                {
                    Mode = BindingMode.OneWay,
                });
                checkBoxFactory.SetBinding(AutomationProperties.AutomationIdProperty, new Binding("Id"));
                checkBoxFactory.SetBinding(AutomationProperties.NameProperty, new Binding("DisplayText"));
                // With allowInteraction false, the box still shows the IsSelected state but
                // ignores the mouse, and clicks fall through to the row.
                checkBoxFactory.SetValue(UIElement.IsHitTestVisibleProperty, allowInteraction);
                checkBoxFactory.SetValue(FrameworkElement.WidthProperty, 22.0);
                checkBoxFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                checkBoxFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                checkBoxFactory.SetValue(FrameworkElement.MinHeightProperty, 28.0);
                checkBoxFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                checkBoxFactory.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(36, 49, 63)));
                checkBoxFactory.SetValue(Control.FontSizeProperty, CatalogOptionDrawerColumnGap);
                checkBoxFactory.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);
                checkBoxFactory.SetValue(FrameworkElement.FocusVisualStyleProperty, null);
                // Kept out of keyboard focus with no focus visual, matching the container style,
                // which makes the ListBoxItem unfocusable too.
                checkBoxFactory.SetValue(UIElement.FocusableProperty, false);
                if (onCheckedChanged is not null)
                {
                    // A handler added to the factory is attached to every check box the template
                    // creates, so the sender is the check box of the row that changed.
                    checkBoxFactory.AddHandler(CheckBox.CheckedEvent, onCheckedChanged);
                    checkBoxFactory.AddHandler(CheckBox.UncheckedEvent, onCheckedChanged);
                }

                nameHostFactory.AppendChild(checkBoxFactory);
            }

            nameHostFactory.AppendChild(nameTextFactory);
            contentGridFactory.AppendChild(nameHostFactory);
            clipFactory.AppendChild(contentGridFactory);
            itemBorderFactory.AppendChild(clipFactory);

            template.VisualTree = itemBorderFactory;

            // When several triggers set the same property, the one added later wins. The order
            // here is hover, selected, selected-hover, then heading. A selected row under the
            // mouse matches both selectedTrigger and selectedHoverTrigger and gets the
            // selected-hover brush. IsMouseOver is read from the ancestor ListBoxItem because the
            // template's DataContext is the item definition, not an element.
            MultiDataTrigger hoverTrigger = new();
            hoverTrigger.Conditions.Add(new System.Windows.Condition(new Binding("IsSelected"), false));
            hoverTrigger.Conditions.Add(new System.Windows.Condition(
                new Binding("IsMouseOver") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) },
                true));
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, SelectableItemHoverBackgroundBrush, "ItemBorder"));
            template.Triggers.Add(hoverTrigger);

            DataTrigger selectedTrigger = new()
            {
                Binding = new Binding("IsSelected"),
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, SelectableItemSelectedBackgroundBrush, "ItemBorder"));
            template.Triggers.Add(selectedTrigger);

            MultiDataTrigger selectedHoverTrigger = new();
            selectedHoverTrigger.Conditions.Add(new System.Windows.Condition(new Binding("IsSelected"), true));
            selectedHoverTrigger.Conditions.Add(new System.Windows.Condition(
                new Binding("IsMouseOver") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) },
                true));
            selectedHoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, SelectableItemSelectedHoverBackgroundBrush, "ItemBorder"));
            template.Triggers.Add(selectedHoverTrigger);

            // Added after the background triggers, so a heading stays transparent even while
            // hovered or when its IsSelected is true.
            DataTrigger groupHeaderTrigger = new()
            {
                Binding = new Binding("IsGroupHeader"),
                Value = true
            };
            // Turns the row into a heading: every column is hidden, the heading text is shown, and
            // the border loses its rounding, highlight and hand cursor.
            groupHeaderTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "NameHost"));
            groupHeaderTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "QualityText"));
            groupHeaderTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "SecondaryMetadataText"));
            groupHeaderTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "MetadataText"));
            groupHeaderTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "GroupHeaderText"));
            groupHeaderTrigger.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, CatalogOptionDrawerColumnGap, 8, 5), "ItemContent"));
            groupHeaderTrigger.Setters.Add(new Setter(FrameworkElement.HeightProperty, EquipmentEditorSectionTabHeight, "ItemBorder"));
            groupHeaderTrigger.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0), "ItemBorder"));
            groupHeaderTrigger.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(0), "ItemBorder"));
            groupHeaderTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent, "ItemBorder"));
            groupHeaderTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent, "ItemBorder"));
            groupHeaderTrigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Arrow, "ItemBorder"));
            template.Triggers.Add(groupHeaderTrigger);

            // The comparison needs exactly false. If the ListBox has no Tag, or the Tag lacks the
            // property, the binding yields no value and the column stays visible.
            DataTrigger hideMetadataTrigger = new()
            {
                Binding = CreateCategoryCheckAddTableListColumnBinding("ShowMetadataColumn"),
                Value = false
            };
            hideMetadataTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "MetadataText"));
            template.Triggers.Add(hideMetadataTrigger);

            DataTrigger hideSecondaryMetadataTrigger = new()
            {
                Binding = CreateCategoryCheckAddTableListColumnBinding("ShowSecondaryMetadataColumn"),
                Value = false
            };
            hideSecondaryMetadataTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "SecondaryMetadataText"));
            template.Triggers.Add(hideSecondaryMetadataTrigger);

            // Hiding a column only collapses its element. Other columns keep the margins and
            // widths given in the Tag, so the layout does not close up around the gap.
            DataTrigger hideQualityTrigger = new()
            {
                Binding = CreateCategoryCheckAddTableListColumnBinding("ShowQualityColumn"),
                Value = false
            };
            hideQualityTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "QualityText"));
            template.Triggers.Add(hideQualityTrigger);

            // Matches only an empty string. A null QualityText does not match, so that TextBlock
            // stays visible but blank.
            DataTrigger emptyQualityTextTrigger = new()
            {
                Binding = new Binding("QualityText"),
                Value = string.Empty
            };
            emptyQualityTextTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "QualityText"));
            template.Triggers.Add(emptyQualityTextTrigger);

            DataTrigger emptySecondaryMetadataTextTrigger = new()
            {
                Binding = new Binding("SecondaryMetadataText"),
                Value = string.Empty
            };
            emptySecondaryMetadataTextTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "SecondaryMetadataText"));
            template.Triggers.Add(emptySecondaryMetadataTextTrigger);

            return template;
        }

        /// <summary>
        /// Strips the ListBoxItem's own padding, margin, border, background and focus visuals, and
        /// swaps in the template from BuildZalleBexFlatListItemTemplate. The row Border drawn by
        /// the data template is then the only visible chrome. Stretch content alignment makes that
        /// Border span the full list width.
        /// </summary>
        private static Style CreateCategoryCheckAddTableItemContainerStyle()
        {
            Style style = new(typeof(ListBoxItem));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            style.Setters.Add(new Setter(UIElement.FocusableProperty, false));
            style.Setters.Add(new Setter(Control.TemplateProperty, BuildZalleBexFlatListItemTemplate()));

            // The trigger reads IsGroupHeader from the container's DataContext, which is the item,
            // and sets the arrow cursor on the container. The inner ItemBorder gets its own arrow
            // from groupHeaderTrigger.
            DataTrigger disableGroupHeaderInteractionTrigger = new()
            {
                Binding = new Binding("IsGroupHeader"),
                Value = true
            };
            disableGroupHeaderInteractionTrigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Arrow));
            style.Triggers.Add(disableGroupHeaderInteractionTrigger);

            return style;
        }

        /// <summary>
        /// Builds a OneWay binding to a property of the Tag on the nearest ListBox ancestor. For
        /// example, "MetadataColumnWidth" becomes the path "Tag.MetadataColumnWidth". Outside a
        /// ListBox, or without a matching Tag property, the target keeps its default value.
        /// </summary>
        private static Binding CreateCategoryCheckAddTableListColumnBinding(string propertyName)
        {
                return new Binding($"Tag.{propertyName}")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBox), 1),
                    Mode = BindingMode.OneWay,
                };
        }

        /// <summary>
        /// Returns a new list in source order: a snapshot of the items, never the input list
        /// itself. A null items argument is treated as empty.
        /// </summary>
        private static List<CategoryCheckAddItemDefinition> FilterCategoryCheckAddItems(
            IReadOnlyList<CategoryCheckAddItemDefinition> items,
            string searchQuery,
            bool includeGroupHeaders)
        {
            // A blank query applies no text matching. includeGroupHeaders chooses between the
            // whole list and only the items whose IsSelectable is true.
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                return includeGroupHeaders
                    ? (items ?? Array.Empty<CategoryCheckAddItemDefinition>()).ToList()
                    : (items ?? Array.Empty<CategoryCheckAddItemDefinition>()).Where(item => item.IsSelectable).ToList();
            }

            List<CategoryCheckAddItemDefinition> filteredItems = new();
            // Holds the most recent heading that has not been emitted yet. It is emitted only when
            // a row under it matches.
            CategoryCheckAddItemDefinition? pendingGroupHeader = null;
            foreach (CategoryCheckAddItemDefinition item in items ?? Array.Empty<CategoryCheckAddItemDefinition>())
            {
                if (item.IsGroupHeader)
                {
                    if (includeGroupHeaders)
                    {
                        // A later heading replaces a pending one whose group had no match, which
                        // drops the empty group. When includeGroupHeaders is false, headings are
                        // skipped and nothing is ever pending.
                        pendingGroupHeader = item;
                    }

                    continue;
                }

                // Matching is done by UiSearchTextMatcher.Matches on each row's SearchText. On
                // this path IsSelectable is not checked, so any non-heading row that matches is
                // kept.
                if (!UiSearchTextMatcher.Matches(item.SearchText, searchQuery))
                {
                    continue;
                }

                // The heading is emitted just before the first match in its group and then
                // cleared, so later matches in the same group do not repeat it. For example, with
                // [H1, a, b, H2, c] and a query matching b and c, the result is [H1, b, H2, c]. If
                // the query matches only c, the result is [H2, c].
                if (pendingGroupHeader is not null)
                {
                    filteredItems.Add(pendingGroupHeader);
                    pendingGroupHeader = null;
                }

                filteredItems.Add(item);
            }

            return filteredItems;
        }
    }
}
