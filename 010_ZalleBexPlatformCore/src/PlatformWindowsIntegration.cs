/*
 * Windows shell integration of a platform install root: desktop and Start-menu shortcuts to the
 * launcher, and the per-user uninstall entry that starts the uninstaller. Windows only.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ZalleBex.PlatformCore;

public static class PlatformWindowsIntegration
{
    private const string DisplayName = "鸣叶月游戏助手";
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalleBexPlatform";
    private const string UninstallerFileName = "卸载鸣叶月游戏助手.exe";

    /// <summary>
    /// The install location recorded by an earlier install when that root is still managed,
    /// otherwise installRoot.
    /// </summary>
    public static string ResolvePreferredInstallRoot(string installRoot)
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath);
        var recorded = key?.GetValue("InstallLocation") as string;
        return !string.IsNullOrWhiteSpace(recorded) && PlatformInstallLayout.IsManagedInstallRoot(recorded)
            ? PlatformInstallLayout.NormalizeInstallRoot(recorded)
            : installRoot;
    }

    public static void Install(string installRoot, bool createDesktopShortcut, bool createStartMenuShortcut, string platformVersion)
    {
        var root = PlatformInstallLayout.NormalizeInstallRoot(installRoot);
        RefreshRegistration(root, platformVersion);
        var launcher = Path.Combine(root, PlatformInstallLayout.LauncherFileName);
        if (createDesktopShortcut)
        {
            CreateShortcut(GetDesktopShortcutPath(), launcher, root);
        }

        if (createStartMenuShortcut)
        {
            CreateShortcut(GetStartMenuShortcutPath(), launcher, root);
        }
    }

    public static void RefreshRegistration(string installRoot, string platformVersion)
    {
        var root = PlatformInstallLayout.NormalizeInstallRoot(installRoot);
        var uninstaller = Path.Combine(root, UninstallerFileName);
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
        key.SetValue("DisplayName", DisplayName);
        key.SetValue("DisplayVersion", platformVersion ?? string.Empty);
        key.SetValue("DisplayIcon", Path.Combine(root, PlatformInstallLayout.LauncherFileName));
        key.SetValue("InstallLocation", root);
        key.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
        key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --uninstall --silent");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Removes the shortcuts and the uninstall entry, but only an entry that points at this root.
    /// </summary>
    public static void Remove(string installRoot)
    {
        var root = PlatformInstallLayout.NormalizeInstallRoot(installRoot);
        foreach (var shortcut in new[] { GetDesktopShortcutPath(), GetStartMenuShortcutPath() })
        {
            if (File.Exists(shortcut)) File.Delete(shortcut);
        }

        bool ownsEntry;
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath))
        {
            ownsEntry = key != null && string.Equals(key.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase);
        }

        if (ownsEntry)
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
        }
    }

    private static string GetDesktopShortcutPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DisplayName + ".lnk");

    private static string GetStartMenuShortcutPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), DisplayName + ".lnk");

    /// <summary>
    /// Written through the WScript.Shell COM object that Windows provides for .lnk files.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Save();
    }
}
