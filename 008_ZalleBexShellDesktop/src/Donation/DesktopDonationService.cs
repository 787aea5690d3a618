/*
 * Loads the sponsorship notice by walking an ordered list of manifest addresses, fetching each
 * through the text cache and parsing it. The first manifest that matches this product and market
 * either stops the search as disabled or supplies texts and an image address. Its image is then
 * fetched through the image cache and the local path is attached to an immutable result. When no
 * candidate yields anything usable, built-in default texts are returned instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Donation
{
    internal sealed class DesktopDonationService
    {
        /// <summary>
        /// Last candidate in ResolveManifestUrls, always tried after any configured addresses.
        /// </summary>
        private const string DefaultDonationManifestUrl = "https://license.vendor.example/products/donation/global.json";

        /// <summary>
        /// Supplies the product and variant ids, the licence service address and the variant-scope
        /// rules used for matching.
        /// </summary>
        private readonly ProductDefinition product;
        private readonly DesktopRemoteImageCache imageCache;
        /// <summary>
        /// Fetches manifest text for LoadAsync under the "donation" key, keyed by product.
        /// </summary>
        private readonly DesktopRemoteTextCache textCache;

        /// <summary>
        /// A null product throws at once, so every later method can dereference it.
        /// </summary>
        public DesktopDonationService(ProductDefinition product)
        {
            this.product = product ?? throw new ArgumentNullException(nameof(product));
            this.imageCache = new DesktopRemoteImageCache(product);
            this.textCache = new DesktopRemoteTextCache(product, "donation");
        }

        /// <summary>
        /// Candidates are deduplicated case-insensitively in their original order, so a configured
        /// address equal to the default is fetched once.
        /// </summary>
        public async Task<DesktopDonationResult> LoadAsync()
        {
            foreach (var candidate in ResolveManifestUrls().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Any exception while fetching, parsing or caching, such as malformed JSON, drops
                // only that candidate and moves on to the next.
                try
                {
                    var text = await this.textCache.GetStringAsync(NormalizeUrl(candidate), true, true).ConfigureAwait(false);
                    if (!text.Success)
                    {
                        continue;
                    }

                    var parsed = ParseManifest(text.Text);
                    // A matching manifest with enabled false ends the search, so the default text
                    // is not shown either.
                    if (parsed.Disabled)
                    {
                        return parsed;
                    }

                    // An Empty result, from a blank or mismatched manifest, has no display content
                    // and so falls through to the next candidate.
                    if (parsed.HasDisplayContent)
                    {
                        return await this.ResolveImageAsync(parsed).ConfigureAwait(false);
                    }
                }
                catch
                {
                }
            }

            return DesktopDonationResult.Default;
        }

        /// <summary>
        /// Results without an image address pass through unchanged; otherwise the cache is asked
        /// for a local copy, checked against the manifest hash, and its path is attached to a copy
        /// of the result.
        /// </summary>
        private async Task<DesktopDonationResult> ResolveImageAsync(DesktopDonationResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.ImageUrl))
            {
                return result ?? DesktopDonationResult.Default;
            }

            var path = await this.imageCache.GetOrDownloadAsync(result.ImageUrl, result.ImageSha256).ConfigureAwait(false);
            return result.WithLocalImagePath(path);
        }

        /// <summary>
        /// Lazily yields candidates in priority order: the explicit donation variable, then a path
        /// under the licence service address, then the built-in default. Environment variables are
        /// read each time the sequence is enumerated.
        /// </summary>
        private IEnumerable<string> ResolveManifestUrls()
        {
            var explicitDonationUrl = Environment.GetEnvironmentVariable("ZALLEBEX_DONATION_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(explicitDonationUrl))
            {
                yield return explicitDonationUrl;
            }

            // The licence service address comes from the first non-blank of two environment
            // variables, then the product manifest.
            var licenseUrl = FirstNonEmpty(
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_SERVICE_URL"),
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_URL"),
                this.product.Manifest?.LicenseServiceUrl);

            if (!string.IsNullOrWhiteSpace(licenseUrl))
            {
                yield return JoinUrl(licenseUrl, "products/donation/global.json");
            }

            yield return DefaultDonationManifestUrl;
        }

        /// <summary>
        /// Builds a result from manifest JSON; each text falls back through alias keys and then to
        /// the default texts. Because the default headline and body are non-empty, any enabled
        /// matching manifest yields display content.
        /// </summary>
        private DesktopDonationResult ParseManifest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return DesktopDonationResult.Empty;
            }

            // Parse throws on malformed JSON; LoadAsync catches that and tries the next candidate.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !this.IsDonationManifestForCurrentProduct(root))
            {
                return DesktopDonationResult.Empty;
            }

            // A missing "enabled" counts as true; the string "false" also disables.
            if (!ReadBoolean(root, "enabled", defaultValue: true))
            {
                return DesktopDonationResult.DisabledResult;
            }

            var image = ResolveImage(root);
            return new DesktopDonationResult(
                enabled: true,
                disabled: false,
                title: FirstNonEmpty(ReadString(root, "title"), DesktopDonationResult.Default.Title),
                headline: FirstNonEmpty(ReadString(root, "headline"), ReadString(root, "subtitle"), DesktopDonationResult.Default.Headline),
                body: FirstNonEmpty(ReadString(root, "body"), ReadString(root, "content"), ReadString(root, "message"), DesktopDonationResult.Default.Body),
                hint: FirstNonEmpty(ReadString(root, "hint"), ReadString(root, "note"), DesktopDonationResult.Default.Hint),
                imageUrl: image.Url,
                imageSha256: image.Sha256,
                imageAlt: FirstNonEmpty(image.Alt, "打赏二维码"),
                localImagePath: string.Empty);
        }

        /// <summary>
        /// Missing or blank fields never reject a manifest. A present field must be "global" or
        /// equal this product's value, compared case-insensitively. For example, productId "global"
        /// with no variantId passes, while another product's id fails.
        /// </summary>
        private bool IsDonationManifestForCurrentProduct(JsonElement element)
        {
            var schemaVersion = ReadString(element, "schemaVersion");
            var scope = ReadString(element, "scope");
            // A non-global scope hands the whole decision to ProductVariantScope, so the schema,
            // product, variant and market checks below are skipped.
            if (!string.IsNullOrWhiteSpace(scope) &&
                !string.Equals(scope, "global", StringComparison.OrdinalIgnoreCase))
            {
                return ProductVariantScope.IsManifestForCurrentVariant(element, this.product, string.Empty, false);
            }

            // Only a schemaVersion carrying the donation prefix is accepted when one is given.
            if (!string.IsNullOrWhiteSpace(schemaVersion) &&
                !schemaVersion.StartsWith("zallebex.donation.", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var productId = ReadString(element, "productId");
            if (!string.IsNullOrWhiteSpace(productId) &&
                !string.Equals(productId, "global", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(productId, this.product.Manifest?.ProductId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var variantId = ReadString(element, "variantId");
            if (!string.IsNullOrWhiteSpace(variantId) &&
                !string.Equals(variantId, "global", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(variantId, this.product.Manifest?.VariantId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // marketProfile takes precedence over marketId when both are present.
            var marketProfile = FirstNonEmpty(ReadString(element, "marketProfile"), ReadString(element, "marketId"));
            return string.IsNullOrWhiteSpace(marketProfile) ||
                   string.Equals(marketProfile, this.ResolveCurrentMarketProfile(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Products needing variant-scoped public config match the "global" market; every other
        /// product matches "cn-mainland".
        /// </summary>
        private string ResolveCurrentMarketProfile()
        {
            if (!ProductVariantScope.RequiresVariantScopedPublicConfig(this.product))
            {
                return "cn-mainland";
            }

            return "global";
        }

        private static (string Url, string Sha256, string Alt) ResolveImage(JsonElement root)
        {
            // When an "image" object exists, root-level image keys are ignored, even if the object
            // is empty.
            if (root.TryGetProperty("image", out var imageElement) && imageElement.ValueKind == JsonValueKind.Object)
            {
                return (
                    FirstNonEmpty(ReadString(imageElement, "url"), ReadString(imageElement, "href"), ReadString(imageElement, "qrCodeUrl")),
                    FirstNonEmpty(ReadString(imageElement, "sha256"), ReadString(imageElement, "hash")),
                    FirstNonEmpty(ReadString(imageElement, "alt"), ReadString(imageElement, "name")));
            }

            return (
                FirstNonEmpty(ReadString(root, "imageUrl"), ReadString(root, "qrCodeUrl"), ReadString(root, "qrUrl")),
                FirstNonEmpty(ReadString(root, "imageSha256"), ReadString(root, "sha256")),
                FirstNonEmpty(ReadString(root, "imageAlt"), ReadString(root, "alt")));
        }

        /// <summary>
        /// Non-string values, such as numbers or null, count as missing and read as an empty
        /// string.
        /// </summary>
        private static string ReadString(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyName, out var value) ||
                value.ValueKind != JsonValueKind.String)
            {
                return string.Empty;
            }

            return value.GetString() ?? string.Empty;
        }

        /// <summary>
        /// Accepts JSON booleans or strings that bool.TryParse understands, case-insensitively;
        /// "False" gives false. Numbers and other kinds fall back to defaultValue.
        /// </summary>
        private static bool ReadBoolean(JsonElement element, string propertyName, bool defaultValue = false)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
            {
                return defaultValue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.String &&
                bool.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        private static string NormalizeUrl(string url)
        {
            var normalized = (url ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return string.Empty;
            }

            if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return "https://" + normalized;
            }

            return normalized;
        }

        private static string JoinUrl(string root, string path)
        {
            // Ensures exactly one slash at the seam: "base/" joined with "/p" gives "base/p".
            return (root ?? string.Empty).TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/');
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed; ("", " a ") gives "a".
        /// Returns an empty string when none qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Immutable outcome of a load; WithLocalImagePath makes a changed copy instead of mutating
    /// shared static instances.
    /// </summary>
    internal sealed class DesktopDonationResult
    {
        /// <summary>
        /// Every null string is stored as empty, so consumers can test with IsNullOrWhiteSpace
        /// without null checks.
        /// </summary>
        public DesktopDonationResult(
            bool enabled,
            bool disabled,
            string title,
            string headline,
            string body,
            string hint,
            string imageUrl,
            string imageSha256,
            string imageAlt,
            string localImagePath)
        {
            this.Enabled = enabled;
            this.Disabled = disabled;
            this.Title = title ?? string.Empty;
            this.Headline = headline ?? string.Empty;
            this.Body = body ?? string.Empty;
            this.Hint = hint ?? string.Empty;
            this.ImageUrl = imageUrl ?? string.Empty;
            this.ImageSha256 = imageSha256 ?? string.Empty;
            this.ImageAlt = imageAlt ?? string.Empty;
            this.LocalImagePath = localImagePath ?? string.Empty;
        }

        public bool Enabled { get; }

        public bool Disabled { get; }

        public string Title { get; }

        public string Headline { get; }

        public string Body { get; }

        public string Hint { get; }

        public string ImageUrl { get; }

        public string ImageSha256 { get; }

        public string ImageAlt { get; }

        public string LocalImagePath { get; }

        /// <summary>
        /// Disabled results are never displayable, since they are built with enabled false.
        /// </summary>
        public bool HasDisplayContent =>
            this.Enabled &&
            (!string.IsNullOrWhiteSpace(this.Headline) ||
             !string.IsNullOrWhiteSpace(this.Body) ||
             !string.IsNullOrWhiteSpace(this.ImageUrl));

        /// <summary>
        /// Returned for blank or mismatched manifests; enabled but with no content, so LoadAsync
        /// keeps searching.
        /// </summary>
        public static DesktopDonationResult Empty { get; } = new DesktopDonationResult(
            enabled: true,
            disabled: false,
            title: string.Empty,
            headline: string.Empty,
            body: string.Empty,
            hint: string.Empty,
            imageUrl: string.Empty,
            imageSha256: string.Empty,
            imageAlt: string.Empty,
            localImagePath: string.Empty);

        /// <summary>
        /// Fallback when every candidate fails; it carries no image address, so no download is
        /// attempted.
        /// </summary>
        public static DesktopDonationResult Default { get; } = new DesktopDonationResult(
            enabled: true,
            disabled: false,
            title: "赞助",
            headline: "感谢赞助",
            body: "祝您游戏愉快，欧气满满！",
            hint: "需要激活码请去【获取激活码】查看。",
            imageUrl: string.Empty,
            imageSha256: string.Empty,
            imageAlt: "打赏二维码",
            localImagePath: string.Empty);

        /// <summary>
        /// Returned when a manifest switches the notice off; it keeps only the title.
        /// </summary>
        public static DesktopDonationResult DisabledResult { get; } = new DesktopDonationResult(
            enabled: false,
            disabled: true,
            title: "赞助",
            headline: string.Empty,
            body: string.Empty,
            hint: string.Empty,
            imageUrl: string.Empty,
            imageSha256: string.Empty,
            imageAlt: string.Empty,
            localImagePath: string.Empty);

        /// <summary>
        /// Copies every field except the local path, leaving shared instances such as Default
        /// unchanged.
        /// </summary>
        public DesktopDonationResult WithLocalImagePath(string localImagePath)
        {
            return new DesktopDonationResult(
                this.Enabled,
                this.Disabled,
                this.Title,
                this.Headline,
                this.Body,
                this.Hint,
                this.ImageUrl,
                this.ImageSha256,
                this.ImageAlt,
                localImagePath);
        }
    }
}
