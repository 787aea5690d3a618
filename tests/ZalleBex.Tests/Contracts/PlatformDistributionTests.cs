/*
 * Tests of the platform distribution contracts: the validator passes a good update manifest and
 * current state and reports broken fields with their paths, the manifest payload hash ignores list
 * order and the signature, and the directory content hash depends only on paths and file bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.Tests.Contracts;

public class PlatformDistributionTests
{
    private const string HashA = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private const string HashB = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";

    private static PlatformArtifactDescriptor Artifact(string id) => new PlatformArtifactDescriptor
    {
        ArtifactId = id, Role = "shell", Url = "https://updates.example/" + id + ".zip",
        Sha256 = HashA, ContentHash = HashB, SizeBytes = 10, ContentType = "application/zip"
    };

    private static PlatformUpdateManifestDocument SignedManifest()
    {
        var manifest = new PlatformUpdateManifestDocument
        {
            PlatformVersion = "1.2.0",
            MinSupportedPlatformVersion = "1.0.0",
            Rollout = new PlatformRolloutDescriptor { CohortSeed = "seed-1" },
            Components = new List<PlatformArtifactDescriptor> { Artifact("shell"), Artifact("updater") },
            Release = new PlatformReleaseDescriptor
            {
                ReleaseSequence = 5,
                IssuedAtUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                ExpiresAtUtc = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            }
        };
        manifest.Signature.SigningKeyId = "dev-key";
        manifest.Signature.Signature = Convert.ToBase64String(new byte[] { 1, 2, 3 });
        manifest.Signature.PayloadSha256 = PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(manifest);
        return manifest;
    }

    [Fact]
    public void UpdateManifest_ValidPasses_AndBrokenFieldsAreReportedWithPaths()
    {
        Assert.True(PlatformDistributionValidator.Validate(SignedManifest()).IsValid);

        var broken = SignedManifest();
        broken.Components[1].Url = "http://updates.example/x.zip";
        broken.Components.Add(Artifact("shell"));
        broken.Rollout.RollbackTargetSequence = 5;
        var codes = PlatformDistributionValidator.Validate(broken).Errors
            .Select(error => error.Code + "@" + error.Path).ToList();

        Assert.Contains("https_url_invalid@components[1].url", codes);
        Assert.Contains("artifact_id_duplicate@components[2].artifactId", codes);
        Assert.Contains("rollback_sequence_invalid@rollout.rollbackTargetSequence", codes);
        Assert.Contains("signature_payload_hash_mismatch@signature.payloadSha256", codes);
    }

    [Fact]
    public void CurrentState_ComponentsRequireVersionAndSafePaths()
    {
        var state = new PlatformCurrentStateDocument
        {
            CurrentContentHash = HashA,
            ReleaseManifestSha256 = HashB,
            TransactionId = "tx-1",
            InstalledAtUtc = DateTime.UtcNow
        };
        Assert.True(PlatformDistributionValidator.Validate(state).IsValid);

        state.PreviousContentHash = HashA;
        state.Components.Add(new PlatformCurrentComponentStateDescriptor
        {
            ComponentId = "shell", Role = "shell", ContentHash = HashA, RelativePath = "../shell"
        });
        var codes = PlatformDistributionValidator.Validate(state).Errors
            .Select(error => error.Code + "@" + error.Path).ToList();

        Assert.Contains("previous_content_hash_invalid@previousContentHash", codes);
        Assert.Contains("install_file_path_invalid@components[0].relativePath", codes);
        Assert.Contains("token_invalid@platformVersion", codes);
        Assert.Contains("positive_value_required@releaseSequence", codes);
    }

    [Fact]
    public void PayloadSha256_IgnoresListOrderAndSignature_ButNotContent()
    {
        var first = SignedManifest();
        var second = SignedManifest();
        second.Components.Reverse();
        second.Signature.Signature = "changed";

        Assert.Equal(
            PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(first),
            PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(second));

        second.PlatformVersion = "1.2.1";
        Assert.NotEqual(
            PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(first),
            PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(second));
    }

    [Fact]
    public void DirectoryContentHash_DependsOnPathsAndBytesOnly()
    {
        var root = Directory.CreateTempSubdirectory("zb-hash-").FullName;
        try
        {
            var left = Directory.CreateDirectory(Path.Combine(root, "left")).FullName;
            var right = Directory.CreateDirectory(Path.Combine(root, "right")).FullName;
            foreach (var dir in new[] { left, right })
            {
                Directory.CreateDirectory(Path.Combine(dir, "sub"));
                File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
                File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "beta");
            }

            Assert.Equal(PlatformDirectoryContentHash.Compute(left), PlatformDirectoryContentHash.Compute(right + "/"));

            File.WriteAllText(Path.Combine(right, "sub", "b.txt"), "Beta");
            Assert.NotEqual(PlatformDirectoryContentHash.Compute(left), PlatformDirectoryContentHash.Compute(right));
            Assert.Throws<DirectoryNotFoundException>(() => PlatformDirectoryContentHash.Compute(Path.Combine(root, "none")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
