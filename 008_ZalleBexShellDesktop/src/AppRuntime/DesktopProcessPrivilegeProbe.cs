/*
 * Guesses whether a running target process cannot be opened because it runs elevated while the
 * shell does not. The shell's own elevation is checked first; then each process of that name is
 * opened, and an access-denied error (Win32 error 5) counts as a mismatch. Off Windows, or when the
 * shell is elevated or no such process runs, the answer is false.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace ZalleBex.Shell.Desktop.AppRuntime;

internal static class DesktopProcessPrivilegeProbe
{
    private const int ErrorAccessDenied = 5;

    public static bool HasLikelyElevationMismatch(string processName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        try
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return false;
                }
            }

            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName.Trim())))
            {
                using (process)
                {
                    try
                    {
                        _ = process.Handle;
                    }
                    catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorAccessDenied)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }
}
