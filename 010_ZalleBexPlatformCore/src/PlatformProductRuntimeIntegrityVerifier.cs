/*
 * Checks an installed platform product before it runs: the signed product-install.manifest in its
 * content root must be well formed, signed by a trusted release key, name the requested product
 * and variant, and every file it lists must be present with its recorded size and SHA-256.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.PlatformCore;

public sealed class PlatformProductRuntimeIntegrityVerifier
{
    private readonly PlatformTrustKeyRing keyRing;

    public PlatformProductRuntimeIntegrityVerifier(PlatformTrustKeyRing keyRing)
    {
        this.keyRing = keyRing ?? throw new ArgumentNullException(nameof(keyRing));
    }

    /// <summary>
    /// expectedPayloadSha256, when not blank, pins the manifest to one signed payload. Throws on any
    /// mismatch.
    /// </summary>
    public PlatformProductRuntimeIntegrityResult Verify(string contentRoot, string productId, string variantId, string expectedPayloadSha256)
    {
        var root = Path.GetFullPath(contentRoot);
        var manifestPath = Path.Combine(root, "product-install.manifest");
        if (!File.Exists(manifestPath))
        {
            throw new InvalidDataException("产品安装清单不存在。");
        }

        var manifest = JsonSerializer.Deserialize<PlatformProductInstallManifestDocument>(File.ReadAllBytes(manifestPath), PlatformJson.Options)
            ?? throw new InvalidDataException("产品安装清单为空。");
        PlatformDistributionValidator.Validate(manifest).ThrowIfInvalid();
        keyRing.VerifySignature(
            manifest.Signature.SigningKeyId,
            PlatformDistributionManifestCanonicalizer.SerializePayload(manifest),
            manifest.Signature.Signature);
        if (!string.Equals(manifest.Offer.ProductId, productId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifest.Offer.VariantId, variantId, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(expectedPayloadSha256) &&
             !string.Equals(manifest.Signature.PayloadSha256, expectedPayloadSha256, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("产品安装清单与请求的产品不一致。");
        }

        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(root, file.Path);
            if (!File.Exists(path) ||
                new FileInfo(path).Length != file.SizeBytes ||
                !string.Equals(PlatformContentHash.Sha256File(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("产品文件校验失败：" + file.Path);
            }
        }

        return new PlatformProductRuntimeIntegrityResult { ContentRoot = root };
    }
}

public sealed class PlatformProductRuntimeIntegrityResult
{
    public string ContentRoot { get; set; } = string.Empty;
}
