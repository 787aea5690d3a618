/*
 * The licence context the desktop client hands to the host with each request, and the build
 * evidence the host holds for its own binaries. The host validates the signed ticket and runtime
 * pass itself; the client-side fields such as GrantedLicenseGates and TicketSignatureValid only
 * steer what the client shows.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Contracts.Host
{
    public sealed class HostLicenseContextDto
    {
        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string LicenseStatus { get; set; } = string.Empty;

        /// <summary>
        /// "universal" binds the ticket to the machine for every product; anything else binds it to
        /// this product and variant.
        /// </summary>
        public string DeviceBindingScope { get; set; } = string.Empty;

        public DateTime? ExpiresAtUtc { get; set; }

        public List<string> GrantedLicenseGates { get; set; } = new List<string>();

        public string SignedTicketJson { get; set; } = string.Empty;

        public bool TicketSignatureValid { get; set; }

        public string ExecutionKeyName { get; set; } = string.Empty;

        public string ExecutionKeyEnvelopeJson { get; set; } = string.Empty;

        public bool RuntimePassRequired { get; set; }

        public string RuntimePassJson { get; set; } = string.Empty;

        public string RuntimePassId { get; set; } = string.Empty;

        public string RuntimePassSigningKeyId { get; set; } = string.Empty;

        public string RuntimePassBuildId { get; set; } = string.Empty;

        public string RuntimePassManifestHash { get; set; } = string.Empty;

        public string RuntimePassExecPackHash { get; set; } = string.Empty;
    }

    public sealed class HostRuntimeBuildEvidenceDto
    {
        public string BuildId { get; set; } = string.Empty;

        public string ManifestHash { get; set; } = string.Empty;

        public string ExecPackHash { get; set; } = string.Empty;

        /// <summary>
        /// A runtime pass can only match a build whose three values are all known.
        /// </summary>
        public bool IsComplete =>
            !string.IsNullOrWhiteSpace(BuildId)
            && !string.IsNullOrWhiteSpace(ManifestHash)
            && !string.IsNullOrWhiteSpace(ExecPackHash);
    }
}
