/*
 * Collects news notices for the launcher from one platform source and from each product the user
 * owns or has favourited, then returns a single ordered list. LoadAsync builds the sources, loads
 * each one concurrently, drops failed sources, merges duplicates by a stable key and sorts the
 * result. Each source is loaded through a DesktopAnnouncementService, and its items are turned
 * into PlatformAnnouncementDisplayItem entries carrying display-ready text. No state is kept
 * between calls apart from the two constructor inputs.
 */
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.GameLibrary;

namespace ZalleBex.Shell.Desktop.Platform;

/// <summary>
/// Holds the platform's own product and the runtime settings used to build announcement contexts
/// for other products.
/// </summary>
internal sealed class PlatformAnnouncementService
{
    private readonly ProductDefinition platformProduct;
    private readonly PlatformRuntimeContext runtimeContext;

    public PlatformAnnouncementService(
        ProductDefinition platformProduct,
        PlatformRuntimeContext runtimeContext)
    {
        this.platformProduct = platformProduct ?? throw new ArgumentNullException(nameof(platformProduct));
        this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
    }

    /// <summary>
    /// A null snapshot still loads the platform source, because CreateSources always yields it
    /// first.
    /// </summary>
    public async Task<PlatformAnnouncementLoadResult> LoadAsync(
        PlatformDataSnapshot? snapshot)
    {
        // ToArray creates every source before any load starts, and the loads then run in parallel.
        // LoadSourceAsync turns every exception into a failed result, so WhenAll does not fault
        // because one source fails.
        var sourceLoads = await Task.WhenAll(
            CreateSources(snapshot)
                .ToArray()
                .Select(LoadSourceAsync))
            .ConfigureAwait(false);

        var successfulLoads = sourceLoads
            .Where(load => load.Success)
            .ToArray();

        // The whole load fails only when every source failed. If at least one source succeeded,
        // the result is Loaded, even when it has no items.
        if (successfulLoads.Length == 0)
        {
            return PlatformAnnouncementLoadResult.Failed("公告暂时无法加载，请稍后重试。");
        }

        // Duplicates that share a key, compared case-insensitively, collapse to one entry, and a
        // pinned copy beats an unpinned one. For example, if a source returns announcement "a1" as
        // both its pinned item and a list item, the forced-pinned copy is kept. Items with no date
        // sort as MinValue, so they fall to the end of their pinned group.
        var items = successfulLoads
            .SelectMany(load => load.Items)
            .GroupBy(CreateStableKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(item => item.IsPinned)
                .ThenByDescending(item => item.PublishedAtUtc ?? DateTimeOffset.MinValue)
                .First())
            .OrderByDescending(item => item.IsPinned)
            .ThenByDescending(item => item.PublishedAtUtc ?? DateTimeOffset.MinValue)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        return PlatformAnnouncementLoadResult.Loaded(
            items,
            items.Length == 0
                ? "暂无与你相关的公告。"
                : $"已同步 {items.Length} 条公告");
    }

    /// <summary>
    /// Wraps one source's load so that a failure, whether a false Success or any exception, becomes
    /// a Failed result and never reaches LoadAsync.
    /// </summary>
    private async Task<PlatformAnnouncementSourceResult> LoadSourceAsync(
        PlatformAnnouncementSource source)
    {
        try
        {
            var service = new DesktopAnnouncementService(
                source.Product,
                "announcements",
                source.IncludeGlobalAnnouncements);

            var result = await service.LoadAsync().ConfigureAwait(false);
            if (!result.Success)
            {
                return PlatformAnnouncementSourceResult.Failed();
            }

            var items = new List<PlatformAnnouncementDisplayItem>();
            // The source's pinned announcement is listed first and marked pinned whatever its own
            // flag says.
            if (result.Pinned is not null)
            {
                items.Add(
                    PlatformAnnouncementDisplayItem.Create(
                        source.SourceId,
                        source.SourceName,
                        result.Pinned,
                        forcePinned: true));
            }

            items.AddRange(
                result.Items.Select(item =>
                    PlatformAnnouncementDisplayItem.Create(
                        source.SourceId,
                        source.SourceName,
                        item,
                        forcePinned: false)));

            return PlatformAnnouncementSourceResult.Loaded(items);
        }
        catch
        {
            return PlatformAnnouncementSourceResult.Failed();
        }
    }

