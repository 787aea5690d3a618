using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.HostCore
{
    internal static class HostSignedRuntimePassValidator
    {
        private const int P256CoordinateSize = 32;
        private const int EcdsaP256PublicMagic = unchecked((int)0x31534345);

        private static readonly JsonEncodedText PassVersionName = JsonEncodedText.Encode("passVersion");
        private static readonly JsonEncodedText SigningKeyIdName = JsonEncodedText.Encode("signingKeyId");
        private static readonly JsonEncodedText PassIdName = JsonEncodedText.Encode("passId");
        private static readonly JsonEncodedText ProductIdName = JsonEncodedText.Encode("productId");
        private static readonly JsonEncodedText VariantIdName = JsonEncodedText.Encode("variantId");
        private static readonly JsonEncodedText DeviceIdHashName = JsonEncodedText.Encode("deviceIdHash");
        private static readonly JsonEncodedText AuthorizationSourceName = JsonEncodedText.Encode("authorizationSource");
        private static readonly JsonEncodedText GrantedLicenseGatesName = JsonEncodedText.Encode("grantedLicenseGates");
        private static readonly JsonEncodedText ClientVersionName = JsonEncodedText.Encode("clientVersion");
        private static readonly JsonEncodedText BuildIdName = JsonEncodedText.Encode("buildId");
        private static readonly JsonEncodedText ManifestHashName = JsonEncodedText.Encode("manifestHash");
        private static readonly JsonEncodedText ExecPackHashName = JsonEncodedText.Encode("execPackHash");
        private static readonly JsonEncodedText IssuedAtUtcName = JsonEncodedText.Encode("issuedAtUtc");
        private static readonly JsonEncodedText ExpiresAtUtcName = JsonEncodedText.Encode("expiresAtUtc");
        private static readonly JsonEncodedText NonceName = JsonEncodedText.Encode("nonce");

        private const string PassVersion = "runtime-pass.v1";

        public static HostSignedRuntimePassValidationResult Validate(
            string productId,
            string variantId,
            string licenseClientVersion,
            string expectedSigningKeyId,
            string publicKeyPem,
            HostRuntimeBuildEvidenceDto buildEvidence,
            HostLicenseContextDto context,
            MonotonicRuntimeLeaseTracker leaseTracker = null)
        {
            string runtimePassJson = context?.RuntimePassJson ?? string.Empty;
            if (string.IsNullOrWhiteSpace(runtimePassJson))
            {
                return HostSignedRuntimePassValidationResult.Missing();
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(runtimePassJson);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_invalid");
                }

                string safePublicKeyPem = publicKeyPem ?? string.Empty;
                string safeExpectedSigningKeyId = expectedSigningKeyId ?? string.Empty;
                if (!TryVerifySignature(root, safePublicKeyPem, safeExpectedSigningKeyId))
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_invalid");
                }

                if (!string.Equals(GetString(root, "passVersion"), PassVersion, StringComparison.Ordinal))
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_invalid");
                }

                if (!string.Equals(GetString(root, "productId"), productId ?? string.Empty, StringComparison.Ordinal))
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_product_mismatch");
                }

                if (!string.Equals(GetString(root, "variantId"), variantId ?? string.Empty, StringComparison.Ordinal))
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_variant_mismatch");
                }

                string safeClientVersion = licenseClientVersion ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(safeClientVersion) &&
                    !string.Equals(GetString(root, "clientVersion"), safeClientVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_client_version_mismatch");
                }

                if (!IsRuntimePassBoundToCurrentMachine(root, productId, variantId, context))
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_device_mismatch");
                }

                DateTime? issuedAtUtc = GetDateTime(root, "issuedAtUtc");
                DateTime? expiresAtUtc = GetDateTime(root, "expiresAtUtc");
                if (issuedAtUtc == null || expiresAtUtc == null)
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_expired");
                }

                if (!MatchesBuild(root, buildEvidence))
                {
                    return HostSignedRuntimePassValidationResult.Failed("runtime_pass_build_mismatch");
                }

                MonotonicRuntimeLeaseTracker safeTracker = leaseTracker ?? new MonotonicRuntimeLeaseTracker();
                MonotonicRuntimeLeaseValidationResult leaseResult = safeTracker.ValidateOrAccept(
                    GetString(root, "passId"),
                    issuedAtUtc.Value,
                    expiresAtUtc.Value);
                if (!leaseResult.IsValid)
                {
                    return HostSignedRuntimePassValidationResult.Failed(
                        leaseResult.Failure == MonotonicRuntimeLeaseFailure.Invalid
                            ? "runtime_pass_invalid"
                            : "runtime_pass_expired");
                }

                return HostSignedRuntimePassValidationResult.Valid(GetStringArray(root, "grantedLicenseGates")
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList());
            }
            catch
            {
                return HostSignedRuntimePassValidationResult.Failed("runtime_pass_invalid");
            }
        }

        private static bool TryVerifySignature(JsonElement runtimePass, string publicKeyPem, string expectedSigningKeyId)
        {
            if (string.IsNullOrWhiteSpace(publicKeyPem))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(expectedSigningKeyId) &&
                !string.Equals(GetString(runtimePass, "signingKeyId"), expectedSigningKeyId, StringComparison.Ordinal))
            {
                return false;
            }

            string signature = GetString(runtimePass, "signature");
            if (string.IsNullOrWhiteSpace(signature))
            {
                return false;
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signature);
            }
            catch (FormatException)
            {
                return false;
            }

            using CngKey publicKey = ImportP256PublicKey(publicKeyPem);
            using ECDsaCng ecdsa = new ECDsaCng(publicKey)
            {
                HashAlgorithm = CngAlgorithm.Sha256
            };

            return ecdsa.VerifyData(SerializePayload(runtimePass), signatureBytes);
        }

        private static byte[] SerializePayload(JsonElement runtimePass)
        {
            using MemoryStream stream = new MemoryStream();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                WriteRequiredProperty(writer, runtimePass, PassVersionName, "passVersion");
                WriteRequiredProperty(writer, runtimePass, SigningKeyIdName, "signingKeyId");
                WriteRequiredProperty(writer, runtimePass, PassIdName, "passId");
                WriteRequiredProperty(writer, runtimePass, ProductIdName, "productId");
                WriteRequiredProperty(writer, runtimePass, VariantIdName, "variantId");
                WriteRequiredProperty(writer, runtimePass, DeviceIdHashName, "deviceIdHash");
                WriteRequiredProperty(writer, runtimePass, AuthorizationSourceName, "authorizationSource");
                WriteRequiredProperty(writer, runtimePass, GrantedLicenseGatesName, "grantedLicenseGates");
                WriteRequiredProperty(writer, runtimePass, ClientVersionName, "clientVersion");
                WriteRequiredProperty(writer, runtimePass, BuildIdName, "buildId");
                WriteRequiredProperty(writer, runtimePass, ManifestHashName, "manifestHash");
                WriteRequiredProperty(writer, runtimePass, ExecPackHashName, "execPackHash");
                WriteRequiredProperty(writer, runtimePass, IssuedAtUtcName, "issuedAtUtc");
                WriteRequiredProperty(writer, runtimePass, ExpiresAtUtcName, "expiresAtUtc");
                WriteRequiredProperty(writer, runtimePass, NonceName, "nonce");
                writer.WriteEndObject();
            }

            return stream.ToArray();
        }

        private static void WriteRequiredProperty(
            Utf8JsonWriter writer,
            JsonElement runtimePass,
            JsonEncodedText encodedName,
            string propertyName)
        {
            if (!runtimePass.TryGetProperty(propertyName, out JsonElement value))
            {
                throw new InvalidOperationException("runtime pass payload missing property: " + propertyName);
            }

            writer.WritePropertyName(encodedName);
            value.WriteTo(writer);
        }

        private static bool IsRuntimePassBoundToCurrentMachine(
            JsonElement runtimePass,
            string productId,
            string variantId,
            HostLicenseContextDto context)
        {
            HostMachineBinding currentMachineBinding = string.Equals(
                context?.DeviceBindingScope,
                "universal",
                StringComparison.OrdinalIgnoreCase)
                ? HostMachineBinding.CreateUniversal()
                : HostMachineBinding.Create(productId, variantId);
            string expectedDeviceHash = HashDevice(currentMachineBinding.DeviceId, currentMachineBinding.Fingerprint);
            return string.Equals(GetString(runtimePass, "deviceIdHash"), expectedDeviceHash, StringComparison.Ordinal);
        }

        private static bool MatchesBuild(JsonElement runtimePass, HostRuntimeBuildEvidenceDto buildEvidence)
        {
            return buildEvidence?.IsComplete == true &&
                   string.Equals(GetString(runtimePass, "buildId"), buildEvidence.BuildId.Trim(), StringComparison.Ordinal) &&
                   string.Equals(GetString(runtimePass, "manifestHash"), buildEvidence.ManifestHash.Trim(), StringComparison.Ordinal) &&
                   string.Equals(GetString(runtimePass, "execPackHash"), buildEvidence.ExecPackHash.Trim(), StringComparison.Ordinal);
        }

        internal static CngKey ImportP256PublicKey(string pem)
        {
            byte[] der = DecodePem(pem, "PUBLIC KEY");
            DerReader outer = new DerReader(der);
            DerReader sequence = outer.ReadSequence();
            DerReader algorithm = sequence.ReadSequence();
            string algorithmOid = algorithm.ReadObjectIdentifier();
            string curveOid = algorithm.ReadObjectIdentifier();
            if (algorithm.HasData || algorithmOid != "1.2.840.10045.2.1")
            {
                throw new InvalidOperationException("unsupported ECDSA public key algorithm.");
            }

            if (curveOid != "1.2.840.10045.3.1.7")
            {
                throw new InvalidOperationException("only ECDSA P-256 public keys are supported.");
            }

            byte[] uncompressed = sequence.ReadBitString();
            if (uncompressed.Length != ((P256CoordinateSize * 2) + 1) || uncompressed[0] != 0x04)
            {
                throw new InvalidOperationException("unexpected ECDSA P-256 public key point.");
            }

            if (sequence.HasTrailingData || outer.HasTrailingData)
            {
                throw new InvalidOperationException("public key contains unsupported trailing DER data.");
            }

            byte[] blob = new byte[8 + (P256CoordinateSize * 2)];
            BitConverter.GetBytes(EcdsaP256PublicMagic).CopyTo(blob, 0);
            BitConverter.GetBytes(P256CoordinateSize).CopyTo(blob, 4);
            Buffer.BlockCopy(uncompressed, 1, blob, 8, P256CoordinateSize * 2);

            return CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
        }

        private static byte[] DecodePem(string pem, string label)
        {
            string begin = "-----BEGIN " + label + "-----";
            string end = "-----END " + label + "-----";
            int startIndex = (pem ?? string.Empty).IndexOf(begin, StringComparison.Ordinal);
            int endIndex = (pem ?? string.Empty).IndexOf(end, StringComparison.Ordinal);
            if (startIndex < 0 || endIndex <= startIndex)
            {
                throw new InvalidOperationException("public key PEM must use " + label + " format.");
            }

            string inner = pem.Substring(startIndex + begin.Length, endIndex - startIndex - begin.Length)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Trim();
            return Convert.FromBase64String(inner);
        }

        private static string GetString(JsonElement element, string propertyName)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }

        private static DateTime? GetDateTime(JsonElement element, string propertyName)
        {
            string raw = GetString(element, propertyName);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime value))
            {
                return null;
            }

            return value;
        }

        private static IReadOnlyList<string> GetStringArray(JsonElement element, string propertyName)
        {
            return element.ValueKind == JsonValueKind.Object &&
                   element.TryGetProperty(propertyName, out JsonElement value) &&
                   value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? string.Empty)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToList()
                : Array.Empty<string>();
        }

        internal static string HashDevice(string deviceId, string fingerprint)
        {
            string seed = (deviceId ?? string.Empty).Trim() + "::" + (fingerprint ?? string.Empty).Trim();
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(seed))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
