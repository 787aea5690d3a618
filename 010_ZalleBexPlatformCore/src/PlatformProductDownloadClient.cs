/*
 * Downloads one artifact named by a signed manifest into a folder as <artifactId>.zip. Only https
 * URLs, or http to the loopback host, are accepted. The bytes go to a .partial file while their
 * size and SHA-256 are checked, and the file takes its final name only when both match the
 * manifest. The HttpClient belongs to the caller, so Dispose does nothing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.PlatformCore;

/// <summary>
/// Downloads one signed-manifest artifact into a folder as &lt;artifactId&gt;.zip. The file appears
/// under its final name only after its size and SHA-256 match the manifest. The HttpClient belongs
/// to the caller.
/// </summary>
public sealed class PlatformProductDownloadClient : IDisposable
{
    private readonly HttpClient httpClient;

    public PlatformProductDownloadClient(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Only https, or http to the loopback host. Returns the path of the verified file.
    /// </summary>
    public async Task<string> DownloadAsync(PlatformArtifactDescriptor artifact, string targetDirectory, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(artifact.Url, UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            throw new InvalidDataException("平台组件下载地址必须使用 HTTPS。");
        }

        Directory.CreateDirectory(targetDirectory);
        var targetPath = Path.Combine(targetDirectory, PlatformInstallLayout.GetArtifactFileName(artifact));
        var partialPath = targetPath + ".partial";
        using (var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > artifact.SizeBytes)
                {
                    throw new InvalidDataException("平台组件 " + artifact.ArtifactId + " 超过清单声明的大小。");
                }

                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            if (total != artifact.SizeBytes ||
                !string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("平台组件 " + artifact.ArtifactId + " 下载后校验失败。");
            }
        }

        File.Move(partialPath, targetPath, true);
        return targetPath;
    }

    public void Dispose()
    {
    }
}
