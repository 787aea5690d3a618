/*
 * Gets a platform game's content ready to open. PrepareAsync picks the catalog offer for this
 * installation's market and channel (the variant the account owns first, then the preferred one),
 * downloads its signed release manifest over HTTPS and verifies it with the trusted release keys,
 * and checks that this Shell and the installed host and runtime kits can run it. Content already
 * installed from the same or a newer release is reused when it still verifies. Otherwise every
 * artifact is downloaded and hash-checked, extracted, checked against its content hash and the
 * signed install manifest inside it, and only then swapped into
 * products\<productId>\<variantId>, with products\<productId>\<variantId>.current.json recording
 * what was installed. Failures become a result with a user message and are logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Platform;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.GameLibrary;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal sealed class PlatformProductInstallCoordinator
    {
        private const int MaximumManifestBytes = 2 * 1024 * 1024;
        private static readonly HttpClient SharedHttpClient = new HttpClient();

        private readonly PlatformRuntimeContext runtimeContext;
        private readonly PlatformTrustKeyRing trustKeyRing;
        private readonly HttpClient httpClient;

        public PlatformProductInstallCoordinator(PlatformRuntimeContext runtimeContext)
            : this(runtimeContext, PlatformEmbeddedTrust.CreateKeyRing(), SharedHttpClient)
        {
        }

        internal PlatformProductInstallCoordinator(
            PlatformRuntimeContext runtimeContext,
            PlatformTrustKeyRing trustKeyRing,
            HttpClient httpClient)
        {
            this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
            this.trustKeyRing = trustKeyRing ?? throw new ArgumentNullException(nameof(trustKeyRing));
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public async Task<PlatformProductPreparationResult> PrepareAsync(
            GameLibraryProduct product,
            PlatformDataSnapshot snapshot,
            Action<string> progress)
        {
            var offer = SelectOffer(product, snapshot);
            if (offer is null)
            {
                return PlatformProductPreparationResult.Failed("当前地区暂无可用的游戏内容。", null);
            }

            try
            {
                progress?.Invoke("正在获取游戏版本信息");
                var manifestBytes = await DownloadManifestAsync(offer.ReleaseManifestUrl).ConfigureAwait(false);
                var manifestSha256 = PlatformContentHash.Sha256Hex(manifestBytes);
                var manifest = JsonSerializer.Deserialize<ProductReleaseManifestDocument>(manifestBytes, PlatformJson.Options)
                    ?? throw new InvalidDataException("游戏版本清单为空。");
                VerifyReleaseManifest(manifest, product.ProductId, offer);
                var compatibilityMessage = ResolveCompatibilityMessage(manifest);
                if (compatibilityMessage.Length > 0)
                {
                    return PlatformProductPreparationResult.Failed(compatibilityMessage, offer);
                }

                var productRoot = Path.Combine(runtimeContext.ProductContentRoot, manifest.Offer.ProductId);
                var contentRoot = Path.Combine(productRoot, manifest.Offer.VariantId);
                var statePath = contentRoot + ".current.json";
                var installed = ReadInstalledState(statePath);
                if (installed is not null
                    && installed.ReleaseSequence >= manifest.Release.ReleaseSequence
                    && IsInstalledContentValid(contentRoot, manifest))
                {
                    return PlatformProductPreparationResult.Prepared(contentRoot, offer);
                }

                var stagingRoot = Path.Combine(productRoot, ".staging-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var stagedContent = await DownloadAndExtractAsync(manifest, stagingRoot, progress).ConfigureAwait(false);
                    progress?.Invoke("正在检查游戏内容");
                    new PlatformProductRuntimeIntegrityVerifier(trustKeyRing).Verify(stagedContent, manifest.Offer.ProductId, manifest.Offer.VariantId, string.Empty);
                    ReplaceDirectory(stagedContent, contentRoot);
                }
                finally
                {
                    TryDeleteDirectory(stagingRoot);
                }

                WriteInstalledState(statePath, new PlatformProductCurrentStateDocument
                {
                    ProductId = manifest.Offer.ProductId,
                    VariantId = manifest.Offer.VariantId,
                    CurrentContentHash = PlatformDirectoryContentHash.Compute(contentRoot),
                    PreviousContentHash = installed?.CurrentContentHash ?? string.Empty,
                    ReleaseManifestSha256 = manifestSha256,
                    TransactionId = Guid.NewGuid().ToString("N"),
                    ReleaseSequence = manifest.Release.ReleaseSequence,
                    InstalledAtUtc = DateTime.UtcNow
                });
                PlatformDiagnosticLog.WriteInfo("product.content_installed", "Platform product content was installed.", new Dictionary<string, object>
                {
                    ["productId"] = manifest.Offer.ProductId,
                    ["variantId"] = manifest.Offer.VariantId,
                    ["releaseSequence"] = manifest.Release.ReleaseSequence
                });
                return PlatformProductPreparationResult.Prepared(contentRoot, offer);
            }
            catch (Exception exception)
            {
                PlatformDiagnosticLog.WriteException("product.content_prepare_failed", exception, "Platform product content could not be prepared.", new Dictionary<string, object>
                {
                    ["productId"] = product?.ProductId ?? string.Empty,
                    ["offerId"] = offer.OfferId
                });
                return PlatformProductPreparationResult.Failed(ResolveFailureMessage(exception), offer);
            }
        }

        /// <summary>
        /// Offers for another market or channel are ignored. Among the rest, the variant the
        /// account owns wins, then the preferred offer, then catalog order.
        /// </summary>
        private PlatformProductOfferDescriptor SelectOffer(GameLibraryProduct product, PlatformDataSnapshot snapshot)
        {
            var ownedVariantIds = new HashSet<string>(
                (snapshot?.AccountLibrary ?? Array.Empty<PlatformAccountLibraryProduct>())
                    .Where(item => string.Equals(item.ProductId, product?.ProductId, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(item => item.Variants ?? Array.Empty<PlatformAccountLibraryVariant>())
                    .Select(variant => variant.VariantId),
                StringComparer.OrdinalIgnoreCase);
            return (product?.PlatformOffers ?? Array.Empty<PlatformProductOfferDescriptor>())
                .Where(offer => string.Equals(offer.MarketId, runtimeContext.MarketId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(offer.Channel, runtimeContext.Channel, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(offer => ownedVariantIds.Contains(offer.VariantId))
                .ThenByDescending(offer => offer.Preferred)
                .FirstOrDefault();
        }

        /// <summary>
        /// The manifest must be well formed, signed by a trusted key, unexpired and describe
        /// exactly the chosen offer.
        /// </summary>
        private void VerifyReleaseManifest(ProductReleaseManifestDocument manifest, string productId, PlatformProductOfferDescriptor offer)
        {
            PlatformDistributionValidator.Validate(manifest).ThrowIfInvalid();
            trustKeyRing.VerifySignature(
                manifest.Signature.SigningKeyId,
                PlatformDistributionManifestCanonicalizer.SerializePayload(manifest),
                manifest.Signature.Signature);
            if (manifest.Release.ExpiresAtUtc <= DateTime.UtcNow)
            {
                throw new InvalidDataException("游戏版本清单已过期。");
            }

            if (!string.Equals(manifest.Offer.ProductId, productId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(manifest.Offer.VariantId, offer.VariantId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(manifest.Offer.OfferId, offer.OfferId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("游戏版本清单与所选内容不一致。");
            }
        }

        /// <summary>
        /// Empty when this Shell can run the release. A maxSupportedShellMajor of 0 sets no upper
        /// bound. A platform-current host or runtime kit must be installed; an exact one must be
        /// installed with the pinned content hash.
        /// </summary>
        private string ResolveCompatibilityMessage(ProductReleaseManifestDocument manifest)
        {
            var shell = manifest.Shell;
            var shellCompatible = (shell.MaxSupportedShellMajor == 0 || runtimeContext.ShellMajorVersion <= shell.MaxSupportedShellMajor)
                && runtimeContext.SupportedUiSchemaVersions.Contains(shell.UiSchemaVersion, StringComparer.Ordinal)
                && (shell.RequiredCapabilities ?? new List<string>()).All(capability => runtimeContext.ShellCapabilities.Contains(capability, StringComparer.Ordinal))
                && !IsOlderVersion(runtimeContext.PlatformVersion, shell.MinPlatformVersion);
            if (!shellCompatible)
            {
                return "该游戏需要更新平台后才能使用，请先更新平台。";
            }

            foreach (var component in new[] { manifest.Host }.Concat(manifest.RuntimeKits ?? new List<PlatformComponentDependencyDescriptor>()))
            {
                if (!runtimeContext.InstalledComponentContentHashes.TryGetValue(component.ComponentId, out var installedHash)
                    || (!PlatformComponentBindingModes.UsesPlatformCurrent(component.BindingMode)
                        && !string.Equals(installedHash, component.ContentHash, StringComparison.OrdinalIgnoreCase)))
                {
                    return "平台运行组件与该游戏版本不匹配，请先更新平台。";
                }
            }

            return string.Empty;
        }

        private static bool IsOlderVersion(string current, string minimum)
        {
            return Version.TryParse(current, out var currentVersion)
                && Version.TryParse(minimum, out var minimumVersion)
                && currentVersion < minimumVersion;
        }

        /// <summary>
        /// HTTPS only, including after redirects, and at most 2 MiB.
        /// </summary>
        private async Task<byte[]> DownloadManifestAsync(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("游戏版本清单地址必须使用 HTTPS。");
            }

            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            using (var response = await httpClient.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps
                    || response.Content.Headers.ContentLength > MaximumManifestBytes)
                {
                    throw new InvalidDataException("游戏版本清单无效。");
                }

                var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
                return bytes.Length <= MaximumManifestBytes ? bytes : throw new InvalidDataException("游戏版本清单超过大小限制。");
            }
        }

        /// <summary>
        /// Downloads every artifact into stagingRoot\artifacts, extracts each into its own folder to
        /// check its content hash, and merges them into stagingRoot\content.
        /// </summary>
        private async Task<string> DownloadAndExtractAsync(ProductReleaseManifestDocument manifest, string stagingRoot, Action<string> progress)
        {
            var artifactsRoot = Path.Combine(stagingRoot, "artifacts");
            var contentRoot = Path.Combine(stagingRoot, "content");
            Directory.CreateDirectory(contentRoot);
            using (var downloadClient = new PlatformProductDownloadClient(httpClient))
            {
                for (var index = 0; index < manifest.Artifacts.Count; index++)
                {
                    var artifact = manifest.Artifacts[index];
                    progress?.Invoke("正在下载游戏内容 " + (index + 1) + "/" + manifest.Artifacts.Count);
                    var archivePath = await downloadClient.DownloadAsync(artifact, artifactsRoot, CancellationToken.None).ConfigureAwait(false);
                    var partRoot = Path.Combine(stagingRoot, "parts", index.ToString());
                    ZipFile.ExtractToDirectory(archivePath, partRoot);
                    if (!string.Equals(PlatformDirectoryContentHash.Compute(partRoot), artifact.ContentHash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new CryptographicException("游戏内容 " + artifact.ArtifactId + " 校验失败。");
                    }

                    foreach (var file in Directory.GetFiles(partRoot, "*", SearchOption.AllDirectories))
                    {
                        var target = Path.Combine(contentRoot, Path.GetRelativePath(partRoot, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Move(file, target, true);
                    }
                }
            }

            return contentRoot;
        }

        private bool IsInstalledContentValid(string contentRoot, ProductReleaseManifestDocument manifest)
        {
            try
            {
                new PlatformProductRuntimeIntegrityVerifier(trustKeyRing).Verify(contentRoot, manifest.Offer.ProductId, manifest.Offer.VariantId, string.Empty);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The old content is moved aside first, so a failed move of the new content puts it back.
        /// </summary>
        private static void ReplaceDirectory(string source, string target)
        {
            var previous = target + ".previous-" + Guid.NewGuid().ToString("N");
            if (Directory.Exists(target))
            {
                Directory.Move(target, previous);
            }

            try
            {
                Directory.Move(source, target);
            }
            catch
            {
                if (Directory.Exists(previous))
                {
                    Directory.Move(previous, target);
                }

                throw;
            }

            TryDeleteDirectory(previous);
        }

        private static PlatformProductCurrentStateDocument ReadInstalledState(string path)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<PlatformProductCurrentStateDocument>(File.ReadAllBytes(path), PlatformJson.Options)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private static void WriteInstalledState(string path, PlatformProductCurrentStateDocument state)
        {
            var temporaryPath = path + ".tmp";
            File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(state, PlatformJson.Options));
            File.Move(temporaryPath, path, true);
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // A leftover staging folder is only wasted space.
            }
        }

        private static string ResolveFailureMessage(Exception exception)
        {
            if (exception is CryptographicException || exception is InvalidDataException || exception is JsonException)
            {
                return "产品内容校验失败，请重新下载后再试。";
            }

            if (exception is HttpRequestException || exception is OperationCanceledException)
            {
                return "游戏内容下载失败，请检查网络后重试。";
            }

            if (exception is IOException || exception is UnauthorizedAccessException)
            {
                return "游戏内容安装失败，请检查磁盘空间或目录权限后重试。";
            }

            return "游戏内容准备失败，请稍后重试。";
        }
    }

    internal sealed class PlatformProductPreparationResult
    {
        private PlatformProductPreparationResult(bool success, string contentRoot, string message, PlatformProductOfferDescriptor offer)
        {
            Success = success;
            ContentRoot = contentRoot ?? string.Empty;
            Message = message ?? string.Empty;
            Offer = offer;
        }

        public bool Success { get; }
        public string ContentRoot { get; }
        public string Message { get; }
        /// <summary>
        /// The offer that was chosen; null when none matched.
        /// </summary>
        public PlatformProductOfferDescriptor Offer { get; }

        public static PlatformProductPreparationResult Prepared(string contentRoot, PlatformProductOfferDescriptor offer)
        {
            return new PlatformProductPreparationResult(true, contentRoot, string.Empty, offer);
        }

        public static PlatformProductPreparationResult Failed(string message, PlatformProductOfferDescriptor offer)
        {
            return new PlatformProductPreparationResult(false, string.Empty, message, offer);
        }
    }
}
