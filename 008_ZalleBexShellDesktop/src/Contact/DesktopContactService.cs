/*
 * Finds the contact groups to show by trying manifest URLs in priority order. The order is an
 * environment override, then a market-specific path under a license service base URL, then a
 * built-in default path. Each candidate is fetched through DesktopRemoteTextCache, parsed with
 * System.Text.Json and checked against the expected schema, scope, channel and market profile. The
 * first result that is either disabled or has at least one usable group wins. Only enabled
 * sections holding enabled qq-group items with a non-blank value survive parsing, and any failure
 * moves on to the next URL instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Contact
{
    internal sealed class DesktopContactService
    {
        /// <summary>
        /// Fallback root that ResolveManifestUrls always tries last, with the current market
        /// profile's file name appended.
        /// </summary>
        private const string DefaultContactManifestBaseUrl = "https://license.vendor.example/products/contact/global";

        private readonly ProductDefinition product;
        private readonly DesktopRemoteTextCache textCache;

        public DesktopContactService(ProductDefinition product)
        {
            this.product = product ?? throw new ArgumentNullException(nameof(product));
            // Built once per service with the contact category, so every candidate URL goes
            // through the same cache instance.
            this.textCache = new DesktopRemoteTextCache(product, "contact");
        }

        /// <summary>
        /// Duplicate candidates are dropped, ignoring case, so an override equal to the default
        /// path is fetched once. A manifest that parses to Empty does not stop the loop. One with
        /// enabled set to false does stop it, which hides contacts even when a later URL has
        /// groups.
        /// </summary>
        public async Task<DesktopContactResult> LoadAsync()
        {
            foreach (var manifestUrl in ResolveManifestUrls().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // The URL is normalized first, so a candidate with no scheme is requested over
                    // https.
                    var result = await textCache.GetStringAsync(NormalizeUrl(manifestUrl), true, true).ConfigureAwait(false);
                    if (!result.Success)
                    {
                        continue;
                    }

                    var parsed = ParseManifest(result.Text);
                    if (parsed.Disabled || parsed.HasContent)
                    {
                        return parsed;
                    }
                }
                catch
                {
                    // 联系方式 manifest 是非关键展示配置。远端读取、缓存和解析失败都不得影响应用启动。
                }
            }

            // Reached only when every candidate failed to load, threw, or parsed to Empty.
            return DesktopContactResult.Failed("联系方式暂时无法加载，请稍后重试。");
        }

        /// <summary>
        /// A lazy iterator, so environment variables and the market profile are read while
        /// LoadAsync enumerates it. The license base is the first non-blank of two environment
        /// variables and the product manifest's LicenseServiceUrl, which is skipped when Manifest
        /// is null.
        /// </summary>
        private IEnumerable<string> ResolveManifestUrls()
        {
            var explicitManifestUrl = Environment.GetEnvironmentVariable("ZALLEBEX_CONTACT_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(explicitManifestUrl))
            {
                yield return explicitManifestUrl;
            }

            var licenseBaseUrl = FirstNonEmpty(
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_SERVICE_URL"),
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_URL"),
                product.Manifest?.LicenseServiceUrl);
            if (!string.IsNullOrWhiteSpace(licenseBaseUrl))
            {
                // JoinUrl removes the trailing slash of the base, so a base ending in '/' does not
                // produce a double slash before the products path.
                yield return JoinUrl(licenseBaseUrl, $"products/contact/global/{ResolveCurrentMarketProfile()}.json");
            }

            yield return $"{DefaultContactManifestBaseUrl.TrimEnd('/')}/{ResolveCurrentMarketProfile()}.json";
        }

        /// <summary>
        /// Blank text, or JSON that is not an object meant for this market, returns Empty and
        /// LoadAsync moves on. Malformed JSON makes JsonDocument.Parse throw, and LoadAsync's catch
        /// absorbs it. Only an explicit JSON false for enabled returns DisabledResult; a missing or
        /// non-boolean value counts as true.
        /// </summary>
        private DesktopContactResult ParseManifest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return DesktopContactResult.Empty;
            }

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !IsContactManifestForCurrentMarket(root))
            {
                return DesktopContactResult.Empty;
            }

            if (!ReadBoolean(root, "enabled", true))
            {
                return DesktopContactResult.DisabledResult;
            }

            // ToList materializes the sections while the document is alive, because the
            // JsonElements cannot be read after the using block disposes it. The values are held
            // as strings from then on.
            var sections = ReadSections(root).ToList();
            if (sections.Count == 0)
            {
                return DesktopContactResult.Empty;
            }

            // A blank or missing title or description falls back to built-in text.
            return DesktopContactResult.Loaded(
                FirstNonEmpty(ReadString(root, "title"), "联系方式"),
                FirstNonEmpty(ReadString(root, "description"), "按用途选择 QQ 群，下载、激活和售后问题请优先进入反馈群。"),
                sections);
        }

        /// <summary>
        /// schemaVersion must match, ignoring case. scope, productId and variantId may be absent or
        /// global, and channel may be absent or stable. marketProfile is used, or marketId when it
        /// is blank, and must be absent or equal the current profile. For example, marketId
        /// cn-mainland is rejected for a variant-scoped product, whose profile is global.
        /// </summary>
        private bool IsContactManifestForCurrentMarket(JsonElement root)
        {
            if (!string.Equals(ReadString(root, "schemaVersion"), "zallebex.contact.v1", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var scope = ReadString(root, "scope");
            if (!string.IsNullOrWhiteSpace(scope) && !string.Equals(scope, "global", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var productId = ReadString(root, "productId");
            if (!string.IsNullOrWhiteSpace(productId) && !string.Equals(productId, "global", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var variantId = ReadString(root, "variantId");
            if (!string.IsNullOrWhiteSpace(variantId) && !string.Equals(variantId, "global", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var channel = ReadString(root, "channel");
            if (!string.IsNullOrWhiteSpace(channel) && !string.Equals(channel, "stable", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var marketProfile = FirstNonEmpty(
                ReadString(root, "marketProfile"),
                ReadString(root, "marketId"));
            return string.IsNullOrWhiteSpace(marketProfile)
                || string.Equals(marketProfile, ResolveCurrentMarketProfile(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// sectionIndex counts every array element, skipped ones included, so generated ids follow
        /// array position. If the first element is disabled and the second has no id, the second
        /// becomes section-2. Sections with no surviving items are dropped.
        /// </summary>
        private static IEnumerable<DesktopContactSection> ReadSections(JsonElement root)
        {
            if (!root.TryGetProperty("sections", out var sections) || sections.ValueKind != JsonValueKind.Array)
            {
                yield break;
            }

            var sectionIndex = 0;
            foreach (var sectionElement in sections.EnumerateArray())
            {
                sectionIndex++;
                if (sectionElement.ValueKind != JsonValueKind.Object || !ReadBoolean(sectionElement, "enabled", true))
                {
                    continue;
                }

                var items = ReadItems(sectionElement).ToList();
                if (items.Count == 0)
                {
                    continue;
                }

                yield return new DesktopContactSection(
                    FirstNonEmpty(ReadString(sectionElement, "id"), $"section-{sectionIndex}"),
                    FirstNonEmpty(ReadString(sectionElement, "title"), "QQ群"),
                    items);
            }
        }

        /// <summary>
        /// Items follow the same position-based ids, such as item-3. Non-object, disabled,
        /// non-qq-group and blank-value items are skipped. Kind keeps the manifest's own casing
        /// because the match ignores case, and primary defaults to false.
        /// </summary>
        private static IEnumerable<DesktopContactItem> ReadItems(JsonElement sectionElement)
        {
            if (!sectionElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                yield break;
            }

            var itemIndex = 0;
            foreach (var itemElement in items.EnumerateArray())
            {
                itemIndex++;
                if (itemElement.ValueKind != JsonValueKind.Object || !ReadBoolean(itemElement, "enabled", true))
                {
                    continue;
                }

                var kind = ReadString(itemElement, "kind");
                var value = ReadString(itemElement, "value");
                if (!string.Equals(kind, "qq-group", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                yield return new DesktopContactItem(
                    FirstNonEmpty(ReadString(itemElement, "id"), $"item-{itemIndex}"),
                    kind,
                    FirstNonEmpty(ReadString(itemElement, "name"), "QQ群"),
                    value.Trim(),
                    ReadBoolean(itemElement, "primary", false));
            }
        }

        /// <summary>
        /// Picks the JSON file name and the value the manifest's market fields must match: global
        /// for variant-scoped products, cn-mainland for all others.
        /// </summary>
        private string ResolveCurrentMarketProfile()
        {
            return ProductVariantScope.RequiresVariantScopedPublicConfig(product)
                ? "global"
                : "cn-mainland";
        }

        /// <summary>
        /// Returns empty for a non-object element, a missing property or a non-string value,
        /// numbers included. A group number written as a JSON number therefore reads as blank, and
        /// its item is skipped.
        /// </summary>
        private static string ReadString(JsonElement element, string propertyName)
        {
            return element.ValueKind == JsonValueKind.Object &&
                   element.TryGetProperty(propertyName, out var property) &&
                   property.ValueKind == JsonValueKind.String
                ? property.GetString() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Only JSON true and false count. A string such as "false", a number or null falls back to
        /// defaultValue.
        /// </summary>
        private static bool ReadBoolean(JsonElement element, string propertyName, bool defaultValue)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyName, out var property))
            {
                return defaultValue;
            }

            return property.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or empty when all are blank. For example, ("
        /// ", " Title ") gives "Title".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
            => values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

        /// <summary>
        /// Exactly one slash joins the parts, because the base's trailing slashes and the path's
        /// leading slashes are removed.
        /// </summary>
        private static string JoinUrl(string baseUrl, string relativePath)
            => $"{(baseUrl ?? string.Empty).Trim().TrimEnd('/')}/{(relativePath ?? string.Empty).TrimStart('/')}";

        private static string NormalizeUrl(string url)
        {
            var text = (url ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return string.Empty;
            }

            if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return $"https://{text}";
            }

            return text;
        }
    }

    /// <summary>
    /// Factories produce three states: Loaded (Success true), Failed and Empty (Success false), and
    /// DisabledResult (Success and Disabled both true). Empty differs from a load failure only by
    /// its message. HasContent needs a successful, non-disabled result with at least one section.
    /// </summary>
    internal sealed class DesktopContactResult
    {
        private DesktopContactResult(
            bool success,
            bool disabled,
            string title,
            string description,
            string message,
            IReadOnlyList<DesktopContactSection> sections)
        {
            Success = success;
            Disabled = disabled;
            Title = title ?? string.Empty;
            Description = description ?? string.Empty;
            Message = message ?? string.Empty;
            Sections = sections ?? Array.Empty<DesktopContactSection>();
        }

        public bool Success { get; }

        public bool Disabled { get; }

        public string Title { get; }

        public string Description { get; }

        public string Message { get; }

        public IReadOnlyList<DesktopContactSection> Sections { get; }

        public bool HasContent => Success && !Disabled && Sections.Count > 0;

        public static DesktopContactResult Loaded(string title, string description, IReadOnlyList<DesktopContactSection> sections)
            => new DesktopContactResult(true, false, title, description, string.Empty, sections);

        public static DesktopContactResult Failed(string message)
            => new DesktopContactResult(false, false, "联系方式", string.Empty, message, Array.Empty<DesktopContactSection>());

        /// <summary>
        /// Empty and DisabledResult are each a single shared instance returned on every use.
        /// </summary>
        public static DesktopContactResult Empty { get; } = Failed("暂无联系方式。");

        public static DesktopContactResult DisabledResult { get; } = new DesktopContactResult(
            true,
            true,
            "联系方式",
            string.Empty,
            "联系方式暂不可用。",
            Array.Empty<DesktopContactSection>());
    }

    /// <summary>
    /// One enabled group whose items all passed ReadItems. Nulls become empty strings or an empty
    /// list.
    /// </summary>
    internal sealed class DesktopContactSection
    {
        public DesktopContactSection(string id, string title, IReadOnlyList<DesktopContactItem> items)
        {
            Id = id ?? string.Empty;
            Title = title ?? string.Empty;
            Items = items ?? Array.Empty<DesktopContactItem>();
        }

        public string Id { get; }

        public string Title { get; }

        public IReadOnlyList<DesktopContactItem> Items { get; }
    }

    /// <summary>
    /// Value arrives already trimmed from ReadItems, and Primary is true only when the manifest
    /// says true.
    /// </summary>
    internal sealed class DesktopContactItem
    {
        public DesktopContactItem(string id, string kind, string name, string value, bool primary)
        {
            Id = id ?? string.Empty;
            Kind = kind ?? string.Empty;
            Name = name ?? string.Empty;
            Value = value ?? string.Empty;
            Primary = primary;
        }

        public string Id { get; }

        public string Kind { get; }

        public string Name { get; }

        public string Value { get; }

        public bool Primary { get; }
    }
}
