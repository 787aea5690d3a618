/*
 * The host-side twin of the Shell's trace writer: appends timestamped lines to the file named by
 * ZALLEBEX_HOST_TRACE_FILE (set by the Shell for the host, runtime-host-yyyyMMdd.log), does nothing
 * when it is unset, and never throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalleBex.Native.RuntimeCore
{
    public static class ZalleBexTraceWriter
    {
        private static readonly object SyncRoot = new object();

        public static void Write(string scope, string message)
        {
            string tracePath = Environment.GetEnvironmentVariable("ZALLEBEX_HOST_TRACE_FILE");
            if (string.IsNullOrWhiteSpace(tracePath))
            {
                return;
            }

            try
            {
                string line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} [{1}] {2}{3}",
                    DateTime.UtcNow,
                    scope ?? string.Empty,
                    message ?? string.Empty,
                    Environment.NewLine);
                lock (SyncRoot)
                {
                    File.AppendAllText(tracePath, line, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }
    }
}
