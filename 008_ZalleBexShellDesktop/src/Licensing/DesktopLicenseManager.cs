/*
 * Holds the licence of one product for the desktop shell. A signed ticket, issued through the
 * platform account for a product licence or a universal membership, opens paid gates only after
 * it passes the pinned ticket signing key and names this product, variant and device, an active
 * status, no expiry and no clock set back. The accepted ticket is cached with DPAPI, its
 * execution-key envelope in its own store and the universal token in the platform folder; all of
 * them are dropped when the account's authorization ends. CreateHostLicenseContext hands the same
 * ticket to TrainerHost, which checks it again with its own pinned key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop.Licensing
{
    internal sealed class DesktopLicenseManager : IDisposable
    {
        private const string DefaultLicenseRequiredMessage = "请前往左下角设置激活后使用该功能。";
        private const string ClockRollbackMessage = "系统时间异常，请校准系统时间后重试。";
        /// <summary>
        /// The ticket signing public key (PEM, ECDSA P-256) is pinned by a release build. None is
        /// held in this source, so no ticket verifies and every paid gate stays closed.
        /// </summary>
        private static readonly string TicketSigningPublicKeyPem = string.Empty;
        private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RefreshBeforeExpiry = TimeSpan.FromMinutes(10);

        private readonly string productId;
        private readonly string variantId;
        private readonly string clientVersion;
        private readonly DesktopMachineBinding machineBinding;
        private readonly DesktopMachineBinding universalBinding;
        private readonly DesktopLicenseCacheStore cacheStore;
        private readonly DesktopLicenseClockGuard clockGuard;
        private readonly DesktopExecutionKeyStore executionKeyStore;
        private readonly DesktopUniversalEntitlementStore universalStore;
        private volatile DesktopLicenseSnapshot current;
        private Func<bool>? isPlatformAccountSignedIn;
        private Action? requestPlatformAccountStateCheck;
        private Func<Task<DesktopLicenseOperationResult>>? refreshPlatformAuthorization;
        private Timer? automaticCheckTimer;

        public DesktopLicenseManager(ProductDefinition product)
        {
            if (product == null)
            {
                throw new ArgumentNullException(nameof(product));
            }

            productId = product.Manifest?.ProductId?.Trim() ?? string.Empty;
            variantId = product.Manifest?.VariantId?.Trim() ?? string.Empty;
            clientVersion = ProductVersionResolver.ResolveDisplayVersion(product.Manifest);
            string mode = product.Manifest?.License?.Mode ?? string.Empty;
            // Same rule as the game library: "auto" without a default gate is free.
            IsFreeProduct = string.Equals(mode, "free", StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(product.Manifest?.License?.DefaultGate));
            string licenseRoot = Path.Combine(
                PlatformStoragePaths.UserDataRoot,
                productId,
                ProductVariantScope.ResolveUserDataVariantId(product) ?? string.Empty,
                "license");
            machineBinding = DesktopMachineBinding.Create(productId, variantId, licenseRoot);
            universalBinding = DesktopMachineBinding.CreateUniversal(PlatformStoragePaths.PlatformRoot);
            cacheStore = new DesktopLicenseCacheStore(Path.Combine(licenseRoot, "license-cache.json"), productId, variantId, machineBinding, stripExecutionKeyEnvelope: true);
            clockGuard = new DesktopLicenseClockGuard(Path.Combine(licenseRoot, "license-clock.json"));
            // Only a product with an exec pack runs protected actions, so only then is a CNG
            // device key made for execution-key envelopes.
            executionKeyStore = new DesktopExecutionKeyStore(
                Path.Combine(licenseRoot, "execution-key.json"),
                productId,
                variantId,
                string.Empty,
                machineBinding,
                enabled: !string.IsNullOrWhiteSpace(product.ExecPackPath),
                memoryOnly: false);
            universalStore = new DesktopUniversalEntitlementStore(Path.Combine(PlatformStoragePaths.PlatformRoot, "universal-entitlement.json"), universalBinding);
            current = LoadCachedSnapshot();
        }

        public event EventHandler? StateChanged;

        public DesktopLicenseSnapshot Current => current;

        public bool IsFreeProduct { get; }

        public string AccountProductId => productId;

        public string AccountVariantId => variantId;

        public string AccountUniversalDeviceId => universalBinding.DeviceId;

        public string AccountUniversalFingerprint => universalBinding.Fingerprint;

        public string LicenseRequiredMessage =>
            string.IsNullOrWhiteSpace(current.Message) ? DefaultLicenseRequiredMessage : current.Message;

        /// <summary>
        /// An ungated feature always passes; a gated one needs a usable ticket granting that gate
        /// or "all", with the clock not set back.
        /// </summary>
        public bool IsGateGranted(string licenseGate)
        {
            string gate = licenseGate?.Trim() ?? string.Empty;
            if (gate.Length == 0)
            {
                return true;
            }

            DesktopLicenseSnapshot snapshot = current;
            return snapshot.HasUsableTicket &&
                !clockGuard.IsRollbackDetected &&
                snapshot.GrantedLicenseGates.Any(granted =>
                    string.Equals(granted, gate, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(granted, "all", StringComparison.OrdinalIgnoreCase));
        }

        public HostLicenseContextDto CreateHostLicenseContext()
        {
            DesktopLicenseSnapshot snapshot = current;
            HostLicenseContextDto context = new HostLicenseContextDto
            {
                ProductId = productId,
                VariantId = variantId,
                LicenseStatus = snapshot.LicenseStatus,
                DeviceBindingScope = snapshot.DeviceBindingScope,
                ExpiresAtUtc = snapshot.ExpiresAtUtc,
                GrantedLicenseGates = snapshot.GrantedLicenseGates.ToList(),
                SignedTicketJson = snapshot.TicketJson,
                TicketSignatureValid = snapshot.TicketSignatureValid && !clockGuard.IsRollbackDetected
            };
            if (!snapshot.HasUsableTicket)
            {
                return context;
            }

            try
            {
                context.ExecutionKeyName = executionKeyStore.KeyName;
                context.ExecutionKeyEnvelopeJson = executionKeyStore.TryReadEnvelopeJson();
            }
            catch
            {
                // Without a device key the host refuses protected actions on its own.
            }

            using JsonDocument document = JsonDocument.Parse(snapshot.TicketJson);
            JsonElement ticket = document.RootElement;
            context.RuntimePassRequired = ticket.TryGetProperty("runtimePassRequired", out JsonElement required) && required.ValueKind == JsonValueKind.True;
            if (ticket.TryGetProperty("runtimePass", out JsonElement runtimePass) && runtimePass.ValueKind == JsonValueKind.Object)
            {
                context.RuntimePassJson = runtimePass.GetRawText();
                context.RuntimePassId = GetString(runtimePass, "passId");
                context.RuntimePassSigningKeyId = GetString(runtimePass, "signingKeyId");
                context.RuntimePassBuildId = GetString(runtimePass, "buildId");
                context.RuntimePassManifestHash = GetString(runtimePass, "manifestHash");
                context.RuntimePassExecPackHash = GetString(runtimePass, "execPackHash");
            }

            return context;
        }

        /// <summary>
        /// Body of POST /account/v1/product-ticket. The device key is sent only for a product
        /// with protected actions, so the service can wrap its execution key for this device.
        /// </summary>
        public IReadOnlyDictionary<string, object> CreateAccountProductTicketRequest(string licenseId)
        {
            Dictionary<string, object> request = new Dictionary<string, object>
            {
                ["licenseId"] = licenseId ?? string.Empty,
                ["productId"] = productId,
                ["variantId"] = variantId,
                ["deviceId"] = machineBinding.DeviceId,
                ["fingerprint"] = machineBinding.Fingerprint,
                ["clientVersion"] = clientVersion
            };
            string deviceKeyName = executionKeyStore.KeyName;
            if (deviceKeyName.Length > 0)
            {
                request["deviceKeyName"] = deviceKeyName;
                request["devicePublicKeyXml"] = executionKeyStore.PublicKeyXml;
            }

            return request;
        }

        public DesktopLicenseOperationResult ImportAccountProductTicketResponse(string responseJson)
        {
            return ImportTicketResponse(responseJson, "product");
        }

        /// <summary>
        /// Runs off the caller's thread because it decrypts and writes the local stores.
        /// </summary>
        public Task<DesktopLicenseOperationResult> ImportAccountUniversalTokenResponseAsync(string responseJson)
        {
            return Task.Run(() => ImportTicketResponse(responseJson, "universal"));
        }

        public void InvalidatePlatformAccountAuthorization()
        {
            cacheStore.Clear();
            executionKeyStore.Clear();
            universalStore.Clear();
            Apply(DesktopLicenseSnapshot.NotActivated);
        }

        /// <summary>
        /// The host refused a licence: the account is asked to re-check its entitlements.
        /// </summary>
        public void NotifyPlatformAccountLicenseFailure()
        {
            requestPlatformAccountStateCheck?.Invoke();
        }

        public void UsePlatformAccountAuthorization(
            Func<bool> isSignedIn,
            Action requestAccountStateCheck,
            Func<Task<DesktopLicenseOperationResult>> refreshAuthorization)
        {
            isPlatformAccountSignedIn = isSignedIn;
            requestPlatformAccountStateCheck = requestAccountStateCheck;
            refreshPlatformAuthorization = refreshAuthorization;
        }

        public void StartAutomaticChecks()
        {
            automaticCheckTimer ??= new Timer(_ => RunAutomaticCheck(), null, AutomaticCheckInterval, AutomaticCheckInterval);
        }

        public void Dispose()
        {
            automaticCheckTimer?.Dispose();
            automaticCheckTimer = null;
            executionKeyStore.Dispose();
        }

        /// <summary>
        /// A ticket that expired or met a clock set back is dropped with a message; in platform
        /// mode a signed-out account drops it, and one near expiry is re-issued.
        /// </summary>
        private void RunAutomaticCheck()
        {
            DesktopLicenseSnapshot snapshot = current;
            if (string.IsNullOrWhiteSpace(snapshot.TicketJson))
            {
                return;
            }

            if (isPlatformAccountSignedIn != null && !isPlatformAccountSignedIn())
            {
                InvalidatePlatformAccountAuthorization();
                return;
            }

            if (clockGuard.IsRollbackDetected)
            {
                Apply(DesktopLicenseSnapshot.NotActivatedWith(ClockRollbackMessage));
                return;
            }

            if (!snapshot.HasUsableTicket)
            {
                Apply(DesktopLicenseSnapshot.NotActivatedWith(DesktopLicenseFailureMessages.Map("expired", string.Empty)));
                return;
            }

            if (refreshPlatformAuthorization != null &&
                snapshot.ExpiresAtUtc.HasValue &&
                snapshot.ExpiresAtUtc.Value - DateTime.UtcNow < RefreshBeforeExpiry)
            {
                _ = refreshPlatformAuthorization();
            }
        }

        private DesktopLicenseSnapshot LoadCachedSnapshot()
        {
            string cachedTicket = cacheStore.TryReadTicketJson();
            bool hasCachedTicket = !string.IsNullOrWhiteSpace(cachedTicket);
            clockGuard.RequirePersistedStateIfAuthorizationCached(hasCachedTicket);
            clockGuard.ResetStaleStateIfAuthorizationMissing(hasCachedTicket);
            if (!hasCachedTicket)
            {
                return DesktopLicenseSnapshot.NotActivated;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(cachedTicket);
                return ValidateTicket(document.RootElement, out DesktopLicenseSnapshot snapshot).Length == 0
                    ? snapshot
                    : DesktopLicenseSnapshot.NotActivated;
            }
            catch
            {
                return DesktopLicenseSnapshot.NotActivated;
            }
        }

        /// <summary>
        /// The response holds the signed "ticket" (or is the ticket), optionally with
        /// "executionKeyEnvelope", a universal "token" and "serverTimeUtc". A refused ticket
        /// leaves the current licence unchanged.
        /// </summary>
        private DesktopLicenseOperationResult ImportTicketResponse(string responseJson, string expectedScope)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(responseJson ?? string.Empty);
                JsonElement root = document.RootElement;
                JsonElement ticket = root.TryGetProperty("ticket", out JsonElement nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
                DateTime? serverTimeUtc = GetDateTime(root, "serverTimeUtc");
                if (serverTimeUtc.HasValue)
                {
                    clockGuard.ObserveServerTime(serverTimeUtc.Value);
                }

                string failure = ValidateTicket(ticket, out DesktopLicenseSnapshot snapshot);
                if (failure.Length == 0 && !string.Equals(snapshot.DeviceBindingScope, expectedScope, StringComparison.OrdinalIgnoreCase))
                {
                    failure = DesktopLicenseFailureMessages.Map("license.device_mismatch", string.Empty);
                }

                if (failure.Length > 0)
                {
                    return new DesktopLicenseOperationResult(false, failure, current);
                }

                if (root.TryGetProperty("executionKeyEnvelope", out JsonElement envelope) && envelope.ValueKind == JsonValueKind.Object)
                {
                    executionKeyStore.Save(envelope);
                }

                cacheStore.SaveTicket(ticket);
                if (root.TryGetProperty("token", out JsonElement token))
                {
                    universalStore.SaveToken(token);
                }

                Apply(snapshot);
                return new DesktopLicenseOperationResult(true, "账号权益已同步。", snapshot);
            }
            catch
            {
                return new DesktopLicenseOperationResult(false, "授权数据无法读取，请稍后重试。", current);
            }
        }

        /// <summary>
        /// Returns an empty string and the snapshot when the ticket passes every check, otherwise
        /// the user message of the first failed check.
        /// </summary>
        private string ValidateTicket(JsonElement ticket, out DesktopLicenseSnapshot snapshot)
        {
            snapshot = DesktopLicenseSnapshot.NotActivated;
            if (ticket.ValueKind != JsonValueKind.Object || !IsTicketSignatureValid(ticket))
            {
                return DesktopLicenseFailureMessages.Map("ticket.signature_invalid", string.Empty);
            }

            if (!string.Equals(GetString(ticket, "productId"), productId, StringComparison.Ordinal) ||
                !string.Equals(GetString(ticket, "variantId"), variantId, StringComparison.Ordinal))
            {
                return "授权票据与当前产品不一致，请重新激活。";
            }

            string scope = GetString(ticket, "deviceBindingScope");
            DesktopMachineBinding binding = string.Equals(scope, "universal", StringComparison.OrdinalIgnoreCase) ? universalBinding : machineBinding;
            if (!string.Equals(GetString(ticket, "deviceIdHash"), binding.DeviceIdHash, StringComparison.Ordinal))
            {
                return DesktopLicenseFailureMessages.Map("license.device_mismatch", string.Empty);
            }

            string status = GetString(ticket, "licenseStatus");
            if (!string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
            {
                return DesktopLicenseFailureMessages.Map(status, string.Empty);
            }

            if (clockGuard.IsRollbackDetected)
            {
                return ClockRollbackMessage;
            }

            List<string> gates = ticket.TryGetProperty("grantedLicenseGates", out JsonElement gateArray) && gateArray.ValueKind == JsonValueKind.Array
                ? gateArray.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!.Trim()).Where(gate => gate.Length > 0).ToList()
                : new List<string>();
            snapshot = new DesktopLicenseSnapshot(ticket.GetRawText(), true, status, scope, GetDateTime(ticket, "expiresAtUtc"), gates, string.Empty);
            return snapshot.HasUsableTicket ? string.Empty : DesktopLicenseFailureMessages.Map("expired", string.Empty);
        }

        /// <summary>
        /// Same scheme as the host: ECDSA P-256 over SHA-256, base64 "signature" over the ticket
        /// written compactly without that property.
        /// </summary>
        private static bool IsTicketSignatureValid(JsonElement ticket)
        {
            string signature = GetString(ticket, "signature");
            if (string.IsNullOrWhiteSpace(TicketSigningPublicKeyPem) || signature.Length == 0)
            {
                return false;
            }

            try
            {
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

                using ECDsa key = ECDsa.Create();
                key.ImportFromPem(TicketSigningPublicKeyPem);
                return key.VerifyData(payload.ToArray(), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
            }
            catch
            {
                return false;
            }
        }

        private void Apply(DesktopLicenseSnapshot snapshot)
        {
            current = snapshot;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private static string GetString(JsonElement element, string propertyName)
        {
            return element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(propertyName, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? string.Empty
                    : string.Empty;
        }

        private static DateTime? GetDateTime(JsonElement element, string propertyName)
        {
            return DateTime.TryParse(GetString(element, propertyName), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime value)
                ? value
                : null;
        }
    }
}
