/*
 * The runtime-context.pack payload and its own container. The document names the product it
 * belongs to and holds the runtime context: which source profile it came from, the runtime family,
 * architecture and target process, the bridge bundle it needs and a content hash. The envelope and
 * header follow the sealed pack pattern: a plaintext header that names the algorithms and carries
 * the key-derivation inputs, a Base64 payload and a MAC. RuntimeContextPackCodec checks all of them.
 */
using System;

namespace ZalleBex.Contracts.Packs
{
    public sealed class RuntimeContextPackDocument
    {
        public string SchemaVersion { get; set; } = string.Empty;

        public DateTime GeneratedAtUtc { get; set; }

        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        public ProductRuntimeContextDocument RuntimeContext { get; set; }
    }

    public sealed class ProductRuntimeContextDocument
    {
        public string SchemaVersion { get; set; } = string.Empty;

        public ProductRuntimeContextSource Source { get; set; }

        public ProductRuntimeContextRuntime Runtime { get; set; }

        public ProductRuntimeContextBridge Bridge { get; set; }

        public ProductRuntimeContextIntegrity Integrity { get; set; }
    }

    public sealed class ProductRuntimeContextSource
    {
        public string ProfileId { get; set; } = string.Empty;

        public string SourceFactHash { get; set; } = string.Empty;
    }

    public sealed class ProductRuntimeContextRuntime
    {
        public string Family { get; set; } = string.Empty;

        public string Architecture { get; set; } = string.Empty;

        public string TargetProcess { get; set; } = string.Empty;
    }

    public sealed class ProductRuntimeContextBridge
    {
        public string ProtocolVersion { get; set; } = string.Empty;

        public string BundleId { get; set; } = string.Empty;

        public string MinBundleVersion { get; set; } = string.Empty;
    }

    public sealed class ProductRuntimeContextIntegrity
    {
        public string ContentHash { get; set; } = string.Empty;
    }

    public sealed class RuntimeContextPackEnvelope
    {
        public string PackVersion { get; set; } = "zallebex.runtime-context-pack.container.v1";

        public RuntimeContextPackHeader Header { get; set; } = new RuntimeContextPackHeader();

        public string Payload { get; set; } = string.Empty;

        public string Mac { get; set; } = string.Empty;
    }

    /// <summary>
    /// Copies of the document's identity fields, plus the salt and IV. The algorithm labels default
    /// to the values that Decode requires.
    /// </summary>
    public sealed class RuntimeContextPackHeader
    {
        public string SchemaVersion { get; set; } = string.Empty;

        public DateTime GeneratedAtUtc { get; set; }

        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        public string RuntimeContextSchemaVersion { get; set; } = string.Empty;

        public string SourceProfileId { get; set; } = string.Empty;

        public string RuntimeFamily { get; set; } = string.Empty;

        public string RuntimeArchitecture { get; set; } = string.Empty;

        public string TargetProcess { get; set; } = string.Empty;

        public string BundleId { get; set; } = string.Empty;

        public string ContentHash { get; set; } = string.Empty;

        public string Compression { get; set; } = "gzip";

        public string Encryption { get; set; } = "aes-256-cbc";

        public string Integrity { get; set; } = "hmac-sha256";

        /// <summary>
        /// Matches ProductPackCrypto.DeriveKeys without explicit iterations and hash.
        /// </summary>
        public string KeyDerivation { get; set; } = "pbkdf2-hmacsha1-10000";

        public string Salt { get; set; } = string.Empty;

        public string Iv { get; set; } = string.Empty;
    }
}
