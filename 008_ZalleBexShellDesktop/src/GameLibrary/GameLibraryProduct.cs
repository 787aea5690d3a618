/*
 * Builds one bindable library entry, either from a catalog record or from a locally installed
 * product definition. Both factories trim every text and fill empty strings or empty arrays
 * wherever the source has nothing, and both share ResolveProductGroup for the special/normal
 * split. FromCatalog also keeps only enabled HTTPS links and videos, splits downloads into direct
 * and external lists, and keeps platform offers only when the whole normalized set passes
 * validation. After construction only CoverImagePath and IsFavorite change; their setters notify
 * for themselves and for the values derived from them, while every other text is computed on each
 * read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ZalleBex.Contracts.Platform;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.GameLibrary;

internal sealed class GameLibraryProduct : INotifyPropertyChanged
{
    /// <summary>
    /// The private setters are used only by the object initializers in the two factories, so these
    /// values are fixed once an entry is built and never raise change events.
    /// </summary>
    public string ProductId { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public string Summary { get; private set; } = string.Empty;
    public string LatestVersion { get; private set; } = string.Empty;
    public string AccessMode { get; private set; } = string.Empty;
    public string AccessLabel { get; private set; } = string.Empty;
    public string ProductGroup { get; private set; } = string.Empty;
    public string ContentRating { get; private set; } = string.Empty;
    public string Status { get; private set; } = string.Empty;
    public string SupportStatus { get; private set; } = string.Empty;
    public string CompatibleGameVersion { get; private set; } = string.Empty;
    public string ReleaseNotes { get; private set; } = string.Empty;
    public string CoverImageUrl { get; private set; } = string.Empty;
    public string WebsiteDetailUrl { get; private set; } = string.Empty;
    /// <summary>
    /// Non-null empty defaults let the Has* checks and SearchText use Count and Concat without null
    /// checks, including for local products that never set some of these lists.
    /// </summary>
    public IReadOnlyList<string> FeatureTags { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> SearchAliases { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<PublicCatalogLink> DownloadLinks { get; private set; } = Array.Empty<PublicCatalogLink>();
    public IReadOnlyList<PublicCatalogLink> DirectDownloadLinks { get; private set; } = Array.Empty<PublicCatalogLink>();
    public IReadOnlyList<PublicCatalogLink> ExternalDownloadLinks { get; private set; } = Array.Empty<PublicCatalogLink>();
    public IReadOnlyList<PublicCatalogLink> PurchaseLinks { get; private set; } = Array.Empty<PublicCatalogLink>();
    public IReadOnlyList<PlatformProductOfferDescriptor> PlatformOffers { get; private set; } = Array.Empty<PlatformProductOfferDescriptor>();
    public IReadOnlyList<PublicCatalogVideo> VideoGuides { get; private set; } = Array.Empty<PublicCatalogVideo>();
    public DateTimeOffset? ContentUpdatedAtUtc { get; private set; }
    public DateTimeOffset? ReleaseDateUtc { get; private set; }
    /// <summary>
    /// The release date wins over the content update date. MinValue marks an entry with no date, so
    /// undated entries sort before any real date.
    /// </summary>
    public DateTimeOffset LastUpdatedSortValue => ReleaseDateUtc ?? ContentUpdatedAtUtc ?? DateTimeOffset.MinValue;
    /// <summary>
    /// For example, LatestVersion "1.2" gives "v1.2", while an empty or whitespace version gives
    /// the fixed fallback label.
    /// </summary>
    public string VersionText => string.IsNullOrWhiteSpace(LatestVersion) ? "版本待补充" : $"v{LatestVersion}";
    /// <summary>
    /// Takes only the first UTF-16 character and uppercases it invariantly, so "alpha" gives "A".
    /// The factories trim DisplayName, so a non-blank name never starts with whitespace.
    /// </summary>
    public string DisplayInitial =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? "游"
            : DisplayName.Substring(0, 1).ToUpperInvariant();
    /// <summary>
    /// Matches AccessMode exactly and case-sensitively, unlike IsFree, so "Free" falls through to
    /// the activation-code label. Unlike AccessLabel, this ignores any catalog license label.
    /// </summary>
    public string CardAccessLabel => AccessMode switch
    {
        "free" => "免费",
        "external-membership" => "会员",
        _ => "需激活码"
    };
    /// <summary>
    /// The three date texts share the MinValue check and format the stored UTC value in the local
    /// time zone, so the shown day can differ from the UTC day near midnight.
    /// </summary>
    public string CardLastUpdatedText =>
        LastUpdatedSortValue == DateTimeOffset.MinValue
            ? "日期待补充"
            : $"{LastUpdatedSortValue.ToLocalTime():yyyy-MM-dd}";
    public string LastUpdatedText => LastUpdatedSortValue == DateTimeOffset.MinValue
        ? "更新日期待补充"
        : $"更新 {LastUpdatedSortValue.ToLocalTime():yyyy-MM-dd}";
    public string LastUpdatedDateText => LastUpdatedSortValue == DateTimeOffset.MinValue
        ? "待补充"
        : $"{LastUpdatedSortValue.ToLocalTime():yyyy-MM-dd}";
    private string coverImagePath = string.Empty;
    public string CoverImagePath
    {
        get => coverImagePath;
        set
        {
            // The comparison ignores case, so a path that differs only in letter case is neither
            // stored nor announced. Null compares unequal to an empty path, so setting null on an
            // empty path still raises both events.
            if (string.Equals(coverImagePath, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            coverImagePath = value ?? string.Empty;
            OnPropertyChanged();
            // HasCover is computed from the path, so bindings to it only refresh if it is
            // announced here as well.
            OnPropertyChanged(nameof(HasCover));
        }
    }
    public bool HasCover => !string.IsNullOrWhiteSpace(CoverImagePath);
    private bool isFavorite;
    public bool IsFavorite
    {
        get => isFavorite;
        set
        {
            if (isFavorite == value)
            {
                return;
            }

            isFavorite = value;
            OnPropertyChanged();
            // The tooltip text depends on IsFavorite and needs its own notification to update.
            OnPropertyChanged(nameof(FavoriteToolTip));
        }
    }
    public string FavoriteToolTip => IsFavorite ? "取消收藏" : "加入收藏";
    /// <summary>
    /// Local products never set ContentRating, so IsMature is always false for them.
    /// </summary>
    public bool IsMature => string.Equals(ContentRating, "mature", StringComparison.OrdinalIgnoreCase);
    public bool IsFree => string.Equals(AccessMode, "free", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// ResolveProductGroup only ever returns "special" or "normal", so IsNormal is exactly the
    /// other case.
    /// </summary>
    public bool IsSpecial => string.Equals(ProductGroup, "special", StringComparison.OrdinalIgnoreCase);
    public bool IsNormal => !IsSpecial;
    public bool HasDownloadLinks => DownloadLinks.Count > 0;
    public bool HasDirectDownloadLinks => DirectDownloadLinks.Count > 0;
    public bool HasExternalDownloadLinks => ExternalDownloadLinks.Count > 0;
    public bool HasPlatformOffers => PlatformOffers.Count > 0;
    /// <summary>
    /// Joins the name, the id and the aliases with spaces, skipping blank ones, then lowercases the
    /// result. For example, "Alpha", "a1" and alias "AL" give "alpha a1 al".
    /// </summary>
    public string SearchText => string.Join(
        " ",
        new[] { DisplayName, ProductId }
            .Concat(SearchAliases ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))).ToLowerInvariant();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The source is dereferenced directly, so a null record throws instead of producing an empty
    /// entry.
    /// </summary>
    public static GameLibraryProduct FromCatalog(PublicCatalogProduct source)
    {
        // The links are filtered and ordered once, so the direct and external lists below are
        // subsets in the same order.
        var links = ValidLinks(source.DownloadLinks);
        // The same mapping as CardAccessLabel, applied to the untrimmed mode, and used only when
        // the catalog gives no LicenseLabel.
        var accessLabel = source.AccessMode switch
        {
            "free" => "免费",
            "external-membership" => "会员",
            _ => "需激活码"
        };
        // Feature tags keep at most the first 8 non-blank values. Video guides keep enabled HTTPS
        // entries with the primary one first. Dates that cannot be parsed become null and leave
        // the entry undated.
        return new GameLibraryProduct
        {
            ProductId = source.ProductId?.Trim() ?? string.Empty,
            DisplayName = source.DisplayName?.Trim() ?? string.Empty,
            Summary = source.Summary?.Trim() ?? string.Empty,
            LatestVersion = source.LatestVersion?.Trim() ?? string.Empty,
            AccessMode = source.AccessMode?.Trim() ?? string.Empty,
            AccessLabel = string.IsNullOrWhiteSpace(source.LicenseLabel)
                ? accessLabel
                : source.LicenseLabel.Trim(),
            ProductGroup = ResolveProductGroup(
                source.ProductId,
                source.Group,
                source.ContentRating),
            ContentRating = source.ContentRating?.Trim() ?? string.Empty,
            Status = source.Status?.Trim() ?? string.Empty,
            SupportStatus = source.SupportStatus?.Trim() ?? string.Empty,
            CompatibleGameVersion = source.CompatibleGameVersion?.Trim() ?? string.Empty,
            ReleaseNotes = source.ReleaseNotes?.Trim() ?? string.Empty,
            PlatformOffers = ValidPlatformOffers(
                source.PlatformOffers,
                source.ProductId),
            CoverImageUrl = source.CoverImageUrl?.Trim() ?? string.Empty,
            WebsiteDetailUrl = source.WebsiteDetailUrl?.Trim() ?? string.Empty,
            FeatureTags = source.FeatureTags?.Where(value => !string.IsNullOrWhiteSpace(value)).Take(8).ToArray()
                          ?? Array.Empty<string>(),
            SearchAliases = source.SearchAliases?
                                .Where(value => !string.IsNullOrWhiteSpace(value))
                                .ToArray()
                            ?? Array.Empty<string>(),
            DownloadLinks = links,
            DirectDownloadLinks = links.Where(link => link.IsDirectDownload).ToArray(),
            ExternalDownloadLinks = links.Where(link => !link.IsDirectDownload).ToArray(),
            PurchaseLinks = ValidLinks(source.PurchaseLinks),
            VideoGuides = source.VideoGuides?
                               .Where(video => video.Enabled && IsHttpsUrl(video.Url))
                               .OrderByDescending(video => video.Primary)
                               .ToArray()
                           ?? Array.Empty<PublicCatalogVideo>(),
            ContentUpdatedAtUtc = ParseDate(source.ContentUpdatedAt),
            ReleaseDateUtc = ParseDate(source.ReleasePublishedAt)
        };
    }

    /// <summary>
    /// A null source or a missing manifest falls back to an empty manifest, so the result is an
    /// entry with empty fields rather than an exception.
    /// </summary>
    public static GameLibraryProduct FromLocalProduct(ProductDefinition source)
    {
        var manifest = source?.Manifest ?? new ProductManifest();
        var accessMode = manifest.License?.Mode ?? string.Empty;
        // "auto" resolves through the default gate: no gate gives "free", any gate gives
        // "activation-code". Other modes pass through unchanged.
        if (string.Equals(accessMode, "auto", StringComparison.OrdinalIgnoreCase))
        {
            accessMode = string.IsNullOrWhiteSpace(manifest.License?.DefaultGate)
                ? "free"
                : "activation-code";
        }

        // The update channel's version is preferred over the manifest version; if both are blank,
        // LatestVersion ends up empty.
        var version = string.IsNullOrWhiteSpace(manifest.Updates?.LatestVersion)
            ? manifest.Version
            : manifest.Updates.LatestVersion;
        // Status and support status are fixed values here. The group comes from the product id
        // alone, because local data carries no group or rating; cover, website and dates keep
        // their defaults.
        return new GameLibraryProduct
        {
            ProductId = manifest.ProductId?.Trim() ?? string.Empty,
            DisplayName = manifest.DisplayName?.Trim() ?? string.Empty,
            Summary = string.IsNullOrWhiteSpace(manifest.TargetProcess)
                ? "产品内容已在本地就绪"
                : $"适用于 {manifest.TargetProcess}",
            LatestVersion = version?.Trim() ?? string.Empty,
            AccessMode = accessMode,
            AccessLabel = string.Equals(accessMode, "free", StringComparison.OrdinalIgnoreCase)
                ? "免费"
                : "需激活码",
            ProductGroup = ResolveProductGroup(
                manifest.ProductId,
                string.Empty,
                string.Empty),
            Status = "active",
            SupportStatus = "available",
            ReleaseNotes = manifest.Updates?.ReleaseNotes ?? string.Empty,
            PlatformOffers = Array.Empty<PlatformProductOfferDescriptor>(),
            FeatureTags = Array.Empty<string>(),
            SearchAliases = Array.Empty<string>(),
            DownloadLinks = Array.Empty<PublicCatalogLink>(),
            DirectDownloadLinks = Array.Empty<PublicCatalogLink>(),
            ExternalDownloadLinks = Array.Empty<PublicCatalogLink>(),
            PurchaseLinks = Array.Empty<PublicCatalogLink>(),
            VideoGuides = Array.Empty<PublicCatalogVideo>()
        };
    }

    /// <summary>
    /// Keeps enabled links whose Url is absolute HTTPS, and returns an empty array for null input.
    /// Direct downloads come first, then primary links within each kind; the ordering is stable, so
    /// catalog order decides ties.
    /// </summary>
    private static IReadOnlyList<PublicCatalogLink> ValidLinks(IEnumerable<PublicCatalogLink>? links)
    {
        return (links ?? Array.Empty<PublicCatalogLink>())
            .Where(link => link.Enabled && IsHttpsUrl(link.Url))
            .OrderByDescending(link => link.IsDirectDownload)
            .ThenByDescending(link => link.Primary)
            .ToArray();
    }

    private static IReadOnlyList<PlatformProductOfferDescriptor> ValidPlatformOffers(
        IEnumerable<PlatformProductOfferDescriptor>? offers,
        string? productId)
    {
        var normalizedProductId = (productId ?? string.Empty).Trim();
        // Drops null and disabled offers, then copies each kept offer into a new descriptor. The
        // copy has trimmed fields, a lowercased channel and access mode, and Enabled forced to
        // true.
        var normalized = (offers ?? Array.Empty<PlatformProductOfferDescriptor>())
            .Where(offer => offer is not null && offer.Enabled)
            .Select(offer => new PlatformProductOfferDescriptor
            {
                OfferId = offer.OfferId?.Trim() ?? string.Empty,
                VariantId = offer.VariantId?.Trim() ?? string.Empty,
                MarketId = offer.MarketId?.Trim() ?? string.Empty,
                Channel = offer.Channel?.Trim().ToLowerInvariant() ?? string.Empty,
                AccessMode = offer.AccessMode?.Trim().ToLowerInvariant() ?? string.Empty,
                EntitlementVersion = offer.EntitlementVersion?.Trim() ?? string.Empty,
                ReleaseManifestUrl = offer.ReleaseManifestUrl?.Trim() ?? string.Empty,
                Preferred = offer.Preferred,
                Enabled = true
            })
            .ToList();

        // A blank product id or no remaining offers returns an empty list before validation runs.
        if (string.IsNullOrWhiteSpace(normalizedProductId) || normalized.Count == 0)
        {
            return Array.Empty<PlatformProductOfferDescriptor>();
        }

        // Validation is all-or-nothing: if the document is not valid, every offer is dropped and
        // HasPlatformOffers becomes false.
        var validation = PlatformDistributionValidator.Validate(
            new PlatformProductOffersDocument
            {
                ProductId = normalizedProductId,
                Offers = normalized
            });
        return validation.IsValid
            ? normalized
            : Array.Empty<PlatformProductOfferDescriptor>();
    }

    private static bool IsHttpsUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Precedence runs from mature rating, to explicit group, to a fixed pair of product ids, with
    /// "normal" as the default. For example, group "Regular" with rating "mature" gives "special".
    /// </summary>
    private static string ResolveProductGroup(
        string? productId,
        string? group,
        string? contentRating)
    {
        if (string.Equals(
                contentRating?.Trim(),
                "mature",
                StringComparison.OrdinalIgnoreCase))
        {
            return "special";
        }

        var normalizedGroup = group?.Trim().ToLowerInvariant() ?? string.Empty;
        // "adult" is treated as "special" and "regular" as "normal"; any other group value falls
        // through to the id check.
        if (normalizedGroup is "special" or "adult")
        {
            return "special";
        }

        if (normalizedGroup is "normal" or "regular")
        {
            return "normal";
        }

        // The id comparison ignores case and surrounding whitespace, and only decides the group
        // when neither the rating nor the group did.
        var normalizedProductId = productId?.Trim() ?? string.Empty;
        return string.Equals(
                   normalizedProductId,
                   "workspace_fantasy",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   normalizedProductId,
                   "happy_island_fantasy",
                   StringComparison.OrdinalIgnoreCase)
            ? "special"
            : "normal";
    }

    /// <summary>
    /// Uses DateTimeOffset.TryParse with the current culture, so a text without an offset is read
    /// as local time. Null or unparseable input gives null, and parsed values are stored as UTC.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
    {
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// CallerMemberName supplies the calling setter's name, so a setter notifies for itself without
    /// passing an argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
