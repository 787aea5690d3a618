/*
 * Holds the result of a desktop update check, together with the download links and release history
 * it carries. DesktopUpdateCheckResult can only be built through its factories (NotChecked,
 * UpToDate, Available, Failed). Each factory fixes the HasChecked, Success and UpdateAvailable
 * flags and writes the user message. All four classes are immutable and turn null inputs into
 * empty strings or empty lists, so consumers never need null checks. Checks against the minimum
 * supported version use a numeric comparison that takes digit runs out of the version strings.
 */
using ZalleBex.HostClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ZalleBex.PlatformCore;

namespace ZalleBex.Shell.Desktop.Updates;

internal sealed class DesktopUpdateCheckResult
{
    /// <summary>
    /// Every string and list argument is turned into an empty value when null, so the properties
    /// are never null.
    /// </summary>
    private DesktopUpdateCheckResult(
        bool hasChecked,
        bool success,
        bool updateAvailable,
        string? currentVersion,
        string? currentBuildVersion,
        string? latestVersion,
        string? latestBuildVersion,
        string? releaseNotes,
        IReadOnlyList<DesktopUpdateDownloadLink>? downloadLinks,
        bool forceUpdate,
        bool recommendedUpdate,
        string? minSupportedVersion,
        IReadOnlyList<DesktopUpdateHistoryItem>? history,
        string message)
    {
        HasChecked = hasChecked;
        Success = success;
        UpdateAvailable = updateAvailable;
        CurrentVersion = currentVersion ?? string.Empty;
        CurrentBuildVersion = currentBuildVersion ?? string.Empty;
        LatestVersion = latestVersion ?? string.Empty;
        LatestBuildVersion = latestBuildVersion ?? string.Empty;
        ReleaseNotes = releaseNotes ?? string.Empty;
        DownloadLinks = downloadLinks ?? Array.Empty<DesktopUpdateDownloadLink>();
        ForceUpdate = forceUpdate;
        RecommendedUpdate = recommendedUpdate;
        MinSupportedVersion = minSupportedVersion ?? string.Empty;
        History = history ?? Array.Empty<DesktopUpdateHistoryItem>();
        Message = message ?? string.Empty;
    }

    public bool HasChecked { get; }

    public bool Success { get; }

    public bool UpdateAvailable { get; }

    public string CurrentVersion { get; }

    public string CurrentBuildVersion { get; }

    public string LatestVersion { get; }

    public string LatestBuildVersion { get; }

    public string ReleaseNotes { get; }

    public IReadOnlyList<DesktopUpdateDownloadLink> DownloadLinks { get; }

    public bool ForceUpdate { get; }

    public bool RecommendedUpdate { get; }

    public string MinSupportedVersion { get; }

    /// <summary>
    /// False whenever MinSupportedVersion is blank; otherwise true when CurrentVersion compares
    /// lower under CompareVersions.
    /// </summary>
    public bool CurrentBelowMinSupported => IsBelowMinSupported(CurrentVersion, MinSupportedVersion);

    public IReadOnlyList<DesktopUpdateHistoryItem> History { get; }

    public string Message { get; }

    public static DesktopUpdateCheckResult NotChecked(string currentVersion, string currentBuildVersion = "")
    {
        // NotChecked reports Success true with HasChecked false, and sets the latest version equal
        // to the current one so no update appears.
        return new DesktopUpdateCheckResult(false, true, false, currentVersion, currentBuildVersion, currentVersion, currentBuildVersion, string.Empty, Array.Empty<DesktopUpdateDownloadLink>(), false, false, string.Empty, Array.Empty<DesktopUpdateHistoryItem>(), "尚未检查更新。");
    }

