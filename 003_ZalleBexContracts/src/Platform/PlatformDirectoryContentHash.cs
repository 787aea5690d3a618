/*
 * Computes one SHA-256 hex digest that stands for the contents of a whole directory tree, so two
 * trees with the same relative paths, sizes and bytes always give the same value. Compute lists
 * every file under the root, turns each path into a relative path with forward slashes, and sorts
 * the list ordinally. It then writes three lines per file (relative path, byte length, the file's
 * own SHA-256 from Sha256File) into a hashing stream. ToHex renders both the per-file and the
 * final digests as lowercase hex.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalleBex.Contracts.Platform;

public static class PlatformDirectoryContentHash
{
    public static string Compute(string directory)
    {
        // Trailing separators are trimmed so that "C:\a\" and "C:\a" give the same root, the same
        // relative paths and the same digest.
        var root = Path.GetFullPath(directory ?? string.Empty).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("组件目录不存在: " + root);
        }

        // Ordinal sorting of slash-normalised paths makes the digest independent of enumeration
        // order and separator style. Empty subdirectories add nothing, and a directory with no
        // files hashes zero bytes.
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => new
            {
                FullPath = path,
                RelativePath = GetRelativePath(root, path).Replace('\\', '/')
            })
            .OrderBy(item => item.RelativePath, StringComparer.Ordinal)
            .ToList();

        using var sha = SHA256.Create();
        // Text written to Stream.Null passes only through the hash, so nothing is kept but the
        // digest.
        using var stream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);
        // UTF-8 without a BOM keeps preamble bytes out of the hashed text.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true);
        writer.NewLine = "\n";
        foreach (var file in files)
        {
            var info = new FileInfo(file.FullPath);
            writer.Write(file.RelativePath);
            writer.Write('\n');
            writer.Write(info.Length.ToString(CultureInfo.InvariantCulture));
            writer.Write('\n');
            writer.Write(Sha256File(file.FullPath));
            writer.Write('\n');
        }

        writer.Flush();
        // Flushing the writer and then finalizing the block must both happen before sha.Hash is
        // read, or buffered text would be missing from the result.
        stream.FlushFinalBlock();
        return ToHex(sha.Hash);
    }

    private static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(stream));
    }

    private static string GetRelativePath(string root, string path)
    {
        // The trailing separator makes MakeRelativeUri treat the root as a directory; without it
        // the root's last segment would appear in every relative path.
        var rootUri = new Uri(AppendDirectorySeparator(Path.GetFullPath(root)));
        var pathUri = new Uri(Path.GetFullPath(path));
        return Uri.UnescapeDataString(rootUri.MakeRelativeUri(pathUri).ToString())
            .Replace('/', Path.DirectorySeparatorChar);
    }

    private static string AppendDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    private static string ToHex(byte[] hash)
    {
        var builder = new StringBuilder(hash.Length * 2);
        foreach (var value in hash)
        {
            builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }
}
