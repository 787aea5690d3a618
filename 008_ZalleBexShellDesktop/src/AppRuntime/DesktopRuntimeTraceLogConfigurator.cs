/*
 * Points tracing at dated log files under a per-product logs folder by setting process environment
 * variables, which DesktopTraceWriter reads on every write. Configure leaves a trace path set from
 * outside untouched, but can run again and replace a path it set itself. Before choosing the new
 * names it deletes runtime-* files older than 14 days. Any failure is swallowed and leaves tracing
 * as it was.
 */
using System;
using System.Globalization;
using System.IO;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal static class DesktopRuntimeTraceLogConfigurator
    {
        private const string TraceFileEnvironmentVariable = "ZALLEBEX_TRACE_FILE";
        private const string HostTraceFileEnvironmentVariable = "ZALLEBEX_HOST_TRACE_FILE";
        private const int RetainedLogDays = 14;

        /// <summary>
        /// Set only after both variables are written, which lets a pre-existing
        /// ZALLEBEX_TRACE_FILE be told apart from one this class chose.
        /// </summary>
        private static bool configuredAutomatically;

        public static void Configure(ProductDefinition product)
        {
            if (!configuredAutomatically &&
                !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(TraceFileEnvironmentVariable)))
            {
                return;
            }

            try
            {
                string logDirectory = ResolveLogDirectory(product?.Manifest?.ProductId);
                if (string.IsNullOrWhiteSpace(logDirectory))
                {
                    return;
                }

                Directory.CreateDirectory(logDirectory);
                // Cleanup runs before the new names are set. Its age test uses local time, as the
                // date stamp below does.
                CleanupOldLogs(logDirectory, DateTime.Now);
                // Uses the local date, giving names such as runtime-shell-<yyyyMMdd>.log and
                // runtime-host-<yyyyMMdd>.log, so a later call on another day switches to new
                // files.
                string dateStamp = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // These are process-scoped variables, so child processes started after this point
                // inherit them.
                Environment.SetEnvironmentVariable(
                    TraceFileEnvironmentVariable,
                    Path.Combine(logDirectory, "runtime-shell-" + dateStamp + ".log"));
                Environment.SetEnvironmentVariable(
                    HostTraceFileEnvironmentVariable,
                    Path.Combine(logDirectory, "runtime-host-" + dateStamp + ".log"));
                configuredAutomatically = true;
            }
            catch
            {
            }
        }

        private static string ResolveLogDirectory(string productId)
        {
            string installRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
            if (string.IsNullOrWhiteSpace(installRoot))
            {
                string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localApplicationData))
                {
                    return string.Empty;
                }

                installRoot = Path.Combine(localApplicationData, "ZalleBex");
            }

            return Path.Combine(
                installRoot,
                "user-data",
                SanitizePathSegment(productId),
                "logs");
        }

        /// <summary>
        /// Trims the value, then replaces each invalid file-name character with an underscore; null
        /// or blank gives "unknown-product".
        /// </summary>
        private static string SanitizePathSegment(string value)
        {
            string safeValue = string.IsNullOrWhiteSpace(value) ? "unknown-product" : value.Trim();
            foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
            {
                safeValue = safeValue.Replace(invalidCharacter, '_');
            }

            return string.IsNullOrWhiteSpace(safeValue) ? "unknown-product" : safeValue;
        }

        private static void CleanupOldLogs(string logDirectory, DateTime now)
        {
            // The runtime-* pattern also matches rotated files such as a .log.1 file. Each file is
            // judged by its last write time, and one that cannot be checked or deleted is skipped.
            foreach (string filePath in Directory.GetFiles(logDirectory, "runtime-*"))
            {
                try
                {
                    if ((now - File.GetLastWriteTime(filePath)).TotalDays > RetainedLogDays)
                    {
                        File.Delete(filePath);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
