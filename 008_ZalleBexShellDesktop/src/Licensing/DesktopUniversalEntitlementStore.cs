/*
 * Stores one entitlement token, encrypted with DPAPI for the current Windows user, inside a small
 * JSON wrapper file, and reads it back from the main path first and then from older paths. A read
 * parses the wrapper and rejects it if an invalidation marker file is at least as new as the
 * wrapper's save time. It also rejects the wrapper if the schema, device id or binding hash
 * differs from the DesktopMachineBinding; otherwise it decrypts with entropy from that binding.
 * Saving writes a fresh wrapper and removes the main path's marker. Clear writes markers before
 * deleting files, and read failures return empty instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalleBex.Shell.Desktop.Licensing;

internal sealed class DesktopUniversalEntitlementStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string cachePath;
    private readonly DesktopMachineBinding globalBinding;
    /// <summary>
    /// Blank entries and case-insensitive duplicates are dropped here; EnumerateCachePaths also
    /// skips any entry equal to the main path.
    /// </summary>
    private readonly IReadOnlyList<string> legacyCachePaths;

    public DesktopUniversalEntitlementStore(string cachePath, DesktopMachineBinding globalBinding)
        : this(cachePath, globalBinding, Array.Empty<string>())
    {
    }

    public DesktopUniversalEntitlementStore(string cachePath, DesktopMachineBinding globalBinding, params string[] legacyCachePaths)
    {
        // A null path becomes empty, which makes SaveToken do nothing and leaves only the legacy
        // paths for reading and clearing.
        this.cachePath = cachePath ?? string.Empty;
        this.globalBinding = globalBinding ?? throw new ArgumentNullException(nameof(globalBinding));
        this.legacyCachePaths = (legacyCachePaths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the first non-blank token in enumeration order, so a rejected or missing main cache
    /// falls through to the legacy paths; returns an empty string when none qualifies.
    /// </summary>
    public string TryReadTokenJson()
    {
        foreach (var candidatePath in EnumerateCachePaths())
        {
            var token = TryReadTokenJson(candidatePath);
            if (!string.IsNullOrWhiteSpace(token))
            {
                return token;
            }
        }

        return string.Empty;
    }

    private string TryReadTokenJson(string candidatePath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || !File.Exists(candidatePath))
        {
            return string.Empty;
        }

        // Malformed JSON, invalid Base64 and failed decryption all end in the catch below and
        // yield an empty string.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(candidatePath, Encoding.UTF8));
            var root = document.RootElement;
            // The marker check runs before the identity checks, so an invalidated file is rejected
            // whatever device it claims.
            if (IsInvalidated(candidatePath, root))
            {
                return string.Empty;
            }

            // All three values must match ordinally, so a cache copied from another device, or
            // left over after the binding changed, is ignored.
            if (!string.Equals(
                    GetString(root, "schemaVersion"),
                    "zallebex.universal-entitlement-cache.v1",
                    StringComparison.Ordinal)
                || !string.Equals(GetString(root, "globalDeviceId"), globalBinding.DeviceId, StringComparison.Ordinal)
                || !string.Equals(GetString(root, "machineBindingHash"), globalBinding.LocalBindingHash, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            var protectedToken = GetString(root, "protectedToken");
            if (string.IsNullOrWhiteSpace(protectedToken))
            {
                return string.Empty;
            }

            var protectedBytes = Convert.FromBase64String(protectedToken);
            // Unprotect succeeds only for the same Windows user and the same entropy bytes used in
            // SaveToken; any mismatch throws and is caught.
            var plainBytes = ProtectedData.Unprotect(protectedBytes, globalBinding.CreateEntropy(), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    public JsonElement? TryReadToken()
    {
        var tokenJson = TryReadTokenJson();
        if (string.IsNullOrWhiteSpace(tokenJson))
        {
            return null;
        }

        try
        {
            using var tokenDocument = JsonDocument.Parse(tokenJson);
            // Clone is needed because the document is disposed when the using scope ends, and the
            // returned element must outlive it.
            return tokenDocument.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    public void SaveToken(JsonElement token)
    {
        // Tokens that are not JSON objects, and a store without a main path, are ignored silently.
        if (string.IsNullOrWhiteSpace(cachePath) || token.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(cachePath) ?? string.Empty);

        var tokenBytes = Encoding.UTF8.GetBytes(token.GetRawText());
        var protectedBytes = ProtectedData.Protect(tokenBytes, globalBinding.CreateEntropy(), DataProtectionScope.CurrentUser);
        var cacheRoot = new Dictionary<string, object?>
        {
            ["schemaVersion"] = "zallebex.universal-entitlement-cache.v1",
            ["savedAtUtc"] = DateTime.UtcNow.ToString("o"),
            ["globalDeviceId"] = globalBinding.DeviceId,
            ["machineBindingHash"] = globalBinding.LocalBindingHash,
            ["protectedToken"] = Convert.ToBase64String(protectedBytes)
        };

        File.WriteAllText(cachePath, JsonSerializer.Serialize(cacheRoot, JsonOptions), Encoding.UTF8);
        // Only the main path's marker is removed, so invalidated legacy caches stay rejected.
        ClearInvalidationMarker(cachePath);
    }

    public void Clear()
    {
        foreach (var candidatePath in EnumerateCachePaths())
        {
            // The marker is written before the delete, so if the delete fails the surviving file
            // still reads as invalidated, since its savedAtUtc is earlier than the marker time.
            WriteInvalidationMarker(candidatePath);
            try
            {
                if (File.Exists(candidatePath))
                {
                    File.Delete(candidatePath);
                }
            }
            catch
            {
                // Best effort only.
            }
        }
    }

    private static string InvalidationMarkerPath(string cachePath)
    {
        return cachePath + ".invalidated";
    }

    private static bool IsInvalidated(string candidatePath, JsonElement cacheRoot)
    {
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            return true;
        }

        // Any error while reading the marker counts as invalidated.
        try
        {
            var markerPath = InvalidationMarkerPath(candidatePath);
            if (!File.Exists(markerPath))
            {
                return false;
            }

            var markerText = File.ReadAllText(markerPath, Encoding.UTF8);
            // An unparseable marker becomes MaxValue, which invalidates every cache. A missing or
            // unparseable savedAtUtc becomes MinValue, which is also always invalidated while a
            // marker exists.
            var invalidatedAt = DateTime.TryParse(
                markerText,
                null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsedInvalidatedAt)
                ? parsedInvalidatedAt
                : DateTime.MaxValue;

            var savedAtUtcText = GetString(cacheRoot, "savedAtUtc");
            var savedAtUtc = DateTime.TryParse(
                savedAtUtcText,
                null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsedSavedAtUtc)
                ? parsedSavedAtUtc
                : DateTime.MinValue;

            // Equal times count as invalidated. Example: saved at 10:00:00 with a marker at
            // 10:00:05 gives a rejection; a cache saved at 10:00:10 would pass.
            return savedAtUtc <= invalidatedAt;
        }
        catch
        {
            return true;
        }
    }

    private static void WriteInvalidationMarker(string candidatePath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            return;
        }

        try
        {
            var markerPath = InvalidationMarkerPath(candidatePath);
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath) ?? string.Empty);
            File.WriteAllText(markerPath, DateTime.UtcNow.ToString("o"), Encoding.UTF8);
        }
        catch
        {
            // Best effort only.
        }
    }

    private static void ClearInvalidationMarker(string candidatePath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            return;
        }

        try
        {
            var markerPath = InvalidationMarkerPath(candidatePath);
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch
        {
            // Best effort only.
        }
    }

    private IEnumerable<string> EnumerateCachePaths()
    {
        if (!string.IsNullOrWhiteSpace(cachePath))
        {
            // The main path is yielded first, so it takes precedence on read.
            yield return cachePath;
        }

        foreach (var legacyCachePath in legacyCachePaths)
        {
            if (!string.Equals(legacyCachePath, cachePath, StringComparison.OrdinalIgnoreCase))
            {
                yield return legacyCachePath;
            }
        }
    }

    private static string GetString(JsonElement element, string propertyName)
    {
        // Missing properties, non-string values and non-object elements all produce an empty
        // string, which every caller treats as a failed match.
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }
}
