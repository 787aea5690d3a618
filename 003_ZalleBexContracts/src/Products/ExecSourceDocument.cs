/*
 * The execution half of a product's source: feature actions with their input bindings, dynamic
 * catalogs with their editor rows and fields, the item catalog file and the free-form runtime
 * metadata. It is what ExecPackHostRouteProjector projects when a product has no exec.pack, and
 * what the Shell binds its components to. Unknown JSON keys land in AdditionalData, where the
 * projector reads the route settings of dynamic catalogs.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalleBex.Contracts.Products;

public sealed class ExecSourceDocument
{
    public List<FeatureActionDefinition> FeatureActions { get; set; } = new List<FeatureActionDefinition>();

    public List<DynamicCatalogDefinition> DynamicCatalogs { get; set; } = new List<DynamicCatalogDefinition>();

    public string ItemCatalogFile { get; set; } = string.Empty;

    public ExecSourceRuntimeMetadata SourceRuntimeMetadata { get; set; } = new ExecSourceRuntimeMetadata();
}

/// <summary>
/// Runtime metadata as raw JSON values; each consumer reads its own keys (for example xOptionLists).
/// </summary>
public sealed class ExecSourceRuntimeMetadata
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

public sealed class FeatureActionDefinition
{
    public string ActionId { get; set; } = string.Empty;

    public string FeatureId { get; set; } = string.Empty;

    public string TriggerMode { get; set; } = string.Empty;

    public string SideEffectLevel { get; set; } = string.Empty;

    public bool RequiresAttach { get; set; }

    public string LicenseGate { get; set; } = string.Empty;

    public List<FeatureInputBindingDefinition> InputBindings { get; set; } = new List<FeatureInputBindingDefinition>();
}

public sealed class FeatureInputBindingDefinition
{
    public string ProductInputId { get; set; } = string.Empty;

    public string SourceInputId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public object? DefaultValue { get; set; }

    public object? Min { get; set; }

    public object? Max { get; set; }

    public bool Hidden { get; set; }

    /// <summary>
    /// Null counts as true: the input is passed to execution unless the source says otherwise.
    /// </summary>
    public bool? ExecutionInput { get; set; }

    public string OptionListId { get; set; } = string.Empty;

    public List<FeatureInputOptionDefinition> Options { get; set; } = new List<FeatureInputOptionDefinition>();

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

public sealed class FeatureInputOptionDefinition
{
    public object? Value { get; set; }

    public string Label { get; set; } = string.Empty;
}

public sealed class DynamicCatalogDefinition
{
    public string Id { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string EntityLabel { get; set; } = string.Empty;

    public string EmptyMessage { get; set; } = string.Empty;

    public string LoadActionLabel { get; set; } = string.Empty;

    public string ReloadActionLabel { get; set; } = string.Empty;

    public JsonElement? Runtime { get; set; }

    public JsonElement? Editor { get; set; }

    public List<DynamicCatalogEditorRowDefinition> EditorRows { get; set; } = new List<DynamicCatalogEditorRowDefinition>();

    public List<JsonElement> PreviewRecords { get; set; } = new List<JsonElement>();

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

public sealed class DynamicCatalogEditorRowDefinition
{
    public string Key { get; set; } = string.Empty;

    public string FeatureId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string ActionLabel { get; set; } = string.Empty;

    public string Layout { get; set; } = string.Empty;

    public List<DynamicCatalogEditorFieldDefinition> Fields { get; set; } = new List<DynamicCatalogEditorFieldDefinition>();

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

public sealed class DynamicCatalogEditorFieldDefinition
{
    public string InputId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public object? DefaultValue { get; set; }

    public object? Min { get; set; }

    public object? Max { get; set; }

    public List<FeatureInputOptionDefinition> Options { get; set; } = new List<FeatureInputOptionDefinition>();
}
