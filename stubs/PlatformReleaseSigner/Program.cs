/*
 * Stand-in for the maker's release build servers (not part of the product). Builds a platform
 * release from a folder with one subfolder per component and signs its update manifest with the
 * development key pair (development-release-key.pem, embedded; PlatformEmbeddedTrust holds the
 * public half under the key id "zallebex-platform-dev-1"). Production keys are not in the repo.
 *
 *   PlatformReleaseSigner --source DIR --version 1.0.0 --sequence 1
 *       (--bundle FILE [--installer-stub EXE] | --prepared DIR)
 *       [--expires-days 30] [--base-url https://host/path/]
 *
 * A prepared update is DIR/platform-update-manifest.json plus DIR/artifacts/<componentId>.zip.
 * A bundle is a zip holding the same two entries; with --installer-stub it is appended to a copy
 * of that executable, followed by its length (Int64, little endian) and "ZBXBNDL1".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.Stubs.PlatformReleaseSigner;

public static class ReleaseSigner
{
    public const string SigningKeyId = "zallebex-platform-dev-1";

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public static int Main(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index + 1 < args.Length; index += 2)
        {
            values[args[index].TrimStart('-')] = args[index + 1];
        }

        string Value(string name, string fallback) => values.TryGetValue(name, out var value) ? value : fallback;
        if (!values.ContainsKey("source") || !(values.ContainsKey("bundle") || values.ContainsKey("prepared")))
        {
            Console.Error.WriteLine("usage: PlatformReleaseSigner --source DIR --version V --sequence N (--bundle FILE [--installer-stub EXE] | --prepared DIR) [--expires-days D] [--base-url URL]");
            return 2;
        }

        var issuedAtUtc = DateTime.UtcNow;
        var release = new PlatformReleaseDescriptor
        {
            ReleaseSequence = long.Parse(Value("sequence", "1")),
            IssuedAtUtc = issuedAtUtc,
            ExpiresAtUtc = issuedAtUtc.AddDays(double.Parse(Value("expires-days", "30")))
        };
        var version = Value("version", "1.0.0");
        var baseUrl = Value("base-url", "https://updates.zallebex.invalid/platform/");
        if (values.TryGetValue("bundle", out var bundlePath))
        {
            BuildBundle(values["source"], bundlePath, version, release, baseUrl, values.TryGetValue("installer-stub", out var stub) ? stub : null);
        }
        else
        {
            BuildPrepared(values["source"], values["prepared"], version, release, baseUrl);
        }

        return 0;
    }

    /// <summary>
    /// Writes the signed manifest and one zip per component subfolder of sourceRoot.
    /// </summary>
    public static PlatformUpdateManifestDocument BuildPrepared(
        string sourceRoot,
        string outputRoot,
        string platformVersion,
        PlatformReleaseDescriptor release,
        string baseUrl = "https://updates.zallebex.invalid/platform/")
    {
        var artifactsRoot = Path.Combine(outputRoot, "artifacts");
        Directory.CreateDirectory(artifactsRoot);
        var manifest = new PlatformUpdateManifestDocument
        {
            PlatformVersion = platformVersion,
            MinSupportedPlatformVersion = platformVersion,
            Rollout = new PlatformRolloutDescriptor { CohortSeed = "r" + release.ReleaseSequence },
            Release = release
        };
        foreach (var componentRoot in Directory.GetDirectories(sourceRoot))
        {
            var componentId = Path.GetFileName(componentRoot);
            var zipPath = Path.Combine(artifactsRoot, componentId + ".zip");
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(componentRoot, zipPath);
            manifest.Components.Add(new PlatformArtifactDescriptor
            {
                ArtifactId = componentId,
                Role = componentId,
                Url = baseUrl + componentId + ".zip",
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zipPath))),
                ContentHash = PlatformDirectoryContentHash.Compute(componentRoot),
                SizeBytes = new FileInfo(zipPath).Length,
                ContentType = "application/zip"
            });
        }

        manifest.Signature = new PlatformManifestSignatureDescriptor
        {
            SigningKeyId = SigningKeyId,
            PayloadSha256 = PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(manifest),
            Signature = SignPayload(PlatformDistributionManifestCanonicalizer.SerializePayload(manifest))
        };
        PlatformDistributionValidator.Validate(manifest).ThrowIfInvalid();
        File.WriteAllBytes(Path.Combine(outputRoot, "platform-update-manifest.json"), JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));
        return manifest;
    }

    public static PlatformUpdateManifestDocument BuildBundle(
        string sourceRoot,
        string bundlePath,
        string platformVersion,
        PlatformReleaseDescriptor release,
        string baseUrl = "https://updates.zallebex.invalid/platform/",
        string? installerStub = null)
    {
        var preparedRoot = Path.Combine(Path.GetTempPath(), "ZalleBexReleaseSigner", Guid.NewGuid().ToString("N"));
        try
        {
            var manifest = BuildPrepared(sourceRoot, preparedRoot, platformVersion, release, baseUrl);
            var zipPath = preparedRoot + ".zip";
            ZipFile.CreateFromDirectory(preparedRoot, zipPath);
            var zipBytes = File.ReadAllBytes(zipPath);
            File.Delete(zipPath);
            using var output = new FileStream(bundlePath, FileMode.Create, FileAccess.Write);
            if (installerStub == null)
            {
                output.Write(zipBytes);
                return manifest;
            }

            output.Write(File.ReadAllBytes(installerStub));
            output.Write(zipBytes);
            output.Write(BitConverter.GetBytes((long)zipBytes.Length));
            output.Write(Encoding.ASCII.GetBytes("ZBXBNDL1"));
            return manifest;
        }
        finally
        {
            Directory.Delete(preparedRoot, true);
        }
    }

    /// <summary>
    /// RSA-SHA256 with PKCS#1 v1.5 padding over the canonical payload, as base64.
    /// </summary>
    public static string SignPayload(byte[] payload)
    {
        using var stream = typeof(ReleaseSigner).Assembly.GetManifestResourceStream("development-release-key.pem")!;
        using var reader = new StreamReader(stream);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(reader.ReadToEnd());
        return Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
