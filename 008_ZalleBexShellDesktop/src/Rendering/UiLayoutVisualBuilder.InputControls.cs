/*
 * Turns component definitions into WPF and HandyControl controls for the desktop layout renderer,
 * and sorts the definitions behind grouped multi-select lists. For those lists,
 * ResolveCheckAddGroups flattens the definition tree into categories of numbered items.
 * AddCheckAddAllCategory can then put a combined category in front, and
 * ResolveUniqueSelectableCheckAddItems dedupes the selectable items across categories. The other
 * methods read list settings from AdditionalData: selection mode, maximum selection, "all" label
 * and list height. The rest builds search, text, select, number, tag, info-marker and scroll-view
 * controls. Most of them hand the finished element to options.OnElementBuilt, so the caller's
 * options must be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ZalleBex.Contracts.Products;
using WindowsApplication = System.Windows.Application;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using HandyControlSearchBar = HandyControl.Controls.SearchBar;
using HandyControlNumericUpDown = HandyControl.Controls.NumericUpDown;
using HandyControlTag = HandyControl.Controls.Tag;
using HandyControlTitleElement = HandyControl.Controls.TitleElement;
using HandyControlTitlePlacementType = HandyControl.Data.TitlePlacementType;
using HandyControlInfoElement = HandyControl.Controls.InfoElement;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        /// <summary>
        /// Walks the component's direct children, skipping toolbars, and sorts them into
        /// categories. Each "group" or "stack" child becomes its own category holding all its
        /// nested items, flattened. Other children go into one shared "CheckAddCategory_All"
        /// category. A single counter numbers every item across all categories, so fallback ids
        /// never collide. Only items raise the counter, so groups that end up empty use no numbers.
        /// Example: children [item A, group G{B, C}] give A=1, B=2, C=3.
        /// </summary>
        private static IReadOnlyList<CategoryCheckAddCategoryDefinition> ResolveCheckAddGroups(UiComponentDefinition? component)
        {
            var groups = new List<CategoryCheckAddCategoryDefinition>();
            var topLevelChildren = (component?.Children ?? new List<UiComponentDefinition>())
                .Where(child => child is not null && !string.Equals(child.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var nextItemIndex = 0;

            foreach (var child in topLevelChildren)
            {
                if (IsCheckAddGroupNode(child))
                {
                    var items = new List<CategoryCheckAddItemDefinition>();
                    // Headers are turned off, so the check below only skips nodes whose own type
                    // is already the header type.
                    foreach (var descendant in FlattenCheckAddItemDefinitions(child.Children, includeGroupHeaders: false))
                    {
                        if (IsCheckAddGroupHeaderNode(descendant))
                        {
                            continue;
                        }

                        items.Add(CreateCheckAddItemDefinition(descendant, ++nextItemIndex));
                    }

                    // Groups with no items are dropped rather than shown empty, and the fallback
                    // id and label use the count of groups kept so far.
                    if (items.Count > 0)
                    {
                        var groupId = string.IsNullOrWhiteSpace(child.Id)
                            ? $"CheckAddCategory_{groups.Count}"
                            : child.Id;
                        var groupLabel = FirstNonEmpty(new[] { child.Label, child.Text, child.Id, $"分组 {groups.Count + 1}" });
                        groups.Add(new CategoryCheckAddCategoryDefinition(groupId, groupLabel, child, items));
                    }
                    continue;
                }

                // Each loose child is added to the shared ungrouped category, which is created the
                // first time one appears.
                var item = CreateCheckAddItemDefinition(child, ++nextItemIndex);
                var ungroupedCategory = groups.FirstOrDefault(category =>
                    string.Equals(category.Id, "CheckAddCategory_All", StringComparison.OrdinalIgnoreCase));
                if (ungroupedCategory is null)
                {
                    // A new ungrouped category goes in front of any groups seen before it, where
                    // it stays as later loose items are added.
                    groups.Insert(0, new CategoryCheckAddCategoryDefinition("CheckAddCategory_All", "全部", component, new[] { item }));
                }
                else
                {
                    // Categories hold their items read-only, so a new category is built with the
                    // item added. It replaces the old one at the front of the list.
                    var items = ungroupedCategory.Items.ToList();
                    items.Add(item);
                    groups.Remove(ungroupedCategory);
                    groups.Insert(0, new CategoryCheckAddCategoryDefinition(
                        ungroupedCategory.Id,
                        ungroupedCategory.Label,
                        ungroupedCategory.Definition,
                        items));
                }
            }

            return groups;
        }

        /// <summary>
        /// Puts a combined category in front of the others, holding every selectable item from all
        /// of them in order. An item found in two categories is listed twice; deduping is left to
        /// ResolveUniqueSelectableCheckAddItems. A null or empty input comes back as an empty list
        /// with no combined category.
        /// </summary>
        private static IReadOnlyList<CategoryCheckAddCategoryDefinition> AddCheckAddAllCategory(
            IReadOnlyList<CategoryCheckAddCategoryDefinition> categories,
            UiComponentDefinition? component)
        {
            if (categories is null || categories.Count == 0)
            {
                return categories ?? Array.Empty<CategoryCheckAddCategoryDefinition>();
            }

            // Any label starting with "全部" counts as an existing all-group. This includes the
            // ungrouped category made by ResolveCheckAddGroups, so that layout never gets a second
            // one.
            if (categories.Any(category => IsAllItemsGroupLabel(category?.Label)))
            {
                return categories;
            }

            var items = new List<CategoryCheckAddItemDefinition>();
            foreach (var category in categories)
            {
                if (category is not null)
                {
                    items.AddRange(category.Items.Where(item => item.IsSelectable));
                }
            }

            // The configured "allCategoryLabel" wins; otherwise the default label is used.
            var allGroupLabel = ResolveAllItemsGroupLabel(component, "全部");
            var result = new List<CategoryCheckAddCategoryDefinition>
            {
                new("CheckAddCategory_All", allGroupLabel, component, items),
            };
            result.AddRange(categories);
            return result;
        }

        /// <summary>
        /// Gathers selectable items from every category and keeps the first one seen for each key,
        /// in order. The key is the id, or the display text when the id is blank, compared without
        /// regard to case. Example: ids "Sword" in category 1 and "sword" in category 2 yield one
        /// entry, the one from category 1.
        /// </summary>
        private static IReadOnlyList<CategoryCheckAddItemDefinition> ResolveUniqueSelectableCheckAddItems(
            IReadOnlyList<CategoryCheckAddCategoryDefinition> categories)
        {
            var result = new List<CategoryCheckAddItemDefinition>();
            var seenItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in (categories ?? Array.Empty<CategoryCheckAddCategoryDefinition>())
                .SelectMany(category => category?.Items ?? Array.Empty<CategoryCheckAddItemDefinition>())
                .Where(item => item?.IsSelectable == true))
            {
                var key = string.IsNullOrWhiteSpace(item.Id) ? item.DisplayText : item.Id;
                if (seenItemIds.Add(key))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// True when there is more than one category, or when the only one is not an all-group. A
        /// list holding just a "全部" category returns false, and so do null and empty lists.
        /// </summary>
        private static bool ShouldUseCheckAddGroupSplit(IReadOnlyList<CategoryCheckAddCategoryDefinition>? categories)
        {
            return categories is not null &&
                (categories.Count > 1 || categories.Any(category => !IsAllItemsGroupLabel(category?.Label)));
        }

        /// <summary>
        /// Builds the item model: the id falls back to "CheckAddItem_{index}", and the display
        /// label is taken from label, text, id, then a numbered fallback. The label, metadata,
        /// quality and secondary metadata texts, with the definition itself, feed the search index
        /// used to filter the item.
        /// </summary>
        private static CategoryCheckAddItemDefinition CreateCheckAddItemDefinition(UiComponentDefinition? item, int itemIndex)
        {
            var itemId = string.IsNullOrWhiteSpace(item?.Id)
                ? $"CheckAddItem_{itemIndex}"
                : item.Id!;
            var itemLabel = FirstNonEmpty(new[]
            {
                item?.Label,
                item?.Text,
                item?.Id,
                $"项目 {itemIndex}",
            });
            var metadataText = ResolveCategoryCheckAddItemMetadataText(item);
            var qualityText = ResolveCategoryCheckAddItemQualityText(item);
            var secondaryMetadataText = ResolveCategoryCheckAddItemSecondaryMetadataText(item);
            var searchIndex = BuildCategoryCheckAddSearchIndex(itemLabel, metadataText, qualityText, secondaryMetadataText, item);
            return new CategoryCheckAddItemDefinition(itemId, itemLabel, searchIndex, item);
        }

        /// <summary>
        /// Lazily flattens a definition tree depth-first in document order, dropping nulls and
        /// toolbars at every depth. Group and stack nodes are never returned themselves. Only their
        /// descendants come back, and, when includeGroupHeaders is set and the group has a
        /// non-blank label, a synthetic header node comes just before them.
        /// </summary>
        private static IEnumerable<UiComponentDefinition> FlattenCheckAddItemDefinitions(
            IEnumerable<UiComponentDefinition>? children,
            bool includeGroupHeaders)
        {
            foreach (var child in children ?? Array.Empty<UiComponentDefinition>())
            {
                if (child is null || string.Equals(child.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (IsCheckAddGroupNode(child))
                {
                    // Unlike ResolveCheckAddGroups, there is no numbered fallback here, so a group
                    // with no label, text or id gets no header even when headers are asked for.
                    var groupLabel = FirstNonEmpty(new[] { child.Label, child.Text, child.Id });
                    if (includeGroupHeaders && !string.IsNullOrWhiteSpace(groupLabel))
                    {
                        yield return UiComponentDefinitionForCheckAddGroupHeader(groupLabel!);
                    }

                    foreach (var descendant in FlattenCheckAddItemDefinitions(child.Children, includeGroupHeaders))
                    {
                        yield return descendant;
                    }

                    continue;
                }

                yield return child;
            }
        }

        /// <summary>
        /// "group" and "stack" are treated alike as containers for list items; the match ignores
        /// case.
        /// </summary>
        private static bool IsCheckAddGroupNode(UiComponentDefinition? component) =>
            string.Equals(component?.Type, "group", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(component?.Type, "stack", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matches the synthetic type set by UiComponentDefinitionForCheckAddGroupHeader; both
        /// strings must stay the same.
        /// </summary>
        private static bool IsCheckAddGroupHeaderNode(UiComponentDefinition? component) =>
            string.Equals(component?.Type, "__check-add-group-header", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A prefix test after trimming, so labels such as "全部物品" also count as all-groups.
        /// </summary>
        private static bool IsAllItemsGroupLabel(string? value) =>
            !string.IsNullOrWhiteSpace(value) &&
            value!.Trim().StartsWith("全部", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads a trimmed "allCategoryLabel" from AdditionalData. A missing key, a blank value, or
        /// an object or array value falls back to the caller's text, and a blank fallback falls
        /// back to "全部".
        /// </summary>
        private static string ResolveAllItemsGroupLabel(UiComponentDefinition? component, string fallback)
        {
            if (component?.AdditionalData is not null &&
                component.AdditionalData.TryGetValue("allCategoryLabel", out var configuredLabel))
            {
                var text = ReadAdditionalDataString(configuredLabel);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.IsNullOrWhiteSpace(fallback) ? "全部" : fallback;
        }

        /// <summary>
        /// Single selection is on only when "selectionMode" reads "single", "one" or "radio", in
        /// any case. Any other value, or no key, means multi-select.
        /// </summary>
        private static bool IsCategoryCheckAddSingleSelection(UiComponentDefinition? component)
        {
            if (component?.AdditionalData is not null &&
                component.AdditionalData.TryGetValue("selectionMode", out var modeValue))
            {
                var mode = ReadAdditionalDataString(modeValue);
                return string.Equals(mode, "single", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(mode, "one", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(mode, "radio", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Returns a positive limit or null for no limit. JSON integers are read directly; anything
        /// else goes through its string form, so "5" gives 5. Example: 3.5 fails TryGetInt32, its
        /// text "3.5" fails int.TryParse, and the result is null; 0 and -2 also give null.
        /// </summary>
        private static int? ResolveCategoryCheckAddMaxSelection(UiComponentDefinition? component)
        {
            if (component?.AdditionalData is null ||
                !component.AdditionalData.TryGetValue("maxSelection", out var maxSelectionValue))
            {
                return null;
            }

            if (maxSelectionValue.ValueKind == JsonValueKind.Number && maxSelectionValue.TryGetInt32(out var numeric) && numeric > 0)
            {
                return numeric;
            }

            return int.TryParse(ReadAdditionalDataString(maxSelectionValue), out var parsed) && parsed > 0
                ? parsed
                : null;
        }

        /// <summary>
        /// Turns a JSON scalar into text: numbers keep their raw JSON text and booleans use
        /// JsonElement's string form. Null, objects and arrays give an empty string, which callers
        /// treat as no setting.
        /// </summary>
        private static string ReadAdditionalDataString(System.Text.Json.JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number => element.ToString(),
                JsonValueKind.True => element.ToString(),
                JsonValueKind.False => element.ToString(),
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Builds a bare node that carries only the header text and the type
        /// IsCheckAddGroupHeaderNode looks for.
        /// </summary>
        private static UiComponentDefinition UiComponentDefinitionForCheckAddGroupHeader(string label)
        {
            return new UiComponentDefinition
            {
                Type = "__check-add-group-header",
                Text = label,
            };
        }

        /// <summary>
        /// Reuses the component's Max as the panel's maximum list height when positive; otherwise
        /// the height is capped at 520.
        /// </summary>
        private static double ResolveCheckAddPanelMaxListHeight(UiComponentDefinition? component) =>
            component?.Max is > 0 ? component.Max.Value : 520d;

        /// <summary>
        /// In inline-field mode the whole field is handed to BuildInlineField. Otherwise the search
        /// bar gets the component's label as a HandyControl title above it, and a blank label shows
        /// no title.
        /// </summary>
        private FrameworkElement BuildSearch(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            if (options?.RenderInlineFields == true)
            {
                return BuildInlineField(component, options, null, null);
            }

            var control = CreateSearchControl(component, options);
            if (!string.IsNullOrWhiteSpace(component?.Label))
            {
                HandyControlTitleElement.SetTitle(control, component.Label);
                HandyControlTitleElement.SetTitlePlacement(control, HandyControlTitlePlacementType.Top);
            }

            return control;
        }

        /// <summary>
        /// Works like BuildSearch: either the inline field, or a text box with its label placed on
        /// top as a title.
        /// </summary>
        private FrameworkElement BuildTextBox(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            if (options?.RenderInlineFields == true)
            {
                return BuildInlineField(component, options, null, null);
            }

            var control = CreateTextBoxControl(component, options);
            if (!string.IsNullOrWhiteSpace(component?.Label))
            {
                HandyControlTitleElement.SetTitle(control, component.Label);
                HandyControlTitleElement.SetTitlePlacement(control, HandyControlTitlePlacementType.Top);
            }

            return control;
        }

        /// <summary>
        /// Checkbox, button, hotkey and toggle controls have no inline mode here; they go straight
        /// to their Create methods.
        /// </summary>
        private FrameworkElement BuildCheckbox(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            return CreateCheckBoxControl(component, options);
        }

        private FrameworkElement BuildButton(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            return CreateButtonControl(component, options);
        }

        private FrameworkElement BuildHotkey(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            return CreateHotkeyControl(component, options);
        }

        private FrameworkElement BuildToggle(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            return CreateToggleControl(component, options, true);
        }

        /// <summary>
        /// Tags fall back to the placeholder text "标记" when no text is set; the small vertical
        /// margin spaces stacked tags.
        /// </summary>
        private FrameworkElement BuildTag(UiComponentDefinition component)
        {
            return new HandyControlTag
            {
                Content = string.IsNullOrWhiteSpace(component?.Text) ? "标记" : component.Text,
                Margin = new Thickness(0, 2, 0, 2),
            };
        }

        /// <summary>
        /// Builds a small round "!" marker that shows its text in a popup while hovered. The size
        /// comes from Width, or CatalogTableColumnGap when no width is set. Blank text falls back
        /// to "提示". The marker is neither focusable nor a tab stop, so it takes no part in keyboard
        /// navigation.
        /// </summary>
        private static FrameworkElement BuildInfoTooltip(UiComponentDefinition component)
        {
            var diameter = component?.Width ?? CatalogTableColumnGap;
            var tooltip = string.IsNullOrWhiteSpace(component?.Text) ? "提示" : component.Text.Trim();
            var marker = new Button
            {
                Width = diameter,
                Height = diameter,
                MinWidth = diameter,
                MinHeight = diameter,
                Background = new SolidColorBrush(Color.FromArgb(0xA8, 0xF0, 0xF7, 0xFD)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x96, 0xBE, 0xDC)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x37, 0x5E, 0x84)),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Focusable = false,
                IsTabStop = false,
                Template = CreateInfoTooltipButtonTemplate(diameter),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
            };

            // The popup stays open by itself, so only these handlers open and close it. Unloaded
            // closes it so it cannot be left showing after the marker leaves the visual tree.
            // Marking Click as handled stops the click from reaching ancestors that listen for it.
            var tooltipPopup = CreateInfoTooltipPopup(marker, tooltip);
            marker.Click += (_, args) => args.Handled = true;
            marker.MouseEnter += (_, _) => tooltipPopup.IsOpen = true;
            marker.MouseLeave += (_, _) => tooltipPopup.IsOpen = false;
            marker.Unloaded += (_, _) => tooltipPopup.IsOpen = false;
            // Screen readers get the tooltip text as the marker's name, since the marker shows
            // only a glyph.
            AutomationProperties.SetName(marker, tooltip);
            return marker;
        }

        /// <summary>
        /// The popup sits to the right of the target, nudged 6 right and 6 up. AllowsTransparency
        /// is required for the fade animation and lets the rounded, shadowed border show without an
        /// opaque box. The content is not hit-test visible, so the mouse does not act on the popup
        /// itself. Text wraps at 260 wide.
        /// </summary>
        private static Popup CreateInfoTooltipPopup(UIElement placementTarget, string tooltip)
        {
            return new Popup
            {
                PlacementTarget = placementTarget,
                Placement = PlacementMode.Right,
                HorizontalOffset = 6,
                VerticalOffset = -6,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                StaysOpen = true,
                Focusable = false,
                Child = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xCE, 0xDA, 0xE4)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 7, 10, 7),
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 8,
                        ShadowDepth = 2,
                        Opacity = 0.22,
                        Color = Color.FromRgb(0x40, 0x54, 0x68),
                    },
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = tooltip,
                        MaxWidth = 260,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0x33, 0x40)),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            };
        }

        /// <summary>
        /// Builds the marker's look in code: a border rounded by half the diameter, so a square
        /// marker becomes a circle. It holds a fixed "!" glyph, so the button's Content is never
        /// shown. Background, border and foreground are bound to the button's own properties, so
        /// the brushes set in BuildInfoTooltip take effect.
        /// </summary>
        private static ControlTemplate CreateInfoTooltipButtonTemplate(double diameter)
        {
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(diameter / 2));
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));

            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextProperty, "!");
            text.SetValue(TextBlock.FontSizeProperty, 12d);
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            text.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(Button.ForegroundProperty));
            // A fixed 12-unit line box with block line height, plus a 2-unit top margin, keeps the
            // glyph in the middle of small markers regardless of font metrics.
            text.SetValue(TextBlock.LineHeightProperty, 12d);
            text.SetValue(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
            text.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            text.SetValue(TextBlock.MarginProperty, new Thickness(0, 2, 0, 0));
            root.AppendChild(text);

            return new ControlTemplate(typeof(Button)) { VisualTree = root };
        }

        /// <summary>
        /// Works like BuildSearch for choice inputs.
        /// </summary>
        private FrameworkElement BuildSelect(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            if (options?.RenderInlineFields == true)
            {
                return BuildInlineField(component, options, null, null);
            }

            var control = CreateSelectControl(component, options);
            if (!string.IsNullOrWhiteSpace(component?.Label))
            {
                HandyControlTitleElement.SetTitle(control, component.Label);
                HandyControlTitleElement.SetTitlePlacement(control, HandyControlTitlePlacementType.Top);
            }

            return control;
        }

        /// <summary>
        /// Works like BuildSearch for number inputs.
        /// </summary>
        private FrameworkElement BuildNumber(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            if (options?.RenderInlineFields == true)
            {
                return BuildInlineField(component, options, null, null);
            }

            var control = CreateNumericControl(component, options);
            if (!string.IsNullOrWhiteSpace(component?.Label))
            {
                HandyControlTitleElement.SetTitle(control, component.Label);
                HandyControlTitleElement.SetTitlePlacement(control, HandyControlTitlePlacementType.Top);
            }

            return control;
        }

        /// <summary>
        /// Builds each child with wrapInContainer off, stacks them in a vertical scroll area of
        /// fixed height 180, and frames it in a rounded panel. With no children, an empty hint is
        /// shown so the area stays visible. Horizontal scrolling is disabled, so content is held to
        /// the viewer's width. A Width of NaN lets the viewer size itself.
        /// </summary>
        private FrameworkElement BuildScrollView(UiComponentDefinition component, UiLayoutVisualBuilderOptions? options)
        {
            var children = new StackPanel
            {
                Orientation = Orientation.Vertical,
            };

            foreach (var childDefinition in component?.Children ?? new List<UiComponentDefinition>())
            {
                children.Children.Add(BuildNode(childDefinition, options, isRoot: false));
            }

            if (children.Children.Count == 0)
            {
                children.Children.Add(BuildEmptyHint("空滚动视图，往里面添加内容。"));
            }

            var scrollViewer = new ScrollViewer
            {
                Width = component?.Width ?? double.NaN,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = children,
                Height = 180,
                Padding = new Thickness(0),
            };

            var scrollShell = new Border
            {
                Background = PanelBackgroundBrush,
                BorderBrush = PanelBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Child = scrollViewer,
            };

            // The callback gets the framed scroll panel, not the outer stack that may add a
            // heading around it.
            options!.OnElementBuilt?.Invoke(component, scrollShell);

            // With neither label nor text, the panel is returned as is; otherwise a heading and a
            // wrapped description are stacked above it.
            if (string.IsNullOrWhiteSpace(component?.Label) && string.IsNullOrWhiteSpace(component?.Text))
            {
                return scrollShell;
            }

            var root = new StackPanel
            {
                Orientation = Orientation.Vertical,
            };

            if (!string.IsNullOrWhiteSpace(component?.Label))
            {
                root.Children.Add(new TextBlock
                {
                    Text = component.Label,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x3E, 0x4F, 0x60)),
                    Margin = new Thickness(0, 0, 0, 10),
                });
            }

            if (!string.IsNullOrWhiteSpace(component?.Text))
            {
                root.Children.Add(new TextBlock
                {
                    Text = component.Text,
                    FontSize = 12,
                    Foreground = HintForegroundBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12),
                });
            }

            root.Children.Add(scrollShell);
            return root;
        }

        /// <summary>
        /// Creates a real-time HandyControl search bar 260 wide unless a width is given. When
        /// interaction is off, IsHitTestVisible stops mouse input. The placeholder and styling are
        /// applied before the initial value. The automation id and the built callback come last, so
        /// the callback sees the finished control.
        /// </summary>
        private HandyControlSearchBar CreateSearchControl(
            UiComponentDefinition component,
            UiLayoutVisualBuilderOptions? options)
        {
            var control = new HandyControlSearchBar
            {
                Width = component?.Width ?? 260,
                IsRealTime = true,
                IsHitTestVisible = options!.AllowInteraction,
            };

            if (!string.IsNullOrWhiteSpace(component?.Placeholder))
            {
                HandyControlInfoElement.SetPlaceholder(control, component.Placeholder);
            }

            ApplySearchBarChrome(control);

            if (!string.IsNullOrWhiteSpace(component?.ValueText))
            {
                // The initial value is written through reflection, and only when the search bar
                // has a writable Text property; otherwise the value is left unset and no error is
                // raised.
                var textProperty = control.GetType().GetProperty("Text");
                if (textProperty is not null && textProperty.CanWrite)
                {
                    textProperty.SetValue(control, component.ValueText);
                }
            }

            ApplyInteractiveAutomationId(component, control);
            options.OnElementBuilt?.Invoke(component, control);
            return control;
        }

        /// <summary>
        /// Turns on the clear button, centres content and sets the input brushes. The shared
        /// "ZalleBexSearchBarStyle" is then applied when the application defines it. Locally
        /// set brushes outrank style setters in WPF, so these background and border values stay
        /// even after the style is assigned.
        /// </summary>
        private static void ApplySearchBarChrome(HandyControlSearchBar? control)
        {
            if (control is null)
            {
                return;
            }

            HandyControlInfoElement.SetShowClearButton(control, true);
            control.VerticalContentAlignment = VerticalAlignment.Center;
            control.Background = InputBackgroundBrush;
            control.BorderBrush = InputBorderBrush;
            if (WindowsApplication.Current.TryFindResource("ZalleBexSearchBarStyle") is Style searchBarStyle)
            {
                control.Style = searchBarStyle;
            }
        }
    }
}
