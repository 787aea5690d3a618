/*
 * Describes a request to run one feature action: its route fields, the optional toggle flag, the
 * license context, an authorization proof, a selected catalog record and named input values.
 * HostActionExecutionDtoFactory.Create fills the request from an exec-pack feature route and an
 * input dictionary. Create never sets LicenseContext or AuthorizationProof, so both stay null
 * until a caller assigns them. HostActionDispatchDtoFactory.CreateResult later copies the
 * request's ids, kind, gate and Enabled flag into the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Contracts.Host
{
    public sealed class HostActionExecutionRequestDto
    {
        public string RequestKind { get; set; } = string.Empty;

        public string ActionId { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string TriggerMode { get; set; } = string.Empty;

        public bool RequiresAttach { get; set; }

        public string LicenseGate { get; set; } = string.Empty;

        /// <summary>
        /// Create sets this from the route's HasStableActionRoute, and it is false when no route is
        /// given.
        /// </summary>
        public bool RouteReady { get; set; }

        /// <summary>
        /// Null means no desired state was given. CreateResult reads this only for toggle requests,
        /// where null counts as applied once executed.
        /// </summary>
        public bool? Enabled { get; set; }

        public HostLicenseContextDto LicenseContext { get; set; } = null!;

        public HostExecutionAuthorizationProofDto AuthorizationProof { get; set; } = null!;

        /// <summary>
        /// Stays null unless Create receives a record, despite the non-null declaration.
        /// </summary>
        public HostDynamicCatalogItemDto SelectedRecord { get; set; } = null!;

        public List<HostActionExecutionInputDto> Inputs { get; set; } =
            new List<HostActionExecutionInputDto>();
    }

    /// <summary>
    /// Every string field starts empty, and the issue time, attached process id and process start
    /// time start null, so a new proof carries no values until filled.
    /// </summary>
    public sealed class HostExecutionAuthorizationProofDto
    {
        public string SchemaVersion { get; set; } = string.Empty;

        public string ProofId { get; set; } = string.Empty;

        public DateTime? IssuedAtUtc { get; set; }

        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string LicenseClientVersion { get; set; } = string.Empty;

        public string RuntimeFamily { get; set; } = string.Empty;

        public string ActionId { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string RequestKind { get; set; } = string.Empty;

        public string LicenseGate { get; set; } = string.Empty;

        public string RuntimePassId { get; set; } = string.Empty;

        public string RuntimePassSigningKeyId { get; set; } = string.Empty;

        public string RuntimePassBuildId { get; set; } = string.Empty;

        public string RuntimePassManifestHash { get; set; } = string.Empty;

        public string RuntimePassExecPackHash { get; set; } = string.Empty;

        public string RuntimePassJsonSha256 { get; set; } = string.Empty;

        public string SignedTicketJsonSha256 { get; set; } = string.Empty;

        public int? AttachedProcessId { get; set; }

        public DateTime? AttachedProcessStartedAtUtc { get; set; }

        public string TargetProcessName { get; set; } = string.Empty;

        public string RuntimeContextFingerprint { get; set; } = string.Empty;

        public string Digest { get; set; } = string.Empty;
    }

    public sealed class HostActionExecutionInputDto
    {
        public string InputId { get; set; } = string.Empty;

        /// <summary>
        /// Holds whatever object the input dictionary supplied. This can be null, because Create
        /// stores null dictionary values unchanged.
        /// </summary>
        public object Value { get; set; } = null!;
    }

    public static class HostActionExecutionDtoFactory
    {
        /// <summary>
        /// A null requestKind becomes empty, and a null route leaves every route field empty or
        /// false. Each dictionary pair becomes one input in the dictionary's enumeration order. For
        /// example, {"amount": 100, "unit": null} yields two inputs, the second with a null Value.
        /// </summary>
        public static HostActionExecutionRequestDto Create(
            string requestKind,
            ExecPackFeatureRoute? featureRoute,
            IReadOnlyDictionary<string, object?>? inputValues,
            bool? enabled,
            HostDynamicCatalogItemDto? selectedRecord = null)
        {
            return new HostActionExecutionRequestDto
            {
                RequestKind = requestKind ?? string.Empty,
                ActionId = featureRoute?.ActionId ?? string.Empty,
                FeatureId = featureRoute?.FeatureId ?? string.Empty,
                TriggerMode = featureRoute?.TriggerMode ?? string.Empty,
                RequiresAttach = featureRoute?.RequiresAttach ?? false,
                LicenseGate = featureRoute?.LicenseGate ?? string.Empty,
                RouteReady = featureRoute?.HasStableActionRoute ?? false,
                Enabled = enabled,
                SelectedRecord = selectedRecord ?? null!,
                Inputs =
                    (inputValues ?? new Dictionary<string, object?>())
                        .Select(pair => new HostActionExecutionInputDto
                        {
                            InputId = pair.Key ?? string.Empty,
                            Value = pair.Value!
                        })
                        .ToList()
            };
        }
    }
}
