/*
 * Loads the support content reserved for activated users (video tutorials and how-to links) shown
 * on the settings window's tutorial page. The document comes through the text cache from
 * ZALLEBEX_ACTIVATED_SUPPORT_MANIFEST_URL, else <licence service>/products/activated-support/
 * <productId>.json: {schemaVersion, productId?, variantId?, title, body, links:[{name,url}]}. It is
 * shown only while the licence has a usable ticket; without one the result asks for activation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Licensing
{
    internal sealed class DesktopActivatedSupportService
    {
        private readonly ProductDefinition product;
        private readonly DesktopRemoteTextCache textCache;

        public DesktopActivatedSupportService(ProductDefinition product)
        {
            this.product = product ?? throw new ArgumentNullException(nameof(product));
            textCache = new DesktopRemoteTextCache(product, "activated-support");
        }

        public async Task<DesktopActivatedSupportResult> LoadAsync(DesktopLicenseSnapshot license)
        {
            if (license?.HasUsableTicket != true)
            {
                return new DesktopActivatedSupportResult(false, "激活后可查看视频教程与使用帮助。", string.Empty, string.Empty, null);
            }

            try
            {
                DesktopRemoteTextResult text = await textCache.GetStringAsync(ResolveManifestUrl()).ConfigureAwait(false);
                using JsonDocument document = JsonDocument.Parse(text.Success ? text.Text : "{}");
                JsonElement root = document.RootElement;
                if (!text.Success || !ProductVariantScope.IsManifestForCurrentVariant(root, product, string.Empty, true))
                {
                    return new DesktopActivatedSupportResult(false, "视频教程暂时无法加载，请稍后重试。", string.Empty, string.Empty, null);
                }

                List<DesktopAnnouncementLink> links = root.TryGetProperty("links", out JsonElement array) && array.ValueKind == JsonValueKind.Array
                    ? array.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.Object && IsHttpsOrLoopback(ReadString(item, "url")))
                        .Select(item => new DesktopAnnouncementLink(ReadString(item, "name"), ReadString(item, "url")))
                        .ToList()
                    : new List<DesktopAnnouncementLink>();
                return new DesktopActivatedSupportResult(true, links.Count == 0 ? "暂无视频教程。" : string.Empty, ReadString(root, "title"), ReadString(root, "body"), links);
            }
            catch
            {
                return new DesktopActivatedSupportResult(false, "视频教程暂时无法加载，请稍后重试。", string.Empty, string.Empty, null);
            }
        }

        private string ResolveManifestUrl()
        {
            string explicitUrl = Environment.GetEnvironmentVariable("ZALLEBEX_ACTIVATED_SUPPORT_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(explicitUrl))
            {
                return explicitUrl.Trim();
            }

            string licenseServiceUrl = new[]
            {
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_SERVICE_URL"),
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_URL"),
                product.Manifest?.LicenseServiceUrl
            }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim().TrimEnd('/') ?? string.Empty;
            return licenseServiceUrl.Length == 0
                ? string.Empty
                : licenseServiceUrl + "/products/activated-support/" + Uri.EscapeDataString(product.Manifest?.ProductId?.Trim() ?? string.Empty) + ".json";
        }

        private static bool IsHttpsOrLoopback(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
        }

        private static string ReadString(JsonElement element, string propertyName)
        {
            return element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(propertyName, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String
                    ? value.GetString()?.Trim() ?? string.Empty
                    : string.Empty;
        }
    }

    internal sealed class DesktopActivatedSupportResult
    {
        public DesktopActivatedSupportResult(bool success, string message, string title, string body, IReadOnlyList<DesktopAnnouncementLink>? links)
        {
            Success = success;
            Message = message ?? string.Empty;
            Title = title ?? string.Empty;
            Body = body ?? string.Empty;
            Links = links ?? Array.Empty<DesktopAnnouncementLink>();
        }

        public bool Success { get; }

        public string Message { get; }

        public string Title { get; }

        public string Body { get; }

        public IReadOnlyList<DesktopAnnouncementLink> Links { get; }
    }
}
