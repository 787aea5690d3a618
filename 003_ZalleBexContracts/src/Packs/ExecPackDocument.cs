/*
 * The decoded exec.pack: the product identity it was built for, its feature actions with their
 * input bindings, its dynamic catalogs with editor rows, and its compatibility plans. Protected
 * parts point by LocalExecutionReference into the encrypted local execution section, which
 * ExecPackLocalExecutionProtector keeps in LocalExecutionEnvelope and opens on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalleBex.Contracts.Packs
{
    public sealed class ExecPackDocument
    {
        public string PackVersion { get; set; } = string.Empty;

        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        /// <summary>
        /// Null when the pack names no build version; ProductVersion is then used in its place.
        /// </summary>
        public string? ProductBuildVersion { get; set; }

        public string RuntimeFamily { get; set; } = string.Empty;

        public string TargetProcess { get; set; } = string.Empty;

        public string RuntimePassSigningKeyId { get; set; } = string.Empty;

        public List<ExecPackFeatureAction> FeatureActions { get; set; } = new List<ExecPackFeatureAction>();

        public List<ExecPackDynamicCatalog> DynamicCatalogs { get; set; } = new List<ExecPackDynamicCatalog>();

        public List<ExecPackCompatibilityPlan> CompatibilityPlans { get; set; } = new List<ExecPackCompatibilityPlan>();

        public ExecPackLocalExecutionEnvelope? LocalExecutionEnvelope { get; set; }

        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class ExecPackFeatureAction
    {
        public string ActionId { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string TriggerMode { get; set; } = string.Empty;

        public string SideEffectLevel { get; set; } = string.Empty;

        public bool RequiresAttach { get; set; }

        public string LicenseGate { get; set; } = string.Empty;

        public List<ExecPackInputBinding> Inputs { get; set; } = new List<ExecPackInputBinding>();

        public string LocalExecutionReference { get; set; } = string.Empty;

        /// <summary>
        /// An execution sealed per action rather than in the local section; null when absent.
        /// </summary>
        public ExecPackLocalExecutionEnvelope? ProtectedExecution { get; set; }
    }

    public sealed class ExecPackInputBinding
    {
        public string ProductInputId { get; set; } = string.Empty;

        /// <summary>
        /// Null counts as true: the input is passed to execution unless the pack says otherwise.
        /// </summary>
        public bool? ExecutionInput { get; set; }
    }

    public sealed class ExecPackDynamicCatalog
    {
        public string Id { get; set; } = string.Empty;

        public JsonElement? Runtime { get; set; }

        public JsonElement? Editor { get; set; }

        public List<ExecPackDynamicCatalogEditorRow> EditorRows { get; set; } = new List<ExecPackDynamicCatalogEditorRow>();

        public string LocalExecutionReference { get; set; } = string.Empty;

        /// <summary>
        /// Every other JSON property, among them the plain route settings read by
        /// ExecPackDynamicCatalogRuntimeConfiguration.FromAdditionalData.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
    }

    public sealed class ExecPackDynamicCatalogEditorRow
    {
        public string Key { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string Layout { get; set; } = string.Empty;

        public List<ExecPackDynamicCatalogEditorField> Fields { get; set; } = new List<ExecPackDynamicCatalogEditorField>();
    }

    public sealed class ExecPackDynamicCatalogEditorField
    {
        public string InputId { get; set; } = string.Empty;
    }

    /// <summary>
    /// How the host routes a catalog: the provider that loads it and, when RouteActionIdPrefix is
    /// set, the feature routes its editor rows add.
    /// </summary>
    public sealed class ExecPackDynamicCatalogRuntimeConfiguration
    {
        public string ProviderId { get; set; } = string.Empty;

        public string RouteActionIdPrefix { get; set; } = string.Empty;

        public string RouteTriggerMode { get; set; } = string.Empty;

        public bool? RouteRequiresAttach { get; set; }

        public string RouteLicenseGate { get; set; } = string.Empty;

        /// <summary>
        /// A JSON array of input ids; other values are ignored by the projector.
        /// </summary>
        public JsonElement? RouteHiddenInputIds { get; set; }

        /// <summary>
        /// Reads the settings from a catalog's loose JSON properties, matching names without regard
        /// to case. Strings take number and boolean values as text, and routeRequiresAttach also
        /// accepts the strings "true" and "false".
        /// </summary>
        public static ExecPackDynamicCatalogRuntimeConfiguration FromAdditionalData(
            IReadOnlyDictionary<string, JsonElement> additionalData)
        {
            var values = (additionalData ?? new Dictionary<string, JsonElement>())
                .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
            bool? requiresAttach = null;
            if (values.TryGetValue("routeRequiresAttach", out var attach))
            {
                requiresAttach = attach.ValueKind == JsonValueKind.True || attach.ValueKind == JsonValueKind.False
                    ? attach.GetBoolean()
                    : bool.TryParse(ExecPackHostRouteProjector.ReadString(values, "routeRequiresAttach"), out var parsed) ? parsed : (bool?)null;
            }

            return new ExecPackDynamicCatalogRuntimeConfiguration
            {
                ProviderId = ExecPackHostRouteProjector.ReadString(values, "providerId"),
                RouteActionIdPrefix = ExecPackHostRouteProjector.ReadString(values, "routeActionIdPrefix"),
                RouteTriggerMode = ExecPackHostRouteProjector.ReadString(values, "routeTriggerMode"),
                RouteRequiresAttach = requiresAttach,
                RouteLicenseGate = ExecPackHostRouteProjector.ReadString(values, "routeLicenseGate"),
                RouteHiddenInputIds = values.TryGetValue("routeHiddenInputIds", out var hidden)
                    ? hidden.Clone()
                    : (JsonElement?)null
            };
        }
    }

    public sealed class ExecPackCompatibilityPlan
    {
        public List<ExecPackCompatibilityProbe> Probes { get; set; } = new List<ExecPackCompatibilityProbe>();
    }

    public sealed class ExecPackCompatibilityProbe
    {
        public string LocalExecutionReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// An AES-GCM sealed payload with the identity fields that are bound into its associated data.
    /// Salt, Nonce, Payload and Tag are Base64.
    /// </summary>
    public sealed class ExecPackLocalExecutionEnvelope
    {
        public string SchemaVersion { get; set; } = string.Empty;

        public string Algorithm { get; set; } = string.Empty;

        public string KeyDerivation { get; set; } = string.Empty;

        public string Compression { get; set; } = string.Empty;

        public string ProtectionMode { get; set; } = string.Empty;

        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        public string RuntimeFamily { get; set; } = string.Empty;

        public string TargetProcess { get; set; } = string.Empty;

        public string RuntimePassSigningKeyId { get; set; } = string.Empty;

        public string SectionId { get; set; } = string.Empty;

        public string ContentKeyId { get; set; } = string.Empty;

        public string LicenseGateDigest { get; set; } = string.Empty;

        public string Salt { get; set; } = string.Empty;

        public string Nonce { get; set; } = string.Empty;

        public string Payload { get; set; } = string.Empty;

        public string PayloadSha256 { get; set; } = string.Empty;

        public string Tag { get; set; } = string.Empty;
    }

    /// <summary>
    /// The decrypted local execution section: action executions, compatibility queries and catalog
    /// configurations, each keyed by the reference that the pack parts carry.
    /// </summary>
    public sealed class ExecPackLocalExecutionSection
    {
        public string SchemaVersion { get; set; } = string.Empty;

        public Dictionary<string, ZalleBex.Contracts.Products.FeatureActionExecutionDefinition> Actions { get; set; } =
            new Dictionary<string, ZalleBex.Contracts.Products.FeatureActionExecutionDefinition>();

        public Dictionary<string, string> CompatibilityQueries { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, ExecPackDynamicCatalogRuntimeConfiguration> DynamicCatalogConfigurations { get; set; } =
            new Dictionary<string, ExecPackDynamicCatalogRuntimeConfiguration>();

        [JsonIgnore]
        public bool HasEntries =>
            (Actions?.Count ?? 0) > 0
            || (CompatibilityQueries?.Count ?? 0) > 0
            || (DynamicCatalogConfigurations?.Count ?? 0) > 0;
    }
}
