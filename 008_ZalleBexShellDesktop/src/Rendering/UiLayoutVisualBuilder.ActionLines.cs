/*
 * Builds WPF controls for action rows, feature cards, inline fields and toolbars from a tree of
 * UiComponentDefinition nodes, and finds equipment-editor nodes inside that tree. BuildActionLine,
 * BuildFeatureCard and BuildToolbar each lay out a parent node, then pass its children to
 * BuildInlineField, BuildFeatureCardControl or BuildNode. Each parent resolves its feature
 * presentation once and passes that state to every control it builds. ApplyFeatureTooltip and
 * ApplyFeatureAvailabilityChrome run on a control before WrapLockedInteractionTarget, so tooltip
 * and availability styling land on the inner control rather than on the wrapper. The equipment
 * helpers only read the tree and never change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Runtime;

namespace ZalleBex.Shell.Desktop.Rendering;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Returns the first text node, in pre-order from the root itself, whose Id starts with the
    /// Workspace_SelectedTitle_ prefix, compared case-insensitively. Returns null when nothing
    /// matches or the root is null.
    /// </summary>
    private static UiComponentDefinition ResolveEquipmentSelectedTitleComponent(
        UiComponentDefinition component)
    {
        // Nodes with a blank Id are skipped before the prefix test. A null node fails the type
        // comparison first, so child.Id is never read on null.
        return EnumerateEquipmentComponents(component)
            .FirstOrDefault(child => string.Equals(
                child?.Type,
                "text",
                StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(child.Id)
                && child.Id.StartsWith("Workspace_SelectedTitle_", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lazily yields every apply-line node at any depth that has a non-blank FeatureId and passes
    /// IsEquipmentEditorSection for sectionId. The tree is walked again each time the result is
    /// enumerated.
    /// </summary>
    private static IEnumerable<UiComponentDefinition> ResolveEquipmentEditorLines(
        UiComponentDefinition component,
        string sectionId)
    {
        // The string.Equals test on child?.Type returns false for a null child, so the later
        // member reads on child never see null.
        return EnumerateEquipmentComponents(component)
            .Where(child =>
                string.Equals(child?.Type, "apply-line", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(child.FeatureId)
                && IsEquipmentEditorSection(child, sectionId));
    }

    /// <summary>
    /// Treats a node as part of the expected section unless it carries a different non-blank
    /// sectionId string. Example: no sectionId, or a blank one, gives true; "Weapon" against
    /// "weapon" gives true; "base-attribute" against "weapon" gives false.
    /// </summary>
    private static bool IsEquipmentEditorSection(UiComponentDefinition component, string expectedSectionId)
    {
        // A null node or a blank expected id always rejects, even for nodes that have no sectionId
        // of their own.
        if (component is null || string.IsNullOrWhiteSpace(expectedSectionId))
        {
            return false;
        }

        // A non-string sectionId value, such as a JSON number, makes TryReadEquipmentString fail,
        // so that node counts as belonging to every section.
        return !TryReadEquipmentString(component.AdditionalData, "sectionId", out var sectionId)
            || string.IsNullOrWhiteSpace(sectionId)
            || string.Equals(sectionId, expectedSectionId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike IsEquipmentEditorSection, a missing sectionId gives false here. Only an explicit
    /// "base-attribute" string, in any letter case, matches.
    /// </summary>
    private static bool IsEquipmentEditorBaseAttributeLine(UiComponentDefinition component)
    {
        return component is not null
            && TryReadEquipmentString(component.AdditionalData, "sectionId", out var sectionId)
            && string.Equals(sectionId, "base-attribute", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Depth-first, pre-order walk that yields the root before its descendants. Null children are
    /// silently skipped because the recursive call yields nothing for them.
    /// </summary>
    private static IEnumerable<UiComponentDefinition> EnumerateEquipmentComponents(
        UiComponentDefinition component)
    {
        if (component is null)
        {
            yield break;
        }

        // The root is yielded too, so callers such as ResolveEquipmentSelectedTitleComponent can
        // match the node they were given.
        yield return component;
        // Each tree level adds one nested iterator, so the cost of yielding a deep node grows with
        // its depth.
        foreach (var child in component.Children ?? new List<UiComponentDefinition>())
        {
            foreach (var descendant in EnumerateEquipmentComponents(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Reads a JSON string value from a node's extra data. It returns false and an empty value when
    /// the dictionary is null, the key is blank or missing, or the value is not a JSON string.
    /// </summary>
    private static bool TryReadEquipmentString(
        IReadOnlyDictionary<string, JsonElement> additionalData,
        string key,
        out string value)
    {
        // The out value is set before any early return, so callers always receive an empty string
        // rather than null.
        value = string.Empty;
        // The ValueKind check makes a numeric or boolean value fail, rather than being turned into
        // text.
        if (additionalData is null
            || string.IsNullOrWhiteSpace(key)
            || !additionalData.TryGetValue(key, out var property)
            || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // GetString can return null for a string kind, so it is turned into an empty string while
        // still reporting success.
        value = property.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Toggle rows and apply rows share BuildActionLine. The flag chooses the switch layout or the
    /// button layout.
    /// </summary>
    private FrameworkElement BuildToggleLine(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        return BuildActionLine(component, options, useToggleSwitch: true);
    }

    private FrameworkElement BuildApplyLine(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        return BuildActionLine(component, options, useToggleSwitch: false);
    }

    /// <summary>
    /// Builds one row for a feature. Toggle rows place a scaled switch, its label and any inline
    /// fields side by side. Apply rows use a four-column grid with the button last. In both layouts
    /// every child goes through BuildInlineField with the parent's FeatureId.
    /// </summary>
    private FrameworkElement BuildActionLine(
        UiComponentDefinition component,
        UiLayoutVisualBuilderOptions options,
        bool useToggleSwitch)
    {
        var featurePresentation = ResolveFeaturePresentation(component, options);
        // The label comes from ResolveActionLineDisplayLabel. When it is blank, placeholder
        // literals are used further down.
        var label = ResolveActionLineDisplayLabel(component, useToggleSwitch);
        // When true, an empty label override is passed to every inline field, which hides their
        // own labels. Base-attribute equipment lines always suppress them.
        var suppressInlineActionLabel = ShouldSuppressSingleInlineFieldLabel(component, label)
            || IsEquipmentEditorBaseAttributeLine(component);
        // Info tooltips do not count as inline fields. An apply row whose only children are
        // tooltips therefore still gets the no-field button text.
        var hasInlineFields = (component?.Children ?? new List<UiComponentDefinition>())
            .Any(child => child is not null && !IsInfoTooltip(child));
        FrameworkElement actionControl;
        if (useToggleSwitch)
        {
            // The switch is built without content and its text is cleared, because the row shows
            // the label through labelHost instead.
            var toggle = CreateToggleControl(component, options, false);
            toggle.Content = null;
            toggle.HorizontalAlignment = HorizontalAlignment.Left;
            toggle.VerticalAlignment = VerticalAlignment.Center;
            // The Viewbox scales the switch to a fixed 30-pixel height. Its width is at least 60:
            // a configured Width of 40 becomes 60, while 90 stays 90.
            actionControl = new Viewbox
            {
                Width = Math.Max(component?.Width ?? 60, 60),
                Height = 30,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                Child = toggle
            };
        }
        else
        {
            var applyButton = CreateButtonControl(component, options);
            // Configured text is trimmed, so whitespace-only text counts as blank when the button
            // content is chosen.
            var configuredText = (component?.Text ?? string.Empty).Trim();
            // A row with no inline fields shows "执行" when the text is blank or equals "应用". A row
            // with fields shows the configured text, or "应用" when it is blank. Configured "Run"
            // always shows "Run".
            applyButton.Content = !hasInlineFields
                && (string.IsNullOrWhiteSpace(configuredText)
                    || string.Equals(configuredText, "应用", StringComparison.OrdinalIgnoreCase))
                    ? "执行"
                    : string.IsNullOrWhiteSpace(configuredText) ? "应用" : configuredText;
            // The button width falls back to 82 when no Width is configured and, unlike the
            // switch, has no minimum.
            applyButton.Width = component?.Width ?? 82;
            applyButton.Height = 30;
            // The shared ButtonPrimary style is used only when the application resource exists.
            // Otherwise the control keeps the style CreateButtonControl gave it.
            if (Application.Current?.TryFindResource("ButtonPrimary") is Style buttonPrimaryStyle)
            {
                applyButton.Style = buttonPrimaryStyle;
            }

            actionControl = applyButton;
        }

        // Tooltip and availability chrome go on the bare control, before any wrapping, so they
        // apply to the button or the scaled switch itself.
        ApplyFeatureTooltip(actionControl, featurePresentation);
        ApplyFeatureAvailabilityChrome(actionControl, featurePresentation);
        // actionControl is replaced by whatever the wrapper returns. The margin, alignment and
        // grid column set later are applied to that returned element.
        actionControl = WrapLockedInteractionTarget(actionControl, featurePresentation, options);

        // Toggle labels get a 6-pixel left margin to separate them from the switch that comes
        // before them. Blank labels fall back to a placeholder literal that depends on the row
        // kind.
        var labelHost = CreateFeatureLabelHost(
            string.IsNullOrWhiteSpace(label)
                ? useToggleSwitch ? "锁定项" : "应用项"
                : label,
            featurePresentation,
            new Thickness(useToggleSwitch ? 6 : 0, 0, 0, 0),
            15,
            new SolidColorBrush(Color.FromRgb(20, 29, 40)),
            ResolveActionLineLabelColumnWidth(component),
            !useToggleSwitch);

        if (!useToggleSwitch)
        {
            // Apply lines use a fixed row: label · gap · inline fields · action button.
            var panel = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = EquipmentEditorSectionTabHeight
            };
            // The label column has the fixed width from ResolveActionLineLabelColumnWidth, so
            // labels in stacked apply rows line up. The 12-pixel column is the gap.
            panel.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(ResolveActionLineLabelColumnWidth(component))
            });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            // The input column sizes to its fields but never shrinks below
            // ResolveActionLineInputColumnWidth. This keeps buttons in aligned rows even when they
            // have fewer fields.
            panel.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
                MinWidth = ResolveActionLineInputColumnWidth(component)
            });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            labelHost.HorizontalAlignment = HorizontalAlignment.Left;
            labelHost.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(labelHost, 0);
            panel.Children.Add(labelHost);

            var inputStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each child gets the parent's FeatureId as its inherited id. A child that yields no
            // element is skipped without taking up spacing.
            foreach (var child in component?.Children ?? new List<UiComponentDefinition>())
            {
                var inputElement = BuildInlineField(
                    child,
                    options,
                    suppressInlineActionLabel ? string.Empty : null,
                    component?.FeatureId);
                if (inputElement is null)
                {
                    continue;
                }

                // Only fields after the first get an 8-pixel left gap, so the first field sits
                // flush with its column.
                inputElement.Margin = inputStack.Children.Count == 0
                    ? new Thickness(0)
                    : new Thickness(8, 0, 0, 0);
                inputStack.Children.Add(inputElement);
            }

            Grid.SetColumn(inputStack, 2);
            panel.Children.Add(inputStack);

            // The button, or its lock wrapper, sits in the last auto column with a 10-pixel gap
            // after the fields.
            actionControl.Margin = new Thickness(10, 0, 0, 0);
            actionControl.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actionControl, 3);
            panel.Children.Add(actionControl);
            return panel;
        }

        // Toggle layout: the switch comes first, then the label, then any inline fields in one
        // horizontal stack.
        var contentStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = BuildingGridTileMaximumHeight
        };
        contentStack.Children.Add(actionControl);
        contentStack.Children.Add(labelHost);

        // The same inline-field construction as the apply branch, but every child, including info
        // tooltips, joins the horizontal stack.
        foreach (var child in component?.Children ?? new List<UiComponentDefinition>())
        {
            var inputElement = BuildInlineField(
                child,
                options,
                suppressInlineActionLabel ? string.Empty : null,
                component?.FeatureId);
            if (inputElement is null)
            {
                continue;
            }

            // Info tooltips sit 8 pixels from what comes before them. Other fields are spaced by
            // CategoryCheckAddTableMinimumTrailingSpace.
            inputElement.Margin = IsInfoTooltip(child)
                ? new Thickness(8, 0, 0, 0)
                : new Thickness(CategoryCheckAddTableMinimumTrailingSpace, 0, 0, 0);
            contentStack.Children.Add(inputElement);
        }

        // A locked toggle row is wrapped a second time as a whole, so the label and fields also
        // sit inside the locked target. The switch alone was already wrapped earlier.
        return useToggleSwitch && IsFeatureInteractionLocked(featurePresentation)
            ? WrapLockedInteractionTarget(contentStack, featurePresentation, options)
            : contentStack;
    }
    /// <summary>
    /// Builds a bordered card with three columns. Primary buttons and toggles go on the left. The
    /// middle column holds the title, its info tooltips and an optional description. All other
    /// controls go on the right. The finished card is reported through options.OnElementBuilt.
    /// </summary>
    private FrameworkElement BuildFeatureCard(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        var featurePresentation = ResolveFeaturePresentation(component, options);
        // Null children are dropped once here, so none of the later filters or loops has to test
        // for null.
        var normalizedChildren = (component?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child is not null)
            .ToList();
        var configuredDescription = (component?.Text ?? string.Empty).Trim();
        // Info tooltips are taken out of both action groups through reservedChildren and shown
        // next to the title instead.
        var infoTooltips = normalizedChildren
            .Where(IsInfoTooltip)
            .ToList();
        var reservedChildren = new HashSet<UiComponentDefinition>(infoTooltips);

        var panel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 58
        };
        // The auto, star, auto column pattern lets the middle text column take the remaining
        // width. Its MinWidth of 0 lets it shrink below the width of its text.
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 0
        });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var leadingActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Only button and toggle children go in the leading group. IsFeatureCardPrimaryAction
        // decides this, and the trailing loop uses the same test negated, so each child lands in
        // exactly one group.
        foreach (var child in normalizedChildren
            .Where(child => !reservedChildren.Contains(child) && IsFeatureCardPrimaryAction(child)))
        {
            var inputElement = BuildFeatureCardControl(child, options, component?.FeatureId, featurePresentation);
            if (inputElement is null)
            {
                continue;
            }

            inputElement.Margin = leadingActions.Children.Count == 0
                ? new Thickness(0)
                : new Thickness(8, 0, 0, 0);
            inputElement.VerticalAlignment = VerticalAlignment.Center;
            leadingActions.Children.Add(inputElement);
        }

        // The leading stack is added only when it has content. This keeps an empty auto column
        // from taking space.
        if (leadingActions.Children.Count > 0)
        {
            Grid.SetColumn(leadingActions, 0);
            panel.Children.Add(leadingActions);
        }

        // The gap before the middle column is applied only when leading actions exist. Otherwise
        // the title starts at the card's padding.
        var middleColumn = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            Margin = leadingActions.Children.Count > 0
                ? new Thickness(CatalogOptionDrawerColumnGap, 0, 0, 0)
                : new Thickness(0)
        };
        var titleStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A blank component label falls back to a placeholder literal, so the card always shows a
        // title.
        titleStack.Children.Add(CreateFeatureLabelHost(
            string.IsNullOrWhiteSpace(component?.Label) ? "功能项" : component.Label,
            featurePresentation,
            new Thickness(0),
            CatalogOptionDrawerColumnGap,
            new SolidColorBrush(Color.FromRgb(28, 40, 54)),
            null,
            false));
        // Every reserved info tooltip is rebuilt here as a trigger after the title, spaced 8
        // pixels apart.
        foreach (var infoTooltip in infoTooltips)
        {
            var trigger = BuildInfoTooltip(infoTooltip);
            trigger.Margin = new Thickness(8, 0, 0, 0);
            trigger.VerticalAlignment = VerticalAlignment.Center;
            titleStack.Children.Add(trigger);
        }
        middleColumn.Children.Add(titleStack);

        // The description comes from the component's Text, trimmed. It is shown only when
        // non-blank.
        if (!string.IsNullOrWhiteSpace(configuredDescription))
        {
            middleColumn.Children.Add(new OverflowTooltipTextBlock
            {
                Text = configuredDescription,
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = HintForegroundBrush,
                Margin = new Thickness(0, 5, 0, 0)
            });
        }
        Grid.SetColumn(middleColumn, 1);
        panel.Children.Add(middleColumn);

        var trailingActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(CategoryCheckAddTableMinimumTrailingSpace, 0, 0, 0)
        };
        // Every child that is neither a tooltip nor a primary action, including unknown types, is
        // built and placed in the right-hand column.
        foreach (var child in normalizedChildren.Where(child =>
            !reservedChildren.Contains(child) && !IsFeatureCardPrimaryAction(child)))
        {
            var inputElement = BuildFeatureCardControl(child, options, component?.FeatureId, featurePresentation);
            if (inputElement is null)
            {
                continue;
            }

            inputElement.Margin = trailingActions.Children.Count == 0
                ? new Thickness(0)
                : new Thickness(10, 0, 0, 0);
            inputElement.VerticalAlignment = VerticalAlignment.Center;
            trailingActions.Children.Add(inputElement);
        }

        // When both action groups are empty, an empty-card hint fills the right column. A card
        // with only leading actions gets no hint.
        if (trailingActions.Children.Count > 0)
        {
            Grid.SetColumn(trailingActions, 2);
            panel.Children.Add(trailingActions);
        }
        else if (leadingActions.Children.Count == 0)
        {
            var emptyHint = BuildEmptyHint("空功能卡片");
            emptyHint.Margin = new Thickness(CategoryCheckAddTableMinimumTrailingSpace, 0, 0, 0);
            Grid.SetColumn(emptyHint, 2);
            panel.Children.Add(emptyHint);
        }

        var frame = new Border
        {
            Background = FeatureCardBackgroundBrush,
            BorderBrush = PanelBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Child = panel
        };
        // Hover swaps the background brush. On leave it always restores
        // FeatureCardBackgroundBrush, which overwrites any background set on the frame after it
        // was built.
        frame.MouseEnter += delegate
        {
            frame.Background = FeatureCardHoverBrush;
        };
        frame.MouseLeave += delegate
        {
            frame.Background = FeatureCardBackgroundBrush;
        };
        // The callback receives the outer frame, not the inner grid.
        options.OnElementBuilt?.Invoke(component, frame);
        return frame;
    }

    /// <summary>
    /// A node counts as a primary action only when its Type is button or toggle, in any letter
    /// case. A null node returns false.
    /// </summary>
    private static bool IsFeatureCardPrimaryAction(UiComponentDefinition component)
    {
        return string.Equals(component?.Type, "button", StringComparison.OrdinalIgnoreCase)
            || string.Equals(component?.Type, "toggle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds one card control. Buttons get primary styling, tooltip, chrome and lock wrapping.
    /// Toggles get chrome and wrapping. Hotkeys get chrome only. Every other type is returned
    /// exactly as BuildInlineField produced it.
    /// </summary>
    private FrameworkElement BuildFeatureCardControl(
        UiComponentDefinition child,
        UiLayoutVisualBuilderOptions options,
        string inheritedFeatureId,
        UiFeaturePresentationState featurePresentation)
    {
        if (child is null)
        {
            return null;
        }

        // A button child is built directly rather than through BuildInlineField, because
        // BuildInlineField has no button case.
        if (string.Equals(child.Type, "button", StringComparison.OrdinalIgnoreCase))
        {
            var actionButton = CreateButtonControl(child, options);
            // The width falls back to 64 when the child has no Width. The 12-pixel side padding
            // keeps text off the edges.
            actionButton.Width = child.Width ?? 64d;
            actionButton.Height = 30;
            actionButton.Padding = new Thickness(12, 0, 12, 0);
            if (Application.Current?.TryFindResource("ButtonPrimary") is Style buttonPrimaryStyle)
            {
                actionButton.Style = buttonPrimaryStyle;
            }

            ApplyFeatureTooltip(actionButton, featurePresentation);
            ApplyFeatureAvailabilityChrome(actionButton, featurePresentation);
            return WrapLockedInteractionTarget(actionButton, featurePresentation, options);
        }

        // A null label override means the child's own Label, if any, is shown in front of the
        // control.
        var inputElement = BuildInlineField(child, options, null, inheritedFeatureId);
        if (inputElement is null)
        {
            return null;
        }

        // Toggles and hotkeys get availability chrome. Only toggles are then wrapped as lock
        // targets, so a hotkey comes back unwrapped.
        if (string.Equals(child.Type, "toggle", StringComparison.OrdinalIgnoreCase)
            || string.Equals(child.Type, "hotkey", StringComparison.OrdinalIgnoreCase))
        {
            ApplyFeatureAvailabilityChrome(inputElement, featurePresentation);
            if (string.Equals(child.Type, "toggle", StringComparison.OrdinalIgnoreCase))
            {
                return WrapLockedInteractionTarget(inputElement, featurePresentation, options);
            }
        }

        return inputElement;
    }
    /// <summary>
    /// Builds one interactive field from a node's Type and optionally puts a hint-coloured label in
    /// front of it. Types with no case here are passed to BuildNode, and that result is returned
    /// without automation ids or a label.
    /// </summary>
    private FrameworkElement BuildInlineField(
        UiComponentDefinition component,
        UiLayoutVisualBuilderOptions options,
        string labelOverride = null,
        string inheritedFeatureId = null)
    {
        if (component is null)
        {
            return null;
        }

        // The type is trimmed and lower-cased, so " Number " and "NUMBER" both select the numeric
        // control. A null type becomes empty and goes to BuildNode.
        var normalizedType = (component.Type ?? string.Empty).Trim().ToLowerInvariant();
        FrameworkElement inputElement = normalizedType switch
        {
            "number" => CreateNumericControl(component, options),
            "select" => CreateSelectControl(component, options),
            "search" => CreateSearchControl(component, options),
            "textbox" => CreateTextBoxControl(component, options),
            "checkbox" => CreateCheckBoxControl(component, options),
            "toggle" => CreateToggleControl(component, options, false),
            "hotkey" => CreateHotkeyControl(component, options),
            _ => null
        };
        if (inputElement is null)
        {
            return BuildNode(component, options);
        }

        // Automation ids are set on the raw input before any label panel is added, so they stay on
        // the control itself.
        ApplyInteractiveAutomationId(component, inputElement);
        ApplyInheritedInlineAutomationId(component, inputElement, inheritedFeatureId);

        // A null override falls back to the component's label. An empty-string override hides the
        // label, because the whitespace test below treats it as absent. This is how
        // BuildActionLine suppresses field labels.
        var label = labelOverride ?? component.Label;
        if (string.IsNullOrWhiteSpace(label))
        {
            return inputElement;
        }

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = label,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    Foreground = HintForegroundBrush
                },
                inputElement
            }
        };
        return panel;
    }

    /// <summary>
    /// Builds a toolbar around its children in one of three layouts. A single search child fills
    /// the full width. The search-read catalog toolbar uses a grid row. Anything else goes in a
    /// horizontal stack. The result is wrapped in framed or frameless chrome, with an optional
    /// label above it.
    /// </summary>
    private FrameworkElement BuildToolbar(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
    {
        // All children are built with the options from CreateToolbarChildOptions rather than the
        // caller's options.
        var isFramelessChrome = IsFramelessChrome(component);
        var childOptions = CreateToolbarChildOptions(options);
        // Children are copied to a list so they can be counted and indexed. A null Children
        // collection becomes an empty list, and null entries are kept.
        var children = component?.Children?.ToList() ?? new List<UiComponentDefinition>();
        FrameworkElement content;
        // A single search child gets its own stretching grid, so it spans the toolbar. Its margin
        // is reset to 0.
        if (children.Count == 1
            && string.Equals(children[0]?.Type, "search", StringComparison.OrdinalIgnoreCase))
        {
            var searchGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var searchChild = BuildNode(children[0], childOptions);
            searchChild.HorizontalAlignment = HorizontalAlignment.Stretch;
            searchChild.Margin = new Thickness(0);
            searchGrid.Children.Add(searchChild);
            content = searchGrid;
        }
        else if (string.Equals(component?.ComponentCatalogId, "generic-toolbar-search-read", StringComparison.OrdinalIgnoreCase)
            && children.Any(child => string.Equals(child?.Type, "search", StringComparison.OrdinalIgnoreCase)))
        {
            // This branch needs both the catalog id generic-toolbar-search-read and at least one
            // search child. The same id without a search child falls through to the plain stack.
            content = BuildSearchReadToolbar(children, childOptions);
        }
        else
        {
            // Default layout: children in order, each with a 10-pixel right margin and vertically
            // centred.
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            foreach (var child in children)
            {
                var element = BuildNode(child, childOptions);
                element.Margin = new Thickness(0, 0, 10, 0);
                element.VerticalAlignment = VerticalAlignment.Center;
                stack.Children.Add(element);
            }

            // A toolbar with no children shows an empty-toolbar hint, so it never renders as an
            // empty frame.
            if (stack.Children.Count == 0)
            {
                stack.Children.Add(BuildEmptyHint("空工具栏"));
            }

            content = stack;
        }

        // Frameless chrome is transparent and draws only a 1-pixel top divider with 14 pixels of
        // top padding. Framed chrome gets a full border, a corner radius of 12 and padding on all
        // sides.
        var toolbar = new Border
        {
            Background = isFramelessChrome
                ? Brushes.Transparent
                : new SolidColorBrush(Color.FromArgb(64, 242, 248, 252)),
            BorderBrush = isFramelessChrome ? PanelDividerBrush : new SolidColorBrush(Color.FromRgb(210, 223, 234)),
            BorderThickness = isFramelessChrome ? new Thickness(0, 1, 0, 0) : new Thickness(1),
            CornerRadius = isFramelessChrome ? new CornerRadius(0) : new CornerRadius(12),
            Padding = isFramelessChrome ? new Thickness(0, 14, 0, 0) : new Thickness(14, 10, 14, 10),
            Child = content
        };

        // Without a label, the chrome border is returned on its own. With a label, a SemiBold
        // caption is stacked above it.
        if (string.IsNullOrWhiteSpace(component?.Label))
        {
            return toolbar;
        }

        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Children =
            {
                new TextBlock
                {
                    Text = component.Label,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = LabelBrush,
                    Margin = new Thickness(2, 0, 0, 8)
                },
                toolbar
            }
        };
        return panel;
    }

    /// <summary>
    /// Places each child in its own grid column with 10-pixel spacers between them. Search children
    /// take star width and stretch, while the other children size to their content.
    /// </summary>
    private FrameworkElement BuildSearchReadToolbar(
        IReadOnlyList<UiComponentDefinition> children,
        UiLayoutVisualBuilderOptions toolbarOptions)
    {
        var row = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Holds the grid column of the last search child. A value still at -1 after the loop means
        // no search child was found.
        var searchColumnIndex = -1;
        // A null children list runs no iterations and is treated as having no search child.
        for (var index = 0; index < (children?.Count ?? 0); index++)
        {
            var child = children![index];
            var isSearch = string.Equals(child?.Type, "search", StringComparison.OrdinalIgnoreCase);
            // A spacer goes before every child except the first. For button, search, button the
            // columns are auto, 10, star, 10, auto, with the search child in column 2.
            if (index > 0)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            }

            // The child's column index is read before its column is added, so it counts the spacer
            // just added. Children therefore land on columns 0, 2, 4 and so on.
            var columnIndex = row.ColumnDefinitions.Count;
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = isSearch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
                MinWidth = 0
            });
            var element = BuildNode(child, toolbarOptions);
            element.Margin = new Thickness(0);
            element.VerticalAlignment = VerticalAlignment.Center;
            element.HorizontalAlignment = isSearch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            // MinWidth 0 lets the search element shrink with its star column instead of forcing
            // the row wider. If there are several search children, they share the remaining width
            // equally.
            if (isSearch)
            {
                element.MinWidth = 0;
                searchColumnIndex = columnIndex;
            }

            Grid.SetColumn(element, columnIndex);
            row.Children.Add(element);
        }

        // With no search child, an empty horizontal panel is returned and the built row is
        // dropped. BuildToolbar only calls this method when a search child exists.
        if (searchColumnIndex < 0)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        return row;
    }
}
