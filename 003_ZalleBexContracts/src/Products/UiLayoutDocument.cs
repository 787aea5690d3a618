/*
 * The page layouts a product renders: each page has a root component, and each component names
 * its type, what it binds (feature, input, feature group, dynamic catalog) and how it looks. JSON
 * keys the model does not name are kept in AdditionalData, which the renderer reads for
 * component-specific settings.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalleBex.Contracts.Products;

public sealed class UiLayoutDocument
{
    public List<UiPageLayoutDefinition> Pages { get; set; } = new List<UiPageLayoutDefinition>();
}

public sealed class UiPageLayoutDefinition
{
    public string PageId { get; set; } = string.Empty;

    public UiComponentDefinition? Root { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

public sealed class UiComponentDefinition
{
    public string Type { get; set; } = string.Empty;

    public string Id { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public string Placeholder { get; set; } = string.Empty;

    public string FeatureId { get; set; } = string.Empty;

    public string InputId { get; set; } = string.Empty;

    public string FeatureGroupId { get; set; } = string.Empty;

    public string DynamicCatalogId { get; set; } = string.Empty;

    public string ComponentCatalogId { get; set; } = string.Empty;

    public string ComponentCatalogVersion { get; set; } = string.Empty;

    public string ComponentSource { get; set; } = string.Empty;

    public string ToggleBehavior { get; set; } = string.Empty;

    public string Chrome { get; set; } = string.Empty;

    public int? Width { get; set; }

    public double? Flex { get; set; }

    public double? Min { get; set; }

    public double? Max { get; set; }

    public double? Value { get; set; }

    public string ValueText { get; set; } = string.Empty;

    public List<UiComponentOptionDefinition> Options { get; set; } = new List<UiComponentOptionDefinition>();

    public List<UiComponentDefinition> Children { get; set; } = new List<UiComponentDefinition>();

    public UiComponentCatalogData CatalogData { get; set; } = new UiComponentCatalogData();

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();

    public static UiComponentDefinition Create(string type)
    {
        return new UiComponentDefinition { Type = type ?? string.Empty };
    }
}

/// <summary>
/// Rows and answers a catalog component carries inline.
/// </summary>
public sealed class UiComponentCatalogData
{
    public List<JsonElement> Rows { get; set; } = new List<JsonElement>();

    public List<JsonElement> Answers { get; set; } = new List<JsonElement>();
}

public sealed class UiComponentOptionDefinition
{
    public string Id { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string CategoryKey { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public int? DefaultLevel { get; set; }

    public List<UiComponentOptionLevelDefinition> LevelOptions { get; set; } = new List<UiComponentOptionLevelDefinition>();
}

public sealed class UiComponentOptionLevelDefinition
{
    public int Value { get; set; }

    public string Label { get; set; } = string.Empty;
}
