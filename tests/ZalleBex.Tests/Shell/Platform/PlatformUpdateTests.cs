/*
 * Tests of the Shell's platform update coordinator against the services stand-in: a newer signed
 * release is prepared with only its changed artifacts, an older one is refused, a failed download
 * is recorded and shown again at the next launch, the rollout bucket rule holds, and the cache is
 * measured and cleared.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Stubs.PlatformReleaseSigner;
using ZalleBex.Tests.PlatformCore;

namespace ZalleBex.Tests.Shell.Platform;

[Collection(PlatformServicesCollection.Name)]
public sealed class PlatformUpdateTests
{
    private readonly PlatformServicesStandIn standIn;

    public PlatformUpdateTests(PlatformServicesStandIn standIn)
    {
        this.standIn = standIn;
    }

    private PlatformUpdateCoordinator Install(PlatformTestReleases releases, long sequence, out PlatformTestEnvironment environment)
    {
        new PlatformInstallService(PlatformEmbeddedTrust.CreateKeyRing()).InstallOrUpdate(
            new PlatformInstallOptions { InstallRoot = releases.InstallRoot, BundlePath = releases.Bundle("host v" + sequence, sequence) },
            "install");
        environment = standIn.CreateEnvironment(releases.InstallRoot);
        return CreateCoordinator(environment);
    }

    private PlatformUpdateCoordinator CreateCoordinator(PlatformTestEnvironment environment)
    {
        return new PlatformUpdateCoordinator(PlatformRuntimeContext.Create(environment.Product), PlatformEmbeddedTrust.CreateKeyRing(), standIn.CreateHttpClient());
    }

    /// <summary>
    /// Signs a release and makes it the stand-in's latest platform update manifest.
    /// </summary>
    private string Publish(PlatformTestReleases releases, string hostText, long sequence)
    {
        string name = "r" + sequence + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string prepared = Path.Combine(standIn.PlatformUpdateDir, name);
        ReleaseSigner.BuildPrepared(releases.Source(hostText), prepared, "1." + sequence + ".0", PlatformTestReleases.Release(sequence), standIn.HttpsBase + "/downloads/platform/" + name + "/artifacts/");
        Directory.CreateDirectory(Path.Combine(standIn.PlatformUpdateDir, "manifests", "stable"));
        File.Copy(Path.Combine(prepared, "platform-update-manifest.json"), Path.Combine(standIn.PlatformUpdateDir, "manifests", "stable", "latest.json"), true);
        return prepared;
    }

    [Fact]
    public async Task DownloadsOnlyChangedArtifactsOfANewerSignedRelease()
    {
        using PlatformTestReleases releases = new PlatformTestReleases();
        using PlatformUpdateCoordinator coordinator = Install(releases, 1, out PlatformTestEnvironment environment);
        using (environment)
        {
            Publish(releases, "host v2", 2);
            await coordinator.CheckAndPrepareAsync(true);

            PlatformUpdateSnapshot snapshot = coordinator.Current;
            Assert.Equal(PlatformUpdateStage.ReadyToRestart, snapshot.Stage);
            Assert.Equal("1.2.0", snapshot.LatestVersion);
            Assert.False(coordinator.CanOpenProducts);
            Assert.StartsWith(Path.Combine(releases.InstallRoot, "incoming", "platform-update-r2-"), snapshot.PreparedUpdate.PreparedRoot);
            Assert.True(File.Exists(snapshot.PreparedUpdate.ManifestPath));
            string artifact = Assert.Single(Directory.GetFiles(snapshot.PreparedUpdate.ArtifactsRoot));
            using (ZipArchive archive = ZipFile.OpenRead(artifact))
            {
                Assert.NotNull(archive.GetEntry("bin/TrainerHost.exe"));
            }

            Assert.Same(snapshot.PreparedUpdate, coordinator.BeginApplying());
            Assert.Equal(PlatformUpdateStage.Applying, coordinator.Current.Stage);

            // The rollout bucket is the first eight hex digits of SHA-256(installation id, seed) modulo 100.
            string installationId = PlatformRuntimeContext.Create(environment.Product).InstallationId;
            uint bucket = Convert.ToUInt32(PlatformContentHash.Sha256Hex(Encoding.UTF8.GetBytes(installationId + "\nr2")).Substring(0, 8), 16) % 100u;
            Assert.False(PlatformUpdateCoordinator.IsRolloutEligible(installationId, "r2", (int)bucket));
            Assert.True(PlatformUpdateCoordinator.IsRolloutEligible(installationId, "r2", (int)bucket + 1));
        }
    }

    [Fact]
    public async Task RefusesAnOlderReleaseAndRecordsAFailedDownload()
    {
        using PlatformTestReleases releases = new PlatformTestReleases();
        using PlatformUpdateCoordinator coordinator = Install(releases, 2, out PlatformTestEnvironment environment);
        using (environment)
        {
            Publish(releases, "host v1", 1);
            await coordinator.CheckAndPrepareAsync(true);
            Assert.Equal("当前已是最新版本", coordinator.Current.Message);
            Assert.Equal(PlatformUpdateStage.UpToDate, coordinator.Current.Stage);
            Assert.Null(coordinator.Current.PreparedUpdate);
            Assert.True(coordinator.CanOpenProducts);

            string published = Publish(releases, "host v3", 3);
            File.Delete(Path.Combine(published, "artifacts", "host.zip"));
            await coordinator.CheckAndPrepareAsync(true);
            Assert.Equal(PlatformUpdateStage.Failed, coordinator.Current.Stage);
            // A diagnostic log initialized by another test adds its support reference.
            Assert.StartsWith("平台更新下载失败，请重新尝试", coordinator.Current.Message);
            Assert.False(coordinator.CanOpenProducts);

            using JsonDocument state = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(releases.InstallRoot, "user-data", "platform", "platform-update-state.json")));
            Assert.Equal("download", state.RootElement.GetProperty("lastFailureStage").GetString());
            Assert.True(state.RootElement.GetProperty("lastFailureUpdateRequired").GetBoolean());
            using PlatformUpdateCoordinator nextLaunch = CreateCoordinator(environment);
            Assert.Equal(PlatformUpdateStage.Failed, nextLaunch.Current.Stage);
            Assert.StartsWith("平台更新下载失败，请重新尝试", nextLaunch.Current.Message);
        }
    }

    [Fact]
    public void MeasuresAndClearsTheCache()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        PlatformRuntimeContext context = PlatformRuntimeContext.Create(environment.Product);
        Directory.CreateDirectory(Path.Combine(context.CacheRoot, "remote-json", "catalog"));
        File.WriteAllBytes(Path.Combine(context.CacheRoot, "remote-json", "catalog", "a.json"), new byte[10]);

        Assert.Equal(10, PlatformCacheMaintenance.GetSize(context.UserDataRoot, context.CacheRoot));
        PlatformCacheMaintenance.Clear(context.UserDataRoot, context.CacheRoot);
        Assert.Equal(0, PlatformCacheMaintenance.GetSize(context.UserDataRoot, context.CacheRoot));
        Assert.True(Directory.Exists(context.CacheRoot));
        Assert.Throws<InvalidOperationException>(() => PlatformCacheMaintenance.Clear(context.UserDataRoot, PlatformStoragePaths.PlatformRoot));
    }
}
