/*
 * Converts a RuntimeContextPackDocument to a pack and back. Write always produces the generic
 * sealed container through SealedProductPackCodec with pack kind runtime-context-pack. Read
 * accepts either that sealed form or this class's own envelope, which Encode builds and Decode
 * checks. The envelope path derives its encryption and MAC keys from PackSecret plus the header's
 * product id, variant id, product version and salt, so any change to those header fields changes
 * the keys. ValidateDocument runs before every write and after every read path, so required fields
 * are checked in both directions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZalleBex.Contracts.Packs
{
    // runtime-context.pack 是 second-gen manifest-only bridge 的加密/完整性内容件。runner 只能解密
    // 本版本 payload，且必须同时核对产品标识、gzip 内容、AES 密文和 HMAC；任一失败都精确拒绝。
    public sealed class RuntimeContextPackCodec
    {
        /// <summary>
        /// Identifies this class's own envelope format. Decode rejects any other packVersion, and
        /// the value is the first line of the MAC input, so the MAC covers it too.
        /// </summary>
        private const string ContainerVersion = "zallebex.runtime-context-pack.container.v1";
        /// <summary>
        /// Required value of both the document's SchemaVersion and the header's SchemaVersion.
        /// Write fills it in when the document leaves it blank, and it is passed to the sealed
        /// codec as the payload version.
        /// </summary>
        private const string PayloadVersion = "zallebex.runtime-context-pack.v1";
        /// <summary>
        /// Required SchemaVersion of the nested runtime context. ValidateDocument checks it on the
        /// document, and Decode also checks the header's copy.
        /// </summary>
        private const string RuntimeContextVersion = "trainer-platform.runtime-context.v1";
        /// <summary>
        /// Pack kind handed to SealedProductPackCodec. That codec mixes it into key derivation, so
        /// a sealed pack written under another kind will not verify here.
        /// </summary>
        private const string SealedPackKind = "runtime-context-pack";
        /// <summary>
        /// Key material for this class's own envelope. ProductPackCrypto.DeriveKeys combines it
        /// with the header's product fields and salt, so changing it makes every existing envelope
        /// fail the MAC check.
        /// </summary>
        private const string PackSecret = "ZalleBex.RuntimeContextPack.v1.LocalSeal";
        /// <summary>
        /// Shared by encoding and decoding. Names are written in camelCase and read
        /// case-insensitively, and the relaxed encoder keeps characters such as Chinese text
        /// unescaped in the JSON.
        /// </summary>
        private readonly JsonSerializerOptions serializerOptions;

        public RuntimeContextPackCodec()
        {
            serializerOptions = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                WriteIndented = true
            };
        }

        /// <summary>
        /// Builds the envelope in this order: validate the document, stamp GeneratedAtUtc if it is
        /// unset, draw a fresh salt and IV, copy identifying fields into a plaintext header,
        /// encrypt the document JSON, then compute a MAC over header and payload. The caller's
        /// document is changed when its timestamp is default.
        /// </summary>
        public RuntimeContextPackEnvelope Encode(RuntimeContextPackDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // Validation runs before the timestamp default is applied, so an invalid document is
            // rejected without being modified.
            ValidateDocument(document);
            if (document.GeneratedAtUtc == default(DateTime))
            {
                document.GeneratedAtUtc = DateTime.UtcNow;
            }

            // A new random salt and IV on every call mean two encodings of the same document
            // differ in both keys and ciphertext.
            byte[] salt = ProductPackCrypto.CreateRandomBytes(16);
            byte[] iv = ProductPackCrypto.CreateRandomBytes(16);
            // ValidateDocument has already rejected a null RuntimeContext, so this fallback only
            // guards the property reads below.
            ProductRuntimeContextDocument runtimeContext = document.RuntimeContext ?? new ProductRuntimeContextDocument();
            // Every copied value turns null into an empty string, so the MAC input never holds
            // null. Compression, Encryption, Integrity and KeyDerivation are not assigned here and
            // keep the values the header type gives them.
            RuntimeContextPackHeader header = new RuntimeContextPackHeader
            {
                SchemaVersion = document.SchemaVersion,
                GeneratedAtUtc = document.GeneratedAtUtc,
                ProductId = document.ProductId ?? String.Empty,
                VariantId = document.VariantId ?? String.Empty,
                ProductVersion = document.ProductVersion ?? String.Empty,
                RuntimeContextSchemaVersion = runtimeContext.SchemaVersion ?? String.Empty,
                SourceProfileId = runtimeContext.Source == null ? String.Empty : runtimeContext.Source.ProfileId ?? String.Empty,
                RuntimeFamily = runtimeContext.Runtime == null ? String.Empty : runtimeContext.Runtime.Family ?? String.Empty,
                RuntimeArchitecture = runtimeContext.Runtime == null ? String.Empty : runtimeContext.Runtime.Architecture ?? String.Empty,
                TargetProcess = runtimeContext.Runtime == null ? String.Empty : runtimeContext.Runtime.TargetProcess ?? String.Empty,
                BundleId = runtimeContext.Bridge == null ? String.Empty : runtimeContext.Bridge.BundleId ?? String.Empty,
                ContentHash = runtimeContext.Integrity == null ? String.Empty : runtimeContext.Integrity.ContentHash ?? String.Empty,
                Salt = Convert.ToBase64String(salt),
                Iv = Convert.ToBase64String(iv)
            };
            // Decode re-derives the keys from these same header fields, so the header must reach
            // Decode unchanged.
            ProductPackKeys keys = ProductPackCrypto.DeriveKeys(
                PackSecret,
                header.ProductId,
                header.VariantId,
                header.ProductVersion,
                header.Salt);
            // The whole document is serialized, including the fields copied into the header, so
            // Decode can compare the two copies after decryption.
            string payload = ProductPackCrypto.EncodeCompressedEncryptedJson(document, serializerOptions, keys.EncryptionKey, iv);
            // The MAC covers the container version, every header field and the payload, so editing
            // any of them after encoding makes Decode fail.
            string macData = BuildMacData(header, payload);
            return new RuntimeContextPackEnvelope
            {
                PackVersion = ContainerVersion,
                Header = header,
                Payload = payload,
                Mac = ProductPackCrypto.ComputeMac(macData, keys.MacKey)
            };
        }

        /// <summary>
        /// Checks run from cheapest to costliest: version strings and algorithm labels, then the
        /// MAC, then decryption, then the document's own fields and their match with the header.
        /// Decryption only happens once the MAC matches. All string comparisons ignore case.
        /// </summary>
        public RuntimeContextPackDocument Decode(RuntimeContextPackEnvelope envelope)
        {
            if (envelope == null)
            {
                throw new ArgumentNullException("envelope");
            }
            if (!String.Equals(envelope.PackVersion, ContainerVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("runtime-context.pack container version 非预期: " + envelope.PackVersion);
            }

            // A missing header becomes a new default header, so the checks below run on default
            // values instead of hitting a null reference.
            RuntimeContextPackHeader header = envelope.Header ?? new RuntimeContextPackHeader();
            if (!String.Equals(header.SchemaVersion, PayloadVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("runtime-context.pack payload version 非预期: " + header.SchemaVersion);
            }
            if (!String.Equals(header.RuntimeContextSchemaVersion, RuntimeContextVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("runtime-context.pack runtime context version 非预期: " + header.RuntimeContextSchemaVersion);
            }
            // Key derivation is not checked here, although its label is part of the MAC input.
            if (!String.Equals(header.Compression, "gzip", StringComparison.OrdinalIgnoreCase)
                || !String.Equals(header.Encryption, "aes-256-cbc", StringComparison.OrdinalIgnoreCase)
                || !String.Equals(header.Integrity, "hmac-sha256", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("runtime-context.pack 算法声明非预期。");
            }

            ProductPackKeys keys = ProductPackCrypto.DeriveKeys(
                PackSecret,
                header.ProductId,
                header.VariantId,
                header.ProductVersion,
                header.Salt);
            // A missing payload counts as empty, which matches BuildMacData's handling of null.
            if (!ProductPackCrypto.FixedTimeEqualsBase64(
                ProductPackCrypto.ComputeMac(BuildMacData(header, envelope.Payload ?? String.Empty), keys.MacKey),
                envelope.Mac))
            {
                throw new InvalidDataException("runtime-context.pack 完整性校验失败。");
            }

            string json = ProductPackCrypto.DecodeCompressedEncryptedJson(
                envelope.Payload ?? String.Empty,
                keys.EncryptionKey,
                header.Iv ?? String.Empty);
            // The JSON literal null deserializes to null, which the next check rejects.
            RuntimeContextPackDocument document = JsonSerializer.Deserialize<RuntimeContextPackDocument>(json, serializerOptions);
            if (document == null)
            {
                throw new InvalidDataException("runtime-context.pack payload 为空。");
            }
            // The decrypted content is validated in full, because the header only holds copies of
            // some of its fields.
            ValidateDocument(document);
            // The keys came from the header copies, so this check ties the decrypted content to
            // the identity it was opened under. Example: a header with productId "a" and a payload
            // with productId "b" is rejected even though the MAC passed.
            if (!String.Equals(document.ProductId, header.ProductId, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(document.VariantId, header.VariantId, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(document.ProductVersion, header.ProductVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("runtime-context.pack header 与 payload 产品标识不一致。");
            }
            return document;
        }

        /// <summary>
        /// Writes a generic sealed pack, not this class's own envelope. SchemaVersion and
        /// GeneratedAtUtc are filled in on the caller's object when they are blank or default, then
        /// the document is validated and handed to SealedProductPackCodec.
        /// </summary>
        public void Write(string outputPath, RuntimeContextPackDocument document)
        {
            if (String.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("outputPath 不能为空。", "outputPath");
            }
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // Only a blank SchemaVersion is defaulted. A non-blank but different value is kept,
            // and ValidateDocument then rejects it.
            if (String.IsNullOrWhiteSpace(document.SchemaVersion))
            {
                document.SchemaVersion = PayloadVersion;
            }
            if (document.GeneratedAtUtc == default(DateTime))
            {
                document.GeneratedAtUtc = DateTime.UtcNow;
            }

            // Path.GetDirectoryName returns an empty value for a bare file name, and then no
            // folder is created.
            string directory = Path.GetDirectoryName(outputPath);
            if (!String.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            ValidateDocument(document);
            SealedProductPackCodec codec = new SealedProductPackCodec();
            codec.Write(
                outputPath,
                document,
                SealedPackKind,
                PayloadVersion,
                document.ProductId,
                document.VariantId,
                document.ProductVersion);
        }

        /// <summary>
        /// Reads either format. A sealed container is recognized by its packVersion and opened
        /// through SealedProductPackCodec. Any other text is parsed as this class's envelope and
        /// passed to Decode.
        /// </summary>
        public RuntimeContextPackDocument Read(string packPath)
        {
            if (String.IsNullOrWhiteSpace(packPath))
            {
                throw new ArgumentException("packPath 不能为空。", "packPath");
            }
            string json = File.ReadAllText(packPath);
            // Runs on the raw text, before any parsing. The last argument labels the file in
            // messages.
            ProductPackInstallationGuard.RequireSealedPackIfInstalled(packPath, json, "runtime-context.pack");
            if (SealedProductPackCodec.IsSealedPackJson(json))
            {
                SealedProductPackCodec sealedCodec = new SealedProductPackCodec();
                // The sealed codec checks only kind, versions, algorithm labels and MAC, so the
                // required-field check here covers what Decode's identity checks cover on the
                // other path.
                RuntimeContextPackDocument sealedDocument = sealedCodec.DecodeOrReadLegacy<RuntimeContextPackDocument>(
                    json,
                    SealedPackKind,
                    PayloadVersion);
                ValidateDocument(sealedDocument);
                return sealedDocument;
            }
            // JSON of another shape deserializes to an envelope whose PackVersion fails Decode's
            // first check, and a literal null reaches Decode's null guard.
            RuntimeContextPackEnvelope envelope = JsonSerializer.Deserialize<RuntimeContextPackEnvelope>(json, serializerOptions);
            return Decode(envelope);
        }

        /// <summary>
        /// Version strings are checked first and the first mismatch throws. After that, all missing
        /// required fields are collected into one message. Example: a blank productId and no Bridge
        /// object give "productId, runtimeContext.bridge.protocolVersion,
        /// runtimeContext.bridge.bundleId, runtimeContext.bridge.minBundleVersion". ContentHash is
        /// copied into the header but is not required.
        /// </summary>
        private static void ValidateDocument(RuntimeContextPackDocument document)
        {
            if (!String.Equals(document.SchemaVersion, PayloadVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("runtime-context.pack payload version 非预期: " + document.SchemaVersion);
            }
            ProductRuntimeContextDocument runtimeContext = document.RuntimeContext;
            if (runtimeContext == null)
            {
                throw new InvalidDataException("runtime-context.pack 缺少 runtimeContext。");
            }
            if (!String.Equals(runtimeContext.SchemaVersion, RuntimeContextVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("runtime-context.pack 包含非预期 runtime context: " + runtimeContext.SchemaVersion);
            }
            // RequireField returns the field path for a null, empty or whitespace value and an
            // empty string otherwise. The Where keeps only the paths, in this listed order.
            var missing = new[]
            {
                RequireField(document.ProductId, "productId"),
                RequireField(document.VariantId, "variantId"),
                RequireField(document.ProductVersion, "productVersion"),
                RequireField(runtimeContext.Source == null ? null : runtimeContext.Source.ProfileId, "runtimeContext.source.profileId"),
                RequireField(runtimeContext.Source == null ? null : runtimeContext.Source.SourceFactHash, "runtimeContext.source.sourceFactHash"),
                RequireField(runtimeContext.Runtime == null ? null : runtimeContext.Runtime.Family, "runtimeContext.runtime.family"),
                RequireField(runtimeContext.Runtime == null ? null : runtimeContext.Runtime.Architecture, "runtimeContext.runtime.architecture"),
                RequireField(runtimeContext.Runtime == null ? null : runtimeContext.Runtime.TargetProcess, "runtimeContext.runtime.targetProcess"),
                RequireField(runtimeContext.Bridge == null ? null : runtimeContext.Bridge.ProtocolVersion, "runtimeContext.bridge.protocolVersion"),
                RequireField(runtimeContext.Bridge == null ? null : runtimeContext.Bridge.BundleId, "runtimeContext.bridge.bundleId"),
                RequireField(runtimeContext.Bridge == null ? null : runtimeContext.Bridge.MinBundleVersion, "runtimeContext.bridge.minBundleVersion")
            }.Where(value => !String.IsNullOrWhiteSpace(value)).ToList();
            if (missing.Count > 0)
            {
                throw new InvalidDataException("runtime-context.pack 缺少必需字段: " + String.Join(", ", missing));
            }
        }

        private static string RequireField(string value, string fieldPath)
        {
            return String.IsNullOrWhiteSpace(value) ? fieldPath : String.Empty;
        }

        /// <summary>
        /// Fields are joined with newlines in a fixed order. Encode and Decode must share this
        /// order, so adding, removing or reordering a field makes every existing envelope fail
        /// verification. GeneratedAtUtc is left out, and a null field gives the same MAC as an
        /// empty one.
        /// </summary>
        private static string BuildMacData(RuntimeContextPackHeader header, string payloadBase64)
        {
            return String.Join("\n", new[]
            {
                ContainerVersion,
                header.SchemaVersion ?? String.Empty,
                header.ProductId ?? String.Empty,
                header.VariantId ?? String.Empty,
                header.ProductVersion ?? String.Empty,
                header.RuntimeContextSchemaVersion ?? String.Empty,
                header.SourceProfileId ?? String.Empty,
                header.RuntimeFamily ?? String.Empty,
                header.RuntimeArchitecture ?? String.Empty,
                header.TargetProcess ?? String.Empty,
                header.BundleId ?? String.Empty,
                header.ContentHash ?? String.Empty,
                header.Compression ?? String.Empty,
                header.Encryption ?? String.Empty,
                header.Integrity ?? String.Empty,
                header.KeyDerivation ?? String.Empty,
                header.Salt ?? String.Empty,
                header.Iv ?? String.Empty,
                payloadBase64 ?? String.Empty
            });
        }

        private static readonly Encoding Utf8Encoding = new UTF8Encoding(false);
    }
}
