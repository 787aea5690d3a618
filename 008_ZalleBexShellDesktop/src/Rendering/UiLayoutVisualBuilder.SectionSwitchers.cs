/*
 * Builds the visual tree for section switchers, which are a header row of radio buttons and a
 * content host below it, in either a plain tab style or a segmented style with a sliding
 * indicator. Section content is built only when a header is checked, and it is kept in a
 * per-switcher dictionary so that returning to a section reuses the same element. Group and stack
 * sections can defer their children: the first child is built at once and each later child is
 * added in its own dispatcher pass at Background priority, with a loading hint kept at the end
 * until the last child is in. Helper methods also filter search list items and derive display text
 * and searchable text from component definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using ZalleBex.Shell.Desktop.Search;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Rendering;

using Binding = System.Windows.Data.Binding;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Always returns a new list, even when nothing is filtered out. A null item list gives an
    /// empty list, and a blank query returns every item unchanged.
    /// </summary>
    private static List<SearchScrollListItemViewModel> FilterSearchScrollItems(string query, IReadOnlyList<SearchScrollListItemViewModel> items)
    {
        // A null query becomes empty and the query is trimmed once here, so the matcher always
        // receives the trimmed text.
        string normalizedQuery = (query ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return items?.ToList() ?? new List<SearchScrollListItemViewModel>();
        }
        // Each item is tested against its SearchText with UiSearchTextMatcher.Matches, and the
        // original item order is kept.
        return (items ?? Array.Empty<SearchScrollListItemViewModel>()).Where((SearchScrollListItemViewModel item) => UiSearchTextMatcher.Matches(item.SearchText, normalizedQuery)).ToList();
    }

    /// <summary>
    /// Text takes priority over Label, and the result is trimmed. For example, Text "  Speed " with
    /// Label "Move" gives "Speed", and if both are blank the result is an empty string.
    /// </summary>
    private static string ResolveDisplayText(UiComponentDefinition? component)
    {
        if (!string.IsNullOrWhiteSpace(component?.Text))
        {
            return component.Text.Trim();
        }
        if (!string.IsNullOrWhiteSpace(component?.Label))
        {
            return component.Label.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds one space-separated string from Type, Label, Text and Placeholder, then each child's
    /// string depth-first, skipping blank parts. For example, a "group" labelled "Ammo" with a
    /// child "toggle" whose Text is "Infinite" gives "group Ammo toggle Infinite".
    /// </summary>
    private static string ResolveSearchableText(UiComponentDefinition? component)
    {
        if (component == null)
        {
            return string.Empty;
        }
        List<string> values = [
            component.Type ?? string.Empty,
            component.Label ?? string.Empty,
            component.Text ?? string.Empty,
            component.Placeholder ?? string.Empty
        ];
        // A null child entry returns an empty string from the recursive call, and that empty
        // string is dropped by the blank filter in the join.
        foreach (UiComponentDefinition child in component.Children ?? [])
        {
            values.Add(ResolveSearchableText(child));
        }
        return string.Join(" ", values.Where((string token) => !string.IsNullOrWhiteSpace(token)));
    }

    /// <summary>
    /// Puts the header above the content in a vertical stack with a 12-unit gap. When no non-null
    /// sections exist, it returns the empty-content hint instead and the OnElementBuilt callback is
    /// not raised.
    /// </summary>
    private FrameworkElement BuildSectionSwitcher(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        SectionSwitcherVisualParts? parts = BuildSectionSwitcherParts(component, options, 12);
        if (parts == null)
        {
            return BuildEmptyHint("当前分组还没有内容。");
        }
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        stackPanel.Children.Add(parts.Header);
        stackPanel.Children.Add(parts.Content);
        // The callback receives the outer stack, not the header or content host, so callers see
        // the whole switcher as the built element.
        options?.OnElementBuilt?.Invoke(component, stackPanel);
        return stackPanel;
    }

    /// <summary>
    /// Returns null only when there are no non-null children. Otherwise it returns the header and
    /// content host separately, so callers can place them independently, and it picks the segmented
    /// or the tab style from AdditionalData.
    /// </summary>
    private SectionSwitcherVisualParts? BuildSectionSwitcherParts(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options, double contentTopMargin = 0)
    {
        // Null children are removed before any index is computed, so header positions, selected
        // indexes and cache fallback keys all count only real sections.
        List<UiComponentDefinition> sections = (component?.Children ?? new List<UiComponentDefinition>()).Where((UiComponentDefinition child) => child != null).ToList();
        if (sections.Count == 0)
        {
            return null;
        }
        if (IsSegmentedSectionSwitcher(component))
        {
            return BuildSegmentedSectionSwitcherParts(component, sections, options, contentTopMargin);
        }
        // With no resolver or a blank result, the selected index falls back to 0, the first
        // section.
        string selectedSectionId = options?.ResolveSectionSwitcherSelectedSectionId?.Invoke(component) ?? string.Empty;
        int selectedIndex = ResolveSectionSwitcherSelectedIndex(sections, selectedSectionId);
        ContentControl contentHost = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = ((options?.FillAvailableHeight ?? false) ? VerticalAlignment.Stretch : VerticalAlignment.Top),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = ((options?.FillAvailableHeight ?? false) ? VerticalAlignment.Stretch : VerticalAlignment.Top),
            Margin = new Thickness(0.0, contentTopMargin, 0.0, 0.0)
        };
        // The HandyControl ButtonGroup lays the headers out in a horizontal stack, and the
        // highlight brushes attached below style the checked header.
        HandyControl.Controls.ButtonGroup headerHost = new HandyControl.Controls.ButtonGroup
        {
            Orientation = Orientation.Horizontal,
            Layout = HandyControl.Data.LinearLayout.Stack,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 32
        };
        HandyControl.Controls.VisualElement.SetHighlightBackground(headerHost, SectionSwitcherHeaderSelectedBackgroundBrush);
        HandyControl.Controls.VisualElement.SetHighlightBorderBrush(headerHost, SectionSwitcherHeaderSelectedBorderBrush);
        HandyControl.Controls.VisualElement.SetHighlightForeground(headerHost, SectionSwitcherHeaderSelectedForegroundBrush);
        // Stays true while the headers are created, so a Checked event raised during setup builds
        // no content. It is cleared only after every header exists.
        bool suppressCheckedChange = true;
        // Radio buttons sharing a GroupName uncheck each other. Using the component Id keeps each
        // switcher separate, and a fresh GUID is used when the Id is blank so that two unnamed
        // switchers never share a group.
        string groupName = $"section_switcher_{(string.IsNullOrWhiteSpace(component?.Id) ? Guid.NewGuid().ToString("N") : component.Id)}";
        // The cache is owned by this one switcher through the closures below. Keys compare
        // case-insensitively, so sections whose keys differ only in case share one built element.
        Dictionary<string, FrameworkElement> sectionContentCache = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < sections.Count; i++)
        {
            // The for-loop variable is shared across iterations, so a per-iteration copy is needed
            // for each Checked handler to see its own index.
            int sectionIndex = i;
            UiComponentDefinition section = sections[sectionIndex];
            // The header text falls back through Label, Text and Id, and finally to a placeholder
            // numbered from one. With AllowInteraction false the headers ignore the mouse, and
            // interaction is allowed by default.
            RadioButton btn = new RadioButton
            {
                Content = FirstNonEmpty([section.Label, section.Text, section.Id, $"分组 {sectionIndex + 1}"]),
                GroupName = groupName,
                MinHeight = 32,
                Height = 32,
                Padding = new Thickness(14.0, 0.0, 14.0, 0.0),
                IsChecked = sectionIndex == selectedIndex,
                IsHitTestVisible = (options?.AllowInteraction ?? true),
                FocusVisualStyle = null,
                Template = CreateSelectableRadioButtonTemplate(),
                Background = SectionSwitcherHeaderBackgroundBrush,
                BorderBrush = SectionSwitcherHeaderBorderBrush,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = SectionSwitcherHeaderForegroundBrush,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold
            };
            // Content is built on the first check of a section and stored under its cache key.
            // Later checks of that section only swap the cached element back into the host, so any
            // state inside it is kept.
            btn.Checked += delegate
            {
                if (!suppressCheckedChange)
                {
                    string cacheKey = ResolveSectionSwitcherContentCacheKey(section, sectionIndex);
                    if (!sectionContentCache.TryGetValue(cacheKey, out FrameworkElement? builtContent))
                    {
                        builtContent = BuildSectionSwitcherContent(section, options);
                        sectionContentCache[cacheKey] = builtContent;
                    }
                    contentHost.Content = builtContent;
                    options?.OnSectionSwitcherSelectionChanged?.Invoke(component, section);
                }
            };
            headerHost.Items.Add(btn);
        }
        suppressCheckedChange = false;
        PlaySectionSwitcherContentTransition(false);
        return new SectionSwitcherVisualParts(headerHost, contentHost);

        // Shows the checked header's section, built once and cached like the Checked handler
        // does; with animate the content fades in.
        void PlaySectionSwitcherContentTransition(bool animate)
        {
            int checkedIndex = headerHost.Items.OfType<RadioButton>().ToList().FindIndex(header => header.IsChecked == true);
            int index = checkedIndex >= 0 ? checkedIndex : Math.Max(0, Math.Min(selectedIndex, sections.Count - 1));
            string cacheKey = ResolveSectionSwitcherContentCacheKey(sections[index], index);
            if (!sectionContentCache.TryGetValue(cacheKey, out FrameworkElement? content))
            {
                content = BuildSectionSwitcherContent(sections[index], options);
                sectionContentCache[cacheKey] = content;
            }
            contentHost.Content = content;
            if (animate)
            {
                contentHost.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(160)));
            }
        }
    }

    /// <summary>
    /// Same selection, caching and grouping rules as the tab style, but the headers sit in
    /// fixed-width grid columns over one shared indicator Border that is moved to the checked
    /// column.
    /// </summary>
    private SectionSwitcherVisualParts BuildSegmentedSectionSwitcherParts(UiComponentDefinition? component, IReadOnlyList<UiComponentDefinition> sections, UiLayoutVisualBuilderOptions? options, double contentTopMargin)
    {
        string selectedSectionId = options?.ResolveSectionSwitcherSelectedSectionId?.Invoke(component) ?? string.Empty;
        int selectedIndex = ResolveSectionSwitcherSelectedIndex(sections, selectedSectionId);
        ContentControl contentHost = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = ((options?.FillAvailableHeight ?? false) ? VerticalAlignment.Stretch : VerticalAlignment.Top),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = ((options?.FillAvailableHeight ?? false) ? VerticalAlignment.Stretch : VerticalAlignment.Top),
            Margin = new Thickness(0.0, contentTopMargin, 0.0, 0.0)
        };
        // Every tab is 136 units wide, so the strip width scales with the number of sections. For
        // example, 3 sections give a strip 408 units wide.
        double tabWidth = 136.0;
        Grid tabStrip = new Grid
        {
            Width = tabWidth * sections.Count,
            Height = 36.0,
            HorizontalAlignment = HorizontalAlignment.Left,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        foreach (var _ in sections)
        {
            tabStrip.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(tabWidth)
            });
        }
        // Starts the indicator at the selected column. For example, index 2 gives an X offset of
        // 272.
        TranslateTransform indicatorTransform = new TranslateTransform(selectedIndex * tabWidth, 0.0);
        Border indicator = new Border
        {
            Width = tabWidth,
            Height = 36.0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(18.0),
            RenderTransform = indicatorTransform,
            IsHitTestVisible = false,
            Opacity = 0.92,
            CacheMode = new BitmapCache()
        };
        indicator.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
        indicator.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
        // Spanning all columns with left alignment keeps the indicator one tab wide at column 0,
        // so the translate offset alone decides where it appears.
        Grid.SetColumnSpan(indicator, sections.Count);
        // The indicator is added before the tabs, so it is drawn beneath them, and
        // IsHitTestVisible false lets clicks pass through to the tabs.
        tabStrip.Children.Add(indicator);
        bool suppressCheckedChange = true;
        // This uses a different prefix from the tab style, so a segmented switcher and a tab
        // switcher with the same Id never share a radio group.
        string groupName = "segmented_section_switcher_" + (string.IsNullOrWhiteSpace(component?.Id) ? Guid.NewGuid().ToString("N") : component.Id);
        Dictionary<string, FrameworkElement> sectionContentCache = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        List<RadioButton> sectionTabs = new List<RadioButton>();
        for (int i = 0; i < sections.Count; i++)
        {
            int sectionIndex = i;
            UiComponentDefinition section = sections[sectionIndex];
            RadioButton tab = new RadioButton
            {
                Content = FirstNonEmpty([section?.Label, section?.Text, section?.Id, $"分组 {sectionIndex + 1}"]),
                GroupName = groupName,
                Width = tabWidth,
                MinHeight = 36.0,
                Height = 36.0,
                Padding = new Thickness(16.0, 0.0, 16.0, 0.0),
                IsChecked = sectionIndex == selectedIndex,
                IsHitTestVisible = (options?.AllowInteraction ?? true),
                FocusVisualStyle = null,
                Template = CreateEquipmentEditorSectionTabTemplate(),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = EquipmentEditorTabForegroundBrush,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold
            };
            sectionTabs.Add(tab);
            // Runs the same build-or-reuse step as the tab style, then moves the indicator to this
            // tab with the second argument set to true.
            tab.Checked += delegate
            {
                if (!suppressCheckedChange)
                {
                    string cacheKey = ResolveSectionSwitcherContentCacheKey(section, sectionIndex);
                    if (!sectionContentCache.TryGetValue(cacheKey, out FrameworkElement? builtContent))
                    {
                        builtContent = BuildSectionSwitcherContent(section, options);
                        sectionContentCache[cacheKey] = builtContent;
                    }
                    contentHost.Content = builtContent;
                    MoveIndicator(sectionIndex, true);
                    options?.OnSectionSwitcherSelectionChanged?.Invoke(component, section);
                }
            };
            Grid.SetColumn(tab, sectionIndex);
            tabStrip.Children.Add(tab);
        }
        suppressCheckedChange = false;
        // Places the indicator on the initial selection with the second argument false, in
        // contrast to the true passed on user checks.
        MoveIndicator(selectedIndex, false);
        // The 8 extra units cover the 3-unit padding and the 1-unit border on both sides. For
        // example, 3 tabs give 408 + 8 = 416.
        Border headerHost = new Border
        {
            Background = EquipmentEditorTabStripBackgroundBrush,
            BorderBrush = EquipmentEditorTabStripBorderBrush,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(22.0),
            Padding = new Thickness(3.0),
            Width = tabWidth * sections.Count + 8.0,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = tabStrip
        };
        return new SectionSwitcherVisualParts(headerHost, contentHost);

        // Slides the indicator under tab index (or jumps there without animate). The first call
        // also puts the selected section's content into the empty host.
        void MoveIndicator(int index, bool animate)
        {
            double target = index * tabWidth;
            if (animate)
            {
                indicatorTransform.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(target, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                });
            }
            else
            {
                indicatorTransform.BeginAnimation(TranslateTransform.XProperty, null);
                indicatorTransform.X = target;
            }

            if (contentHost.Content is null && index >= 0 && index < sections.Count)
            {
                string cacheKey = ResolveSectionSwitcherContentCacheKey(sections[index], index);
                if (!sectionContentCache.TryGetValue(cacheKey, out FrameworkElement? content))
                {
                    content = BuildSectionSwitcherContent(sections[index], options);
                    sectionContentCache[cacheKey] = content;
                }
                contentHost.Content = content;
            }
        }
    }

    /// <summary>
    /// Only a JSON string equal to "segmented", ignoring case, selects the segmented style. A
    /// missing key, a non-string value or any other text gives the tab style.
    /// </summary>
    private static bool IsSegmentedSectionSwitcher(UiComponentDefinition? component)
    {
        return component?.AdditionalData != null && component.AdditionalData.TryGetValue("visualStyle", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String && string.Equals(value.GetString(), "segmented", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A new template is built on every call and is shared by no one. The Border named ItemSurface
    /// is the target for all trigger setters, and the ContentPresenter takes its margin from the
    /// button's Padding.
    /// </summary>
    private static ControlTemplate CreateSelectableRadioButtonTemplate()
    {
        ControlTemplate template = new ControlTemplate(typeof(RadioButton));
        FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border))
        {
            Name = "ItemSurface"
        };
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(0.0));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8.0));
        FrameworkElementFactory contentHost = new FrameworkElementFactory(typeof(ContentPresenter));
        contentHost.SetBinding(ContentPresenter.ContentProperty, new Binding("Content")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        contentHost.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        contentHost.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        contentHost.SetBinding(FrameworkElement.VerticalAlignmentProperty, new Binding("VerticalContentAlignment")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        border.AppendChild(contentHost);
        template.VisualTree = border;
        // When several triggers set the same property, the one added later wins. The order here is
        // unchecked hover, then checked, then checked hover.
        MultiTrigger hoverUnchecked = new MultiTrigger();
        hoverUnchecked.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
        hoverUnchecked.Conditions.Add(new Condition(ToggleButton.IsCheckedProperty, false));
        hoverUnchecked.Setters.Add(new Setter(Border.BackgroundProperty, SelectableItemHoverBackgroundBrush, "ItemSurface"));
        template.Triggers.Add(hoverUnchecked);
        Trigger selected = new Trigger
        {
            Property = ToggleButton.IsCheckedProperty,
            Value = true
        };
        selected.Setters.Add(new Setter(Border.BackgroundProperty, SelectableItemSelectedBackgroundBrush, "ItemSurface"));
        template.Triggers.Add(selected);
        // Added last, so a hovered checked button shows the selected-hover brush instead of the
        // plain selected brush.
        MultiTrigger hoverSelected = new MultiTrigger();
        hoverSelected.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
        hoverSelected.Conditions.Add(new Condition(ToggleButton.IsCheckedProperty, true));
        hoverSelected.Setters.Add(new Setter(Border.BackgroundProperty, SelectableItemSelectedHoverBackgroundBrush, "ItemSurface"));
        template.Triggers.Add(hoverSelected);
        return template;
    }

    /// <summary>
    /// Uses the first of Id, Label and Text. For example, a section with no Id but Label "Weapons"
    /// is keyed "Weapons".
    /// </summary>
    private static string ResolveSectionSwitcherContentCacheKey(UiComponentDefinition? section, int index)
    {
        string cacheKey = FirstNonEmpty([section?.Id, section?.Label, section?.Text]);
        if (!string.IsNullOrWhiteSpace(cacheKey))
        {
            return cacheKey;
        }
        // A section with no usable identity falls back to its position. For example, index 2
        // becomes "section-2", formatted with the invariant culture so the key does not depend on
        // the locale.
        return "section-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns 0 when the list is empty or null, when the requested id is blank, or when no section
    /// matches. The caller therefore always gets a valid index once the list has at least one
    /// section.
    /// </summary>
    private static int ResolveSectionSwitcherSelectedIndex(IReadOnlyList<UiComponentDefinition>? sections, string selectedSectionId)
    {
        if (sections == null || sections.Count == 0 || string.IsNullOrWhiteSpace(selectedSectionId))
        {
            return 0;
        }
        for (int i = 0; i < sections.Count; i++)
        {
            UiComponentDefinition section = sections[i];
            // Id, Label and Text are each compared ignoring case, and the first section that
            // matches on any of them wins.
            if (string.Equals(section?.Id, selectedSectionId, StringComparison.OrdinalIgnoreCase) || string.Equals(section?.Label, selectedSectionId, StringComparison.OrdinalIgnoreCase) || string.Equals(section?.Text, selectedSectionId, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// Sections that are neither "group" nor "stack" are built as a single node. Group and stack
    /// sections become a vertical stack of their children, built at once or step by step, and the
    /// stack is wrapped in a scroll viewer when FillAvailableHeight is set.
    /// </summary>
    private FrameworkElement BuildSectionSwitcherContent(UiComponentDefinition? section, UiLayoutVisualBuilderOptions? options)
    {
        StackPanel stack;
        List<UiComponentDefinition> childDefinitions;
        int immediateCount;
        FrameworkElement loadingHint;
        if (section == null)
        {
            return BuildEmptyHint("当前分组还没有内容。");
        }
        if (!string.Equals(section.Type, "group", System.StringComparison.OrdinalIgnoreCase) && !string.Equals(section.Type, "stack", System.StringComparison.OrdinalIgnoreCase))
        {
            // A non-container section is built with viewport-fill options so that it can take the
            // full height of the content host.
            return BuildNode(section, CloneOptionsWithViewportFill(options), isRoot: false);
        }
        childDefinitions = (section.Children ?? new List<UiComponentDefinition>()).Where((UiComponentDefinition child) => child != null).ToList();
        // A lone child of a fill type skips the wrapping stack and scroll viewer, so it can size
        // itself to the viewport and handle its own scrolling.
        if (childDefinitions.Count == 1 && IsSectionSwitcherViewportFillChild(childDefinitions[0]))
        {
            return BuildNode(childDefinitions[0], CloneOptionsWithViewportFill(options), isRoot: false);
        }
        stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // When deferral applies, only the first child is built now. Math.Min keeps the count at 0
        // for an empty list, and the loading hint marks the rest as pending.
        if (ShouldDeferRuntimeSectionBuild(options, childDefinitions))
        {
            immediateCount = Math.Min(1, childDefinitions.Count);
            for (int immediateIndex = 0; immediateIndex < immediateCount; immediateIndex++)
            {
                stack.Children.Add(BuildNode(childDefinitions[immediateIndex], options, isRoot: false));
            }
            loadingHint = BuildDeferredContentHint();
            stack.Children.Add(loadingHint);
            // The remaining children start from immediateCount. The same loadingHint instance is
            // passed on, so each later pass can find it and move it.
            BeginDeferredRuntimeBuild(stack, delegate
            {
                AddDeferredSectionChildren(stack, childDefinitions, immediateCount, options, loadingHint);
            });
        }
        else
        {
            foreach (UiComponentDefinition child in childDefinitions)
            {
                stack.Children.Add(BuildNode(child, options, isRoot: false));
            }
            // The trailing margin is trimmed only once all children are present. The deferred path
            // does this after its final pass.
            TrimTrailingChildMargin(stack, Orientation.Vertical);
        }
        // A group whose children are all null or absent shows the empty-content hint rather than a
        // blank area.
        if (stack.Children.Count == 0)
        {
            stack.Children.Add(BuildEmptyHint("当前分组还没有内容。"));
        }
        if (options?.FillAvailableHeight ?? false)
        {
            // Disabling horizontal scrolling gives the children a fixed width to lay out in, while
            // vertical scrolling appears only on overflow.
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = stack,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
        }
        return stack;
    }

    /// <summary>
    /// These three type names mark panels that are given the whole viewport when they are a
    /// section's only child.
    /// </summary>
    private static bool IsSectionSwitcherViewportFillChild(UiComponentDefinition? component)
    {
        string type = component?.Type ?? string.Empty;
        return string.Equals(type, "check-add-panel", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "category-check-add-split", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "category-check-add-table-split", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds exactly one child per call and then schedules the next call, so a long section appears
    /// gradually and never blocks the UI thread for the whole list.
    /// </summary>
    private void AddDeferredSectionChildren(StackPanel stack, IReadOnlyList<UiComponentDefinition>? children, int startIndex, UiLayoutVisualBuilderOptions options, FrameworkElement loadingHint)
    {
        // The chain stops without changes when the arguments are missing, when every child has
        // been added, or when the connection check on the stack fails, so a section that has been
        // removed stops loading.
        if (stack == null || children == null || startIndex >= children.Count || !IsDeferredRuntimeBuildTargetConnected(stack))
        {
            return;
        }
        // The hint is removed before each new child is added, so the child lands where the hint
        // was.
        if (loadingHint != null && stack.Children.Contains(loadingHint))
        {
            stack.Children.Remove(loadingHint);
        }
        // For example, with 4 children and 1 built at once, the passes add index 1, then 2, then
        // 3. The pass ending at endIndex 4 trims the margin and does not put the hint back.
        int endIndex = Math.Min(startIndex + 1, children.Count);
        for (int i = startIndex; i < endIndex; i++)
        {
            stack.Children.Add(BuildNode(children[i], options, isRoot: false));
        }
        if (endIndex >= children.Count)
        {
            TrimTrailingChildMargin(stack, Orientation.Vertical);
        }
        else
        {
            // The hint is re-appended after the new child, so it always stays last while more
            // children are pending.
            if (loadingHint != null)
            {
                stack.Children.Add(loadingHint);
            }
            // Background priority is lower than input and render, so the window stays responsive
            // and repaints between steps.
            stack.Dispatcher.BeginInvoke(new Action(delegate
            {
                AddDeferredSectionChildren(stack, children, endIndex, options, loadingHint);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
