/*
 * Turns an exec pack's local execution section into an encrypted envelope and back. Protect
 * serializes the section to JSON, gzips it and encrypts it with AES-GCM. The key is derived by
 * HKDF from a fixed root secret and a random salt, and the pack's identity fields serve as
 * associated data. On load, the Unprotect methods go through GetSection, which decrypts once per
 * document instance through a weak-keyed cache and checks every field and reference; each method
 * then looks a single entry up by its reference as stored. The class also builds placeholder
 * execution definitions for protected actions, taking hint flags from any bridgeRoute data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Contracts.Packs
{
    public static class ExecPackLocalExecutionProtector
    {
        /// <summary>
        /// Checked by ValidateEnvelope and also written into the associated data, so changing this
        /// string makes every envelope produced earlier fail to load; the same holds for the
        /// algorithm, derivation, compression and section id constants.
        /// </summary>
        public const string EnvelopeSchemaVersion = "zallebex.exec-pack.local-execution-envelope.v2";
        /// <summary>
        /// Stamped onto the section by Protect and required again after decryption, because it
        /// lives inside the encrypted JSON.
        /// </summary>
        public const string SectionSchemaVersion = "zallebex.exec-pack.local-execution-section.v1";
        public const string Algorithm = "aes-256-gcm";
        public const string KeyDerivation = "hkdf-sha256";
        public const string Compression = "gzip";
        public const string SectionId = "free-execution";
        /// <summary>
        /// Used as the Mode of placeholder definitions, and also as the AdditionalData key that
        /// CreatePlaceholderMetadata reads route hints from.
        /// </summary>
        public const string PlaceholderMode = "bridgeRoute";
        /// <summary>
        /// IsPlaceholderExecution recognises a placeholder only by this key holding a JSON object.
        /// </summary>
        public const string PlaceholderPropertyName = "protectedBridgeRoute";
        public const string CompatibilityProbePlaceholderQuery = "protected:compatibility-probe";
        public const string ProtectedDynamicCatalogRuntimeConfigurationPropertyName = "protectedDynamicCatalogRuntimeConfiguration";
        private const string LocalRootSecret = "LOCAL_ROOT_SECRET_PLACEHOLDER";
        /// <summary>
        /// Length of the random salt, and DeriveKey reuses it as the derived key length, giving a
        /// 32-byte AES-256 key.
        /// </summary>
        private const int SaltByteCount = 32;
        /// <summary>
        /// 32 MiB cap on gzip output, enforced while streaming in Decompress.
        /// </summary>
        private const int MaximumDecompressedPayloadBytes = 32 * 1024 * 1024;
        /// <summary>
        /// UTF-8 without a byte order mark that throws on invalid input instead of substituting
        /// characters; used for the associated data and the root secret bytes.
        /// </summary>
        private static readonly Encoding Utf8Encoding = new UTF8Encoding(false, true);
        /// <summary>
        /// Shared by Protect and UnprotectSection, so section properties are written camelCase and
        /// read back case-insensitively; non-ASCII text is left unescaped.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };
        /// <summary>
        /// Keys are document instances compared by reference, and an entry is dropped when its
        /// document is collected; a document changed after its first lookup keeps getting the
        /// section decrypted at that time.
        /// </summary>
        private static readonly ConditionalWeakTable<ExecPackDocument, Lazy<ExecPackLocalExecutionSection>> SectionCache =
            new ConditionalWeakTable<ExecPackDocument, Lazy<ExecPackLocalExecutionSection>>();

        public static ExecPackLocalExecutionEnvelope Protect(
            ExecPackDocument execPack,
            ExecPackLocalExecutionSection section)
        {
            if (execPack == null)
            {
                throw new ArgumentNullException("execPack");
            }

            // A section with no entries is refused here, and UnprotectSection applies the same
            // check after decryption, so a valid envelope always carries at least one entry.
            if (section == null || !section.HasEntries)
            {
                throw new ArgumentException("本地执行 section 不能为空。", "section");
            }

            // Mutates the caller's section so that the serialized JSON carries the version that
            // loading requires.
            section.SchemaVersion = SectionSchemaVersion;
            // Null identity fields are stored as empty strings, and RequireEquals treats null and
            // empty alike, so the pack still matches on load. Product version prefers the build
            // version, the same precedence ValidateEnvelope uses. Each call gets a fresh 32-byte
            // salt, and so a fresh key, plus a 12-byte nonce.
            var envelope = new ExecPackLocalExecutionEnvelope
            {
                SchemaVersion = EnvelopeSchemaVersion,
                Algorithm = Algorithm,
                KeyDerivation = KeyDerivation,
                Compression = Compression,
                ProtectionMode = "local",
                ProductId = execPack.ProductId ?? string.Empty,
                VariantId = execPack.VariantId ?? string.Empty,
                ProductVersion = execPack.ProductBuildVersion ?? execPack.ProductVersion ?? string.Empty,
                RuntimeFamily = execPack.RuntimeFamily ?? string.Empty,
                TargetProcess = execPack.TargetProcess ?? string.Empty,
                RuntimePassSigningKeyId = execPack.RuntimePassSigningKeyId ?? string.Empty,
                SectionId = SectionId,
                Salt = Convert.ToBase64String(ProductPackCrypto.CreateRandomBytes(SaltByteCount)),
                Nonce = Convert.ToBase64String(ProductPackCrypto.CreateRandomBytes(12))
            };

            // Declared before the try so the finally block can zero whichever buffers were created
            // before a failure.
            byte[] plaintext = null;
            byte[] compressed = null;
            byte[] salt = null;
            byte[] nonce = null;
            byte[] associatedData = null;
            byte[] derivedKey = null;
            byte[] payload = null;
            byte[] tag = null;
            try
            {
                // Order matters: JSON, then gzip, then encryption; UnprotectSection reverses it by
                // decrypting and then decompressing.
                plaintext = JsonSerializer.SerializeToUtf8Bytes(section, SerializerOptions);
                compressed = Compress(plaintext);
                // Salt and nonce are decoded back from the envelope strings, so the bytes used
                // here are exactly those a loader will read, with their lengths checked.
                salt = DecodeBase64(envelope.Salt, "salt", SaltByteCount);
                nonce = DecodeBase64(envelope.Nonce, "nonce", 12);
                // The associated data is also the HKDF info, so the key depends on the identity
                // fields too; changing any of them after this point breaks both the key and the
                // tag.
                associatedData = BuildAssociatedData(envelope);
                derivedKey = DeriveKey(salt, associatedData);
                // The tag is returned separately from the ciphertext, and both are stored as
                // Base64 strings before the finally block zeroes the raw arrays.
                payload = WindowsAesGcm.Encrypt(derivedKey, nonce, compressed, associatedData, out tag);
                envelope.Payload = Convert.ToBase64String(payload);
                envelope.Tag = Convert.ToBase64String(tag);
                return envelope;
            }
            finally
            {
                Clear(plaintext);
                Clear(compressed);
                Clear(salt);
                Clear(nonce);
                Clear(associatedData);
                Clear(derivedKey);
                Clear(payload);
                Clear(tag);
            }
        }

        public static FeatureActionExecutionDefinition UnprotectAction(
            ExecPackDocument execPack,
            ExecPackFeatureAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            // A blank reference throws here rather than reaching the section lookup.
            string reference = RequireReference(action.LocalExecutionReference, "action");
            // Throws InvalidDataException when the pack has no envelope or any check fails; after
            // the first call the section for this document comes from the cache.
            var section = GetSection(execPack);
            FeatureActionExecutionDefinition execution;
            // A key mapped to a null definition is treated the same as a missing key.
            if (!section.Actions.TryGetValue(reference, out execution) || execution == null)
            {
                throw new InvalidDataException("本地执行 section 缺少 action 引用。");
            }

            return execution;
        }

        public static string UnprotectCompatibilityQuery(
            ExecPackDocument execPack,
            ExecPackCompatibilityProbe probe)
        {
            if (probe == null)
            {
                throw new ArgumentNullException("probe");
            }

            string reference = RequireReference(probe.LocalExecutionReference, "compatibility query");
            var section = GetSection(execPack);
            string query;
            if (!section.CompatibilityQueries.TryGetValue(reference, out query))
            {
                throw new InvalidDataException("本地执行 section 缺少 compatibility query 引用。");
            }

            // Unlike actions, a key that is present with a null query is accepted and returned as
            // an empty string.
            return query ?? string.Empty;
        }

        public static ExecPackDynamicCatalogRuntimeConfiguration UnprotectDynamicCatalogConfiguration(
            ExecPackDocument execPack,
            ExecPackDynamicCatalog catalog)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException("catalog");
            }

            // Catalogs without a reference read their configuration from plain AdditionalData, so
            // this path never touches the envelope and also works for a pack that has none.
            if (string.IsNullOrWhiteSpace(catalog.LocalExecutionReference))
            {
                return ExecPackDynamicCatalogRuntimeConfiguration.FromAdditionalData(catalog.AdditionalData);
            }

            string reference = RequireReference(catalog.LocalExecutionReference, "dynamic catalog");
            var section = GetSection(execPack);
            ExecPackDynamicCatalogRuntimeConfiguration configuration;
            if (!section.DynamicCatalogConfigurations.TryGetValue(reference, out configuration)
                || configuration == null)
            {
                throw new InvalidDataException("本地执行 section 缺少 dynamic catalog 引用。");
            }

            return configuration;
        }

        /// <summary>
        /// A null action gives false; otherwise it is enough to have either a local reference or a
        /// ProtectedExecution with a non-blank payload.
        /// </summary>
        public static bool HasProtectedExecution(ExecPackFeatureAction action)
        {
            return action != null
                && (!string.IsNullOrWhiteSpace(action.LocalExecutionReference)
                    || (action.ProtectedExecution != null
                        && !string.IsNullOrWhiteSpace(action.ProtectedExecution.Payload)));
        }

        /// <summary>
        /// Only the local reference counts for catalogs, matching the branch taken in
        /// UnprotectDynamicCatalogConfiguration.
        /// </summary>
        public static bool HasProtectedDynamicCatalogRuntimeConfiguration(ExecPackDynamicCatalog catalog)
        {
            return catalog != null
                && !string.IsNullOrWhiteSpace(catalog.LocalExecutionReference);
        }

        /// <summary>
        /// Both action and execution may be null. A null action leaves every identity field empty,
        /// and execution only contributes optional route hints.
        /// </summary>
        public static FeatureActionExecutionDefinition CreatePlaceholderExecution(
            ExecPackFeatureAction action,
            string runtimeFamily,
            FeatureActionExecutionDefinition execution = null)
        {
            // Without bridgeRoute data in execution, every hint flag is false and every hint
            // string is empty.
            var metadata = CreatePlaceholderMetadata(execution);
            // A local reference selects the envelope schema version; otherwise the version comes
            // from ProtectedExecution, or is empty.
            var placeholder = new
            {
                schemaVersion = string.IsNullOrWhiteSpace(action?.LocalExecutionReference)
                    ? (action?.ProtectedExecution?.SchemaVersion ?? string.Empty)
                    : EnvelopeSchemaVersion,
                protectedRoute = true,
                protectionMode = action?.ProtectedExecution?.ProtectionMode ?? "local",
                localExecutionReference = action?.LocalExecutionReference ?? string.Empty,
                contentKeyId = action?.ProtectedExecution?.ContentKeyId ?? string.Empty,
                gateDigest = action?.ProtectedExecution?.LicenseGateDigest ?? string.Empty,
                actionId = action?.ActionId ?? string.Empty,
                featureId = action?.FeatureId ?? string.Empty,
                licenseGate = action?.LicenseGate ?? string.Empty,
                runtimeFamily = runtimeFamily ?? string.Empty,
                actionType = metadata.ActionType,
                freeze = metadata.Freeze,
                read = metadata.Read,
                invoke = metadata.Invoke,
                writeWhenToggleOff = metadata.WriteWhenToggleOff,
                deferUntilTargetAvailable = metadata.DeferUntilTargetAvailable,
                recoverableTarget = metadata.RecoverableRuntimeQuery,
                compatibilityPlanId = metadata.CompatibilityPlanId,
                payloadSha256 = action?.ProtectedExecution?.PayloadSha256 ?? string.Empty
            };

            return new FeatureActionExecutionDefinition
            {
                Mode = PlaceholderMode,
                Reason = "protected-gated-route",
                AdditionalData =
                {
                    [PlaceholderPropertyName] = ToJsonElement(placeholder)
                }
            };
        }

        /// <summary>
        /// Detection is by data shape only: a null definition, a missing key or a key holding a
        /// non-object value all give false.
        /// </summary>
        public static bool IsPlaceholderExecution(FeatureActionExecutionDefinition execution)
        {
            JsonElement value;
            return execution?.AdditionalData != null
                   && execution.AdditionalData.TryGetValue(PlaceholderPropertyName, out value)
                   && value.ValueKind == JsonValueKind.Object;
        }

        /// <summary>
        /// Calls the uncached path, so each call decrypts again and SectionCache is neither read
        /// nor filled.
        /// </summary>
        internal static ExecPackLocalExecutionSection UnprotectSectionForTesting(ExecPackDocument execPack)
        {
            return UnprotectSection(execPack);
        }

        private static ExecPackLocalExecutionSection GetSection(ExecPackDocument execPack)
        {
            if (execPack == null)
            {
                throw new ArgumentNullException("execPack");
            }

            // GetValue keeps one Lazy per document, and ExecutionAndPublication lets only one
            // thread run UnprotectSection. Lazy in this mode also caches a thrown exception, so a
            // document that failed to decrypt keeps failing with the same exception.
            return SectionCache.GetValue(execPack, pack => new Lazy<ExecPackLocalExecutionSection>(
                () => UnprotectSection(pack),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        private static ExecPackLocalExecutionSection UnprotectSection(ExecPackDocument execPack)
        {
            // A null pack and a missing envelope both end here with InvalidDataException, not
            // ArgumentNullException.
            var envelope = execPack?.LocalExecutionEnvelope;
            if (envelope == null)
            {
                throw new InvalidDataException("exec.pack 缺少本地执行 envelope。");
            }

            // Identity and algorithm fields are checked against the pack before any decoding, so
            // an envelope belonging to another product fails with a message naming the field, not
            // with a tag mismatch.
            ValidateEnvelope(execPack, envelope);

            byte[] payload = null;
            byte[] nonce = null;
            byte[] ciphertext = null;
            byte[] tag = null;
            byte[] aad = null;
            byte[] derivedKey = null;
            byte[] compressed = null;
            byte[] plaintext = null;
            try
            {
                // Here payload holds the decoded 32-byte salt, not the ciphertext. The ciphertext
                // only has to be non-empty, while the tag must be exactly 16 bytes.
                payload = DecodeBase64(envelope.Salt, "salt", SaltByteCount);
                nonce = DecodeBase64(envelope.Nonce, "nonce", 12);
                ciphertext = DecodeBase64(envelope.Payload, "payload");
                tag = DecodeBase64(envelope.Tag, "tag", 16);
                // Rebuilt from the stored fields, which ValidateEnvelope has just tied to the
                // pack, so key and tag are checked over the same bytes Protect used.
                aad = BuildAssociatedData(envelope);
                derivedKey = DeriveKey(payload, aad);
                compressed = WindowsAesGcm.Decrypt(derivedKey, nonce, ciphertext, aad, tag);
                plaintext = Decompress(compressed);
                var section = JsonSerializer.Deserialize<ExecPackLocalExecutionSection>(
                    plaintext,
                    SerializerOptions);
                // A JSON null payload deserializes to null and is rejected here just like an empty
                // section.
                if (section == null || !section.HasEntries)
                {
                    throw new InvalidDataException("本地执行 section 为空。");
                }

                RequireEquals("section schemaVersion", section.SchemaVersion, SectionSchemaVersion);
                // Every reference the pack declares must resolve now, so a missing entry fails the
                // whole load rather than a later lookup.
                ValidateReferences(execPack, section);
                return section;
            }
            catch (InvalidDataException)
            {
                // Messages from the checks above pass through unwrapped.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, such as malformed JSON or a decryption error, becomes a
                // single InvalidDataException with the cause kept as inner exception, so callers
                // only need to catch one type.
                throw new InvalidDataException("本地执行 envelope 解密或校验失败。", exception);
            }
            finally
            {
                Clear(payload);
                Clear(nonce);
                Clear(ciphertext);
                Clear(tag);
                Clear(aad);
                Clear(derivedKey);
                Clear(compressed);
                Clear(plaintext);
            }
        }

        private static void ValidateEnvelope(ExecPackDocument execPack, ExecPackLocalExecutionEnvelope envelope)
        {
            RequireEquals("schemaVersion", envelope.SchemaVersion, EnvelopeSchemaVersion);
            RequireEquals("algorithm", envelope.Algorithm, Algorithm);
            RequireEquals("keyDerivation", envelope.KeyDerivation, KeyDerivation);
            RequireEquals("compression", envelope.Compression, Compression);
            RequireEquals("protectionMode", envelope.ProtectionMode, "local");
            // Identity fields must equal the current pack's values, using ordinal comparison.
            RequireEquals("productId", envelope.ProductId, execPack.ProductId);
            RequireEquals("variantId", envelope.VariantId, execPack.VariantId);
            // Uses the same build-version-first precedence as Protect.
            RequireEquals(
                "productVersion",
                envelope.ProductVersion,
                execPack.ProductBuildVersion ?? execPack.ProductVersion);
            RequireEquals("runtimeFamily", envelope.RuntimeFamily, execPack.RuntimeFamily);
            RequireEquals("targetProcess", envelope.TargetProcess, execPack.TargetProcess);
            RequireEquals("runtimePassSigningKeyId", envelope.RuntimePassSigningKeyId, execPack.RuntimePassSigningKeyId);
            RequireEquals("sectionId", envelope.SectionId, SectionId);
        }

        /// <summary>
        /// The input key material is the UTF-8 root secret, the salt is the envelope salt, and the
        /// info is the associated data. The output is a 32-byte key, and the secret bytes are
        /// zeroed after use.
        /// </summary>
        private static byte[] DeriveKey(byte[] salt, byte[] associatedData)
        {
            byte[] rootSecret = Utf8Encoding.GetBytes(LocalRootSecret);
            try
            {
                return HkdfSha256.DeriveKey(rootSecret, salt, associatedData, SaltByteCount);
            }
            finally
            {
                Clear(rootSecret);
            }
        }

        private static void ValidateReferences(
            ExecPackDocument execPack,
            ExecPackLocalExecutionSection section)
        {
            // Missing lists and null items are skipped, blank references need no entry, and
            // references are matched as stored, without trimming.
            var actions = execPack.FeatureActions ?? new List<ExecPackFeatureAction>();
            foreach (var action in actions)
            {
                if (!string.IsNullOrWhiteSpace(action?.LocalExecutionReference)
                    && !section.Actions.ContainsKey(action.LocalExecutionReference))
                {
                    throw new InvalidDataException("本地执行 section 缺少 action 引用。");
                }
            }

            // Probes sit inside plans, so null lists and null items are tolerated at both levels.
            var compatibilityPlans = execPack.CompatibilityPlans ?? new List<ExecPackCompatibilityPlan>();
            foreach (var plan in compatibilityPlans)
            {
                var probes = plan?.Probes ?? new List<ExecPackCompatibilityProbe>();
                foreach (var probe in probes)
                {
                    if (!string.IsNullOrWhiteSpace(probe?.LocalExecutionReference)
                        && !section.CompatibilityQueries.ContainsKey(probe.LocalExecutionReference))
                    {
                        throw new InvalidDataException("本地执行 section 缺少 compatibility query 引用。");
                    }
                }
            }

            var dynamicCatalogs = execPack.DynamicCatalogs ?? new List<ExecPackDynamicCatalog>();
            foreach (var catalog in dynamicCatalogs)
            {
                if (!string.IsNullOrWhiteSpace(catalog?.LocalExecutionReference)
                    && !section.DynamicCatalogConfigurations.ContainsKey(catalog.LocalExecutionReference))
                {
                    throw new InvalidDataException("本地执行 section 缺少 dynamic catalog 引用。");
                }
            }
        }

        /// <summary>
        /// Field order is part of the format. Protect and UnprotectSection both call this method,
        /// and existing envelopes only load while the order and set of fields stay the same.
        /// </summary>
        private static byte[] BuildAssociatedData(ExecPackLocalExecutionEnvelope envelope)
        {
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Utf8Encoding, true))
            {
                WriteString(writer, envelope.SchemaVersion);
                WriteString(writer, envelope.Algorithm);
                WriteString(writer, envelope.KeyDerivation);
                WriteString(writer, envelope.Compression);
                WriteString(writer, envelope.ProtectionMode);
                WriteString(writer, envelope.ProductId);
                WriteString(writer, envelope.VariantId);
                WriteString(writer, envelope.ProductVersion);
                WriteString(writer, envelope.RuntimeFamily);
                WriteString(writer, envelope.TargetProcess);
                WriteString(writer, envelope.RuntimePassSigningKeyId);
                WriteString(writer, envelope.SectionId);
                // Flush pushes the writer's buffered bytes into the stream before ToArray reads
                // it.
                writer.Flush();
                return buffer.ToArray();
            }
        }

        private static byte[] Compress(byte[] value)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output usable after gzip is disposed. Disposing gzip is what
                // writes the final block and footer, so ToArray must come after this block.
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    gzip.Write(value, 0, value.Length);
                }

                return output.ToArray();
            }
        }

        private static byte[] Decompress(byte[] value)
        {
            using (var input = new MemoryStream(value, false))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress, false))
            using (var output = new MemoryStream())
            {
                // Reads in 80 KiB chunks and checks the running total before each write. Example:
                // with 32 MiB minus 1,000 bytes already written, another 81,920-byte read exceeds
                // the cap and throws before the chunk is kept.
                var buffer = new byte[81920];
                while (true)
                {
                    int read = gzip.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        break;
                    }

                    if (output.Length + read > MaximumDecompressedPayloadBytes)
                    {
                        throw new InvalidDataException("本地执行 section 解压后超过限制。");
                    }

                    output.Write(buffer, 0, read);
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// An expectedLength of -1 only requires non-empty output. Null input decodes as empty and
        /// so always fails the length check, and a wrong-length buffer is zeroed before throwing.
        /// </summary>
        private static byte[] DecodeBase64(string value, string label, int expectedLength = -1)
        {
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(value ?? string.Empty);
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("本地执行 " + label + " 不是有效 Base64。", exception);
            }

            if (decoded.Length == 0
                || (expectedLength >= 0 && decoded.Length != expectedLength))
            {
                Clear(decoded);
                throw new InvalidDataException("本地执行 " + label + " 长度非法。");
            }

            return decoded;
        }

        /// <summary>
        /// The value is returned as stored, matching ValidateReferences, and the Unprotect methods
        /// use it as the lookup key.
        /// </summary>
        private static string RequireReference(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidDataException("本地执行 " + label + " 引用为空。");
            }

            return value;
        }

        /// <summary>
        /// Null and empty count as equal, and the comparison is ordinal, so a difference in case
        /// fails.
        /// </summary>
        private static void RequireEquals(string label, string actual, string expected)
        {
            if (!string.Equals(
                    actual ?? string.Empty,
                    expected ?? string.Empty,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("本地执行 envelope " + label + " 非预期。");
            }
        }

        /// <summary>
        /// BinaryWriter.Write(int) emits a 4-byte little-endian length before the bytes, so field
        /// boundaries cannot shift: "ab" then "c" and "a" then "bc" give different bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Utf8Encoding.GetBytes(value ?? string.Empty);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Round-trips through a JSON string with default serializer options, so property names
        /// stay as declared. Clone detaches the element from the document that is disposed when the
        /// using ends.
        /// </summary>
        private static JsonElement ToJsonElement<TValue>(TValue value)
        {
            using (JsonDocument document = JsonDocument.Parse(
                JsonSerializer.Serialize(value),
                default(JsonDocumentOptions)))
            {
                return document.RootElement.Clone();
            }
        }

        /// <summary>
        /// Zeroes in place; null is ignored so finally blocks can clear buffers that were never
        /// assigned.
        /// </summary>
        private static void Clear(byte[] value)
        {
            if (value != null)
            {
                Array.Clear(value, 0, value.Length);
            }
        }

        /// <summary>
        /// Hints come from the object stored under the bridgeRoute key: its own properties are read
        /// first, then each object in its "routes" array is merged in, and non-object items are
        /// skipped. Example: an empty top-level actionType with routes
        /// [{actionType:"freeze"},{actionType:"read",read:true}] gives ActionType "freeze" with
        /// Freeze and Read both true.
        /// </summary>
        private static ProtectedPlaceholderMetadata CreatePlaceholderMetadata(FeatureActionExecutionDefinition execution)
        {
            JsonElement routeValue;
            if (execution?.AdditionalData == null
                || !execution.AdditionalData.TryGetValue(PlaceholderMode, out routeValue)
                || routeValue.ValueKind != JsonValueKind.Object)
            {
                return new ProtectedPlaceholderMetadata();
            }

            var metadata = CreatePlaceholderMetadataFromRoute(routeValue);
            JsonElement routes;
            if (TryReadProperty(routeValue, "routes", out routes) && routes.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement route in routes.EnumerateArray())
                {
                    if (route.ValueKind == JsonValueKind.Object)
                    {
                        metadata.Merge(CreatePlaceholderMetadataFromRoute(route));
                    }
                }
            }

            return metadata;
        }

        private static ProtectedPlaceholderMetadata CreatePlaceholderMetadataFromRoute(JsonElement route)
        {
            string actionType = ReadStringProperty(route, "actionType");
            // The first non-blank of route, address and runtimeQuery feeds both the invoke test
            // and the recoverable-query test.
            string runtimeRoute = FirstNonEmpty(
                ReadStringProperty(route, "route"),
                ReadStringProperty(route, "address"),
                ReadStringProperty(route, "runtimeQuery"));

            // Each flag is set by an explicit property or by a matching actionType, ignoring case;
            // read also accepts "readback".
            bool freeze = ReadBooleanProperty(route, "freeze")
                          || string.Equals(actionType, "freeze", StringComparison.OrdinalIgnoreCase);
            bool read = ReadBooleanProperty(route, "read")
                        || string.Equals(actionType, "read", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(actionType, "readback", StringComparison.OrdinalIgnoreCase);
            bool invoke = ReadBooleanProperty(route, "invoke")
                          || string.Equals(actionType, "invoke", StringComparison.OrdinalIgnoreCase)
                          || IsInvokeRoute(runtimeRoute);
            // Three property spellings all set the same defer flag.
            bool deferUntilTargetAvailable = ReadBooleanProperty(route, "deferUntilTargetAvailable")
                                             || ReadBooleanProperty(route, "deferUntilAvailable")
                                             || ReadBooleanProperty(route, "recoverableOnce");

            return new ProtectedPlaceholderMetadata
            {
                ActionType = actionType,
                Freeze = freeze,
                Read = read,
                Invoke = invoke,
                WriteWhenToggleOff = ReadBooleanProperty(route, "writeWhenToggleOff"),
                DeferUntilTargetAvailable = deferUntilTargetAvailable,
                RecoverableRuntimeQuery = HasRecoverableRuntimeQuery(runtimeRoute),
                CompatibilityPlanId = ReadStringProperty(route, "compatibilityPlanId")
            };
        }

        /// <summary>
        /// Case-insensitive substring test, so a route such as "x?target=AUTO" counts as
        /// recoverable.
        /// </summary>
        private static bool HasRecoverableRuntimeQuery(string route)
        {
            return !string.IsNullOrWhiteSpace(route)
                   && (route.IndexOf("target=auto", StringComparison.OrdinalIgnoreCase) >= 0
                       || route.IndexOf("deferUntilTargetAvailable", StringComparison.OrdinalIgnoreCase) >= 0
                       || route.IndexOf("recoverableOnce", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// "invoke" or "call" anywhere in the text counts, ignoring case.
        /// </summary>
        private static bool IsInvokeRoute(string route)
        {
            return !string.IsNullOrWhiteSpace(route)
                   && (route.IndexOf("invoke", StringComparison.OrdinalIgnoreCase) >= 0
                       || route.IndexOf("call", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// A missing property gives an empty string, and a non-string value gives its JSON text, so
        /// 5 becomes "5".
        /// </summary>
        private static string ReadStringProperty(JsonElement element, string propertyName)
        {
            JsonElement value;
            if (!TryReadProperty(element, propertyName, out value))
            {
                return string.Empty;
            }

            return value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.ToString();
        }

        /// <summary>
        /// JSON booleans are used directly. Other values are turned into text and parsed, so the
        /// string "True" counts as true while 1 or "yes" count as false.
        /// </summary>
        private static bool ReadBooleanProperty(JsonElement element, string propertyName)
        {
            JsonElement value;
            if (!TryReadProperty(element, propertyName, out value))
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
            {
                return value.GetBoolean();
            }

            bool parsed;
            return bool.TryParse(value.ToString(), out parsed) && parsed;
        }

        /// <summary>
        /// Linear scan over names ignoring case. With duplicate names the first match wins, and a
        /// non-object element never matches.
        /// </summary>
        private static bool TryReadProperty(JsonElement element, string propertyName, out JsonElement value)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        value = property.Value;
                        return true;
                    }
                }
            }

            value = default(JsonElement);
            return false;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, otherwise an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Hints that are copied into the placeholder JSON. Merge keeps the first non-blank strings
        /// and ORs every flag, so a flag set by any route stays set.
        /// </summary>
        private sealed class ProtectedPlaceholderMetadata
        {
            public string ActionType { get; set; } = string.Empty;

            public bool Freeze { get; set; }

            public bool Read { get; set; }

            public bool Invoke { get; set; }

            public bool WriteWhenToggleOff { get; set; }

            public bool DeferUntilTargetAvailable { get; set; }

            public bool RecoverableRuntimeQuery { get; set; }

            public string CompatibilityPlanId { get; set; } = string.Empty;

            public void Merge(ProtectedPlaceholderMetadata other)
            {
                if (other == null)
                {
                    return;
                }

                ActionType = FirstNonEmpty(ActionType, other.ActionType);
                Freeze = Freeze || other.Freeze;
                Read = Read || other.Read;
                Invoke = Invoke || other.Invoke;
                WriteWhenToggleOff = WriteWhenToggleOff || other.WriteWhenToggleOff;
                DeferUntilTargetAvailable = DeferUntilTargetAvailable || other.DeferUntilTargetAvailable;
                RecoverableRuntimeQuery = RecoverableRuntimeQuery || other.RecoverableRuntimeQuery;
                CompatibilityPlanId = FirstNonEmpty(CompatibilityPlanId, other.CompatibilityPlanId);
            }
        }
    }
}
