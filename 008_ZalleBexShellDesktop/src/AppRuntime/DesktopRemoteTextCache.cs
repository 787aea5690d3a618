/*
 * Fetches text from an HTTPS URL, or plain HTTP on a loopback host, and keeps the last good body
 * on disk under a key made from a hash of the normalized URL. GetStringAsync normalizes the URL
 * and loads the stored metadata. It then sends a GET with If-None-Match and If-Modified-Since
 * taken from that metadata, and on a fresh 2xx body writes the text file and then its metadata
 * file. Every failure path goes through ReturnCachedOrFailed, which serves stored text only when
 * both allowCachedOnFailure and usePersistentCache are true. Bodies are capped at 2 MiB both when
 * downloading and when reading back from disk, and one static HttpClient serves every instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.AppRuntime
{
    /// <summary>
    /// Each instance owns one cache directory chosen at construction, so two instances built with
    /// the same scope read and write the same files.
    /// </summary>
    internal sealed class DesktopRemoteTextCache
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes, applied to the Content-Length header, to the streamed
        /// body and to cached files read back from disk.
        /// </summary>
        private const int MaximumTextBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Static and shared across all instances, so every request from any cache gets the same
        /// 8-second Timeout.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = CreateHttpClient();
        private readonly string cacheRoot;

        /// <summary>
        /// The directory is fixed here and never changes, so files written under one scope are
        /// never seen through another.
        /// </summary>
        public DesktopRemoteTextCache(ProductDefinition product, string scope)
        {
            cacheRoot = ResolveCacheRoot(product, scope);
        }

        /// <summary>
        /// Reads only from disk and makes no network call. Returns an empty string when the URL
        /// does not normalize, no text file exists, the file exceeds 2 MiB or reading fails.
        /// </summary>
        public string TryReadCachedText(string url)
        {
            RemoteTextMetadata metadata = ReadMetadata(url);
            if (!string.IsNullOrWhiteSpace(metadata.TextPath) &&
                File.Exists(metadata.TextPath))
            {
                return TryReadAllText(metadata.TextPath);
            }

            return string.Empty;
        }

        public async Task<DesktopRemoteTextResult> GetStringAsync(
            string url,
            bool allowCachedOnFailure = true,
            bool usePersistentCache = true)
        {
            string normalizedUrl = NormalizeUrl(url);
            if (string.IsNullOrWhiteSpace(normalizedUrl))
            {
                // A rejected URL never touches the cache, even when allowCachedOnFailure is true.
                return DesktopRemoteTextResult.Failed(string.Empty, false);
            }

            // Without the persistent cache no stored validators are loaded, but TextPath is still
            // computed. ReturnCachedOrFailed is then always called with false, so that path is
            // never read.
            RemoteTextMetadata metadata = usePersistentCache
                ? ReadMetadata(normalizedUrl)
                : new RemoteTextMetadata
                {
                    Url = normalizedUrl,
                    TextPath = ResolveTextPath(normalizedUrl),
                };
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, normalizedUrl))
                {
                    // Validators are sent only when they were stored earlier, so a first request
                    // is always unconditional.
                    if (usePersistentCache &&
                        !string.IsNullOrWhiteSpace(metadata.ETag))
                    {
                        request.Headers.TryAddWithoutValidation("If-None-Match", metadata.ETag);
                    }

                    if (usePersistentCache &&
                        !string.IsNullOrWhiteSpace(metadata.LastModifiedUtc))
                    {
                        request.Headers.TryAddWithoutValidation(
                            "If-Modified-Since",
                            metadata.LastModifiedUtc);
                    }

                    // ResponseHeadersRead returns as soon as the headers arrive, so the status and
                    // size checks below run before the body is buffered.
                    using (HttpResponseMessage response = await SharedHttpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        // Checks the URI carried on the response's request message against the
                        // same scheme and host rule that NormalizeUrl uses. A missing request
                        // message counts as not allowed.
                        if (!IsAllowedRemoteUri(response.RequestMessage?.RequestUri))
                        {
                            return ReturnCachedOrFailed(metadata, allowCachedOnFailure && usePersistentCache);
                        }

                        // A 304 is accepted only when the cached text can be read back. If that
                        // text is empty or missing, control falls through to
                        // EnsureSuccessStatusCode, which throws for 304, and the catch returns
                        // cache-or-failure.
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            string cachedText = TryReadAllText(metadata.TextPath);
                            if (!string.IsNullOrWhiteSpace(cachedText))
                            {
                                // Only the check time changes; the stored ETag, Last-Modified and
                                // update time are kept.
                                SaveMetadata(normalizedUrl, metadata.WithCheckedAt(DateTimeOffset.UtcNow));
                                return DesktopRemoteTextResult.Loaded(cachedText, true);
                            }
                        }

                        // Any other non-2xx status throws here and is handled by the catch below.
                        response.EnsureSuccessStatusCode();
                        long? contentLength = response.Content.Headers.ContentLength;
                        // A declared length over the cap is refused without reading the body. When
                        // no length is sent, ReadResponseTextAsync enforces the same cap while
                        // streaming.
                        if (contentLength.HasValue && contentLength.Value > MaximumTextBytes)
                        {
                            return ReturnCachedOrFailed(metadata, allowCachedOnFailure && usePersistentCache);
                        }

                        string text = await ReadResponseTextAsync(response.Content).ConfigureAwait(false);
                        // A blank or whitespace-only body is treated as a failure, so it never
                        // replaces stored text.
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            return ReturnCachedOrFailed(metadata, allowCachedOnFailure && usePersistentCache);
                        }

                        // Both time stamps are set to now because a new body arrived. The ETag
                        // keeps its quotes as the header gave it, and Last-Modified is stored in
                        // the RFC 1123 "R" form that If-Modified-Since uses.
                        RemoteTextMetadata nextMetadata = new RemoteTextMetadata
                        {
                            Url = normalizedUrl,
                            TextPath = ResolveTextPath(normalizedUrl),
                            ETag = response.Headers.ETag?.ToString() ?? string.Empty,
                            LastModifiedUtc = response.Content.Headers.LastModified?.ToUniversalTime().ToString("R") ?? string.Empty,
                            LastCheckedAtUtc = DateTimeOffset.UtcNow.ToString("o"),
                            LastUpdatedAtUtc = DateTimeOffset.UtcNow.ToString("o"),
                        };
                        if (usePersistentCache)
                        {
                            // The text file is written before its metadata. A failure writing the
                            // text is caught below like any other error, while a failure writing
                            // the metadata is swallowed inside SaveMetadata.
                            Directory.CreateDirectory(cacheRoot);
                            File.WriteAllText(nextMetadata.TextPath, text, Encoding.UTF8);
                            SaveMetadata(normalizedUrl, nextMetadata);
                        }

                        // FromCache false marks text that came from the network on this call, even
                        // when usePersistentCache is false and nothing was stored.
                        return DesktopRemoteTextResult.Loaded(text, false);
                    }
                }
            }
            catch
            {
                // Every exception lands here and gets the same cache-or-failure result. That
                // includes timeouts, connection errors, non-success statuses and an oversized
                // streamed body.
                return ReturnCachedOrFailed(metadata, allowCachedOnFailure && usePersistentCache);
            }
        }

        /// <summary>
        /// Returns the stored text with FromCache true when fallback is allowed and the text is
        /// readable and non-blank. Otherwise it returns a failure with empty text.
        /// </summary>
        private DesktopRemoteTextResult ReturnCachedOrFailed(
            RemoteTextMetadata metadata,
            bool allowCachedOnFailure)
        {
            if (allowCachedOnFailure)
            {
                string cachedText = TryReadAllText(metadata.TextPath);
                if (!string.IsNullOrWhiteSpace(cachedText))
                {
                    return DesktopRemoteTextResult.Loaded(cachedText, true);
                }
            }

            return DesktopRemoteTextResult.Failed(string.Empty, false);
        }

        /// <summary>
        /// Always returns an object. When no usable metadata exists, it returns a fallback with
        /// only Url and TextPath set, so the caller sends no validators.
        /// </summary>
        private RemoteTextMetadata ReadMetadata(string url)
        {
            string normalizedUrl = NormalizeUrl(url);
            RemoteTextMetadata fallback = new RemoteTextMetadata
            {
                Url = normalizedUrl,
                TextPath = ResolveTextPath(normalizedUrl),
            };
            // Empty when the URL does not normalize, since no key can be made.
            string metadataPath = ResolveMetadataPath(normalizedUrl);
            if (string.IsNullOrWhiteSpace(metadataPath) ||
                !File.Exists(metadataPath))
            {
                return fallback;
            }

            try
            {
                RemoteTextMetadata metadata = JsonSerializer.Deserialize<RemoteTextMetadata>(
                    File.ReadAllText(metadataPath), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                // A null result, or a stored record for a different URL such as one sharing the
                // same 16-character key, is ignored in favour of the fallback.
                if (!string.Equals(metadata?.Url, normalizedUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return fallback;
                }

                // TextPath is always recomputed from this instance's cache root instead of being
                // taken from the JSON.
                metadata.TextPath = fallback.TextPath;
                return metadata;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Best effort: errors are swallowed so a failed save never fails the fetch that called it.
        /// </summary>
        private void SaveMetadata(string url, RemoteTextMetadata metadata)
        {
            try
            {
                Directory.CreateDirectory(cacheRoot);
                File.WriteAllText(
                    ResolveMetadataPath(url),
                    JsonSerializer.Serialize(
                        metadata,
                        new JsonSerializerOptions
                        {
                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                            WriteIndented = true,
                        }),
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The body goes in &lt;key&gt;.json in the cache root and ResolveMetadataPath uses
        /// &lt;key&gt;.meta.json, so both files for one URL share a key.
        /// </summary>
        private string ResolveTextPath(string url)
        {
            string key = ResolveShortKey(url);
            return string.IsNullOrWhiteSpace(key)
                ? string.Empty
                : Path.Combine(cacheRoot, key + ".json");
        }

        private string ResolveMetadataPath(string url)
        {
            string key = ResolveShortKey(url);
            return string.IsNullOrWhiteSpace(key)
                ? string.Empty
                : Path.Combine(cacheRoot, key + ".meta.json");
        }

        private static string ResolveCacheRoot(ProductDefinition product, string scope)
        {
            string safeScope = NormalizePathSegment(scope);
            string userDataRoot = Environment.GetEnvironmentVariable("ZALLEBEX_USER_DATA_ROOT");
            if (!string.IsNullOrWhiteSpace(userDataRoot))
            {
                return Path.Combine(
                    Path.GetFullPath(userDataRoot),
                    "global",
                    "cache",
                    "remote-json",
                    safeScope);
            }

            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localApplicationData))
            {
                // Falls back to the working directory when the local application data folder
                // cannot be resolved.
                localApplicationData = Environment.CurrentDirectory;
            }

            return Path.Combine(
                localApplicationData,
                "ZalleBex",
                "user-data",
                "global",
                "cache",
                "remote-json",
                safeScope);
        }

        private static string ResolveShortKey(string url)
        {
            string normalizedUrl = NormalizeUrl(url);
            return string.IsNullOrWhiteSpace(normalizedUrl)
                ? string.Empty
                : ComputeSha256Hex(normalizedUrl).Substring(0, 16);
        }

        private static string NormalizePathSegment(string value)
        {
            // Every character other than a letter, digit, dot, underscore or hyphen becomes an
            // underscore, so "a/b c" gives "a_b_c".
            string normalized = new string((value ?? string.Empty)
                .Select(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-' ? ch : '_')
                .ToArray());
            // Only null or empty input reaches "default"; a whitespace-only value has already
            // become underscores.
            return string.IsNullOrWhiteSpace(normalized) ? "default" : normalized;
        }

        private static string NormalizeUrl(string url)
        {
            string normalized = (url ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return string.Empty;
            }

            if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                normalized = "https://" + normalized;
            }

            Uri value;
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out value) ||
                !IsAllowedRemoteUri(value))
            {
                return string.Empty;
            }

            // AbsoluteUri gives the canonical form, for example a lower-case scheme and host, and
            // that single form drives both the request and the cache key.
            return value.AbsoluteUri;
        }

        private static bool IsAllowedRemoteUri(Uri uri)
        {
            return uri != null &&
                   (uri.Scheme == Uri.UriSchemeHttps ||
                    (uri.Scheme == Uri.UriSchemeHttp &&
                     (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(uri.Host, "[::1]", StringComparison.OrdinalIgnoreCase))));
        }

        private static string TryReadAllText(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return string.Empty;
                }

                FileInfo info = new FileInfo(path);
                // A cached file larger than the 2 MiB cap reads as empty, the same as a missing
                // file.
                return info.Length > MaximumTextBytes
                    ? string.Empty
                    : File.ReadAllText(path, Encoding.UTF8);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies in 80 KiB chunks and checks the running total before each write. Example: with
        /// 2,090,000 bytes buffered, a further 8,000-byte read would make 2,098,000, which is over
        /// 2,097,152, so it throws InvalidDataException before writing.
        /// </summary>
        private static async Task<string> ReadResponseTextAsync(HttpContent content)
        {
            using (Stream input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                while (true)
                {
                    int read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    if (output.Length + read > MaximumTextBytes)
                    {
                        throw new InvalidDataException("远程文本超过允许大小。");
                    }

                    output.Write(buffer, 0, read);
                }

                // Decoded as UTF-8 regardless of any charset the response declares.
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        private static string ComputeSha256Hex(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] data = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                // Lower-case hex, two characters per byte, 64 characters in all.
                return string.Concat(data.Select(item => item.ToString("x2")));
            }
        }

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(8),
            };
        }

        /// <summary>
        /// One on-disk record per URL, saved with camelCase property names. TextPath is always
        /// replaced on read, so its stored value has no effect.
        /// </summary>
        private sealed class RemoteTextMetadata
        {
            public string Url { get; set; } = string.Empty;

            public string TextPath { get; set; } = string.Empty;

            public string ETag { get; set; } = string.Empty;

            public string LastModifiedUtc { get; set; } = string.Empty;

            public string LastCheckedAtUtc { get; set; } = string.Empty;

            public string LastUpdatedAtUtc { get; set; } = string.Empty;

            /// <summary>
            /// Returns a copy and leaves this instance unchanged; only LastCheckedAtUtc differs.
            /// </summary>
            public RemoteTextMetadata WithCheckedAt(DateTimeOffset checkedAtUtc)
            {
                return new RemoteTextMetadata
                {
                    Url = Url,
                    TextPath = TextPath,
                    ETag = ETag,
                    LastModifiedUtc = LastModifiedUtc,
                    LastCheckedAtUtc = checkedAtUtc.ToUniversalTime().ToString("o"),
                    LastUpdatedAtUtc = LastUpdatedAtUtc,
                };
            }
        }
    }
}
