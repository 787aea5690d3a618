/*
 * Updates an installed platform in two runs of the same executable. A run started from inside the
 * install root copies its own folder to a new temp folder, relaunches that copy with
 * --update-staged and the current options as absolute paths, and exits. The copy, or any run from
 * outside the root, waits for the given processes to exit, installs from a prepared manifest or a
 * bundle, refreshes shell registration, records the outcome in a JSON state file, removes the
 * prepared folder and restarts the launcher. On failure it records the stage and a mapped message,
 * writes a failure JSON result, and may start the launcher again for recovery.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ZalleBex.PlatformCore;

namespace ZalleBex.PlatformUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Returns 0 after staging or after a successful install, and 1 after any caught failure.
        /// When --json-output is given, a JSON result is written on both the success and failure
        /// paths of the apply run.
        /// </summary>
        private static int Main(string[] args)
        {
            var commandLine = PlatformCommandLine.Parse(args);
            var installRoot = PlatformCommandLine.ResolveInstallRoot(commandLine, AppContext.BaseDirectory);
            // Logging is set up before the try so that the catch and finally blocks can write to
            // it.
            PlatformDiagnosticLog.Initialize(installRoot, "updater");
            PlatformDiagnosticLog.WriteInfo("updater.start", "Platform updater started.", new System.Collections.Generic.Dictionary<string, object>
            {
                ["staged"] = commandLine.GetBool("update-staged", false),
                ["preparedManifest"] = commandLine.Has("prepared-manifest"),
                ["bundleMode"] = commandLine.Has("bundle") || commandLine.Has("bundle-executable")
            });
            // Only staging can fail before the stage below is set to apply.
            var failureStage = "stage";
            try
            {
                // Staging happens only when this is not already the staged copy and the executable
                // lives under the install root; a run from anywhere else goes straight to
                // applying. The --update-staged flag keeps the staged copy from staging itself a
                // second time.
                if (!commandLine.GetBool("update-staged", false) && IsRunningFromInstallRoot(installRoot))
                {
                    StageUpdate(commandLine, installRoot);
                    return 0;
                }

                // From here on, any failure is reported as the apply stage.
                failureStage = "apply";
                var waitPid = commandLine.GetInt("wait-pid", 0);
                PlatformDiagnosticLog.WriteInfo("updater.waiting_for_processes", "The updater is waiting for platform processes to exit.", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["primaryProcessId"] = waitPid,
                    ["secondaryProcessId"] = commandLine.GetInt("wait-secondary-pid", 0)
                });
                // Both ids are waited on before installing, so the install does not start while
                // those processes still run; a missing or zero id is skipped.
                WaitForProcess(waitPid);
                WaitForProcess(commandLine.GetInt("wait-secondary-pid", 0));

                var installService = new PlatformInstallService(PlatformEmbeddedTrust.CreateKeyRing());
                var preparedManifestPath = commandLine.Get("prepared-manifest", string.Empty);
                PlatformInstallResult result;
                // A prepared manifest takes priority; --bundle and then --bundle-executable are
                // used only when it is absent or blank.
                if (!string.IsNullOrWhiteSpace(preparedManifestPath))
                {
                    result = installService.InstallPreparedUpdate(new PlatformPreparedUpdateOptions
                    {
                        InstallRoot = installRoot,
                        ManifestPath = Path.GetFullPath(preparedManifestPath),
                        ArtifactsRoot = Path.GetFullPath(commandLine.Get("artifacts-root", string.Empty)),
                        AllowExpiredManifest = commandLine.GetBool("allow-expired-manifest", false)
                    }, "online-update");
                }
                else
                {
                    var bundlePath = commandLine.Get("bundle", string.Empty);
                    if (string.IsNullOrWhiteSpace(bundlePath))
                    {
                        bundlePath = commandLine.Get("bundle-executable", string.Empty);
                    }

                    if (string.IsNullOrWhiteSpace(bundlePath))
                    {
                        throw new ArgumentException("Updater 需要 --prepared-manifest、--bundle 或 --bundle-executable。", "bundle");
                    }

                    // Shell integration is turned off in the install itself and done separately
                    // below, so --no-shell-integration governs it in both install modes.
                    result = installService.InstallOrUpdate(new PlatformInstallOptions
                    {
                        InstallRoot = installRoot,
                        BundlePath = Path.GetFullPath(bundlePath),
                        AllowExpiredManifest = commandLine.GetBool("allow-expired-manifest", false),
                        CreateShellIntegration = false
                    }, "update");
                }

                if (!commandLine.GetBool("no-shell-integration", false))
                {
                    PlatformWindowsIntegration.RefreshRegistration(installRoot, result.PlatformVersion);
                }

                // The result is written before the failure state is cleared, the prepared folder
                // removed and the launcher restarted.
                PlatformCommandLine.WriteJsonResult(commandLine.Get("json-output", string.Empty), result);
                PlatformDiagnosticLog.WriteInfo("updater.install_succeeded", "The platform update was installed.", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["platformVersion"] = result.PlatformVersion,
                    ["releaseSequence"] = result.ReleaseSequence,
                    ["installedComponentCount"] = result.InstalledComponents?.Count ?? 0,
                    ["reusedComponentCount"] = result.ReusedComponents?.Count ?? 0
                });
                // Clears any failure left by an earlier attempt, now that the install has
                // succeeded.
                PersistUpdateState(installRoot, clearFailure: true, failure: null);
                // Removes the prepared folder only when it lies under the layout's incoming root;
                // see TryDeletePreparedRoot.
                TryDeletePreparedRoot(commandLine.Get("prepared-root", string.Empty), installRoot);
                if (!commandLine.GetBool("no-launch", false))
                {
                    StartLauncher(installRoot);
                    PlatformDiagnosticLog.WriteInfo("updater.launcher_restarted", "The platform launcher was restarted after update.");
                }

                return 0;
            }
            catch (Exception exception)
            {
                PlatformDiagnosticLog.WriteException("updater.update_failed", exception, "The platform update failed.", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["staged"] = commandLine.GetBool("update-staged", false),
                    ["preparedManifest"] = commandLine.Has("prepared-manifest")
                });
                // The stored message is the mapped one from ResolveUpdateFailureMessage; the raw
                // exception message goes only to the JSON result and stderr.
                PersistUpdateState(installRoot, clearFailure: false, failure: new PlatformUpdateFailureState
                {
                    LastFailureAtUtc = DateTime.UtcNow,
                    LastFailureStage = failureStage,
                    LastFailureCode = exception.GetType().Name,
                    LastFailureMessage = ResolveUpdateFailureMessage(exception),
                    LastFailureUpdateRequired = true,
                    LastFailureSupportReference = PlatformDiagnosticLog.SupportReference
                });
                PlatformCommandLine.WriteJsonResult(commandLine.Get("json-output", string.Empty), new
                {
                    success = false,
                    message = exception.Message
                });
                Console.Error.WriteLine(exception.Message);
                // A recovery launch is tried only for staged or prepared-manifest runs, and only
                // without --no-launch. It first waits again for the primary process, so the
                // launcher does not start while that process is still running.
                if (!commandLine.GetBool("no-launch", false) &&
                    (commandLine.GetBool("update-staged", false) || commandLine.Has("prepared-manifest")))
                {
                    WaitForProcess(commandLine.GetInt("wait-pid", 0));
                    TryStartLauncher(installRoot);
                }

                return 1;
            }
            finally
            {
                // Runs on every exit from the try, including the early return after staging.
                PlatformDiagnosticLog.MarkCleanShutdown();
            }
        }

        /// <summary>
        /// Holds the contents of platform-update-state.json. LastCheckedAtUtc is never set in this
        /// file, but it survives because PersistUpdateState reads the existing file and rewrites it
        /// whole.
        /// </summary>
        private sealed class PlatformUpdateFailureState
        {
            public DateTime? LastCheckedAtUtc { get; set; }

            public DateTime? LastFailureAtUtc { get; set; }

            public string LastFailureStage { get; set; } = string.Empty;

            public string LastFailureCode { get; set; } = string.Empty;

            public string LastFailureMessage { get; set; } = string.Empty;

            public bool LastFailureUpdateRequired { get; set; }

            public string LastFailureLatestVersion { get; set; } = string.Empty;

            public string LastFailureSupportReference { get; set; } = string.Empty;
        }

        /// <summary>
        /// Does a read-modify-write of the state file under user-data/platform. clearFailure takes
        /// precedence over failure; with clearFailure false and failure null, the file is rewritten
        /// unchanged. Any exception is swallowed, so writing the state never changes the updater's
        /// exit code.
        /// </summary>
        private static void PersistUpdateState(
            string installRoot,
            bool clearFailure,
            PlatformUpdateFailureState? failure)
        {
            try
            {
                var statePath = Path.Combine(installRoot, "user-data", "platform", "platform-update-state.json");
                Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
                // A missing file, or one that deserializes to null, starts from an empty state.
                // JSON that cannot be read throws, is swallowed below, and leaves the old file in
                // place.
                var state = File.Exists(statePath)
                    ? System.Text.Json.JsonSerializer.Deserialize<PlatformUpdateFailureState>(
                          File.ReadAllBytes(statePath),
                          PlatformJson.Options) ?? new PlatformUpdateFailureState()
                    : new PlatformUpdateFailureState();

                if (clearFailure)
                {
                    state.LastFailureAtUtc = null;
                    state.LastFailureStage = string.Empty;
                    state.LastFailureCode = string.Empty;
                    state.LastFailureMessage = string.Empty;
                    state.LastFailureLatestVersion = string.Empty;
                    state.LastFailureUpdateRequired = false;
                    state.LastFailureSupportReference = string.Empty;
                }
                else if (failure is not null)
                {
                    // Every failure field is copied, so a failure without a latest version resets
                    // LastFailureLatestVersion to empty.
                    state.LastFailureAtUtc = failure.LastFailureAtUtc;
                    state.LastFailureStage = failure.LastFailureStage;
                    state.LastFailureCode = failure.LastFailureCode;
                    state.LastFailureMessage = failure.LastFailureMessage;
                    state.LastFailureLatestVersion = failure.LastFailureLatestVersion;
                    state.LastFailureUpdateRequired = failure.LastFailureUpdateRequired;
                    state.LastFailureSupportReference = failure.LastFailureSupportReference;
                }

                var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state, PlatformJson.Options);
                // A random eight-hex-digit suffix keeps separate writers from sharing one temp
                // file.
                var temporaryPath = statePath + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                File.WriteAllBytes(temporaryPath, bytes);
                // The full content is written to the temp file first and then swapped in with
                // File.Replace, or moved into place when no file exists yet. Readers therefore see
                // the old file or the new one, never a partial write.
                if (File.Exists(statePath))
                {
                    File.Replace(temporaryPath, statePath, null);
                }
                else
                {
                    File.Move(temporaryPath, statePath);
                }
            }
            catch
            {
                // 状态写入不影响启动器更新诊断主流程。
            }
        }

        /// <summary>
        /// UnauthorizedAccessException is not an IOException, so the two checks do not overlap.
        /// Every other exception type gets the generic message.
        /// </summary>
        private static string ResolveUpdateFailureMessage(Exception exception)
        {
            if (exception is UnauthorizedAccessException)
            {
                return "平台更新没有写入权限，请重新启动平台后再试。";
            }

            if (exception is IOException)
            {
                return "平台更新文件写入失败，请检查磁盘空间后重试。";
            }

            return "平台更新安装失败，请重新检查更新。";
        }

        /// <summary>
        /// Copies the updater's files to a fresh temp folder and starts that copy, so the running
        /// process is not inside the folder being replaced. It does not wait for the copy; Main
        /// returns 0 right after.
        /// </summary>
        private static void StageUpdate(PlatformCommandLine commandLine, string installRoot)
        {
            PlatformDiagnosticLog.WriteInfo("updater.staging_started", "The updater is staging itself outside the install root.");
            var stagingRoot = Path.Combine(
                Path.GetTempPath(),
                "SelviBexPlatformUpdate",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingRoot);
            // Only top-level files are copied; subfolders of the base directory are not.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                File.Copy(file, Path.Combine(stagingRoot, Path.GetFileName(file)), true);
            }

            var stagedUpdater = Path.Combine(stagingRoot, "PlatformUpdater.exe");
            var arguments = new StringBuilder();
            // The staged copy waits first for this process, which exits right after starting it.
            // It then waits for the original --wait-pid, which is passed on as the secondary id.
            arguments.Append("--update-staged --wait-pid ");
            arguments.Append(Process.GetCurrentProcess().Id);
            var secondaryWaitPid = commandLine.GetInt("wait-pid", 0);
            if (secondaryWaitPid > 0)
            {
                arguments.Append(" --wait-secondary-pid ");
                arguments.Append(secondaryWaitPid);
            }

            arguments.Append(" --install-root ");
            arguments.Append(Quote(installRoot));
            var preparedManifest = commandLine.Get("prepared-manifest", string.Empty);
            if (!string.IsNullOrWhiteSpace(preparedManifest))
            {
                arguments.Append(" --prepared-manifest ");
                // Paths are made absolute here because the staged process runs with the temp
                // folder as its working directory, where relative paths would resolve elsewhere.
                arguments.Append(Quote(Path.GetFullPath(preparedManifest)));
                arguments.Append(" --artifacts-root ");
                arguments.Append(Quote(Path.GetFullPath(commandLine.Get("artifacts-root", string.Empty))));
                AppendPathArgument(arguments, "prepared-root", commandLine.Get("prepared-root", string.Empty));
            }
            else
            {
                var bundlePath = commandLine.Get("bundle", commandLine.Get("bundle-executable", string.Empty));
                if (string.IsNullOrWhiteSpace(bundlePath))
                {
                    throw new ArgumentException("Updater 需要 --prepared-manifest、--bundle 或 --bundle-executable。", "bundle");
                }

                // The bundle option is forwarded under the name it was given with.
                arguments.Append(commandLine.Has("bundle-executable") ? " --bundle-executable " : " --bundle ");
                arguments.Append(Quote(Path.GetFullPath(bundlePath)));
            }
            // Switches are forwarded only when set, since the staged copy treats an absent switch
            // as false.
            if (commandLine.GetBool("no-launch", false)) arguments.Append(" --no-launch");
            if (commandLine.GetBool("allow-expired-manifest", false)) arguments.Append(" --allow-expired-manifest");
            if (commandLine.GetBool("no-shell-integration", false)) arguments.Append(" --no-shell-integration");
            var jsonOutput = commandLine.Get("json-output", string.Empty);
            if (!string.IsNullOrWhiteSpace(jsonOutput))
            {
                arguments.Append(" --json-output ");
                arguments.Append(Quote(Path.GetFullPath(jsonOutput)));
            }

            // CreateNoWindow takes effect only because UseShellExecute is false.
            Process.Start(new ProcessStartInfo
            {
                FileName = stagedUpdater,
                Arguments = arguments.ToString(),
                WorkingDirectory = stagingRoot,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            PlatformDiagnosticLog.WriteInfo("updater.staged_process_started", "The staged updater process was started.");
        }

        /// <summary>
        /// Appends a name and a quoted full path only when the value is not blank; here it is used
        /// for the optional prepared root.
        /// </summary>
        private static void AppendPathArgument(StringBuilder arguments, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            arguments.Append(" --");
            arguments.Append(name);
            arguments.Append(' ');
            arguments.Append(Quote(Path.GetFullPath(value)));
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, and this is treated
        /// as already exited. Ids of zero or below mean there is nothing to wait for.
        /// </summary>
        private static void WaitForProcess(int processId)
        {
            if (processId <= 0) return;
            try
            {
                using var process = Process.GetProcessById(processId);
                process.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Deletes the folder only if its full path lies strictly below the layout's incoming root;
        /// the root itself fails the test because the prefix ends with a separator. Example: with
        /// an incoming root of C:\App\incoming, the path C:\App\incoming\abc\ trims to
        /// C:\App\incoming\abc, matches the prefix C:\App\incoming\ and is deleted, while
        /// C:\App\incoming2\x does not match. Only IO and access errors are ignored.
        /// </summary>
        private static void TryDeletePreparedRoot(string path, string installRoot)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var fullPath = Path.GetFullPath(path).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                var incomingRoot = Path.GetFullPath(new PlatformInstallLayout(installRoot).IncomingRoot).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                var requiredPrefix = incomingRoot + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase)) return;
                if (Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath, recursive: true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Starts the launcher executable from the install root through the shell, with that folder
        /// as the working directory. Exceptions propagate to the caller.
        /// </summary>
        private static void StartLauncher(string installRoot)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(installRoot, "鸣叶月游戏助手.exe"),
                WorkingDirectory = installRoot,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Used only on the failure path, where a start error is logged instead of thrown.
        /// </summary>
        private static void TryStartLauncher(string installRoot)
        {
            try
            {
                StartLauncher(installRoot);
                PlatformDiagnosticLog.WriteInfo("updater.recovery_launcher_started", "The launcher was started after an update failure.");
            }
            catch (Exception exception)
            {
                // Recovery launch must not hide the original update failure.
                PlatformDiagnosticLog.WriteException("updater.recovery_launcher_failed", exception, "The launcher could not be started after an update failure.");
            }
        }

        /// <summary>
        /// Compares the full path of this process's executable with the install root plus a
        /// trailing separator, ignoring case; the separator stops C:\App from matching
        /// C:\App2\PlatformUpdater.exe. The install root is trimmed here but not made absolute.
        /// </summary>
        private static bool IsRunningFromInstallRoot(string installRoot)
        {
            var fullInstallRoot = installRoot.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            var requiredPrefix = fullInstallRoot + Path.DirectorySeparatorChar;
            return Path.GetFullPath(Process.GetCurrentProcess().MainModule!.FileName!)
                .StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps a value in double quotes for Windows command-line parsing. Backslashes stay as
        /// they are unless they come before a quote; there they are doubled and one more is added
        /// to escape the quote. Trailing backslashes are doubled so they do not escape the closing
        /// quote. Example: C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b".
        /// </summary>
        private static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var character in value)
            {
                if (character == '\\')
                {
                    // Backslashes are held back until the next character shows whether they must
                    // be doubled.
                    backslashes++;
                    continue;
                }

                builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(character);
            }

            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
