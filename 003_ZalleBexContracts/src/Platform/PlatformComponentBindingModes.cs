/*
 * Turns an optional binding mode into a trimmed string, with null or whitespace meaning
 * exact-content-hash. UsesPlatformCurrent is true only for a case-sensitive match of
 * platform-current.
 */
using System;

namespace ZalleBex.Contracts.Platform;

public static class PlatformComponentBindingModes
{
    public const string ExactContentHash = "exact-content-hash";
    public const string PlatformCurrent = "platform-current";

    public static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? ExactContentHash
            : value.Trim();
    }

    public static bool UsesPlatformCurrent(string? value)
    {
        return string.Equals(Normalize(value), PlatformCurrent, StringComparison.Ordinal);
    }
}
