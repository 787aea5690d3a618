/*
 * Names the places inside a platform install root: platform.current.json and the verified release
 * manifest at the top, the launcher, updater and uninstaller beside them, one folder per component
 * version under components/, products/, prepared updates under incoming/, and user-data/, which
 * update and uninstall keep.
 */
using System;
using System.IO;
using System.Linq;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.PlatformCore;

public sealed class PlatformInstallLayout
{
    internal const string CurrentStateFileName = "platform.current.json";
    internal const string ManifestFileName = "platform-update-manifest.json";
    internal const string UserDataDirectoryName = "user-data";
    internal const string LauncherFileName = "鸣叶月游戏助手.exe";

    public PlatformInstallLayout(string installRoot)
    {
        InstallRoot = NormalizeInstallRoot(installRoot);
    }

    public string InstallRoot { get; }

    public string IncomingRoot => Path.Combine(InstallRoot, "incoming");

    internal string ComponentsRoot => Path.Combine(InstallRoot, "components");

    internal string CurrentStatePath => Path.Combine(InstallRoot, CurrentStateFileName);

    internal string UserDataRoot => Path.Combine(InstallRoot, UserDataDirectoryName);

    /// <summary>
    /// Artifacts are zip archives, stored as &lt;artifactId&gt;.zip in bundles and prepared updates.
    /// </summary>
    internal static string GetArtifactFileName(PlatformArtifactDescriptor artifact) => artifact.ArtifactId + ".zip";

    /// <summary>
    /// The folder of the running program when it is a managed install root (the launcher started
    /// with no arguments), otherwise a dedicated folder under the user's local application data.
    /// </summary>
    public static string GetDefaultInstallRoot()
    {
        if (IsManagedInstallRoot(AppContext.BaseDirectory))
        {
            return NormalizeInstallRoot(AppContext.BaseDirectory);
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleBexPlatform");
    }

    /// <summary>
    /// A root holding platform.current.json, or nothing but the user-data the platform keeps after an
    /// uninstall (and writes its diagnostics to before the first install).
    /// </summary>
    public static bool IsManagedInstallRoot(string installRoot)
    {
        try
        {
            var root = Path.GetFullPath(installRoot);
            return File.Exists(Path.Combine(root, CurrentStateFileName)) ||
                   (Directory.Exists(Path.Combine(root, UserDataDirectoryName)) &&
                    Directory.EnumerateFileSystemEntries(root).All(entry => string.Equals(Path.GetFileName(entry), UserDataDirectoryName, StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Expands variables and returns the full path without a trailing separator. The messages are
    /// shown to the user as they are.
    /// </summary>
    public static string NormalizeInstallRoot(string installRoot)
    {
        var value = Environment.ExpandEnvironmentVariables(installRoot ?? string.Empty).Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("请选择平台安装位置。");
        }

        if (!Path.IsPathFullyQualified(value))
        {
            throw new InvalidOperationException("安装位置必须是完整路径，例如 D:\\鸣叶月游戏助手。");
        }

        var fullPath = Path.GetFullPath(value);
        var trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (trimmed.Length == 0 || string.Equals(fullPath, Path.GetPathRoot(fullPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("不能直接安装到磁盘根目录，请选择一个文件夹。");
        }

        return trimmed;
    }
}
