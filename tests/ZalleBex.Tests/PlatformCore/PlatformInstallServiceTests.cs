/*
 * Tests of the platform install service: install, update, repair and uninstall, keeping or purging
 * user data; refused packages (tampered, badly signed, expired, older or conflicting releases)
 * leave the install root as it was; a foreign non-empty folder is refused; and prepared updates
 * and bundles carried at the end of an executable install.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Platform;
using ZalleBex.PlatformCore;
using ZalleBex.Stubs.PlatformReleaseSigner;

namespace ZalleBex.Tests.PlatformCore;

public sealed class PlatformInstallServiceTests
{
    private static readonly PlatformInstallService Service = new PlatformInstallService(PlatformEmbeddedTrust.CreateKeyRing());

    private static PlatformInstallResult Install(string root, string bundle, string operation, bool allowExpired = false)
    {
        return Service.InstallOrUpdate(new PlatformInstallOptions
        {
            InstallRoot = root,
            BundlePath = bundle,
            AllowExpiredManifest = allowExpired
        }, operation);
    }

    private static string Snapshot(string root)
    {
        return !Directory.Exists(root)
            ? "<none>"
            : string.Join("\n", Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => path + ":" + PlatformContentHash.Sha256Hex(File.ReadAllBytes(path))));
    }

    [Fact]
    public void InstallsUpdatesRepairsAndUninstallsKeepingUserData()
    {
        using var releases = new PlatformTestReleases();
        var root = releases.InstallRoot;

        var installed = Install(root, releases.Bundle("host v1", 1), "install");
        var resultPath = Path.Combine(releases.Root, "result.json");
        PlatformCommandLine.WriteJsonResult(resultPath, installed);
        Assert.True(JsonDocument.Parse(File.ReadAllBytes(resultPath)).RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "host", "platform" }, installed.InstalledComponents);
        Assert.True(File.Exists(Path.Combine(root, "鸣叶月游戏助手.exe")));
        Assert.True(File.Exists(Path.Combine(root, "platform.mode")));
        var state = Service.ReadCurrentState(root);
        Assert.True(PlatformDistributionValidator.Validate(state).IsValid);
        var host = state.Components.Single(component => component.ComponentId == "host");
        var hostExe = Path.Combine(root, host.RelativePath, "bin", "TrainerHost.exe");
        Assert.Equal("host v1", File.ReadAllText(hostExe));

        Directory.CreateDirectory(Path.Combine(root, "user-data", "platform"));
        File.WriteAllText(Path.Combine(root, "user-data", "platform", "account.json"), "{}");
        var updated = Install(root, releases.Bundle("host v2", 2), "update");
        Assert.Equal(new[] { "host" }, updated.InstalledComponents);
        Assert.Equal(new[] { "platform" }, updated.ReusedComponents);
        var updatedHost = Service.ReadCurrentState(root).Components.Single(component => component.ComponentId == "host");
        Assert.Equal(host.RelativePath, updatedHost.PreviousRelativePath);
        var updatedHostExe = Path.Combine(root, updatedHost.RelativePath, "bin", "TrainerHost.exe");
        Assert.Equal("host v2", File.ReadAllText(updatedHostExe));

        File.WriteAllText(updatedHostExe, "damaged");
        var bundle2 = Directory.GetFiles(releases.Root, "bundle-*.zip").OrderBy(File.GetLastWriteTimeUtc).Last();
        var repaired = Install(root, bundle2, "repair");
        Assert.Equal(new[] { "host" }, repaired.InstalledComponents);
        Assert.Equal("host v2", File.ReadAllText(updatedHostExe));

        Service.Uninstall(root, purgeUserData: false);
        Assert.Equal(new[] { "user-data" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(root, "user-data", "platform", "account.json")));

        Service.Uninstall(root, purgeUserData: true);
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void RefusedPackagesLeaveTheInstallRootAsItWas()
    {
        using var releases = new PlatformTestReleases();
        var root = releases.InstallRoot;
        Install(root, releases.Bundle("host v2", 2), "install");
        var before = Snapshot(root);

        var tampered = releases.Bundle("host v3", 3);
        PlatformTestReleases.ReplaceEntry(tampered, "artifacts/host.zip", bytes => bytes.Concat(new byte[] { 0 }).ToArray());
        Assert.Throws<CryptographicException>(() => Install(root, tampered, "update"));

        var badSignature = releases.Bundle("host v3", 3);
        PlatformTestReleases.ReplaceEntry(badSignature, "platform-update-manifest.json",
            bytes => PlatformTestReleases.WithSignature(bytes, Convert.ToBase64String(new byte[384])));
        Assert.Throws<CryptographicException>(() => Install(root, badSignature, "update"));

        var expired = releases.Bundle("host v3", 3, expiresInDays: -1);
        Assert.Contains("过期", Assert.Throws<InvalidDataException>(() => Install(root, expired, "update")).Message);

        var older = Assert.Throws<InvalidDataException>(() => Install(root, releases.Bundle("host v1", 1), "update"));
        var downgrade = Assert.IsType<PlatformReleaseSequenceDowngradeException>(older.InnerException);
        Assert.Equal(2, downgrade.AcceptedReleaseSequence);
        Assert.Equal(1, downgrade.IncomingReleaseSequence);

        var sameSequence = Assert.Throws<InvalidDataException>(() => Install(root, releases.Bundle("host other", 2), "update"));
        Assert.Contains("相同 releaseSequence 对应了不同 manifest", sameSequence.Message);

        Assert.Equal(before, Snapshot(root));
        Assert.Equal(3, Install(root, expired, "update", allowExpired: true).ReleaseSequence);
    }

    [Fact]
    public void RefusesANonEmptyFolderThatIsNotAnInstallRoot()
    {
        using var releases = new PlatformTestReleases();
        Directory.CreateDirectory(releases.InstallRoot);
        File.WriteAllText(Path.Combine(releases.InstallRoot, "notes.txt"), "mine");
        // The installer's diagnostic log, started on --install-root, adds user-data/diagnostics first.
        Directory.CreateDirectory(Path.Combine(releases.InstallRoot, "user-data", "diagnostics"));

        var refused = Assert.Throws<InvalidOperationException>(() => Install(releases.InstallRoot, releases.Bundle("host v1", 1), "install"));

        Assert.Contains("平台只能安装到新的或空的专用文件夹", refused.Message);
        Assert.Throws<InvalidOperationException>(() => Service.Uninstall(releases.InstallRoot, true));
        Assert.Equal(new[] { "notes.txt", "user-data" }, Directory.GetFileSystemEntries(releases.InstallRoot).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
    }

    [Fact]
    public void InstallsAPreparedUpdateHoldingOnlyTheChangedArtifacts()
    {
        using var releases = new PlatformTestReleases();
        var root = releases.InstallRoot;
        Install(root, releases.Bundle("host v1", 1), "install");
        var prepared = Path.Combine(releases.Root, "prepared");
        ReleaseSigner.BuildPrepared(releases.Source("host v2"), prepared, "1.2.0", PlatformTestReleases.Release(2));
        File.Delete(Path.Combine(prepared, "artifacts", "platform.zip"));

        var result = Service.InstallPreparedUpdate(new PlatformPreparedUpdateOptions
        {
            InstallRoot = root,
            ManifestPath = Path.Combine(prepared, "platform-update-manifest.json"),
            ArtifactsRoot = Path.Combine(prepared, "artifacts")
        }, "online-update");

        Assert.Equal(new[] { "host" }, result.InstalledComponents);
        Assert.Equal(new[] { "platform" }, result.ReusedComponents);
        Assert.Equal(2, Service.ReadCurrentState(root).ReleaseSequence);
    }

    [Fact]
    public void InstallsABundleCarriedAtTheEndOfAnExecutable()
    {
        using var releases = new PlatformTestReleases();
        var stub = Path.Combine(releases.Root, "installer.exe");
        File.WriteAllBytes(stub, new byte[] { 0x4d, 0x5a, 1, 2, 3 });
        var installer = Path.Combine(releases.Root, "installer-with-bundle.exe");
        ReleaseSigner.BuildBundle(releases.Source("host v1"), installer, "1.1.0", PlatformTestReleases.Release(1), installerStub: stub);

        Assert.Equal(1, Install(releases.InstallRoot, installer, "install").ReleaseSequence);
    }
}
