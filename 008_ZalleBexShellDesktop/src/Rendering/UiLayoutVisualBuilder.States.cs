/*
 * The fields of the catalog picker state holders (see UiLayoutVisualBuilder.SelectBox.cs and
 * .20.cs) and the few members their handlers call that have no other home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed partial class UiLayoutVisualBuilder
    {
        private sealed partial class CategoryCheckAddBrowserState
        {
            public Dictionary<UiComponentDefinition, FrameworkElement> builtElements = new(ReferenceEqualityComparer.Instance);
            public UiLayoutVisualBuilderOptions options;
            public IReadOnlyList<CategoryCheckAddCategoryDefinition> categories = Array.Empty<CategoryCheckAddCategoryDefinition>();
            public IReadOnlyList<CategoryCheckAddItemDefinition> uniqueSelectableItems = Array.Empty<CategoryCheckAddItemDefinition>();
            public List<CategoryCheckAddItemDefinition> currentFilteredItems = new();
            public CategoryCheckAddTableColumnState tableColumns;
            public ListBox categoryList = null!;
            public ListBox itemList = null!;
            public FrameworkElement itemEmptyHint = null!;
            public TextBlock? countTextBlock;
            public string countTextTemplate = string.Empty;
            public FrameworkElement? selectAllControl;
            public HandyControl.Controls.SearchBar? topSearchBar;
            public UiCatalogSelectionController? selectionController;
            public Action<string, bool>? refreshSortIndicators;
            public DispatcherTimer? searchDebounceTimer;
            public string selectedCategoryId = string.Empty;
            public string searchQuery = string.Empty;
            public string pendingSearchQuery = string.Empty;
            public string sortColumn = string.Empty;
            public bool sortAscending = true;
            public bool singleSelection;
            public int? maxSelection;
            public bool suppressSelectAllChange;
            public bool suppressItemCheckedChange;
            public bool suppressItemSelectionChanged;
            public bool suppressSearchRefresh;
            public bool suppressCategorySelectionChanged;
        }

        private sealed partial class CategoryCheckAddListState
        {
            /// <summary>
            /// Applies one user tick; in single selection it clears every other item first.
            /// </summary>
            internal void ApplyItemSelection(CategoryCheckAddItemDefinition? item, bool selected)
            {
                if (item is null || !item.IsSelectable)
                {
                    return;
                }

                if (singleSelection && selected)
                {
                    foreach (var other in categories.SelectMany(category => category.Items).Concat(items).Where(other => other.IsSelectable))
                    {
                        other.SetIsSelected(false, notify: true);
                    }
                }

                item.SetIsSelected(selected, notify: true);
                selectionController?.NotifySelectionChanged();
            }
        }

        private sealed partial class CategoryCheckAddRuntime
        {
            public IReadOnlyList<CategoryCheckAddCategoryDefinition> categories = Array.Empty<CategoryCheckAddCategoryDefinition>();
            public IReadOnlyList<CategoryCheckAddItemDefinition> currentFilteredItems = Array.Empty<CategoryCheckAddItemDefinition>();
            public ListBox categoryList = null!;
            public ListBox itemList = null!;
            public FrameworkElement itemEmptyHint = null!;
            public TextBlock? countTextBlock;
            public string countTextTemplate = string.Empty;
            public FrameworkElement? selectAllControl;
            public HandyControl.Controls.SearchBar? topSearchBar;
            public UiCatalogSelectionController? selectionController;
            public DispatcherTimer? searchDebounceTimer;
            public string selectedCategoryId = string.Empty;
            public string searchQuery = string.Empty;
            public string pendingSearchQuery = string.Empty;
            public bool singleSelection;
            public bool suppressSelectAllChange;
            public bool suppressItemCheckedChange;
            public bool suppressSearchRefresh;
            public bool suppressCategorySelectionChanged;

            internal CategoryCheckAddCategoryDefinition? GetSelectedCatalogSelectionCategory()
            {
                return categories.FirstOrDefault(category => string.Equals(category.Id, selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                    ?? categories.FirstOrDefault();
            }

            internal IReadOnlyList<CategoryCheckAddItemDefinition> GetFilteredCatalogSelectionItems()
            {
                return FilterCategoryCheckAddItems(GetSelectedCatalogSelectionCategory()?.Items, searchQuery, true);
            }
        }
    }
}
