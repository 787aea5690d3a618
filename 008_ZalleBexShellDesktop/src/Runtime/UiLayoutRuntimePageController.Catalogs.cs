/*
 * Decides whether a page loads its workspace on its own, and loads the catalog entries shown on
 * the page, keyed by the component id of each entry's item element.
 * EnsureCatalogEntriesLoadedAsync is the entry point and shares one load task between callers.
 * DiscoverCatalogEntriesAsync tries its sources in order: authored items in the layout, then the
 * host's dynamic catalog (with preview records as a fallback where allowed), then the product
 * catalog loader. The result replaces the contents of catalogEntriesByComponentId in place, and
 * catalogEntriesLoaded and catalogEntriesLoadFailed record how the load ended. The other helpers
 * walk the component tree and sort components by their Type string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Catalog;

namespace ZalleBex.Shell.Desktop.Runtime;

internal sealed partial class UiLayoutRuntimePageController
{
    /// <summary>
    /// Page kinds are compared without regard to case, and any other kind still loads the workspace
    /// on its own if the layout resolves to workspace split components.
    /// </summary>
    private bool ShouldAutoLoadWorkspace()
    {
        return string.Equals(
                   currentPage?.Kind,
                   "workspace",
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   currentPage?.Kind,
                   "editor",
                   StringComparison.OrdinalIgnoreCase) ||
               TryResolveWorkspaceSplitComponents(
                   layoutRoot,
                   out _,
                   out _);
    }

    /// <summary>
    /// Yields at most one id, the page's dynamic catalog id, and yields nothing when that id is
    /// blank or the page is null.
    /// </summary>
    private static IEnumerable<string> DiscoverWorkspaceCatalogIds(
        UiComponentDefinition? layoutRoot,
        ProductPageDefinition? currentPage)
    {
        if (!string.IsNullOrWhiteSpace(currentPage?.DynamicCatalogId))
        {
            yield return currentPage.DynamicCatalogId;
        }
    }

    /// <summary>
    /// Walks the tree depth first with each parent before its children, treats null Children as
    /// empty, and nests recursion as deep as the tree goes.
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
            foreach (var descendant in EnumerateComponents(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Type is trimmed and lower-cased before the case-insensitive match, so a value such as "
    /// Number " still counts as an input.
    /// </summary>
    private static bool SupportsInputBinding(UiComponentDefinition? component)
    {
        var normalizedType = (component?.Type ?? string.Empty).Trim().ToLowerInvariant();
        return string.Equals(normalizedType, "number", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalizedType, "select", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalizedType, "search", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalizedType, "textbox", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalizedType, "toggle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is the last fallback source. Entries with a blank key are dropped, and entries that map
    /// to the same component id collapse to the first one, so two entries keyed "A" leave only the
    /// first.
    /// </summary>
    private static Dictionary<string, ProductCatalogEntry> DiscoverCatalogEntries(
        ProductDefinition product,
        ProductPageDefinition currentPage,
        UiComponentDefinition? layoutRoot)
    {
        if (!ContainsCatalogRoot(layoutRoot))
        {
            return new Dictionary<string, ProductCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        }

        var runtimeEntries = new ProductCatalogLoader().LoadItemAddEntries(product, currentPage);
        return runtimeEntries
            .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Key))
            .GroupBy(entry => ResolveCatalogEntryComponentId(entry), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    private async Task<Dictionary<string, ProductCatalogEntry>> DiscoverCatalogEntriesAsync(
        ProductDefinition product,
        ProductPageDefinition page,
        UiComponentDefinition? root,
        bool bypassDynamicCatalogCache,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!ContainsCatalogRoot(root))
        {
            return new Dictionary<string, ProductCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        }

        // Authored entries win only when the loader finds at least one, and an authored body that
        // yields nothing falls through to the dynamic catalog.
        if (ContainsAuthoredCatalogBody(root))
        {
            var authoredEntries = await Task.Run(
                () => new ProductCatalogLoader().LoadAuthoredCatalogEntries(root),
                cancellationToken).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            if (authoredEntries.Count > 0)
            {
                return authoredEntries
                    .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Key))
                    .GroupBy(entry => ResolveCatalogEntryComponentId(entry), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            }
        }

        var dynamicEntries = await DiscoverDynamicCatalogEntriesAsync(
            page,
            bypassDynamicCatalogCache,
            cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        // Null means the page has no dynamic catalog. An empty list, whether from an empty host
        // group or a failed load, is returned as it is and never reaches the product loader.
        if (dynamicEntries != null)
        {
            return dynamicEntries
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Key))
                .GroupBy(entry => ResolveCatalogEntryComponentId(entry), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }

        // The synchronous loader runs on the thread pool, and ConfigureAwait(true) brings the
        // continuation back to the captured context.
        return await Task.Run(
            () => DiscoverCatalogEntries(product, page, root),
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns null when the page names no dynamic catalog or the binding catalog has no definition
    /// for it. Returns an empty array when the host group has no items, or when the load failed and
    /// no preview records can stand in.
    /// </summary>
    private async Task<IReadOnlyList<ProductCatalogEntry>?> DiscoverDynamicCatalogEntriesAsync(
        ProductPageDefinition page,
        bool bypassDynamicCatalogCache,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var catalogId = page?.DynamicCatalogId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(catalogId) ||
            bindingCatalog?.FindDynamicCatalog(catalogId) == null)
        {
            return null;
        }

        var group = await runtimeService.LoadDynamicCatalogGroupAsync(
                catalogId,
                bypassDynamicCatalogCache)
            .ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        // A null group from the host counts as a failed load, and preview records are used only
        // when the definition allows them at runtime.
        if (group == null)
        {
            var definition = bindingCatalog?.FindDynamicCatalog(catalogId);
            var previewGroup = ShouldUsePreviewRecordsAtRuntime(definition)
                ? CreatePreviewDynamicCatalogGroup(definition)
                : null;
            if (previewGroup?.Items == null || previewGroup.Items.Count == 0)
            {
                // The failure flag survives because EnsureCatalogEntriesLoadedAsync resets it only
                // before it starts a load, and the empty result is then kept as the loaded state.
                catalogEntriesLoadFailed = true;
                return Array.Empty<ProductCatalogEntry>();
            }

            return previewGroup.Items
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Key))
                .Select(ProjectDynamicCatalogEntry)
                .Where(entry => entry != null)
                .ToList();
        }

        if ((group.Items?.Count ?? 0) == 0)
        {
            return Array.Empty<ProductCatalogEntry>();
        }

        return (group.Items ?? new List<HostDynamicCatalogItemDto>())
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Key))
            .Select(ProjectDynamicCatalogEntry)
            .Where(entry => entry != null)
            .ToList();
    }

    /// <summary>
    /// Each field falls back in order: type name to type key and then to the fixed literal, name to
    /// key, and description to internal description.
    /// </summary>
    private static ProductCatalogEntry? ProjectDynamicCatalogEntry(HostDynamicCatalogItemDto item)
    {
        if (item == null)
        {
            return null;
        }

        var typeName = FirstNonEmpty(item.TypeName, item.TypeKey, "目录项");
        return new ProductCatalogEntry(
            item.Key,
            FirstNonEmpty(item.Name, item.Key),
            typeName,
            item.FeatureId,
            FirstNonEmpty(item.Description, item.InternalDescription),
            new HostArgumentMap(item.InputValues),
            item.QuantityMode,
            item.QuantityInputId,
            item.Quality,
            item.Level);
    }

    /// <summary>
    /// Keys that already carry the "CatalogItem_" prefix, in any case, serve as the component id
    /// directly. All other keys go through ProductCatalogRuntimeIds.CreateItemComponentId.
    /// </summary>
    private static string ResolveCatalogEntryComponentId(ProductCatalogEntry? entry)
    {
        if (!string.IsNullOrWhiteSpace(entry?.Key) &&
            entry.Key.StartsWith("CatalogItem_", StringComparison.OrdinalIgnoreCase))
        {
            return entry.Key;
        }

        return ProductCatalogRuntimeIds.CreateItemComponentId(entry?.Key);
    }

    /// <summary>
    /// Checks the whole tree and stops at the first catalog panel found, with null children treated
    /// as an empty list.
    /// </summary>
    private static bool ContainsCatalogRoot(UiComponentDefinition? root)
    {
        if (root == null)
        {
            return false;
        }

        if (IsCatalogPanelComponent(root))
        {
            return true;
        }

        return (root.Children ?? new List<UiComponentDefinition>())
            .Any(ContainsCatalogRoot);
    }

    private static bool ContainsAuthoredCatalogBody(UiComponentDefinition? root)
    {
        if (root == null)
        {
            return false;
        }

        // True only when at least one catalog panel holds an authored body item, and a bare panel
        // returns false.
        return EnumerateComponents(root)
            .Where(IsCatalogPanelComponent)
            .Any(ContainsCatalogBodyItem);
    }

    /// <summary>
    /// Always returns the catalogEntriesByComponentId instance itself. The early returns hand back
    /// whatever it holds when the controller is disposed, the load is cancelled, the page has no
    /// catalog root, or entries were loaded already and no bypass was asked for.
    /// </summary>
    private async Task<Dictionary<string, ProductCatalogEntry>> EnsureCatalogEntriesLoadedAsync(
        bool bypassDynamicCatalogCache = false,
        CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return catalogEntriesByComponentId;
        }

        // A token that cannot be cancelled, such as default, is replaced by the controller's
        // lifetime token, so disposing the controller still stops the load.
        var effectiveCancellationToken = cancellationToken.CanBeCanceled
            ? cancellationToken
            : lifetimeCancellation.Token;
        if (effectiveCancellationToken.IsCancellationRequested)
        {
            return catalogEntriesByComponentId;
        }

        if (!HasCatalogRoot())
        {
            return catalogEntriesByComponentId;
        }

        if (catalogEntriesLoaded && !bypassDynamicCatalogCache)
        {
            return catalogEntriesByComponentId;
        }

        var loadTask = catalogEntriesLoadTask;
        // Concurrent callers await the same task. A bypass always starts a new task and replaces
        // the shared one, and it clears the failure flag first.
        if (loadTask == null || bypassDynamicCatalogCache)
        {
            catalogEntriesLoadFailed = false;
            loadTask = DiscoverCatalogEntriesAsync(
                bindingCatalog?.Product!,
                currentPage!,
                layoutRoot!,
                bypassDynamicCatalogCache,
                effectiveCancellationToken);
            catalogEntriesLoadTask = loadTask;
        }

        Dictionary<string, ProductCatalogEntry> catalogEntries;
        try
        {
            // A null result is treated as an empty dictionary.
            catalogEntries = await loadTask.ConfigureAwait(true)
                ?? new Dictionary<string, ProductCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException) when (effectiveCancellationToken.IsCancellationRequested || loadTask.IsCanceled)
        {
            // A cancelled load leaves the current entries untouched, and the shared task is
            // cleared only if it is still this one, so a newer load started meanwhile is kept.
            if (ReferenceEquals(catalogEntriesLoadTask, loadTask))
            {
                catalogEntriesLoadTask = null;
            }

            return catalogEntriesByComponentId;
        }
        catch
        {
            if (disposed)
            {
                return catalogEntriesByComponentId;
            }

            // Any other failure empties the entries and marks them both loaded and failed, so
            // later calls without a bypass return the empty set instead of trying again.
            catalogEntriesLoadTask = null;
            catalogEntriesByComponentId.Clear();
            catalogEntriesLoadFailed = true;
            catalogEntriesLoaded = true;
            return catalogEntriesByComponentId;
        }

        // A result that arrives after disposal or cancellation is thrown away, which keeps stale
        // data out of the dictionary.
        if (disposed || effectiveCancellationToken.IsCancellationRequested)
        {
            return catalogEntriesByComponentId;
        }

        // The dictionary is refilled in place, not replaced, so references handed out by earlier
        // calls see the new entries.
        catalogEntriesByComponentId.Clear();
        foreach (var entry in catalogEntries)
        {
            catalogEntriesByComponentId[entry.Key] = entry.Value;
        }

        catalogEntriesLoaded = true;
        return catalogEntriesByComponentId;
    }

    /// <summary>
    /// An element can apply only when its trimmed type matches one of the four kinds, ignoring
    /// case, and it has a non-blank feature id.
    /// </summary>
    private static bool CanExecuteApply(
        UiComponentDefinition? component,
        string? effectiveFeatureId)
    {
        var normalizedType = (component?.Type ?? string.Empty).Trim();
        return (string.Equals(normalizedType, "button", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedType, "form-block", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedType, "apply-line", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedType, "feature-card", StringComparison.OrdinalIgnoreCase)) &&
               !string.IsNullOrWhiteSpace(effectiveFeatureId);
    }
}
