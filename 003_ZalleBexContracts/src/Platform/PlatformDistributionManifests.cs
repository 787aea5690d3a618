/*
 * Declares the JSON shapes for product offers, signed release, update and install manifests, and
 * the records of what is currently installed. Names become camelCase when the canonicalizer
 * serializes them, and its ordering and exclusion rules refer to those names. The release, update
 * and install documents each end in a Signature that is left out of their hashed payload. The
 * offers and current-state documents have no signature, and the canonicalizer has no overload for
 * them. Property initializers act as defaults, because System.Text.Json keeps them when a property
 * is missing from the input.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalleBex.Contracts.Platform;

/// <summary>
/// One product's list of offers, with no signature of its own.
/// </summary>
public sealed class PlatformProductOffersDocument
{
    public string SchemaVersion { get; set; } = "zallebex.platform-offers.v1";
    public string ProductId { get; set; } = string.Empty;
    /// <summary>
    /// Left out of the JSON when null, so an unset time and an absent property read the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? UpdatedAtUtc { get; set; }
    public List<PlatformProductOfferDescriptor> Offers { get; set; } =
        new List<PlatformProductOfferDescriptor>();
}

public sealed class PlatformProductOfferDescriptor
{
    public string OfferId { get; set; } = string.Empty;
    public string VariantId { get; set; } = string.Empty;
    public string MarketId { get; set; } = string.Empty;
    public string Channel { get; set; } = "stable";
    public string AccessMode { get; set; } = string.Empty;
    public string EntitlementVersion { get; set; } = string.Empty;
    public string ReleaseManifestUrl { get; set; } = string.Empty;
    /// <summary>
    /// Missing from the input JSON means true here, because the initializer value stays in place.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool Preferred { get; set; }
}

/// <summary>
/// The release payload covers everything except the root Signature. RuntimeKits and Artifacts are
/// sorted during canonicalization, so their list order does not change the digest.
/// </summary>
public sealed class ProductReleaseManifestDocument
{
    public string SchemaVersion { get; set; } = "zallebex.product-release-manifest.v1";
    public PlatformOfferIdentityDescriptor Offer { get; set; } = new PlatformOfferIdentityDescriptor();
    public string Version { get; set; } = string.Empty;
    public string BuildVersion { get; set; } = string.Empty;
    public string EntitlementVersion { get; set; } = string.Empty;
    public PlatformShellCompatibilityDescriptor Shell { get; set; } =
        new PlatformShellCompatibilityDescriptor();
    public PlatformComponentDependencyDescriptor Host { get; set; } =
        new PlatformComponentDependencyDescriptor();
    public List<PlatformComponentDependencyDescriptor> RuntimeKits { get; set; } =
        new List<PlatformComponentDependencyDescriptor>();
    public List<PlatformArtifactDescriptor> Artifacts { get; set; } =
        new List<PlatformArtifactDescriptor>();
    public PlatformReleaseDescriptor Release { get; set; } = new PlatformReleaseDescriptor();
    public PlatformManifestSignatureDescriptor Signature { get; set; } =
        new PlatformManifestSignatureDescriptor();
}

public sealed class PlatformUpdateManifestDocument
{
    public string SchemaVersion { get; set; } = "zallebex.platform-update-manifest.v1";
    public string Channel { get; set; } = "stable";
    public string PlatformVersion { get; set; } = string.Empty;
    public string MinSupportedPlatformVersion { get; set; } = string.Empty;
    /// <summary>
    /// A null value is omitted, so null notes and absent notes hash the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReleaseNotes { get; set; }
    public PlatformRolloutDescriptor Rollout { get; set; } = new PlatformRolloutDescriptor();
    public List<PlatformArtifactDescriptor> Components { get; set; } = new List<PlatformArtifactDescriptor>();
    /// <summary>
    /// Both revoked lists are sorted in the canonical payload, so adding the same hashes in a
    /// different order yields the same digest.
    /// </summary>
    public List<string> RevokedManifestSha256 { get; set; } = new List<string>();
    public List<string> RevokedComponentSha256 { get; set; } = new List<string>();
    public PlatformReleaseDescriptor Release { get; set; } = new PlatformReleaseDescriptor();
    public PlatformManifestSignatureDescriptor Signature { get; set; } =
        new PlatformManifestSignatureDescriptor();
}

/// <summary>
/// GeneratedAtUtc is part of the hashed payload, so regenerating the manifest at another time
/// changes its digest even when the Files list is unchanged.
/// </summary>
public sealed class PlatformProductInstallManifestDocument
{
    public string SchemaVersion { get; set; } = "zallebex.product-install-manifest.v2";
    public DateTime GeneratedAtUtc { get; set; }
    public PlatformOfferIdentityDescriptor Offer { get; set; } = new PlatformOfferIdentityDescriptor();
    public string Version { get; set; } = string.Empty;
    public string BuildVersion { get; set; } = string.Empty;
    public string EntitlementVersion { get; set; } = string.Empty;
    public PlatformShellCompatibilityDescriptor Shell { get; set; } =
        new PlatformShellCompatibilityDescriptor();
    public PlatformComponentDependencyDescriptor Host { get; set; } =
        new PlatformComponentDependencyDescriptor();
    public List<PlatformComponentDependencyDescriptor> RuntimeKits { get; set; } =
        new List<PlatformComponentDependencyDescriptor>();
    public List<PlatformInstalledFileDescriptor> Files { get; set; } = new List<PlatformInstalledFileDescriptor>();
    public PlatformManifestSignatureDescriptor Signature { get; set; } =
        new PlatformManifestSignatureDescriptor();
}

public sealed class PlatformOfferIdentityDescriptor
{
    public string OfferId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string VariantId { get; set; } = string.Empty;
    public string MarketId { get; set; } = string.Empty;
    public string Channel { get; set; } = "stable";
    public string AccessMode { get; set; } = string.Empty;
}

/// <summary>
/// RequiredCapabilities is sorted here as well, because the canonicalizer matches array names at
/// any depth and not only at the root.
/// </summary>
public sealed class PlatformShellCompatibilityDescriptor
{
    public int MaxSupportedShellMajor { get; set; }
    public string MinPlatformVersion { get; set; } = string.Empty;
    public string UiSchemaVersion { get; set; } = string.Empty;
    public List<string> RequiredCapabilities { get; set; } = new List<string>();
}

public sealed class PlatformComponentDependencyDescriptor
{
    public string ComponentId { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string ProtocolVersion { get; set; } = string.Empty;
    /// <summary>
    /// For a string, WhenWritingDefault omits only null. An empty string is still written, so null
    /// and "" produce different payload bytes. Null is read as exact-content-hash by
    /// PlatformComponentBindingModes.Normalize.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? BindingMode { get; set; }
    /// <summary>
    /// Only null is omitted. An empty list is written as [], so null and an empty list hash
    /// differently.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? RequiredCapabilities { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? ContentHash { get; set; }
}

public sealed class PlatformArtifactDescriptor
{
    public string ArtifactId { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// A missing property reads as required because of the initializer.
    /// </summary>
    public bool Required { get; set; } = true;
}

public sealed class PlatformInstalledFileDescriptor
{
    public string Path { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}

/// <summary>
/// The DateTime values are not nullable, so an unset time is serialized as DateTime.MinValue.
/// System.Text.Json writes a "Z" suffix only for Utc kind, so the same instant with Unspecified
/// kind produces different payload bytes.
/// </summary>
public sealed class PlatformReleaseDescriptor
{
    public long ReleaseSequence { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

public sealed class PlatformRolloutDescriptor
{
    /// <summary>
    /// The default of 100 applies when the property is missing. No range is enforced in this class.
    /// </summary>
    public int Percentage { get; set; } = 100;
    public bool Paused { get; set; }
    public string CohortSeed { get; set; } = string.Empty;
    public long? RollbackTargetSequence { get; set; }
}

/// <summary>
/// The canonicalizer drops a root-level signature property, so these fields can be filled in after
/// PayloadSha256 is computed without changing that digest.
/// </summary>
public sealed class PlatformManifestSignatureDescriptor
{
    public string SchemaVersion { get; set; } =
        "zallebex.distribution-manifest-signature.v1";
    public string Algorithm { get; set; } = "RSA-SHA256-PKCS1";
    public string SigningKeyId { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// Records which platform content is current and which came before it. Each component keeps both
/// its current and previous hash and path.
/// </summary>
public sealed class PlatformCurrentStateDocument
{
    public string SchemaVersion { get; set; } = "zallebex.platform-current-state.v1";
    public string CurrentContentHash { get; set; } = string.Empty;
    public string PreviousContentHash { get; set; } = string.Empty;
    public string ReleaseManifestSha256 { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public string PlatformVersion { get; set; } = string.Empty;
    public long ReleaseSequence { get; set; }
    public DateTime InstalledAtUtc { get; set; }
    public string ManifestRelativePath { get; set; } = string.Empty;
    public List<PlatformCurrentComponentStateDescriptor> Components { get; set; } =
        new List<PlatformCurrentComponentStateDescriptor>();
}

public sealed class PlatformCurrentComponentStateDescriptor
{
    public string ComponentId { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string PreviousContentHash { get; set; } = string.Empty;
    public string PreviousRelativePath { get; set; } = string.Empty;
}

/// <summary>
/// The per-product counterpart of the platform current state, holding the current and previous
/// content hash and the release sequence.
/// </summary>
public sealed class PlatformProductCurrentStateDocument
{
    public string SchemaVersion { get; set; } = "zallebex.product-current-state.v1";
    public string ProductId { get; set; } = string.Empty;
    public string VariantId { get; set; } = string.Empty;
    public string CurrentContentHash { get; set; } = string.Empty;
    public string PreviousContentHash { get; set; } = string.Empty;
    public string ReleaseManifestSha256 { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public long ReleaseSequence { get; set; }
    public DateTime InstalledAtUtc { get; set; }
}
