/*
 * Defines plain records for a catalog pack: the decrypted catalog payload and the container
 * envelope that carries it. Nothing here reads, writes, encrypts or checks data; the types only
 * hold values and their defaults. A document groups catalogs, and each catalog lists items with
 * display text, optional numeric attributes and raw input values. The envelope pairs a header with
 * a payload string and a mac string. The header repeats the product identity and the counts, and
 * names the compression, encryption, integrity and key derivation schemes as strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZalleBex.Contracts.Packs
{
    // Stable catalog pack DTOs. The outer envelope remains the application-owned
    // compressed/encrypted/authenticated container; these records describe the
    // innermost catalog payload after inflate and decrypt succeed.
    public sealed class CatalogPackDocument
    {
        /// <summary>
        /// Same default as CatalogPackHeader.SchemaVersion, so a new document and a new header
        /// agree.
        /// </summary>
        public string SchemaVersion { get; set; } = "zallebex.catalog-pack.v1";

        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        public DateTime GeneratedAtUtc { get; set; }

        public List<CatalogPackCatalog> Catalogs { get; set; } = new List<CatalogPackCatalog>();
    }

    public sealed class CatalogPackCatalog
    {
        public string CatalogId { get; set; } = string.Empty;

        public string SourceKind { get; set; } = string.Empty;

        public List<CatalogPackItem> Entries { get; set; } = new List<CatalogPackItem>();
    }

    public sealed class CatalogPackItem
    {
        public string Key { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string TypeKey { get; set; } = string.Empty;

        public string TypeName { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string CategoryLabelZh { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so an absent quality, level or order stays distinct from zero.
        /// </summary>
        public int? Quality { get; set; }

        public int? Level { get; set; }

        public int? Order { get; set; }

        public string Description { get; set; } = string.Empty;

        public string QuantityMode { get; set; } = string.Empty;

        public string QuantityInputId { get; set; } = string.Empty;

        /// <summary>
        /// JsonElement keeps each input value as raw JSON, so numbers, strings or objects pass
        /// through without a fixed type.
        /// </summary>
        public Dictionary<string, JsonElement> InputValues { get; set; } =
            new Dictionary<string, JsonElement>();
    }

    public sealed class CatalogPackEnvelope
    {
        /// <summary>
        /// A separate version for the container, distinct from the payload schema version.
        /// </summary>
        public string PackVersion { get; set; } = "zallebex.catalog-pack.container.v1";

        public CatalogPackHeader Header { get; set; } = new CatalogPackHeader();

        public string Payload { get; set; } = string.Empty;

        public string Mac { get; set; } = string.Empty;
    }

    public sealed class CatalogPackHeader
    {
        public string SchemaVersion { get; set; } = "zallebex.catalog-pack.v1";

        public string ProductId { get; set; } = string.Empty;

        public string VariantId { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        public DateTime GeneratedAtUtc { get; set; }

        /// <summary>
        /// Plain counts; nothing here computes them from the payload.
        /// </summary>
        public int CatalogCount { get; set; }

        public int EntryCount { get; set; }

        public string Compression { get; set; } = "gzip";

        public string Encryption { get; set; } = "aes-256-cbc";

        public string Integrity { get; set; } = "hmac-sha256";

        public string KeyDerivation { get; set; } = "pbkdf2-hmacsha1-10000";

        public string Salt { get; set; } = string.Empty;

        public string Iv { get; set; } = string.Empty;
    }
}
