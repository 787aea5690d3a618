/*
 * Holds one catalog entry as an immutable object, turning null strings into empty strings so
 * readers need no null checks. A new HostArgumentMap is always built, from the given map when one
 * is passed, so InputValues is never null. The optional Quality, Level and Order stay null unless
 * given.
 */
using System.Collections.Generic;
using System.Text.Json;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Catalog;

internal sealed class ProductCatalogEntry
{
    public ProductCatalogEntry(
        string key,
        string name,
        string category,
        string featureId,
        string description,
        HostArgumentMap inputValues,
        string quantityMode,
        string quantityInputId,
        int? quality = null,
        int? level = null,
        int? order = null)
    {
        Key = key ?? string.Empty;
        Name = name ?? string.Empty;
        Category = category ?? string.Empty;
        FeatureId = featureId ?? string.Empty;
        Description = description ?? string.Empty;
        // The cast to object makes the null test a plain reference comparison, so an equality
        // operator that HostArgumentMap might define is not used.
        InputValues = (object)inputValues == null
            ? new HostArgumentMap()
            : new HostArgumentMap((IDictionary<string, object>)inputValues);
        QuantityMode = quantityMode ?? string.Empty;
        QuantityInputId = quantityInputId ?? string.Empty;
        Quality = quality;
        Level = level;
        Order = order;
    }

    public string Key { get; }

    public string Name { get; }

    public string Category { get; }

    public string FeatureId { get; }

    public string Description { get; }

    public HostArgumentMap InputValues { get; }

    public string QuantityMode { get; }

    public string QuantityInputId { get; }

    public int? Quality { get; }

    public int? Level { get; }

    public int? Order { get; }
}