    /// <summary>
    /// Iterates lazily, with the platform first. It is the only source that asks for global
    /// announcements, so those are fetched once and not once per product.
    /// </summary>
    private IEnumerable<PlatformAnnouncementSource> CreateSources(
        PlatformDataSnapshot? snapshot)
    {
        yield return new PlatformAnnouncementSource(
            "platform",
            "平台公告",
            platformProduct,
            includeGlobalAnnouncements: true);

        // The relevant ids are the union of library and favourite ids, compared
        // case-insensitively, so an id present in both yields one source. An id with no matching
        // entry in snapshot.Products gets no source.
        var relevantProductIds = new HashSet<string>(
            snapshot?.AccountLibrary.Select(item => item.ProductId)
            ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        relevantProductIds.UnionWith(
            snapshot?.FavoriteProductIds
            ?? Array.Empty<string>());

        var products = snapshot?.Products
            ?? Array.Empty<GameLibraryProduct>();

        // Product sources come in display-name order. A blank display name falls back to the
        // product id for the source label.
        foreach (var product in products
            .Where(item => relevantProductIds.Contains(item.ProductId))
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            yield return new PlatformAnnouncementSource(
                product.ProductId,
                string.IsNullOrWhiteSpace(product.DisplayName)
                    ? product.ProductId
                    : product.DisplayName,
                CreateProductContext(product),
                includeGlobalAnnouncements: false);
        }
    }

    /// <summary>
    /// Builds a minimal product definition whose only meaningful part is the announcement manifest
    /// location and channel. The layout, surface and locale parts are left empty.
    /// </summary>
    private ProductDefinition CreateProductContext(
        GameLibraryProduct source)
    {
        var productId = source?.ProductId?.Trim() ?? string.Empty;
        // TrimEnd avoids a double slash, and the id is escaped. For example, base "svc/" with id
        // "ab c" gives "svc/products/announcements/ab%20c.json".
        var announcementUrl =
            runtimeContext.LicenseServiceUrl.TrimEnd('/')
            + "/products/announcements/"
            + Uri.EscapeDataString(productId)
            + ".json";

        return new ProductDefinition(
            AppContext.BaseDirectory,
            new ProductManifest
            {
                ProductId = productId,
                DisplayName = source?.DisplayName?.Trim() ?? productId,
                MarketId = runtimeContext.MarketId,
                DefaultLocale = runtimeContext.Locale,
                Version = source?.LatestVersion?.Trim() ?? string.Empty,
                LicenseServiceUrl = runtimeContext.LicenseServiceUrl,
                Announcements = new ProductAnnouncementConfiguration
                {
                    ManifestUrl = announcementUrl,
                    Channel = runtimeContext.Channel
                }
            },
            new ProductSurface(),
            new ProductLayout(),
            new UiLayoutDocument(),
            new ExecSourceDocument(),
            new Dictionary<string, ProductLocaleDocument>(
                StringComparer.OrdinalIgnoreCase),
            "platform-announcements",
            AppContext.BaseDirectory,
            null,
            string.Empty,
            null);
    }

    /// <summary>
    /// When both the source id and item id are present, the key is "sourceId:id", so the same item
    /// id from two different sources stays separate. Otherwise the key joins the source, title and
    /// body, so items with the same text from the same source merge.
    /// </summary>
    private static string CreateStableKey(PlatformAnnouncementDisplayItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.SourceId)
            && !string.IsNullOrWhiteSpace(item.Id))
        {
            return item.SourceId.Trim() + ":" + item.Id.Trim();
        }

