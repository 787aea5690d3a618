/*
 * The public catalog document as the catalog service publishes it (camelCase JSON):
 * {schemaVersion, generatedAtUtc, products:[...]}. Values are taken as written; GameLibraryProduct
 * trims, filters and validates them when it projects a record.
 */
using System;
using System.Collections.Generic;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.Shell.Desktop.GameLibrary;

internal sealed class PublicCatalogDocument
{
    public string SchemaVersion { get; set; } = string.Empty;
    public DateTime? GeneratedAtUtc { get; set; }
    public List<PublicCatalogProduct> Products { get; set; } = new List<PublicCatalogProduct>();
}

internal sealed class PublicCatalogProduct
{
    public string ProductId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string CompatibleGameVersion { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    public string CoverImageUrl { get; set; } = string.Empty;
    public string WebsiteDetailUrl { get; set; } = string.Empty;
    /// <summary>
    /// free, freemium, activation-code or external-membership.
    /// </summary>
    public string AccessMode { get; set; } = string.Empty;
    public string LicenseLabel { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string ContentRating { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string SupportStatus { get; set; } = string.Empty;
    public List<PlatformProductOfferDescriptor> PlatformOffers { get; set; } = new List<PlatformProductOfferDescriptor>();
    public List<string> FeatureTags { get; set; } = new List<string>();
    public List<string> SearchAliases { get; set; } = new List<string>();
    public List<PublicCatalogLink> DownloadLinks { get; set; } = new List<PublicCatalogLink>();
    public List<PublicCatalogLink> PurchaseLinks { get; set; } = new List<PublicCatalogLink>();
    public List<PublicCatalogVideo> VideoGuides { get; set; } = new List<PublicCatalogVideo>();
    public string ContentUpdatedAt { get; set; } = string.Empty;
    public string ReleasePublishedAt { get; set; } = string.Empty;
}

internal sealed class PublicCatalogLink
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool IsDirectDownload { get; set; }
    public bool Primary { get; set; }
}

internal sealed class PublicCatalogVideo
{
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool Primary { get; set; }
}
