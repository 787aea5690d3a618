/*
 * Tests of the platform diagnostic log: entries are written redacted with the support reference,
 * an unclean shutdown is reported at the next start, a clean shutdown removes the running marker,
 * and the logs export into a support zip. The log is process-wide, so this runs unparallelized.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using ZalleBex.PlatformCore;

namespace ZalleBex.Tests.PlatformCore;

/// <summary>
/// The log is process-wide, so this runs apart from tests that may initialize it elsewhere.
/// </summary>
[CollectionDefinition(nameof(PlatformDiagnosticLogTests), DisableParallelization = true)]
[Collection(nameof(PlatformDiagnosticLogTests))]
public sealed class PlatformDiagnosticLogTests
{
    [Fact]
    public void WritesRedactedEntriesMarksShutdownsAndExportsThem()
    {
        using var releases = new PlatformTestReleases();
        var root = releases.InstallRoot;

        PlatformDiagnosticLog.Initialize(root, "test");
        var marker = Path.Combine(PlatformDiagnosticLog.DiagnosticDirectory, "test.running");
        Assert.True(PlatformDiagnosticLog.IsEnabled);
        Assert.Equal(Path.Combine(root, "user-data", "diagnostics"), PlatformDiagnosticLog.DiagnosticDirectory);
        Assert.True(File.Exists(marker));
        PlatformDiagnosticLog.WriteInfo("test.event", "sign-in by someone@example.com with password=hunter2");
        PlatformDiagnosticLog.MarkUncleanShutdown();
        PlatformDiagnosticLog.Initialize(root, "test");
        PlatformDiagnosticLog.MarkCleanShutdown();

        var log = File.ReadAllText(Directory.GetFiles(PlatformDiagnosticLog.DiagnosticDirectory, "test-*.log").Single());
        Assert.Contains("\"event\":\"test.event\"", log);
        Assert.Contains(PlatformDiagnosticLog.SupportReference, log);
        Assert.DoesNotContain("hunter2", log);
        Assert.DoesNotContain("someone@example.com", log);
        Assert.Contains("session.previous_unclean_shutdown", log);
        Assert.False(File.Exists(marker));

        var zipPath = Path.Combine(releases.Root, "diagnostics.zip");
        var export = PlatformDiagnosticBundleExporter.Export(root, zipPath);
        Assert.Equal(PlatformDiagnosticLog.SupportReference, export.SupportReference);
        using var archive = ZipFile.OpenRead(zipPath);
        Assert.Contains(archive.Entries, entry => entry.FullName.StartsWith("diagnostics/test-"));
    }
}
