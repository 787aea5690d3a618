/*
 * What a product shows: the surface (its features, feature groups and the features hidden from
 * lists), the page layout (navigation tabs and pages with the catalogs they bind) and the locale
 * string tables. Every list starts empty, so a product that leaves a part out still reads as empty.
 */
using System.Collections.Generic;

namespace ZalleBex.Contracts.Products;

public sealed class ProductSurface
{
    public string DisplayName { get; set; } = string.Empty;

    public List<SurfaceFeatureDefinition> Features { get; set; } = new List<SurfaceFeatureDefinition>();

    public List<SurfaceGroupDefinition> Groups { get; set; } = new List<SurfaceGroupDefinition>();

    public List<string> HiddenFeatures { get; set; } = new List<string>();
}

public sealed class SurfaceFeatureDefinition
{
    public string FeatureId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string GroupId { get; set; } = string.Empty;

    /// <summary>
    /// The group's display label, used when GroupId names no declared group.
    /// </summary>
    public string Group { get; set; } = string.Empty;

    public bool HiddenInAll { get; set; }
}

public sealed class SurfaceGroupDefinition
{
    public string GroupId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;
}

public sealed class ProductLayout
{
    public string DefaultPageId { get; set; } = string.Empty;

    public List<ProductTabDefinition> Tabs { get; set; } = new List<ProductTabDefinition>();

    public List<ProductPageDefinition> Pages { get; set; } = new List<ProductPageDefinition>();
}

public sealed class ProductTabDefinition
{
    public string PageId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;
}

public sealed class ProductPageDefinition
{
    public string PageId { get; set; } = string.Empty;

    /// <summary>
    /// workspace and editor pages load their dynamic catalog workspace on open.
    /// </summary>
    public string Kind { get; set; } = string.Empty;

    public string FeatureGroupId { get; set; } = string.Empty;

    public string DynamicCatalogId { get; set; } = string.Empty;

    public string CatalogId { get; set; } = string.Empty;

    public string CatalogFile { get; set; } = string.Empty;

    /// <summary>
    /// "reference" puts the page's catalog in reference mode.
    /// </summary>
    public string CatalogMode { get; set; } = string.Empty;
}

/// <summary>
/// One locale's string table, keyed by ProductDefinition under Locale.
/// </summary>
public sealed class ProductLocaleDocument
{
    public string Locale { get; set; } = string.Empty;

    public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
}
