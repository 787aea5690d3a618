/*
 * The product manifest: identity (product, variant, market, locale, version), the target process,
 * the licence service and licence mode, and the announcement, activation-guide and update sections
 * that the Shell shows before it contacts any service. Collections start empty and strings empty,
 * so a manifest that leaves a section out reads as empty values.
 */
using System.Collections.Generic;

namespace ZalleBex.Contracts.Products;

public sealed class ProductManifest
{
    public string ProductId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string VariantId { get; set; } = string.Empty;

    public string MarketId { get; set; } = string.Empty;

    public string DefaultLocale { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Blank when the product names no build version; ProductVersionResolver then returns empty.
    /// </summary>
    public string BuildVersion { get; set; } = string.Empty;

    public string TargetProcess { get; set; } = string.Empty;

    public string LicenseServiceUrl { get; set; } = string.Empty;

    public ProductLicenseConfiguration? License { get; set; }

    public ProductAnnouncementConfiguration? Announcements { get; set; }

    public ProductAnnouncementConfiguration? ActivationGuide { get; set; }

    public ProductUpdateConfiguration? Updates { get; set; }
}

/// <summary>
/// Mode is free, auto or activation-code; DefaultGate is the gate of features that name none, and
/// FreeFeatureIds lists features usable without a licence.
/// </summary>
public sealed class ProductLicenseConfiguration
{
    public string Mode { get; set; } = string.Empty;

    public string DefaultGate { get; set; } = string.Empty;

    public List<string> FreeFeatureIds { get; set; } = new List<string>();
}

public sealed class ProductAnnouncementConfiguration
{
    public string ManifestUrl { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;

    public ProductAnnouncementItem? Pinned { get; set; }

    public List<ProductAnnouncementItem> Items { get; set; } = new List<ProductAnnouncementItem>();
}

public sealed class ProductAnnouncementItem
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public string Level { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string StartsAtUtc { get; set; } = string.Empty;

    public string EndsAtUtc { get; set; } = string.Empty;

    public bool IsPinned { get; set; }

    public List<ProductAnnouncementLink> Links { get; set; } = new List<ProductAnnouncementLink>();
}

public sealed class ProductAnnouncementLink
{
    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;
}

public sealed class ProductUpdateConfiguration
{
    public string ManifestUrl { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;

    public string LatestVersion { get; set; } = string.Empty;

    public string LatestBuildVersion { get; set; } = string.Empty;

    public string ReleaseNotes { get; set; } = string.Empty;

    public string MinSupportedVersion { get; set; } = string.Empty;

    public bool ForceUpdate { get; set; }

    public bool RecommendedUpdate { get; set; }

    public List<ProductUpdateDownloadLink> DownloadLinks { get; set; } = new List<ProductUpdateDownloadLink>();

    public List<ProductUpdateHistoryItem> History { get; set; } = new List<ProductUpdateHistoryItem>();
}

public sealed class ProductUpdateDownloadLink
{
    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long? SizeBytes { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    public bool Primary { get; set; }

    /// <summary>
    /// Null counts as enabled.
    /// </summary>
    public bool? Enabled { get; set; }

    public string ExtractionCode { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

public sealed class ProductUpdateHistoryItem
{
    public string Version { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string PublishedAtUtc { get; set; } = string.Empty;

    public string UpdatedAtUtc { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// Null counts as enabled.
    /// </summary>
    public bool? Enabled { get; set; }

    public List<ProductUpdateHistorySection> Sections { get; set; } = new List<ProductUpdateHistorySection>();
}

public sealed class ProductUpdateHistorySection
{
    public string Type { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public List<string> Items { get; set; } = new List<string>();
}
