/*
 * Builds the add-item catalog entries for a product page by trying sources in a fixed order and
 * returning the first that yields anything. The order is: items authored under catalog add panels
 * in the page's layout tree, then a page-specific JSON catalog file, then packed catalog data
 * scoped by catalog id and feature ids, then the product-wide catalog file. Packed items and file
 * items are both turned into ProductCatalogFileItem and go through ProjectEntries, so they share
 * the same validation and category rules. Packed data is loaded once per ProductDefinition
 * instance and kept in a weak table keyed by that instance. Read and parse failures are swallowed
 * and yield empty lists, which lets the chain fall through to the next source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;

namespace ZalleBex.Shell.Desktop.Catalog;

internal sealed class ProductCatalogLoader
{
    /// <summary>
    /// Cache of packed items per ProductDefinition instance. An entry lives only as long as that
    /// instance, so a new instance of the same product loads fresh data, while the same instance
    /// never reloads, even after a failed load.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ProductDefinition, PackedProductCatalog> PackedItemsByProduct = new();
    /// <summary>
    /// Shared by every file read, so the options are built once.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        // Tolerates trailing commas and comments, matches property names in any case, and reads
        // Quality, Level and Order with the lenient int? converter.
        return new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new NullableInt32JsonConverter() }
        };
    }

    /// <summary>
    /// Any non-empty source wins outright. For example, if the page names a catalog file that is
    /// missing and no packed item survives filtering, the result is empty; the product-wide file is
    /// never tried.
    /// </summary>
    public IReadOnlyList<ProductCatalogEntry> LoadItemAddEntries(ProductDefinition? product, ProductPageDefinition? page)
    {
        var authoredEntries = LoadAuthoredCatalogEntries(product, page);
        if (authoredEntries.Count > 0)
        {
            return authoredEntries;
        }

        // Reference mode admits entries without a feature id in ProjectEntries. It also lets an
        // empty catalog-scoped set stand during packed filtering.
        var referenceMode = IsReferenceCatalogPage(page);
        if (!string.IsNullOrWhiteSpace(page?.CatalogFile))
        {
            var pageScopedEntries = LoadCatalogFileEntries(ResolveCatalogPath(product, page), referenceMode);
            if (pageScopedEntries.Count > 0)
            {
                return pageScopedEntries;
            }
        }

        var packedItems = FilterPackedItemsForPage(LoadPackedItems(product), product, page);
        if (packedItems.Count > 0)
        {
            return ProjectEntries(packedItems, referenceMode);
        }

        // A page that names its own catalog file never falls back to the product-wide file, even
        // when nothing else matched.
        if (!string.IsNullOrWhiteSpace(page?.CatalogFile))
        {
            return Array.Empty<ProductCatalogEntry>();
        }

        // With no page file set, ResolveCatalogPath picks the product's
        // ExecSource.ItemCatalogFile.
        return LoadCatalogFileEntries(ResolveCatalogPath(product, page), referenceMode);
    }

    /// <summary>
    /// Reads only panels authored under the given layout root. There is no packed or file fallback
    /// here.
    /// </summary>
    public IReadOnlyList<ProductCatalogEntry> LoadAuthoredCatalogEntries(UiComponentDefinition? root)
    {
        return LoadAuthoredCatalogEntriesFromRoot(root);
    }

    /// <summary>
    /// Returns an empty list for a blank path, a missing file or any read or parse exception.
    /// </summary>
    private static IReadOnlyList<ProductCatalogEntry> LoadCatalogFileEntries(string catalogPath, bool referenceMode)
    {
        if (string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
        {
            return Array.Empty<ProductCatalogEntry>();
        }

        try
        {
            var json = File.ReadAllText(catalogPath);
            // The file must hold a JSON array of item objects. A JSON null literal deserializes to
            // null and is replaced by an empty list.
            var rawItems = JsonSerializer.Deserialize<List<ProductCatalogFileItem>>(json, SerializerOptions) ?? new List<ProductCatalogFileItem>();
            return ProjectEntries(rawItems, referenceMode);
        }
        catch
        {
            return Array.Empty<ProductCatalogEntry>();
        }
    }

    private static IReadOnlyList<ProductCatalogFileItem> FilterPackedItemsForPage(
        IReadOnlyList<ProductCatalogFileItem> items,
        ProductDefinition? product,
        ProductPageDefinition? page)
    {
        if (items == null || items.Count == 0)
        {
            return Array.Empty<ProductCatalogFileItem>();
        }

        // CatalogId takes precedence over DynamicCatalogId, and the match against item catalog ids
        // ignores case.
        var resolvedCatalogId = FirstNonEmpty(page?.CatalogId, page?.DynamicCatalogId);
        if (!string.IsNullOrWhiteSpace(resolvedCatalogId))
        {
            var catalogScopedItems = items
                .Where(item => string.Equals(item?.CatalogId, resolvedCatalogId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When no item matches the catalog id, a normal page keeps the full list, but a
            // reference page keeps the empty scoped list. For example, 40 items with none in the
            // page's catalog leaves 40 on a normal page and 0 on a reference page.
            if (catalogScopedItems.Count > 0 || IsReferenceCatalogPage(page))
            {
                items = catalogScopedItems;
            }
        }

        // Dispatch pages skip feature filtering and keep every catalog-scoped item.
        if (IsCatalogEntryFeatureDispatchPage(product, page))
        {
            return items;
        }

        // An empty feature set means no layout component names a feature, and then nothing is
        // filtered out.
        var featureIds = ResolveCatalogFilterFeatureIds(product, page);
        if (featureIds.Count == 0)
        {
            return items;
        }

        // Feature sets only ever hold non-blank ids, so items with an empty FeatureId, and null
        // items, never match and are dropped.
        IReadOnlyList<ProductCatalogFileItem> filtered = items
            .Where(item => featureIds.Contains(item?.FeatureId ?? string.Empty))
            .ToList();
        return filtered;
    }

    /// <summary>
    /// Ids from panels' catalogFeatureId replace, rather than add to, the feature ids of all
    /// components on the page.
    /// </summary>
    private static HashSet<string> ResolveCatalogFilterFeatureIds(ProductDefinition? product, ProductPageDefinition? page)
    {
        var catalogFeatureIds = ResolvePageCatalogFeatureIds(product, page);
        return catalogFeatureIds.Count > 0 ? catalogFeatureIds : ResolvePageFeatureIds(product, page);
    }

    private static HashSet<string> ResolvePageCatalogFeatureIds(ProductDefinition? product, ProductPageDefinition? page)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The layout page is found by PageId, ignoring case, and the first match wins. With a null
        // page, this matches the first layout page whose PageId is also null.
        var root = (product?.UiLayout?.Pages ?? new List<UiPageLayoutDefinition>())
            .FirstOrDefault(candidate => string.Equals(candidate?.PageId, page?.PageId, StringComparison.OrdinalIgnoreCase))
            ?.Root;
        // Every catalog add panel anywhere in the tree contributes, and panels without a readable
        // catalogFeatureId are skipped.
        foreach (var panel in EnumerateComponents(root).Where(IsCatalogAddPanel))
        {
            if (TryReadAdditionalDataString(panel?.AdditionalData, "catalogFeatureId", out var featureId) &&
                !string.IsNullOrWhiteSpace(featureId))
            {
                result.Add(featureId);
            }
        }

        return result;
    }

    /// <summary>
    /// True if any catalog add panel on the page has catalogEntryFeatureDispatch set to a JSON
    /// boolean true or to a string that parses as true.
    /// </summary>
    private static bool IsCatalogEntryFeatureDispatchPage(ProductDefinition? product, ProductPageDefinition? page)
    {
        var root = (product?.UiLayout?.Pages ?? new List<UiPageLayoutDefinition>())
            .FirstOrDefault(candidate => string.Equals(candidate?.PageId, page?.PageId, StringComparison.OrdinalIgnoreCase))
            ?.Root;
        return EnumerateComponents(root)
            .Where(IsCatalogAddPanel)
            .Any(panel => TryReadAdditionalDataBoolean(panel?.AdditionalData, "catalogEntryFeatureDispatch", out var enabled) && enabled);
    }

    /// <summary>
    /// Collects FeatureId from every component in the tree, the root and the panels included.
    /// </summary>
    private static HashSet<string> ResolvePageFeatureIds(ProductDefinition? product, ProductPageDefinition? page)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var root = (product?.UiLayout?.Pages ?? new List<UiPageLayoutDefinition>())
            .FirstOrDefault(candidate => string.Equals(candidate?.PageId, page?.PageId, StringComparison.OrdinalIgnoreCase))
            ?.Root;
        foreach (var component in EnumerateComponents(root))
        {
            if (!string.IsNullOrWhiteSpace(component?.FeatureId))
            {
                result.Add(component.FeatureId);
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts strings, numbers and booleans; numbers and booleans are converted through ToString,
    /// so the number 12 reads as "12". The result is trimmed, and a blank result counts as failure.
    /// </summary>
    private static bool TryReadAdditionalDataString(
        IReadOnlyDictionary<string, JsonElement>? additionalData,
        string key,
        out string value)
    {
        value = string.Empty;
        if (additionalData == null || string.IsNullOrWhiteSpace(key) || !additionalData.TryGetValue(key, out var element))
        {
            return false;
        }

        switch (element.ValueKind)
        {
        case JsonValueKind.String:
            value = element.GetString() ?? string.Empty;
            break;
        case JsonValueKind.Number:
        case JsonValueKind.True:
        case JsonValueKind.False:
            value = element.ToString();
            break;
        default:
            return false;
        }

        value = value.Trim();
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Accepts JSON true and false, or a string that bool.TryParse accepts, ignoring case. Numbers
    /// such as 1 and any other kind are rejected.
    /// </summary>
    private static bool TryReadAdditionalDataBoolean(
        IReadOnlyDictionary<string, JsonElement>? additionalData,
        string key,
        out bool value)
    {
        value = false;
        if (additionalData == null || string.IsNullOrWhiteSpace(key) || !additionalData.TryGetValue(key, out var element))
        {
            return false;
        }

        switch (element.ValueKind)
        {
        case JsonValueKind.True:
            value = true;
            return true;
        case JsonValueKind.False:
            value = false;
            return true;
        case JsonValueKind.String:
            // A failed parse leaves value false and returns false.
            return bool.TryParse(element.GetString(), out value);
        default:
            return false;
        }
    }

    /// <summary>
    /// Uses the same PageId lookup as the feature-id resolvers, so all of them read the same layout
    /// page.
    /// </summary>
    private static IReadOnlyList<ProductCatalogEntry> LoadAuthoredCatalogEntries(ProductDefinition? product, ProductPageDefinition? page)
    {
        var root = (product?.UiLayout?.Pages ?? new List<UiPageLayoutDefinition>())
            .FirstOrDefault(candidate => string.Equals(candidate?.PageId, page?.PageId, StringComparison.OrdinalIgnoreCase))
            ?.Root;
        return LoadAuthoredCatalogEntriesFromRoot(root);
    }

    /// <summary>
    /// Walks every catalog add panel in the tree and turns each authored child into an entry.
    /// Authored entries have no description, quality, level or order.
    /// </summary>
    private static IReadOnlyList<ProductCatalogEntry> LoadAuthoredCatalogEntriesFromRoot(UiComponentDefinition? root)
    {
        if (root == null)
        {
            return Array.Empty<ProductCatalogEntry>();
        }

        var entries = new List<ProductCatalogEntry>();
        foreach (var panel in EnumerateComponents(root).Where(IsCatalogAddPanel))
        {
            foreach (var catalogItem in EnumerateAuthoredCatalogItems(panel))
            {
                var item = catalogItem?.Item;
                // Children without an Id or a FeatureId are skipped, since an entry could not
                // dispatch without them.
                if (item == null || string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.FeatureId))
                {
                    continue;
                }

                // A preset input value is stored only when both InputId and ValueText are present,
                // keyed by InputId.
                var inputValues = new HostArgumentMap();
                if (!string.IsNullOrWhiteSpace(item.InputId) && !string.IsNullOrWhiteSpace(item.ValueText))
                {
                    inputValues[item.InputId] = item.ValueText;
                }

                // The display name falls back from Label to Text to ValueText to Id. The group
                // name from EnumerateAuthoredCatalogItems beats the feature-based default
                // category.
                entries.Add(new ProductCatalogEntry(
                    item.Id,
                    FirstNonEmpty(item.Label, item.Text, item.ValueText, item.Id),
                    FirstNonEmpty(catalogItem.Category, ResolveAuthoredCatalogCategory(item)),
                    item.FeatureId,
                    string.Empty,
                    inputValues,
                    ResolveAuthoredQuantityMode(item),
                    ResolveAuthoredQuantityInputId(item),
                    null,
                    null,
                    null));
            }
        }

        return entries;
    }

    /// <summary>
    /// Yields a panel's direct children, with toolbars skipped at every level read. Children of a
    /// group or stack are flattened one level and take the group's name as their category. A group
    /// nested in a group is yielded as an item itself.
    /// </summary>
    private static IEnumerable<AuthoredCatalogItem> EnumerateAuthoredCatalogItems(UiComponentDefinition? panel)
    {
        foreach (var child in panel?.Children ?? new List<UiComponentDefinition>())
        {
            if (child == null || string.Equals(child.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(child.Type, "group", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(child.Type, "stack", StringComparison.OrdinalIgnoreCase))
            {
                // May be empty if the group has no label, text or id, in which case the
                // feature-based default category applies.
                var category = FirstNonEmpty(child.Label, child.Text, child.Id);
                foreach (var item in child.Children ?? new List<UiComponentDefinition>())
                {
                    if (item == null || string.Equals(item.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    yield return new AuthoredCatalogItem(item, category);
                }

                continue;
            }

            // Ungrouped children get an empty category, so ResolveAuthoredCatalogCategory decides
            // it.
            yield return new AuthoredCatalogItem(child, string.Empty);
        }
    }

    /// <summary>
    /// Pre-order depth-first walk with the root first. It is lazy and recursive, so each call
    /// re-walks the tree, and the nesting depth of iterators equals the tree depth.
    /// </summary>
    private static IEnumerable<UiComponentDefinition> EnumerateComponents(UiComponentDefinition? root)
    {
        if (root == null)
        {
            yield break;
        }

        yield return root;
        foreach (var child in root.Children ?? new List<UiComponentDefinition>())
        {
            foreach (var component in EnumerateComponents(child))
            {
                yield return component;
            }
        }
    }

    /// <summary>
    /// These three component types are the only ones treated as catalog add panels by the authored,
    /// feature-id and dispatch lookups.
    /// </summary>
    private static bool IsCatalogAddPanel(UiComponentDefinition? component)
    {
        return string.Equals(component?.Type, "check-add-panel", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(component?.Type, "category-check-add-split", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(component?.Type, "category-check-add-table-split", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps three exact feature ids, and any id starting with the artifact-set prefix, to fixed
    /// category labels. Every other feature gets the generic label that ResolveCategory also uses
    /// as its last resort.
    /// </summary>
    private static string ResolveAuthoredCatalogCategory(UiComponentDefinition? item)
    {
        if (string.Equals(item?.FeatureId, "hero_add_unit_direct", StringComparison.OrdinalIgnoreCase))
        {
            return "部队";
        }

        if (string.Equals(item?.FeatureId, "hero_add_skill_direct", StringComparison.OrdinalIgnoreCase))
        {
            return "技能";
        }

        if (string.Equals(item?.FeatureId, "hero_add_artifact_direct", StringComparison.OrdinalIgnoreCase))
        {
            return "宝物";
        }

        if ((item?.FeatureId ?? string.Empty).StartsWith("hero_add_artifact_set_", StringComparison.OrdinalIgnoreCase))
        {
            return "宝物套装";
        }

        return "目录项";
    }

    /// <summary>
    /// Must stay in step with ResolveAuthoredQuantityInputId. The same three features get "input"
    /// mode here and a named count input there.
    /// </summary>
    private static string ResolveAuthoredQuantityMode(UiComponentDefinition? item)
    {
        if (string.Equals(item?.FeatureId, "item_add_by_id", StringComparison.OrdinalIgnoreCase))
        {
            return "input";
        }

        if (string.Equals(item?.FeatureId, "equipment_add_by_id", StringComparison.OrdinalIgnoreCase))
        {
            return "input";
        }

        return string.Equals(item?.FeatureId, "hero_add_unit_direct", StringComparison.OrdinalIgnoreCase)
            ? "input"
            : string.Empty;
    }

    private static string ResolveAuthoredQuantityInputId(UiComponentDefinition? item)
    {
        if (string.Equals(item?.FeatureId, "item_add_by_id", StringComparison.OrdinalIgnoreCase))
        {
            return "itemCount";
        }

        if (string.Equals(item?.FeatureId, "equipment_add_by_id", StringComparison.OrdinalIgnoreCase))
        {
            return "equipmentCount";
        }

        return string.Equals(item?.FeatureId, "hero_add_unit_direct", StringComparison.OrdinalIgnoreCase)
            ? "unitCount"
            : string.Empty;
    }

    /// <summary>
    /// A null product returns empty without touching the cache.
    /// </summary>
    private static IReadOnlyList<ProductCatalogFileItem> LoadPackedItems(ProductDefinition? product)
    {
        if (product == null)
        {
            return Array.Empty<ProductCatalogFileItem>();
        }

        // On first use for this instance the loader runs and its result is stored; later calls
        // reuse that stored result.
        return PackedItemsByProduct.GetValue(product, LoadPackedItemsForProduct).Items;
    }

    /// <summary>
    /// Any load failure or exception returns Empty. Because Empty is then stored in the weak table,
    /// that instance does not retry.
    /// </summary>
    private static PackedProductCatalog LoadPackedItemsForProduct(ProductDefinition product)
    {
        try
        {
            var loader = new CatalogPackLoader();
            var packLoadResult = loader.Load(product.RootDirectory);
            if (!packLoadResult.Success || packLoadResult.Document == null)
            {
                return PackedProductCatalog.Empty;
            }

            // Flattens every catalog into one list, tagging each item with its catalog's id and
            // source kind so FilterPackedItemsForPage can scope by CatalogId. Null catalogs and
            // null items are dropped.
            return new PackedProductCatalog((packLoadResult.Document.Catalogs ?? new List<CatalogPackCatalog>())
                .Where(catalog => catalog != null)
                .SelectMany(catalog => (catalog.Entries ?? new List<CatalogPackItem>())
                    .Where(item => item != null)
                    .Select(item => ProductCatalogFileItem.FromCatalogPackItem(item, catalog.CatalogId, catalog.SourceKind)))
                .ToList());
        }
        catch
        {
            return PackedProductCatalog.Empty;
        }
    }

    /// <summary>
    /// Requires a non-blank Name and Key, and a FeatureId unless in reference mode. Any exception
    /// during projection discards the whole list, not just the failing item.
    /// </summary>
    private static IReadOnlyList<ProductCatalogEntry> ProjectEntries(IReadOnlyList<ProductCatalogFileItem> rawItems, bool referenceMode)
    {
        try
        {
            var entries = new List<ProductCatalogEntry>();
            foreach (var item in rawItems ?? new List<ProductCatalogFileItem>())
            {
                if (string.IsNullOrWhiteSpace(item?.Name) || string.IsNullOrWhiteSpace(item.Key))
                {
                    continue;
                }

                // For example, an item with a Key and Name but no FeatureId is kept on a reference
                // page and dropped everywhere else.
                if (!referenceMode && string.IsNullOrWhiteSpace(item.FeatureId))
                {
                    continue;
                }

                var category = ResolveCategory(item);
                entries.Add(new ProductCatalogEntry(
                    item.Key,
                    item.Name,
                    category,
                    item.FeatureId,
                    item.Description ?? string.Empty,
                    ConvertInputValues(item.InputValues),
                    item.QuantityMode ?? string.Empty,
                    item.QuantityInputId ?? string.Empty,
                    item.Quality,
                    item.Level,
                    item.Order));
            }

            return entries;
        }
        catch
        {
            return Array.Empty<ProductCatalogEntry>();
        }
    }

    /// <summary>
    /// Tries the configured path as an absolute file, then relative to the product root, then its
    /// bare file name in fixed locations under the repository root. Returns empty if none exists.
    /// </summary>
    private static string ResolveCatalogPath(ProductDefinition? product, ProductPageDefinition? page)
    {
        // The page's own CatalogFile takes precedence over the product's
        // ExecSource.ItemCatalogFile.
        var configuredPath = string.IsNullOrWhiteSpace(page?.CatalogFile)
            ? product?.ExecSource?.ItemCatalogFile
            : page.CatalogFile;
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            return string.Empty;
        }

        // A rooted path that does not exist falls through. Path.Combine returns a rooted second
        // argument unchanged, so only the file-name search below can still find it.
        if (Path.IsPathRooted(configuredPath) && File.Exists(configuredPath))
        {
            return Path.GetFullPath(configuredPath);
        }

        var productRoot = product?.RootDirectory ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(productRoot))
        {
            var rootCandidate = Path.GetFullPath(Path.Combine(productRoot, configuredPath));
            if (File.Exists(rootCandidate))
            {
                return rootCandidate;
            }
        }

        // Directory parts are dropped, so the fallback search depends only on the file name.
        var fileName = Path.GetFileName(configuredPath);
        // An empty product root gives no repository root, which ends the search with an empty
        // path.
        var repositoryRoot = FindRepositoryRoot(productRoot);
        if (repositoryRoot == null || string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        foreach (var candidate in BuildFallbackCandidates(repositoryRoot.FullName, fileName))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Two fixed locations under the repository root, tried in this order.
    /// </summary>
    private static IEnumerable<string> BuildFallbackCandidates(string repositoryRoot, string fileName)
    {
        yield return Path.Combine(repositoryRoot, "resources", "data", fileName);
        yield return Path.Combine(repositoryRoot, "dist", "龙胤立志传", "app", "host", "trainer-platform", "app", "resources", "data", fileName);
    }

    /// <summary>
    /// Walks up from the start directory until one holds the ZalleBex.sln file, and returns
    /// null after passing the filesystem root.
    /// </summary>
    private static DirectoryInfo? FindRepositoryRoot(string startPath)
    {
        if (string.IsNullOrWhiteSpace(startPath))
        {
            return null;
        }

        var current = new DirectoryInfo(Path.GetFullPath(startPath));
        while (current != null)
        {
            if (File.Exists(Path.Combine(current.FullName, "ZalleBex.sln")))
            {
                return current;
            }

            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// Converts each JSON value to a plain object for HostArgumentMap and skips blank keys. A null
    /// map yields an empty map, not null.
    /// </summary>
    private static HostArgumentMap ConvertInputValues(IReadOnlyDictionary<string, JsonElement>? inputValues)
    {
        var result = new HostArgumentMap();
        if (inputValues == null)
        {
            return result;
        }

        foreach (var item in inputValues)
        {
            if (string.IsNullOrWhiteSpace(item.Key))
            {
                continue;
            }

            result[item.Key] = ConvertJsonValue(item.Value);
        }

        return result;
    }

    /// <summary>
    /// Numbers take the narrowest fitting type: 5 becomes int, 5000000000 becomes long, and 2.5
    /// becomes double. Objects, arrays and JSON null come back as raw JSON text, so null becomes
    /// the string "null".
    /// </summary>
    private static object? ConvertJsonValue(JsonElement value)
    {
        switch (value.ValueKind)
        {
        case JsonValueKind.String:
            return value.GetString() ?? string.Empty;
        case JsonValueKind.True:
        case JsonValueKind.False:
            return value.GetBoolean();
        case JsonValueKind.Number:
            if (value.TryGetInt32(out var intValue))
            {
                return intValue;
            }

            if (value.TryGetInt64(out var longValue))
            {
                return longValue;
            }

            if (value.TryGetDouble(out var doubleValue))
            {
                return doubleValue;
            }

            return value.GetRawText();
        default:
            return value.GetRawText();
        }
    }

    /// <summary>
    /// Precedence is CategoryLabelZh, then Category, then TypeName, then TypeKey, then the generic
    /// label shared with authored entries.
    /// </summary>
    private static string ResolveCategory(ProductCatalogFileItem? item)
    {
        if (!string.IsNullOrWhiteSpace(item?.CategoryLabelZh))
        {
            return item.CategoryLabelZh;
        }

        if (!string.IsNullOrWhiteSpace(item?.Category))
        {
            return item.Category;
        }

        if (!string.IsNullOrWhiteSpace(item?.TypeName))
        {
            return item.TypeName;
        }

        return string.IsNullOrWhiteSpace(item?.TypeKey) ? "目录项" : item.TypeKey;
    }

    /// <summary>
    /// Returns the first non-blank value untrimmed, or an empty string if every value is blank or
    /// the array is null.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A page is in reference mode only when CatalogMode equals "reference", ignoring case.
    /// </summary>
    private static bool IsReferenceCatalogPage(ProductPageDefinition? page)
    {
        return string.Equals(page?.CatalogMode, "reference", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Common shape for items read from JSON files by the deserializer and for packed items built
    /// by FromCatalogPackItem. Strings default to empty, so a property missing from the JSON stays
    /// empty rather than null.
    /// </summary>
    private sealed class ProductCatalogFileItem
    {
        public string Key { get; set; } = string.Empty;

        public string CatalogId { get; set; } = string.Empty;

        public string SourceKind { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string TypeKey { get; set; } = string.Empty;

        public string TypeName { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string CategoryLabelZh { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string QuantityMode { get; set; } = string.Empty;

        public string QuantityInputId { get; set; } = string.Empty;

        public int? Quality { get; set; }

        public int? Level { get; set; }

        public int? Order { get; set; }

        /// <summary>
        /// Items deserialized from a file get the default case-sensitive dictionary, while packed
        /// items get a case-insensitive copy.
        /// </summary>
        public Dictionary<string, JsonElement> InputValues { get; set; } = new();

        /// <summary>
        /// Every null source value becomes empty. Input values are cloned so they stay readable
        /// after the pack's JSON document is gone. Keys that differ only in case make ToDictionary
        /// throw, and LoadPackedItemsForProduct turns that into an empty catalog.
        /// </summary>
        public static ProductCatalogFileItem FromCatalogPackItem(CatalogPackItem item, string catalogId, string sourceKind)
        {
            return new ProductCatalogFileItem
            {
                Key = item?.Key ?? string.Empty,
                CatalogId = catalogId ?? string.Empty,
                SourceKind = sourceKind ?? string.Empty,
                Name = item?.Name ?? string.Empty,
                TypeKey = item?.TypeKey ?? string.Empty,
                TypeName = item?.TypeName ?? string.Empty,
                Category = item?.Category ?? string.Empty,
                CategoryLabelZh = item?.CategoryLabelZh ?? string.Empty,
                FeatureId = item?.FeatureId ?? string.Empty,
                Description = item?.Description ?? string.Empty,
                QuantityMode = item?.QuantityMode ?? string.Empty,
                QuantityInputId = item?.QuantityInputId ?? string.Empty,
                Quality = item?.Quality,
                Level = item?.Level,
                Order = item?.Order,
                InputValues = item?.InputValues == null
                    ? new Dictionary<string, JsonElement>()
                    : item.InputValues.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.OrdinalIgnoreCase)
            };
        }
    }

    /// <summary>
    /// Pairs an authored component with the group name it was found under, or an empty string when
    /// it is ungrouped.
    /// </summary>
    private sealed class AuthoredCatalogItem
    {
        public AuthoredCatalogItem(UiComponentDefinition? item, string category)
        {
            Item = item;
            Category = category ?? string.Empty;
        }

        public UiComponentDefinition? Item { get; }

        public string Category { get; }
    }

    /// <summary>
    /// Lenient reader for Quality, Level and Order. A number that does not fit in an int, such as
    /// 2.5 or 3000000000, becomes null. A numeric string is parsed with invariant culture, so "12"
    /// gives 12 and "abc" gives null.
    /// </summary>
    private sealed class NullableInt32JsonConverter : JsonConverter<int?>
    {
        public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                return reader.TryGetInt32(out var intValue) ? intValue : null;
            case JsonTokenType.String:
                return int.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : null;
            default:
                return null;
            }
        }

        /// <summary>
        /// Writes the number when present and a JSON null otherwise.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
            {
                writer.WriteNumberValue(value.Value);
                return;
            }

            writer.WriteNullValue();
        }
    }

    /// <summary>
    /// Reference-type holder for the item list, as the weak table requires. Empty is one shared
    /// instance for every failed or empty load.
    /// </summary>
    private sealed class PackedProductCatalog
    {
        public static readonly PackedProductCatalog Empty = new(Array.Empty<ProductCatalogFileItem>());

        public PackedProductCatalog(IReadOnlyList<ProductCatalogFileItem> items)
        {
            Items = items ?? Array.Empty<ProductCatalogFileItem>();
        }

        public IReadOnlyList<ProductCatalogFileItem> Items { get; }
    }
}
