/*
 * The pieces the builders share: small button factories, visual tree and search helpers, the
 * catalog option drawer button text, the equipment editor tab template, the building grid tile
 * look and inspector, and the headers, row list and categories of the catalog table and the
 * check-add table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Search;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        /// <summary>
        /// Sets the select-all control to the state of the visible selectable rows (a plain toggle
        /// shows a partial selection as unchecked); suppressChange is held while IsChecked is written.
        /// </summary>
        private static void SyncSelectAllControl(FrameworkElement? selectAllControl, IEnumerable<CategoryCheckAddItemDefinition> visibleItems, ref bool suppressChange)
        {
            bool? state = ResolveSelectAllState(visibleItems.Where(item => item.IsSelectable).ToList());
            suppressChange = true;
            try
            {
                if (selectAllControl is CheckBox checkBox)
                {
                    checkBox.IsChecked = state;
                }
                else if (selectAllControl is ToggleButton toggleButton)
                {
                    toggleButton.IsChecked = state ?? false;
                }
            }
            finally
            {
                suppressChange = false;
            }
        }

        private static Button CreateSmallTextButton(string label, bool primary = false)
        {
            var button = new Button
            {
                Content = label ?? string.Empty,
                Height = 28,
                MinWidth = 64,
                Padding = new Thickness(10, 0, 10, 0),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            if (primary && Application.Current?.TryFindResource("ButtonPrimary") is Style primaryStyle)
            {
                button.Style = primaryStyle;
            }

            return button;
        }

        /// <summary>A square icon button in the danger style; the tooltip names its action.</summary>
        private static Button CreateSmallDangerIconButton(string iconKey, string toolTip)
        {
            var icon = new Path
            {
                Data = ShellNavigationIconRegistry.ResolveIcon(iconKey),
                Stretch = Stretch.Uniform,
                Width = 14,
                Height = 14,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            icon.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding(nameof(Control.Foreground))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
            });
            var button = new Button
            {
                Content = icon,
                Width = 30,
                Height = 30,
                Padding = new Thickness(0),
                ToolTip = toolTip,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            AutomationProperties.SetName(button, toolTip ?? string.Empty);
            if (Application.Current?.TryFindResource("ButtonDanger") is Style dangerStyle)
            {
                button.Style = dangerStyle;
            }

            return button;
        }

        /// <summary>The element itself when it is a T, else its first T descendant in visual tree order.</summary>
        private static T? FindFirstVisualDescendant<T>(DependencyObject? source)
            where T : DependencyObject
        {
            return source as T ?? FindVisualDescendant<T>(source);
        }

        private static string NormalizeSearchText(string text)
        {
            return UiSearchTextMatcher.NormalizeQuery(text);
        }

        private static string ResolveCategoryCheckAddSearchWatermark(string categoryLabel, bool singleSelection)
        {
            var scope = string.IsNullOrWhiteSpace(categoryLabel) || IsAllItemsGroupLabel(categoryLabel)
                ? string.Empty
                : categoryLabel.Trim();
            var action = singleSelection ? "选择" : "勾选";
            return string.IsNullOrEmpty(scope) ? $"搜索要{action}的项目" : $"在「{scope}」中搜索要{action}的项目";
        }

        /// <summary>
        /// Gives the text box inside a NumericUpDown the control's automation id with a "_Text"
        /// suffix, so UI automation can type into the number directly.
        /// </summary>
        private static void ApplyNumericUpDownTextBoxAutomationId(HandyControl.Controls.NumericUpDown numeric)
        {
            var automationId = AutomationProperties.GetAutomationId(numeric);
            var textBox = FindVisualDescendant<TextBox>(numeric);
            if (textBox is not null && !string.IsNullOrWhiteSpace(automationId))
            {
                AutomationProperties.SetAutomationId(textBox, automationId + "_Text");
            }
        }

        /// <summary>Shows the chosen option's text on a drawer button, trimmed to one line.</summary>
        internal static void SetCatalogOptionDrawerButtonContent(Button button, string text)
        {
            if (button is null)
            {
                return;
            }

            var displayText = FirstNonEmpty(text, "选择词条");
            button.Content = new TextBlock
            {
                Text = displayText,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.ToolTip = displayText;
        }

        /// <summary>A transparent pill tab: only its text shows, the sliding indicator under it marks the selection.</summary>
        private static ControlTemplate CreateEquipmentEditorSectionTabTemplate()
        {
            var template = new ControlTemplate(typeof(RadioButton));
            var surface = new FrameworkElementFactory(typeof(Border));
            surface.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
            surface.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding(nameof(Control.Padding))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
            });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            surface.AppendChild(presenter);
            template.VisualTree = surface;
            var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            template.Triggers.Add(checkedTrigger);
            return template;
        }

        /// <summary>
        /// Sets a tile's label, level line, brushes and interactivity from its state key and
        /// whether it is the selected tile. Blocked tiles are greyed out and cannot be clicked.
        /// </summary>
        private static void PrepareBuildingGridTileVisual(
            BuildingGridEditorState state,
            BuildingGridTileState tile,
            UiLayoutVisualBuilderOptions options)
        {
            if (tile is null)
            {
                return;
            }

            var isBlocked = string.Equals(tile.StateKey, "blocked", StringComparison.OrdinalIgnoreCase);
            var isEmpty = string.IsNullOrWhiteSpace(tile.DisplayName);
            var isSelected = state?.SelectedTile is not null && ReferenceEquals(state.SelectedTile, tile);
            tile.VisualLabel = isBlocked
                ? FirstNonEmpty(tile.DisplayName, state?.BlockedTileLabel, "不可建")
                : FirstNonEmpty(tile.DisplayName, "空地");
            tile.LevelText = tile.Level is > 0 ? $"Lv.{tile.Level}" : string.Empty;
            tile.AutomationName = $"{tile.VisualLabel} {tile.Detail}".Trim();
            tile.IsInteractive = !isBlocked && tile.Index >= 0 && options?.AllowInteraction == true;
            tile.Background = isBlocked
                ? BuildingGridBlockedBrush
                : isSelected ? SelectableItemSelectedBackgroundBrush : isEmpty ? BuildingGridEmptyBrush : BuildingGridBuildingBrush;
            tile.BorderBrush = isSelected
                ? CatalogTableSortActiveBrush
                : isBlocked ? BuildingGridBlockedBorderBrush : isEmpty ? BuildingGridBlockedBorderBrush : BuildingGridBuildingBorderBrush;
            tile.BorderThickness = new Thickness(isSelected ? 2 : 1);
            tile.Foreground = isBlocked || isEmpty ? BuildingGridSubtleTextBrush : BuildingGridTextBrush;
            tile.NameFontWeight = isSelected || !isEmpty ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// The panel under the map: the selected tile's name, position and detail, or a hint when no
        /// tile is selected. It is rebuilt from the state each time the selection changes.
        /// </summary>
        private static FrameworkElement CreateBuildingGridInspector(
            BuildingGridEditorState state,
            UiComponentDefinition component,
            UiLayoutVisualBuilderOptions options)
        {
            var tile = state?.SelectedTile;
            var content = new StackPanel { Orientation = Orientation.Vertical };
            content.Children.Add(new TextBlock
            {
                Text = tile is null ? "选择地块查看建筑" : FirstNonEmpty(tile.VisualLabel, tile.DisplayName, "空地"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = BuildingGridTextBrush
            });
            if (tile is not null)
            {
                content.Children.Add(new TextBlock
                {
                    Text = $"第 {tile.DisplayRow + 1} 行 / 第 {tile.DisplayColumn + 1} 列" + (string.IsNullOrWhiteSpace(tile.LevelText) ? string.Empty : $" · {tile.LevelText}"),
                    FontSize = 12,
                    Foreground = BuildingGridSubtleTextBrush,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                if (!string.IsNullOrWhiteSpace(tile.Detail))
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = tile.Detail,
                        FontSize = 12,
                        Foreground = BuildingGridSubtleTextBrush,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 6, 0, 0)
                    });
                }
            }
            else if (!string.IsNullOrWhiteSpace(state?.StatusMessage))
            {
                content.Children.Add(new TextBlock
                {
                    Text = state.StatusMessage,
                    FontSize = 12,
                    Foreground = BuildingGridSubtleTextBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            return new Border
            {
                Height = BuildingGridInspectorHeight,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(14, 12, 14, 12),
                Background = GroupBackgroundBrush,
                BorderBrush = GroupBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = content
                }
            };
        }

        /// <summary>
        /// Each "group" child is a category whose children are the rows; the row id comes from the
        /// child's Id, its name from Label or Text. Loose children form one ungrouped category.
        /// </summary>
        private static IReadOnlyList<CatalogTableCategoryDefinition> ResolveCatalogTableCategories(UiComponentDefinition component)
        {
            static CatalogTableRowDefinition CreateRow(UiComponentDefinition item)
            {
                var name = FirstNonEmpty(item?.Label, item?.Text, item?.Id);
                var copyValue = FirstNonEmpty(item?.Id, item?.ValueText, name);
                return new CatalogTableRowDefinition(name, copyValue, UiSearchTextMatcher.BuildSearchIndex($"{name} {copyValue}"), item);
            }

            var categories = new List<CatalogTableCategoryDefinition>();
            var looseRows = new List<CatalogTableRowDefinition>();
            foreach (var child in (component?.Children ?? new List<UiComponentDefinition>()).Where(child => child is not null))
            {
                if (string.Equals(child.Type, "group", StringComparison.OrdinalIgnoreCase))
                {
                    var categoryId = string.IsNullOrWhiteSpace(child.Id) ? $"category_{categories.Count}" : child.Id;
                    var rows = (child.Children ?? new List<UiComponentDefinition>()).Where(item => item is not null).Select(CreateRow).ToList();
                    categories.Add(new CatalogTableCategoryDefinition(categoryId, FirstNonEmpty(child.Label, child.Text, categoryId), child, rows));
                    continue;
                }

                looseRows.Add(CreateRow(child));
            }

            if (looseRows.Count > 0)
            {
                categories.Add(new CatalogTableCategoryDefinition("catalog_table_ungrouped", "未分组", component, looseRows));
            }

            return categories;
        }

        /// <summary>
        /// Puts a "全部" category holding every row first when there is more than one category.
        /// </summary>
        private static IReadOnlyList<CatalogTableCategoryDefinition> AddCatalogTableAllCategory(
            IReadOnlyList<CatalogTableCategoryDefinition> categories,
            UiComponentDefinition component)
        {
            if (categories is null || categories.Count <= 1)
            {
                return categories ?? Array.Empty<CatalogTableCategoryDefinition>();
            }

            var result = new List<CatalogTableCategoryDefinition>
            {
                new("catalog_table_all", ResolveAllItemsGroupLabel(component, "全部"), component, categories.SelectMany(category => category.Rows).ToList())
            };
            result.AddRange(categories);
            return result;
        }

        /// <summary>
        /// Rows show the name in a column whose width follows the column state, then the id.
        /// </summary>
        private static ListBox CreateCatalogTableRowList(bool allowInteraction, CatalogTableColumnState columnState)
        {
            var list = CreateCategoryCheckAddItemList(allowInteraction);
            list.SelectionMode = SelectionMode.Single;
            list.Tag = columnState;
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(list, true);

            var template = new DataTemplate(typeof(CatalogTableRowListItem));
            var row = new FrameworkElementFactory(typeof(DockPanel));
            row.SetValue(FrameworkElement.MinHeightProperty, 36.0);
            row.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CatalogTableRowListItem.Name)));
            name.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("Tag." + nameof(CatalogTableColumnState.NameColumnWidth))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBox), 1)
            });
            name.SetValue(TextBlock.FontSizeProperty, 14.0);
            name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            name.SetValue(TextBlock.ForegroundProperty, LabelBrush);
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            name.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, CatalogTableColumnSplitterWidth, 0));
            var id = new FrameworkElementFactory(typeof(TextBlock));
            id.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CatalogTableRowListItem.CopyValue)));
            id.SetValue(TextBlock.FontSizeProperty, 13.0);
            id.SetValue(TextBlock.ForegroundProperty, CategoryCheckAddFooterCountBrush);
            id.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            id.SetValue(FrameworkElement.MinWidthProperty, CatalogTableMinimumIdColumnWidth);
            id.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            row.AppendChild(name);
            row.AppendChild(id);
            template.VisualTree = row;
            list.ItemTemplate = template;
            return list;
        }

        /// <summary>
        /// The header holds the sortable "名称" and "ID" cells with a splitter between them that
        /// resizes the name column of every row. Clicking a cell toggles the sort in columnState
        /// and calls that cell's callback; refreshSortIndicators redraws both glyphs.
        /// </summary>
        private static FrameworkElement CreateCatalogTableHeader(
            CatalogTableColumnState columnState,
            bool allowInteraction,
            Action onSortByName,
            Action onSortById,
            out Action<string, bool> refreshSortIndicators)
        {
            var nameGlyph = new CategoryCheckAddSortGlyph();
            var idGlyph = new CategoryCheckAddSortGlyph();
            refreshSortIndicators = (column, ascending) =>
            {
                nameGlyph.SetState(string.Equals(column, "name", StringComparison.OrdinalIgnoreCase), ascending);
                idGlyph.SetState(string.Equals(column, "id", StringComparison.OrdinalIgnoreCase), ascending);
            };
            var refresh = refreshSortIndicators;

            var header = new Grid { Margin = new Thickness(8, 0, 8, 6), DataContext = columnState };
            var nameColumn = new ColumnDefinition();
            nameColumn.SetBinding(ColumnDefinition.WidthProperty, new System.Windows.Data.Binding(nameof(CatalogTableColumnState.NameColumnGridLength)));
            header.ColumnDefinitions.Add(nameColumn);
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CatalogTableColumnSplitterWidth) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = CatalogTableMinimumIdColumnWidth });

            FrameworkElement CreateCell(string text, string column, CategoryCheckAddSortGlyph glyph, Action onSort)
            {
                var cell = CreateCategoryCheckAddTableHeaderCell(text, glyph, allowInteraction, () =>
                {
                    columnState.ToggleSort(column);
                    refresh(columnState.SortColumn, columnState.SortAscending);
                    onSort?.Invoke();
                });
                return cell;
            }

            header.Children.Add(CreateCell("名称", "name", nameGlyph, onSortByName));
            var splitter = CreateModernVerticalGridSplitter(CatalogTableColumnSplitterWidth, allowInteraction);
            splitter.DragDelta += (_, args) => columnState.NameColumnWidth += args.HorizontalChange;
            Grid.SetColumn(splitter, 1);
            header.Children.Add(splitter);
            var idCell = CreateCell("ID", "id", idGlyph, onSortById);
            Grid.SetColumn(idCell, 2);
            header.Children.Add(idCell);
            return new Border
            {
                BorderBrush = CategoryCheckAddToolbarDividerBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, 0, 0, 6),
                Child = header
            };
        }

        /// <summary>A flat header button: the column title followed by its sort glyph.</summary>
        private static Button CreateCategoryCheckAddTableHeaderCell(string text, CategoryCheckAddSortGlyph glyph, bool allowInteraction, Action onClick)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock
            {
                Text = text ?? string.Empty,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = CategoryCheckAddFooterCountBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (glyph is not null)
            {
                content.Children.Add(glyph);
            }

            var button = new Button
            {
                Content = content,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                MinHeight = 32,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = allowInteraction,
                Focusable = false,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            button.Click += (_, _) => onClick?.Invoke();
            return button;
        }

        /// <summary>
        /// Header of the check-add table, laid out over the same column state as the rows: the
        /// name cell (with a clear-sort selection cell before it in multi selection), then the
        /// quality, secondary metadata and metadata cells that are shown, with splitters that
        /// resize the columns. refreshSortIndicators redraws the glyphs for a column and direction.
        /// </summary>
        private static FrameworkElement CreateCategoryCheckAddTableHeader(
            string primaryMetadataHeader,
            string secondaryMetadataHeader,
            string metadataHeader,
            CategoryCheckAddTableColumnState tableColumns,
            bool singleSelection,
            bool allowInteraction,
            Action onClearSort,
            Action onSortByName,
            Action onSortByQuality,
            Action onSortByMetadata,
            out Action<string, bool> refreshSortIndicators)
        {
            var nameGlyph = new CategoryCheckAddSortGlyph();
            var qualityGlyph = new CategoryCheckAddSortGlyph();
            var metadataGlyph = new CategoryCheckAddSortGlyph();
            refreshSortIndicators = (column, ascending) =>
            {
                nameGlyph.SetState(string.Equals(column, "name", StringComparison.OrdinalIgnoreCase), ascending);
                qualityGlyph.SetState(string.Equals(column, "quality", StringComparison.OrdinalIgnoreCase), ascending);
                metadataGlyph.SetState(string.Equals(column, "metadataPrimary", StringComparison.OrdinalIgnoreCase), ascending);
            };

            var header = new Grid { Margin = new Thickness(8, 0, 8, 0), DataContext = tableColumns, MinHeight = 36 };
            void AddColumn(string gridLengthProperty)
            {
                var column = new ColumnDefinition();
                column.SetBinding(ColumnDefinition.WidthProperty, new System.Windows.Data.Binding(gridLengthProperty));
                header.ColumnDefinitions.Add(column);
            }

            AddColumn(nameof(CategoryCheckAddTableColumnState.NameColumnGridLength));
            AddColumn(nameof(CategoryCheckAddTableColumnState.SplitterColumnGridLength));
            AddColumn(nameof(CategoryCheckAddTableColumnState.QualityColumnGridLength));
            AddColumn(nameof(CategoryCheckAddTableColumnState.QualitySplitterColumnGridLength));
            AddColumn(nameof(CategoryCheckAddTableColumnState.SecondaryMetadataColumnGridLength));
            AddColumn(nameof(CategoryCheckAddTableColumnState.SecondaryMetadataSplitterColumnGridLength));
            AddColumn(nameof(CategoryCheckAddTableColumnState.MetadataColumnGridLength));

            var nameHost = new DockPanel { LastChildFill = true };
            if (!singleSelection)
            {
                // The leading cell sits over the row check boxes; it clears the sort and flips the
                // selection of the visible rows.
                var clearSortCell = CreateCategoryCheckAddTableHeaderCell("全选", null, allowInteraction, onClearSort);
                clearSortCell.Width = 44;
                DockPanel.SetDock(clearSortCell, Dock.Left);
                nameHost.Children.Add(clearSortCell);
            }

            nameHost.Children.Add(CreateCategoryCheckAddTableHeaderCell("名称", nameGlyph, allowInteraction, onSortByName));
            header.Children.Add(nameHost);

            void AddCell(FrameworkElement cell, int column, bool visible)
            {
                cell.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                Grid.SetColumn(cell, column);
                header.Children.Add(cell);
            }

            void AddSplitter(int column, bool visible, Action<double, double> adjust)
            {
                var splitter = CreateModernVerticalGridSplitter(CategoryCheckAddTableColumnSplitterWidth, allowInteraction);
                splitter.DragDelta += (_, args) => adjust(args.HorizontalChange, header.ActualWidth);
                AddCell(splitter, column, visible);
            }

            AddSplitter(1, tableColumns.ShowTrailingColumns, tableColumns.AdjustNameColumnWidth);
            AddCell(CreateCategoryCheckAddTableHeaderCell(FirstNonEmpty(primaryMetadataHeader, "品质"), qualityGlyph, allowInteraction, onSortByQuality), 2, tableColumns.ShowQualityColumn);
            AddSplitter(3, tableColumns.HasQualitySplitter, tableColumns.AdjustQualityColumnWidth);
            AddCell(CreateCategoryCheckAddTableHeaderCell(secondaryMetadataHeader, null, allowInteraction, null), 4, tableColumns.ShowSecondaryMetadataColumn);
            AddSplitter(5, tableColumns.HasSecondaryMetadataSplitter, tableColumns.AdjustSecondaryMetadataColumnWidth);
            AddCell(CreateCategoryCheckAddTableHeaderCell(metadataHeader, metadataGlyph, allowInteraction, onSortByMetadata), 6, tableColumns.ShowMetadataColumn);
            header.SizeChanged += (_, args) => tableColumns.CoerceToAvailableWidth(args.NewSize.Width);
            return new Border
            {
                BorderBrush = CategoryCheckAddToolbarDividerBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 4, 0, 4),
                Child = header
            };
        }
    }
}
