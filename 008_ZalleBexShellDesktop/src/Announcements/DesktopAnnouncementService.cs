/*
 * Loads announcement or activation-guide entries for one product and turns them into a result with
 * one pinned entry, a sorted list and status messages that depend on the kind. LoadAsync drives
 * the whole flow. LoadManifestAsync gathers a global manifest (announcements kind only) and a
 * product manifest; each is fetched through the shared text cache from a list of candidate URLs,
 * and the product manifest falls back to the product's built-in configuration. The JSON readers
 * keep only elements scoped to the current product, variant, market and channel. Entries are then
 * filtered by date, a pinned entry is chosen, the rest are deduplicated by content and version,
 * and the list is sorted newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Announcements
{
    /// <summary>
    /// The kind fixed at construction steers every later choice: which URLs are tried, which
    /// configuration is read and which messages are returned.
    /// </summary>
    internal sealed class DesktopAnnouncementService
    {
        /// <summary>
        /// Kinds are compared case-insensitively. Any kind other than this one skips the global
        /// manifest, so a custom kind such as "news" loads only the configured product manifest but
        /// still reads the Announcements configuration.
        /// </summary>
        public const string AnnouncementsKind = "announcements";
        /// <summary>
        /// Only this kind adds the derived license-service URL and reads the ActivationGuide
        /// configuration and its messages; every other kind is treated as announcements there.
        /// </summary>
        public const string ActivationGuideKind = "activation-guide";
        /// <summary>
        /// ResolveGlobalAnnouncementManifestUrl appends the market profile plus ".json" to this
        /// base when no environment base is set.
        /// </summary>
        private const string DefaultGlobalAnnouncementManifestBaseUrl =
            "https://license.trainer-updates.example/products/announcements/global";
        /// <summary>
        /// Used by ResolveDerivedActivationGuideManifestUrl when the product manifest gives no
        /// LicenseServiceUrl.
        /// </summary>
        private const string DefaultLicenseServiceBaseUrl = "https://license.trainer-updates.example";

        private readonly ProductDefinition product;
        private readonly string kind;
        private readonly bool includeGlobalAnnouncements;
        private readonly bool usePersistentCache;
        /// <summary>
        /// One cache per product and kind, shared by the global and the product fetches.
        /// </summary>
        private readonly DesktopRemoteTextCache textCache;

        /// <summary>
        /// A null product throws. A blank kind becomes the announcements kind and any other kind is
        /// trimmed, so the cache is built with the normalized kind.
        /// </summary>
        public DesktopAnnouncementService(
            ProductDefinition product,
            string kind = AnnouncementsKind,
            bool includeGlobalAnnouncements = true,
            bool usePersistentCache = true)
        {
            this.product = product ?? throw new ArgumentNullException(nameof(product));
            this.kind = string.IsNullOrWhiteSpace(kind) ? AnnouncementsKind : kind.Trim();
            this.includeGlobalAnnouncements = includeGlobalAnnouncements;
            this.usePersistentCache = usePersistentCache;
            textCache = new DesktopRemoteTextCache(this.product, this.kind);
        }

        /// <summary>
        /// Empty when the product has no manifest or version, so then only entries without a
        /// version count as current.
        /// </summary>
        public string CurrentVersion => product.Manifest?.Version ?? string.Empty;

        /// <summary>
        /// Never throws. Any exception raised while loading, filtering or sorting becomes a failed
        /// result with the kind's failure message.
        /// </summary>
        public async Task<DesktopAnnouncementResult> LoadAsync()
        {
            try
            {
                var manifest = await LoadManifestAsync().ConfigureAwait(false);
                var activeItems = manifest.Items
                    .Where(IsActive)
                    .ToList();
                // The pinned entry is chosen from all active entries, before it is removed from
                // the list below.
                var pinned = ResolvePinnedItem(manifest, activeItems);

                // Entries matching the pinned one by id or content are dropped first, so the
                // pinned entry is not shown twice; entries without a start date sort last because
                // of MinValue.
                var items = ResolveVisibleItems(activeItems
                        .Where(item => !AreSameAnnouncement(item, pinned))
                        .ToList())
                    .OrderByDescending(item => item.StartsAtUtc ?? DateTimeOffset.MinValue)
                    .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return DesktopAnnouncementResult.Loaded(items, pinned, ResolveEmptyMessage(), ResolveLoadedMessage());
            }
            catch
            {
                return DesktopAnnouncementResult.Failed(ResolveFailedMessage());
            }
        }

        /// <summary>
        /// Announcements merge the global manifest first and the product manifest second, so in
        /// Merge a global pinned entry wins over a product one.
        /// </summary>
        private async Task<DesktopAnnouncementManifest> LoadManifestAsync()
        {
            if (!string.Equals(kind, AnnouncementsKind, StringComparison.OrdinalIgnoreCase))
            {
                return await LoadConfiguredManifestAsync().ConfigureAwait(false);
            }

            var manifests = new List<DesktopAnnouncementManifest>();
            if (includeGlobalAnnouncements)
            {
                var globalManifest = await TryLoadGlobalManifestAsync().ConfigureAwait(false);
                // A global manifest that is empty or failed to load is simply left out;
                // TryLoadGlobalManifestAsync never throws.
                if (globalManifest.HasContent)
                {
                    manifests.Add(globalManifest);
                }
            }

            try
            {
                var productManifest = await LoadConfiguredManifestAsync().ConfigureAwait(false);
                if (productManifest.HasContent)
                {
                    manifests.Add(productManifest);
                }
            }
            catch
            {
                // A product-manifest failure is swallowed only when global content already exists;
                // otherwise it is rethrown so LoadAsync reports failure.
                if (manifests.Count == 0)
                {
                    throw;
                }
            }

            return DesktopAnnouncementManifest.Merge(manifests);
        }

        /// <summary>
        /// Candidate order is the environment override, then the derived activation-guide URL
        /// (activation-guide kind only), then the configured ManifestUrl. The first fetch that
        /// succeeds is parsed and returned, even if parsing yields an empty manifest for another
        /// variant. A failed fetch or a JSON error moves on to the next URL, and if none succeeds
        /// the built-in configuration is used.
        /// </summary>
        private async Task<DesktopAnnouncementManifest> LoadConfiguredManifestAsync()
        {
            var manifestUrls = new List<string>();
            AddManifestUrl(manifestUrls, ResolveEnvironmentManifestUrl());
            if (string.Equals(kind, ActivationGuideKind, StringComparison.OrdinalIgnoreCase))
            {
                AddManifestUrl(manifestUrls, ResolveDerivedActivationGuideManifestUrl());
            }
            AddManifestUrl(manifestUrls, ResolveConfiguration()?.ManifestUrl);

            foreach (var manifestUrl in manifestUrls)
            {
                try
                {
                    // Both cache flags follow usePersistentCache.
                    var result = await textCache.GetStringAsync(
                        NormalizeUrl(manifestUrl),
                        usePersistentCache,
                        usePersistentCache)
                        .ConfigureAwait(false);

                    if (result.Success)
                    {
                        return ParseManifest(result.Text);
                    }
                }
                catch
                {
                }
            }

            return DesktopAnnouncementManifest.FromConfiguration(ResolveConfiguration());
        }

        /// <summary>
        /// Returns empty when there is no product id, or when the product needs variant-scoped
        /// config but has no variant id; AddManifestUrl then skips it. Example: product id "a b"
        /// with no variant scope gives base + "/products/activation-guides/a%20b.json", and with
        /// variant "v1" gives ".../a%20b/v1.json".
        /// </summary>
        private string ResolveDerivedActivationGuideManifestUrl()
        {
            var manifest = product.Manifest;
            var productId = manifest?.ProductId?.Trim() ?? string.Empty;
            if (productId.Length == 0)
            {
                return string.Empty;
            }

            // Trailing slashes are trimmed so the path joins with exactly one slash.
            var licenseServiceUrl = (FirstNonEmpty(
                manifest?.LicenseServiceUrl,
                DefaultLicenseServiceBaseUrl))
                .TrimEnd('/');

            var escapedProductId = Uri.EscapeDataString(productId);
            if (!ProductVariantScope.RequiresVariantScopedPublicConfig(product))
            {
                return licenseServiceUrl + "/products/activation-guides/" + escapedProductId + ".json";
            }

            var variantId = manifest?.VariantId?.Trim() ?? string.Empty;
            if (variantId.Length == 0)
            {
                return string.Empty;
            }

            return licenseServiceUrl
                + "/products/activation-guides/"
                + escapedProductId
                + "/"
                + Uri.EscapeDataString(variantId)
                + ".json";
        }

        /// <summary>
        /// Trims the value and drops blank values and case-insensitive duplicates, keeping the
        /// order in which URLs were first added.
        /// </summary>
        private static void AddManifestUrl(ICollection<string> manifestUrls, string value)
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (normalized.Length == 0 || manifestUrls.Any(existing =>
                string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            manifestUrls.Add(normalized);
        }

        /// <summary>
        /// Any fetch failure, unsuccessful result or JSON error yields Empty, so global content can
        /// never stop product content from loading.
        /// </summary>
        private async Task<DesktopAnnouncementManifest> TryLoadGlobalManifestAsync()
        {
            var manifestUrl = ResolveGlobalAnnouncementManifestUrl();
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                return DesktopAnnouncementManifest.Empty;
            }

            try
            {
                var result = await textCache.GetStringAsync(
                    NormalizeUrl(manifestUrl),
                    usePersistentCache,
                    usePersistentCache)
                    .ConfigureAwait(false);

                return result.Success
                    ? ParseGlobalManifest(result.Text)
                    : DesktopAnnouncementManifest.Empty;
            }
            catch
            {
                return DesktopAnnouncementManifest.Empty;
            }
        }

        /// <summary>
        /// Returns the ActivationGuide section for that kind and the Announcements section for
        /// every other kind; either may be null.
        /// </summary>
        private ProductAnnouncementConfiguration ResolveConfiguration()
        {
            return string.Equals(kind, ActivationGuideKind, StringComparison.OrdinalIgnoreCase)
                ? product.Manifest?.ActivationGuide
                : product.Manifest?.Announcements;
        }

        private string ResolveEnvironmentManifestUrl()
        {
            return string.Equals(kind, ActivationGuideKind, StringComparison.OrdinalIgnoreCase)
                ? Environment.GetEnvironmentVariable("ZALLEBEX_ACTIVATION_GUIDE_MANIFEST_URL")
                : Environment.GetEnvironmentVariable("ZALLEBEX_ANNOUNCEMENT_MANIFEST_URL");
        }

        /// <summary>
        /// An explicit environment URL wins as given, only trimmed. Otherwise the environment base
        /// or the default base is used, with trailing slashes trimmed. Example: a base ending in
        /// "/" for a product without variant scope gives base + "/cn-mainland.json".
        /// </summary>
        private string ResolveGlobalAnnouncementManifestUrl()
        {
            var explicitUrl = Environment.GetEnvironmentVariable(
                "ZALLEBEX_GLOBAL_ANNOUNCEMENT_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(explicitUrl))
            {
                return explicitUrl.Trim();
            }

            var baseUrl = Environment.GetEnvironmentVariable(
                "ZALLEBEX_GLOBAL_ANNOUNCEMENT_MANIFEST_BASE_URL");
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = DefaultGlobalAnnouncementManifestBaseUrl;
            }

            return baseUrl.TrimEnd('/') + "/" + ResolveCurrentMarketProfile() + ".json";
        }

        /// <summary>
        /// Failure text for the activation-guide kind; every other kind gets the announcement text.
        /// </summary>
        private string ResolveFailedMessage()
        {
            return string.Equals(kind, ActivationGuideKind, StringComparison.OrdinalIgnoreCase)
                ? "获取激活码内容加载失败，请稍后再试。"
                : "公告加载失败，请稍后再试。";
        }

        /// <summary>
        /// Passed to the result as its text for when no entries are shown.
        /// </summary>
        private string ResolveEmptyMessage()
        {
            return string.Equals(kind, ActivationGuideKind, StringComparison.OrdinalIgnoreCase)
                ? "暂无获取激活码内容。"
                : "暂无公告。";
        }

        private string ResolveLoadedMessage()
        {
            return string.Equals(kind, ActivationGuideKind, StringComparison.OrdinalIgnoreCase)
                ? "获取激活码内容已更新。"
                : "公告已更新。";
        }

        /// <summary>
        /// JSON errors propagate to the per-URL catch in LoadConfiguredManifestAsync. The root must
        /// be an object and pass the variant scope check with the configured channel, or the whole
        /// manifest is treated as empty.
        /// </summary>
        private DesktopAnnouncementManifest ParseManifest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return DesktopAnnouncementManifest.Empty;
            }

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return DesktopAnnouncementManifest.Empty;
            }

            if (!ProductVariantScope.IsManifestForCurrentVariant(
                root,
                product,
                ResolveConfiguration()?.Channel ?? string.Empty,
                true))
            {
                return DesktopAnnouncementManifest.Empty;
            }

            // ToList forces the lazy ReadItems before the using block disposes the JsonDocument,
            // whose elements are invalid after disposal.
            return new DesktopAnnouncementManifest(ReadItems(root).ToList(), ReadPinned(root));
        }

        /// <summary>
        /// The root must declare global scope, through "scope" or a matching schemaVersion prefix,
        /// and pass the product, variant, market and channel checks; JSON errors are caught by
        /// TryLoadGlobalManifestAsync.
        /// </summary>
        private DesktopAnnouncementManifest ParseGlobalManifest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return DesktopAnnouncementManifest.Empty;
            }

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !IsGlobalAnnouncementElementForCurrentProduct(root, requireGlobalScope: true))
            {
                return DesktopAnnouncementManifest.Empty;
            }

            // As in ParseManifest, items are materialized here while the document is still alive.
            return new DesktopAnnouncementManifest(ReadItems(root, global: true).ToList(), ReadPinned(root, global: true));
        }

        /// <summary>
        /// Lazy: reads the array under "items", or under "announcements" when "items" is absent or
        /// not an array, and silently drops elements that ReadItem rejects.
        /// </summary>
        private IEnumerable<DesktopAnnouncementItem> ReadItems(JsonElement root, bool global = false)
        {
            if (!TryGetArray(root, out var itemsArray, "items", AnnouncementsKind))
            {
                yield break;
            }

            foreach (var itemElement in itemsArray.EnumerateArray())
            {
                var item = ReadItem(itemElement, global: global);
                if (item != null)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// A "pinned" object is always flagged pinned, whatever its own flags say, and passes
        /// through the same scope checks as list items.
        /// </summary>
        private DesktopAnnouncementItem ReadPinned(JsonElement root, bool global = false)
        {
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("pinned", out var pinnedElement)
                ? ReadItem(pinnedElement, forcePinned: true, global: global)
                : null;
        }

        /// <summary>
        /// Global elements use the global product/market/channel rules without the scope
        /// requirement; product elements use the variant check with no channel.
        /// </summary>
        private DesktopAnnouncementItem ReadItem(JsonElement itemElement, bool forcePinned = false, bool global = false)
        {
            if (itemElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (global)
            {
                if (!IsGlobalAnnouncementElementForCurrentProduct(itemElement))
                {
                    return null;
                }
            }
            else if (!ProductVariantScope.IsManifestForCurrentVariant(itemElement, product, string.Empty, false))
            {
                return null;
            }

            // Falls back from "title" to "headline" and then to fixed default text, so the title
            // is never blank.
            var title = FirstNonEmpty(
                ReadString(itemElement, "title"),
                ReadString(itemElement, "headline"),
                "公告");

            var body = FirstNonEmpty(
                ReadString(itemElement, "body"),
                ReadString(itemElement, "content"),
                ReadString(itemElement, "message"));

            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            // Version comes from "version" or else "productVersion". The pinned flag is set by the
            // caller's force or by a JSON true or "true" string in "isPinned" or "pinned".
            return new DesktopAnnouncementItem(
                ReadString(itemElement, "id"),
                title,
                body,
                ReadString(itemElement, "level"),
                FirstNonEmpty(
                    ReadString(itemElement, "version"),
                    ReadString(itemElement, "productVersion")),
                ReadDateTimeOffset(itemElement, "startsAtUtc"),
                ReadDateTimeOffset(itemElement, "endsAtUtc"),
                forcePinned ||
                ReadBoolean(itemElement, "isPinned") ||
                ReadBoolean(itemElement, "pinned"),
                ReadLinks(itemElement).ToList());
        }

        private static IEnumerable<DesktopAnnouncementLink> ReadLinks(JsonElement itemElement)
        {
            if (!TryGetArray(itemElement, out var linksArray, "links", "actions"))
            {
                yield break;
            }

            foreach (var linkElement in linksArray.EnumerateArray())
            {
                if (linkElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var url = FirstNonEmpty(
                    ReadString(linkElement, "url"),
                    ReadString(linkElement, "href"));

                if (string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }

                yield return new DesktopAnnouncementLink(
                    FirstNonEmpty(
                        ReadString(linkElement, "name"),
                        ReadString(linkElement, "label"),
                        "查看"),
                    NormalizeUrl(url));
            }
        }

        /// <summary>
        /// Prefers entries that have no version or match the current version. Only when none do,
        /// all active entries are shown instead. In both cases entries with the same content key
        /// collapse to the one with the latest start. Example: current "2.0" with items at "1.0"
        /// and "2.0" shows only the "2.0" item, while only a "1.0" item is shown as a fallback. One
        /// unversioned item is enough to hide every other-version item.
        /// </summary>
        private IReadOnlyList<DesktopAnnouncementItem> ResolveVisibleItems(
            IReadOnlyList<DesktopAnnouncementItem> activeItems)
        {
            var exactVersionItems = activeItems
                .Where(item => string.IsNullOrWhiteSpace(item.Version) || IsForCurrentVersion(item.Version))
                .GroupBy(CreateStableItemKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.StartsAtUtc ?? DateTimeOffset.MinValue).First())
                .ToList();

            if (exactVersionItems.Count > 0)
            {
                return exactVersionItems;
            }

            return activeItems
                .GroupBy(CreateStableItemKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.StartsAtUtc ?? DateTimeOffset.MinValue).First())
                .ToList();
        }

        /// <summary>
        /// The manifest's pinned entry wins when it is active and has no version or the current
        /// version. Otherwise the newest active item flagged pinned with a matching or empty
        /// version is used. There is no other-version fallback here, and null means nothing is
        /// pinned.
        /// </summary>
        private DesktopAnnouncementItem ResolvePinnedItem(
            DesktopAnnouncementManifest manifest,
            IReadOnlyList<DesktopAnnouncementItem> activeItems)
        {
            if (manifest?.Pinned != null && IsActive(manifest.Pinned) && IsPinnedVisibleForCurrentVersion(manifest.Pinned))
            {
                return manifest.Pinned;
            }

            return activeItems?
                .Where(item => item.IsPinned && IsPinnedVisibleForCurrentVersion(item))
                .OrderByDescending(item => item.StartsAtUtc ?? DateTimeOffset.MinValue)
                .FirstOrDefault();
        }

        private bool IsPinnedVisibleForCurrentVersion(DesktopAnnouncementItem item)
        {
            return item != null && (string.IsNullOrWhiteSpace(item.Version) || IsForCurrentVersion(item.Version));
        }

        /// <summary>
        /// Null on either side is never a match, so when nothing is pinned LoadAsync removes
        /// nothing. A match is either the same trimmed non-blank id (ignoring case) or the same
        /// content key.
        /// </summary>
        private static bool AreSameAnnouncement(DesktopAnnouncementItem left, DesktopAnnouncementItem right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(left.Id) &&
                !string.IsNullOrWhiteSpace(right.Id) &&
                string.Equals(left.Id.Trim(), right.Id.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(
                CreateStableItemKey(left),
                CreateStableItemKey(right),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact trimmed comparison ignoring case, so "2.0" and "2.0.0" do not match.
        /// </summary>
        private bool IsForCurrentVersion(string version)
        {
            return string.IsNullOrWhiteSpace(version) ||
                   string.Equals(version.Trim(), CurrentVersion.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each of productId and variantId passes only when missing or "global". The market
        /// ("marketProfile", else "marketId") must be missing or equal the current profile. The
        /// channel passes when either side is blank or both are equal. Values are not trimmed
        /// before comparing.
        /// </summary>
        private bool IsGlobalAnnouncementElementForCurrentProduct(
            JsonElement element,
            bool requireGlobalScope = false)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (requireGlobalScope)
            {
                var scope = ReadString(element, "scope");
                var schemaVersion = ReadString(element, "schemaVersion");
                // The root passes when either marker is present; ReadString returns empty rather
                // than null, so StartsWith is safe on a missing schemaVersion.
                if (!string.Equals(scope, "global", StringComparison.OrdinalIgnoreCase) &&
                    !schemaVersion.StartsWith("zallebex.global-announcements.", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            var productId = ReadString(element, "productId");
            if (!string.IsNullOrWhiteSpace(productId) &&
                !string.Equals(productId, "global", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var variantId = ReadString(element, "variantId");
            if (!string.IsNullOrWhiteSpace(variantId) &&
                !string.Equals(variantId, "global", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var marketProfile = FirstNonEmpty(
                ReadString(element, "marketProfile"),
                ReadString(element, "marketId"));
            if (!string.IsNullOrWhiteSpace(marketProfile) &&
                !string.Equals(marketProfile, ResolveCurrentMarketProfile(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var channel = ReadString(element, "channel");
            var currentChannel = ResolveConfiguration()?.Channel ?? string.Empty;
            return string.IsNullOrWhiteSpace(channel) ||
                   string.IsNullOrWhiteSpace(currentChannel) ||
                   string.Equals(channel, currentChannel, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Variant-scoped products use the "global" market and all others "cn-mainland"; this also
        /// names the global manifest file.
        /// </summary>
        private string ResolveCurrentMarketProfile()
        {
            return ProductVariantScope.RequiresVariantScopedPublicConfig(product)
                ? "global"
                : "cn-mainland";
        }

        /// <summary>
        /// The key uses only title, body and ordered name=url link pairs; id, level, version and
        /// dates are ignored, so entries with different ids but the same text collapse. Example:
        /// title "A", body "B" and link Docs→x give "A\nB\nDocs=x".
        /// </summary>
        private static string CreateStableItemKey(DesktopAnnouncementItem item)
        {
            var linkKey = string.Join(
                "|",
                (item?.Links ?? Array.Empty<DesktopAnnouncementLink>()).Select(link =>
                    (link.Name ?? string.Empty).Trim() + "=" + (link.Url ?? string.Empty).Trim()));

            return string.Join(
                "\n",
                (item?.Title ?? string.Empty).Trim(),
                (item?.Body ?? string.Empty).Trim(),
                linkKey);
        }

        /// <summary>
        /// Reads UtcNow on each call. The start is inclusive and the end exclusive, and a missing
        /// bound leaves that side open.
        /// </summary>
        private static bool IsActive(DesktopAnnouncementItem item)
        {
            var now = DateTimeOffset.UtcNow;

            if (item.StartsAtUtc.HasValue && item.StartsAtUtc.Value > now)
            {
                return false;
            }

            return item.EndsAtUtc == null || item.EndsAtUtc.Value > now;
        }

        /// <summary>
        /// Immutable holder for parsed or configured entries; Items is never null.
        /// </summary>
        private sealed class DesktopAnnouncementManifest
        {
            public DesktopAnnouncementManifest(
                IReadOnlyList<DesktopAnnouncementItem> items,
                DesktopAnnouncementItem pinned)
            {
                Items = items ?? Array.Empty<DesktopAnnouncementItem>();
                Pinned = pinned;
            }

            public IReadOnlyList<DesktopAnnouncementItem> Items { get; }
            public DesktopAnnouncementItem Pinned { get; }
            public bool HasContent => Items.Count > 0 || Pinned != null;

            /// <summary>
            /// Null and empty manifests are skipped. The first pinned entry is kept as pinned and
            /// later ones are moved into items, where they keep IsPinned and can still be chosen by
            /// ResolvePinnedItem if the first is inactive.
            /// </summary>
            public static DesktopAnnouncementManifest Merge(IEnumerable<DesktopAnnouncementManifest> manifests)
            {
                if (manifests == null)
                {
                    return Empty;
                }

                var items = new List<DesktopAnnouncementItem>();
                DesktopAnnouncementItem pinned = null;

                foreach (var manifest in manifests.Where(static m => m?.HasContent == true))
                {
                    if (manifest.Pinned != null)
                    {
                        if (pinned == null)
                        {
                            pinned = manifest.Pinned;
                        }
                        else
                        {
                            items.Add(manifest.Pinned);
                        }
                    }

                    items.AddRange(manifest.Items);
                }

                return items.Count == 0 && pinned == null
                    ? Empty
                    : new DesktopAnnouncementManifest(items, pinned);
            }

            /// <summary>
            /// Converts the built-in configuration without any scope filtering or title fallback.
            /// Links without a URL are dropped, dates that fail to parse become open bounds, and
            /// the configured pinned entry is always flagged pinned.
            /// </summary>
            public static DesktopAnnouncementManifest FromConfiguration(ProductAnnouncementConfiguration configuration)
            {
                if (configuration == null)
                {
                    return Empty;
                }

                var items = (configuration.Items ?? new List<ProductAnnouncementItem>())
                    .Select(item => new DesktopAnnouncementItem(
                        item.Id,
                        item.Title,
                        item.Body,
                        item.Level,
                        item.Version,
                        ParseDateTimeOffset(item.StartsAtUtc),
                        ParseDateTimeOffset(item.EndsAtUtc),
                        item.IsPinned,
                        (item.Links ?? new List<ProductAnnouncementLink>())
                            .Where(link => !string.IsNullOrWhiteSpace(link?.Url))
                            .Select(link => new DesktopAnnouncementLink(
                                link.Name,
                                DesktopAnnouncementService.NormalizeUrl(link.Url)))
                            .ToList()))
                    .ToList();

                DesktopAnnouncementItem pinned = configuration.Pinned == null
                    ? null
                    : new DesktopAnnouncementItem(
                        configuration.Pinned.Id,
                        configuration.Pinned.Title,
                        configuration.Pinned.Body,
                        configuration.Pinned.Level,
                        configuration.Pinned.Version,
                        ParseDateTimeOffset(configuration.Pinned.StartsAtUtc),
                        ParseDateTimeOffset(configuration.Pinned.EndsAtUtc),
                        isPinned: true,
                        (configuration.Pinned.Links ?? new List<ProductAnnouncementLink>())
                            .Where(link => !string.IsNullOrWhiteSpace(link?.Url))
                            .Select(link => new DesktopAnnouncementLink(
                                link.Name,
                                DesktopAnnouncementService.NormalizeUrl(link.Url)))
                            .ToList());

                return new DesktopAnnouncementManifest(items, pinned);
            }

            /// <summary>
            /// Parsed with the current culture and converted to UTC; a null or unparsable value
            /// gives null.
            /// </summary>
            private static DateTimeOffset? ParseDateTimeOffset(string value)
            {
                return DateTimeOffset.TryParse(value, out var parsed)
                    ? parsed.ToUniversalTime()
                    : null;
            }

            /// <summary>
            /// Shared instance with no content, so HasContent is false and Merge and the loaders
            /// drop it.
            /// </summary>
            public static DesktopAnnouncementManifest Empty { get; } =
                new DesktopAnnouncementManifest(Array.Empty<DesktopAnnouncementItem>(), null);
        }

        /// <summary>
        /// The first listed property whose value is an array wins; a property of another type is
        /// skipped and the next name is tried. On failure the out value is the default element.
        /// </summary>
        private static bool TryGetArray(
            JsonElement element,
            out JsonElement array,
            params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty(propertyName, out var candidate) &&
                    candidate.ValueKind == JsonValueKind.Array)
                {
                    array = candidate;
                    return true;
                }
            }

            array = default;
            return false;
        }

        /// <summary>
        /// A missing or non-string value reads as empty and gives null. A string without an offset
        /// is parsed as local time before the conversion to UTC.
        /// </summary>
        private static DateTimeOffset? ReadDateTimeOffset(JsonElement element, string propertyName)
        {
            var value = ReadString(element, propertyName);
            return DateTimeOffset.TryParse(value, out var parsed) ? parsed.ToUniversalTime() : null;
        }

        /// <summary>
        /// Numbers, booleans and other non-string values read as empty. The result is not trimmed.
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
        /// True only for JSON true or a string that bool.TryParse reads as true, such as "True";
        /// everything else, including numbers, is false.
        /// </summary>
        private static bool ReadBoolean(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyName, out var property))
            {
                return false;
            }

            if (property.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            return property.ValueKind == JsonValueKind.String &&
                   bool.TryParse(property.GetString(), out var parsed) &&
                   parsed;
        }

        private static string NormalizeUrl(string url)
        {
            var normalized = (url ?? string.Empty).Trim();
            return normalized.Length == 0
                ? string.Empty
                : normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                  normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? normalized
                    : "https://" + normalized;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or empty when there is none; callers put a
        /// literal last to get a fixed default.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        }
    }
}
