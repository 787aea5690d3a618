/*
 * Generic sealed container for product documents. Encode serializes any document to JSON and
 * compresses and encrypts it through ProductPackCrypto. It puts identity and algorithm labels in a
 * plaintext header and adds an HMAC over header and payload. Decode reverses this after checking
 * every header label. Keys come from a fixed prefix joined with the pack kind, plus product id,
 * variant id, version and a random salt, using 50000 iterations with SHA-256. Write and Read add
 * file I/O, and DecodeOrReadLegacy also accepts JSON that is not a sealed container.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZalleBex.Contracts.Packs
{
    // release 包里的 manifest/ui/runtime-context 是加密内容件。
    // 这里不追求 DRM, 只防止工具保存的离线包被误当作可直接篡改的明文中间格式。
    public sealed class SealedProductPackEnvelope
    {
        /// <summary>
        /// The default equals ContainerVersion. IsSealedPackJson looks for this value under the
        /// camelCase name packVersion to recognize a sealed file.
        /// </summary>
        public string PackVersion { get; set; } = "zallebex.sealed-pack.container.v1";
        public SealedProductPackHeader Header { get; set; } = new SealedProductPackHeader();
        public string Payload { get; set; } = String.Empty;
        public string Mac { get; set; } = String.Empty;
    }

    /// <summary>
    /// Holds in plain text everything that key derivation needs apart from the secret prefix. Every
    /// field except GeneratedAtUtc is part of the MAC input.
    /// </summary>
    public sealed class SealedProductPackHeader
    {
        public string PackKind { get; set; } = String.Empty;
        public string PayloadVersion { get; set; } = String.Empty;
        public DateTime GeneratedAtUtc { get; set; }
        public string ProductId { get; set; } = String.Empty;
        public string VariantId { get; set; } = String.Empty;
        public string ProductVersion { get; set; } = String.Empty;
        /// <summary>
        /// These defaults match the codec's expected labels, so a header deserialized without these
        /// properties still passes Decode's label checks.
        /// </summary>
        public string Compression { get; set; } = "gzip";
        public string Encryption { get; set; } = "aes-256-cbc";
        public string Integrity { get; set; } = "hmac-sha256";
        public string KeyDerivation { get; set; } = "pbkdf2-hmacsha256-50000";
        public string Salt { get; set; } = String.Empty;
        public string Iv { get; set; } = String.Empty;
    }

    public sealed class SealedProductPackCodec
    {
        private const string ContainerVersion = "zallebex.sealed-pack.container.v1";
        private const string CompressionAlgorithm = "gzip";
        private const string EncryptionAlgorithm = "aes-256-cbc";
        private const string IntegrityAlgorithm = "hmac-sha256";
        private const string KeyDerivationAlgorithm = "pbkdf2-hmacsha256-50000";
        /// <summary>
        /// The KeyDerivationAlgorithm label is only compared as text. This constant is the value
        /// actually passed to key derivation, so the two are kept in step by hand.
        /// </summary>
        private const int KeyDerivationIterations = 50000;
        private const int SaltByteCount = 16;
        private const int IvByteCount = 16;
        /// <summary>
        /// DeriveKeys joins this with the pack kind, so each pack kind gets different keys even for
        /// the same product and salt.
        /// </summary>
        private const string SealSecretPrefix = "ZalleBex.SealedPack.v1.ReleaseSeal";

        /// <summary>
        /// Used for the written envelope and for the inner document. TryReadEnvelope parses the
        /// envelope with its own case-insensitive options.
        /// </summary>
        private readonly JsonSerializerOptions serializerOptions;

        public SealedProductPackCodec()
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
        /// Encodes first, so an encoding error leaves no file or folder behind. It then creates the
        /// parent folder and writes indented camelCase JSON as UTF-8 without a byte-order mark,
        /// overwriting any existing file.
        /// </summary>
        public void Write<TDocument>(
            string outputPath,
            TDocument document,
            string packKind,
            string payloadVersion,
            string productId,
            string variantId,
            string productVersion)
        {
            if (String.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("outputPath 不能为空。", "outputPath");
            }

            SealedProductPackEnvelope envelope = Encode(document, packKind, payloadVersion, productId, variantId, productVersion);
            string directory = Path.GetDirectoryName(outputPath);
            if (!String.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            string outputJson = JsonSerializer.Serialize(envelope, serializerOptions);
            File.WriteAllText(outputPath, outputJson, Utf8Encoding);
        }

        public TDocument Read<TDocument>(string packPath, string expectedPackKind, string expectedPayloadVersion)
        {
            if (String.IsNullOrWhiteSpace(packPath))
            {
                throw new ArgumentException("packPath 不能为空。", "packPath");
            }

            string json = File.ReadAllText(packPath);
            // A missing or unreadable file throws from File.ReadAllText before any decoding.
            return DecodeOrReadLegacy<TDocument>(json, expectedPackKind, expectedPayloadVersion);
        }

        /// <summary>
        /// Text that is not recognized as a sealed container is deserialized directly as TDocument,
        /// and the JSON literal null gives null. Decode's checks apply only to recognized
        /// containers.
        /// </summary>
        public TDocument DecodeOrReadLegacy<TDocument>(string json, string expectedPackKind, string expectedPayloadVersion)
        {
            if (!TryReadEnvelope(json, out var envelope))
            {
                TDocument legacyDocument = JsonSerializer.Deserialize<TDocument>(json ?? String.Empty, serializerOptions);
                return legacyDocument;
            }
            return Decode<TDocument>(envelope, expectedPackKind, expectedPayloadVersion);
        }

        /// <summary>
        /// GeneratedAtUtc is always the current time, and all four algorithm labels are set
        /// explicitly. Null identity strings become empty. Key derivation reads them back from the
        /// header, so Decode reproduces the same keys.
        /// </summary>
        public SealedProductPackEnvelope Encode<TDocument>(
            TDocument document,
            string packKind,
            string payloadVersion,
            string productId,
            string variantId,
            string productVersion)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // A new salt and IV on each call mean repeated encodings of one document differ.
            byte[] salt = ProductPackCrypto.CreateRandomBytes(SaltByteCount);
            byte[] iv = ProductPackCrypto.CreateRandomBytes(IvByteCount);
            SealedProductPackHeader header = new SealedProductPackHeader
            {
                PackKind = packKind ?? String.Empty,
                PayloadVersion = payloadVersion ?? String.Empty,
                GeneratedAtUtc = DateTime.UtcNow,
                ProductId = productId ?? String.Empty,
                VariantId = variantId ?? String.Empty,
                ProductVersion = productVersion ?? String.Empty,
                Compression = CompressionAlgorithm,
                Encryption = EncryptionAlgorithm,
                Integrity = IntegrityAlgorithm,
                KeyDerivation = KeyDerivationAlgorithm,
                Salt = Convert.ToBase64String(salt),
                Iv = Convert.ToBase64String(iv)
            };

            ProductPackKeys keys = DeriveKeys(header);
            string payload = ProductPackCrypto.EncodeCompressedEncryptedJson(document, serializerOptions, keys.EncryptionKey, iv);
            string mac = ProductPackCrypto.ComputeMac(BuildMacData(header, payload), keys.MacKey);
            return new SealedProductPackEnvelope
            {
                PackVersion = ContainerVersion,
                Header = header,
                Payload = payload,
                Mac = mac
            };
        }

        /// <summary>
        /// Checks run in this order: container version, each header label through RequireEquals,
        /// the MAC, then decryption and deserialization. It does not compare the document's own
        /// fields with the header. Callers that need that comparison do it themselves.
        /// </summary>
        public TDocument Decode<TDocument>(
            SealedProductPackEnvelope envelope,
            string expectedPackKind,
            string expectedPayloadVersion)
        {
            if (envelope == null)
            {
                throw new ArgumentNullException("envelope");
            }
            if (!String.Equals(envelope.PackVersion, ContainerVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("sealed pack container version 非预期: " + envelope.PackVersion);
            }

            SealedProductPackHeader header = envelope.Header ?? new SealedProductPackHeader();
            // A null expectation counts as empty, so passing null accepts only an empty or missing
            // header value.
            RequireEquals("pack kind", header.PackKind, expectedPackKind);
            RequireEquals("payload version", header.PayloadVersion, expectedPayloadVersion);
            RequireEquals("compression", header.Compression, CompressionAlgorithm);
            RequireEquals("encryption", header.Encryption, EncryptionAlgorithm);
            RequireEquals("integrity", header.Integrity, IntegrityAlgorithm);
            RequireEquals("key derivation", header.KeyDerivation, KeyDerivationAlgorithm);

            ProductPackKeys keys = DeriveKeys(header);
            // Recomputed with keys derived from the header as received. A changed product id, pack
            // kind or salt yields different keys, so the MAC fails before any decryption.
            string expectedMac = ProductPackCrypto.ComputeMac(BuildMacData(header, envelope.Payload ?? String.Empty), keys.MacKey);
            if (!ProductPackCrypto.FixedTimeEqualsBase64(expectedMac, envelope.Mac))
            {
                throw new InvalidDataException(header.PackKind + " 完整性校验失败。");
            }

            string json = ProductPackCrypto.DecodeCompressedEncryptedJson(
                envelope.Payload ?? String.Empty,
                keys.EncryptionKey,
                header.Iv ?? String.Empty);
            TDocument document = JsonSerializer.Deserialize<TDocument>(json, serializerOptions);
            if (document == null)
            {
                throw new InvalidDataException(header.PackKind + " payload 为空。");
            }
            return document;
        }

        /// <summary>
        /// Recognizes a container only by a root property spelled exactly packVersion, since
        /// TryGetProperty matches case-sensitively. Its value must equal ContainerVersion, ignoring
        /// case. Blank text or text that does not parse as JSON returns false.
        /// </summary>
        public static bool IsSealedPackJson(string json)
        {
            if (String.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("packVersion", out JsonElement version) || version.ValueKind != JsonValueKind.String)
                    {
                        return false;
                    }
                    return String.Equals(version.GetString(), ContainerVersion, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses twice: first through IsSealedPackJson, then with a full case-insensitive
        /// deserialization. It returns false instead of throwing when the JSON cannot be read as an
        /// envelope.
        /// </summary>
        private static bool TryReadEnvelope(string json, out SealedProductPackEnvelope envelope)
        {
            envelope = null;
            if (!IsSealedPackJson(json))
            {
                return false;
            }
            try
            {
                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                envelope = JsonSerializer.Deserialize<SealedProductPackEnvelope>(json, options);
                return envelope != null;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// The secret is the prefix, a pipe and the pack kind. Example: pack kind
        /// runtime-context-pack gives SealSecretPrefix followed by "|runtime-context-pack".
        /// </summary>
        private static ProductPackKeys DeriveKeys(SealedProductPackHeader header)
        {
            return ProductPackCrypto.DeriveKeys(
                SealSecretPrefix + "|" + (header.PackKind ?? String.Empty),
                header.ProductId,
                header.VariantId,
                header.ProductVersion,
                header.Salt,
                KeyDerivationIterations,
                HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// Uses the same newline-joined scheme as RuntimeContextPackCodec but with this container's
        /// fields. The order is fixed, GeneratedAtUtc is left out, and null counts as empty.
        /// </summary>
        private static string BuildMacData(SealedProductPackHeader header, string payloadBase64)
        {
            return String.Join("\n", new[]
            {
                ContainerVersion,
                header.PackKind ?? String.Empty,
                header.PayloadVersion ?? String.Empty,
                header.ProductId ?? String.Empty,
                header.VariantId ?? String.Empty,
                header.ProductVersion ?? String.Empty,
                header.Compression ?? String.Empty,
                header.Encryption ?? String.Empty,
                header.Integrity ?? String.Empty,
                header.KeyDerivation ?? String.Empty,
                header.Salt ?? String.Empty,
                header.Iv ?? String.Empty,
                payloadBase64 ?? String.Empty
            });
        }

        /// <summary>
        /// Both sides turn null into empty and are compared ignoring case. The error message shows
        /// only the actual value.
        /// </summary>
        private static void RequireEquals(string label, string actual, string expected)
        {
            if (!String.Equals(actual ?? String.Empty, expected ?? String.Empty, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("sealed pack " + label + " 非预期: " + (actual ?? String.Empty));
            }
        }

        private static readonly Encoding Utf8Encoding = new UTF8Encoding(false);
    }
}
