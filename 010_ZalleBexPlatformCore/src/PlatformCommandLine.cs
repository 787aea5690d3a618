/*
 * Parses the "--name value" and "--flag" arguments of the installer and the updater. A name
 * followed by another "--" argument, or by nothing, is a flag and reads as "true". Names ignore
 * case, and a later repeat of a name wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZalleBex.PlatformCore;

public sealed class PlatformCommandLine
{
    private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static PlatformCommandLine Parse(string[] args)
    {
        var commandLine = new PlatformCommandLine();
        args ??= Array.Empty<string>();
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index] ?? string.Empty;
            if (!argument.StartsWith("--", StringComparison.Ordinal) || argument.Length == 2)
            {
                continue;
            }

            var name = argument.Substring(2);
            var separator = name.IndexOf('=');
            if (separator > 0)
            {
                commandLine.values[name.Substring(0, separator)] = name.Substring(separator + 1);
            }
            else if (index + 1 < args.Length && !(args[index + 1] ?? string.Empty).StartsWith("--", StringComparison.Ordinal))
            {
                commandLine.values[name] = args[++index] ?? string.Empty;
            }
            else
            {
                commandLine.values[name] = "true";
            }
        }

        return commandLine;
    }

    public bool Has(string name) => values.ContainsKey(name);

    /// <summary>
    /// A present but blank value also falls back to the default.
    /// </summary>
    public string Get(string name, string defaultValue)
    {
        return values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value : defaultValue;
    }

    /// <summary>
    /// Accepts true/false in any case and 1/0; any other value gives the default.
    /// </summary>
    public bool GetBool(string name, bool defaultValue)
    {
        var value = Get(name, string.Empty).Trim();
        if (value == "1") return true;
        if (value == "0") return false;
        return bool.TryParse(value, out var parsed) ? parsed : defaultValue;
    }

    public int GetInt(string name, int defaultValue)
    {
        return int.TryParse(Get(name, string.Empty).Trim(), out var parsed) ? parsed : defaultValue;
    }

    /// <summary>
    /// --install-root wins. Otherwise the folder of the running program is used when it is a
    /// managed install root, and the default install root when it is not.
    /// </summary>
    public static string ResolveInstallRoot(PlatformCommandLine commandLine, string baseDirectory)
    {
        var explicitRoot = commandLine?.Get("install-root", string.Empty) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(explicitRoot))
        {
            // A relative root on the command line is taken from the working directory.
            return PlatformInstallLayout.NormalizeInstallRoot(Path.GetFullPath(Environment.ExpandEnvironmentVariables(explicitRoot.Trim())));
        }

        if (!string.IsNullOrWhiteSpace(baseDirectory) && PlatformInstallLayout.IsManagedInstallRoot(baseDirectory))
        {
            return PlatformInstallLayout.NormalizeInstallRoot(baseDirectory);
        }

        return PlatformInstallLayout.GetDefaultInstallRoot();
    }

    /// <summary>
    /// Writes value as JSON with PlatformJson.Options. An empty path writes nothing.
    /// </summary>
    public static void WriteJsonResult(string path, object value)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllBytes(fullPath, JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(object), PlatformJson.Options));
    }
}
