/*
 * Caches the execution-key envelope issued for this device key, either in memory only or also on
 * disk. On disk it is a JSON record whose envelope is encrypted with DPAPI for the current user,
 * using entropy from the machine binding. The file is read at most once, lazily, on the first
 * read. A record is used only when its schema, product, variant, entitlement version and machine
 * binding hash match and its deviceKeyName equals the current device key name. Save and Clear
 * update the in-memory copy and mark it loaded, so later reads never return to disk. The device
 * key is opened or created on first use and released by Dispose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalleBex.Shell.Desktop.Licensing
{
        internal sealed class DesktopExecutionKeyStore : IDisposable
        {
            private readonly string path;
            private readonly string productId;
            private readonly string variantId;
            private readonly string entitlementVersion;
            private readonly DesktopMachineBinding machineBinding;
            private readonly bool enabled;
            private readonly bool memoryOnly;
            /// <summary>
            /// Created on first access from any thread, with exactly one OpenOrCreate call even
            /// under concurrent first use. If that call throws, the same exception is rethrown on
            /// every later access.
            /// </summary>
            private readonly Lazy<DesktopExecutionKeyBinding> keyBinding;
            /// <summary>
            /// Guards cacheLoaded and cachedEnvelopeJson; an empty cachedEnvelopeJson means no
            /// envelope is held.
            /// </summary>
            private readonly object syncRoot = new object();
            private bool cacheLoaded;
            private string cachedEnvelopeJson = string.Empty;

            public DesktopExecutionKeyStore(
                string path,
                string productId,
                string variantId,
                string entitlementVersion,
                DesktopMachineBinding machineBinding,
                bool enabled,
                bool memoryOnly)
            {
                this.path = path ?? string.Empty;
                this.productId = productId ?? string.Empty;
                this.variantId = variantId ?? string.Empty;
                this.entitlementVersion = entitlementVersion ?? string.Empty;
                this.machineBinding = machineBinding ?? throw new ArgumentNullException("machineBinding");
                this.enabled = enabled;
                this.memoryOnly = memoryOnly;
                // The factory uses the raw arguments rather than the fields. A null product or
                // variant therefore reaches Normalize and becomes "default" in the key name, while
                // the record stores an empty string.
                this.keyBinding = new Lazy<DesktopExecutionKeyBinding>(
                    () => DesktopExecutionKeyBinding.OpenOrCreate(productId, variantId),
                    isThreadSafe: true);

                // In memory-only mode, a file left by an earlier disk-backed run is removed at
                // once.
                if (memoryOnly)
                {
                    TryDeleteCacheFile();
                }
            }

            public string KeyName
            {
                // When disabled, no key is ever opened. Otherwise the first access may create the
                // key in the key store.
                get { return enabled ? keyBinding.Value.KeyName : string.Empty; }
            }

            public string PublicKeyXml
            {
                get { return enabled ? keyBinding.Value.ExportPublicKeyXml() : string.Empty; }
            }

            /// <summary>
            /// Returns the empty string when nothing is cached, when the store is disabled, or when
            /// the file failed validation. In memory-only mode, only envelopes saved through this
            /// instance are returned.
            /// </summary>
            public string TryReadEnvelopeJson()
            {
                if (!memoryOnly)
                {
                    EnsureCacheLoaded();
                }
                lock (syncRoot)
                {
                    return cachedEnvelopeJson;
                }
            }

            public void Save(JsonElement envelope)
            {
                if (!enabled)
                {
                    return;
                }
                // Both checks run before anything is written, so a rejected envelope leaves the
                // file and memory unchanged. A non-object envelope has no properties and fails the
                // first check.
                if (string.IsNullOrWhiteSpace(ReadString(envelope, "envelopeId")))
                {
                    throw new InvalidDataException("execution key envelope 缺少 envelopeId。");
                }
                if (!string.Equals(
                    ReadString(envelope, "deviceKeyName"),
                    keyBinding.Value.KeyName,
                    StringComparison.Ordinal))
                {
                    throw new InvalidDataException("execution key envelope 与当前设备密钥不匹配。");
                }

                string serializedEnvelope = envelope.GetRawText();
                if (!memoryOnly)
                {
                    byte[] plainText = Encoding.UTF8.GetBytes(serializedEnvelope);
                    // Encrypted for the current Windows user with the machine binding entropy.
                    // TryReadRecord must pass the same entropy, or Unprotect fails and the file is
                    // deleted.
                    byte[] protectedBytes = ProtectedData.Protect(
                        plainText,
                        machineBinding.CreateEntropy(),
                        DataProtectionScope.CurrentUser);
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
                    // The plain header fields let TryReadRecord reject a record for another
                    // product, variant, entitlement version or machine without decrypting it.
                    var record = new EnvelopeRecord
                    {
                        SchemaVersion = "zallebex.execution-key-cache.v1",
                        ProductId = productId,
                        VariantId = variantId,
                        EntitlementVersion = entitlementVersion,
                        MachineBindingHash = machineBinding.LocalBindingHash,
                        ProtectedEnvelope = Convert.ToBase64String(protectedBytes),
                    };
                    File.WriteAllText(path, JsonSerializer.Serialize(record), Encoding.UTF8);
                }

                // Memory is updated only after the file write succeeds, so a failed write keeps
                // the previous cached value. Marking the cache loaded stops a later read from
                // replacing this value with the file.
                lock (syncRoot)
                {
                    cacheLoaded = true;
                    cachedEnvelopeJson = serializedEnvelope;
                }
                // Memory-only mode never writes the file, so this only removes a file that already
                // exists at the path.
                if (memoryOnly)
                {
                    TryDeleteCacheFile();
                }
            }

            /// <summary>
            /// Marks the cache loaded with an empty value, so a file that could not be deleted is
            /// not read back later by this instance.
            /// </summary>
            public void Clear()
            {
                if (!memoryOnly)
                {
                    TryDeleteCacheFile();
                }
                lock (syncRoot)
                {
                    cacheLoaded = true;
                    cachedEnvelopeJson = string.Empty;
                }
            }

            public void Dispose()
            {
                // Checking IsValueCreated avoids opening or creating a key just to dispose it.
                if (keyBinding.IsValueCreated)
                {
                    keyBinding.Value.Dispose();
                }
            }

            /// <summary>
            /// Loads at most once per instance, under the lock, so concurrent first readers wait
            /// for a single load. The flag is set before reading, so a failed or rejected read is
            /// not retried.
            /// </summary>
            private void EnsureCacheLoaded()
            {
                lock (syncRoot)
                {
                    if (cacheLoaded)
                    {
                        return;
                    }
                    cacheLoaded = true;
                    if (!enabled || memoryOnly)
                    {
                        return;
                    }

                    EnvelopeRecord record = TryReadRecord();
                    if (record != null)
                    {
                        cachedEnvelopeJson = record.EnvelopeJson;
                    }
                }
            }

            /// <summary>
            /// A header mismatch returns null but keeps the file. A wrong device key name, or any
            /// failure in decoding, decrypting, parsing or opening the device key, deletes the
            /// file.
            /// </summary>
            private EnvelopeRecord TryReadRecord()
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                try
                {
                    EnvelopeRecord record = JsonSerializer.Deserialize<EnvelopeRecord>(
                        File.ReadAllText(path, Encoding.UTF8));
                    if (record == null ||
                        record.SchemaVersion != "zallebex.execution-key-cache.v1" ||
                        record.ProductId != productId ||
                        record.VariantId != variantId ||
                        record.EntitlementVersion != entitlementVersion ||
                        record.MachineBindingHash != machineBinding.LocalBindingHash)
                    {
                        return null;
                    }

                    // Unprotect throws for data protected by another user or with different
                    // entropy, and the catch below then deletes the file.
                    byte[] protectedBytes = Convert.FromBase64String(record.ProtectedEnvelope);
                    byte[] plainText = ProtectedData.Unprotect(
                        protectedBytes,
                        machineBinding.CreateEntropy(),
                        DataProtectionScope.CurrentUser);
                    record.EnvelopeJson = Encoding.UTF8.GetString(plainText);
                    using (JsonDocument document = JsonDocument.Parse(record.EnvelopeJson))
                    {
                        // A matching key name shows the envelope was issued for the current device
                        // key. After a move to a new key version the names differ, and the stale
                        // file is removed.
                        if (!string.Equals(
                            ReadString(document.RootElement, "deviceKeyName"),
                            keyBinding.Value.KeyName,
                            StringComparison.Ordinal))
                        {
                            TryDeleteCacheFile();
                            return null;
                        }
                    }
                    return record;
                }
                catch
                {
                    TryDeleteCacheFile();
                    return null;
                }
            }

            /// <summary>
            /// All errors, such as a locked file or denied access, are swallowed, so callers cannot
            /// tell whether the file is gone.
            /// </summary>
            private void TryDeleteCacheFile()
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns empty for a non-object element, a missing property, or a non-string value,
            /// so a number or null under the name both give the empty string.
            /// </summary>
            private static string ReadString(JsonElement element, string propertyName)
            {
                JsonElement value;
                return element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty(propertyName, out value) &&
                    value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? string.Empty
                        : string.Empty;
            }

            /// <summary>
            /// Serialized with default System.Text.Json options, so property names appear exactly
            /// as declared.
            /// </summary>
            private sealed class EnvelopeRecord
            {
                public string SchemaVersion { get; set; } = string.Empty;
                public string ProductId { get; set; } = string.Empty;
                public string VariantId { get; set; } = string.Empty;
                public string EntitlementVersion { get; set; } = string.Empty;
                public string MachineBindingHash { get; set; } = string.Empty;
                public string ProtectedEnvelope { get; set; } = string.Empty;

                /// <summary>
                /// Holds the decrypted envelope in memory only; the ignore attribute keeps the
                /// plaintext out of the file.
                /// </summary>
                [JsonIgnore]
                public string EnvelopeJson { get; set; } = string.Empty;
            }
        }
}
