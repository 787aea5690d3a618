/*
 * Decides whether a newer release is available and tracks which release the user has already seen
 * or been prompted about. CheckAsync loads a release description through LoadManifestAsync, which
 * prefers a remote JSON document and falls back to the update configuration built into the product
 * manifest. ParseManifest or FromConfiguration turns either source into a private
 * DesktopUpdateManifest. CompareVersions then ranks the latest and minimum versions against the
 * running one and produces a DesktopUpdateCheckResult. Per-product settings remember the last
 * check, the seen release and the prompted release as "version|build" keys, so the Mark* calls and
 * the HasUnseen* queries work on shared stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Updates;

/// <summary>
/// Holds no cached check result of its own; apart from AutomaticCheckEnabled, every query reloads
/// the settings store, so results written by one instance are visible to the next Load.
/// </summary>
internal sealed class DesktopUpdateService
{
    private readonly ProductDefinition product;
    /// <summary>
    /// Scoped by product id and user-data variant id, so separate products and variants keep
    /// separate seen, prompted and last-check records.
    /// </summary>
    private readonly DesktopUpdateSettingsStore settingsStore;
    /// <summary>
    /// Asked on every check (it always revalidates), so a manual or automatic check always asks for fresh
    /// remote text rather than accepting an earlier copy as is.
    /// </summary>
    private readonly DesktopRemoteTextCache textCache;

    public DesktopUpdateService(ProductDefinition product)
    {
        // The product is required because every version, display name, update URL and variant
        // check below is read from it.
        this.product = product ?? throw new ArgumentNullException(nameof(product));
        // A product without a manifest still gets a store, keyed by an empty product id.
        settingsStore = new DesktopUpdateSettingsStore(
            product.Manifest?.ProductId ?? string.Empty,
            ProductVariantScope.ResolveUserDataVariantId(product));
        textCache = new DesktopRemoteTextCache(product, "updates");
        // Read once here; afterwards the property changes only through SetAutomaticCheckEnabled,
        // which also persists the new value.
        AutomaticCheckEnabled = settingsStore.LoadAutomaticCheckEnabled();
    }

    public string CurrentVersion => ProductVersionResolver.ResolveDisplayVersion(product.Manifest);

    public string CurrentBuildVersion => ProductVersionResolver.ResolveBuildVersion(product.Manifest);

    /// <summary>
    /// Takes the first of these names that is not blank, trimmed, ending in a fixed built-in name,
    /// so the result is never empty.
    /// </summary>
    public string ProductDisplayName => FirstNonEmpty(
        product.Manifest?.DisplayName,
        product.Surface?.DisplayName,
        product.Manifest?.ProductId,
        "鸣叶月游戏助手");

    public bool AutomaticCheckEnabled { get; private set; }

    /// <summary>
    /// Loads from the store on every access, so callers should keep the returned snapshot instead
    /// of reading this property repeatedly.
    /// </summary>
    public DesktopUpdateSettingsStore.UpdateSettingsSnapshot SettingsSnapshot => settingsStore.Load();

    public void SetAutomaticCheckEnabled(bool enabled)
    {
        // The in-memory flag is set before saving, so the property reflects the new choice even if
        // persisting it fails.
        AutomaticCheckEnabled = enabled;
        settingsStore.SaveAutomaticCheckEnabled(enabled);
    }

    public bool HasUnseenUpdate(DesktopUpdateCheckResult result)
    {
        // Failed and up-to-date results, and null, never count as unseen.
        if (result?.UpdateAvailable != true)
        {
            return false;
        }

        var updateKey = CreateUpdateKey(result);
        // An empty key means neither a latest nor a current version was known, so the update
        // cannot be matched against the stored seen key and is treated as new.
        if (string.IsNullOrWhiteSpace(updateKey))
        {
            return true;
        }

        var snapshot = settingsStore.Load();
        // Keys are compared without regard to case, so "1.2-RC|57" and "1.2-rc|57" count as the
        // same release.
        return !string.Equals(snapshot.LastSeenUpdateKey, updateKey, StringComparison.OrdinalIgnoreCase);
    }

    public bool HasUnseenLastUpdate()
    {
        var snapshot = settingsStore.Load();
        // Works from the last check saved by MarkCheckCompleted rather than from a live result, so
        // it can answer before any network check in this session.
        if (!snapshot.LastCheckUpdateAvailable)
        {
            return false;
        }

        // Builds the key from the stored build version as saved, without the fallback to the
        // version that the result-based overload of CreateUpdateKey applies.
        var updateKey = CreateUpdateKey(snapshot.LastCheckLatestVersion, snapshot.LastCheckLatestBuildVersion);
        // Unlike HasUnseenUpdate, a blank key here yields false, so a stored check without a
        // version never counts as unseen.
        return !string.IsNullOrWhiteSpace(updateKey) &&
               !string.Equals(snapshot.LastSeenUpdateKey, updateKey, StringComparison.OrdinalIgnoreCase);
    }

    public bool ShouldPromptForUpdate(DesktopUpdateCheckResult result)
    {
        // Prompting depends only on the seen key; a key saved by MarkPromptedUpdate does not stop
        // a later prompt for the same release.
        return HasUnseenUpdate(result);
    }

    public void MarkAutomaticCheckCompleted(DateTimeOffset checkedAtUtc)
    {
        // Records only the time of the check, leaving the stored last check result as it was.
        settingsStore.SaveLastCheckedAt(checkedAtUtc);
    }

    public void MarkCheckCompleted(DesktopUpdateCheckResult result, DateTimeOffset checkedAtUtc)
    {
        // The stored result is what HasUnseenLastUpdate and MarkLastUpdateSeen read later.
        settingsStore.SaveLastCheckResult(result, checkedAtUtc);
    }

    public void MarkPromptedUpdate(DesktopUpdateCheckResult result, DateTimeOffset promptedAtUtc)
    {
        // A result with no usable version yields an empty key and is not recorded.
        var updateKey = CreateUpdateKey(result);
        if (!string.IsNullOrWhiteSpace(updateKey))
        {
            settingsStore.SavePromptedUpdate(updateKey, promptedAtUtc);
        }
    }

    /// <summary>
    /// Once saved, HasUnseenUpdate returns false for any result that builds the same key, until a
    /// result with a different version or build arrives.
    /// </summary>
    public void MarkUpdateSeen(DesktopUpdateCheckResult result, DateTimeOffset seenAtUtc)
    {
        var updateKey = CreateUpdateKey(result);
        if (!string.IsNullOrWhiteSpace(updateKey))
        {
            settingsStore.SaveSeenUpdate(updateKey, seenAtUtc);
        }
    }

    public void MarkLastUpdateSeen(DateTimeOffset seenAtUtc)
    {
        // Marks the release from the last stored check as seen, and does nothing when that check
        // found no update.
        var snapshot = settingsStore.Load();
        if (!snapshot.LastCheckUpdateAvailable)
        {
            return;
        }

        var updateKey = CreateUpdateKey(snapshot.LastCheckLatestVersion, snapshot.LastCheckLatestBuildVersion);
        if (!string.IsNullOrWhiteSpace(updateKey))
        {
            settingsStore.SaveSeenUpdate(updateKey, seenAtUtc);
        }
    }

    public async Task<DesktopUpdateCheckResult> CheckAsync()
    {
        // Captured before the try block so the failure result can still report the running version
        // and build.
        var currentVersion = CurrentVersion;
        var currentBuildVersion = CurrentBuildVersion;

        try
        {
            // LoadManifestAsync throws when no usable description exists; the catch below turns
            // that into a failed result.
            var manifest = await LoadManifestAsync().ConfigureAwait(false);
            // A description without a latest version falls back to the running version, so the
            // comparison below is then equal and only the build version or the minimum version can
            // report an update.
            var latestVersion = FirstNonEmpty(manifest.LatestVersion, currentVersion);
            var latestBuildVersion = manifest.LatestBuildVersion;
            // An update is also reported when the running version is below the minimum supported
            // one, even if it is not older than the advertised latest version.
            var available = IsUpdateAvailable(latestVersion, latestBuildVersion, currentVersion, currentBuildVersion) ||
                            IsBelowMinSupported(currentVersion, manifest.MinSupportedVersion);

            return available
                ? DesktopUpdateCheckResult.Available(
                    currentVersion,
                    currentBuildVersion,
                    latestVersion,
                    latestBuildVersion,
                    manifest.ReleaseNotes,
                    manifest.DownloadLinks,
                    manifest.ForceUpdate,
                    manifest.RecommendedUpdate,
                    manifest.MinSupportedVersion,
                    manifest.History)
                : DesktopUpdateCheckResult.UpToDate(
                    currentVersion,
                    currentBuildVersion,
                    latestVersion,
                    latestBuildVersion,
                    manifest.ReleaseNotes,
                    manifest.DownloadLinks,
                    manifest.ForceUpdate,
                    manifest.RecommendedUpdate,
                    manifest.MinSupportedVersion,
                    manifest.History);
        }
        catch
        {
            // Any exception, whether from the network, JSON parsing or a variant mismatch, ends
            // here as a failed result with a fixed message; the exception itself is not kept.
            return DesktopUpdateCheckResult.Failed(currentVersion, "检查更新失败，请稍后再试。", currentBuildVersion);
        }
    }

    private async Task<DesktopUpdateManifest> LoadManifestAsync()
    {
        var configuration = product.Manifest?.Updates;
        // The environment variable takes priority over the manifest URL in the product
        // configuration.
        var manifestUrl = FirstNonEmpty(
            Environment.GetEnvironmentVariable("ZALLEBEX_UPDATE_MANIFEST_URL"),
            configuration?.ManifestUrl);
        // Without any URL, the built-in configuration is used even when it holds no update data;
        // FromConfiguration then at least supplies the running version.
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return DesktopUpdateManifest.FromConfiguration(configuration, CurrentVersion, CurrentBuildVersion);
        }

        // The URL is normalized first, so a configured value without a scheme is fetched over
        // https.
        var result = await textCache.GetStringAsync(NormalizeUrl(manifestUrl))
            .ConfigureAwait(false);
        // When the download fails, the built-in description is used only if it actually carries
        // release data; otherwise the check fails instead of silently reporting that the product
        // is up to date.
        if (!result.Success)
        {
            var configurationManifest = DesktopUpdateManifest.FromConfiguration(configuration, CurrentVersion, CurrentBuildVersion);
            if (HasConfigurationUpdateMetadata(configuration))
            {
                return configurationManifest;
            }

            throw new InvalidOperationException("Update manifest unavailable.");
        }

        try
        {
            // Parsing throws for empty text, a non-object root, another variant's description or
            // one without any release data; all of these go to the catch below.
            var manifest = ParseManifest(result.Text);
            DesktopTraceWriter.Write(
                nameof(DesktopUpdateService),
                "Loaded remote update manifest latestVersion = " +
                manifest.LatestVersion +
                " latestBuildVersion = " +
                manifest.LatestBuildVersion +
                " historyCount = " +
                manifest.History.Count +
                " fromCache = " +
                result.FromCache);
            return manifest;
        }
        catch (Exception exception)
        {
            // The reason the remote text was rejected is traced before the fallback or rethrow.
            DesktopTraceWriter.Write(
                nameof(DesktopUpdateService),
                "Remote update manifest ignored: " + exception.Message);
            var configurationManifest = DesktopUpdateManifest.FromConfiguration(configuration, CurrentVersion, CurrentBuildVersion);
            if (HasConfigurationUpdateMetadata(configuration))
            {
                return configurationManifest;
            }

            // A bare rethrow keeps the original exception for CheckAsync, which turns it into a
            // failed result.
            throw;
        }
    }

    private DesktopUpdateManifest ParseManifest(string json)
    {
        // Whitespace-only text is rejected here rather than left to the JSON parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidOperationException("Update manifest is empty.");
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Update manifest root is not an object.");
        }

        // Documents with no variant marking are accepted because allowNeutral is true; the
        // configured update channel, or an empty string, is passed along for the match.
        if (!ProductVariantScope.IsManifestForCurrentVariant(
                root,
                product,
                product.Manifest?.Updates?.Channel ?? string.Empty,
                allowNeutral: true))
        {
            throw new InvalidOperationException("Update manifest is not for this product variant.");
        }

        // Each field accepts several property names, with the first non-blank one winning, e.g.
        // "latestVersion" is used before "version".
        var latestVersion = FirstNonEmpty(
            ReadString(root, "latestVersion"),
            ReadString(root, "version"));
        var latestBuildVersion = FirstNonEmpty(
            ReadString(root, "latestBuildVersion"),
            ReadString(root, "buildVersion"),
            ReadString(root, "latestBuild"));
        var releaseNotes = FirstNonEmpty(
            ReadString(root, "releaseNotes"),
            ReadString(root, "notes"));
        // Missing or unreadable flags default to false.
        var forceUpdate = ReadBoolean(root, "forceUpdate");
        var recommendedUpdate = ReadBoolean(root, "recommendedUpdate");
        var minSupportedVersion = ReadString(root, "minSupportedVersion");
        // Both readers are lazy iterators, so ToList runs them fully here while the JsonDocument
        // is still alive; it is disposed when this method returns.
        var downloadLinks = ReadDownloadLinks(root).ToList();
        var history = ReadHistory(root).ToList();
        var manifest = new DesktopUpdateManifest(
            latestVersion,
            latestBuildVersion,
            releaseNotes,
            downloadLinks,
            forceUpdate,
            recommendedUpdate,
            minSupportedVersion,
            history);

        // A document that parses but carries no version, notes, minimum version, link or history
        // entry is treated as unusable, so the configured fallback can apply.
        if (!manifest.HasUpdateMetadata)
        {
            throw new InvalidOperationException("Update manifest has no update metadata.");
        }

        return manifest;
    }

    /// <summary>
    /// Yields the enabled links from the "downloadLinks" array followed by one link for a top-level
    /// download page URL if present; the manifest constructor later reorders them.
    /// </summary>
    private static IEnumerable<DesktopUpdateDownloadLink> ReadDownloadLinks(JsonElement root)
    {
        if (root.TryGetProperty("downloadLinks", out var links) && links.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in links.EnumerateArray())
            {
                // Non-object entries are skipped rather than failing the whole document.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A link without a name or label gets a fixed default label.
                var name = FirstNonEmpty(
                    ReadString(item, "name"),
                    ReadString(item, "label"),
                    "下载地址");
                var url = FirstNonEmpty(
                    ReadString(item, "url"),
                    ReadString(item, "href"));
                // A link is enabled unless "enabled" is false or "false"; disabled links and links
                // without a url or href are dropped.
                if (!ReadBoolean(item, "enabled", defaultValue: true) || string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }

                // Kind defaults to "external"; a size appears only when positive, so zero or a
                // negative number gives null.
                yield return new DesktopUpdateDownloadLink(
                    name,
                    NormalizeUrl(url),
                    FirstNonEmpty(ReadString(item, "kind"), "external"),
                    FirstNonEmpty(ReadString(item, "fileName"), ReadString(item, "filename")),
                    ReadNullableInt64(item, "sizeBytes"),
                    ReadString(item, "sha256"),
                    ReadBoolean(item, "primary"),
                    enabled: true,
                    extractionCode: FirstNonEmpty(ReadString(item, "extractionCode"), ReadString(item, "extractCode")),
                    description: FirstNonEmpty(ReadString(item, "description"), ReadString(item, "hint")));
            }
        }

        // Added even when the array already produced links, so a document can list individual
        // files plus a general download page.
        var fallbackUrl = FirstNonEmpty(
            ReadString(root, "downloadPageUrl"),
            ReadString(root, "downloadUrl"),
            ReadString(root, "url"));
        if (!string.IsNullOrWhiteSpace(fallbackUrl))
        {
            yield return new DesktopUpdateDownloadLink(
                "下载页面",
                NormalizeUrl(fallbackUrl),
                "external",
                string.Empty,
                null,
                string.Empty,
                false,
                enabled: true,
                extractionCode: string.Empty,
                description: string.Empty);
        }
    }

    /// <summary>
    /// Yields release history entries from the "history" array; a missing or non-array property
    /// gives an empty history rather than an error.
    /// </summary>
    private static IEnumerable<DesktopUpdateHistoryItem> ReadHistory(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("history", out var historyElement))
        {
            yield break;
        }

        if (historyElement.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        // Entries are kept when "enabled" is absent or true, matching the rule used for download
        // links.
        foreach (var item in historyElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !ReadBoolean(item, "enabled", defaultValue: true))
            {
                continue;
            }

            var version = FirstNonEmpty(ReadString(item, "version"), ReadString(item, "latestVersion"));
            var title = FirstNonEmpty(ReadString(item, "title"), ReadString(item, "headline"));
            var summary = FirstNonEmpty(
                ReadString(item, "summary"),
                ReadString(item, "releaseNotes"),
                ReadString(item, "notes"),
                ReadString(item, "body"));
            var sections = ReadHistorySections(item).ToList();
            // An entry with no version, title, summary or non-empty section carries nothing to
            // show and is skipped.
            if (string.IsNullOrWhiteSpace(version) &&
                string.IsNullOrWhiteSpace(title) &&
                string.IsNullOrWhiteSpace(summary) &&
                sections.Count == 0)
            {
                continue;
            }

            yield return new DesktopUpdateHistoryItem(
                version,
                title,
                ReadDateTimeOffset(item, "publishedAtUtc"),
                ReadDateTimeOffset(item, "updatedAtUtc"),
                summary,
                sections);
        }
    }

    /// <summary>
    /// Reads "sections", or "groups" if that is absent, and drops any section whose item list comes
    /// out empty.
    /// </summary>
    private static IEnumerable<DesktopUpdateHistorySection> ReadHistorySections(JsonElement itemElement)
    {
        if (!TryGetArray(itemElement, out var sectionsElement, "sections", "groups"))
        {
            yield break;
        }

        foreach (var sectionElement in sectionsElement.EnumerateArray())
        {
            if (sectionElement.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A section whose items are all blank or non-string ends up with no items and is
            // skipped below.
            var items = ReadStringArray(sectionElement, "items", "changes").ToList();
            if (items.Count == 0)
            {
                continue;
            }

            yield return new DesktopUpdateHistorySection(
                ReadString(sectionElement, "type"),
                FirstNonEmpty(ReadString(sectionElement, "title"), ReadString(sectionElement, "name")),
                items);
        }
    }

    /// <summary>
    /// Uses the first listed property that holds an array and ignores later ones, e.g. with
    /// "items": [] and "changes": ["x"] nothing is yielded because "items" matched first.
    /// </summary>
    private static IEnumerable<string> ReadStringArray(JsonElement element, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(propertyName, out var value) ||
                value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var text = item.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    yield return text.Trim();
                }
            }

            // The break stops after the first array property even if it produced no strings.
            break;
        }
    }

    /// <summary>
    /// Returns the first of the listed properties whose value is an array; non-object elements and
    /// other value kinds never match.
    /// </summary>
    private static bool TryGetArray(JsonElement element, out JsonElement array, params string[] propertyNames)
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
    /// Accepts a positive JSON integer or a string holding one, so both 1024 and "1024" give 1024,
    /// while 0, -5, 1.5 or "abc" give null.
    /// </summary>
    private static long? ReadNullableInt64(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number > 0)
        {
            return number;
        }

        // The string case reuses the number variable from the out declaration above.
        return value.ValueKind == JsonValueKind.String &&
               long.TryParse(value.GetString(), out number) &&
               number > 0
            ? number
            : null;
    }

    /// <summary>
    /// Returns an empty string for a missing property, a non-string value such as a number, or a
    /// non-object element, so callers never see null.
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
    /// Missing properties and unreadable values both fall back to the caller's default, which
    /// matters for "enabled" where that default is true.
    /// </summary>
    private static bool ReadBoolean(JsonElement element, string propertyName, bool defaultValue = false)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value))
        {
            return defaultValue;
        }

        // Strings are parsed with bool.TryParse, so "true" and "False" are accepted regardless of
        // case, while 1, "yes" or null fall to the default.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var stringValue) => stringValue,
            _ => defaultValue,
        };
    }

    /// <summary>
    /// A missing or non-string property reads as an empty string, which does not parse and gives
    /// null; parsed values are converted to UTC.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(JsonElement element, string propertyName)
    {
        return DateTimeOffset.TryParse(
            ReadString(element, propertyName),
            out var value)
            ? value.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Mirrors HasUpdateMetadata for the raw configuration, so ForceUpdate or RecommendedUpdate
    /// alone does not make the built-in data count as a fallback.
    /// </summary>
    private static bool HasConfigurationUpdateMetadata(ProductUpdateConfiguration? configuration)
    {
        if (configuration == null)
        {
            return false;
        }

        // Links and history entries count when their Enabled flag is true or null, and a link also
        // needs a non-blank URL.
        return !string.IsNullOrWhiteSpace(configuration.LatestVersion) ||
               !string.IsNullOrWhiteSpace(configuration.LatestBuildVersion) ||
               !string.IsNullOrWhiteSpace(configuration.ReleaseNotes) ||
               !string.IsNullOrWhiteSpace(configuration.MinSupportedVersion) ||
               configuration.DownloadLinks?.Any(link =>
                   (link?.Enabled ?? true) && !string.IsNullOrWhiteSpace(link?.Url)) == true ||
               configuration.History?.Any(item => item?.Enabled ?? true) == true;
    }

    /// <summary>
    /// Compares numeric runs one by one, padding the shorter list with zeros, so "1.10" is newer
    /// than "1.9" because 10 &gt; 9 in the second part.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        var leftParts = ExtractVersionParts(left).ToList();
        var rightParts = ExtractVersionParts(right).ToList();
        var partCount = Math.Max(leftParts.Count, rightParts.Count);
        for (var index = 0; index < partCount; index++)
        {
            var leftValue = index < leftParts.Count ? leftParts[index] : 0;
            var rightValue = index < rightParts.Count ? rightParts[index] : 0;
            if (leftValue != rightValue)
            {
                return leftValue.CompareTo(rightValue);
            }
        }

        // When all numeric parts match, as for "1.2" and "1.2.0" (both reduce to [1, 2]), the
        // versions are treated as equal.
        return 0;
    }

    /// <summary>
    /// A higher version means an update and a lower one means none; only on an equal version does
    /// the build decide.
    /// </summary>
    private static bool IsUpdateAvailable(
        string latestVersion,
        string latestBuildVersion,
        string currentVersion,
        string currentBuildVersion)
    {
        var versionComparison = CompareVersions(latestVersion, currentVersion);
        if (versionComparison > 0)
        {
            return true;
        }

        if (versionComparison < 0)
        {
            return false;
        }

        // With equal versions, the latest build is compared with the running build, or with the
        // running version if no build is known, e.g. "1.2"/"57" against "1.2"/"56" reports an
        // update.
        return !string.IsNullOrWhiteSpace(latestBuildVersion) &&
               CompareVersions(latestBuildVersion, FirstNonEmpty(currentBuildVersion, currentVersion)) > 0;
    }

    /// <summary>
    /// A blank minimum version never forces an update.
    /// </summary>
    private static bool IsBelowMinSupported(string currentVersion, string minSupportedVersion)
    {
        return !string.IsNullOrWhiteSpace(minSupportedVersion) &&
               CompareVersions(currentVersion, minSupportedVersion) < 0;
    }

    /// <summary>
    /// Splits text into runs of digits, treating any other character as a separator, e.g.
    /// "v2.3-beta4" gives [2, 3, 4].
    /// </summary>
    private static IEnumerable<int> ExtractVersionParts(string value)
    {
        var parts = new List<int>();
        var current = 0;
        var hasDigits = false;
        foreach (var character in value ?? string.Empty)
        {
            if (character >= '0' && character <= '9')
            {
                hasDigits = true;
                // Each part is capped at 999999, so very long digit runs cannot overflow int and
                // compare equal once past the cap.
                current = Math.Min(999999, current * 10 + (character - '0'));
            }
            else if (hasDigits)
            {
                parts.Add(current);
                current = 0;
                hasDigits = false;
            }
        }

        if (hasDigits)
        {
            parts.Add(current);
        }

        // Trailing zero parts are dropped so "1.0.0" and "1" both become [1]; "0.0" becomes an
        // empty list.
        while (parts.Count > 0 && parts[parts.Count - 1] == 0)
        {
            parts.RemoveAt(parts.Count - 1);
        }

        return parts;
    }

    private static string NormalizeUrl(string? url)
    {
        var trimmed = (url ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + trimmed;
        }

        return trimmed;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none is; a null array also gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Builds the key for a check result; a missing latest version falls back to the current one
    /// and a missing build to the version, so "1.2" with no build gives "1.2|1.2".
    /// </summary>
    private static string CreateUpdateKey(DesktopUpdateCheckResult? result)
    {
        if (result == null)
        {
            return string.Empty;
        }

        var latestVersion = FirstNonEmpty(result.LatestVersion, result.CurrentVersion);
        var latestBuildVersion = FirstNonEmpty(result.LatestBuildVersion, latestVersion);
        return CreateUpdateKey(latestVersion, latestBuildVersion);
    }

    /// <summary>
    /// Joins version and build with "|", e.g. "1.2|57"; a blank version gives an empty key, which
    /// callers treat as "cannot be recorded".
    /// </summary>
    private static string CreateUpdateKey(string? latestVersion, string? latestBuildVersion)
    {
        return string.IsNullOrWhiteSpace(latestVersion)
            ? string.Empty
            : latestVersion + "|" + latestBuildVersion;
    }

    /// <summary>
    /// Normalized release description shared by the remote and configured sources; constructed
    /// values never hold null strings or lists, and links and history are already filtered and
    /// ordered.
    /// </summary>
    private sealed class DesktopUpdateManifest
    {
        public DesktopUpdateManifest(
            string latestVersion,
            string latestBuildVersion,
            string releaseNotes,
            IReadOnlyList<DesktopUpdateDownloadLink> downloadLinks,
            bool forceUpdate,
            bool recommendedUpdate,
            string minSupportedVersion,
            IReadOnlyList<DesktopUpdateHistoryItem> history)
        {
            LatestVersion = latestVersion ?? string.Empty;
            LatestBuildVersion = latestBuildVersion ?? string.Empty;
            ReleaseNotes = releaseNotes ?? string.Empty;
            // Primary links come first, then the rest by name ignoring case, so the fallback
            // download page link sorts among non-primary links by its label.
            DownloadLinks = (downloadLinks ?? Array.Empty<DesktopUpdateDownloadLink>())
                .Where(link => link?.Enabled ?? true)
                .OrderByDescending(link => link.Primary)
                .ThenBy(link => link.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            ForceUpdate = forceUpdate;
            RecommendedUpdate = recommendedUpdate;
            MinSupportedVersion = minSupportedVersion ?? string.Empty;
            // Runs after LatestVersion and ReleaseNotes are set because it may build a history
            // entry from them.
            History = NormalizeHistory(history, LatestVersion, ReleaseNotes);
        }

        public string LatestVersion { get; }

        public string LatestBuildVersion { get; }

        public string ReleaseNotes { get; }

        public IReadOnlyList<DesktopUpdateDownloadLink> DownloadLinks { get; }

        public bool ForceUpdate { get; }

        public bool RecommendedUpdate { get; }

        public string MinSupportedVersion { get; }

        public IReadOnlyList<DesktopUpdateHistoryItem> History { get; }

        /// <summary>
        /// Any one non-blank field, link or history entry is enough for the description to count as
        /// usable.
        /// </summary>
        public bool HasUpdateMetadata =>
            !string.IsNullOrWhiteSpace(LatestVersion) ||
            !string.IsNullOrWhiteSpace(LatestBuildVersion) ||
            !string.IsNullOrWhiteSpace(ReleaseNotes) ||
            !string.IsNullOrWhiteSpace(MinSupportedVersion) ||
            DownloadLinks.Count > 0 ||
            History.Count > 0;

        public static DesktopUpdateManifest Empty { get; } = new(
            string.Empty,
            string.Empty,
            string.Empty,
            Array.Empty<DesktopUpdateDownloadLink>(),
            false,
            false,
            string.Empty,
            Array.Empty<DesktopUpdateHistoryItem>());

        /// <summary>
        /// Builds a description from the product's own update configuration; a missing latest
        /// version falls back to the running version, so the comparison then finds nothing newer
        /// unless the build or minimum version differs.
        /// </summary>
        public static DesktopUpdateManifest FromConfiguration(
            ProductUpdateConfiguration? configuration,
            string currentVersion,
            string currentBuildVersion)
        {
            // Without configuration, only the running version is set, so HasUpdateMetadata is
            // still true when that version is known.
            if (configuration == null)
            {
                return new DesktopUpdateManifest(
                    currentVersion,
                    string.Empty,
                    string.Empty,
                    Array.Empty<DesktopUpdateDownloadLink>(),
                    false,
                    false,
                    string.Empty,
                    Array.Empty<DesktopUpdateHistoryItem>());
            }

            // Links without a URL or explicitly disabled are dropped, and URLs are normalized the
            // same way as remote ones.
            var downloadLinks = (configuration.DownloadLinks ?? new List<ProductUpdateDownloadLink>())
                .Where(link => (link?.Enabled ?? true) && !string.IsNullOrWhiteSpace(link?.Url))
                .Select(link => new DesktopUpdateDownloadLink(
                    link.Name,
                    DesktopUpdateService.NormalizeUrl(link.Url),
                    link.Kind,
                    link.FileName,
                    link.SizeBytes,
                    link.Sha256,
                    link.Primary,
                    link.Enabled,
                    link.ExtractionCode,
                    link.Description))
                .ToList();

            return new DesktopUpdateManifest(
                DesktopUpdateService.FirstNonEmpty(configuration.LatestVersion, currentVersion),
                configuration.LatestBuildVersion ?? string.Empty,
                configuration.ReleaseNotes ?? string.Empty,
                downloadLinks,
                configuration.ForceUpdate,
                configuration.RecommendedUpdate,
                configuration.MinSupportedVersion,
                ReadConfigurationHistory(configuration.History));
        }

        /// <summary>
        /// Converts configured history entries, skipping those explicitly disabled, trimming
        /// section items and dropping sections left without items.
        /// </summary>
        private static IReadOnlyList<DesktopUpdateHistoryItem> ReadConfigurationHistory(
            IReadOnlyList<ProductUpdateHistoryItem>? history)
        {
            return (history ?? Array.Empty<ProductUpdateHistoryItem>())
                .Where(item => item?.Enabled ?? true)
                .Select(item => new DesktopUpdateHistoryItem(
                    item.Version,
                    item.Title,
                    ParseDateTimeOffset(item.PublishedAtUtc),
                    ParseDateTimeOffset(item.UpdatedAtUtc),
                    item.Summary,
                    (item.Sections ?? new List<ProductUpdateHistorySection>())
                        .Select(section => new DesktopUpdateHistorySection(
                            section.Type,
                            section.Title,
                            (section.Items ?? new List<string>())
                                .Where(value => !string.IsNullOrWhiteSpace(value))
                                .Select(value => value.Trim())
                                .ToList()))
                        .Where(section => section.Items.Count > 0)
                        .ToList()))
                .ToList();
        }

        /// <summary>
        /// Orders entries newest first by publish date, then update date; undated entries go last,
        /// and ties fall back to descending version text.
        /// </summary>
        private static IReadOnlyList<DesktopUpdateHistoryItem> NormalizeHistory(
            IReadOnlyList<DesktopUpdateHistoryItem> history,
            string latestVersion,
            string releaseNotes)
        {
            var normalized = (history ?? Array.Empty<DesktopUpdateHistoryItem>())
                .Where(item => item != null)
                .OrderByDescending(item => item.PublishedAtUtc ?? item.UpdatedAtUtc ?? DateTimeOffset.MinValue)
                .ThenByDescending(item => item.Version, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A non-empty history is returned as is; without history or release notes the empty
            // list is returned.
            if (normalized.Count > 0 || string.IsNullOrWhiteSpace(releaseNotes))
            {
                return normalized;
            }

            // Without history, the release notes become one entry titled with the latest version,
            // or with a fixed label when no version is known.
            return new[]
            {
                new DesktopUpdateHistoryItem(
                    latestVersion,
                    string.IsNullOrWhiteSpace(latestVersion) ? "当前版本" : "版本 " + latestVersion.Trim(),
                    null,
                    null,
                    releaseNotes,
                    Array.Empty<DesktopUpdateHistorySection>()),
            };
        }

        /// <summary>
        /// Null or unparseable text gives null; parsed values are converted to UTC, matching
        /// ReadDateTimeOffset for remote documents.
        /// </summary>
        private static DateTimeOffset? ParseDateTimeOffset(string? value)
        {
            return DateTimeOffset.TryParse(value, out var parsed)
                ? parsed.ToUniversalTime()
                : null;
        }
    }
}
