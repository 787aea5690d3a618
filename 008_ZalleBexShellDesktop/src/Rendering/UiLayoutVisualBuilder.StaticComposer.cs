/*
 * Builds the static catalog composer controls from layout component definitions, handing each leaf
 * to BuildInner and arranging the results in grids and stack panels. The affix editor is the
 * involved part. Child definitions are sorted by their staticComposerAffixRole into optional
 * hidden count selectors and into main and extra row lists, and each row becomes a
 * StaticComposerAffixRowState. WireStaticComposerAffixRows then ties the rows, count selector and
 * add button together, so the selected count decides how many rows show. Adding raises that count;
 * deleting shifts later rows up by copying their selection and value, clears the last row and
 * lowers the count. Parameter and perk rows share CreateStaticComposerRow, whose label column
 * width can be overridden per component.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZalleBex.Contracts.Products;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using Stretch = System.Windows.Media.Stretch;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBlock = System.Windows.Controls.TextBlock;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using ToolTip = System.Windows.Controls.ToolTip;
using UIElement = System.Windows.UIElement;
using Visibility = System.Windows.Visibility;
using VisualBrush = System.Windows.Media.VisualBrush;
using Window = System.Windows.Window;
using WpfSize = System.Windows.Size;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        /// <summary>
        /// Every control must exist before WireStaticComposerAffixRows runs, because its closures
        /// capture the row list, the selector and the add button. The count selectors are added to
        /// root first, so they sit above both section headers.
        /// </summary>
        private FrameworkElement BuildStaticCatalogComposerAffixEditor(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            // Null children are dropped up front so the role lookups below never see null. A null
            // component or child list gives an empty list, which produces two sections with
            // headers only.
            var children = component?.Children?.Where(child => child != null).ToList()
                ?? new List<UiComponentDefinition>();
            // Only the first child with each count role is used. Every child with the main or
            // extra role becomes a row, in definition order, which is also the order in which rows
            // are revealed and shifted on delete.
            var mainCountDefinition = children.FirstOrDefault(child => HasStaticComposerAffixRole(child, "main-count"));
            var extraCountDefinition = children.FirstOrDefault(child => HasStaticComposerAffixRole(child, "extra-count"));
            var mainDefinitions = children.Where(child => HasStaticComposerAffixRole(child, "main")).ToList();
            var extraDefinitions = children.Where(child => HasStaticComposerAffixRole(child, "extra")).ToList();
            var root = new StackPanel { Orientation = Orientation.Vertical };
            var mainCountSelector = BuildStaticComposerAffixCountSelector(mainCountDefinition, root, options);
            var extraCountSelector = BuildStaticComposerAffixCountSelector(extraCountDefinition, root, options);
            // Main rows show a delete button only when a main count selector exists. Definitions
            // lacking a drawer or a number ending in Value produce null and are skipped.
            var mainRows = mainDefinitions
                .Select(definition => CreateStaticComposerAffixRowState(definition, options, mainCountSelector != null))
                .Where(state => state != null)
                .ToList();
            // Without a count selector there is no main add button, so the header shows only its
            // label.
            var mainAddButton = mainCountSelector == null
                ? null
                : CreateStaticComposerAffixAddButton(ReadStaticComposerAffixText(component, "addMainLabel", "添加主词条"));
            root.Children.Add(CreateStaticComposerAffixSectionHeader(
                ReadStaticComposerAffixText(component, "mainSectionLabel", "属性主词条"),
                mainAddButton));
            foreach (var row in mainRows)
            {
                root.Children.Add(row.Host);
            }

            // Horizontal rule separating the main section from the extra section.
            root.Children.Add(new Border
            {
                BorderBrush = PanelDividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, CatalogOptionDrawerColumnGap, 0, CatalogOptionDrawerColumnGap)
            });

            // Extra rows show a delete button only when an extra count selector exists.
            var extraRows = extraDefinitions
                .Select(definition => CreateStaticComposerAffixRowState(definition, options, extraCountSelector != null))
                .Where(state => state != null)
                .ToList();
            // The extra add button is always created; when extraCountSelector is null,
            // WireStaticComposerAffixRows collapses it.
            var extraAddButton = CreateStaticComposerAffixAddButton(ReadStaticComposerAffixText(component, "addExtraLabel", "添加额外词条"));
            root.Children.Add(CreateStaticComposerAffixSectionHeader(
                ReadStaticComposerAffixText(component, "extraSectionLabel", "额外词条"),
                extraAddButton));
            foreach (var row in extraRows)
            {
                root.Children.Add(row.Host);
            }

            // Wiring sets the initial visibility from each selector's current selection, so a
            // preselected count of 2 shows the first two rows at once.
            WireStaticComposerAffixRows(mainCountSelector, mainRows, mainAddButton, options);
            WireStaticComposerAffixRows(extraCountSelector, extraRows, extraAddButton, options);

            // The outer border draws a top rule and pads the content below it.
            return new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = PanelDividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, CatalogOptionDrawerColumnGap, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = root
            };
        }

        /// <summary>
        /// Returns a selector only when the definition builds into a ComboBox. Anything else, or a
        /// null definition, gives null, which puts the section into the mode where all rows are
        /// visible.
        /// </summary>
        private ComboBox BuildStaticComposerAffixCountSelector(UiComponentDefinition countDefinition, Panel root, UiLayoutVisualBuilderOptions options)
        {
            if (!(countDefinition is null) && BuildInner(countDefinition, options) is ComboBox selector)
            {
                // The ComboBox stays in the tree but is collapsed and out of the tab order; its
                // selected option holds the count that add and delete read and write.
                selector.Visibility = Visibility.Collapsed;
                selector.IsTabStop = false;
                root.Children.Add(selector);
                return selector;
            }

            return null;
        }

        /// <summary>
        /// Works in two modes. With no count selector, every row is shown, the add button is hidden
        /// and no click handlers are attached. Otherwise the selected count decides which rows
        /// show, and the add and delete buttons change that count through
        /// SetStaticComposerAffixCount.
        /// </summary>
        private static void WireStaticComposerAffixRows(
            ComboBox countSelector,
            IReadOnlyList<StaticComposerAffixRowState> rows,
            Button addButton,
            UiLayoutVisualBuilderOptions options)
        {
            // Snapshot without nulls; the closures below index into this list, so its positions
            // are the row positions.
            var states = (rows ?? Array.Empty<StaticComposerAffixRowState>()).Where(row => row != null).ToList();

            if (countSelector is null)
            {
                foreach (var state in states)
                {
                    state.Host.Visibility = Visibility.Visible;
                }

                if (!(addButton is null))
                {
                    addButton.Visibility = Visibility.Collapsed;
                }

                return;
            }

            // Rows whose index is below the clamped count are visible and the rest are collapsed;
            // with 4 rows and a count of 2, rows 0 and 1 show and rows 2 and 3 hide.
            void UpdateVisibility()
            {
                var count = ResolveStaticComposerAffixCount(countSelector, states.Count);
                for (var index = 0; index < states.Count; index++)
                {
                    states[index].Host.Visibility = index < count
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }

                if (!(addButton is null))
                {
                    // Enabled state is refreshed on every update and is false when options is
                    // null.
                    addButton.IsEnabled = options?.AllowInteraction ?? false;
                    // Once every row is visible there is nothing left to add, so the button
                    // disappears.
                    addButton.Visibility = count >= states.Count
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }
            }

            if (!(addButton is null))
            {
                // Reveals the next hidden row by raising the count by one; at the maximum it only
                // refreshes visibility.
                addButton.Click += (_, _) =>
                {
                    var nextIndex = ResolveStaticComposerAffixCount(countSelector, states.Count);
                    if (nextIndex >= states.Count)
                    {
                        UpdateVisibility();
                        return;
                    }

                    // Math.Min keeps the count within the row count. If the selector has no option
                    // for the new number, its selection becomes null and the count reads as 0.
                    SetStaticComposerAffixCount(countSelector, Math.Min(states.Count, nextIndex + 1));
                    UpdateVisibility();
                };
            }

            for (var rowIndex = 0; rowIndex < states.Count; rowIndex++)
            {
                // Copy of the loop variable so each handler captures its own row index.
                var index = rowIndex;
                states[index].DeleteButton.Click += (_, _) =>
                {
                    // Delete shifts later rows up instead of hiding the clicked row, so the
                    // visible rows stay contiguous from the top. For a count of 3 and a click on
                    // row 0, row 1 is copied into row 0, row 2 into row 1, row 2 is cleared and
                    // the count becomes 2.
                    var count = ResolveStaticComposerAffixCount(countSelector, states.Count);
                    for (var current = index; current < count - 1; current++)
                    {
                        CopyStaticComposerAffixRow(states[current + 1], states[current]);
                    }

                    // Guarded so a count of 0 never indexes states[-1] or sets a negative count.
                    if (count > 0)
                    {
                        ClearStaticComposerAffixRow(states[count - 1]);
                        SetStaticComposerAffixCount(countSelector, count - 1);
                    }

                    UpdateVisibility();
                };
            }

            // Initial pass that applies the current selection before any click.
            UpdateVisibility();
        }

        /// <summary>
        /// Returns only the row host, or an empty-row hint when the definition cannot be built into
        /// a row.
        /// </summary>
        private FrameworkElement CreateStaticComposerAffixRow(UiComponentDefinition component, UiLayoutVisualBuilderOptions options, bool showDelete)
        {
            return CreateStaticComposerAffixRowState(component, options, showDelete)?.Host ?? BuildEmptyHint("空词条行");
        }

        /// <summary>
        /// A row needs a catalog-option-drawer child and a number child whose InputId ends in
        /// Value, ignoring case. If either is missing, or they do not build into a Button and a
        /// NumericUpDown, the result is null and callers drop the row.
        /// </summary>
        private StaticComposerAffixRowState CreateStaticComposerAffixRowState(UiComponentDefinition component, UiLayoutVisualBuilderOptions options, bool showDelete = true)
        {
            var children = component?.Children?.Where(child => child != null).ToList()
                ?? new List<UiComponentDefinition>();
            var selectorDefinition = children.FirstOrDefault(child =>
                string.Equals(child.Type, "catalog-option-drawer", StringComparison.OrdinalIgnoreCase));
            var valueDefinition = children.FirstOrDefault(child =>
                string.Equals(child.Type, "number", StringComparison.OrdinalIgnoreCase)
                && (child.InputId ?? string.Empty).EndsWith("Value", StringComparison.OrdinalIgnoreCase));
            if (selectorDefinition is null || valueDefinition is null)
            {
                return null;
            }

            var selector = BuildInner(selectorDefinition, options) as Button;
            var value = BuildInner(valueDefinition, options) as HandyControl.Controls.NumericUpDown;
            if (selector is null || value is null)
            {
                return null;
            }

            // When showDelete is false the delete button is both hidden and disabled; when shown,
            // it is enabled only if interaction is allowed.
            var deleteButton = CreateSmallDangerIconButton("Trash2", "删除词条");
            deleteButton.Visibility = showDelete ? Visibility.Visible : Visibility.Collapsed;
            deleteButton.IsEnabled = showDelete && options?.AllowInteraction == true;
            deleteButton.Margin = new Thickness(8, 0, 0, 0);

            var host = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Columns in order: label at the resolved width, drawer button, a fixed gap of 8,
            // number editor, delete button.
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ResolveStaticComposerRowLabelWidth(component)) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            host.Children.Add(new TextBlock
            {
                Text = FirstNonEmpty(component?.Label, "词条"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(selector, 1);
            host.Children.Add(selector);
            Grid.SetColumn(value, 3);
            host.Children.Add(value);
            Grid.SetColumn(deleteButton, 4);
            host.Children.Add(deleteButton);

            // The definition's Value, or 0, is stored as the default that is restored when the row
            // is cleared.
            return new StaticComposerAffixRowState(host, selector, value, valueDefinition.Value ?? 0, deleteButton);
        }

        /// <summary>
        /// The label fills the star column, and the optional accessory (here the add button) sits
        /// on the right in the auto column.
        /// </summary>
        private static FrameworkElement CreateStaticComposerAffixSectionHeader(string label, FrameworkElement accessory)
        {
            var host = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            host.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (!(accessory is null))
            {
                Grid.SetColumn(accessory, 1);
                host.Children.Add(accessory);
            }

            return host;
        }

        /// <summary>
        /// Compact primary button whose tooltip repeats its label.
        /// </summary>
        private static Button CreateStaticComposerAffixAddButton(string label)
        {
            var button = CreateSmallTextButton(label, primary: true);
            button.Height = 26;
            button.MinWidth = 0;
            button.Padding = new Thickness(8, 0, 8, 0);
            button.FontSize = 12;
            button.ToolTip = label;
            return button;
        }

        /// <summary>
        /// Reads the selected UiLayoutSelectOption's Value as an integer and clamps it to the range
        /// 0 to maximum. No selection or a non-numeric value gives 0; a value of 5 with a maximum
        /// of 3 gives 3.
        /// </summary>
        private static int ResolveStaticComposerAffixCount(ComboBox selector, int maximum)
        {
            var rawValue = (selector?.SelectedItem as UiLayoutSelectOption)?.Value;
            if (!int.TryParse(rawValue, out var parsed))
            {
                return 0;
            }

            return Math.Max(0, Math.Min(maximum, parsed));
        }

        /// <summary>
        /// Selects the option whose Value equals the number written in invariant culture. With no
        /// match, SelectedItem becomes null, which ResolveStaticComposerAffixCount reads as 0.
        /// </summary>
        private static void SetStaticComposerAffixCount(ComboBox selector, int value)
        {
            if (selector is null)
            {
                return;
            }

            selector.SelectedItem = selector.Items
                .OfType<UiLayoutSelectOption>()
                .FirstOrDefault(option => string.Equals(option?.Value, value.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Moves one row's state into another: the selector's Tag, its displayed text and the
        /// numeric value, so the shifted row shows and holds the same as its source.
        /// </summary>
        private static void CopyStaticComposerAffixRow(StaticComposerAffixRowState source, StaticComposerAffixRowState target)
        {
            if (source is null || target is null)
            {
                return;
            }

            // Tag is normalised to a string, and is empty when the source has none.
            target.Selector.Tag = source.Selector.Tag?.ToString() ?? string.Empty;
            SetCatalogOptionDrawerButtonContent(target.Selector, ReadCatalogOptionDrawerButtonText(source.Selector));
            target.Value.Value = source.Value.Value;
        }

        /// <summary>
        /// Resets a row to an empty Tag, the placeholder text and the default value captured at
        /// build time.
        /// </summary>
        private static void ClearStaticComposerAffixRow(StaticComposerAffixRowState row)
        {
            if (row is null)
            {
                return;
            }

            row.Selector.Tag = string.Empty;
            SetCatalogOptionDrawerButtonContent(row.Selector, "选择词条");
            row.Value.Value = row.DefaultValue;
        }

        /// <summary>
        /// Drawer content may be a TextBlock or any other object; empty text in either case falls
        /// back to the placeholder.
        /// </summary>
        private static string ReadCatalogOptionDrawerButtonText(Button button)
        {
            return button?.Content is TextBlock textBlock
                ? FirstNonEmpty(textBlock.Text, "选择词条")
                : FirstNonEmpty(button?.Content?.ToString(), "选择词条");
        }

        /// <summary>
        /// True only when AdditionalData holds staticComposerAffixRole as a JSON string equal to
        /// role, ignoring case; a number or a missing key gives false.
        /// </summary>
        private static bool HasStaticComposerAffixRole(UiComponentDefinition component, string role)
        {
            return component?.AdditionalData is not null
                && component.AdditionalData.TryGetValue("staticComposerAffixRole", out var value)
                && value.ValueKind == JsonValueKind.String
                && string.Equals(value.GetString(), role, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the AdditionalData string for key, or fallback when the key is missing, is not a
        /// string, or is blank.
        /// </summary>
        private static string ReadStaticComposerAffixText(UiComponentDefinition component, string key, string fallback)
        {
            return component?.AdditionalData is not null
                && component.AdditionalData.TryGetValue(key, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()
                : fallback;
        }

        /// <summary>
        /// Only the first non-null child is built and any further children are ignored. The label
        /// falls back to that child's own label.
        /// </summary>
        private FrameworkElement BuildStaticCatalogComposerFormRow(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var editorDefinition = component?.Children?.FirstOrDefault(child => child != null);
            if (editorDefinition is null)
            {
                return BuildEmptyHint("空参数行");
            }

            var editor = BuildInner(editorDefinition, options);
            editor.HorizontalAlignment = HorizontalAlignment.Left;
            editor.VerticalAlignment = VerticalAlignment.Center;
            return CreateStaticComposerRow(
                component,
                FirstNonEmpty(component?.Label, editorDefinition.Label),
                editor);
        }

        /// <summary>
        /// Perk row: drawer and value editors side by side, with any level editor built but hidden.
        /// </summary>
        private FrameworkElement BuildStaticCatalogComposerPerkRow(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var children = component?.Children?.Where(child => child != null).ToList()
                ?? new List<UiComponentDefinition>();
            var selectorDefinition = children.FirstOrDefault(child =>
                string.Equals(child.Type, "catalog-option-drawer", StringComparison.OrdinalIgnoreCase));
            var levelDefinition = children.FirstOrDefault(child =>
                string.Equals(child.Type, "number", StringComparison.OrdinalIgnoreCase)
                && (child.InputId ?? string.Empty).EndsWith("Level", StringComparison.OrdinalIgnoreCase));
            var valueDefinition = children.FirstOrDefault(child =>
                string.Equals(child.Type, "number", StringComparison.OrdinalIgnoreCase)
                && (child.InputId ?? string.Empty).EndsWith("Value", StringComparison.OrdinalIgnoreCase));

            var editors = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (!(selectorDefinition is null))
            {
                var selector = BuildInner(selectorDefinition, options);
                selector.VerticalAlignment = VerticalAlignment.Center;
                selector.Margin = new Thickness(0, 0, 6, 0);
                editors.Children.Add(selector);
            }

            // The value editor is shown only alongside a drawer; without a drawer, the loop below
            // handles it.
            if (!(selectorDefinition is null) && !(valueDefinition is null))
            {
                var value = BuildInner(valueDefinition, options);
                value.VerticalAlignment = VerticalAlignment.Center;
                editors.Children.Add(value);
            }

            // The level editor is still built and kept in the panel, but collapsed, zero-sized and
            // not hit-testable, so it never shows or takes clicks.
            if (!(levelDefinition is null))
            {
                var level = BuildInner(levelDefinition, options);
                level.Visibility = Visibility.Collapsed;
                level.Width = 0;
                level.Height = 0;
                level.IsHitTestVisible = false;
                editors.Children.Add(level);
            }

            // Fallback layout: every child except Level numbers is built in definition order with
            // a right margin of 8, and this includes a Value number.
            if (selectorDefinition is null)
            {
                foreach (var child in children)
                {
                    if (string.Equals(child.Type, "number", StringComparison.OrdinalIgnoreCase)
                        && (child.InputId ?? string.Empty).EndsWith("Level", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var childEditor = BuildInner(child, options);
                    childEditor.Margin = new Thickness(0, 0, 8, 0);
                    editors.Children.Add(childEditor);
                }
            }

            return CreateStaticComposerRow(
                component,
                FirstNonEmpty(component?.Label, "词条"),
                editors);
        }

        /// <summary>
        /// Two columns: the label at the resolved width, and the editor left-aligned in the
        /// remaining star space. A null editor leaves a row with only the label.
        /// </summary>
        private static FrameworkElement CreateStaticComposerRow(UiComponentDefinition component, string label, FrameworkElement editor)
        {
            var host = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ResolveStaticComposerRowLabelWidth(component)) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelView = new TextBlock
            {
                Text = FirstNonEmpty(label, "参数"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(labelView, 0);
            host.Children.Add(labelView);

            if (editor is not null)
            {
                editor.HorizontalAlignment = HorizontalAlignment.Left;
                editor.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(editor, 1);
                host.Children.Add(editor);
            }

            return host;
        }

        /// <summary>
        /// Uses staticComposerLabelWidth from AdditionalData when it is a positive JSON number. A
        /// value of 120 gives 120, while 0, a negative number or the string "120" fall back to
        /// StaticComposerRowLabelWidth.
        /// </summary>
        private static double ResolveStaticComposerRowLabelWidth(UiComponentDefinition component)
        {
            return component?.AdditionalData is not null
                && component.AdditionalData.TryGetValue("staticComposerLabelWidth", out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out var width)
                && width > 0
                ? width
                : StaticComposerRowLabelWidth;
        }

        /// <summary>
        /// Blank text gives a divider with no content.
        /// </summary>
        private FrameworkElement BuildDivider(UiComponentDefinition component)
        {
            return new HandyControl.Controls.Divider
            {
                Content = string.IsNullOrWhiteSpace(component?.Text) ? null : component.Text,
                Margin = new Thickness(0, 8, 0, 8)
            };
        }

        /// <summary>
        /// Width sizes both sides of the spinner, so it stays square, and a null Width gives 48.
        /// Blank text falls back to a default message.
        /// </summary>
        private FrameworkElement BuildLoadingIndicator(UiComponentDefinition component, UiLayoutVisualBuilderOptions options)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new HandyControl.Controls.LoadingCircle
            {
                Width = component?.Width ?? 48,
                Height = component?.Width ?? 48,
                DotDiameter = 5,
                IsRunning = true,
                Foreground = new SolidColorBrush(Color.FromRgb(0x4A, 0x88, 0xCE))
            });
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(component?.Text) ? "正在读取信息。" : component.Text,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 13,
                Foreground = LabelBrush
            });
            // The automation id and the OnElementBuilt callback get the inner panel, not the
            // Border that is returned.
            ApplyInteractiveAutomationId(component, panel);
            options?.OnElementBuilt?.Invoke(component, panel);

            // The border is partly transparent (alpha 210) and stretches to fill its host.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(210, 0xF4, 0xF9, 0xFD)),
                CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = panel
            };
        }
    }
}
