/*
 * Issues and checks HMAC-signed proofs that bind one action request to the product, license pass,
 * build evidence and attached process it was authorized against. Create reads the request,
 * dispatch context, handler descriptor and gate into a DTO. It then signs a canonical
 * newline-joined form of those fields with a shared key from CreateKey. TryValidate rebuilds the
 * same DTO from the live context, reusing only the proof's id and issue time, checks the age
 * window and field equality, and recomputes the digest over the rebuilt values. Both paths must
 * derive each field identically, so a change to how a field is computed has to be made in Create,
 * CreateExpectedComparableProof and ComputeDigest together.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.HostCore
{
    /// <summary>
    /// Holds no state; the signing key is passed into every call, so issuer and validator only
    /// agree if the caller hands both the same bytes.
    /// </summary>
    internal static class HostExecutionAuthorizationProof
    {
        /// <summary>
        /// Part of the signed text and checked by exact ordinal match, so changing it makes every
        /// outstanding proof fail validation.
        /// </summary>
        private const string SchemaVersion = "host-execution-authorization-proof.v1";
        /// <summary>
        /// Upper bound on a proof's age at validation; a proof issued 31 minutes ago is rejected,
        /// one issued 29 minutes ago passes this check.
        /// </summary>
        private static readonly TimeSpan MaxProofAge = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Returns 32 random bytes from the platform cryptographic generator, used as the
        /// HMAC-SHA256 key in ComputeDigest.
        /// </summary>
        public static byte[] CreateKey()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return bytes;
        }

        /// <summary>
        /// Every input may be null; missing strings become empty and missing process values stay
        /// null, so a proof can be issued even with no context at all.
        /// </summary>
        public static HostExecutionAuthorizationProofDto Create(
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            HostActionHandlerDescriptorDto descriptor,
            string licenseGate,
            byte[] key)
        {
            // The issue time is read once and stored in the proof; TryValidate reuses this stored
            // value rather than its own clock when rebuilding the signed text.
            var issuedAtUtc = DateTime.UtcNow;
            // Descriptor ids win over request ids, and license-pass build values win over runtime
            // build evidence; FirstNonEmpty trims the chosen value. The two JSON documents are
            // carried only as SHA-256 hex, not as text.
            var proof = new HostExecutionAuthorizationProofDto
            {
                SchemaVersion = SchemaVersion,
                ProofId = Guid.NewGuid().ToString("N"),
                IssuedAtUtc = issuedAtUtc,
                ProductId = context?.ProductId ?? string.Empty,
                VariantId = context?.VariantId ?? string.Empty,
                LicenseClientVersion = context?.LicenseClientVersion ?? string.Empty,
                RuntimeFamily = context?.RuntimeFamily ?? string.Empty,
                ActionId = FirstNonEmpty(descriptor?.ActionId, request?.ActionId),
                FeatureId = FirstNonEmpty(descriptor?.FeatureId, request?.FeatureId),
                RequestKind = request?.RequestKind ?? string.Empty,
                LicenseGate = NormalizeGate(licenseGate),
                RuntimePassId = context?.LicenseContext?.RuntimePassId ?? string.Empty,
                RuntimePassSigningKeyId = context?.LicenseContext?.RuntimePassSigningKeyId ?? string.Empty,
                RuntimePassBuildId = FirstNonEmpty(context?.LicenseContext?.RuntimePassBuildId, context?.RuntimeBuildEvidence?.BuildId),
                RuntimePassManifestHash = FirstNonEmpty(context?.LicenseContext?.RuntimePassManifestHash, context?.RuntimeBuildEvidence?.ManifestHash),
                RuntimePassExecPackHash = FirstNonEmpty(context?.LicenseContext?.RuntimePassExecPackHash, context?.RuntimeBuildEvidence?.ExecPackHash),
                RuntimePassJsonSha256 = HashText(context?.LicenseContext?.RuntimePassJson),
                SignedTicketJsonSha256 = HashText(context?.LicenseContext?.SignedTicketJson),
                AttachedProcessId = context?.AttachedProcessId,
                AttachedProcessStartedAtUtc = context?.AttachedProcessStartedAtUtc,
                TargetProcessName = context?.TargetProcessName ?? string.Empty,
                RuntimeContextFingerprint = context?.RuntimeContextFingerprint ?? string.Empty
            };
            // Signed last so every field above is already set; the Digest property itself is not
            // among the signed values.
            proof.Digest = ComputeDigest(proof, key);
            return proof;
        }

        /// <summary>
        /// Returns false with the single code authorization_proof_invalid for every failure, so
        /// callers cannot tell a stale proof from a mismatched or forged one. Checks run cheapest
        /// first: shape, then time window, then fields, then digest.
        /// </summary>
        public static bool TryValidate(
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            HostActionHandlerDescriptorDto descriptor,
            string licenseGate,
            byte[] key,
            out string errorCode)
        {
            errorCode = string.Empty;
            var proof = request?.AuthorizationProof;
            // A proof without id, issue time or digest, or with another schema string, is rejected
            // before any hashing.
            if (proof == null ||
                !string.Equals(proof.SchemaVersion, SchemaVersion, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(proof.ProofId) ||
                !proof.IssuedAtUtc.HasValue ||
                string.IsNullOrWhiteSpace(proof.Digest))
            {
                errorCode = "authorization_proof_invalid";
                return false;
            }

            // Converting to UTC first lets a local-kind issue time compare correctly; a value of
            // unspecified kind is treated as local by ToUniversalTime.
            var issuedAtUtc = proof.IssuedAtUtc.Value.ToUniversalTime();
            var now = DateTime.UtcNow;
            // Allows five minutes of clock skew into the future and MaxProofAge into the past;
            // with now at 12:00, proofs issued at 12:06 or 11:29 fail, while 12:04 or 11:31 pass.
            if (issuedAtUtc > now.AddMinutes(5) || now - issuedAtUtc > MaxProofAge)
            {
                errorCode = "authorization_proof_invalid";
                return false;
            }

            // Only the id and issue time come from the proof; every other field is taken from the
            // live request, context, descriptor and gate.
            var expected = CreateExpectedComparableProof(request, context, descriptor, licenseGate, proof.ProofId, issuedAtUtc);
            // Compares the proof's stated fields with the rebuilt ones; several fields are
            // compared ignoring case here.
            if (!FieldsMatch(proof, expected))
            {
                errorCode = "authorization_proof_invalid";
                return false;
            }

            // The digest is computed over the rebuilt values, not the proof's own fields, so the
            // stored digest must equal what the current context would produce at that issue time
            // with this key.
            var expectedDigest = ComputeDigest(expected, key);
            if (!FixedTimeEquals(proof.Digest, expectedDigest))
            {
                errorCode = "authorization_proof_invalid";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Must mirror the initializer in Create field for field; any difference makes every
        /// validly issued proof fail the field or digest check.
        /// </summary>
        private static HostExecutionAuthorizationProofDto CreateExpectedComparableProof(
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            HostActionHandlerDescriptorDto descriptor,
            string licenseGate,
            string proofId,
            DateTime issuedAtUtc)
        {
            return new HostExecutionAuthorizationProofDto
            {
                SchemaVersion = SchemaVersion,
                ProofId = proofId ?? string.Empty,
                IssuedAtUtc = issuedAtUtc,
                ProductId = context?.ProductId ?? string.Empty,
                VariantId = context?.VariantId ?? string.Empty,
                LicenseClientVersion = context?.LicenseClientVersion ?? string.Empty,
                RuntimeFamily = context?.RuntimeFamily ?? string.Empty,
                ActionId = FirstNonEmpty(descriptor?.ActionId, request?.ActionId),
                FeatureId = FirstNonEmpty(descriptor?.FeatureId, request?.FeatureId),
                RequestKind = request?.RequestKind ?? string.Empty,
                LicenseGate = NormalizeGate(licenseGate),
                RuntimePassId = context?.LicenseContext?.RuntimePassId ?? string.Empty,
                RuntimePassSigningKeyId = context?.LicenseContext?.RuntimePassSigningKeyId ?? string.Empty,
                RuntimePassBuildId = FirstNonEmpty(context?.LicenseContext?.RuntimePassBuildId, context?.RuntimeBuildEvidence?.BuildId),
                RuntimePassManifestHash = FirstNonEmpty(context?.LicenseContext?.RuntimePassManifestHash, context?.RuntimeBuildEvidence?.ManifestHash),
                RuntimePassExecPackHash = FirstNonEmpty(context?.LicenseContext?.RuntimePassExecPackHash, context?.RuntimeBuildEvidence?.ExecPackHash),
                RuntimePassJsonSha256 = HashText(context?.LicenseContext?.RuntimePassJson),
                SignedTicketJsonSha256 = HashText(context?.LicenseContext?.SignedTicketJson),
                AttachedProcessId = context?.AttachedProcessId,
                AttachedProcessStartedAtUtc = context?.AttachedProcessStartedAtUtc,
                TargetProcessName = context?.TargetProcessName ?? string.Empty,
                RuntimeContextFingerprint = context?.RuntimeContextFingerprint ?? string.Empty
            };
        }

        /// <summary>
        /// Strings are null-coalesced to empty, so a missing value and an empty one count as equal.
        /// Ids, pass values, hashes and the fingerprint use case-sensitive ordinal matching.
        /// Version, family, action, feature, request kind, gate and target process name ignore
        /// case. Start times are compared as normalized UTC round-trip strings, so the same instant
        /// in different kinds matches.
        /// </summary>
        private static bool FieldsMatch(HostExecutionAuthorizationProofDto actual, HostExecutionAuthorizationProofDto expected)
        {
            return string.Equals(actual.ProductId ?? string.Empty, expected.ProductId ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.VariantId ?? string.Empty, expected.VariantId ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.LicenseClientVersion ?? string.Empty, expected.LicenseClientVersion ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.RuntimeFamily ?? string.Empty, expected.RuntimeFamily ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.ActionId ?? string.Empty, expected.ActionId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.FeatureId ?? string.Empty, expected.FeatureId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.RequestKind ?? string.Empty, expected.RequestKind ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeGate(actual.LicenseGate), NormalizeGate(expected.LicenseGate), StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.RuntimePassId ?? string.Empty, expected.RuntimePassId ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.RuntimePassSigningKeyId ?? string.Empty, expected.RuntimePassSigningKeyId ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.RuntimePassBuildId ?? string.Empty, expected.RuntimePassBuildId ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.RuntimePassManifestHash ?? string.Empty, expected.RuntimePassManifestHash ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.RuntimePassExecPackHash ?? string.Empty, expected.RuntimePassExecPackHash ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.RuntimePassJsonSha256 ?? string.Empty, expected.RuntimePassJsonSha256 ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(actual.SignedTicketJsonSha256 ?? string.Empty, expected.SignedTicketJsonSha256 ?? string.Empty, StringComparison.Ordinal)
                && actual.AttachedProcessId == expected.AttachedProcessId
                && string.Equals(NormalizeDateTime(actual.AttachedProcessStartedAtUtc), NormalizeDateTime(expected.AttachedProcessStartedAtUtc), StringComparison.Ordinal)
                && string.Equals(actual.TargetProcessName ?? string.Empty, expected.TargetProcessName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.RuntimeContextFingerprint ?? string.Empty, expected.RuntimeContextFingerprint ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Joins 22 values in a fixed order with newline separators, UTF-8 encodes them and returns
        /// the HMAC-SHA256 as 64 lowercase hex characters. Reordering, adding or removing a value
        /// changes every digest. A null key is replaced by an empty one rather than throwing.
        /// </summary>
        private static string ComputeDigest(HostExecutionAuthorizationProofDto proof, byte[] key)
        {
            using (var hmac = new HMACSHA256(key ?? Array.Empty<byte>()))
            {
                // Null values become empty strings, and the process id uses invariant formatting,
                // so the same inputs give the same text under any culture.
                var values = new[]
                {
                    proof?.SchemaVersion ?? string.Empty,
                    proof?.ProofId ?? string.Empty,
                    NormalizeDateTime(proof?.IssuedAtUtc),
                    proof?.ProductId ?? string.Empty,
                    proof?.VariantId ?? string.Empty,
                    proof?.LicenseClientVersion ?? string.Empty,
                    proof?.RuntimeFamily ?? string.Empty,
                    proof?.ActionId ?? string.Empty,
                    proof?.FeatureId ?? string.Empty,
                    proof?.RequestKind ?? string.Empty,
                    NormalizeGate(proof?.LicenseGate),
                    proof?.RuntimePassId ?? string.Empty,
                    proof?.RuntimePassSigningKeyId ?? string.Empty,
                    proof?.RuntimePassBuildId ?? string.Empty,
                    proof?.RuntimePassManifestHash ?? string.Empty,
                    proof?.RuntimePassExecPackHash ?? string.Empty,
                    proof?.RuntimePassJsonSha256 ?? string.Empty,
                    proof?.SignedTicketJsonSha256 ?? string.Empty,
                    proof?.AttachedProcessId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    NormalizeDateTime(proof?.AttachedProcessStartedAtUtc),
                    proof?.TargetProcessName ?? string.Empty,
                    proof?.RuntimeContextFingerprint ?? string.Empty
                };
                var canonical = string.Join("\n", values);
                return ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }
        }

        /// <summary>
        /// Blank or whitespace-only text yields an empty string instead of a hash, so a missing
        /// document and an empty one match; other text is hashed exactly as given, without
        /// trimming.
        /// </summary>
        private static string HashText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            using (var sha256 = SHA256.Create())
            {
                return ToHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>
        /// Uses the round-trip "o" format after converting to UTC, so instants of any kind render
        /// the same way; null gives an empty string.
        /// </summary>
        private static string NormalizeDateTime(DateTime? value)
        {
            return value.HasValue
                ? value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Trims the gate so surrounding spaces never affect matching or the digest; null or blank
        /// gives empty.
        /// </summary>
        private static string NormalizeGate(string licenseGate)
        {
            return string.IsNullOrWhiteSpace(licenseGate) ? string.Empty : licenseGate.Trim();
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed; a descriptor id of "
        /// " and a request id of " scan " yield "scan". If no argument has text, the result is
        /// empty.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Compares the ASCII bytes of two digest strings without stopping at the first difference,
        /// so the time taken does not depend on where they differ.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            var leftBytes = Encoding.ASCII.GetBytes(left ?? string.Empty);
            var rightBytes = Encoding.ASCII.GetBytes(right ?? string.Empty);
            // A length mismatch is folded into diff up front, so strings of different lengths fail
            // even when the shorter is a prefix of the longer.
            var diff = leftBytes.Length ^ rightBytes.Length;
            var count = Math.Min(leftBytes.Length, rightBytes.Length);
            // Walks only the shared prefix; the length term above already covers the remainder.
            for (var i = 0; i < count; i++)
            {
                diff |= leftBytes[i] ^ rightBytes[i];
            }

            return diff == 0;
        }

        /// <summary>
        /// Emits two lowercase hex digits per byte; a 32-byte hash becomes 64 characters and a null
        /// array an empty string.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder((bytes?.Length ?? 0) * 2);
            foreach (var value in bytes ?? Array.Empty<byte>())
            {
                builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }
}
