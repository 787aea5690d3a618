/*
 * SHA-256 helpers that return lowercase hex, the form every platform manifest uses. A null byte
 * array hashes as empty, and a file is hashed by streaming it with shared read access.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZalleBex.PlatformCore;

/// <summary>
/// SHA-256 digests as lowercase hex, the form every platform manifest uses.
/// </summary>
public static class PlatformContentHash
{
    public static string Sha256Hex(byte[] bytes)
    {
        return Convert.ToHexStringLower(SHA256.HashData(bytes ?? Array.Empty<byte>()));
    }

    internal static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
