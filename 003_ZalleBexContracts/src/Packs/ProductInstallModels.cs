/*
 * Plain data shapes for install-integrity checking: the manifest's requires entries (shared
 * components and runtime kits), its file descriptors and signature block, the request that steers
 * a check, and the result, issue and exception reported back. The verifier fills a request, reads
 * a manifest into these shapes, and returns one result whose issues list every mismatch it found.
 * Callers then either inspect Passed or call ThrowIfFailed. String properties default to empty
 * rather than null, which keeps the comparisons simple.
 */
namespace ZalleBex.Contracts.Packs;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// The verifier reads only the first entry whose Component equals "host", ignoring case. It
/// compares that entry's Sha256 with the host executable's hash and reports RelativePath on a
/// mismatch; an empty Sha256 turns the check off.
/// </summary>
public sealed class ProductInstallSharedDependency
{
    public string Component { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;

    public string MinVersion { get; set; } = string.Empty;

    public int MaxMajor { get; set; }

    public string RelativePath { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// During verification, RelativePath is the manifest prefix that claims a runtime-kit file, and
/// RuntimeKitId plus ContentHash name the shared content-addressed directory it lives in.
/// </summary>
public sealed class ProductInstallRuntimeKitDependency
{
    public string RuntimeKitId { get; set; } = string.Empty;

    public string Family { get; set; } = string.Empty;

    public string Architecture { get; set; } = string.Empty;

    public string RuntimeKitVersion { get; set; } = string.Empty;

    public string RuntimeApiVersion { get; set; } = string.Empty;

    public string BridgeProtocolVersion { get; set; } = string.Empty;

    public string GameModuleAbiVersion { get; set; } = string.Empty;

    public string ContentHash { get; set; } = string.Empty;

    public string RelativePath { get; set; } = string.Empty;

    public string ManifestPath { get; set; } = string.Empty;

    public string CapabilityReportPath { get; set; } = string.Empty;
}

/// <summary>
/// Path may use either slash, Role decides which checks include the entry, a SizeBytes of zero or
/// less skips the size check, and Sha256 is compared case-insensitively with lowercase hex.
/// </summary>
public sealed class ProductInstallFileDescriptor
{
    public string Path { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public long SizeBytes { get; set; }
}

public sealed class ProductInstallManifestSignatureDescriptor
{
    public string SchemaVersion { get; set; } = "zallebex.product-install-manifest-signature.v1";

    public string Algorithm { get; set; } = "RSA-SHA256-PKCS1";

    public string SigningKeyId { get; set; } = string.Empty;

    public string PublicKeyXml { get; set; } = string.Empty;

    public string PublicKeySha256 { get; set; } = string.Empty;

    public string PayloadSha256 { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// PreloadedFileBytes replace disk reads only for the entry whose resolved full path equals
/// PreloadedFilePath; null or empty bytes are ignored. An empty Roles collection checks no files.
/// </summary>
public sealed class ProductInstallIntegrityVerificationRequest
{
    public byte[]? PreloadedFileBytes { get; set; }

    public string ManifestPath { get; set; } = string.Empty;

    public string SourcePath { get; set; } = string.Empty;

    public string HostExecutablePath { get; set; } = string.Empty;

    public string HostDirectory { get; set; } = string.Empty;

    public string InstallRoot { get; set; } = string.Empty;

    public IReadOnlyCollection<string> Roles { get; set; } = System.Array.Empty<string>();

    public bool RequireManifest { get; set; } = true;

    public bool RequireManifestSignature { get; set; } = true;

    public string ExpectedManifestPublicKeySha256 { get; set; } = string.Empty;

    public string DeclaredManifestPublicKeySha256 { get; set; } = string.Empty;

    public bool VerifySharedHostDependency { get; set; } = true;

    public string PreloadedFilePath { get; set; } = string.Empty;
}

public sealed class ProductInstallIntegrityVerificationResult
{
    /// <summary>
    /// Null strings and a null issue list become empty values, so these properties never return
    /// null.
    /// </summary>
    public ProductInstallIntegrityVerificationResult(
        bool passed,
        string errorCode,
        string message,
        string manifestPath,
        int checkedFileCount,
        IReadOnlyList<ProductInstallIntegrityIssue> issues)
    {
        Passed = passed;
        ErrorCode = errorCode ?? string.Empty;
        Message = message ?? string.Empty;
        ManifestPath = manifestPath ?? string.Empty;
        CheckedFileCount = checkedFileCount;
        Issues = issues ?? System.Array.Empty<ProductInstallIntegrityIssue>();
    }

    public bool Passed { get; }

    public string ErrorCode { get; }

    public string Message { get; }

    public string ManifestPath { get; }

    public int CheckedFileCount { get; }

    public IReadOnlyList<ProductInstallIntegrityIssue> Issues { get; }

    /// <summary>
    /// Throws only when Passed is false, and the exception carries this result so its issues stay
    /// readable.
    /// </summary>
    public void ThrowIfFailed()
    {
        if (!Passed)
        {
            throw new ProductInstallIntegrityException(this);
        }
    }
}

public sealed class ProductInstallIntegrityIssue
{
    public string Code { get; set; } = string.Empty;

    public string RelativePath { get; set; } = string.Empty;

    public string ActualPath { get; set; } = string.Empty;

    public string ExpectedSha256 { get; set; } = string.Empty;

    public string ActualSha256 { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

public sealed class ProductInstallIntegrityException : System.Exception
{
    /// <summary>
    /// A null result falls back to a fixed message and leaves Result null.
    /// </summary>
    public ProductInstallIntegrityException(ProductInstallIntegrityVerificationResult result)
        : base(result?.Message ?? "运行文件完整性校验失败。")
    {
        Result = result;
    }

    public ProductInstallIntegrityVerificationResult? Result { get; }
}