    public static DesktopUpdateCheckResult UpToDate(
        string currentVersion,
        string currentBuildVersion = "",
        string latestVersion = "",
        string latestBuildVersion = "",
        string releaseNotes = "",
        IReadOnlyList<DesktopUpdateDownloadLink>? downloadLinks = null,
        bool forceUpdate = false,
        bool recommendedUpdate = false,
        string minSupportedVersion = "",
        IReadOnlyList<DesktopUpdateHistoryItem>? history = null)
    {
        // Blank latest values fall back to the current ones. UpToDate("2.1") therefore reports
        // LatestVersion "2.1".
        return new DesktopUpdateCheckResult(true, true, false, currentVersion, currentBuildVersion, string.IsNullOrWhiteSpace(latestVersion) ? currentVersion : latestVersion, string.IsNullOrWhiteSpace(latestBuildVersion) ? currentBuildVersion : latestBuildVersion, releaseNotes, downloadLinks, forceUpdate, recommendedUpdate, minSupportedVersion, history, "当前已是最新版本 " + DisplayVersion(currentVersion, currentBuildVersion) + "。");
    }

    public static DesktopUpdateCheckResult Available(
        string currentVersion,
        string currentBuildVersion,
        string latestVersion,
        string latestBuildVersion,
        string releaseNotes,
        IReadOnlyList<DesktopUpdateDownloadLink> downloadLinks,
        bool forceUpdate = false,
        bool recommendedUpdate = false,
        string minSupportedVersion = "",
        IReadOnlyList<DesktopUpdateHistoryItem>? history = null)
    {
        // Message priority: below the minimum supported version, then a forced update, then a
        // recommended update, then a plain new version. A result that is both below the minimum
        // and forced gets the minimum-version message.
        string message = "发现新版本 " + DisplayVersion(latestVersion, latestBuildVersion) + "。";
        if (IsBelowMinSupported(currentVersion, minSupportedVersion))
        {
            message = "当前版本低于最低支持版本，请更新到 " + DisplayVersion(latestVersion, latestBuildVersion) + "。";
        }
        else if (forceUpdate)
        {
            message = "发现必须更新版本 " + DisplayVersion(latestVersion, latestBuildVersion) + "。";
        }
        else if (recommendedUpdate)
        {
            message = "发现推荐更新版本 " + DisplayVersion(latestVersion, latestBuildVersion) + "。";
        }

        return new DesktopUpdateCheckResult(true, true, true, currentVersion, currentBuildVersion, latestVersion, latestBuildVersion, releaseNotes, downloadLinks, forceUpdate, recommendedUpdate, minSupportedVersion, history, message);
    }

    public static DesktopUpdateCheckResult Failed(string currentVersion, string message, string currentBuildVersion = "")
    {
        // Success is false here and HasChecked is true. A blank message is replaced by a generic
        // retry message.
        return new DesktopUpdateCheckResult(true, false, false, currentVersion, currentBuildVersion, currentVersion, currentBuildVersion, string.Empty, Array.Empty<DesktopUpdateDownloadLink>(), false, false, string.Empty, Array.Empty<DesktopUpdateHistoryItem>(), string.IsNullOrWhiteSpace(message) ? "检查更新失败，请稍后再试。" : message);
    }

    private static string DisplayVersion(string version, string buildVersion = "")
    {
        // Only the trimmed version text is shown, and "-" is shown when it is blank.
        if (!string.IsNullOrWhiteSpace(version))
        {
            return version.Trim();
        }
        return "-";
    }

    private static bool IsBelowMinSupported(string currentVersion, string minSupportedVersion)
    {
        if (string.IsNullOrWhiteSpace(minSupportedVersion))
        {
            return false;
        }

        return CompareVersions(currentVersion, minSupportedVersion) < 0;
    }

    /// <summary>
    /// Compares the numeric parts one position at a time, treating missing positions as 0. For
    /// example, "v1.10" against "1.9" gives [1,10] against [1,9], so the result is positive. When
    /// every number is equal, the versions count as equal and the result is 0.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        List<int> leftParts = ExtractVersionParts(left).ToList();
        List<int> rightParts = ExtractVersionParts(right).ToList();
        int count = Math.Max(leftParts.Count, rightParts.Count);
        for (int index = 0; index < count; index++)
        {
            int leftValue = index < leftParts.Count ? leftParts[index] : 0;
            int rightValue = index < rightParts.Count ? rightParts[index] : 0;
            if (leftValue != rightValue)
            {
                return leftValue.CompareTo(rightValue);
            }
        }

