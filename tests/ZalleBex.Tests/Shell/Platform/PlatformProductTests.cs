/*
 * Tests of preparing a product offer against the services stand-in: a signed sample release is
 * downloaded and installed, changed content fails its integrity check and is reinstalled, and a
 * session marker left by an exited Shell is recovered while one naming a running Shell stays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Contracts.Platform;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.GameLibrary;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Stubs.PlatformReleaseSigner;

namespace ZalleBex.Tests.Shell.Platform;

[Collection(PlatformServicesCollection.Name)]
public sealed class PlatformProductTests
{
    private readonly PlatformServicesStandIn standIn;

    public PlatformProductTests(PlatformServicesStandIn standIn)
    {
        this.standIn = standIn;
    }

    [Fact]
    public async Task PreparesTheOfferVerifiesItsContentAndRecoversAStaleSession()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        Directory.CreateDirectory(environment.InstallRoot);
        File.WriteAllText(Path.Combine(environment.InstallRoot, "platform.current.json"), "{\"platformVersion\":\"1.0.0\",\"components\":[{\"componentId\":\"trainerhost\",\"contentHash\":\"" + new string('a', 64) + "\"},{\"componentId\":\"runtime-kit\",\"contentHash\":\"" + new string('b', 64) + "\"}]}");
        PublishSignedSampleRelease();
        PlatformRuntimeContext context = PlatformRuntimeContext.Create(environment.Product);
        PlatformDataCoordinator coordinator = new PlatformDataCoordinator(environment.Product, context);
        await coordinator.InitializeAsync();
        GameLibraryProduct sample = Assert.Single(coordinator.Current.Products);
        PlatformProductInstallCoordinator installer = new PlatformProductInstallCoordinator(context, PlatformEmbeddedTrust.CreateKeyRing(), standIn.CreateHttpClient());
        List<string> progress = new List<string>();

        PlatformProductPreparationResult prepared = await installer.PrepareAsync(sample, coordinator.Current, progress.Add);

        Assert.True(prepared.Success, prepared.Message);
        Assert.Equal("sample_game.standard", prepared.Offer.VariantId);
        Assert.Equal(Path.Combine(context.ProductContentRoot, "sample_game", "sample_game.standard"), prepared.ContentRoot);
        Assert.Contains("正在下载游戏内容 1/1", progress);
        Assert.Equal("示例产品内容\n", File.ReadAllText(Path.Combine(prepared.ContentRoot, "product", "README.txt")));

        // Changed content fails the integrity check on open, and the next preparation reinstalls it.
        File.AppendAllText(Path.Combine(prepared.ContentRoot, "product", "README.txt"), "changed");
        PlatformProductContentResult tampered = new PlatformProductContentProvider().LoadInstalled(prepared.ContentRoot, "sample_game", "sample_game.standard");
        Assert.Equal("游戏内容校验失败，请重新下载后再试。", tampered.Message);
        Assert.True((await installer.PrepareAsync(sample, coordinator.Current, progress.Add)).Success);
        Assert.Equal("示例产品内容\n", File.ReadAllText(Path.Combine(prepared.ContentRoot, "product", "README.txt")));

        // A marker left by a Shell that is gone is removed at boot; one naming a running Shell stays, also when a Shell that held no session exits.
        PlatformProductSessionCoordinator sessions = new PlatformProductSessionCoordinator(context.UserDataRoot);
        using Process exited = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        exited.WaitForExit();
        Directory.CreateDirectory(Path.GetDirectoryName(sessions.MarkerPath)!);
        File.WriteAllText(sessions.MarkerPath, "{\"ProductId\":\"sample_game\",\"ShellProcessId\":" + exited.Id + "}");
        PlatformStaleSessionRecoveryResult recovered = sessions.RecoverStaleSession();
        Assert.True(recovered.Recovered);
        Assert.Equal("sample_game", recovered.State.ProductId);
        Assert.False(File.Exists(sessions.MarkerPath));
        File.WriteAllText(sessions.MarkerPath, "{\"ProductId\":\"sample_game\",\"ShellProcessId\":" + Environment.ProcessId + "}");
        Assert.False(sessions.RecoverStaleSession().Recovered);
        sessions.Dispose();
        Assert.True(File.Exists(sessions.MarkerPath));
    }

    /// <summary>
    /// The sample offer's release, signed with the development key: one artifact holding a text
    /// file and the signed install manifest that lists it.
    /// </summary>
    private void PublishSignedSampleRelease()
    {
        string releaseRoot = Path.Combine(standIn.ProductReleaseDir, "sample_game", "stable");
        string content = Path.Combine(standIn.Root, "sample-content-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(content, "product"));
        Directory.CreateDirectory(Path.Combine(releaseRoot, "artifacts"));
        string readme = Path.Combine(content, "product", "README.txt");
        File.WriteAllText(readme, "示例产品内容\n");
        PlatformOfferIdentityDescriptor offer = new PlatformOfferIdentityDescriptor { OfferId = "sample_game.cn-mainland.stable", ProductId = "sample_game", VariantId = "sample_game.standard", MarketId = "cn-mainland", AccessMode = "free" };
        PlatformShellCompatibilityDescriptor shell = new PlatformShellCompatibilityDescriptor { MinPlatformVersion = "1.0.0", UiSchemaVersion = "zallebex.ui.v1", RequiredCapabilities = { "product-pages" } };
        PlatformComponentDependencyDescriptor host = new PlatformComponentDependencyDescriptor { ComponentId = "trainerhost", Family = "trainerhost", Architecture = "x64", Version = "1.0.0", ProtocolVersion = "v1", BindingMode = "platform-current" };
        PlatformComponentDependencyDescriptor runtimeKit = new PlatformComponentDependencyDescriptor { ComponentId = "runtime-kit", Family = "mono", Architecture = "x64", Version = "1.0.0", ProtocolVersion = "v1", BindingMode = "platform-current" };
        PlatformProductInstallManifestDocument install = new PlatformProductInstallManifestDocument
        {
            GeneratedAtUtc = DateTime.UtcNow,
            Offer = offer,
            Version = "1.0.0",
            BuildVersion = "100",
            EntitlementVersion = "v1",
            Shell = shell,
            Host = host,
            RuntimeKits = { runtimeKit },
            Files = { new PlatformInstalledFileDescriptor { Path = "product/README.txt", Role = "content", Sha256 = PlatformContentHash.Sha256Hex(File.ReadAllBytes(readme)), SizeBytes = new FileInfo(readme).Length } }
        };
        install.Signature = Sign(PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(install), PlatformDistributionManifestCanonicalizer.SerializePayload(install));
        File.WriteAllBytes(Path.Combine(content, "product-install.manifest"), JsonSerializer.SerializeToUtf8Bytes(install, PlatformJson.Options));
        string archive = Path.Combine(releaseRoot, "artifacts", "content.zip");
        File.Delete(archive);
        ZipFile.CreateFromDirectory(content, archive);
        ProductReleaseManifestDocument release = new ProductReleaseManifestDocument
        {
            Offer = offer,
            Version = "1.0.0",
            BuildVersion = "100",
            EntitlementVersion = "v1",
            Shell = shell,
            Host = host,
            RuntimeKits = { runtimeKit },
            Artifacts = { new PlatformArtifactDescriptor { ArtifactId = "sample_game.content", Role = "product-content", Url = standIn.HttpsBase + "/downloads/products/sample_game/stable/artifacts/content.zip", Sha256 = PlatformContentHash.Sha256Hex(File.ReadAllBytes(archive)), ContentHash = PlatformDirectoryContentHash.Compute(content), SizeBytes = new FileInfo(archive).Length, ContentType = "application/zip" } },
            Release = new PlatformReleaseDescriptor { ReleaseSequence = 1, IssuedAtUtc = DateTime.UtcNow.AddDays(-1), ExpiresAtUtc = DateTime.UtcNow.AddDays(30) }
        };
        release.Signature = Sign(PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(release), PlatformDistributionManifestCanonicalizer.SerializePayload(release));
        File.WriteAllBytes(Path.Combine(releaseRoot, "release-manifest.json"), JsonSerializer.SerializeToUtf8Bytes(release, PlatformJson.Options));
    }

    private static PlatformManifestSignatureDescriptor Sign(string payloadSha256, byte[] payload)
    {
        return new PlatformManifestSignatureDescriptor { SigningKeyId = ReleaseSigner.SigningKeyId, PayloadSha256 = payloadSha256, Signature = ReleaseSigner.SignPayload(payload) };
    }
}
