/*
 * The platform's diagnostic log: one JSON object per line in
 * user-data/diagnostics/<component>-yyyyMMdd.log under the install root, each carrying the support
 * reference of this run. Initialize leaves a <component>.running marker that MarkCleanShutdown
 * removes and MarkUncleanShutdown writes again, so the next run can report a run that did not end
 * cleanly. Every write is a silent no-op before Initialize and never throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalleBex.PlatformCore;

public static class PlatformDiagnosticLog
{
    private static readonly object SyncRoot = new object();
    private static string component = string.Empty;

    public static bool IsEnabled { get; private set; }

    public static string SupportReference { get; private set; } = string.Empty;

    public static string DiagnosticDirectory { get; private set; } = string.Empty;

    private static string MarkerPath => Path.Combine(DiagnosticDirectory, component + ".running");

    /// <summary>
    /// May be called again with another root; the support reference of the process is kept.
    /// </summary>
    public static void Initialize(string installRoot, string componentName)
    {
        lock (SyncRoot)
        {
            try
            {
                var directory = Path.Combine(PlatformInstallLayout.NormalizeInstallRoot(installRoot), PlatformInstallLayout.UserDataDirectoryName, "diagnostics");
                Directory.CreateDirectory(directory);
                DiagnosticDirectory = directory;
                component = string.IsNullOrWhiteSpace(componentName) ? "platform" : componentName.Trim();
                if (string.IsNullOrEmpty(SupportReference))
                {
                    SupportReference = "ZB-" + DateTime.UtcNow.ToString("yyyyMMdd") + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                }

                IsEnabled = true;
            }
            catch
            {
                IsEnabled = false;
                return;
            }
        }

        var previousReference = ReadMarker();
        if (previousReference != null)
        {
            WriteWarning("session.previous_unclean_shutdown", "The previous run did not shut down cleanly.", new Dictionary<string, object?>
            {
                ["previousSupportReference"] = previousReference
            });
        }

        WriteMarker();
    }

    public static void WriteInfo(string eventName, string message, IDictionary<string, object?>? data = null)
        => Write("info", eventName, message, null, data);

    public static void WriteWarning(string eventName, string message, IDictionary<string, object?>? data = null)
        => Write("warning", eventName, message, null, data);

    public static void WriteError(string eventName, string message, IDictionary<string, object?>? data = null)
        => Write("error", eventName, message, null, data);

    public static void WriteException(string eventName, Exception? exception, string message, IDictionary<string, object?>? data = null)
        => Write("error", eventName, message, exception, data);

    public static void MarkCleanShutdown()
    {
        WriteInfo("session.clean_shutdown", "The run shut down cleanly.");
        lock (SyncRoot)
        {
            try
            {
                if (IsEnabled) File.Delete(MarkerPath);
            }
            catch
            {
            }
        }
    }

    public static void MarkUncleanShutdown()
    {
        WriteWarning("session.unclean_shutdown", "The run is ending after an unhandled failure.");
        WriteMarker();
    }

    private static void Write(string level, string eventName, string message, Exception? exception, IDictionary<string, object?>? data)
    {
        lock (SyncRoot)
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                var entry = new Dictionary<string, object?>
                {
                    ["timestampUtc"] = DateTime.UtcNow,
                    ["level"] = level,
                    ["component"] = component,
                    ["event"] = eventName ?? string.Empty,
                    ["message"] = PlatformDiagnosticRedactor.Redact(message ?? string.Empty),
                    ["supportReference"] = SupportReference,
                    ["processId"] = Environment.ProcessId
                };
                if (exception != null)
                {
                    entry["exceptionType"] = exception.GetType().FullName;
                    entry["exception"] = PlatformDiagnosticRedactor.Redact(exception.ToString());
                }

                if (data != null && data.Count > 0)
                {
                    var redacted = new Dictionary<string, object?>();
                    foreach (var pair in data)
                    {
                        redacted[pair.Key] = pair.Value is string text ? PlatformDiagnosticRedactor.Redact(text) : pair.Value;
                    }

                    entry["data"] = redacted;
                }

                var line = JsonSerializer.Serialize(entry, new JsonSerializerOptions { Encoder = PlatformJson.Options.Encoder }) + "\n";
                // The directory is created only by Initialize, so a purged install root stays gone.
                using var stream = new FileStream(
                    Path.Combine(DiagnosticDirectory, component + "-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log"),
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch
            {
            }
        }
    }

    private static string? ReadMarker()
    {
        lock (SyncRoot)
        {
            try
            {
                return IsEnabled && File.Exists(MarkerPath) ? File.ReadAllText(MarkerPath).Trim() : null;
            }
            catch
            {
                return null;
            }
        }
    }

    private static void WriteMarker()
    {
        lock (SyncRoot)
        {
            try
            {
                if (IsEnabled) File.WriteAllText(MarkerPath, SupportReference + " " + Process.GetCurrentProcess().Id);
            }
            catch
            {
            }
        }
    }
}
