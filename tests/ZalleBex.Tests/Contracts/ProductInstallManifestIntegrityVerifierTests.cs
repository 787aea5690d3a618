/*
 * Tests of the install manifest integrity verifier: a manifest signed by the trusted key passes
 * while the listed file matches, a changed file fails with a SHA mismatch, and a manifest signed
 * by another key is refused as untrusted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.Tests.Contracts;

public sealed class ProductInstallManifestIntegrityVerifierTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "zallebex-install-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SignedManifestWithMatchingFilesPassesAndChangedFileOrForeignKeyFails()
    {
        using RSA trusted = RSA.Create(2048);
        using RSA foreign = RSA.Create(2048);
        string productDirectory = Path.Combine(root, "app", "product");
        Directory.CreateDirectory(productDirectory);
        string packPath = Path.Combine(productDirectory, "exec.pack");
        File.WriteAllText(packPath, "{\"productId\":\"p1\"}");

        WriteSignedManifest(productDirectory, packPath, trusted);
        ProductInstallIntegrityVerificationResult passed = ProductInstallManifestIntegrityVerifier.Verify(CreateRequest(productDirectory, trusted));
        Assert.True(passed.Passed, passed.ErrorCode + " " + passed.Message);
        Assert.Equal(1, passed.CheckedFileCount);

        File.WriteAllText(packPath, "{\"productId\":\"p2\"}");
        ProductInstallIntegrityVerificationResult changed = ProductInstallManifestIntegrityVerifier.Verify(CreateRequest(productDirectory, trusted));
        Assert.False(changed.Passed);
        Assert.Equal("integrity_file_sha_mismatch", Assert.Single(changed.Issues).Code);

        WriteSignedManifest(productDirectory, packPath, foreign);
        ProductInstallIntegrityVerificationResult untrusted = ProductInstallManifestIntegrityVerifier.Verify(CreateRequest(productDirectory, trusted));
        Assert.False(untrusted.Passed);
        Assert.Equal("integrity_manifest_signature_untrusted", untrusted.ErrorCode);
    }

    private static ProductInstallIntegrityVerificationRequest CreateRequest(string productDirectory, RSA expectedKey)
    {
        return new ProductInstallIntegrityVerificationRequest
        {
            SourcePath = productDirectory,
            Roles = new[] { "exec-pack" },
            ExpectedManifestPublicKeySha256 = Sha256Hex(Encoding.UTF8.GetBytes(expectedKey.ToXmlString(false))),
            VerifySharedHostDependency = false
        };
    }

    internal static void WriteSignedManifest(string productDirectory, string packPath, RSA signingKey)
    {
        byte[] packBytes = File.ReadAllBytes(packPath);
        var manifest = new ProductInstallManifestDocument
        {
            Product = { ProductId = "p1" },
            Files = { new ProductInstallFileDescriptor { Path = "app/product/exec.pack", Role = "exec-pack", Sha256 = Sha256Hex(packBytes), SizeBytes = packBytes.Length } }
        };
        byte[] payload = PlatformDistributionManifestCanonicalizer.SerializePayload(manifest);
        manifest.Signature = new ProductInstallManifestSignatureDescriptor
        {
            PublicKeyXml = signingKey.ToXmlString(false),
            PayloadSha256 = Sha256Hex(payload),
            Signature = Convert.ToBase64String(signingKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        };
        File.WriteAllText(
            Path.Combine(productDirectory, "product-install.manifest"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
    }

    private static string Sha256Hex(byte[] bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
