/*
 * Records of a runtime-loaded catalog as the host returns them: a group with its labels and items,
 * and per item its detail rows and editor rows with their fields. Items carry the keys that let the
 * host find the same record again (IdentityKey, LocatorToken, RuntimeBindingToken) and the input
 * values an action needs. A resolver that cannot find a selected record again throws
 * HostSelectedRecordResolveException with a selected_record_* code.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalleBex.Contracts.Host
{
    public sealed class HostDynamicCatalogGroupDto
    {
        public string CatalogId { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public int Count { get; set; }

        public bool HiddenInAll { get; set; }

        /// <summary>
        /// The catalog's editor settings, passed through as the pack declares them.
        /// </summary>
        public JsonElement? Editor { get; set; }

        public string EntityLabel { get; set; } = string.Empty;

        public string LoadActionLabel { get; set; } = string.Empty;

        public string ReloadActionLabel { get; set; } = string.Empty;

        public string LoadFailureLabel { get; set; } = string.Empty;

        public string EmptyMessage { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public List<HostDynamicCatalogItemDto> Items { get; set; } = new List<HostDynamicCatalogItemDto>();
    }

    public sealed class HostDynamicCatalogItemDto
    {
        public string CatalogId { get; set; } = string.Empty;

        public string ProviderId { get; set; } = string.Empty;

        public string Key { get; set; } = string.Empty;

        public string IdentityKey { get; set; } = string.Empty;

        public string LocatorToken { get; set; } = string.Empty;

        public string RuntimeBindingToken { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string TypeKey { get; set; } = string.Empty;

        public string TypeName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string InternalDescription { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string ActionLabel { get; set; } = string.Empty;

        public string QuantityMode { get; set; } = string.Empty;

        public string QuantityInputId { get; set; } = string.Empty;

        public int? Quality { get; set; }

        public int? Level { get; set; }

        /// <summary>
        /// False for a summary record whose detail and editor rows still have to be resolved.
        /// </summary>
        public bool DetailLoaded { get; set; }

        public Dictionary<string, object?> InputValues { get; set; } =
            new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        public List<HostDynamicCatalogDetailRowDto> DetailRows { get; set; } = new List<HostDynamicCatalogDetailRowDto>();

        public List<HostDynamicCatalogEditorRowDto> EditorRows { get; set; } = new List<HostDynamicCatalogEditorRowDto>();
    }

    public sealed class HostDynamicCatalogDetailRowDto
    {
        public string Label { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    public sealed class HostDynamicCatalogEditorRowDto
    {
        public string Key { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string Layout { get; set; } = string.Empty;

        public string ActionLabel { get; set; } = string.Empty;

        public string SectionId { get; set; } = string.Empty;

        public bool Advanced { get; set; }

        public Dictionary<string, object?> InputValues { get; set; } =
            new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        public List<string> DisplayInputIds { get; set; } = new List<string>();

        public List<HostDynamicCatalogEditorFieldDto> Fields { get; set; } = new List<HostDynamicCatalogEditorFieldDto>();
    }

    public sealed class HostDynamicCatalogEditorFieldDto
    {
        public string InputId { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string DetailLabel { get; set; } = string.Empty;

        public bool DisplayInput { get; set; } = true;

        public bool Readonly { get; set; }
    }

    /// <summary>
    /// One row of HostActionRegistryReportDto.DynamicCatalogProviders: whether the host has a
    /// provider for a catalog the pack declares.
    /// </summary>
    public sealed class HostDynamicCatalogProviderReportDto
    {
        [JsonPropertyName("catalogId")]
        public string CatalogId { get; set; } = string.Empty;

        [JsonPropertyName("providerId")]
        public string ProviderId { get; set; } = string.Empty;

        [JsonPropertyName("providerExists")]
        public bool ProviderExists { get; set; }
    }

    public sealed class HostSelectedRecordResolveException : Exception
    {
        public HostSelectedRecordResolveException(string errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode ?? string.Empty;
        }

        public string ErrorCode { get; }
    }
}
