/*
 * Downloads small images (such as the donation QR code) from an HTTPS URL, or plain HTTP on a
 * loopback host, into the global cache and returns the local file path. When the document gives a
 * SHA-256, both a cached copy and a download must match it, so a changed or tampered image is never
 * shown; a mismatching download is discarded. Every failure returns an empty path.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal sealed class DesktopRemoteImageCache
    {
        private const int MaximumImageBytes = 4 * 1024 * 1024;
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly string cacheRoot;

        /// <summary>
        /// The product is accepted for symmetry with the text cache; images are shared by all
        /// products under the global cache.
        /// </summary>
        public DesktopRemoteImageCache(ProductDefinition product)
        {
            cacheRoot = Path.Combine(PlatformStoragePaths.CacheRoot, "remote-images");
        }

        public async Task<string> GetOrDownloadAsync(string url, string sha256)
        {
            string expectedHash = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out Uri uri) || !IsAllowedUri(uri))
            {
                return string.Empty;
            }

            string path = Path.Combine(cacheRoot, Sha256Hex(Encoding.UTF8.GetBytes(uri.AbsoluteUri)).Substring(0, 16) + ResolveExtension(uri));
            try
            {
                if (File.Exists(path) && (expectedHash.Length == 0 || Sha256Hex(File.ReadAllBytes(path)) == expectedHash))
                {
                    return path;
                }

                using HttpResponseMessage response = await SharedHttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode || !IsAllowedUri(response.RequestMessage?.RequestUri) || response.Content.Headers.ContentLength > MaximumImageBytes)
                {
                    return string.Empty;
                }

                byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (data.Length == 0 || data.Length > MaximumImageBytes || (expectedHash.Length > 0 && Sha256Hex(data) != expectedHash))
                {
                    return string.Empty;
                }

                Directory.CreateDirectory(cacheRoot);
                await File.WriteAllBytesAsync(path, data).ConfigureAwait(false);
                return path;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool IsAllowedUri(Uri uri)
        {
            return uri != null &&
                (uri.Scheme == Uri.UriSchemeHttps ||
                 (uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))));
        }

        private static string ResolveExtension(Uri uri)
        {
            string extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            return extension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" ? extension : ".img";
        }

        private static string Sha256Hex(byte[] data)
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }
    }
}
