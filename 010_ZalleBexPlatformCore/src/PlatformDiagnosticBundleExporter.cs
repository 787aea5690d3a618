/*
 * Exports a support bundle: one zip holding every file under the install root's
 * user-data/diagnostics folder, plus platform.current.json, each only when present. The logs are
 * already redacted when written, so they are copied as they are, and a log still open for
 * appending can be read. The result carries the diagnostic log's support reference.
 */
using System.IO;
using System.IO.Compression;

namespace ZalleBex.PlatformCore;

/// <summary>
/// Packs the diagnostic logs and platform.current.json of an install root into one zip for
/// technical support. The logs are already redacted when written.
/// </summary>
public static class PlatformDiagnosticBundleExporter
{
    public static PlatformDiagnosticBundleExportResult Export(string installRoot, string zipPath)
    {
        var layout = new PlatformInstallLayout(installRoot);
        var diagnosticsRoot = Path.Combine(layout.UserDataRoot, "diagnostics");
        using (var stream = new FileStream(Path.GetFullPath(zipPath), FileMode.Create, FileAccess.Write))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            if (Directory.Exists(diagnosticsRoot))
            {
                foreach (var file in Directory.GetFiles(diagnosticsRoot, "*", SearchOption.AllDirectories))
                {
                    AddFile(archive, file, "diagnostics/" + Path.GetRelativePath(diagnosticsRoot, file).Replace('\\', '/'));
                }
            }

            if (File.Exists(layout.CurrentStatePath))
            {
                AddFile(archive, layout.CurrentStatePath, PlatformInstallLayout.CurrentStateFileName);
            }
        }

        return new PlatformDiagnosticBundleExportResult
        {
            SupportReference = PlatformDiagnosticLog.SupportReference
        };
    }

    /// <summary>
    /// Opened with ReadWrite sharing, because a log may still be open for appending.
    /// </summary>
    private static void AddFile(ZipArchive archive, string path, string entryName)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var target = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        source.CopyTo(target);
    }
}

public sealed class PlatformDiagnosticBundleExportResult
{
    public string SupportReference { get; set; } = string.Empty;
}
