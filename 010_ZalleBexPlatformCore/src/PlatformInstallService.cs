/*
 * Installs, updates, repairs and uninstalls the platform under one install root. Both install
 * routes end in the same transaction: a signed platform-update-manifest.json plus one zip artifact
 * per component (artifacts/<artifactId>.zip). A bundle carries both in one zip, which may also sit
 * at the end of an executable (see ReadBundle); a prepared update has them as loose files and
 * carries only the changed artifacts. Everything is verified and extracted in a temporary folder
 * before the install root is touched, so a refused package leaves the root as it was. Each
 * component lives in components/<artifactId>/<first 16 hex of its content hash>; an unchanged,
 * intact component is reused, and the version before it is kept as the previous one. Components
 * with the role "platform" are also copied to the root, where the launcher, the updater and the
 * uninstaller run from. user-data/ is never touched except by a purging uninstall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.PlatformCore;

public sealed class PlatformInstallService
{
    private const string PlatformRole = "platform";
    private static readonly byte[] BundleTrailerMagic = Encoding.ASCII.GetBytes("ZBXBNDL1");

    private readonly PlatformManifestVerifier manifestVerifier;

    public PlatformInstallService(PlatformTrustKeyRing keyRing)
    {
        manifestVerifier = new PlatformManifestVerifier(keyRing);
    }

    public PlatformInstallResult InstallOrUpdate(PlatformInstallOptions options, string operation)
    {
        var workRoot = CreateWorkRoot();
        try
        {
            var bundleRoot = Path.Combine(workRoot, "bundle");
            ReadBundle(options.BundlePath, workRoot, bundleRoot);
            return Install(
                options.InstallRoot,
                Path.Combine(bundleRoot, PlatformInstallLayout.ManifestFileName),
                Path.Combine(bundleRoot, "artifacts"),
                options.AllowExpiredManifest,
                operation,
                workRoot);
        }
        finally
        {
            TryDeleteDirectory(workRoot);
        }
    }

    public PlatformInstallResult InstallPreparedUpdate(PlatformPreparedUpdateOptions options, string operation)
    {
        var workRoot = CreateWorkRoot();
        try
        {
            return Install(options.InstallRoot, options.ManifestPath, options.ArtifactsRoot, options.AllowExpiredManifest, operation, workRoot);
        }
        finally
        {
            TryDeleteDirectory(workRoot);
        }
    }

    /// <summary>
    /// Removes everything under a managed root except user-data, or the whole root when
    /// purgeUserData is set. A missing root is already uninstalled.
    /// </summary>
    public void Uninstall(string installRoot, bool purgeUserData)
    {
        var root = new PlatformInstallLayout(installRoot).InstallRoot;
        if (!Directory.Exists(root))
        {
            return;
        }

        if (!PlatformInstallLayout.IsManagedInstallRoot(root))
        {
            throw new InvalidOperationException("该目录不是平台安装目录，已拒绝卸载。");
        }

        if (purgeUserData)
        {
            Directory.Delete(root, true);
            return;
        }

        foreach (var entry in Directory.EnumerateFileSystemEntries(root).ToList())
        {
            if (string.Equals(Path.GetFileName(entry), PlatformInstallLayout.UserDataDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (Directory.Exists(entry))
            {
                Directory.Delete(entry, true);
            }
            else
            {
                File.Delete(entry);
            }
        }
    }

    /// <summary>
    /// An empty state (release sequence 0, no components) when the platform is not installed.
    /// </summary>
    public PlatformCurrentStateDocument ReadCurrentState(string installRoot)
    {
        var path = new PlatformInstallLayout(installRoot).CurrentStatePath;
        if (!File.Exists(path))
        {
            return new PlatformCurrentStateDocument();
        }

        PlatformCurrentStateDocument? state;
        try
        {
            state = JsonSerializer.Deserialize<PlatformCurrentStateDocument>(File.ReadAllBytes(path), PlatformJson.Options);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("platform.current.json 无法解析。", exception);
        }

        if (state == null)
        {
            throw new InvalidDataException("platform.current.json 为空。");
        }

        PlatformDistributionValidator.Validate(state).ThrowIfInvalid();
        return state;
    }

    private PlatformInstallResult Install(
        string installRoot,
        string manifestPath,
        string artifactsRoot,
        bool allowExpiredManifest,
        string operation,
        string workRoot)
    {
        var layout = new PlatformInstallLayout(installRoot);
        var root = layout.InstallRoot;
        EnsureInstallRootAccepted(root);
        var current = ReadCurrentState(root);
        if (!File.Exists(manifestPath))
        {
            throw new InvalidDataException("平台更新清单不存在：" + manifestPath);
        }

        var manifestBytes = File.ReadAllBytes(manifestPath);
        var manifestSha256 = PlatformContentHash.Sha256Hex(manifestBytes);
        PlatformUpdateManifestDocument? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PlatformUpdateManifestDocument>(manifestBytes, PlatformJson.Options);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("平台更新清单无法解析。", exception);
        }

        try
        {
            manifestVerifier.Verify(
                manifest ?? throw new InvalidDataException("平台更新清单为空。"),
                manifestSha256,
                DateTime.UtcNow,
                current.ReleaseSequence,
                current.ReleaseManifestSha256,
                allowExpiredManifest);
        }
        catch (PlatformReleaseSequenceDowngradeException exception)
        {
            // An older release is an incompatible package to the installer and the updater.
            throw new InvalidDataException(exception.Message, exception);
        }

        var result = new PlatformInstallResult
        {
            Ok = true,
            PlatformVersion = manifest.PlatformVersion,
            ReleaseSequence = manifest.Release.ReleaseSequence
        };
        var previousComponents = current.Components.ToDictionary(component => component.ComponentId, StringComparer.Ordinal);
        var components = new List<PlatformCurrentComponentStateDescriptor>();
        var staged = new List<KeyValuePair<string, string>>();
        foreach (var artifact in manifest.Components.OrderBy(value => value.ArtifactId, StringComparer.Ordinal))
        {
            previousComponents.TryGetValue(artifact.ArtifactId, out var previous);
            var unchanged = previous != null && string.Equals(previous.ContentHash, artifact.ContentHash, StringComparison.OrdinalIgnoreCase);
            if (unchanged && IsIntact(root, previous!.RelativePath, artifact.ContentHash))
            {
                result.ReusedComponents.Add(artifact.ArtifactId);
                components.Add(previous);
                continue;
            }

            var artifactPath = Path.Combine(artifactsRoot, PlatformInstallLayout.GetArtifactFileName(artifact));
            if (!File.Exists(artifactPath))
            {
                if (!artifact.Required)
                {
                    if (previous != null) components.Add(previous);
                    continue;
                }

                throw new InvalidDataException("缺少平台组件 " + artifact.ArtifactId + " 的安装文件。");
            }

            var relativePath = "components/" + artifact.ArtifactId + "/" + artifact.ContentHash.ToLowerInvariant().Substring(0, 16);
            staged.Add(new KeyValuePair<string, string>(ExtractArtifact(artifact, artifactPath, workRoot), relativePath));
            result.InstalledComponents.Add(artifact.ArtifactId);
            components.Add(new PlatformCurrentComponentStateDescriptor
            {
                ComponentId = artifact.ArtifactId,
                Role = artifact.Role,
                ContentHash = artifact.ContentHash.ToLowerInvariant(),
                RelativePath = relativePath,
                PreviousContentHash = unchanged ? previous!.PreviousContentHash : previous?.ContentHash ?? string.Empty,
                PreviousRelativePath = unchanged ? previous!.PreviousRelativePath : previous?.RelativePath ?? string.Empty
            });
        }

        var contentHash = PlatformContentHash.Sha256Hex(Encoding.UTF8.GetBytes(string.Concat(
            components.Select(component => component.ComponentId + "\n" + component.ContentHash + "\n"))));
        var state = new PlatformCurrentStateDocument
        {
            CurrentContentHash = contentHash,
            PreviousContentHash = string.Equals(current.CurrentContentHash, contentHash, StringComparison.OrdinalIgnoreCase)
                ? current.PreviousContentHash
                : current.CurrentContentHash,
            ReleaseManifestSha256 = manifestSha256,
            TransactionId = Guid.NewGuid().ToString("N"),
            PlatformVersion = manifest.PlatformVersion,
            ReleaseSequence = manifest.Release.ReleaseSequence,
            InstalledAtUtc = DateTime.UtcNow,
            ManifestRelativePath = PlatformInstallLayout.ManifestFileName,
            Components = components
        };
        PlatformDistributionValidator.Validate(state).ThrowIfInvalid();

        // Everything is verified; from here on the install root is written.
        Directory.CreateDirectory(root);
        foreach (var pair in staged)
        {
            var target = Path.Combine(root, pair.Value);
            if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }

            CopyDirectory(pair.Key, target);
        }

        foreach (var component in components.Where(value => string.Equals(value.Role, PlatformRole, StringComparison.Ordinal)))
        {
            CopyDirectory(Path.Combine(root, component.RelativePath), root);
        }

        File.WriteAllText(Path.Combine(root, "platform.mode"), PlatformRole);
        WriteAllBytesAtomic(Path.Combine(root, PlatformInstallLayout.ManifestFileName), manifestBytes);
        WriteAllBytesAtomic(layout.CurrentStatePath, JsonSerializer.SerializeToUtf8Bytes(state, PlatformJson.Options));
        RemoveStaleComponents(layout.ComponentsRoot, components);
        PlatformDiagnosticLog.WriteInfo("install.completed", "The platform release was installed.", new Dictionary<string, object?>
        {
            ["operation"] = operation,
            ["platformVersion"] = result.PlatformVersion,
            ["releaseSequence"] = result.ReleaseSequence,
            ["installedComponents"] = string.Join(",", result.InstalledComponents),
            ["reusedComponents"] = string.Join(",", result.ReusedComponents)
        });
        return result;
    }

    private static void EnsureInstallRootAccepted(string root)
    {
        var singleProductRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleBex");
        if (string.Equals(root, singleProductRoot, StringComparison.OrdinalIgnoreCase) ||
            root.StartsWith(singleProductRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("平台安装目录必须与单产品 EXE 使用的目录分开，请选择其他文件夹。");
        }

        if (Directory.Exists(root) &&
            !PlatformInstallLayout.IsManagedInstallRoot(root) &&
            Directory.EnumerateFileSystemEntries(root).Any())
        {
            throw new InvalidOperationException("平台只能安装到新的或空的专用文件夹。");
        }
    }

    /// <summary>
    /// A bundle is a zip archive. When the file ends with the 16-byte trailer (zip length as a
    /// little-endian Int64, then "ZBXBNDL1"), the zip is the bytes just before the trailer, so an
    /// installer executable can carry its own bundle.
    /// </summary>
    private static void ReadBundle(string bundlePath, string workRoot, string bundleRoot)
    {
        var zipPath = bundlePath;
        using (var stream = new FileStream(bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var trailer = new byte[16];
            if (stream.Length >= trailer.Length)
            {
                stream.Seek(-trailer.Length, SeekOrigin.End);
                stream.ReadExactly(trailer);
            }

            if (trailer.AsSpan(8).SequenceEqual(BundleTrailerMagic))
            {
                var zipLength = BitConverter.ToInt64(trailer, 0);
                var zipStart = stream.Length - trailer.Length - zipLength;
                if (zipLength <= 0 || zipStart < 0)
                {
                    throw new InvalidDataException("安装包尾部记录无效。");
                }

                zipPath = Path.Combine(workRoot, "bundle.zip");
                stream.Seek(zipStart, SeekOrigin.Begin);
                using var target = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write);
                var buffer = new byte[81920];
                for (var remaining = zipLength; remaining > 0;)
                {
                    var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0) throw new InvalidDataException("安装包不完整。");
                    target.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
        }

        ZipFile.ExtractToDirectory(zipPath, bundleRoot);
    }

    private static string ExtractArtifact(PlatformArtifactDescriptor artifact, string artifactPath, string workRoot)
    {
        if (new FileInfo(artifactPath).Length != artifact.SizeBytes ||
            !string.Equals(PlatformContentHash.Sha256File(artifactPath), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("平台组件 " + artifact.ArtifactId + " 的安装文件校验失败。");
        }

        var target = Path.Combine(workRoot, "components", artifact.ArtifactId);
        ZipFile.ExtractToDirectory(artifactPath, target);
        if (!string.Equals(PlatformDirectoryContentHash.Compute(target), artifact.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("平台组件 " + artifact.ArtifactId + " 的内容与清单不一致。");
        }

        return target;
    }

    private static bool IsIntact(string root, string relativePath, string contentHash)
    {
        var directory = Path.Combine(root, relativePath ?? string.Empty);
        return Directory.Exists(directory) &&
               string.Equals(PlatformDirectoryContentHash.Compute(directory), contentHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the current and the previous folder of each component and deletes the rest. Failures
    /// only leave disk space in use.
    /// </summary>
    private static void RemoveStaleComponents(string componentsRoot, IList<PlatformCurrentComponentStateDescriptor> components)
    {
        var kept = new HashSet<string>(
            components.SelectMany(component => new[] { component.RelativePath, component.PreviousRelativePath })
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetFullPath(Path.Combine(componentsRoot, "..", path))),
            StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var componentDirectory in Directory.GetDirectories(componentsRoot))
            {
                foreach (var versionDirectory in Directory.GetDirectories(componentDirectory))
                {
                    if (!kept.Contains(Path.GetFullPath(versionDirectory))) TryDeleteDirectory(versionDirectory);
                }

                if (!Directory.EnumerateFileSystemEntries(componentDirectory).Any()) TryDeleteDirectory(componentDirectory);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    private static void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, path, true);
    }

    private static string CreateWorkRoot()
    {
        var path = Path.Combine(Path.GetTempPath(), "ZalleBexPlatformInstall", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

public sealed class PlatformInstallOptions
{
    public string InstallRoot { get; set; } = string.Empty;
    /// <summary>
    /// A bundle zip, or an executable carrying one (see PlatformInstallService).
    /// </summary>
    public string BundlePath { get; set; } = string.Empty;
    public bool AllowExpiredManifest { get; set; }
    /// <summary>
    /// Shortcuts and the uninstall entry are made by the caller through PlatformWindowsIntegration
    /// after the install returns.
    /// </summary>
    public bool CreateShellIntegration { get; set; }
}

public sealed class PlatformPreparedUpdateOptions
{
    public string InstallRoot { get; set; } = string.Empty;
    public string ManifestPath { get; set; } = string.Empty;
    /// <summary>
    /// Holds &lt;artifactId&gt;.zip for the changed components only.
    /// </summary>
    public string ArtifactsRoot { get; set; } = string.Empty;
    public bool AllowExpiredManifest { get; set; }
}

/// <summary>
/// Written as the success JSON of the installer and the updater.
/// </summary>
public sealed class PlatformInstallResult
{
    public bool Ok { get; set; }
    public string PlatformVersion { get; set; } = string.Empty;
    public long ReleaseSequence { get; set; }
    public List<string> InstalledComponents { get; set; } = new List<string>();
    public List<string> ReusedComponents { get; set; } = new List<string>();
}
