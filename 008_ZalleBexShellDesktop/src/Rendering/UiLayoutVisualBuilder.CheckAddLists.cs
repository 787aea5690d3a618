/*
 * Builds the pieces of a category-and-items picker screen: a category list, a virtualized item
 * list whose entries are grouped two per row under headings, per-item templates with hover,
 * checked and heading styling, and toolbar chrome. Child build options wrap the caller's options
 * so that every element built for a definition is recorded in a dictionary. Later steps read that
 * dictionary through ResolveBuiltElement, so they must run after the children are built. The
 * footer toolbar sorts its built children into a left selection group and a right action group by
 * their type sequence. Helper walks of the visual tree map clicks back to their items and
 * ancestors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalleBex.Contracts.Products;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfPanel = System.Windows.Controls.Panel;
using WpfBorder = System.Windows.Controls.Border;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfControl = System.Windows.Controls.Control;
using WpfDependencyObject = System.Windows.DependencyObject;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfGrid = System.Windows.Controls.Grid;
using WpfUiElement = System.Windows.UIElement;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfStyle = System.Windows.Style;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfThickness = System.Windows.Thickness;
using WpfToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        /// <summary>
        /// Copies every option from the caller and wraps OnElementBuilt so each non-null
        /// component/element pair is stored in builtElements before the caller's own callback runs.
        /// A property added to the options type must also be copied here, or child builds lose it.
        /// builtElements must be non-null, because the wrapper writes to it on every build.
        /// </summary>
        private UiLayoutVisualBuilderOptions CreateCategoryCheckAddChildOptions(
            UiLayoutVisualBuilderOptions source,
            IDictionary<UiComponentDefinition, FrameworkElement> builtElements)
        {
            // A null source falls back to the runtime defaults, so both the copied values and the
            // forwarded callbacks come from that default object.
            source ??= UiLayoutVisualBuilderOptions.CreateRuntime();
            return new UiLayoutVisualBuilderOptions
            {
                AllowInteraction = source.AllowInteraction,
                OnElementBuilt = (component, element) =>
                {
                    if (component != null && element != null)
                    {
                        // The indexer assignment means a definition built twice keeps only its
                        // latest element.
                        builtElements[component] = element;
                    }

                    // The original callback still fires after the entry is recorded, so outer
                    // listeners see every element whether or not it was stored.
                    source.OnElementBuilt?.Invoke(component, element);
                },
                OnSearchScrollItemSelected = source.OnSearchScrollItemSelected,
                OnCopyTextRequested = source.OnCopyTextRequested,
                OnCatalogSelectionControllerBuilt = source.OnCatalogSelectionControllerBuilt,
                ResolveFeaturePresentation = source.ResolveFeaturePresentation,
                ResolveLockedInteraction = source.ResolveLockedInteraction,
                OnLockedInteraction = source.OnLockedInteraction,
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

        /// <summary>
        /// Returns null when the definition or dictionary is null, when nothing was recorded for
        /// the definition, or when the recorded element is not a T. For example, asking for a
        /// CheckBox whose definition was built as a Border gives null.
        /// </summary>
        private static T ResolveBuiltElement<T>(
            IDictionary<UiComponentDefinition, FrameworkElement> elements,
            UiComponentDefinition definition)
            where T : FrameworkElement
        {
            return definition != null &&
                   elements != null &&
                   elements.TryGetValue(definition, out var element) &&
                   element is T typed
                ? typed
                : null;
        }

        /// <summary>
        /// Hit testing follows allowInteraction, so a non-interactive list still renders but
        /// ignores mouse input. The rows come from the shared flat item style and the label
        /// template below.
        /// </summary>
        private static WpfListBox CreateCategoryCheckAddCategoryList(bool allowInteraction)
        {
            return new WpfListBox
            {
                Background = WpfBrushes.Transparent,
                BorderThickness = new WpfThickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                IsHitTestVisible = allowInteraction,
                ItemContainerStyle = CreateZalleBexFlatListItemStyle(
                    new WpfThickness(8, 8, 8, 8),
                    14),
                ItemTemplate = BuildCategoryCheckAddCategoryTemplate()
            };
        }

        /// <summary>
        /// Each category entry is a single TextBlock bound to Label, so an item with a null Label
        /// shows as blank text.
        /// </summary>
        private static System.Windows.DataTemplate BuildCategoryCheckAddCategoryTemplate()
        {
            var template = new System.Windows.DataTemplate(typeof(CategoryCheckAddCategoryListItem));
            var block = new System.Windows.FrameworkElementFactory(typeof(WpfTextBlock));
            block.SetBinding(WpfTextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CategoryCheckAddCategoryListItem.Label)));
            block.SetValue(WpfTextBlock.FontSizeProperty, 15d);
            block.SetValue(WpfTextBlock.FontWeightProperty, System.Windows.FontWeights.SemiBold);
            block.SetValue(WpfTextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x28, 0x37, 0x48)));
            block.SetValue(WpfTextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Left);
            block.SetValue(WpfTextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            template.VisualTree = block;
            return template;
        }

        /// <summary>
        /// Item-based scrolling has to stay on for WPF virtualization to take effect. Horizontal
        /// scrolling is disabled so each row is sized to the list width instead of its content.
        /// Recycling reuses item containers across data items, so the templates must take all
        /// per-item state from bindings and not from values set once on a container.
        /// </summary>
        private static WpfListBox CreateCategoryCheckAddItemList(bool allowInteraction)
        {
            var list = new WpfListBox
            {
                Background = WpfBrushes.Transparent,
                BorderThickness = new WpfThickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                IsHitTestVisible = allowInteraction
            };
            WpfScrollViewer.SetCanContentScroll(list, true);
            WpfScrollViewer.SetVerticalScrollBarVisibility(list, WpfScrollBarVisibility.Auto);
            WpfScrollViewer.SetHorizontalScrollBarVisibility(list, WpfScrollBarVisibility.Disabled);
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            list.ItemContainerStyle = CreateCategoryCheckAddItemContainerStyle();
            return list;
        }

        /// <summary>
        /// Strips padding, border, background and focus visuals so that the data template's own
        /// border supplies all visible chrome. Items are not focusable, so keyboard focus never
        /// lands on a row container.
        /// </summary>
        private static WpfStyle CreateCategoryCheckAddItemContainerStyle()
        {
            var style = new WpfStyle(typeof(WpfListBoxItem));
            style.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.HorizontalContentAlignmentProperty,
                System.Windows.HorizontalAlignment.Stretch));
            style.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.VerticalContentAlignmentProperty,
                System.Windows.VerticalAlignment.Stretch));
            style.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.PaddingProperty,
                new WpfThickness(0)));
            style.Setters.Add(new System.Windows.Setter(
                WpfFrameworkElement.MarginProperty,
                new WpfThickness(0, 2, 0, 2)));
            style.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.BorderThicknessProperty,
                new WpfThickness(0)));
            style.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.BackgroundProperty,
                System.Windows.Media.Brushes.Transparent));
            style.Setters.Add(new System.Windows.Setter(
                WpfFrameworkElement.FocusVisualStyleProperty,
                null));
            style.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.FocusableProperty,
                false));
            style.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.TemplateProperty,
                BuildZalleBexFlatListItemTemplate()));

            // Containers whose data item is a group heading keep a transparent background and an
            // arrow cursor. The IsGroupHeader binding only resolves when the container's data item
            // has that property.
            var headerTrigger = new System.Windows.DataTrigger
            {
                Binding = new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.IsGroupHeader)),
                Value = true
            };
            headerTrigger.Setters.Add(new System.Windows.Setter(
                WpfListBoxItem.BackgroundProperty,
                System.Windows.Media.Brushes.Transparent));
            headerTrigger.Setters.Add(new System.Windows.Setter(
                WpfFrameworkElement.CursorProperty,
                System.Windows.Input.Cursors.Arrow));
            style.Triggers.Add(headerTrigger);
            return style;
        }

        /// <summary>
        /// Builds the visual for one item. singleSelection shows plain text, while multi-selection
        /// shows a CheckBox two-way bound to IsSelected. A collapsed heading TextBlock is always
        /// added, and a trigger swaps it in for heading items. The Name strings used here are the
        /// targets of the trigger setters below, so renaming one without the other breaks the
        /// heading swap.
        /// </summary>
        private static System.Windows.DataTemplate BuildCategoryCheckAddItemTemplate(
            bool allowInteraction,
            bool singleSelection,
            System.Windows.RoutedEventHandler onCheckedChanged)
        {
            var template = new System.Windows.DataTemplate(typeof(CategoryCheckAddItemDefinition));
            var border = new System.Windows.FrameworkElementFactory(typeof(WpfBorder));
            border.Name = "ItemBorder";
            border.SetValue(WpfFrameworkElement.MarginProperty, new WpfThickness(0));
            border.SetValue(WpfBorder.PaddingProperty, new WpfThickness(8, 6, 8, 6));
            border.SetValue(WpfBorder.BorderThicknessProperty, new WpfThickness(0));
            border.SetValue(WpfBorder.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
            // The background is computed from three inputs: the item's IsSelected, the border's
            // own IsMouseOver (Self refers to the border), and IsGroupHeader. It is recomputed
            // whenever any of them changes, which is how hover and selection restyle a recycled
            // container.
            var backgroundBinding = new System.Windows.Data.MultiBinding
            {
                Converter = CategoryCheckAddItemBackgroundConverter
            };
            backgroundBinding.Bindings.Add(new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.IsSelected)));
            backgroundBinding.Bindings.Add(new System.Windows.Data.Binding("IsMouseOver")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.Self)
            });
            backgroundBinding.Bindings.Add(new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.IsGroupHeader)));
            border.SetBinding(WpfBorder.BackgroundProperty, backgroundBinding);
            border.SetValue(WpfBorder.CornerRadiusProperty, new System.Windows.CornerRadius(6));
            border.SetValue(WpfFrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            border.SetValue(WpfFrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);

            var content = new System.Windows.FrameworkElementFactory(typeof(WpfGrid));
            var text = new System.Windows.FrameworkElementFactory(typeof(WpfTextBlock));
            text.Name = "NameText";
            text.SetBinding(WpfTextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.DisplayText)));
            // The automation id carries the item Id, so UI automation can find an entry by Id
            // instead of by display text.
            text.SetBinding(
                System.Windows.Automation.AutomationProperties.AutomationIdProperty,
                new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.Id)));
            text.SetValue(WpfTextBlock.FontSizeProperty, 14d);
            text.SetValue(WpfTextBlock.FontWeightProperty, System.Windows.FontWeights.SemiBold);
            text.SetValue(WpfTextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x24, 0x31, 0x3f)));
            text.SetValue(WpfTextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
            text.SetValue(WpfFrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            text.SetValue(WpfFrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

            var groupHeader = new System.Windows.FrameworkElementFactory(typeof(WpfTextBlock));
            groupHeader.Name = "GroupHeaderText";
            groupHeader.SetBinding(WpfTextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.DisplayText)));
            groupHeader.SetValue(WpfUiElement.VisibilityProperty, System.Windows.Visibility.Collapsed);
            groupHeader.SetValue(WpfTextBlock.FontSizeProperty, 13d);
            groupHeader.SetValue(WpfTextBlock.FontWeightProperty, System.Windows.FontWeights.SemiBold);
            groupHeader.SetValue(WpfTextBlock.ForegroundProperty, CategoryCheckAddGroupHeaderBrush);
            groupHeader.SetValue(WpfTextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
            groupHeader.SetValue(WpfFrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            groupHeader.SetValue(WpfFrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

            // In single-selection mode no CheckBox exists, so the only way to select is through
            // whatever handles clicks on the row. The Checked and Unchecked handlers are not used
            // in that mode.
            if (singleSelection)
            {
                content.AppendChild(text);
            }
            else
            {
                var selectableCheckBox = new System.Windows.FrameworkElementFactory(typeof(WpfCheckBox));
                selectableCheckBox.Name = "SelectableCheckBox";
                selectableCheckBox.SetBinding(WpfCheckBox.ContentProperty, new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.DisplayText)));
                // PropertyChanged pushes every toggle back to IsSelected at once, so the
                // background binding and any listeners see the new state without waiting for focus
                // to change.
                selectableCheckBox.SetBinding(
                    WpfToggleButton.IsCheckedProperty,
                    new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.IsSelected))
                    {
                        Mode = System.Windows.Data.BindingMode.TwoWay,
                        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                    });
                // The item rides on Tag, so the check handlers know which row was ticked.
                selectableCheckBox.SetBinding(WpfFrameworkElement.TagProperty, new System.Windows.Data.Binding());
                selectableCheckBox.SetBinding(
                    System.Windows.Automation.AutomationProperties.AutomationIdProperty,
                    new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.Id)));
                selectableCheckBox.SetValue(WpfUiElement.IsHitTestVisibleProperty, allowInteraction);
                selectableCheckBox.SetValue(WpfFrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
                selectableCheckBox.SetValue(WpfFrameworkElement.MinHeightProperty, BuildingGridTileMinimumHeight);
                selectableCheckBox.SetValue(WpfControl.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Left);
                selectableCheckBox.SetValue(WpfFrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                selectableCheckBox.SetValue(WpfControl.ForegroundProperty, new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x24, 0x31, 0x3f)));
                selectableCheckBox.SetValue(WpfControl.FontSizeProperty, 14d);
                selectableCheckBox.SetValue(WpfControl.FontWeightProperty, System.Windows.FontWeights.SemiBold);
                selectableCheckBox.SetValue(WpfFrameworkElement.FocusVisualStyleProperty, null);
                selectableCheckBox.SetValue(WpfUiElement.FocusableProperty, false);
                // Handlers added to the factory are attached to every CheckBox the template
                // creates. The same handler receives both the Checked and the Unchecked event and
                // must read the new state itself.
                if (onCheckedChanged != null)
                {
                    selectableCheckBox.AddHandler(WpfToggleButton.CheckedEvent, onCheckedChanged);
                    selectableCheckBox.AddHandler(WpfToggleButton.UncheckedEvent, onCheckedChanged);
                }
                content.AppendChild(selectableCheckBox);
            }
            // The heading text comes after the name element in the same Grid cell, so both would
            // overlap if they were visible. Only the trigger below keeps exactly one of them
            // visible.
            content.AppendChild(groupHeader);
            border.AppendChild(content);
            template.VisualTree = border;

            // For heading items, the trigger hides the name or checkbox (whichever this mode
            // created), shows the heading text, and gives the border extra top padding, square
            // corners and an arrow cursor to mark it as a non-selectable label.
            var headerTrigger = new System.Windows.DataTrigger
            {
                Binding = new System.Windows.Data.Binding(nameof(CategoryCheckAddItemDefinition.IsGroupHeader)),
                Value = true
            };
            headerTrigger.Setters.Add(new System.Windows.Setter(
                WpfUiElement.VisibilityProperty,
                System.Windows.Visibility.Collapsed,
                singleSelection ? "NameText" : "SelectableCheckBox"));
            headerTrigger.Setters.Add(new System.Windows.Setter(
                WpfUiElement.VisibilityProperty,
                System.Windows.Visibility.Visible,
                "GroupHeaderText"));
            headerTrigger.Setters.Add(new System.Windows.Setter(
                WpfBorder.PaddingProperty,
                new WpfThickness(8, 14, 8, 5),
                "ItemBorder"));
            headerTrigger.Setters.Add(new System.Windows.Setter(
                WpfBorder.CornerRadiusProperty,
                new System.Windows.CornerRadius(0),
                "ItemBorder"));
            headerTrigger.Setters.Add(new System.Windows.Setter(
                WpfFrameworkElement.CursorProperty,
                System.Windows.Input.Cursors.Arrow,
                "ItemBorder"));
            template.Triggers.Add(headerTrigger);
            return template;
        }

        /// <summary>
        /// Each row is shown by a CategoryCheckAddItemRowPresenter, which receives the per-item
        /// template so that both items in a row use the same visual.
        /// </summary>
        private static System.Windows.DataTemplate BuildCategoryCheckAddItemRowTemplate(System.Windows.DataTemplate itemTemplate)
        {
            var template = new System.Windows.DataTemplate(typeof(CategoryCheckAddItemRow));
            var presenter = new System.Windows.FrameworkElementFactory(typeof(CategoryCheckAddItemRowPresenter));
            presenter.SetValue(CategoryCheckAddItemRowPresenter.ItemTemplateProperty, itemTemplate);
            template.VisualTree = presenter;
            return template;
        }

        /// <summary>
        /// Groups items into display rows. A heading always gets a row of its own, and other items
        /// are paired two per row in order. A heading or the end of the input flushes a half-filled
        /// row. For example, [H1, a, b, c, H2, d] gives [H1], [a, b], [c], [H2], [d]. Null entries
        /// are skipped and a null list gives no rows.
        /// </summary>
        private static IReadOnlyList<CategoryCheckAddItemRow> BuildCategoryCheckAddItemRows(
            IReadOnlyList<CategoryCheckAddItemDefinition> items)
        {
            var rows = new List<CategoryCheckAddItemRow>();
            var pendingItems = new List<CategoryCheckAddItemDefinition>(2);

            void FlushPendingItems()
            {
                if (pendingItems.Count == 0)
                {
                    return;
                }

                // ToList copies the pending items because the buffer is cleared and reused for the
                // next row.
                rows.Add(new CategoryCheckAddItemRow(pendingItems.ToList()));
                pendingItems.Clear();
            }

            foreach (var item in items ?? Array.Empty<CategoryCheckAddItemDefinition>())
            {
                if (item == null)
                {
                    continue;
                }

                if (item.IsGroupHeader)
                {
                    FlushPendingItems();
                    rows.Add(new CategoryCheckAddItemRow(new[] { item }));
                    continue;
                }

                pendingItems.Add(item);
                if (pendingItems.Count == 2)
                {
                    FlushPendingItems();
                }
            }

            FlushPendingItems();
            return rows;
        }

        /// <summary>
        /// Walks up the visual tree from an event source to the first FrameworkElement whose
        /// DataContext is an item definition, mapping a click inside a row back to the item under
        /// the pointer. It returns null when the walk reaches the root first.
        /// </summary>
        private static CategoryCheckAddItemDefinition FindCategoryCheckAddItem(WpfDependencyObject source)
        {
            for (var current = source; current != null; current = WpfVisualTreeHelper.GetParent(current))
            {
                if (current is WpfFrameworkElement element && element.DataContext is CategoryCheckAddItemDefinition item)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps content in the shared runtime panel frame and passes a uniform thickness of 18.
        /// </summary>
        private static WpfBorder CreateCategoryCheckAddCard(WpfFrameworkElement child, bool fillAvailableHeight)
        {
            return CreateRuntimePanelFrame(child, fillAvailableHeight, new WpfThickness(18));
        }

        /// <summary>
        /// Accepts either a Border, which is styled directly, or a Panel, whose direct Border
        /// children are each styled. Borders nested deeper and hosts of any other type are left
        /// unchanged.
        /// </summary>
        private static void ApplyCategoryCheckAddTopToolbarChrome(WpfFrameworkElement host)
        {
            if (host is WpfBorder topBorder)
            {
                ApplyCategoryCheckAddTopToolbarBorderChrome(topBorder);
                return;
            }

            if (host is not WpfPanel panel)
            {
                return;
            }

            foreach (var border in panel.Children.OfType<WpfBorder>())
            {
                ApplyCategoryCheckAddTopToolbarBorderChrome(border);
            }
        }

        /// <summary>
        /// Turns the border into a flat strip with only a one-pixel bottom divider and 10 units of
        /// space above it. Any earlier background or corner rounding is removed.
        /// </summary>
        private static void ApplyCategoryCheckAddTopToolbarBorderChrome(WpfBorder border)
        {
            border.Background = System.Windows.Media.Brushes.Transparent;
            border.BorderBrush = CategoryCheckAddToolbarDividerBrush;
            border.BorderThickness = new System.Windows.Thickness(0, 0, 0, 1);
            border.CornerRadius = new System.Windows.CornerRadius(0);
            border.Padding = new System.Windows.Thickness(0, 0, 0, 10);
        }

        /// <summary>
        /// Mirrors the top toolbar, with a one-pixel top divider and 12 units of space below it. A
        /// host that is not a Border is left unchanged.
        /// </summary>
        private static void ApplyCategoryCheckAddFooterToolbarChrome(WpfFrameworkElement host)
        {
            if (host is not WpfBorder border)
            {
                return;
            }

            border.Background = System.Windows.Media.Brushes.Transparent;
            border.BorderBrush = CategoryCheckAddToolbarDividerBrush;
            border.BorderThickness = new System.Windows.Thickness(0, 1, 0, 0);
            border.CornerRadius = new System.Windows.CornerRadius(0);
            border.Padding = new System.Windows.Thickness(0, 12, 0, 0);
        }

        /// <summary>
        /// Lays out the footer as a two-column grid. The star column holds the left selection
        /// controls and the auto column holds the right actions, which are sized to their content
        /// and pushed to the right edge. Children keep their definition order within each side.
        /// </summary>
        private WpfFrameworkElement BuildCategoryCheckAddFooterToolbar(
            UiComponentDefinition component,
            UiLayoutVisualBuilderOptions options,
            double selectionLeadingInset = 0,
            Action<WpfFrameworkElement> onSelectionPanelBuilt = null)
        {
            // Children are built with toolbar child options, not the options passed in directly.
            var childOptions = CreateToolbarChildOptions(options);
            var children = component?.Children?.ToList() ?? new List<UiComponentDefinition>();
            var leftChildIndexes = ResolveCategoryCheckAddFooterSelectionChildIndexes(children);
            var footerGrid = new WpfGrid
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            footerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });
            footerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });

            var leftPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(Math.Max(0, selectionLeadingInset + 2), 0, 0, 0)
            };
            // The callback runs before any children are added, so it receives the panel while it
            // is still empty. The children appear in it later in this method.
            onSelectionPanelBuilt?.Invoke(leftPanel);
            var rightPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            for (var index = 0; index < children.Count; index++)
            {
                var childElement = BuildInner(children[index], childOptions);
                // Every child, on either side, goes through the locked-interaction wrapper with
                // whatever message the resolver returns for its definition. A null resolver gives
                // a null message.
                var lockedMessage = childOptions.ResolveLockedInteraction?.Invoke(children[index]);
                childElement = WrapLockedInteractionTarget(childElement, lockedMessage, childOptions);

                var targetPanel = leftChildIndexes.Contains(index) ? leftPanel : rightPanel;
                // Spacing is set only between neighbours: the previous last child gets an 8-unit
                // right margin, and the new child gets zero. A side with three controls therefore
                // gets two gaps and no trailing gap. Any margin the child was built with is
                // replaced.
                if (targetPanel.Children.Count > 0)
                {
                    ((WpfFrameworkElement)targetPanel.Children[targetPanel.Children.Count - 1]).Margin = new System.Windows.Thickness(0, 0, 8, 0);
                }

                childElement.Margin = new System.Windows.Thickness(0);
                targetPanel.Children.Add(childElement);
            }

            // An empty side is not added to the grid at all, so a footer with only actions has
            // nothing in the left column.
            if (leftPanel.Children.Count > 0)
            {
                System.Windows.Controls.Grid.SetColumn(leftPanel, 0);
                footerGrid.Children.Add(leftPanel);
            }

            if (rightPanel.Children.Count > 0)
            {
                System.Windows.Controls.Grid.SetColumn(rightPanel, 1);
                footerGrid.Children.Add(rightPanel);
            }

            var footerToolbar = new WpfBorder
            {
                Child = footerGrid
            };

            ApplyCategoryCheckAddFooterToolbarChrome(footerToolbar);
            return footerToolbar;
        }

        /// <summary>
        /// Chooses which footer children go on the left. The first checkbox or toggle starts the
        /// group. The group then takes every following text child until the first number or button,
        /// and other types in between are skipped without ending it. For example, [text, checkbox,
        /// select, text, button, text] gives {1, 3}. Type names are compared case-insensitively.
        /// </summary>
        private static HashSet<int> ResolveCategoryCheckAddFooterSelectionChildIndexes(IReadOnlyList<UiComponentDefinition> children)
        {
            var indexes = new HashSet<int>();
            var antiLagIndex = -1;

            for (var index = 0; index < (children?.Count ?? 0); index++)
            {
                var definition = children[index];
                if (string.Equals(definition?.Type, "checkbox", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(definition?.Type, "toggle", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first checkbox or toggle counts. Later ones fall to the right side
                    // unless they come after the loop's stopping point.
                    antiLagIndex = index;
                    indexes.Add(index);
                    break;
                }
            }

            // With no checkbox or toggle, only the first text child goes left, and everything else
            // goes right. For example, [button, text, text] gives {1}.
            if (antiLagIndex < 0)
            {
                for (var fallbackIndex = 0; fallbackIndex < (children?.Count ?? 0); fallbackIndex++)
                {
                    if (string.Equals(children[fallbackIndex]?.Type, "text", StringComparison.OrdinalIgnoreCase))
                    {
                        indexes.Add(fallbackIndex);
                        break;
                    }
                }

                return indexes;
            }

            // This loop only runs after a toggle index was found, which requires children to be
            // non-null.
            for (var index = antiLagIndex + 1; index < children.Count; index++)
            {
                var definition = children[index];
                if (string.Equals(definition?.Type, "text", StringComparison.OrdinalIgnoreCase))
                {
                    indexes.Add(index);
                }

                if (string.Equals(definition?.Type, "number", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (string.Equals(definition?.Type, "button", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            return indexes;
        }

        /// <summary>
        /// Chooses a style by the definition's "intent" additional data: "danger" in any letter
        /// case picks ButtonDanger, and anything else, including a missing definition or key, picks
        /// ButtonPrimary. The style is looked up in application resources. If nothing is found or
        /// the resource is not a Style, the button keeps its current style.
        /// </summary>
        private static void ApplyCategoryCheckAddActionButtonChrome(
            WpfButton button,
            UiComponentDefinition definition = null)
        {
            if (button == null)
            {
                return;
            }

            var styleKey = TryReadCategoryCheckAddAdditionalDataString(definition, "intent", out var intent) &&
                           string.Equals(intent, "danger", StringComparison.OrdinalIgnoreCase)
                ? "ButtonDanger"
                : "ButtonPrimary";
            if (System.Windows.Application.Current.TryFindResource(styleKey) is System.Windows.Style buttonStyle)
            {
                button.Style = buttonStyle;
            }
        }

        /// <summary>
        /// Restyles a built item wrapper and links it to the CheckBox built for the same
        /// definition. The background switches to the hover brush while the pointer is over the
        /// wrapper or the box is checked. Only Border wrappers are changed. If no CheckBox was
        /// recorded for the definition, the wrapper gets the static chrome without any hover or
        /// click behaviour.
        /// </summary>
        private static void StyleCategoryCheckAddItemNode(
            WpfFrameworkElement itemNode,
            UiComponentDefinition definition,
            IDictionary<UiComponentDefinition, FrameworkElement> builtElements)
        {
            if (itemNode is not System.Windows.Controls.Border wrapper)
            {
                return;
            }

            wrapper.Margin = new System.Windows.Thickness(0, 2, 0, 2);
            wrapper.Padding = new System.Windows.Thickness(8, 6, 8, 6);
            wrapper.BorderThickness = new System.Windows.Thickness(0);
            wrapper.BorderBrush = System.Windows.Media.Brushes.Transparent;
            wrapper.Background = CategoryCheckAddItemBackgroundBrush;
            wrapper.CornerRadius = new System.Windows.CornerRadius(6);
            wrapper.Cursor = System.Windows.Input.Cursors.Hand;

            var checkBox = ResolveBuiltElement<System.Windows.Controls.CheckBox>(builtElements, definition);
            if (checkBox == null)
            {
                return;
            }

            checkBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            checkBox.MinHeight = BuildingGridTileMinimumHeight;
            checkBox.FontSize = 14d;
            checkBox.FontWeight = System.Windows.FontWeights.SemiBold;
            // Hover state lives in this closure and is shared by the handlers below, so each
            // wrapper tracks its own pointer state.
            var isHovering = false;

            void ApplyCategoryCheckAddItemChrome()
            {
                wrapper.Background = checkBox.IsChecked == true || isHovering
                    ? CategoryCheckAddItemHoverBackgroundBrush
                    : CategoryCheckAddItemBackgroundBrush;
            }

            wrapper.MouseEnter += (_, _) =>
            {
                isHovering = true;
                ApplyCategoryCheckAddItemChrome();
            };
            wrapper.MouseLeave += (_, _) =>
            {
                isHovering = false;
                ApplyCategoryCheckAddItemChrome();
            };
            // Releasing the left button anywhere on the wrapper always sets the box to checked. A
            // click on the wrapper therefore never clears it, and unchecking has to go through the
            // CheckBox itself.
            wrapper.MouseLeftButtonUp += (_, _) => checkBox.IsChecked = true;
            checkBox.Checked += (_, _) => ApplyCategoryCheckAddItemChrome();
            checkBox.Unchecked += (_, _) => ApplyCategoryCheckAddItemChrome();
            // The initial call makes a box that is already checked start with the highlighted
            // background, before any event fires.
            ApplyCategoryCheckAddItemChrome();
        }

        /// <summary>
        /// Walks the visual parents from source upward and counts source itself, so passing the
        /// same object for both arguments returns true.
        /// </summary>
        private static bool IsDescendantOf(WpfDependencyObject source, WpfDependencyObject targetAncestor)
        {
            for (var current = source; current != null; current = WpfVisualTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, targetAncestor))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest visual ancestor of type T, starting with source itself, or null when
        /// the root is reached without a match.
        /// </summary>
        private static T FindVisualAncestor<T>(WpfDependencyObject source) where T : WpfDependencyObject
        {
            for (var current = source; current != null; current = WpfVisualTreeHelper.GetParent(current))
            {
                if (current is T typed)
                {
                    return typed;
                }
            }

            return null;
        }
    }
}
