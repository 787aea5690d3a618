/*
 * The small models the category check-add lists and the catalog table bind to: categories with
 * their items, compact two-item rows and their presenter, and the catalog table's categories,
 * rows and column state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        private sealed partial class CategoryCheckAddItemDefinition
        {
            private bool isSelected;

            public CategoryCheckAddItemDefinition(
                string id,
                string displayText,
                string searchText,
                UiComponentDefinition definition)
                : this(id, displayText, searchText, definition, false)
            {
            }
        }

        /// <summary>
        /// One category of a check-add list: Id and Label are never null and Items never null.
        /// </summary>
        private sealed class CategoryCheckAddCategoryDefinition
        {
            public CategoryCheckAddCategoryDefinition(
                string id,
                string label,
                UiComponentDefinition definition,
                IEnumerable<CategoryCheckAddItemDefinition> items)
            {
                Id = id ?? string.Empty;
                Label = label ?? string.Empty;
                Definition = definition;
                Items = (items ?? Array.Empty<CategoryCheckAddItemDefinition>()).ToList();
            }

            public string Id { get; }
            public string Label { get; }
            public UiComponentDefinition Definition { get; }
            public IReadOnlyList<CategoryCheckAddItemDefinition> Items { get; }
        }

        /// <summary>
        /// A display row of the compact check-add list: one header or up to two items.
        /// </summary>
        private sealed class CategoryCheckAddItemRow
        {
            public CategoryCheckAddItemRow(IReadOnlyList<CategoryCheckAddItemDefinition> items)
            {
                Items = items ?? Array.Empty<CategoryCheckAddItemDefinition>();
            }

            public IReadOnlyList<CategoryCheckAddItemDefinition> Items { get; }
        }

        /// <summary>
        /// Lays a CategoryCheckAddItemRow out as equal columns, each item shown through ItemTemplate;
        /// a header row takes the full width.
        /// </summary>
        private sealed class CategoryCheckAddItemRowPresenter : Grid
        {
            public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
                nameof(ItemTemplate),
                typeof(DataTemplate),
                typeof(CategoryCheckAddItemRowPresenter),
                new PropertyMetadata(null, (dependencyObject, _) => ((CategoryCheckAddItemRowPresenter)dependencyObject).Rebuild()));

            public CategoryCheckAddItemRowPresenter()
            {
                DataContextChanged += (_, _) => Rebuild();
            }

            public DataTemplate ItemTemplate
            {
                get => (DataTemplate)GetValue(ItemTemplateProperty);
                set => SetValue(ItemTemplateProperty, value);
            }

            private void Rebuild()
            {
                Children.Clear();
                ColumnDefinitions.Clear();
                if (DataContext is not CategoryCheckAddItemRow row)
                {
                    return;
                }

                var columnCount = row.Items.Count == 1 && row.Items[0].IsGroupHeader ? 1 : 2;
                for (var column = 0; column < columnCount; column += 1)
                {
                    ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                for (var index = 0; index < row.Items.Count && index < columnCount; index += 1)
                {
                    // The item becomes the presenter's DataContext too, so the item template's
                    // bindings and the check handlers see the item itself.
                    var presenter = new ContentPresenter
                    {
                        Content = row.Items[index],
                        ContentTemplate = ItemTemplate,
                        DataContext = row.Items[index],
                        Margin = new Thickness(index == 0 ? 0 : CategoryCheckAddItemColumnGap, 0, 0, 0)
                    };
                    SetColumn(presenter, index);
                    Children.Add(presenter);
                }
            }
        }

        /// <summary>
        /// Entry of the catalog table's category list; Rows holds the category's rows.
        /// </summary>
        private sealed class CatalogTableCategoryListItem
        {
            public CatalogTableCategoryListItem(string id, string label, UiComponentDefinition definition)
            {
                Id = id ?? string.Empty;
                Label = label ?? string.Empty;
                Definition = definition;
            }

            public string Id { get; }
            public string Label { get; }
            public UiComponentDefinition Definition { get; }
        }

        private sealed class CatalogTableCategoryDefinition
        {
            public CatalogTableCategoryDefinition(string id, string label, UiComponentDefinition definition, IReadOnlyList<CatalogTableRowDefinition> rows)
            {
                Id = id ?? string.Empty;
                Label = label ?? string.Empty;
                Definition = definition;
                Rows = rows ?? Array.Empty<CatalogTableRowDefinition>();
            }

            public string Id { get; }
            public string Label { get; }
            public UiComponentDefinition Definition { get; }
            public IReadOnlyList<CatalogTableRowDefinition> Rows { get; }
        }

        /// <summary>
        /// One catalog row: the Chinese name, the id the copy button copies, and the search index.
        /// </summary>
        private sealed class CatalogTableRowDefinition
        {
            public CatalogTableRowDefinition(string name, string copyValue, string searchText, UiComponentDefinition definition)
            {
                Name = name ?? string.Empty;
                CopyValue = copyValue ?? string.Empty;
                SearchText = searchText ?? string.Empty;
                Definition = definition;
            }

            public string Name { get; }
            public string CopyValue { get; }
            public string SearchText { get; }
            public UiComponentDefinition Definition { get; }
        }

        private sealed class CatalogTableRowListItem
        {
            public CatalogTableRowListItem(CatalogTableRowDefinition definition)
            {
                Definition = definition;
            }

            public CatalogTableRowDefinition Definition { get; }
            public string Name => Definition?.Name ?? string.Empty;
            public string CopyValue => Definition?.CopyValue ?? string.Empty;
        }

        /// <summary>
        /// Sort column and direction of the catalog table plus the name column width, which the
        /// header splitter changes and every row binds to.
        /// </summary>
        private sealed class CatalogTableColumnState : INotifyPropertyChanged
        {
            private double nameColumnWidth = CatalogTableDefaultNameColumnWidth;

            public string SortColumn { get; set; } = string.Empty;

            public bool SortAscending { get; set; } = true;

            public double NameColumnWidth
            {
                get => nameColumnWidth;
                set
                {
                    var width = Math.Max(CatalogTableMinimumNameColumnWidth, value);
                    if (nameColumnWidth == width)
                    {
                        return;
                    }

                    nameColumnWidth = width;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameColumnWidth)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameColumnGridLength)));
                }
            }

            public GridLength NameColumnGridLength => new GridLength(nameColumnWidth);

            /// <summary>Clicking the current column flips the direction; another column sorts ascending.</summary>
            public void ToggleSort(string column)
            {
                if (string.Equals(SortColumn, column, StringComparison.OrdinalIgnoreCase))
                {
                    SortAscending = !SortAscending;
                    return;
                }

                SortColumn = column ?? string.Empty;
                SortAscending = true;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
