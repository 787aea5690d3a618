/*
 * Keeps one product's update preferences and history in a small JSON file under the user data
 * root: whether automatic checks run, when the last check ran and what it found, and which
 * release the user has seen or been prompted about (as "version|build" keys). Every call reads or
 * rewrites the whole file; a missing or unreadable file reads as defaults, and write errors are
 * swallowed, so update bookkeeping never fails a check.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop.Updates;

internal sealed class DesktopUpdateSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly string path;
    private readonly object syncRoot = new object();

    public DesktopUpdateSettingsStore(string productId, string userDataVariantId)
    {
        path = Path.Combine(
            PlatformStoragePaths.UserDataRoot,
            string.IsNullOrWhiteSpace(productId) ? "default" : productId.Trim(),
            userDataVariantId?.Trim() ?? string.Empty,
            "settings",
            "update-settings.json");
    }

    public UpdateSettingsSnapshot Load()
    {
        lock (syncRoot)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<UpdateSettingsSnapshot>(File.ReadAllText(path, Encoding.UTF8), JsonOptions) ?? new UpdateSettingsSnapshot()
                    : new UpdateSettingsSnapshot();
            }
            catch
            {
                return new UpdateSettingsSnapshot();
            }
        }
    }

    public bool LoadAutomaticCheckEnabled() => Load().AutomaticCheckEnabled;

    public void SaveAutomaticCheckEnabled(bool enabled) => Update(settings => settings.AutomaticCheckEnabled = enabled);

    public void SaveLastCheckedAt(DateTimeOffset checkedAtUtc) => Update(settings => settings.LastCheckedAtUtc = checkedAtUtc.ToUniversalTime());

    public void SaveLastCheckResult(DesktopUpdateCheckResult result, DateTimeOffset checkedAtUtc)
    {
        Update(settings =>
        {
            settings.LastCheckedAtUtc = checkedAtUtc.ToUniversalTime();
            settings.LastCheckUpdateAvailable = result?.UpdateAvailable == true;
            settings.LastCheckLatestVersion = result?.LatestVersion ?? string.Empty;
            settings.LastCheckLatestBuildVersion = result?.LatestBuildVersion ?? string.Empty;
        });
    }

    public void SavePromptedUpdate(string updateKey, DateTimeOffset promptedAtUtc)
    {
        Update(settings =>
        {
            settings.LastPromptedUpdateKey = updateKey ?? string.Empty;
            settings.LastPromptedAtUtc = promptedAtUtc.ToUniversalTime();
        });
    }

    public void SaveSeenUpdate(string updateKey, DateTimeOffset seenAtUtc)
    {
        Update(settings =>
        {
            settings.LastSeenUpdateKey = updateKey ?? string.Empty;
            settings.LastSeenAtUtc = seenAtUtc.ToUniversalTime();
        });
    }

    private void Update(Action<UpdateSettingsSnapshot> change)
    {
        lock (syncRoot)
        {
            UpdateSettingsSnapshot settings = Load();
            change(settings);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
                File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions), Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    internal sealed class UpdateSettingsSnapshot
    {
        public bool AutomaticCheckEnabled { get; set; } = true;

        public DateTimeOffset? LastCheckedAtUtc { get; set; }

        public bool LastCheckUpdateAvailable { get; set; }

        public string LastCheckLatestVersion { get; set; } = string.Empty;

        public string LastCheckLatestBuildVersion { get; set; } = string.Empty;

        public string LastSeenUpdateKey { get; set; } = string.Empty;

        public DateTimeOffset? LastSeenAtUtc { get; set; }

        public string LastPromptedUpdateKey { get; set; } = string.Empty;

        public DateTimeOffset? LastPromptedAtUtc { get; set; }
    }
}
