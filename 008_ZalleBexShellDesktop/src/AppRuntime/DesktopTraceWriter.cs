/*
 * Appends timestamped lines to the file named by ZALLEBEX_TRACE_FILE, reading that
 * variable on every call so it follows whatever DesktopRuntimeTraceLogConfigurator last set. When
 * no path is set, every call does nothing. One lock serializes writes and rotation within this
 * process, and every error is swallowed, so tracing never throws into callers.
 */
using System;
using System.IO;
using System.Text;

namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal static class DesktopTraceWriter
    {
        private const string TraceFileEnvironmentVariable = "ZALLEBEX_TRACE_FILE";
        /// <summary>
        /// 8 MiB, compared against the current file length plus the byte length of the next line.
        /// </summary>
        private const long MaxTraceFileBytes = 8 * 1024 * 1024;
        private const int RetainedTraceFiles = 3;

        private static readonly object SyncRoot = new object();

        public static void Write(string scope, string message)
        {
            string tracePath = Environment.GetEnvironmentVariable(TraceFileEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(tracePath))
            {
                return;
            }

            try
            {
                string directory = Path.GetDirectoryName(tracePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Each line holds a round-trip UTC time stamp, the scope in brackets, then the
                // message, and ends with the platform newline.
                string line = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:O} [{1}] {2}{3}",
                    DateTime.UtcNow,
                    scope ?? string.Empty,
                    message ?? string.Empty,
                    Environment.NewLine);

                lock (SyncRoot)
                {
                    // Uses the same UTF-8 byte length that the append writes, which adds no BOM.
                    RotateIfNeeded(tracePath, Encoding.UTF8.GetByteCount(line));
                    File.AppendAllText(tracePath, line, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// With RetainedTraceFiles at 3, .3 is deleted, .2 becomes .3, .1 becomes .2 and the live
        /// file becomes .1. That keeps at most three older files beside the fresh one, and missing
        /// numbers are simply skipped.
        /// </summary>
        private static void RotateIfNeeded(string tracePath, int nextLineBytes)
        {
            if (!File.Exists(tracePath) ||
                new FileInfo(tracePath).Length + nextLineBytes <= MaxTraceFileBytes)
            {
                return;
            }

            string oldestPath = tracePath + "." + RetainedTraceFiles.ToString();
            if (File.Exists(oldestPath))
            {
                File.Delete(oldestPath);
            }

            for (int index = RetainedTraceFiles - 1; index >= 1; index--)
            {
                string source = tracePath + "." + index.ToString();
                if (File.Exists(source))
                {
                    File.Move(source, tracePath + "." + (index + 1).ToString());
                }
            }

            File.Move(tracePath, tracePath + ".1");
        }
    }
}
