/*
 * Builds a per-session authorization context for dispatching host actions. The constructor
 * validates the signed licence ticket once, and the runtime pass too when required. From those
 * results it fixes the set of granted licence gates, which later checks and error-code lookups
 * read without re-validating. Before dispatch, IssueExecutionAuthorizationProof attaches a proof
 * keyed by a private per-context key, and TryValidateExecutionAuthorizationProof checks it with
 * the same key and the same effective-gate rule. TryResolveSelectedRecord swaps a request's
 * submitted catalog record for a freshly resolved one and rejects a provider mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Native.HostCore
{
    public sealed class HostActionDispatchContext
    {
        /// <summary>
        /// Case-insensitive set, seeded with the empty string, so a blank or whitespace gate always
        /// counts as granted; "all" grants every gate.
        /// </summary>
        private readonly HashSet<string> grantedLicenseGates;
        private readonly HashSet<string> runtimeCapabilities;
        /// <summary>
        /// Private copy of the proof key; issuing and validating proofs on one context both use it,
        /// so proofs only verify against the context that made them.
        /// </summary>
        private readonly byte[] authorizationProofKey;
        private readonly HostSignedLicenseTicketValidationResult licenseValidation;
        private readonly HostSignedRuntimePassValidationResult runtimePassValidation;
        /// <summary>
        /// Tracks execution-key envelope leases across calls; when a tracker is passed in, its
        /// state can be shared with other contexts holding the same instance.
        /// </summary>
        private readonly MonotonicRuntimeLeaseTracker executionKeyEnvelopeLeaseTracker;
        private readonly Func<HostActionExecutionRequestDto, CancellationToken, HostDynamicCatalogItemDto> selectedRecordResolver;

        public HostActionDispatchContext(
            string productId,
            string variantId,
            string licenseClientVersion,
            string runtimeFamily,
            string attachedProcessName,
            IEnumerable<string> runtimeCapabilities,
            string licenseSigningKeyId,
            string licensePublicKeyPem,
            string runtimePassSigningKeyId,
            bool runtimePassRequired,
            HostRuntimeBuildEvidenceDto runtimeBuildEvidence,
            IEnumerable<string> ignoredGrantedLicenseGates,
            HostLicenseContextDto licenseContext,
            Func<HostActionExecutionRequestDto, CancellationToken, HostDynamicCatalogItemDto> selectedRecordResolver = null,
            int? attachedProcessId = null,
            DateTime? attachedProcessStartedAtUtc = null,
            string targetProcessName = "",
            string runtimeContextFingerprint = "",
            byte[] authorizationProofKey = null,
            MonotonicRuntimeLeaseTracker runtimePassLeaseTracker = null,
            MonotonicRuntimeLeaseTracker executionKeyEnvelopeLeaseTracker = null)
        {
            ProductId = productId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            LicenseClientVersion = licenseClientVersion ?? string.Empty;
            RuntimeFamily = runtimeFamily ?? string.Empty;
            AttachedProcessName = attachedProcessName ?? string.Empty;
            AttachedProcessId = attachedProcessId;
            AttachedProcessStartedAtUtc = attachedProcessStartedAtUtc;
            TargetProcessName = targetProcessName ?? string.Empty;
            RuntimeContextFingerprint = runtimeContextFingerprint ?? string.Empty;
            RuntimeBuildEvidence = runtimeBuildEvidence ?? new HostRuntimeBuildEvidenceDto();
            // The pass is required if the caller, the licence context or the verified ticket asks for
            // it; none can switch off what another demands.
            RuntimePassRequired = runtimePassRequired || (licenseContext?.RuntimePassRequired ?? false);
            this.authorizationProofKey = CloneOrCreateAuthorizationProofKey(authorizationProofKey);
            this.executionKeyEnvelopeLeaseTracker = executionKeyEnvelopeLeaseTracker ?? new MonotonicRuntimeLeaseTracker();
            this.runtimeCapabilities = new HashSet<string>(
                FeatureActionCapabilityResolver.NormalizeCapabilities(runtimeCapabilities),
                StringComparer.OrdinalIgnoreCase);
            grantedLicenseGates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                string.Empty
            };
            LicenseContext = licenseContext;
            this.selectedRecordResolver = selectedRecordResolver;
            // Both validations run once here and their results are fixed for the lifetime of the
            // context.
            licenseValidation = HostSignedLicenseTicketValidator.Validate(
                ProductId,
                VariantId,
                LicenseClientVersion,
                licenseSigningKeyId,
                licensePublicKeyPem,
                RuntimePassRequired,
                licenseContext);
            runtimePassValidation = HostSignedRuntimePassValidator.Validate(
                ProductId,
                VariantId,
                LicenseClientVersion,
                FirstNonEmpty(runtimePassSigningKeyId, licenseSigningKeyId),
                licensePublicKeyPem,
                RuntimeBuildEvidence,
                licenseContext,
                runtimePassLeaseTracker);
            RuntimePassRequired = RuntimePassRequired || licenseValidation.RuntimePassRequired;
            // With a required pass, only gates granted by both the ticket and the pass are added.
            // If the pass is required but invalid, neither branch runs and only the empty gate
            // stays granted.
            if (licenseValidation.IsValid && RuntimePassRequired && runtimePassValidation.IsValid)
            {
                foreach (string licenseGate in IntersectLicenseGates(licenseValidation.GrantedLicenseGates, runtimePassValidation.GrantedLicenseGates))
                {
                    if (!string.IsNullOrWhiteSpace(licenseGate))
                    {
                        grantedLicenseGates.Add(NormalizeLicenseGate(licenseGate));
                    }
                }
            }
            else if (licenseValidation.IsValid && !RuntimePassRequired)
            {
                foreach (string licenseGate in licenseValidation.GrantedLicenseGates ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(licenseGate))
                    {
                        grantedLicenseGates.Add(NormalizeLicenseGate(licenseGate));
                    }
                }
            }
        }

        public string ProductId { get; }
        public string VariantId { get; }
        public string LicenseClientVersion { get; }
        public string RuntimeFamily { get; }
        public string AttachedProcessName { get; }
        /// <summary>
        /// Counts as attached only with a non-blank process name and a positive process id; a start
        /// time alone is not enough.
        /// </summary>
        public bool IsAttached => !string.IsNullOrWhiteSpace(AttachedProcessName) && AttachedProcessId.HasValue && AttachedProcessId.Value > 0;
        public int? AttachedProcessId { get; }
        public DateTime? AttachedProcessStartedAtUtc { get; }
        public string TargetProcessName { get; }
        public string RuntimeContextFingerprint { get; }
        public HostRuntimeBuildEvidenceDto RuntimeBuildEvidence { get; }
        public bool RuntimePassRequired { get; }
        /// <summary>
        /// Returns a new list on every call, so callers cannot change the internal set; the same
        /// holds for GrantedLicenseGates.
        /// </summary>
        public IReadOnlyCollection<string> RuntimeCapabilities => runtimeCapabilities.ToList();
        public IReadOnlyCollection<string> GrantedLicenseGates => grantedLicenseGates.ToList();
        public HostLicenseContextDto LicenseContext { get; }
        public bool HasExecutionKeyEnvelope => LicenseContext != null &&
            !string.IsNullOrWhiteSpace(LicenseContext.ExecutionKeyEnvelopeJson) &&
            !string.IsNullOrWhiteSpace(LicenseContext.ExecutionKeyName);
        public bool CanResolveSelectedRecord => selectedRecordResolver != null;

        internal bool IsExecutionKeyEnvelopeLeaseUsable(string envelopeId, DateTime issuedAtUtc, DateTime expiresAtUtc)
        {
            // Returns only the IsValid flag of the tracker result, so the caller never sees why a
            // lease was refused.
            return executionKeyEnvelopeLeaseTracker.ValidateOrAccept(
                envelopeId,
                issuedAtUtc,
                expiresAtUtc).IsValid;
        }

        public bool IsLicenseGateGranted(string licenseGate)
        {
            string normalizedGate = NormalizeLicenseGate(licenseGate);
            // Input is trimmed before lookup, so " Pro " matches a granted "pro"; null or blank
            // input matches the seeded empty entry and returns true.
            return grantedLicenseGates.Contains(normalizedGate) || grantedLicenseGates.Contains("all");
        }

        public bool HasRuntimeCapability(string capability)
        {
            // Capabilities are compared trimmed and case-insensitively; null or blank input is
            // always false.
            return !string.IsNullOrWhiteSpace(capability) && runtimeCapabilities.Contains(capability.Trim());
        }

        public void IssueExecutionAuthorizationProof(
            HostActionExecutionRequestDto request,
            HostActionHandlerDescriptorDto descriptor)
        {
            if (request == null)
            {
                return;
            }

            // The descriptor's gate takes precedence over the request's, so a request cannot name
            // a weaker gate than its handler declares.
            string effectiveLicenseGate = ResolveEffectiveLicenseGate(request, descriptor);
            // Ungated actions get no proof; clearing the field drops any proof the request already
            // carried.
            if (string.IsNullOrWhiteSpace(effectiveLicenseGate))
            {
                request.AuthorizationProof = null;
                return;
            }

            // Proof issuance re-checks the ticket and pass results directly instead of the
            // precomputed gate set, so a denied gate leaves the request with no proof.
            if (!CanIssueExecutionAuthorizationProof(effectiveLicenseGate))
            {
                request.AuthorizationProof = null;
                return;
            }

            request.AuthorizationProof = HostExecutionAuthorizationProof.Create(
                request,
                this,
                descriptor,
                effectiveLicenseGate,
                authorizationProofKey);
        }

        /// <summary>
        /// Mirrors IssueExecutionAuthorizationProof: an ungated action passes without any proof,
        /// and a gated one needs the licence to still allow its gate before the proof itself is
        /// checked.
        /// </summary>
        public bool TryValidateExecutionAuthorizationProof(
            HostActionExecutionRequestDto request,
            HostActionHandlerDescriptorDto descriptor,
            out string errorCode)
        {
            errorCode = string.Empty;
            string effectiveLicenseGate = ResolveEffectiveLicenseGate(request, descriptor);
            if (string.IsNullOrWhiteSpace(effectiveLicenseGate))
            {
                return true;
            }

            if (!CanIssueExecutionAuthorizationProof(effectiveLicenseGate))
            {
                errorCode = "authorization_proof_invalid";
                return false;
            }

            return HostExecutionAuthorizationProof.TryValidate(
                request,
                this,
                descriptor,
                effectiveLicenseGate,
                authorizationProofKey,
                out errorCode);
        }

        public bool TryResolveSelectedRecord(
            HostActionExecutionRequestDto request,
            CancellationToken cancellationToken,
            out HostDynamicCatalogItemDto resolvedRecord,
            out string errorCode,
            out string message)
        {
            // If there is no submitted record or no resolver, the submitted record (or null) is
            // returned as-is and the call succeeds.
            resolvedRecord = request?.SelectedRecord;
            errorCode = string.Empty;
            message = string.Empty;
            if (resolvedRecord == null || selectedRecordResolver == null)
            {
                return true;
            }

            try
            {
                // The resolver's record replaces the submitted one; the submitted copy is used
                // only for the provider comparison.
                resolvedRecord = selectedRecordResolver(request, cancellationToken);
                if (resolvedRecord != null)
                {
                    if (!IsSelectedRecordProviderTrusted(request.SelectedRecord, resolvedRecord, out errorCode, out message))
                    {
                        return false;
                    }

                    return true;
                }

                // A null result from the resolver means the record is no longer available.
                errorCode = "selected_record_not_found";
                message = "selectedRecord 指向的动态目录记录已经不可用。";
                return false;
            }
            catch (HostSelectedRecordResolveException ex)
            {
                errorCode = string.IsNullOrWhiteSpace(ex.ErrorCode) ? "selected_record_resolve_failed" : ex.ErrorCode;
                message = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorCode = "selected_record_resolve_failed";
                message = "selectedRecord 重新解析失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A submitted record without a provider id passes. Otherwise the resolved record must
        /// carry the same provider id, compared case-insensitively; a blank resolved id is a
        /// mismatch.
        /// </summary>
        private static bool IsSelectedRecordProviderTrusted(
            HostDynamicCatalogItemDto submitted,
            HostDynamicCatalogItemDto resolved,
            out string errorCode,
            out string message)
        {
            errorCode = string.Empty;
            message = string.Empty;
            string submittedProviderId = submitted?.ProviderId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(submittedProviderId))
            {
                return true;
            }

            string resolvedProviderId = resolved?.ProviderId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(resolvedProviderId) &&
                string.Equals(submittedProviderId, resolvedProviderId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            errorCode = "selected_record_provider_mismatch";
            message = "selectedRecord providerId 未能通过 Host 重新解析校验。";
            return false;
        }

        /// <summary>
        /// Returns an empty string when the gate is allowed, otherwise the first failing step:
        /// ticket missing, ticket invalid, gate absent from the ticket, then pass missing, pass
        /// invalid. "runtime_pass_gate_missing" is reached only when the ticket grants the gate and
        /// the pass is valid but its gates do not include it.
        /// </summary>
        public string ResolveAccessErrorCode(string licenseGate)
        {
            if (IsLicenseGateGranted(licenseGate))
            {
                return string.Empty;
            }

            if (!licenseValidation.SignedTicketProvided)
            {
                return "license_required";
            }

            if (!licenseValidation.IsValid)
            {
                // The validator's own error code is preferred; the fixed code is only a fallback
                // for a blank one.
                return string.IsNullOrWhiteSpace(licenseValidation.ErrorCode)
                    ? "license_signature_invalid"
                    : licenseValidation.ErrorCode;
            }

            if (!IsGateGrantedBy(licenseValidation.GrantedLicenseGates, licenseGate))
            {
                return "license_gate_missing";
            }

            if (!RuntimePassRequired)
            {
                return string.Empty;
            }

            if (!runtimePassValidation.RuntimePassProvided)
            {
                return "runtime_pass_required";
            }

            if (!runtimePassValidation.IsValid)
            {
                return string.IsNullOrWhiteSpace(runtimePassValidation.ErrorCode)
                    ? "runtime_pass_invalid"
                    : runtimePassValidation.ErrorCode;
            }

            return "runtime_pass_gate_missing";
        }

        /// <summary>
        /// A blank gate passes IsGateGrantedBy, but this is still reached only for non-blank gates
        /// because both callers return earlier on a blank effective gate.
        /// </summary>
        private bool CanIssueExecutionAuthorizationProof(string licenseGate)
        {
            if (!licenseValidation.SignedTicketProvided ||
                !licenseValidation.IsValid ||
                !IsGateGrantedBy(licenseValidation.GrantedLicenseGates, licenseGate))
            {
                return false;
            }

            if (!RuntimePassRequired)
            {
                return true;
            }

            return runtimePassValidation.RuntimePassProvided &&
                runtimePassValidation.IsValid &&
                IsGateGrantedBy(runtimePassValidation.GrantedLicenseGates, licenseGate);
        }

        private static string NormalizeLicenseGate(string licenseGate)
        {
            return string.IsNullOrWhiteSpace(licenseGate) ? string.Empty : licenseGate.Trim();
        }

        /// <summary>
        /// For example, a descriptor gate of " Pro " and a request gate of "Basic" give "Pro"; the
        /// request's gate is used only when the descriptor has none.
        /// </summary>
        private static string ResolveEffectiveLicenseGate(
            HostActionExecutionRequestDto request,
            HostActionHandlerDescriptorDto descriptor)
        {
            if (!string.IsNullOrWhiteSpace(descriptor?.LicenseGate))
            {
                return descriptor.LicenseGate.Trim();
            }

            return string.IsNullOrWhiteSpace(request?.LicenseGate) ? string.Empty : request.LicenseGate.Trim();
        }

        /// <summary>
        /// A blank gate is granted by any list, even a null one. Otherwise an entry must equal the
        /// gate or "all", ignoring case.
        /// </summary>
        private static bool IsGateGrantedBy(IEnumerable<string> gates, string licenseGate)
        {
            string normalizedGate = NormalizeLicenseGate(licenseGate);
            if (string.IsNullOrWhiteSpace(normalizedGate))
            {
                return true;
            }

            return (gates ?? Array.Empty<string>()).Any(gate =>
                string.Equals(gate, normalizedGate, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(gate, "all", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "all" on one side yields the other side's set; for example, ticket {all, A} and pass {B}
        /// give {B}, and "all" on both sides gives {all}. Without "all" it is a plain
        /// case-insensitive intersection.
        /// </summary>
        private static IReadOnlyCollection<string> IntersectLicenseGates(
            IEnumerable<string> ticketGates,
            IEnumerable<string> runtimePassGates)
        {
            var ticketSet = NormalizeGateSet(ticketGates);
            var runtimePassSet = NormalizeGateSet(runtimePassGates);
            if (ticketSet.Contains("all") && runtimePassSet.Contains("all"))
            {
                return new[] { "all" };
            }

            if (ticketSet.Contains("all"))
            {
                return runtimePassSet.ToList();
            }

            if (runtimePassSet.Contains("all"))
            {
                return ticketSet.ToList();
            }

            ticketSet.IntersectWith(runtimePassSet);
            return ticketSet.ToList();
        }

        /// <summary>
        /// Trims every entry, drops blanks and removes case-only duplicates, so "A" and " a " count
        /// once.
        /// </summary>
        private static HashSet<string> NormalizeGateSet(IEnumerable<string> gates)
        {
            return new HashSet<string>(
                (gates ?? Array.Empty<string>())
                    .Select(NormalizeLicenseGate)
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Values are trimmed only after the first non-blank one is chosen; a null array or
            // all-blank input gives an empty string.
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// A null or empty key is replaced by one from HostExecutionAuthorizationProof.CreateKey;
        /// otherwise the bytes are copied, so later changes to the caller's array do not affect
        /// proofs.
        /// </summary>
        private static byte[] CloneOrCreateAuthorizationProofKey(byte[] key)
        {
            if (key == null || key.Length == 0)
            {
                return HostExecutionAuthorizationProof.CreateKey();
            }

            byte[] clone = new byte[key.Length];
            Buffer.BlockCopy(key, 0, clone, 0, key.Length);
            return clone;
        }
    }
}
