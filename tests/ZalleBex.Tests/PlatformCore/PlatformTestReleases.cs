/*
 * Test helper that builds signed platform releases in a TEMP folder: two components, "platform"
 * (the launcher, copied to the root) and "host", signed by the stub release signer with the
 * development key. It can also rewrite a bundle entry or a manifest's signature, and deletes its
 * folder on Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using ZalleBex.Contracts.Platform;
using ZalleBex.Stubs.PlatformReleaseSigner;

namespace ZalleBex.Tests.PlatformCore;

/// <summary>
/// Test releases with two components, "platform" (the launcher, copied to the root) and "host",
/// signed by the stub release signer with the development key.
/// </summary>
internal sealed class PlatformTestReleases : IDisposable
{
    public PlatformTestReleases()
    {
        Root = Path.Combine(Path.GetTempPath(), "zbx-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public string InstallRoot => Path.Combine(Root, "install");

    public static PlatformReleaseDescriptor Release(long sequence, int expiresInDays = 30)
    {
        var now = DateTime.UtcNow;
        return new PlatformReleaseDescriptor
        {
            ReleaseSequence = sequence,
            IssuedAtUtc = now.AddDays(Math.Min(0, expiresInDays) - 1),
            ExpiresAtUtc = now.AddDays(expiresInDays)
        };
    }

    /// <summary>
    /// hostText is the content of the host component, so releases differ only there.
    /// </summary>
    public string Source(string hostText)
    {
        var source = Path.Combine(Root, "source-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(source, "platform"));
        Directory.CreateDirectory(Path.Combine(source, "host", "bin"));
        File.WriteAllText(Path.Combine(source, "platform", "鸣叶月游戏助手.exe"), "launcher");
        File.WriteAllText(Path.Combine(source, "host", "bin", "TrainerHost.exe"), hostText);
        return source;
    }

    public string Bundle(string hostText, long sequence, int expiresInDays = 30)
    {
        var path = Path.Combine(Root, "bundle-" + Guid.NewGuid().ToString("N") + ".zip");
        ReleaseSigner.BuildBundle(Source(hostText), path, "1." + sequence + ".0", Release(sequence, expiresInDays));
        return path;
    }

    public string Copy(string bundle)
    {
        var path = Path.Combine(Root, "copy-" + Guid.NewGuid().ToString("N") + ".zip");
        File.Copy(bundle, path);
        return path;
    }

    public static void ReplaceEntry(string bundle, string entryName, Func<byte[], byte[]> change)
    {
        using var archive = ZipFile.Open(bundle, ZipArchiveMode.Update);
        var entry = archive.GetEntry(entryName)!;
        byte[] bytes;
        using (var stream = entry.Open())
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            bytes = buffer.ToArray();
        }

        entry.Delete();
        using var target = archive.CreateEntry(entryName).Open();
        target.Write(change(bytes));
    }

    public static byte[] WithSignature(byte[] manifest, string signature)
    {
        var node = JsonNode.Parse(manifest)!;
        node["signature"]!["signature"] = signature;
        return System.Text.Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
