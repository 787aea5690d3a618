/*
 * Builds WPF element trees from UiComponentDefinition nodes. Build picks a render root, unwrapping
 * a bare single-child stack in runtime layouts. It then decides whether the result should stretch
 * to fill the viewport or sit in a vertical ScrollViewer, and hands the root to BuildNode, which
 * dispatches on the node type through BuildInner and wraps each result in a margin Border. The
 * leaf factories create text boxes, buttons, hotkey buttons, check boxes, switches, combo boxes
 * and numeric inputs; each one honours options.AllowInteraction, sets an automation id and finally
 * reports the element through options.OnElementBuilt. Helpers count action-line descendants to
 * decide whether interactive content should be built in batches once the target has loaded, with
 * each batch posted at context-idle priority.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Binding;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        /// <summary>
        /// Creates a text box seeded with the component's Text, with Width falling back to 110 when
        /// the definition gives none. Interaction is switched off through IsHitTestVisible rather
        /// than IsEnabled, so a non-interactive build keeps the normal enabled look but receives no
        /// mouse input.
        /// </summary>
        private System.Windows.Controls.TextBox CreateTextBoxControl(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
        {
            var textBox = new System.Windows.Controls.TextBox
            {
                Width = component?.Width ?? 110,
                MinHeight = 32,
                Text = component?.Text ?? string.Empty,
                Background = InputBackgroundBrush,
                BorderBrush = InputBorderBrush,
                IsHitTestVisible = options.AllowInteraction
            };

            // The null-forgiving operators below depend on this check, which has already proven
            // that both component and Placeholder are non-null.
            if (!string.IsNullOrWhiteSpace(component?.Placeholder))
            {
                HandyControl.Controls.InfoElement.SetPlaceholder(textBox, component!.Placeholder!);
            }

            // The automation id is set before the callback so OnElementBuilt receives the element
            // fully configured, exactly as it will be shown.
            ApplyInteractiveAutomationId(component, textBox);

            options.OnElementBuilt?.Invoke(component, textBox);

            return textBox;
        }

        /// <summary>
        /// A blank Text falls back to a fixed default caption; the height is shared with
        /// EquipmentEditorSectionTabHeight so these buttons line up with those tabs.
        /// </summary>
        private System.Windows.Controls.Button CreateButtonControl(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = string.IsNullOrWhiteSpace(component?.Text) ? "按钮" : component!.Text,
                Width = component?.Width ?? 140,
                Height = EquipmentEditorSectionTabHeight,
                IsHitTestVisible = options.AllowInteraction
            };

            ApplyInteractiveAutomationId(component, button);

            options.OnElementBuilt?.Invoke(component, button);

            return button;
        }

        /// <summary>
        /// The hotkey field is a plain button that only displays the current binding from
        /// ValueText, or a fixed prompt when that is blank. No key handlers are attached in this
        /// method.
        /// </summary>
        private System.Windows.Controls.Button CreateHotkeyControl(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = string.IsNullOrWhiteSpace(component?.ValueText) ? "绑定快捷键" : component!.ValueText,
                Width = component?.Width ?? 112,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                IsHitTestVisible = options.AllowInteraction,
                FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x45, 0x56, 0x69)),
                Background = HotkeyBackgroundBrush,
                BorderBrush = HotkeyBorderBrush
            };

            ApplyInteractiveAutomationId(component, button);

            options.OnElementBuilt?.Invoke(component, button);

            return button;
        }

        /// <summary>
        /// The checked state comes from the numeric Value: only a positive number checks the box,
        /// so null, 0 and negative values all leave it unchecked (Value 1 gives checked, Value -1
        /// gives unchecked). A Width of NaN lets the check box size to its content.
        /// </summary>
        private System.Windows.Controls.CheckBox CreateCheckBoxControl(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
        {
            var checkBox = new System.Windows.Controls.CheckBox
            {
                Content = string.IsNullOrWhiteSpace(component?.Text) ? "复选项" : component!.Text,
                Width = component?.Width ?? double.NaN,
                IsChecked = (component?.Value ?? 0) > 0,
                IsHitTestVisible = options.AllowInteraction,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x31, 0x3F)),
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold
            };

            ApplyInteractiveAutomationId(component, checkBox);

            options.OnElementBuilt?.Invoke(component, checkBox);

            return checkBox;
        }

        /// <summary>
        /// Builds a switch in two forms. With showLabel it carries Text or a default caption and
        /// auto-sizes in both directions. Without a label its content is null, its width defaults
        /// to 64 and its height is BuildingGridTileMinimumHeight.
        /// </summary>
        private ToggleButton CreateToggleControl(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options, bool showLabel)
        {
            var toggle = new ToggleButton
            {
                Content = showLabel
                    ? (string.IsNullOrWhiteSpace(component?.Text) ? "开关" : component!.Text)
                    : null,
                Width = showLabel ? component?.Width ?? double.NaN : component?.Width ?? 64,
                Height = showLabel ? double.NaN : BuildingGridTileMinimumHeight,
                IsChecked = (component?.Value ?? 0) > 0,
                IsHitTestVisible = options.AllowInteraction,
                Margin = showLabel ? new Thickness(0d, 4d, 0d, 4d) : new Thickness(0d, 2d, 0d, 2d),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // Unlabelled switches use the application resource ZalleBexToggleLineSwitchStyle when
            // it exists. Labelled switches, or unlabelled ones when that resource is missing, fall
            // back to ToggleButtonSwitch. If neither resource exists, the default ToggleButton
            // style stays.
            if (!showLabel && Application.Current.TryFindResource("ZalleBexToggleLineSwitchStyle") is Style lineSwitchStyle)
            {
                toggle.Style = lineSwitchStyle;
            }
            else if (Application.Current.TryFindResource("ToggleButtonSwitch") is Style switchStyle)
            {
                toggle.Style = switchStyle;
            }

            // With labelled content always a non-blank string, as set above, this evaluates to the
            // value of showLabel.
            HandyControl.Controls.ToggleButtonAttach.SetShowLabel(
                toggle,
                showLabel && !string.IsNullOrWhiteSpace(toggle.Content as string));

            ApplyInteractiveAutomationId(component, toggle);

            options.OnElementBuilt?.Invoke(component, toggle);

            return toggle;
        }

        /// <summary>
        /// Items come from ResolveSelectOptions when it returns a non-empty list, otherwise from
        /// the component's own Options, otherwise from two placeholder entries. The selection
        /// prefers the resolved SelectedValue, then ValueText, then the numeric Value, and falls
        /// back to the first item when nothing matches.
        /// </summary>
        private System.Windows.Controls.ComboBox CreateSelectControl(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
        {
            System.Windows.Controls.ComboBox comboBox;
            // The searchable variant is an editable HandyControl ComboBox with WPF's built-in text
            // search turned off, so SearchSelectOptions alone filters the list.
            if (IsSearchableSelect(component))
            {
                var searchCombo = new HandyControl.Controls.ComboBox
                {
                    IsEditable = true,
                    AutoComplete = true,
                    IsTextSearchEnabled = false,
                    StaysOpenOnEdit = true,
                    SearchFunc = SearchSelectOptions
                };

                // The handler is registered with handledEventsToo set to true, so it still fires
                // after the inner editable text box has marked the click handled. Clicks that land
                // inside the drop-down toggle button are skipped so that button keeps its own
                // toggling. Any other left click opens the list through a posted call at Input
                // priority, which runs after the current mouse processing has finished.
                searchCombo.AddHandler(
                    System.Windows.Controls.Control.PreviewMouseDownEvent,
                    new System.Windows.Input.MouseButtonEventHandler((_, args) =>
                    {
                        if (args.ChangedButton != MouseButton.Left ||
                            FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(args.OriginalSource as DependencyObject) is not null)
                        {
                            return;
                        }

                        searchCombo.Dispatcher.BeginInvoke(new Action(() => searchCombo.IsDropDownOpen = true), DispatcherPriority.Input);
                    }),
                    true);
                // Typing characters, Back or Delete closes the open list, so the list opens only
                // through the click handler above.
                searchCombo.PreviewTextInput += (_, _) => searchCombo.IsDropDownOpen = false;
                searchCombo.PreviewKeyDown += (_, args) =>
                {
                    if (args.Key == Key.Back || args.Key == Key.Delete)
                    {
                        searchCombo.IsDropDownOpen = false;
                    }
                };

                comboBox = searchCombo;
            }
            else
            {
                comboBox = new System.Windows.Controls.ComboBox();
            }

            // These settings apply to both combo variants. DisplayMemberPath shows each option's
            // Text, while its Value is what selection matching compares.
            comboBox.Width = component?.Width ?? 110;
            comboBox.IsHitTestVisible = options.AllowInteraction;
            comboBox.DisplayMemberPath = nameof(UiLayoutSelectOption.Text);
            comboBox.Background = InputBackgroundBrush;
            comboBox.BorderBrush = InputBorderBrush;

            // A resolver that returns null, or a result with no options, falls through to the
            // definition's own Options list.
            var resolvedOptions = options.ResolveSelectOptions?.Invoke(component);
            if (resolvedOptions?.Options?.Count > 0)
            {
                foreach (var option in resolvedOptions.Options)
                {
                    comboBox.Items.Add(new UiLayoutSelectOption(option.Value, option.Text));
                }
            }
            else
            {
                // Each option fills a blank field from its counterpart: a blank Id takes the Text
                // as its value and a blank Text takes the Id as its label. For example, Id "fast"
                // with an empty Text gives value "fast" and label "fast". A null entry, or one
                // with both fields blank, yields an item with an empty value and an empty label.
                foreach (var option in component?.Options ?? new List<UiComponentOptionDefinition>())
                {
                    comboBox.Items.Add(new UiLayoutSelectOption(
                        string.IsNullOrWhiteSpace(option?.Id) ? option?.Text ?? string.Empty : option!.Id!,
                        string.IsNullOrWhiteSpace(option?.Text) ? option?.Id ?? string.Empty : option!.Text!));
                }
            }

            // The list is never left empty, which guarantees that the SelectedIndex = 0 fallback
            // below always has an item to select.
            if (comboBox.Items.Count == 0)
            {
                comboBox.Items.Add(new UiLayoutSelectOption("option-a", "选项 A"));
                comboBox.Items.Add(new UiLayoutSelectOption("option-b", "选项 B"));
            }

            // Precedence runs resolved SelectedValue, then ValueText, then Value. For example,
            // with no text values and Value 3, preferredValue becomes "3" through invariant
            // formatting, which matches an option whose Value is "3".
            var preferredValue = resolvedOptions?.SelectedValue;
            if (string.IsNullOrWhiteSpace(preferredValue) && !string.IsNullOrWhiteSpace(component?.ValueText))
            {
                preferredValue = component.ValueText;
            }
            if (string.IsNullOrWhiteSpace(preferredValue) && component?.Value is { } numericSelectedValue)
            {
                preferredValue = numericSelectedValue.ToString(CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(preferredValue))
            {
                // When no item matches, SelectedItem becomes null and SelectedIndex ends at -1,
                // which the next check turns into the first item.
                comboBox.SelectedItem = comboBox.Items
                    .OfType<UiLayoutSelectOption>()
                    .FirstOrDefault(option => string.Equals(option.Value, preferredValue, StringComparison.OrdinalIgnoreCase));
            }

            if (comboBox.SelectedIndex < 0)
            {
                comboBox.SelectedIndex = 0;
            }

            ApplyInteractiveAutomationId(component, comboBox);

            options.OnElementBuilt?.Invoke(component, comboBox);

            return comboBox;
        }

        /// <summary>
        /// Reads the "searchable" entry of AdditionalData. It accepts a JSON true, or a JSON string
        /// that bool.TryParse reads as true, so "TRUE" counts. JSON false, a number such as 1, a
        /// missing key or missing AdditionalData all give false.
        /// </summary>
        private static bool IsSearchableSelect(UiComponentDefinition? component)
        {
            if (component?.AdditionalData is not { } additionalData ||
                !additionalData.TryGetValue("searchable", out var searchable))
            {
                return false;
            }

            if (searchable.ValueKind == System.Text.Json.JsonValueKind.True)
            {
                return true;
            }

            return searchable.ValueKind == System.Text.Json.JsonValueKind.String &&
                   bool.TryParse(searchable.GetString(), out var parsed) &&
                   parsed;
        }

        /// <summary>
        /// Trims the typed key first. A blank key or null items returns an empty sequence rather
        /// than every item. Otherwise it keeps the options whose Text or Value contains the key,
        /// ignoring case; for example, "ar" matches Text "Armor" and also Value "star". Only
        /// UiLayoutSelectOption items are considered, and the result is materialised with ToList as
        /// a snapshot.
        /// </summary>
        private static IEnumerable<object> SearchSelectOptions(System.Windows.Controls.ItemCollection? items, object? key)
        {
            var searchText = (key?.ToString() ?? string.Empty).Trim();
            if (items is null || string.IsNullOrWhiteSpace(searchText))
            {
                return Enumerable.Empty<object>();
            }

            return items
                .OfType<UiLayoutSelectOption>()
                .Where(option =>
                    option.Text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    option.Value.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Minimum and Maximum are set only when the definition provides them; otherwise the
        /// control's own defaults remain.
        /// </summary>
        private HandyControl.Controls.NumericUpDown CreateNumericControl(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
        {
            var numeric = new HandyControl.Controls.NumericUpDown
            {
                Width = component?.Width ?? 110,
                Background = InputBackgroundBrush,
                BorderBrush = InputBorderBrush,
                IsHitTestVisible = options.AllowInteraction
            };

            if (component?.Min is { } min)
            {
                numeric.Minimum = min;
            }

            if (component?.Max is { } max)
            {
                numeric.Maximum = max;
            }

            // Value is assigned after the bounds so it is applied against the final range rather
            // than the defaults; a null Value becomes 0.
            numeric.Value = component?.Value ?? 0;
            ApplyInteractiveAutomationId(component, numeric);

            options.OnElementBuilt?.Invoke(component, numeric);

            return numeric;
        }

        /// <summary>
        /// With fillAvailableHeight the frame stretches vertically; otherwise it is top-aligned at
        /// its natural height.
        /// </summary>
        private static Border CreateRuntimePanelFrame(
            FrameworkElement child,
            bool fillAvailableHeight,
            Thickness padding)
        {
            return new Border
            {
                Background = PanelBackgroundBrush,
                BorderBrush = PanelBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = padding,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
                SnapsToDevicePixels = true,
                Child = child
            };
        }

        /// <summary>
        /// Null options become runtime options and a null root becomes an empty stack. Runtime
        /// layout applies when the build is interactive or SimulateRuntimeLayout is set. On the
        /// fill path the options are cloned with FillAvailableHeight forced on and the result is
        /// placed in a stretching Grid. Otherwise the result goes into a ScrollViewer with vertical
        /// auto scrolling and horizontal scrolling disabled, so content is constrained to the
        /// available width. Passing isRoot as true gives the root no bottom margin.
        /// </summary>
        public FrameworkElement Build(UiComponentDefinition? root, UiLayoutVisualBuilderOptions? options = null)
        {
            var resolvedOptions = options ?? UiLayoutVisualBuilderOptions.CreateRuntime();
            var sourceRoot = root ?? UiComponentDefinition.Create("stack");
            var useRuntimeLayout = resolvedOptions.AllowInteraction || resolvedOptions.SimulateRuntimeLayout;
            var renderRoot = ResolveRenderRoot(sourceRoot, useRuntimeLayout);
            var fillViewport = ShouldFillViewport(renderRoot, useRuntimeLayout);
            var renderOptions = fillViewport
                ? CloneOptionsWithViewportFill(resolvedOptions)
                : resolvedOptions;
            var rendered = BuildNode(renderRoot, renderOptions, true);

            if (fillViewport)
            {
                return new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Children =
                    {
                        rendered
                    }
                };
            }

            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = rendered,
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
        }

        /// <summary>
        /// Always builds with viewport-fill options and isRoot false, so the fragment gets the
        /// standard bottom margin and no Grid or ScrollViewer around it.
        /// </summary>
        public FrameworkElement BuildFragment(
            UiComponentDefinition? component,
            UiLayoutVisualBuilderOptions? options = null)
        {
            var resolvedOptions = options ?? UiLayoutVisualBuilderOptions.CreateRuntime();
            var sourceComponent = component ?? UiComponentDefinition.Create("stack");
            var renderOptions = CloneOptionsWithViewportFill(resolvedOptions);
            return BuildNode(sourceComponent, renderOptions, false);
        }

        /// <summary>
        /// A root is unwrapped only when runtime layout is on, its type is "stack", it has exactly
        /// one child, and it carries no label, text or ids. For example, a bare stack holding one
        /// row returns the row, so ShouldFillViewport judges the row itself. A null single child
        /// keeps the stack.
        /// </summary>
        private static UiComponentDefinition ResolveRenderRoot(UiComponentDefinition? root, bool useRuntimeLayout)
        {
            if (root is null ||
                !useRuntimeLayout ||
                !string.Equals(root.Type, "stack", StringComparison.OrdinalIgnoreCase) ||
                root.Children is not { Count: 1 })
            {
                return root!;
            }

            if (!string.IsNullOrWhiteSpace(root.Label) ||
                !string.IsNullOrWhiteSpace(root.Text) ||
                !string.IsNullOrWhiteSpace(root.FeatureId) ||
                !string.IsNullOrWhiteSpace(root.InputId) ||
                !string.IsNullOrWhiteSpace(root.FeatureGroupId) ||
                !string.IsNullOrWhiteSpace(root.DynamicCatalogId))
            {
                return root;
            }

            return root.Children[0] ?? root;
        }

        /// <summary>
        /// Filling requires runtime layout and a non-null Children list, even for the split and
        /// catalog-table types. It is chosen for those types, for large action grids, and for a row
        /// with at least two children where some child has a positive Flex and some child is a
        /// search or content scroll panel. These can be different children: a row holding
        /// [search-scroll-panel with Flex 0, card with Flex 1] fills the viewport.
        /// </summary>
        private static bool ShouldFillViewport(UiComponentDefinition? root, bool useRuntimeLayout)
        {
            if (root is null || !useRuntimeLayout || root.Children is null)
            {
                return false;
            }

            if (string.Equals(root.Type, "category-check-add-split", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(root.Type, "category-check-add-table-split", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(root.Type, "catalog-table", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (HasLargeRuntimeActionGrid(root))
            {
                return true;
            }

            if (!string.Equals(root.Type, "row", StringComparison.OrdinalIgnoreCase) || root.Children.Count < 2)
            {
                return false;
            }

            var hasFlexChild = root.Children.Any(child => (child?.Flex ?? 0d) > 0d);
            var hasScrollDrivenSurface = root.Children.Any(child =>
                string.Equals(child?.Type, "search-scroll-panel", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(child?.Type, "content-scroll-panel", StringComparison.OrdinalIgnoreCase));

            return hasFlexChild && hasScrollDrivenSurface;
        }

        /// <summary>
        /// Copies every option field by field with FillAvailableHeight forced to true. A property
        /// added to UiLayoutVisualBuilderOptions has to be copied here as well, or it is lost on
        /// the viewport-fill path. A null source yields fresh runtime options.
        /// </summary>
        private static UiLayoutVisualBuilderOptions CloneOptionsWithViewportFill(UiLayoutVisualBuilderOptions source)
        {
            if (source is null)
            {
                return UiLayoutVisualBuilderOptions.CreateRuntime();
            }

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
                FillAvailableHeight = true,
                SimulateRuntimeLayout = source.SimulateRuntimeLayout,
                RenderInlineFields = source.RenderInlineFields,
                DisableDeferredRuntimeBuild = source.DisableDeferredRuntimeBuild
            };
        }

        /// <summary>
        /// The automation id is applied to the built element before any locked-interaction wrapper
        /// is added around it. Margins are zero for the root, BuildingGridTileMinimumHeight below
        /// basic-function section chrome, 8 below character-editor section chrome and 12 below
        /// everything else. The transparent background makes the whole Border, margin excepted,
        /// hit-testable, unlike a null background.
        /// </summary>
        private FrameworkElement BuildNode(
            UiComponentDefinition component,
            UiLayoutVisualBuilderOptions options,
            bool isRoot = false)
        {
            var child = BuildInner(component, options);
            ApplyAutomationId(component, child);
            child = WrapLockedInteractionTarget(child, options?.ResolveLockedInteraction?.Invoke(component), options);

            var margin = isRoot
                ? new Thickness(0)
                : IsBasicFunctionSectionChrome(component)
                    ? new Thickness(0, 0, 0, BuildingGridTileMinimumHeight)
                    : IsCharacterEditorSectionChrome(component)
                        ? new Thickness(0, 0, 0, 8)
                        : new Thickness(0, 0, 0, 12);

            return new Border
            {
                Child = child,
                Margin = margin,
                Background = Brushes.Transparent
            };
        }

        /// <summary>
        /// The type is trimmed and lower-cased, so " Row " builds as a row. Unknown or blank types
        /// are built as a stack. "feature-block" and "form-block" share one builder and differ only
        /// by the flag passed to it.
        /// </summary>
        private FrameworkElement BuildInner(UiComponentDefinition? component, UiLayoutVisualBuilderOptions options)
        {
            return (component?.Type ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "row" => BuildRow(component!, options),
                "group" => BuildGroup(component!, options),
                "grid-2" => BuildGrid2(component!, options),
                "grid-3" => BuildGrid3(component!, options),
                "toolbar" => BuildToolbar(component!, options),
                "card" => BuildCard(component!, options),
                "search-scroll-panel" => BuildSearchScrollPanel(component!, options),
                "content-scroll-panel" => BuildContentScrollPanel(component!, options),
                "section-switcher" => BuildSectionSwitcher(component!, options),
                "check-add-panel" => BuildCheckAddPanel(component!, options),
                "category-check-add-split" => BuildCategoryCheckAddSplit(component!, options),
                "category-check-add-table-split" => BuildCategoryCheckAddTableSplit(component!, options),
                "catalog-table" => BuildCatalogTable(component!, options),
                "equipment-editor-workbench" => BuildEquipmentEditorWorkbench(component!, options),
                "building-grid-workbench" => BuildBuildingGridWorkbench(component!, options),
                "character-editor-workbench" => BuildCharacterEditorWorkbench(component!, options),
                "workspace-editor-skeleton" => BuildWorkspaceEditorSkeleton(component!, options),
                "toggle-line" => BuildToggleLine(component!, options),
                "apply-line" => BuildApplyLine(component!, options),
                "feature-card" => BuildFeatureCard(component!, options),
                "feature-block" => BuildFeatureBlock(component!, options, false),
                "form-block" => BuildFeatureBlock(component!, options, true),
                "static-composer-form-row" => BuildStaticCatalogComposerFormRow(component!, options),
                "static-composer-perk-row" => BuildStaticCatalogComposerPerkRow(component!, options),
                "static-composer-affix-editor" => BuildStaticCatalogComposerAffixEditor(component!, options),
                "scroll-view" => BuildScrollView(component!, options),
                "search" => BuildSearch(component!, options),
                "textbox" => BuildTextBox(component!, options),
                "checkbox" => BuildCheckbox(component!, options),
                "button" => BuildButton(component!, options),
                "toggle" => BuildToggle(component!, options),
                "hotkey" => BuildHotkey(component!, options),
                "loading-indicator" => BuildLoadingIndicator(component!, options),
                "info-tooltip" => BuildInfoTooltip(component!),
                "tag" => BuildTag(component!),
                "catalog-option-drawer" => BuildCatalogOptionDrawer(component!, options),
                "select" => BuildSelect(component!, options),
                "number" => BuildNumber(component!, options),
                "divider" => BuildDivider(component!),
                "text" => BuildText(component!, options),
                _ => BuildStack(component!, options)
            };
        }

        /// <summary>
        /// Counts action lines recursively across all children and defers only when the total is
        /// strictly greater than the threshold, so a total equal to
        /// DeferredRuntimeContentActionLineThreshold builds immediately.
        /// </summary>
        private static bool ShouldDeferRuntimeContentBuild(
            UiLayoutVisualBuilderOptions options,
            IReadOnlyList<UiComponentDefinition> children)
        {
            if (!IsRuntimeInteractiveBuild(options) || children is null || children.Count == 0)
            {
                return false;
            }

            return children.Sum(CountDescendantActionLines) > DeferredRuntimeContentActionLineThreshold;
        }

        /// <summary>
        /// Same rule as content deferral, but compared against
        /// DeferredRuntimeSectionActionLineThreshold.
        /// </summary>
        private static bool ShouldDeferRuntimeSectionBuild(
            UiLayoutVisualBuilderOptions options,
            IReadOnlyList<UiComponentDefinition> children)
        {
            if (!IsRuntimeInteractiveBuild(options) || children is null || children.Count == 0)
            {
                return false;
            }

            return children.Sum(CountDescendantActionLines) > DeferredRuntimeSectionActionLineThreshold;
        }

        /// <summary>
        /// Compares the direct child count rather than a recursive action-line total against the
        /// threshold, and also requires HasActionLineChildren to hold.
        /// </summary>
        private static bool ShouldDeferRuntimeGridBuild(
            UiLayoutVisualBuilderOptions options,
            UiComponentDefinition component,
            int childCount)
        {
            return IsRuntimeInteractiveBuild(options) &&
                childCount > DeferredRuntimeGridActionLineThreshold &&
                HasActionLineChildren(component);
        }

        /// <summary>
        /// Null options yield false through the null-conditional check. Deferral happens only for a
        /// real interactive build, never when simulating runtime layout or when it is explicitly
        /// disabled.
        /// </summary>
        private static bool IsRuntimeInteractiveBuild(UiLayoutVisualBuilderOptions options)
        {
            return options?.AllowInteraction is true &&
                !options.SimulateRuntimeLayout &&
                !options.DisableDeferredRuntimeBuild;
        }

        /// <summary>
        /// The node counts itself if it is an action line, then adds the counts of all its
        /// descendants. For example, a card with two apply-line children, one of which holds a
        /// toggle-line, gives 3. Null children count 0.
        /// </summary>
        private static int CountDescendantActionLines(UiComponentDefinition component)
        {
            if (component is null)
            {
                return 0;
            }

            var count = IsActionLineComponent(component) ? 1 : 0;
            foreach (var child in component.Children ?? new List<UiComponentDefinition>())
            {
                count += CountDescendantActionLines(child);
            }

            return count;
        }

        /// <summary>
        /// The type is matched exactly but case-insensitively, with no trimming.
        /// </summary>
        private static bool IsActionLineComponent(UiComponentDefinition component)
        {
            return string.Equals(component?.Type, "apply-line", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(component?.Type, "toggle-line", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(component?.Type, "feature-card", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If the target is already loaded, the batch is posted at once at ContextIdle priority,
        /// which runs after pending layout and render work. Otherwise it waits for the first Loaded
        /// event. The handler removes itself before posting, so a later reload does not post the
        /// batch again.
        /// </summary>
        private static void BeginDeferredRuntimeBuild(FrameworkElement target, Action buildNextBatch)
        {
            if (target is null || buildNextBatch is null)
            {
                return;
            }

            if (target.IsLoaded)
            {
                target.Dispatcher.BeginInvoke(buildNextBatch, DispatcherPriority.ContextIdle);
                return;
            }

            // The handler is declared as null first so the lambda can refer to itself when it
            // unsubscribes.
            RoutedEventHandler? loadedHandler = null;
            loadedHandler = (_, _) =>
            {
                target.Loaded -= loadedHandler;
                target.Dispatcher.BeginInvoke(buildNextBatch, DispatcherPriority.ContextIdle);
            };
            target.Loaded += loadedHandler;
        }

        /// <summary>
        /// A visual counts as connected only while it has a PresentationSource, meaning it is part
        /// of a visual tree attached to a presentation surface such as a window; detached or
        /// removed elements return false, as does null.
        /// </summary>
        private static bool IsDeferredRuntimeBuildTargetConnected(Visual? target)
        {
            return target is not null && PresentationSource.FromVisual(target) is not null;
        }
    }
}
