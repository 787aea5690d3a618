/*
 * Appends host connection and initialization failures to a per-product error log that users can
 * send to support: user-data/<productId>/logs/user-errors-<date>.log under ZALLEBEX_INSTALL_ROOT,
 * or under %LOCALAPPDATA%\ZalleBex when that is unset. Each entry holds the time, the stage, the
 * message shown to the user, the redacted raw detail, the host request and the connection flags.
 * Writing never throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using ZalleBex.Contracts.Host;
using ZalleBex.PlatformCore;

namespace ZalleBex.Shell.Desktop.AppRuntime;

internal static class DesktopUserErrorLogWriter
{
    private static readonly object SyncRoot = new();

    public static void Write(
        ProductRuntimeContext runtimeContext,
        string stage,
        string message,
        string? rawMessage,
        HostConnectionStateDto? connectionState,
        string? hostRequest)
    {
        try
        {
            string logDirectory = ResolveLogDirectory(runtimeContext?.Options?.ProductId);
            if (string.IsNullOrWhiteSpace(logDirectory))
            {
                return;
            }

            var entry = new StringBuilder();
            entry.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Append(" [").Append(string.IsNullOrWhiteSpace(stage) ? "operation" : stage.Trim()).Append("] ")
                .AppendLine(message ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(rawMessage))
            {
                entry.Append("  detail: ").AppendLine(PlatformDiagnosticRedactor.Redact(rawMessage.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(hostRequest))
            {
                entry.Append("  request: ").AppendLine(hostRequest.Trim());
            }

            if (connectionState is not null)
            {
                entry.Append("  connection: status=").Append(connectionState.Status ?? string.Empty)
                    .Append(" attached=").Append(connectionState.IsAttached)
                    .Append(" detected=").Append(connectionState.TargetProcessDetected)
                    .AppendLine();
            }

            lock (SyncRoot)
            {
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(
                    Path.Combine(logDirectory, "user-errors-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                    entry.ToString(),
                    new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    private static string ResolveLogDirectory(string? productId)
    {
        string installRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localApplicationData))
            {
                return string.Empty;
            }

            installRoot = Path.Combine(localApplicationData, "ZalleBex");
        }

        string safeProductId = string.IsNullOrWhiteSpace(productId) ? "unknown-product" : productId.Trim();
        foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
        {
            safeProductId = safeProductId.Replace(invalidCharacter, '_');
        }

        return Path.Combine(installRoot, "user-data", safeProductId, "logs");
    }
}
