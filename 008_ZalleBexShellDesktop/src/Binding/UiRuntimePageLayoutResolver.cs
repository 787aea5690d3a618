/*
 * Finds a product page's layout by page ID, ignoring case, and returns a deep copy so callers can
 * change it without touching the product's stored layout. The copy is built recursively, with new
 * objects for components, options, option levels and children. JsonElement values in the
 * additional data are cloned, and null strings become empty along the way. The result is null when
 * no layout matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Binding;

/// <summary>运行时实时布局解析器。</summary>
internal sealed class UiRuntimePageLayoutResolver
{
    private readonly ProductDefinition? product;

    public UiRuntimePageLayoutResolver(ProductDefinition? product)
    {
        this.product = product;
    }

    public UiPageLayoutDefinition? Resolve(ProductPageDefinition? page)
    {
        // FirstOrDefault takes the first match in list order. A null product, layout or page list,
        // or no match, yields null; a null page matches only a layout whose PageId is also null.
        var layout = product?.UiLayout?.Pages?.FirstOrDefault(candidate =>
            string.Equals(candidate.PageId, page?.PageId, StringComparison.OrdinalIgnoreCase));
        return ClonePage(layout);
    }

    private static UiPageLayoutDefinition? ClonePage(UiPageLayoutDefinition? page)
    {
        if (page is null)
        {
            return null;
        }

        return new UiPageLayoutDefinition
        {
            PageId = page.PageId ?? string.Empty,
            Root = CloneComponent(page.Root),
            AdditionalData = page.AdditionalData is null
                ? new Dictionary<string, JsonElement>()
                : page.AdditionalData.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.Clone(),
                    StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// The same tree is rebuilt for every Resolve call. String fields are normalized to empty,
    /// while ToggleBehavior, Chrome, Width, Flex, Min, Max and Value are assigned as they stand
    /// without further copying.
    /// </summary>
    private static UiComponentDefinition? CloneComponent(UiComponentDefinition? component)
    {
        if (component is null)
        {
            return null;
        }

        // A null option inside the list still produces a new option with empty strings and no
        // levels, and a missing level value becomes 0.
        return new UiComponentDefinition
        {
            Type = component.Type ?? string.Empty,
            Id = component.Id ?? string.Empty,
            Label = component.Label ?? string.Empty,
            Text = component.Text ?? string.Empty,
            Placeholder = component.Placeholder ?? string.Empty,
            FeatureId = component.FeatureId ?? string.Empty,
            InputId = component.InputId ?? string.Empty,
            FeatureGroupId = component.FeatureGroupId ?? string.Empty,
            DynamicCatalogId = component.DynamicCatalogId ?? string.Empty,
            ComponentCatalogId = component.ComponentCatalogId ?? string.Empty,
            ComponentCatalogVersion = component.ComponentCatalogVersion ?? string.Empty,
            ComponentSource = component.ComponentSource ?? string.Empty,
            ToggleBehavior = component.ToggleBehavior,
            Chrome = component.Chrome,
            Width = component.Width,
            Flex = component.Flex,
            Min = component.Min,
            Max = component.Max,
            Value = component.Value,
            ValueText = component.ValueText ?? string.Empty,
            Options = (component.Options ?? new List<UiComponentOptionDefinition>())
                .Select(option => new UiComponentOptionDefinition
                {
                    Id = option?.Id ?? string.Empty,
                    Text = option?.Text ?? string.Empty,
                    Category = option?.Category ?? string.Empty,
                    CategoryKey = option?.CategoryKey ?? string.Empty,
                    Description = option?.Description ?? string.Empty,
                    Detail = option?.Detail ?? string.Empty,
                    DefaultLevel = option?.DefaultLevel,
                    LevelOptions = (option?.LevelOptions ?? new List<UiComponentOptionLevelDefinition>())
                        .Select(level => new UiComponentOptionLevelDefinition
                        {
                            Value = level?.Value ?? 0,
                            Label = level?.Label ?? string.Empty
                        })
                        .ToList()
                })
                .ToList(),
            Children = (component.Children ?? new List<UiComponentDefinition>())
                .Select(child => CloneComponent(child)!)
                .ToList(),
            AdditionalData = component.AdditionalData is null
                ? new Dictionary<string, JsonElement>()
                : component.AdditionalData.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.Clone(),
                    StringComparer.OrdinalIgnoreCase)
        };
    }
}
