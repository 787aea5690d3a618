/*
 * Declares the host's action registry, with its summary counts and per-action entries, and the
 * expected-input shape. It also declares a report that compares actions against handlers and
 * catalog providers. The report types and HostActionExpectedInputDto use explicit camelCase JSON
 * names, while the registry, summary and entry types carry no attributes. Those three are
 * therefore named by the serializer options in use, and keep their PascalCase property names under
 * default System.Text.Json settings. HostActionDispatchDtoFactory.CreateDescriptor reads entries
 * to build handler descriptors.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalleBex.Contracts.Host
{
    public sealed class HostActionRegistryDto
    {
        /// <summary>
        /// The counts are set independently of Entries, and nothing in these types recomputes them
        /// from the list.
        /// </summary>
        public HostActionRegistrySummaryDto Summary { get; set; } = new HostActionRegistrySummaryDto();

        public List<HostActionRegistryEntryDto> Entries { get; set; } = new List<HostActionRegistryEntryDto>();
    }

    public sealed class HostActionRegistrySummaryDto
    {
        public int EntryCount { get; set; }

        public int RequiresAttachCount { get; set; }

        public int LicenseGatedCount { get; set; }
    }

    public sealed class HostActionRegistryEntryDto
    {
        public string ActionId { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string TriggerMode { get; set; } = string.Empty;

        public bool RequiresAttach { get; set; }

        public string SideEffectLevel { get; set; } = string.Empty;

        /// <summary>
        /// CreateDescriptor uses this list only when it is not given an explicit capability list.
        /// </summary>
        public List<string> RequiredCapabilities { get; set; } = new List<string>();

        public string LicenseGate { get; set; } = string.Empty;

        public List<string> InputIds { get; set; } = new List<string>();

        /// <summary>
        /// CreateDescriptor drops blank ids from this list and keeps only the first input per id,
        /// ignoring case.
        /// </summary>
        public List<HostActionExpectedInputDto> ExpectedInputs { get; set; } = new List<HostActionExpectedInputDto>();
    }

    public sealed class HostActionExpectedInputDto
    {
        [JsonPropertyName("inputId")]
        public string InputId { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Because the initializer sets true, JSON that omits "required" deserializes as a required
        /// input.
        /// </summary>
        [JsonPropertyName("required")]
        public bool Required { get; set; } = true;
    }

    public sealed class HostActionRegistryReportDto
    {
        /// <summary>
        /// New reports start with this value, while a deserialized report keeps whatever
        /// schemaVersion its JSON carried.
        /// </summary>
        public const string CurrentSchemaVersion = "zallebex.host-action-registry.v1";

        [JsonPropertyName("schemaVersion")]
        public string SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// Non-nullable, so an unset or omitted value is DateTime.MinValue, not null.
        /// </summary>
        [JsonPropertyName("generatedAtUtc")]
        public DateTime GeneratedAtUtc { get; set; }

        [JsonPropertyName("productId")]
        public string ProductId { get; set; } = string.Empty;

        [JsonPropertyName("variantId")]
        public string VariantId { get; set; } = string.Empty;

        [JsonPropertyName("productVersion")]
        public string ProductVersion { get; set; } = string.Empty;

        [JsonPropertyName("runtimeFamily")]
        public string RuntimeFamily { get; set; } = string.Empty;

        [JsonPropertyName("targetProcess")]
        public string TargetProcess { get; set; } = string.Empty;

        [JsonPropertyName("summary")]
        public HostActionRegistryReportSummaryDto Summary { get; set; } = new HostActionRegistryReportSummaryDto();

        [JsonPropertyName("actions")]
        public List<HostActionRegistryReportActionDto> Actions { get; set; } = new List<HostActionRegistryReportActionDto>();

        [JsonPropertyName("dynamicCatalogProviders")]
        public List<HostDynamicCatalogProviderReportDto> DynamicCatalogProviders { get; set; } =
            new List<HostDynamicCatalogProviderReportDto>();

        /// <summary>
        /// These three lists have matching count fields in the summary, but nothing in these types
        /// keeps the lists and counts equal.
        /// </summary>
        [JsonPropertyName("missingFromPack")]
        public List<string> MissingFromPack { get; set; } = new List<string>();

        [JsonPropertyName("missingFromHandlers")]
        public List<string> MissingFromHandlers { get; set; } = new List<string>();

        [JsonPropertyName("extraHandlers")]
        public List<string> ExtraHandlers { get; set; } = new List<string>();
    }

    public sealed class HostActionRegistryReportSummaryDto
    {
        [JsonPropertyName("actionCount")]
        public int ActionCount { get; set; }

        [JsonPropertyName("handlerCount")]
        public int HandlerCount { get; set; }

        /// <summary>
        /// Like every summary count, this is a plain integer set by whoever builds the report, and
        /// nothing here derives it from the actions list.
        /// </summary>
        [JsonPropertyName("handlerMissingCount")]
        public int HandlerMissingCount { get; set; }

        [JsonPropertyName("expectedActionCount")]
        public int ExpectedActionCount { get; set; }

        [JsonPropertyName("missingFromPackCount")]
        public int MissingFromPackCount { get; set; }

        [JsonPropertyName("missingFromHandlersCount")]
        public int MissingFromHandlersCount { get; set; }

        [JsonPropertyName("extraHandlerCount")]
        public int ExtraHandlerCount { get; set; }

        [JsonPropertyName("dynamicCatalogProviderCount")]
        public int DynamicCatalogProviderCount { get; set; }

        [JsonPropertyName("missingDynamicCatalogProviderCount")]
        public int MissingDynamicCatalogProviderCount { get; set; }
    }

    public sealed class HostActionRegistryReportActionDto
    {
        [JsonPropertyName("actionId")]
        public string ActionId { get; set; } = string.Empty;

        [JsonPropertyName("featureId")]
        public string FeatureId { get; set; } = string.Empty;

        [JsonPropertyName("moduleId")]
        public string ModuleId { get; set; } = string.Empty;

        [JsonPropertyName("handlerId")]
        public string HandlerId { get; set; } = string.Empty;

        /// <summary>
        /// Recorded per action, separately from the summary's handler counts.
        /// </summary>
        [JsonPropertyName("handlerExists")]
        public bool HandlerExists { get; set; }

        [JsonPropertyName("requiredCapabilities")]
        public List<string> RequiredCapabilities { get; set; } = new List<string>();

        [JsonPropertyName("expectedInputs")]
        public List<HostActionExpectedInputDto> ExpectedInputs { get; set; } = new List<HostActionExpectedInputDto>();

        [JsonPropertyName("requiresAttach")]
        public bool RequiresAttach { get; set; }

        [JsonPropertyName("sideEffectLevel")]
        public string SideEffectLevel { get; set; } = string.Empty;

        [JsonPropertyName("supportedValidationLevels")]
        public List<string> SupportedValidationLevels { get; set; } = new List<string>();

        [JsonPropertyName("implementationStatus")]
        public string ImplementationStatus { get; set; } = string.Empty;

        [JsonPropertyName("implementationIssueCodes")]
        public List<string> ImplementationIssueCodes { get; set; } = new List<string>();

        [JsonPropertyName("implementationWarningCodes")]
        public List<string> ImplementationWarningCodes { get; set; } = new List<string>();

        [JsonPropertyName("rollbackEvidenceSummary")]
        public ZalleBex.Contracts.Products.RuntimeCommandRollbackEvidenceSummaryDefinition RollbackEvidenceSummary { get; set; }
            = new ZalleBex.Contracts.Products.RuntimeCommandRollbackEvidenceSummaryDefinition();

        [JsonPropertyName("requiresScene")]
        public string RequiresScene { get; set; } = string.Empty;

        [JsonPropertyName("licenseGate")]
        public string LicenseGate { get; set; } = string.Empty;

        [JsonPropertyName("triggerMode")]
        public string TriggerMode { get; set; } = string.Empty;
    }
}