        return string.Join(
            "\n",
            item.SourceId?.Trim() ?? string.Empty,
            item.Title?.Trim() ?? string.Empty,
            item.Body?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Describes one place to load from: a source id and label for display, the product context,
    /// and whether global announcements are included.
    /// </summary>
    private sealed class PlatformAnnouncementSource
    {
        public PlatformAnnouncementSource(
            string sourceId,
            string sourceName,
            ProductDefinition product,
            bool includeGlobalAnnouncements)
        {
            // Null ids and names become empty strings, so the later Trim and key-building calls
            // see non-null values.
            SourceId = sourceId ?? string.Empty;
            SourceName = sourceName ?? string.Empty;
            Product = product;
            IncludeGlobalAnnouncements = includeGlobalAnnouncements;
        }

        public string SourceId { get; }

        public string SourceName { get; }

        public ProductDefinition Product { get; }

        public bool IncludeGlobalAnnouncements { get; }
    }

    /// <summary>
    /// A per-source outcome. A failed result carries an empty list, but LoadAsync filters on
    /// Success anyway.
    /// </summary>
    private sealed class PlatformAnnouncementSourceResult
    {
        private PlatformAnnouncementSourceResult(
            bool success,
            IReadOnlyList<PlatformAnnouncementDisplayItem> items)
        {
            Success = success;
            Items = items ?? Array.Empty<PlatformAnnouncementDisplayItem>();
        }

        public bool Success { get; }

        public IReadOnlyList<PlatformAnnouncementDisplayItem> Items { get; }

        public static PlatformAnnouncementSourceResult Loaded(
            IReadOnlyList<PlatformAnnouncementDisplayItem> items)
        {
            return new PlatformAnnouncementSourceResult(true, items);
        }

        public static PlatformAnnouncementSourceResult Failed()
        {
            return new PlatformAnnouncementSourceResult(
                false,
                Array.Empty<PlatformAnnouncementDisplayItem>());
        }
    }
}

/// <summary>
/// The outcome given to callers. Success is false only when every source failed, and Message holds
/// the user-facing status text in both cases.
/// </summary>
internal sealed class PlatformAnnouncementLoadResult
{
    private PlatformAnnouncementLoadResult(
        bool success,
        string message,
        IReadOnlyList<PlatformAnnouncementDisplayItem> items)
    {
        Success = success;
        Message = message ?? string.Empty;
        Items = items ?? Array.Empty<PlatformAnnouncementDisplayItem>();
    }

    public bool Success { get; }

    public string Message { get; }

    public IReadOnlyList<PlatformAnnouncementDisplayItem> Items { get; }

    public static PlatformAnnouncementLoadResult Loaded(
        IReadOnlyList<PlatformAnnouncementDisplayItem> items,
        string message)
    {
        return new PlatformAnnouncementLoadResult(true, message, items);
    }

    public static PlatformAnnouncementLoadResult Failed(string message)
    {
        return new PlatformAnnouncementLoadResult(
            false,
            message,
            Array.Empty<PlatformAnnouncementDisplayItem>());
    }
}

/// <summary>
/// One row ready for display. Its values are set only through Create, so the text fields are never
/// null.
/// </summary>
internal sealed class PlatformAnnouncementDisplayItem
{
    public string Id { get; private set; } = string.Empty;

    public string SourceId { get; private set; } = string.Empty;

    public string SourceName { get; private set; } = string.Empty;

    public string Title { get; private set; } = string.Empty;

    public string Body { get; private set; } = string.Empty;

    public string LevelText { get; private set; } = string.Empty;

    public string PublishedText { get; private set; } = string.Empty;

    public string MetaText { get; private set; } = string.Empty;

    public DateTimeOffset? PublishedAtUtc { get; private set; }

    public bool IsPinned { get; private set; }

    public IReadOnlyList<DesktopAnnouncementLink> Links { get; private set; }
        = Array.Empty<DesktopAnnouncementLink>();

    /// <summary>
    /// A null source still produces a row with the default title, an empty id and no date. Such a
    /// row is keyed by its source and text only.
    /// </summary>
    public static PlatformAnnouncementDisplayItem Create(
        string sourceId,
        string sourceName,
        DesktopAnnouncementItem? source,
        bool forcePinned)
    {
        // The start time serves as the publish date, and both text forms show it in local time.
        var publishedAtUtc = source?.StartsAtUtc;

        var publishedText = publishedAtUtc.HasValue
            ? publishedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : string.Empty;

        var item = new PlatformAnnouncementDisplayItem
        {
            Id = source?.Id ?? string.Empty,
            SourceId = sourceId ?? string.Empty,
            SourceName = sourceName ?? string.Empty,
            Title = source?.Title ?? "公告",
            Body = source?.Body ?? string.Empty,
            LevelText = ResolveLevelText(source?.Level),
            PublishedAtUtc = publishedAtUtc,
            PublishedText = publishedText,
            MetaText = publishedAtUtc.HasValue
                ? (sourceName ?? string.Empty) + "  ·  "
                    + publishedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : sourceName ?? string.Empty,
            IsPinned = forcePinned || (source?.IsPinned == true),
            Links = source?.Links
                ?? Array.Empty<DesktopAnnouncementLink>()
        };

        return item;
    }

    /// <summary>
    /// The level is trimmed and compared case-insensitively. The values warning, warn, error and
    /// critical share the importance label, success gets the update label, and anything else,
    /// including null, gets the default label.
    /// </summary>
    private static string ResolveLevelText(string? level)
    {
        return (level ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "warning" => "重要",
            "warn" => "重要",
            "error" => "重要",
            "critical" => "重要",
            "success" => "更新",
            _ => "公告"
        };
    }
}
