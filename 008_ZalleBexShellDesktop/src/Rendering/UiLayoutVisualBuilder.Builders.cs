/*
 * Builders for three component kinds: the search scroll panel (a filterable list whose picks go to
 * OnSearchScrollItemSelected), the catalog option drawer (a button that opens a right drawer to
 * pick one option and its level), and the equipment editor workbench (the selected item's base
 * attribute lines and its affix groups, each affix command run through the page runtime).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Search;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        private FrameworkElement BuildSearchScrollPanel(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var toolbarDefinition = ResolveSearchScrollToolbar(component);
            var toolbar = BuildSearchScrollToolbar(component, toolbarDefinition, options, out var searchBar);
            var items = ResolveSearchScrollItemDefinitions(component, toolbarDefinition, options)
                .Select(BuildSearchScrollListItem)
                .ToList();
            var listBox = CreateSearchScrollListBox(options?.AllowInteraction ?? false);
            AutomationProperties.SetAutomationId(listBox, NormalizeAutomationId(FirstNonEmpty(component?.Id, "search_scroll")) + "_List");
            var emptyHint = BuildEmptyHint("没有匹配项。");

            // The list shows the items matching the query; the item marked selected is kept
            // selected when it is still shown.
            void ApplyFilter(string query)
            {
                var visibleItems = FilterSearchScrollItems(query, items);
                listBox.ItemsSource = visibleItems;
                listBox.SelectedItem = visibleItems.FirstOrDefault(item => item.IsSelected);
                listBox.Visibility = visibleItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                emptyHint.Visibility = visibleItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            ApplyFilter(string.Empty);
            if (searchBar is not null)
            {
                searchBar.SearchStarted += (_, e) => ApplyFilter(e?.Info ?? searchBar.Text);
            }

            listBox.SelectionChanged += (_, _) =>
            {
                if (listBox.SelectedItem is SearchScrollListItemViewModel item)
                {
                    options?.OnSearchScrollItemSelected?.Invoke(item.Component);
                }
            };
            AttachSearchScrollState(listBox, ResolveSearchScrollStateKey(component));

            var contentHost = new Grid();
            contentHost.Children.Add(listBox);
            contentHost.Children.Add(emptyHint);
            var frame = BuildSearchScrollPanelFrame(component, toolbar, contentHost, options);
            options?.OnElementBuilt?.Invoke(component, frame);
            return frame;
        }

        /// <summary>
        /// A button showing the chosen option; its Tag holds the chosen value. Clicking it asks the
        /// window for a right drawer listing the component's options.
        /// </summary>
        private FrameworkElement BuildCatalogOptionDrawer(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var items = ResolveCatalogOptionDrawerItems(component);
            var button = new Button
            {
                MinWidth = component?.Width ?? 220,
                Height = 30,
                Padding = new Thickness(10, 0, 10, 0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = InputBackgroundBrush,
                BorderBrush = InputBorderBrush,
                IsHitTestVisible = options?.AllowInteraction ?? false,
                Tag = component?.ValueText ?? string.Empty
            };
            var selectedValue = button.Tag.ToString();
            SetCatalogOptionDrawerButtonContent(
                button,
                items.FirstOrDefault(item => string.Equals(item.Value, selectedValue, StringComparison.OrdinalIgnoreCase))?.Text ?? component?.Placeholder);
            button.Click += (_, _) => OpenCatalogOptionDrawer(new CatalogOptionDrawerRequest
            {
                Title = FirstNonEmpty(component?.Label, "选择词条"),
                Options = items,
                HideLevelPicker = items.All(item => item.LevelOptions.Count == 0),
                SelectedValue = button.Tag?.ToString() ?? string.Empty,
                OnSelected = selection =>
                {
                    button.Tag = selection.Value;
                    SetCatalogOptionDrawerButtonContent(button, selection.Text);
                }
            }, options);
            options?.OnElementBuilt?.Invoke(component, button);
            return button;
        }

        private static IReadOnlyList<CatalogOptionDrawerItem> ResolveCatalogOptionDrawerItems(UiComponentDefinition component)
        {
            return (component?.Options ?? new List<UiComponentOptionDefinition>())
                .Where(option => option is not null)
                .Select(option => new CatalogOptionDrawerItem
                {
                    Value = FirstNonEmpty(option.Id, option.Text),
                    Text = FirstNonEmpty(option.Text, option.Id),
                    Category = option.Category ?? string.Empty,
                    CategoryKey = option.CategoryKey ?? string.Empty,
                    Description = option.Description ?? string.Empty,
                    Detail = option.Detail ?? string.Empty,
                    DefaultLevel = option.DefaultLevel,
                    SearchText = UiSearchTextMatcher.BuildSearchIndex($"{option.Text} {option.Id} {option.Category} {option.Description}"),
                    LevelOptions = (option.LevelOptions ?? new List<UiComponentOptionLevelDefinition>())
                        .Where(level => level is not null)
                        .Select(level => new CatalogOptionDrawerLevelOption { Value = level.Value, Label = level.Label })
                        .ToList()
                })
                .ToList();
        }

        /// <summary>Asks the window to mount the drawer; without a window hook nothing opens.</summary>
        private static void OpenCatalogOptionDrawer(CatalogOptionDrawerRequest request, UiLayoutVisualBuilderOptions options)
        {
            if (request is null || options?.OnWindowRightDrawerRequested is null)
            {
                return;
            }

            UiWindowRightDrawerRequest drawer = null;
            drawer = new UiWindowRightDrawerRequest
            {
                Width = EquipmentOptionDrawerWidth,
                MaxWidth = EquipmentOptionDrawerMaxWidth,
                CreateContent = () => CreateCatalogOptionDrawerContent(request, () => drawer.CloseRequested?.Invoke())
            };
            options.OnWindowRightDrawerRequested(drawer);
        }

        /// <summary>
        /// Title, search bar, the option list, the level picker and the confirm/cancel buttons.
        /// Confirming (or double-clicking a row) reports the option and level, then closes.
        /// </summary>
        private static FrameworkElement CreateCatalogOptionDrawerContent(CatalogOptionDrawerRequest request, Action close)
        {
            var allOptions = request.LoadOptions?.Invoke() ?? request.Options ?? Array.Empty<CatalogOptionDrawerItem>();
            var root = new Grid { Margin = new Thickness(CatalogTableColumnGap) };
            for (var row = 0; row < 5; row += 1)
            {
                root.RowDefinitions.Add(new RowDefinition { Height = row == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            }

            var title = new TextBlock
            {
                Text = request.Title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                Margin = new Thickness(0, 0, 0, 12)
            };
            root.Children.Add(title);

            var searchBar = new HandyControl.Controls.SearchBar { IsRealTime = true, Margin = new Thickness(0, 0, 0, 10) };
            HandyControl.Controls.InfoElement.SetPlaceholder(searchBar, "搜索词条名称或描述");
            ApplySearchBarChrome(searchBar);
            Grid.SetRow(searchBar, 1);
            root.Children.Add(searchBar);

            var listView = CreateCatalogOptionDrawerListView();
            listView.ItemsSource = allOptions.ToList();
            listView.SelectedItem = allOptions.FirstOrDefault(item => string.Equals(item.Value, request.SelectedValue, StringComparison.OrdinalIgnoreCase));
            Grid.SetRow(listView, 2);
            root.Children.Add(listView);

            var levelPicker = new ComboBox
            {
                Width = 140,
                DisplayMemberPath = nameof(UiLayoutSelectOption.Text),
                Background = InputBackgroundBrush,
                BorderBrush = InputBorderBrush
            };
            var levelRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = request.HideLevelPicker ? Visibility.Collapsed : Visibility.Visible
            };
            levelRow.Children.Add(new TextBlock { Text = request.LevelPickerLabel, Foreground = LabelBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            levelRow.Children.Add(levelPicker);
            Grid.SetRow(levelRow, 3);
            root.Children.Add(levelRow);

            void ShowLevels(CatalogOptionDrawerItem item)
            {
                var levels = ResolveCatalogOptionDrawerLevelOptions(item).ToList();
                var defaultLevel = item is null ? request.SelectedLevel : ResolveCatalogOptionDrawerDefaultLevel(item, levels);
                levelPicker.Items.Clear();
                foreach (var level in levels)
                {
                    levelPicker.Items.Add(new UiLayoutSelectOption(level.Value?.ToString(), FirstNonEmpty(level.Label, $"LV{level.Value}")));
                }

                levelPicker.SelectedItem = levelPicker.Items.OfType<UiLayoutSelectOption>()
                    .FirstOrDefault(option => option.Value == defaultLevel.ToString()) ?? levelPicker.Items.OfType<UiLayoutSelectOption>().FirstOrDefault();
            }

            void Confirm()
            {
                if (listView.SelectedItem is not CatalogOptionDrawerItem item)
                {
                    return;
                }

                var level = levelPicker.SelectedItem as UiLayoutSelectOption;
                request.OnSelected?.Invoke(new CatalogOptionDrawerSelection
                {
                    Item = item,
                    Value = item.Value,
                    Text = item.Text,
                    Level = int.TryParse(level?.Value, out var levelValue) ? levelValue : request.SelectedLevel,
                    LevelLabel = level?.Text ?? string.Empty
                });
                close?.Invoke();
            }

            ShowLevels(listView.SelectedItem as CatalogOptionDrawerItem);
            searchBar.SearchStarted += (_, e) => listView.ItemsSource = FilterCatalogOptionDrawerItems(allOptions, e?.Info ?? searchBar.Text).ToList();
            listView.SelectionChanged += (_, _) => ShowLevels(listView.SelectedItem as CatalogOptionDrawerItem);
            listView.MouseDoubleClick += (_, _) => Confirm();

            var confirmButton = CreatePrimaryActionButton(request.ActionLabel, true);
            confirmButton.Click += (_, _) => Confirm();
            var cancelButton = CreateSmallTextButton("取消");
            cancelButton.Height = confirmButton.Height;
            cancelButton.Margin = new Thickness(0, 0, 10, 0);
            cancelButton.Click += (_, _) => close?.Invoke();
            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            footer.Children.Add(cancelButton);
            footer.Children.Add(confirmButton);
            Grid.SetRow(footer, 4);
            root.Children.Add(footer);
            return root;
        }

        /// <summary>
        /// The selected item's title over section tabs: the base attribute lines of the layout,
        /// then one tab per affix group of the runtime state. Affix commands go through
        /// OnEquipmentAffixCommandAsync; a returned state rebuilds the workbench.
        /// </summary>
        private FrameworkElement BuildEquipmentEditorWorkbench(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var host = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(6, 6, 8, 10)
            };
            var selectedSectionId = string.Empty;

            void Render(EquipmentEditorState state)
            {
                var sections = new List<EquipmentEditorSection>
                {
                    new("base-attribute", "基础属性", () => BuildEquipmentEditorBaseSection(component, options))
                };
                sections.AddRange((state.AffixGroups ?? Array.Empty<EquipmentEditorAffixGroupState>())
                    .Where(group => group is not null)
                    .Select(group => new EquipmentEditorSection(
                        group.Key,
                        FirstNonEmpty(group.Label, group.Key),
                        () => BuildEquipmentEditorAffixSection(state, group, options, Render))));
                var selectedIndex = Math.Max(0, sections.FindIndex(section => string.Equals(section.Id, selectedSectionId, StringComparison.OrdinalIgnoreCase)));

                var root = new Grid();
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                var titleComponent = ResolveEquipmentSelectedTitleComponent(component);
                FrameworkElement title = titleComponent is not null
                    ? BuildNode(titleComponent, options)
                    : new TextBlock
                    {
                        Text = FirstNonEmpty(state.EntityName, state.StatusMessage, "请选择左侧装备"),
                        FontSize = 16,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = LabelBrush,
                        Margin = new Thickness(4, 0, 4, 10)
                    };
                root.Children.Add(title);

                var contentHost = new ContentControl
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = sections[selectedIndex].CreateContent()
                };
                var tabStrip = new Grid { Height = EquipmentEditorSectionTabHeight, HorizontalAlignment = HorizontalAlignment.Left };
                var indicator = new Border { CornerRadius = new CornerRadius(18), IsHitTestVisible = false };
                indicator.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
                Grid.SetColumn(indicator, selectedIndex);
                tabStrip.Children.Add(indicator);
                var groupName = "equipment_editor_sections_" + Guid.NewGuid().ToString("N");
                for (var index = 0; index < sections.Count; index += 1)
                {
                    var section = sections[index];
                    var sectionIndex = index;
                    tabStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(EquipmentEditorSectionTabWidth) });
                    var tab = new RadioButton
                    {
                        Content = section.Label,
                        GroupName = groupName,
                        IsChecked = index == selectedIndex,
                        IsHitTestVisible = options?.AllowInteraction ?? false,
                        Template = CreateEquipmentEditorSectionTabTemplate(),
                        Foreground = EquipmentEditorTabForegroundBrush,
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        FocusVisualStyle = null
                    };
                    AutomationProperties.SetAutomationId(tab, "EquipmentEditor_Section_" + NormalizeAutomationId(section.Id));
                    tab.Checked += (_, _) =>
                    {
                        selectedSectionId = section.Id;
                        Grid.SetColumn(indicator, sectionIndex);
                        contentHost.Content = section.CreateContent();
                        options?.OnSectionSwitcherSelectionChanged?.Invoke(component, section.Component);
                    };
                    Grid.SetColumn(tab, index);
                    tabStrip.Children.Add(tab);
                }

                var tabHost = new Border
                {
                    Background = EquipmentEditorTabStripBackgroundBrush,
                    BorderBrush = EquipmentEditorTabStripBorderBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(22),
                    Padding = new Thickness(3),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = tabStrip
                };
                Grid.SetRow(tabHost, 1);
                root.Children.Add(tabHost);
                Grid.SetRow(contentHost, 2);
                root.Children.Add(contentHost);
                host.Content = root;
            }

            Render(options?.ResolveEquipmentEditorState?.Invoke(component) ?? new EquipmentEditorState());
            options?.OnElementBuilt?.Invoke(component, host);
            return host;
        }

        private FrameworkElement BuildEquipmentEditorBaseSection(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var lines = new StackPanel { Orientation = Orientation.Vertical };
            foreach (var line in ResolveEquipmentEditorLines(component, "base-attribute"))
            {
                lines.Children.Add(BuildNode(line, options));
            }

            if (lines.Children.Count == 0)
            {
                return BuildEmptyHint("当前装备没有可编辑的基础属性。");
            }

            TrimTrailingChildMargin(lines, Orientation.Vertical);
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = lines
            };
        }

        /// <summary>
        /// One row per affix (name, value, delete) and an add button that opens the option drawer;
        /// the add button is disabled once the group holds its limit.
        /// </summary>
        private FrameworkElement BuildEquipmentEditorAffixSection(
            EquipmentEditorState state,
            EquipmentEditorAffixGroupState group,
            UiLayoutVisualBuilderOptions options,
            Action<EquipmentEditorState> render)
        {
            var allowInteraction = options?.AllowInteraction ?? false;
            var rows = group.Rows ?? Array.Empty<EquipmentEditorAffixRowState>();
            var panel = new StackPanel { Orientation = Orientation.Vertical };

            async void Run(EquipmentAffixCommandRequest request)
            {
                if (options?.OnEquipmentAffixCommandAsync is null)
                {
                    return;
                }

                request.CatalogId = state.CatalogId;
                request.SelectionKey = state.SelectionKey;
                request.GroupKey = group.Key;
                var result = await options.OnEquipmentAffixCommandAsync(request);
                if (result?.Success != true && !string.IsNullOrWhiteSpace(result?.Message))
                {
                    options.OnWarningNotificationRequested?.Invoke(result.Message);
                }

                if (result?.State is not null)
                {
                    render(result.State);
                }
            }

            var addButton = CreateSmallTextButton("添加词条", primary: true);
            addButton.IsEnabled = allowInteraction && (!group.AddLimit.HasValue || rows.Count < group.AddLimit.Value);
            addButton.Click += (_, _) => OpenCatalogOptionDrawer(new CatalogOptionDrawerRequest
            {
                Title = $"添加{FirstNonEmpty(group.Label, "词条")}",
                ActionLabel = "添加",
                LoadOptions = group.LoadOptions,
                HideLevelPicker = true,
                OnSelected = selection => Run(new EquipmentAffixCommandRequest { Command = "add", OptionId = selection.Value })
            }, options);
            var limitText = group.AddLimit.HasValue ? $"{rows.Count} / {group.AddLimit.Value}" : rows.Count.ToString();
            panel.Children.Add(CreateStaticComposerAffixSectionHeader($"{FirstNonEmpty(group.Label, "词条")}（{limitText}）", addButton));

            for (var index = 0; index < rows.Count; index += 1)
            {
                var row = rows[index];
                var rowIndex = index;
                var line = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.Children.Add(new TextBlock
                {
                    Text = FirstNonEmpty(row.DisplayName, row.OptionId),
                    FontSize = 13,
                    Foreground = LabelBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                var value = new HandyControl.Controls.NumericUpDown
                {
                    Width = 120,
                    Value = row.Value,
                    IsHitTestVisible = allowInteraction,
                    Background = InputBackgroundBrush,
                    BorderBrush = InputBorderBrush
                };
                value.LostFocus += (_, _) =>
                {
                    if (Math.Abs(value.Value - row.Value) > double.Epsilon)
                    {
                        Run(new EquipmentAffixCommandRequest { Command = "update", RowIndex = rowIndex, OptionId = row.OptionId, Value = value.Value });
                    }
                };
                Grid.SetColumn(value, 1);
                line.Children.Add(value);
                var deleteButton = CreateSmallDangerIconButton("Trash2", "删除词条");
                deleteButton.IsEnabled = allowInteraction;
                deleteButton.Margin = new Thickness(8, 0, 0, 0);
                deleteButton.Click += (_, _) => Run(new EquipmentAffixCommandRequest { Command = "delete", RowIndex = rowIndex, OptionId = row.OptionId });
                Grid.SetColumn(deleteButton, 2);
                line.Children.Add(deleteButton);
                panel.Children.Add(line);
            }

            if (rows.Count == 0)
            {
                panel.Children.Add(BuildEmptyHint("还没有词条。"));
            }

            return panel;
        }
    }
}