        return 0;
    }

    /// <summary>
    /// Each run of digits becomes one number, and any other characters act as separators. For
    /// example, "2.0.3-beta1" yields [2,0,3,1]. Each number is capped at 999999, so long digit runs
    /// cannot overflow int.
    /// </summary>
    private static IEnumerable<int> ExtractVersionParts(string? value)
    {
        List<int> parts = new List<int>();
        int current = 0;
        bool hasDigits = false;
        string text = value ?? string.Empty;
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (character >= '0' && character <= '9')
            {
                hasDigits = true;
                current = Math.Min(999999, (current * 10) + (character - '0'));
                continue;
            }

            if (hasDigits)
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

        // Trailing zeros are removed, so "1.0.0" gives [1] and an empty or digit-free string gives
        // an empty list.
        for (int index = parts.Count - 1; index >= 0 && parts[index] == 0; index--)
        {
            parts.RemoveAt(index);
        }

        return parts;
    }
}

internal sealed class DesktopUpdateDownloadLink
{
    public const string DirectKind = "direct";
    public const string ExternalKind = "external";

    public DesktopUpdateDownloadLink(
        string name,
        string url,
        string kind = "",
        string fileName = "",
        long? sizeBytes = null,
        string sha256 = "",
        bool primary = false,
        bool enabled = true,
        string extractionCode = "",
        string description = "")
    {
        // A blank name becomes a default label and a blank kind becomes "external". Name and kind
        // are trimmed, so " Direct " is stored as "Direct" and still counts as a direct download.
        Name = string.IsNullOrWhiteSpace(name) ? "下载地址" : name.Trim();
        Url = url ?? string.Empty;
        Kind = string.IsNullOrWhiteSpace(kind) ? ExternalKind : kind.Trim();
        FileName = fileName ?? string.Empty;
        // Zero or negative sizes are stored as null, the same as an unknown size.
        SizeBytes = sizeBytes.HasValue && sizeBytes.Value > 0 ? sizeBytes : null;
        Sha256 = sha256 ?? string.Empty;
        Primary = primary;
        Enabled = enabled;
        ExtractionCode = extractionCode ?? string.Empty;
        Description = description ?? string.Empty;
    }

    public string Name { get; }

    public string Url { get; }

    public string Kind { get; }

    public string FileName { get; }

    public long? SizeBytes { get; }

    public string Sha256 { get; }

    public bool Primary { get; }

    public bool Enabled { get; }

    public string ExtractionCode { get; }

    public string Description { get; }

    /// <summary>
    /// Kind is matched case-insensitively, so only a kind equal to "direct" counts as a direct
    /// download and every other value does not.
    /// </summary>
    public bool IsDirectDownload => string.Equals(Kind, DirectKind, StringComparison.OrdinalIgnoreCase);
}

internal sealed class DesktopUpdateHistoryItem
{
    /// <summary>
    /// The two dates stay nullable, while every string and the section list are turned into empty
    /// values when null.
    /// </summary>
    public DesktopUpdateHistoryItem(
        string version,
        string title,
        DateTimeOffset? publishedAtUtc,
        DateTimeOffset? updatedAtUtc,
        string summary,
        IReadOnlyList<DesktopUpdateHistorySection> sections)
    {
        Version = version ?? string.Empty;
        Title = title ?? string.Empty;
        PublishedAtUtc = publishedAtUtc;
        UpdatedAtUtc = updatedAtUtc;
        Summary = summary ?? string.Empty;
        Sections = sections ?? Array.Empty<DesktopUpdateHistorySection>();
    }

    public string Version { get; }

    public string Title { get; }

    public DateTimeOffset? PublishedAtUtc { get; }

    public DateTimeOffset? UpdatedAtUtc { get; }

    public string Summary { get; }

    public IReadOnlyList<DesktopUpdateHistorySection> Sections { get; }
}

internal sealed class DesktopUpdateHistorySection
{
    /// <summary>
    /// A null item list becomes an empty array, so consumers can loop over it without a null check.
    /// </summary>
    public DesktopUpdateHistorySection(string type, string title, IReadOnlyList<string> items)
    {
        Type = type ?? string.Empty;
        Title = title ?? string.Empty;
        Items = items ?? Array.Empty<string>();
    }

    public string Type { get; }

    public string Title { get; }

    public IReadOnlyList<string> Items { get; }
}
