/*
 * Turns component definitions into WPF element trees: cards, feature and form blocks, structured
 * blocks, vertical stacks and horizontal rows, with nested children built recursively through
 * BuildNode. Feature-bearing components first get a presentation state from the options callback.
 * That one state then drives the label colour, the badge, the tooltip, the dimmed control and, for
 * locked or unavailable features, a transparent overlay that sends clicks to OnLockedInteraction.
 * Rows whose children declare Flex become Grids with star, pixel or auto columns separated by gap
 * columns. Two-column rows with a narrow declared gap get a draggable splitter in the gap column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Runtime;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        /// <summary>
        /// The brushes are static, so every element built by any builder instance shares these same
        /// brush objects.
        /// </summary>
        private static readonly Brush PanelBackgroundBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private static readonly Brush PanelAccentBackgroundBrush = new SolidColorBrush(Color.FromRgb(246, 250, 255));
        private static readonly Brush PanelBorderBrush = new SolidColorBrush(Color.FromRgb(214, 224, 235));
        private static readonly Brush PanelStrongBorderBrush = new SolidColorBrush(Color.FromRgb(43, 126, 204));
        private static readonly Brush HintForegroundBrush = new SolidColorBrush(Color.FromRgb(114, 127, 140));
        private static readonly Brush SuspectFeatureBrush = new SolidColorBrush(Color.FromRgb(217, 119, 0));
        private static readonly Brush SuspectFeatureBadgeBackgroundBrush = new SolidColorBrush(Color.FromRgb(255, 247, 232));
        private static readonly Brush SuspectFeatureBadgeBorderBrush = new SolidColorBrush(Color.FromRgb(242, 202, 111));
        private static readonly Brush LockedFeatureBrush = new SolidColorBrush(Color.FromRgb(155, 108, 0));
        private static readonly Brush LockedFeatureBadgeBackgroundBrush = new SolidColorBrush(Color.FromRgb(255, 250, 232));
        private static readonly Brush LockedFeatureBadgeBorderBrush = new SolidColorBrush(Color.FromRgb(238, 207, 115));

        /// <summary>
        /// Builds the card's children top to bottom. It puts the optional label above them, wraps
        /// the result in the shared runtime panel frame with 16-unit padding and reports the frame
        /// to OnElementBuilt.
        /// </summary>
        private FrameworkElement BuildCard(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            // A definition with null Children is treated as having none.
            foreach (var child in component?.Children ?? [])
            {
                content.Children.Add(BuildNode(child, options, false));
            }

            // Each child adds exactly one element, so this fallback runs only when the definition
            // has no children at all.
            if (content.Children.Count == 0)
            {
                content.Children.Add(BuildEmptyHint("空卡片"));
            }

            var shell = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            if (!string.IsNullOrWhiteSpace(component?.Label))
            {
                shell.Children.Add(new TextBlock
                {
                    Text = component.Label,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(62, 79, 96)),
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }

            shell.Children.Add(content);

            // The card's minimum height is set on the returned frame, after it is built, so the
            // empty-hint case still keeps the 96-unit height.
            var border = CreateRuntimePanelFrame(
                shell,
                false,
                new Thickness(CategoryCheckAddTableMinimumTrailingSpace));
            border.MinHeight = 96;
            options.OnElementBuilt?.Invoke(component, border);
            return border;
        }

        /// <summary>
        /// showActionButton selects between a form block (accent border plus an action button) and
        /// a plain feature block (grey border plus optional description text). The feature
        /// presentation is resolved once and shared by the label, the button tooltip, the dimming
        /// and the lock overlay.
        /// </summary>
        private FrameworkElement BuildFeatureBlock(UiComponentDefinition component, UiLayoutVisualBuilderOptions options, bool showActionButton)
        {
            var featurePresentation = ResolveFeaturePresentation(component, options);
            var content = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            foreach (var child in component?.Children ?? [])
            {
                content.Children.Add(BuildNode(child, options, false));
            }

            if (content.Children.Count == 0)
            {
                content.Children.Add(BuildEmptyHint(showActionButton ? "空表单块" : "空功能块"));
            }

            var shell = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            if (!string.IsNullOrWhiteSpace(component?.Label))
            {
                // The label is built through CreateFeatureLabelHost, so a suspect, unavailable or
                // licence-locked feature recolours the heading and may add a badge even when the
                // block has no button.
                shell.Children.Add(CreateFeatureLabelHost(
                    component.Label,
                    featurePresentation,
                    new Thickness(0, 0, 0, 10),
                    15,
                    new SolidColorBrush(Color.FromRgb(62, 79, 96))));
            }

            // In a form block, Text becomes the button caption instead of a description, so it is
            // never shown twice.
            if (!showActionButton)
            {
                if (!string.IsNullOrWhiteSpace(component?.Text))
                {
                    shell.Children.Add(new TextBlock
                    {
                        Text = component.Text,
                        FontSize = 12,
                        Foreground = HintForegroundBrush,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 12)
                    });
                }
            }

            shell.Children.Add(content);

            if (showActionButton)
            {
                // The button is only hit-testable when the options allow interaction. Without a
                // Width the button is 132 wide, and without Text it gets a fixed default caption.
                var button = new Button
                {
                    Content = string.IsNullOrWhiteSpace(component?.Text) ? "应用" : component.Text,
                    Width = component?.Width ?? 132,
                    Height = EquipmentEditorSectionTabHeight,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, CategoryCheckAddTableMinimumTrailingSpace, 0, 0),
                    IsHitTestVisible = options.AllowInteraction
                };

                // The tooltip goes on before the dimming. Dimming may disable the button, and the
                // tooltip helper enables ShowOnDisabled so the text still appears.
                ApplyFeatureTooltip(button, featurePresentation);
                ApplyFeatureAvailabilityChrome(button, featurePresentation);

                // OnElementBuilt receives the bare button, not the lock overlay that may be
                // wrapped around it on the next line.
                options.OnElementBuilt?.Invoke(component, button);
                // When the feature is not locked, the button itself is added, so the tree only
                // grows when an overlay is needed.
                shell.Children.Add(WrapLockedInteractionTarget(button, featurePresentation, options));
            }

            return new Border
            {
                Background = showActionButton ? PanelAccentBackgroundBrush : PanelBackgroundBrush,
                BorderBrush = showActionButton ? PanelStrongBorderBrush : PanelBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(CategoryCheckAddTableMinimumTrailingSpace),
                Child = shell
            };
        }

        /// <summary>
        /// Lays out a label text and an optional status badge side by side. Callers supply spacing,
        /// size and colour, and can optionally ask for wrapping at a fixed width.
        /// </summary>
        private static FrameworkElement CreateFeatureLabelHost(
            string label,
            UiFeaturePresentationState featurePresentation,
            Thickness margin,
            double fontSize,
            Brush normalForeground,
            double? textMaxWidth = null,
            bool wrapText = false)
        {
            var host = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Only when wrapping is requested with a width does the label text pass through
            // ResolveBalancedCharacterEditorLabel. Otherwise it is shown exactly as given.
            var displayLabel = wrapText && textMaxWidth.HasValue
                ? ResolveBalancedCharacterEditorLabel(label, textMaxWidth.Value)
                : label;
            // Foreground precedence: a locked or unavailable feature wins over a suspect one,
            // which wins over the caller's colour. A null caller colour falls back to the same
            // slate grey the cards use.
            var textBlock = new TextBlock
            {
                Text = displayLabel,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = IsFeatureInteractionLocked(featurePresentation)
                    ? LockedFeatureBrush
                    : featurePresentation?.IsSuspect == true
                        ? SuspectFeatureBrush
                        : normalForeground ?? new SolidColorBrush(Color.FromRgb(62, 79, 96)),
                VerticalAlignment = VerticalAlignment.Center,
                Width = wrapText && textMaxWidth.HasValue ? textMaxWidth.Value : double.NaN,
                MaxWidth = textMaxWidth ?? double.PositiveInfinity,
                TextWrapping = wrapText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                LineHeight = wrapText ? CatalogTableColumnGap : double.NaN
            };
            ApplyFeatureTooltip(textBlock, featurePresentation);
            host.Children.Add(textBlock);

            // Suspect and unavailable features always get a badge, falling back to "!" when no
            // indicator text is set. Licence-locked features get one only when IndicatorText is
            // present. The null-conditional checks guarantee featurePresentation is non-null
            // inside this branch.
            if (featurePresentation?.IsSuspect == true ||
                featurePresentation?.IsUnavailable == true ||
                (featurePresentation?.IsLicenseLocked == true && !string.IsNullOrWhiteSpace(featurePresentation.IndicatorText)))
            {
                // The badge takes the amber locked palette for licence-locked or unavailable
                // features and the orange suspect palette otherwise, e.g. a feature that is only
                // suspect gets the suspect palette.
                var locked = IsFeatureInteractionLocked(featurePresentation);
                var badgeText = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(featurePresentation.IndicatorText) ? "!" : featurePresentation.IndicatorText,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = locked ? LockedFeatureBrush : SuspectFeatureBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var badge = new Border
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(6, 1, 6, 1),
                    CornerRadius = new CornerRadius(10),
                    Background = locked ? LockedFeatureBadgeBackgroundBrush : SuspectFeatureBadgeBackgroundBrush,
                    BorderBrush = locked ? LockedFeatureBadgeBorderBrush : SuspectFeatureBadgeBorderBrush,
                    BorderThickness = new Thickness(1),
                    Child = badgeText
                };
                // Both the badge border and its text carry the same automation id and name, so
                // either element can be found by UI automation.
                if (!string.IsNullOrWhiteSpace(featurePresentation.IndicatorAutomationId))
                {
                    AutomationProperties.SetAutomationId(badge, featurePresentation.IndicatorAutomationId);
                    AutomationProperties.SetAutomationId(badgeText, featurePresentation.IndicatorAutomationId);
                    AutomationProperties.SetName(badge, string.IsNullOrWhiteSpace(featurePresentation.IndicatorText) ? "!" : featurePresentation.IndicatorText);
                    AutomationProperties.SetName(badgeText, string.IsNullOrWhiteSpace(featurePresentation.IndicatorText) ? "!" : featurePresentation.IndicatorText);
                }
                ApplyFeatureTooltip(badge, featurePresentation);
                host.Children.Add(badge);
            }

            return host;
        }

        /// <summary>
        /// Callers always get a state object back. A missing resolver, a blank FeatureId or a null
        /// result from the resolver all fall back to Normal.
        /// </summary>
        private static UiFeaturePresentationState ResolveFeaturePresentation(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            if (options?.ResolveFeaturePresentation is null ||
                string.IsNullOrWhiteSpace(component?.FeatureId))
            {
                return UiFeaturePresentationState.Normal;
            }

            return options.ResolveFeaturePresentation(component.FeatureId) ?? UiFeaturePresentationState.Normal;
        }

        /// <summary>
        /// Licence-locked features never receive this tooltip. Their Tooltip text is instead used
        /// as the message of the lock overlay.
        /// </summary>
        private static void ApplyFeatureTooltip(FrameworkElement element, UiFeaturePresentationState featurePresentation)
        {
            if (element is null || featurePresentation?.IsLicenseLocked == true || string.IsNullOrWhiteSpace(featurePresentation?.Tooltip))
            {
                return;
            }

            // The show duration is 120000 ms (two minutes), so long explanations stay visible.
            // ShowOnDisabled keeps them working on controls that the dimming step disables.
            ToolTipService.SetShowDuration(element, 120000);
            ToolTipService.SetShowOnDisabled(element, true);
            element.ToolTip = featurePresentation.Tooltip;
        }

        /// <summary>
        /// Only locked or unavailable features are dimmed. Suspect features keep full opacity and
        /// stay interactive.
        /// </summary>
        private static void ApplyFeatureAvailabilityChrome(FrameworkElement element, UiFeaturePresentationState featurePresentation)
        {
            if (element is null || !IsFeatureInteractionLocked(featurePresentation))
            {
                return;
            }

            element.Opacity = 0.62;
            // Turning off hit testing lets clicks fall through the control, and the overlay added
            // by WrapLockedInteractionTarget above it then receives them.
            element.IsHitTestVisible = false;
            if (element is Control control)
            {
                control.IsEnabled = false;
            }

            // A Viewbox is not a Control, so its child is dimmed too by recursing into it.
            if (element is Viewbox { Child: FrameworkElement child })
            {
                ApplyFeatureAvailabilityChrome(child, featurePresentation);
            }
        }

        /// <summary>
        /// Turns the presentation state into a lock request whose message is the feature's Tooltip.
        /// Because IsFeatureInteractionLocked also counts unavailable features, clicks on those are
        /// redirected as well.
        /// </summary>
        private static FrameworkElement WrapLockedInteractionTarget(
            FrameworkElement element,
            UiFeaturePresentationState featurePresentation,
            UiLayoutVisualBuilderOptions options)
        {
            if (!IsFeatureInteractionLocked(featurePresentation))
            {
                return element;
            }

            return WrapLockedInteractionTarget(
                element,
                new UiLockedInteractionState
                {
                    IsLocked = true,
                    Message = featurePresentation.Tooltip
                },
                options);
        }

        /// <summary>
        /// Suspect alone never counts as locked; only licence-locked or unavailable do.
        /// </summary>
        private static bool IsFeatureInteractionLocked(UiFeaturePresentationState featurePresentation)
        {
            return featurePresentation?.IsLicenseLocked == true || featurePresentation?.IsUnavailable == true;
        }

        /// <summary>
        /// Returns the element unchanged unless it is locked, interaction is allowed and a lock
        /// callback exists. Otherwise it stacks a transparent click-catching layer over the element
        /// in a one-cell Grid.
        /// </summary>
        private static FrameworkElement WrapLockedInteractionTarget(
            FrameworkElement element,
            UiLockedInteractionState lockedInteraction,
            UiLayoutVisualBuilderOptions options)
        {
            if (element is null ||
                lockedInteraction?.IsLocked != true ||
                options?.AllowInteraction != true ||
                options.OnLockedInteraction is null)
            {
                return element;
            }

            // A blank message falls back to a fixed activation hint. Any other message is trimmed
            // before it goes to automation help text and the callback.
            var message = string.IsNullOrWhiteSpace(lockedInteraction.Message)
                ? "请前往左下角设置激活后使用该功能。"
                : lockedInteraction.Message.Trim();
            // The element's margin moves to the wrapping Grid, so the overlay covers exactly the
            // element rather than its margin area, and the pair keeps the element's original
            // position.
            var margin = element.Margin;
            element.Margin = new Thickness(0);

            // A Transparent background, unlike a null one, makes the Border hit-testable, so it
            // can catch clicks over the whole element.
            var interactionLayer = new Border
            {
                Background = Brushes.Transparent,
                Cursor = Cursors.No
            };
            AutomationProperties.SetHelpText(interactionLayer, message);
            interactionLayer.MouseLeftButtonDown += (_, e) =>
            {
                // Marking the event handled stops the click from bubbling to containers after the
                // lock callback has been raised.
                e.Handled = true;
                options.OnLockedInteraction(message);
            };

            // Copying the element's alignment keeps, for example, a right-aligned form button on
            // the right once it is wrapped. The overlay is added second so it sits on top.
            return new Grid
            {
                Margin = margin,
                HorizontalAlignment = element.HorizontalAlignment,
                VerticalAlignment = element.VerticalAlignment,
                Children =
                {
                    element,
                    interactionLayer
                }
            };
        }

        /// <summary>
        /// The block's body comes from ResolveStructuredBlockContent and is built with
        /// generated-content options. When the resolver is missing or returns null, emptyMessage is
        /// shown instead, and titleFallback stands in for a blank Label.
        /// </summary>
        private FrameworkElement BuildStructuredBlock(UiComponentDefinition component, UiLayoutVisualBuilderOptions options, string titleFallback, string emptyMessage)
        {
            var structured = options.ResolveStructuredBlockContent?.Invoke(component);
            var structuredOptions = CreateGeneratedContentOptions(options);
            var body = structured is null
                ? (FrameworkElement)BuildEmptyHint(emptyMessage)
                : BuildInner(structured, structuredOptions);

            var shell = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            shell.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(component?.Label) ? titleFallback : component.Label,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(62, 79, 96)),
                Margin = new Thickness(0, 0, 0, 10)
            });

            if (!string.IsNullOrWhiteSpace(component?.Text))
            {
                shell.Children.Add(new TextBlock
                {
                    Text = component.Text,
                    FontSize = 12,
                    Foreground = HintForegroundBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }

            shell.Children.Add(body);

            return new Border
            {
                Background = PanelAccentBackgroundBrush,
                BorderBrush = PanelStrongBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(CategoryCheckAddTableMinimumTrailingSpace),
                Child = shell
            };
        }

        /// <summary>
        /// Structured content from the resolver replaces the stack entirely, and the definition's
        /// own children are then ignored.
        /// </summary>
        private FrameworkElement BuildStack(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var structured = options.ResolveStructuredBlockContent?.Invoke(component);
            if (structured is not null)
            {
                return BuildInner(structured, CreateGeneratedContentOptions(options));
            }

            var stack = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            foreach (var child in component?.Children ?? [])
            {
                stack.Children.Add(BuildNode(child, options, false));
            }

            // The trailing margin is trimmed before the empty check, so the placeholder hint keeps
            // its own margin.
            TrimTrailingChildMargin(stack, Orientation.Vertical);

            if (stack.Children.Count == 0)
            {
                stack.Children.Add(BuildEmptyHint("空容器，往里面添加内容。"));
            }

            return stack;
        }

        /// <summary>
        /// Routing order matters: the equipment-editor root check runs first, then any child with
        /// positive Flex switches to a Grid, and only rows without flex use a plain horizontal
        /// StackPanel.
        /// </summary>
        private FrameworkElement BuildRow(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var children = component?.Children ?? [];
            if (IsEquipmentEditorDynamicCatalogRoot(component))
            {
                return BuildEquipmentEditorDynamicCatalogRoot(component, children, options);
            }

            if (children.Any(child => (child?.Flex ?? 0) > 0))
            {
                return BuildFlexibleRow(component, children, options);
            }

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            foreach (var child in children)
            {
                var element = BuildNode(child, options, false);
                // The margin from BuildNode is overwritten: every child gets a 12-unit right gap
                // except the one matching the last definition.
                element.Margin = new Thickness(0, 0, child == children.LastOrDefault() ? 0 : 12, 0);
                row.Children.Add(element);
            }

            if (row.Children.Count == 0)
            {
                row.Children.Add(BuildEmptyHint("空横向布局"));
            }

            return row;
        }

        /// <summary>
        /// Builds a Grid in which each child gets its own column and, between neighbours, a gap
        /// column. With three children the Grid has five columns: child, gap, child, gap, child.
        /// </summary>
        private FrameworkElement BuildFlexibleRow(
            UiComponentDefinition component,
            IReadOnlyList<UiComponentDefinition> children,
            UiLayoutVisualBuilderOptions options)
        {
            var fillAvailableHeight = options?.FillAvailableHeight ?? false;
            // The gap is always either 6 or 18. Resizable gaps are possible only for the 6 case,
            // and they widen the gap column to 10 so the splitter is easier to grab.
            var columnGap = ResolveFlexibleRowColumnGap(component, children);
            var resizableGaps = ShouldUseResizableFlexibleRowGaps(component, children, columnGap);
            var splitterGap = resizableGaps ? 10d : columnGap;
            // Narrow-gap rows use tight cell margins, and wide-gap rows use roomier ones, with a
            // 14-unit bottom.
            var cellMargin = columnGap <= 8d
                ? new Thickness(2, 8, 2, 10)
                : new Thickness(10, 12, 10, CatalogOptionDrawerColumnGap);
            var row = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
                ClipToBounds = false
            };

            for (var index = 0; index < children.Count; index++)
            {
                var child = children[index];
                // The column index is read before adding, so it always points at the column added
                // on the next line even after earlier gap columns.
                var columnIndex = row.ColumnDefinitions.Count;
                row.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = ResolveFlexibleRowWidth(child),
                    MinWidth = ResolveFlexibleRowMinimumWidth(component, child)
                });

                var element = BuildNode(child, options, false);
                // Cell margin and alignment overwrite whatever BuildNode set, so every cell is
                // spaced the same way. Cells stretch vertically only when FillAvailableHeight is
                // set.
                element.Margin = cellMargin;
                element.HorizontalAlignment = HorizontalAlignment.Stretch;
                element.VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top;
                Grid.SetColumn(element, columnIndex);
                row.Children.Add(element);

                // No gap column follows the last child, so the splitter's PreviousAndNext
                // behaviour always has a column on each side.
                if (index < children.Count - 1)
                {
                    var gapIndex = row.ColumnDefinitions.Count;
                    row.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(splitterGap)
                    });
                    if (resizableGaps)
                    {
                        var splitter = CreateModernVerticalGridSplitter(
                            splitterGap,
                            options?.AllowInteraction ?? false);
                        Grid.SetColumn(splitter, gapIndex);
                        row.Children.Add(splitter);
                    }
                }
            }

            // Only a row with no children reaches this point; the hint lands in the Grid's
            // implicit single column.
            if (row.Children.Count == 0)
            {
                row.Children.Add(BuildEmptyHint("空横向布局"));
            }

            return row;
        }

        /// <summary>
        /// Always builds the flexible Grid, even when no child declares Flex, and hosts it in a
        /// single-cell Grid that follows the same height-fill rule.
        /// </summary>
        private FrameworkElement BuildEquipmentEditorDynamicCatalogRoot(
            UiComponentDefinition component,
            IReadOnlyList<UiComponentDefinition> children,
            UiLayoutVisualBuilderOptions options)
        {
            var fillAvailableHeight = options?.FillAvailableHeight ?? false;
            return new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = fillAvailableHeight ? VerticalAlignment.Stretch : VerticalAlignment.Top,
                Children =
                {
                    BuildFlexibleRow(component, children, options)
                }
            };
        }

        /// <summary>
        /// Matches only a "row" with at least two children where some grandchild is an
        /// equipment-editor-workbench. Deeper descendants are not searched.
        /// </summary>
        private static bool IsEquipmentEditorDynamicCatalogRoot(UiComponentDefinition component)
        {
            if (component is null ||
                !string.Equals(component.Type, "row", StringComparison.OrdinalIgnoreCase) ||
                component.Children is null ||
                component.Children.Count < 2)
            {
                return false;
            }

            return component.Children
                .SelectMany(child => child?.Children ?? [])
                .Any(child => string.Equals(child?.Type, "equipment-editor-workbench", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A splitGap on the row itself wins. Failing that, any child declaring splitGap ≤ 8 makes
        /// the row narrow. For example, a row splitGap of 4 gives 6, and one of 12 gives 18 even if
        /// a child declares 4.
        /// </summary>
        private static double ResolveFlexibleRowColumnGap(UiComponentDefinition component, IReadOnlyList<UiComponentDefinition> children)
        {
            if (TryResolveFlexibleRowSplitGap(component, out var declaredGap))
            {
                return declaredGap <= 8 ? 6 : CatalogTableColumnGap;
            }

            if (children is null)
            {
                return CatalogTableColumnGap;
            }

            return children.Any(child => TryResolveFlexibleRowSplitGap(child, out var childGap) && childGap <= 8)
                ? 6
                : CatalogTableColumnGap;
        }

        /// <summary>
        /// Reads splitGap from the JSON extension data. Only a JSON number that converts to a
        /// finite double counts, so a quoted "8" or a missing key leaves gap at 0 and returns
        /// false.
        /// </summary>
        private static bool TryResolveFlexibleRowSplitGap(UiComponentDefinition component, out double gap)
        {
            gap = 0;
            if (component?.AdditionalData is not null &&
                component.AdditionalData.TryGetValue("splitGap", out var value) &&
                value.ValueKind == System.Text.Json.JsonValueKind.Number &&
                value.TryGetDouble(out gap) &&
                !double.IsNaN(gap) &&
                !double.IsInfinity(gap))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A splitter is used only for exactly two children with a narrow gap, and then only for
        /// the static catalog composer, the entity editor rows, or a category-check-add-table-split
        /// followed by a content-scroll-panel in that order.
        /// </summary>
        private static bool ShouldUseResizableFlexibleRowGaps(
            UiComponentDefinition component,
            IReadOnlyList<UiComponentDefinition> children,
            double columnGap)
        {
            if (component is null ||
                children is null ||
                children.Count != 2 ||
                columnGap > 8)
            {
                return false;
            }

            if (string.Equals(component.ComponentCatalogId, "generic-template-static-catalog-composer", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (IsEntityEditorFlexibleRow(component))
            {
                return true;
            }

            return string.Equals(children[0]?.Type, "category-check-add-table-split", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(children[1]?.Type, "content-scroll-panel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These minimums apply to the columns, so they also cap how far a splitter can drag. For
        /// example, in an entity editor the content-scroll-panel column never shrinks below 560.
        /// </summary>
        private static double ResolveFlexibleRowMinimumWidth(UiComponentDefinition parent, UiComponentDefinition child)
        {
            if (IsEntityEditorFlexibleRow(parent))
            {
                if (string.Equals(child?.Type, "search-scroll-panel", StringComparison.OrdinalIgnoreCase))
                {
                    return 220;
                }

                return string.Equals(child?.Type, "content-scroll-panel", StringComparison.OrdinalIgnoreCase)
                    ? EntityEditorPanelMinimumWidth
                    : 0;
            }

            if (!string.Equals(parent?.ComponentCatalogId, "generic-template-static-catalog-composer", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(child?.Type, "category-check-add-table-split", StringComparison.OrdinalIgnoreCase))
            {
                return StaticCatalogComposerBrowserMinimumWidth;
            }

            return string.Equals(child?.Type, "content-scroll-panel", StringComparison.OrdinalIgnoreCase)
                ? 320
                : 0;
        }

        private static bool IsEntityEditorFlexibleRow(UiComponentDefinition component)
        {
            return string.Equals(component?.ComponentCatalogId, "generic-template-dynamic-catalog-editor", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(component?.ComponentCatalogId, "generic-template-static-entity-editor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A disabled splitter shows an arrow cursor, so rows rendered without interaction keep the
        /// gap but cannot be resized. ShowsPreview false makes dragging resize the columns live.
        /// </summary>
        private static GridSplitter CreateModernVerticalGridSplitter(double width, bool allowInteraction)
        {
            return new GridSplitter
            {
                Width = width,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brushes.Transparent,
                Cursor = allowInteraction ? Cursors.SizeWE : Cursors.Arrow,
                Focusable = false,
                IsEnabled = allowInteraction,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                ResizeDirection = GridResizeDirection.Columns,
                ShowsPreview = false,
                Template = CreateModernVerticalGridSplitterTemplate()
            };
        }

        /// <summary>
        /// The template is just a transparent stretched Border, so the splitter is invisible yet
        /// still receives mouse input across the whole gap column.
        /// </summary>
        private static ControlTemplate CreateModernVerticalGridSplitterTemplate()
        {
            var template = new ControlTemplate(typeof(GridSplitter));
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            root.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            template.VisualTree = root;
            return template;
        }

        /// <summary>
        /// Positive Flex becomes a star share, so Flex 1 and 2 split the free width one third to
        /// two thirds. Otherwise a positive finite Width becomes fixed pixels, and anything else
        /// sizes to content.
        /// </summary>
        private static GridLength ResolveFlexibleRowWidth(UiComponentDefinition component)
        {
            if ((component?.Flex ?? 0) > 0)
            {
                return new GridLength(component!.Flex!.Value, GridUnitType.Star);
            }

            if (component?.Width is double width &&
                !double.IsNaN(width) &&
                !double.IsInfinity(width) &&
                width > 0)
            {
                return new GridLength(width, GridUnitType.Pixel);
            }

            return GridLength.Auto;
        }
    }
}
