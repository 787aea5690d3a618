/*
 * Runs the platform installer and chooses one of three paths from the command line and its own
 * location: a first interactive install through a WPF dialog, an uninstall, or a switch-driven
 * install or repair. Install and uninstall work goes through PlatformInstallService, built with a
 * key ring from PlatformEmbeddedTrust, and is followed by adding or removing Windows shell
 * integration. An uninstaller started from inside the install root copies itself to a temporary
 * folder and relaunches that copy with --uninstall-staged and --wait-pid, so the copy can remove
 * the install root after this process exits. The paths log diagnostics, can write a JSON result to
 * --json-output, and return 0 on success or 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ZalleBex.PlatformCore;

namespace ZalleBex.PlatformInstaller
{
    internal static class Program
    {
        /// <summary>
        /// Set only by EnsureWpfShellResources, and only when no WPF Application exists yet in the
        /// process.
        /// </summary>
        private static System.Windows.Application wpfApplication;

        /// <summary>
        /// The WPF dialogs and the WinForms message boxes both need a single-threaded apartment
        /// thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            PlatformCommandLine commandLine = PlatformCommandLine.Parse(args);
            bool silent = commandLine.GetBool("silent", false);
            // Logging starts before the mode is known, so the root comes from
            // ResolveInstallRootForDiagnostics, which falls back to the default root instead of
            // throwing. The interactive path later starts the log again at the root the user
            // picks.
            PlatformDiagnosticLog.Initialize(ResolveInstallRootForDiagnostics(commandLine), "installer");
            PlatformDiagnosticLog.WriteInfo("installer.start", "Platform installer started.", new Dictionary<string, object>
            {
                { "silent", silent },
                { "repair", commandLine.GetBool("repair", false) },
                { "uninstall", commandLine.GetBool("uninstall", false) },
                { "stagedUninstall", commandLine.GetBool("uninstall-staged", false) }
            });

            // A plain launch takes the dialog path. That means no --silent, --install-root,
            // --repair or --uninstall switch, and a start from outside a managed install root. The
            // dialog path has its own failure handling and shutdown mark.
            if (IsInitialInteractiveInstall(commandLine, silent))
            {
                try
                {
                    return RunInteractiveInstall(commandLine);
                }
                catch (Exception exception)
                {
                    PlatformDiagnosticLog.WriteException("installer.interactive_failed", exception, "The interactive platform installer failed.");
                    return 1;
                }
                finally
                {
                    // Runs on both the success and failure returns, so each interactive run ends
                    // with the clean-shutdown mark.
                    PlatformDiagnosticLog.MarkCleanShutdown();
                }
            }

            string installRoot = PlatformCommandLine.ResolveInstallRoot(commandLine, AppContext.BaseDirectory);
            // Uninstall mode comes from --uninstall, or from the installed uninstaller executable
            // being started with no arguments from inside the install root.
            bool installedUninstaller = commandLine.GetBool("uninstall", false) ||
                                        IsDirectInstalledUninstaller(args, silent, installRoot);
            try
            {
                // A staged uninstaller gets the PID of the process that launched it and blocks
                // until that process exits. A value of 0 or a negative value skips the wait.
                int waitPid = commandLine.GetInt("wait-pid", 0);
                if (waitPid > 0)
                {
                    WaitForProcess(waitPid);
                }

                if (installedUninstaller)
                {
                    // A copy running inside the install root holds its own executable open, so it
                    // stages a copy elsewhere and returns 0. The staged copy carries
                    // --uninstall-staged and so falls through to the real uninstall below.
                    if (!commandLine.GetBool("uninstall-staged", false) && IsRunningFromInstallRoot(installRoot))
                    {
                        StageUninstall(commandLine, installRoot);
                        return 0;
                    }

                    // The interactive uninstall lets the user pick purging in UninstallDialog. The
                    // silent path takes that choice only from --purge-user-data.
                    if (!silent)
                    {
                        return RunInteractiveUninstall(commandLine, installRoot);
                    }

                    PerformUninstall(
                        commandLine,
                        installRoot,
                        commandLine.GetBool("purge-user-data", false));
                    return 0;
                }

                // Without --bundle, the running executable itself is used as the bundle.
                string bundlePath = commandLine.Get("bundle", GetCurrentExecutablePath());
                string operation = commandLine.GetBool("repair", false) ? "repair" : "install";
                PlatformDiagnosticLog.WriteInfo(
                    "installer.operation_started",
                    "A platform install operation started.",
                    new Dictionary<string, object>
                    {
                        { "operation", operation }
                    });
                // The install service runs first. Shortcuts are added afterwards, and this
                // non-interactive path always asks for both the desktop and the Start menu
                // shortcut.
                PlatformInstallResult result = new PlatformInstallService(
                    PlatformEmbeddedTrust.CreateKeyRing()).InstallOrUpdate(
                    new PlatformInstallOptions
                    {
                        InstallRoot = installRoot,
                        BundlePath = Path.GetFullPath(bundlePath),
                        AllowExpiredManifest = commandLine.GetBool("allow-expired-manifest", false),
                        CreateShellIntegration = !commandLine.GetBool("no-shell-integration", false)
                    },
                    operation);

                if (!commandLine.GetBool("no-shell-integration", false))
                {
                    PlatformWindowsIntegration.Install(
                        installRoot,
                        createDesktopShortcut: true,
                        createStartMenuShortcut: true,
                        platformVersion: result.PlatformVersion);
                }

                // Written before the success message box, so the JSON result already exists while
                // a non-silent run waits for the user.
                PlatformCommandLine.WriteJsonResult(commandLine.Get("json-output", string.Empty), result);
                PlatformDiagnosticLog.WriteInfo(
                    "installer.operation_succeeded",
                    "The platform install operation completed.",
                    new Dictionary<string, object>
                    {
                        { "operation", operation },
                        { "platformVersion", result.PlatformVersion },
                        { "releaseSequence", result.ReleaseSequence }
                    });
                ShowSuccess(silent, operation == "repair" ? "平台修复完成。" : "平台安装完成。");

                if (!commandLine.GetBool("no-launch", false))
                {
                    // A failure to start the installed executable lands in the catch below, so the
                    // run reports failure even though the install itself finished.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(installRoot, "鸣叶月游戏助手.exe"),
                        WorkingDirectory = installRoot,
                        UseShellExecute = true
                    });
                }

                return 0;
            }
            catch (Exception exception)
            {
                // The operation name is worked out again here because operation is declared inside
                // the try block. Uninstall takes precedence over repair, and repair over install.
                PlatformDiagnosticLog.WriteException(
                    "installer.operation_failed",
                    exception,
                    "The platform install operation failed.",
                    new Dictionary<string, object>
                    {
                        { "operation", installedUninstaller
                            ? "uninstall"
                            : commandLine.GetBool("repair", false)
                                ? "repair"
                                : "install" }
                    });
                PlatformCommandLine.WriteJsonResult(commandLine.Get("json-output", string.Empty), new
                {
                    success = false,
                    operation = installedUninstaller
                        ? "uninstall"
                        : commandLine.GetBool("repair", false) ? "repair" : "install",
                    installRoot,
                    error = exception.Message
                });

                if (!silent)
                {
                    // The error box adds the support reference and log directory from
                    // ResolveDiagnosticHint to the exception message.
                    MessageBox.Show(
                        "操作失败。" + Environment.NewLine + exception.Message + Environment.NewLine + Environment.NewLine + ResolveDiagnosticHint(),
                        "鸣叶月游戏助手安装器",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                return 1;
            }
            finally
            {
                PlatformDiagnosticLog.MarkCleanShutdown();
            }
        }

        /// <summary>
        /// Example: a run with --silent returns false at the first test, and so does any run
        /// started from a managed install root.
        /// </summary>
        private static bool IsInitialInteractiveInstall(
            PlatformCommandLine commandLine,
            bool silent)
        {
            return !silent &&
                   !commandLine.Has("install-root") &&
                   !commandLine.GetBool("repair", false) &&
                   !commandLine.GetBool("uninstall", false) &&
                   !PlatformInstallLayout.IsManagedInstallRoot(AppContext.BaseDirectory);
        }

        /// <summary>
        /// Shows InstallLocationDialog with a suggested root and hands it a callback that does the
        /// install. The dialog decides when to run the callback, then reports the outcome through
        /// InstallFailed, InstallSucceeded, InstallResult, InstallRoot and LaunchAfterInstall.
        /// </summary>
        private static int RunInteractiveInstall(PlatformCommandLine commandLine)
        {
            EnsureWpfShellResources();
            string defaultInstallRoot = PlatformWindowsIntegration.ResolvePreferredInstallRoot(
                PlatformCommandLine.ResolveInstallRoot(commandLine, AppContext.BaseDirectory));
            string bundlePath = commandLine.Get("bundle", GetCurrentExecutablePath());
            bool allowShellIntegration = !commandLine.GetBool("no-shell-integration", false);
            bool launchAfterInstall = !commandLine.GetBool("no-launch", false);
            InstallLocationDialog dialog = new InstallLocationDialog(
                defaultInstallRoot,
                allowShellIntegration,
                launchAfterInstall,
                async request =>
                {
                    // Starts the log again at the root chosen in the dialog, which can differ from
                    // the root used at startup.
                    PlatformDiagnosticLog.Initialize(request.InstallRoot, "installer");
                    PlatformDiagnosticLog.WriteInfo(
                        "installer.interactive_operation_started",
                        "The interactive platform install operation started.");
                    try
                    {
                        // The install runs on a thread-pool thread through Task.Run, so the
                        // dialog's UI thread is not blocked while files are written.
                        PlatformInstallResult result = await System.Threading.Tasks.Task.Run(() =>
                            new PlatformInstallService(PlatformEmbeddedTrust.CreateKeyRing()).InstallOrUpdate(
                                new PlatformInstallOptions
                                {
                                    InstallRoot = request.InstallRoot,
                                    BundlePath = Path.GetFullPath(bundlePath),
                                    AllowExpiredManifest = commandLine.GetBool("allow-expired-manifest", false),
                                    CreateShellIntegration = allowShellIntegration
                                },
                                "install"));

                        if (allowShellIntegration)
                        {
                            PlatformWindowsIntegration.Install(
                                request.InstallRoot,
                                request.CreateDesktopShortcut,
                                request.CreateStartMenuShortcut,
                                result.PlatformVersion);
                        }

                        PlatformDiagnosticLog.WriteInfo(
                            "installer.interactive_operation_succeeded",
                            "The interactive platform install operation completed.",
                            new Dictionary<string, object>
                            {
                                { "platformVersion", result.PlatformVersion },
                                { "releaseSequence", result.ReleaseSequence }
                            });
                        return result;
                    }
                    catch (Exception exception)
                    {
                        PlatformDiagnosticLog.WriteException(
                            "installer.interactive_operation_failed",
                            exception,
                            "The interactive platform install operation failed.");
                        // Rethrown after logging so the dialog receives the failure and can show
                        // it.
                        throw;
                    }
                });

            // A dialog result other than true returns 1 only when the dialog reports a failed
            // install. A cancel therefore exits with 0 and writes no JSON result.
            if (dialog.ShowDialog() != true)
            {
                return dialog.InstallFailed ? 1 : 0;
            }

            PlatformCommandLine.WriteJsonResult(commandLine.Get("json-output", string.Empty), dialog.InstallResult);
            if (dialog.InstallSucceeded && dialog.LaunchAfterInstall)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(dialog.InstallRoot, "鸣叶月游戏助手.exe"),
                    WorkingDirectory = dialog.InstallRoot,
                    UseShellExecute = true
                });
            }
            return dialog.InstallSucceeded ? 0 : 1;
        }

        /// <summary>
        /// The dialog calls the callback with the user's purge choice, and PerformUninstall then
        /// runs on a thread-pool thread. The exit code reflects only the dialog's last attempt, so
        /// closing without uninstalling returns 0.
        /// </summary>
        private static int RunInteractiveUninstall(
            PlatformCommandLine commandLine,
            string installRoot)
        {
            EnsureWpfShellResources();
            UninstallDialog dialog = new UninstallDialog(
                installRoot,
                purgeUserData => System.Threading.Tasks.Task.Run(() =>
                {
                    PerformUninstall(commandLine, installRoot, purgeUserData);
                }));
            dialog.ShowDialog();
            return dialog.UninstallFailed ? 1 : 0;
        }

        /// <summary>
        /// Outside a WPF application, Application.Current is null, so one is created with
        /// OnExplicitShutdown; closing a dialog then does not shut the application down. The two
        /// HandyControl theme dictionaries are then merged in only if they are not already present.
        /// </summary>
        private static void EnsureWpfShellResources()
        {
            System.Windows.Application application = System.Windows.Application.Current;
            if (application == null)
            {
                wpfApplication = new System.Windows.Application
                {
                    ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
                };
                application = wpfApplication;
            }

            AddResourceDictionaryIfMissing(
                application,
                "pack://application:,,,/HandyControl;component/Themes/SkinDefault.xaml");
            AddResourceDictionaryIfMissing(
                application,
                "pack://application:,,,/HandyControl;component/Themes/Theme.xaml");
        }

        private static void AddResourceDictionaryIfMissing(
            System.Windows.Application application,
            string source)
        {
            // Matches on the Source URI string, ignoring case, and skips dictionaries that have no
            // Source, so repeated calls do not stack duplicate themes.
            foreach (System.Windows.ResourceDictionary dictionary in application.Resources.MergedDictionaries)
            {
                if (dictionary.Source != null &&
                    string.Equals(dictionary.Source.ToString(), source, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            application.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary
            {
                Source = new Uri(source)
            });
        }

        /// <summary>
        /// Shared by the silent and dialog uninstall paths. The service removes the install, shell
        /// integration is removed unless --no-shell-integration is given, and then the success JSON
        /// is written. Any exception goes back to the caller.
        /// </summary>
        private static void PerformUninstall(
            PlatformCommandLine commandLine,
            string installRoot,
            bool purgeUserData)
        {
            PlatformDiagnosticLog.WriteInfo(
                "installer.uninstall_started",
                "Platform uninstall started.",
                new Dictionary<string, object>
                {
                    { "purgeUserData", purgeUserData }
                });
            new PlatformInstallService(PlatformEmbeddedTrust.CreateKeyRing()).Uninstall(
                installRoot,
                purgeUserData);
            if (!commandLine.GetBool("no-shell-integration", false))
            {
                PlatformWindowsIntegration.Remove(installRoot);
            }

            PlatformCommandLine.WriteJsonResult(commandLine.Get("json-output", string.Empty), new
            {
                success = true,
                operation = "uninstall",
                installRoot,
                userDataPreserved = !purgeUserData
            });
            if (!purgeUserData)
            {
                PlatformDiagnosticLog.WriteInfo(
                    "installer.uninstall_succeeded",
                    "Platform uninstall completed and user data was preserved.");
            }
        }

        /// <summary>
        /// Copies the running directory into a fresh GUID-named folder under the temp path and
        /// makes sure the uninstaller file name exists there. It then starts that copy hidden,
        /// passing this process ID, the install root and the forwarded switches. Example arguments:
        /// --uninstall --uninstall-staged --wait-pid 4242 --install-root "C:\Apps\Root" --silent.
        /// </summary>
        private static void StageUninstall(
            PlatformCommandLine commandLine,
            string installRoot)
        {
            PlatformDiagnosticLog.WriteInfo(
                "installer.uninstall_staging_started",
                "The uninstaller is staging itself outside the install root.");
            string stagingDirectory = Path.Combine(
                Path.GetTempPath(),
                "SelviBexPlatformMaintenance",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);

            // Only top-level files are copied; subfolders are left out.
            foreach (string source in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                File.Copy(source, Path.Combine(stagingDirectory, Path.GetFileName(source)), true);
            }

            string stagedUninstaller = Path.Combine(stagingDirectory, "卸载鸣叶月游戏助手.exe");
            // If the running executable has a different name, it is copied under the uninstaller
            // name so the path started below exists.
            if (!File.Exists(stagedUninstaller))
            {
                File.Copy(GetCurrentExecutablePath(), stagedUninstaller, true);
            }

            StringBuilder arguments = new StringBuilder();
            arguments.Append("--uninstall --uninstall-staged --wait-pid ");
            arguments.Append(Process.GetCurrentProcess().Id);
            arguments.Append(" --install-root ");
            arguments.Append(Quote(installRoot));
            if (commandLine.GetBool("purge-user-data", false))
            {
                arguments.Append(" --purge-user-data");
            }
            if (commandLine.GetBool("silent", false))
            {
                arguments.Append(" --silent");
            }
            string jsonOutput = commandLine.Get("json-output", string.Empty);
            if (!string.IsNullOrWhiteSpace(jsonOutput))
            {
                arguments.Append(" --json-output ");
                // Made absolute because the staged process runs with the staging folder as its
                // working directory, where a relative path would resolve elsewhere.
                arguments.Append(Quote(Path.GetFullPath(jsonOutput)));
            }

            // Once this returns, the current process exits, which releases the --wait-pid wait in
            // the staged copy.
            Process.Start(new ProcessStartInfo
            {
                FileName = stagedUninstaller,
                Arguments = arguments.ToString(),
                WorkingDirectory = stagingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            PlatformDiagnosticLog.WriteInfo(
                "installer.uninstall_staged_process_started",
                "The staged uninstaller process was started.");
        }

        /// <summary>
        /// Any exception while resolving the preferred root falls back to the default root, so a
        /// bad --install-root value does not stop logging from starting.
        /// </summary>
        private static string ResolveInstallRootForDiagnostics(
            PlatformCommandLine commandLine)
        {
            try
            {
                return PlatformWindowsIntegration.ResolvePreferredInstallRoot(
                    PlatformCommandLine.ResolveInstallRoot(commandLine, AppContext.BaseDirectory));
            }
            catch
            {
                return PlatformInstallLayout.GetDefaultInstallRoot();
            }
        }

        private static string ResolveDiagnosticHint()
        {
            // With no support reference, a fixed notice that diagnostics are unavailable replaces
            // the reference and log directory.
            if (string.IsNullOrWhiteSpace(PlatformDiagnosticLog.SupportReference))
            {
                return "诊断日志当前不可用。";
            }

            return "诊断编号：" + PlatformDiagnosticLog.SupportReference + Environment.NewLine +
                   "日志目录：" + PlatformDiagnosticLog.DiagnosticDirectory;
        }

        /// <summary>
        /// Trailing separators are trimmed and one is added back, so a sibling folder that shares
        /// the prefix does not match. Example: root C:\App gives the prefix C:\App\, which matches
        /// C:\App\x.exe but not C:\AppData\x.exe. The comparison ignores case.
        /// </summary>
        private static bool IsRunningFromInstallRoot(string installRoot)
        {
            string normalizedRoot = installRoot.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string rootPrefix = normalizedRoot + Path.DirectorySeparatorChar;
            return GetCurrentExecutablePath().StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDirectInstalledUninstaller(string[] args, bool silent, string installRoot)
        {
            // The direct case needs a non-silent launch with no arguments at all, from inside the
            // install root, under the uninstaller file name.
            if (silent || (args != null && args.Length > 0) || !IsRunningFromInstallRoot(installRoot))
            {
                return false;
            }

            return string.Equals(Path.GetFileName(GetCurrentExecutablePath()), "卸载鸣叶月游戏助手.exe", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetCurrentExecutablePath()
        {
            return Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// If the process has already exited, GetProcessById throws ArgumentException, which is
        /// treated as the wait being over.
        /// </summary>
        private static void WaitForProcess(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    process.WaitForExit();
                }
            }
            catch (ArgumentException)
            {
            }
        }

        private static void ShowSuccess(bool silent, string message)
        {
            if (!silent)
            {
                MessageBox.Show(message, "鸣叶月游戏助手安装器", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any embedded quote. Example:
        /// C:\My Apps becomes "C:\My Apps".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
