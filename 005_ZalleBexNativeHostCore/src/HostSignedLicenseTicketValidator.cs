/*
 * Checks the signed licence ticket carried in a licence context. The ticket is a JSON object whose
 * "signature" is an ECDSA P-256 (SHA-256) signature, base64, over the same object written compactly
 * without that property. After the signature, the ticket must name this product and variant, this
 * machine, the running client version when one is known, an active status and an unexpired time.
 * A valid ticket requires a runtime pass when the caller asks for one or its own signed
 * "runtimePassRequired" is true. Any malformed ticket counts as a bad signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.HostCore
{
    internal sealed class HostSignedLicenseTicketValidationResult
    {
        private HostSignedLicenseTicketValidationResult(bool signedTicketProvided, bool isValid, string errorCode, IReadOnlyList<string> grantedLicenseGates, bool runtimePassRequired = false)
        {
            SignedTicketProvided = signedTicketProvided;
            IsValid = isValid;
            ErrorCode = errorCode ?? string.Empty;
            GrantedLicenseGates = grantedLicenseGates ?? Array.Empty<string>();
            RuntimePassRequired = runtimePassRequired;
        }

        public bool SignedTicketProvided { get; }
        public bool IsValid { get; }
        public string ErrorCode { get; }
        public IReadOnlyList<string> GrantedLicenseGates { get; }
        public bool RuntimePassRequired { get; }

        public static HostSignedLicenseTicketValidationResult Missing()
        {
            return new HostSignedLicenseTicketValidationResult(false, false, HostActionDispatchErrorCodes.LicenseRequired, null);
        }

        public static HostSignedLicenseTicketValidationResult Failed(string errorCode)
        {
            return new HostSignedLicenseTicketValidationResult(true, false, errorCode, null);
        }

        public static HostSignedLicenseTicketValidationResult Valid(IReadOnlyList<string> grantedLicenseGates, bool runtimePassRequired)
        {
            return new HostSignedLicenseTicketValidationResult(true, true, string.Empty, grantedLicenseGates, runtimePassRequired);
        }
    }

    internal static class HostSignedLicenseTicketValidator
    {
        public static HostSignedLicenseTicketValidationResult Validate(
            string productId,
            string variantId,
            string licenseClientVersion,
            string expectedSigningKeyId,
            string publicKeyPem,
            bool runtimePassRequired,
            HostLicenseContextDto context)
        {
            string ticketJson = context?.SignedTicketJson ?? string.Empty;
            if (string.IsNullOrWhiteSpace(ticketJson))
            {
                return HostSignedLicenseTicketValidationResult.Missing();
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(ticketJson);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !TryVerifySignature(root, publicKeyPem ?? string.Empty, expectedSigningKeyId ?? string.Empty))
                {
                    return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseSignatureInvalid);
                }

                if (!string.Equals(GetString(root, "productId"), productId ?? string.Empty, StringComparison.Ordinal))
                {
                    return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseProductMismatch);
                }

                if (!string.Equals(GetString(root, "variantId"), variantId ?? string.Empty, StringComparison.Ordinal))
                {
                    return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseVariantMismatch);
                }

                if (!string.IsNullOrWhiteSpace(licenseClientVersion) &&
                    !string.Equals(GetString(root, "clientVersion"), licenseClientVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseClientVersionMismatch);
                }

                HostMachineBinding binding = string.Equals(context.DeviceBindingScope, "universal", StringComparison.OrdinalIgnoreCase)
                    ? HostMachineBinding.CreateUniversal()
                    : HostMachineBinding.Create(productId, variantId);
                if (!string.Equals(GetString(root, "deviceIdHash"), HostSignedRuntimePassValidator.HashDevice(binding.DeviceId, binding.Fingerprint), StringComparison.Ordinal))
                {
                    return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseDeviceMismatch);
                }

                if (!string.Equals(GetString(root, "licenseStatus"), "active", StringComparison.OrdinalIgnoreCase))
                {
                    return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseInactive);
                }

                string expiresAt = GetString(root, "expiresAtUtc");
                if (!string.IsNullOrWhiteSpace(expiresAt) &&
                    (!DateTime.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime expiresAtUtc)
                     || expiresAtUtc <= DateTime.UtcNow))
                {
                    return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseExpired);
                }

                List<string> gates = root.TryGetProperty("grantedLicenseGates", out JsonElement gateArray) && gateArray.ValueKind == JsonValueKind.Array
                    ? gateArray.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        .Select(item => item.GetString())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                    : new List<string>();
                bool ticketRequiresRuntimePass = root.TryGetProperty("runtimePassRequired", out JsonElement required) && required.ValueKind == JsonValueKind.True;
                return HostSignedLicenseTicketValidationResult.Valid(gates, runtimePassRequired || ticketRequiresRuntimePass);
            }
            catch
            {
                return HostSignedLicenseTicketValidationResult.Failed(HostActionDispatchErrorCodes.LicenseSignatureInvalid);
            }
        }

        private static bool TryVerifySignature(JsonElement ticket, string publicKeyPem, string expectedSigningKeyId)
        {
            if (string.IsNullOrWhiteSpace(publicKeyPem))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(expectedSigningKeyId) &&
                !string.Equals(GetString(ticket, "signingKeyId"), expectedSigningKeyId, StringComparison.Ordinal))
            {
                return false;
            }

            string signature = GetString(ticket, "signature");
            if (string.IsNullOrWhiteSpace(signature))
            {
                return false;
            }

            using MemoryStream payload = new MemoryStream();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(payload))
            {
                writer.WriteStartObject();
                foreach (JsonProperty property in ticket.EnumerateObject().Where(property => property.Name != "signature"))
                {
                    property.WriteTo(writer);
                }

                writer.WriteEndObject();
            }

#if NET
            // CNG is Windows-only on .NET; the portable ECDsa takes the same P-256 key.
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.KeySize == 256 && ecdsa.VerifyData(payload.ToArray(), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
#else
            using CngKey publicKey = HostSignedRuntimePassValidator.ImportP256PublicKey(publicKeyPem);
            using ECDsaCng ecdsa = new ECDsaCng(publicKey)
            {
                HashAlgorithm = CngAlgorithm.Sha256
            };

            return ecdsa.VerifyData(payload.ToArray(), Convert.FromBase64String(signature));
#endif
        }

        private static string GetString(JsonElement element, string propertyName)
        {
            return element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }
    }
}
