/*
 * Tests of the Shell's start jobs that run without WPF: the single-instance identity (from the
 * install manifest, else the folder path), trace log placement and cleanup of old logs, the host's
 * trace going to the host log, and the error presentation profile, read from the environment before
 * the product source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Startup;
using ZalleBex.Tests.Shell.Platform;
using ZalleBex.Tests.TrainerHost;

namespace ZalleBex.Tests.Shell.Main;

/// <summary>
/// The Shell's start jobs that run without WPF. App (a WPF Application) and the background
/// presets (WPF colours) cannot load here; the single-instance lock's named event is Windows-only,
/// so its identity rule is reached directly. The environment tests share the platform services
/// collection, which serializes every test that sets the ZALLEBEX_* variables.
/// </summary>
[Collection(PlatformServicesCollection.Name)]
public sealed class ShellStartupTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "zallebex-shell-main-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string> savedVariables = new Dictionary<string, string>();

    public ShellStartupTests()
    {
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        foreach (KeyValuePair<string, string> variable in savedVariables)
        {
            Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        }

        Directory.Delete(root, true);
    }

    [Fact]
    public void SingleInstanceIdentityFollowsTheInstallManifestElseThePath()
    {
        string first = Path.Combine(root, "entry-a");
        string second = Path.Combine(root, "entry-b");
        WriteManifest(Path.Combine(first, "product-install.manifest"), " Demo.Game ", "Demo.Game.CN ");
        WriteManifest(Path.Combine(second, "app", "product", "product-install.manifest"), "demo.game", "demo.game.cn");
        string uiPack = Path.Combine(second, "ui.pack");
        File.WriteAllText(uiPack, "{}");

        // The same product started from two folders (or a file in one) shares one lock.
        Assert.Equal("product|demo.game|demo.game.cn", ResolveIdentity(first));
        Assert.Equal("product|demo.game|demo.game.cn", ResolveIdentity(uiPack));

        // A manifest without a product id, an unreadable one, or none falls back to the folder.
        string blank = Path.Combine(root, "Blank");
        WriteManifest(Path.Combine(blank, "product-install.manifest"), " ", "x");
        string broken = Path.Combine(root, "Broken");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "product-install.manifest"), "{ not json");
        Assert.Equal("path|" + blank.ToLowerInvariant(), ResolveIdentity(blank + Path.DirectorySeparatorChar));
        Assert.Equal("path|" + broken.ToLowerInvariant(), ResolveIdentity(broken));
        Assert.Equal(
            "path|" + AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant(),
            ResolveIdentity(string.Empty));
    }

    [Fact]
    public void TraceLogsGoToTheProductLogFolderAndOldOnesAreRemoved()
    {
        SetVariable("ZALLEBEX_INSTALL_ROOT", root);
        SetVariable("ZALLEBEX_HOST_TRACE_FILE", null);
        ProductDefinition product = CreateProduct("demo/game", Path.Combine(root, "content"), "ui-pack");

        // A trace file chosen from outside is left alone.
        SetVariable("ZALLEBEX_TRACE_FILE", Path.Combine(root, "chosen.log"));
        DesktopRuntimeTraceLogConfigurator.Configure(product);
        Assert.Equal(Path.Combine(root, "chosen.log"), Environment.GetEnvironmentVariable("ZALLEBEX_TRACE_FILE"));
        Assert.Null(Environment.GetEnvironmentVariable("ZALLEBEX_HOST_TRACE_FILE"));

        SetVariable("ZALLEBEX_TRACE_FILE", null);
        string logDirectory = Path.Combine(root, "user-data", "demo_game", "logs");
        Directory.CreateDirectory(logDirectory);
        string staleLog = Path.Combine(logDirectory, "runtime-shell-20000101.log.1");
        string recentLog = Path.Combine(logDirectory, "runtime-host-20000102.log");
        string otherFile = Path.Combine(logDirectory, "notes.txt");
        foreach (string file in new[] { staleLog, recentLog, otherFile })
        {
            File.WriteAllText(file, "x");
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-20));
        }

        File.SetLastWriteTime(recentLog, DateTime.Now.AddDays(-13));
        DesktopRuntimeTraceLogConfigurator.Configure(product);

        string dateStamp = DateTime.Now.ToString("yyyyMMdd");
        Assert.Equal(Path.Combine(logDirectory, "runtime-shell-" + dateStamp + ".log"), Environment.GetEnvironmentVariable("ZALLEBEX_TRACE_FILE"));
        Assert.Equal(Path.Combine(logDirectory, "runtime-host-" + dateStamp + ".log"), Environment.GetEnvironmentVariable("ZALLEBEX_HOST_TRACE_FILE"));
        Assert.False(File.Exists(staleLog));
        Assert.True(File.Exists(recentLog));
        Assert.True(File.Exists(otherFile));
    }

    [Fact]
    public async Task TheHostWritesItsTraceToTheHostLogTheShellSets()
    {
        // The names DesktopRuntimeTraceLogConfigurator gives (checked above); the host inherits them.
        SetVariable("ZALLEBEX_TRACE_FILE", Path.Combine(root, "runtime-shell.log"));
        SetVariable("ZALLEBEX_HOST_TRACE_FILE", Path.Combine(root, "runtime-host.log"));
        using TrainerHostTestProduct product = new();
        using (TrainerHostSessionClient client = product.CreateClient())
        {
            product.StartGame();
            await client.AttachAsync(product.TargetProcess, CancellationToken.None);
        }

        Assert.Contains("event=stand-in-attached", File.ReadAllText(Path.Combine(root, "runtime-host.log")));
    }

    [Fact]
    public void ErrorPresentationProfileComesFromTheEnvironmentBeforeTheProductSource()
    {
        SetVariable("ZALLEBEX_ENTRY_ROOT", null);
        ProductDefinition authoring = CreateProduct("demo", Path.Combine(root, "authoring"), "authoring-directory");
        ProductDefinition installed = CreateProduct("demo", Path.Combine(root, "installed"), "ui-pack");
        ProductDefinition debugBuild = CreateProduct("demo", Path.Combine(root, "out", "DebugExe", "app"), "ui-pack");

        SetVariable("ZALLEBEX_ERROR_PRESENTATION_PROFILE", "Release");
        SetVariable("ZALLEBEX_SHOW_INTERNAL_ERRORS", "1");
        Assert.False(DesktopRuntimeDiagnosticsMode.Resolve(authoring).ShowInternalErrors);

        SetVariable("ZALLEBEX_ERROR_PRESENTATION_PROFILE", "internal");
        Assert.True(DesktopRuntimeDiagnosticsMode.Resolve(installed).ShowInternalErrors);

        SetVariable("ZALLEBEX_ERROR_PRESENTATION_PROFILE", "other");
        Assert.Equal(DesktopErrorPresentationProfile.Developer, DesktopRuntimeDiagnosticsMode.Resolve(installed).PresentationProfile);

        SetVariable("ZALLEBEX_SHOW_INTERNAL_ERRORS", "no");
        Assert.Equal(DesktopErrorPresentationProfile.Consumer, DesktopRuntimeDiagnosticsMode.Resolve(installed).PresentationProfile);
        Assert.Equal(DesktopErrorPresentationProfile.Developer, DesktopRuntimeDiagnosticsMode.Resolve(authoring).PresentationProfile);
        Assert.Equal(DesktopErrorPresentationProfile.Developer, DesktopRuntimeDiagnosticsMode.Resolve(debugBuild).PresentationProfile);
    }

    private static string ResolveIdentity(string productSource)
    {
        MethodInfo resolveIdentity = typeof(DesktopSingleInstanceCoordinator).GetMethod("ResolveIdentity", BindingFlags.NonPublic | BindingFlags.Static);
        return (string)resolveIdentity.Invoke(null, new object[] { productSource });
    }

    private static void WriteManifest(string path, string productId, string variantId)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{\"schemaVersion\":\"zallebex.product-install-manifest.v1\",\"product\":{\"productId\":\"" + productId + "\",\"variantId\":\"" + variantId + "\"}}");
    }

    private static ProductDefinition CreateProduct(string productId, string rootDirectory, string sourceKind)
    {
        return new ProductDefinition(
            rootDirectory,
            new ProductManifest { ProductId = productId, DisplayName = "演示" },
            new ProductSurface(),
            new ProductLayout(),
            new UiLayoutDocument(),
            new ExecSourceDocument(),
            new Dictionary<string, ProductLocaleDocument>(StringComparer.OrdinalIgnoreCase),
            sourceKind,
            Path.Combine(rootDirectory, "ui.pack"));
    }

    private void SetVariable(string name, string value)
    {
        if (!savedVariables.ContainsKey(name))
        {
            savedVariables[name] = Environment.GetEnvironmentVariable(name);
        }

        Environment.SetEnvironmentVariable(name, value);
    }
}
