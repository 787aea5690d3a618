/*
 * Keeps the user's choice of window background and interface sounds for one product, in a small
 * JSON file under that product's user data folder. The file is read once at construction; an
 * unknown or missing preset id falls back to the catalog's default and sounds default to on. Each
 * setter saves at once and raises its change event only when the value really changed. Write
 * errors are swallowed: the choice then lasts for this run only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop.Appearance;

internal sealed class DesktopAppearanceService
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string settingsPath;

    public DesktopAppearanceService(ProductDefinition product)
    {
        string productId = product?.Manifest?.ProductId?.Trim() ?? string.Empty;
        settingsPath = Path.Combine(
            PlatformStoragePaths.UserDataRoot,
            string.IsNullOrWhiteSpace(productId) ? "default" : productId,
            "settings",
            "appearance-settings.json");
        AppearanceSettings settings = Load();
        SelectedPreset = ShellBackgroundPresetCatalog.Resolve(settings.BackgroundPresetId);
        UiSoundsEnabled = settings.UiSoundsEnabled;
    }

    public event EventHandler? SelectedPresetChanged;

    public event EventHandler? UiSoundsEnabledChanged;

    public IReadOnlyList<ShellBackgroundPreset> Presets => ShellBackgroundPresetCatalog.Presets;

    public ShellBackgroundPreset SelectedPreset { get; private set; }

    public bool UiSoundsEnabled { get; private set; }

    public Brush CreatePreviewBrush(ShellBackgroundPreset preset)
    {
        return (preset ?? ShellBackgroundPresetCatalog.DefaultPreset).CreateBrush();
    }

    public void SetSelectedPreset(string presetId)
    {
        ShellBackgroundPreset preset = ShellBackgroundPresetCatalog.Resolve(presetId);
        if (string.Equals(preset.Id, SelectedPreset.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedPreset = preset;
        Save();
        SelectedPresetChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetUiSoundsEnabled(bool enabled)
    {
        if (UiSoundsEnabled == enabled)
        {
            return;
        }

        UiSoundsEnabled = enabled;
        Save();
        UiSoundsEnabledChanged?.Invoke(this, EventArgs.Empty);
    }

    private AppearanceSettings Load()
    {
        try
        {
            return File.Exists(settingsPath)
                ? JsonSerializer.Deserialize<AppearanceSettings>(File.ReadAllText(settingsPath, Encoding.UTF8), JsonOptions) ?? new AppearanceSettings()
                : new AppearanceSettings();
        }
        catch
        {
            return new AppearanceSettings();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath) ?? string.Empty);
            File.WriteAllText(
                settingsPath,
                JsonSerializer.Serialize(new AppearanceSettings { BackgroundPresetId = SelectedPreset.Id, UiSoundsEnabled = UiSoundsEnabled }, JsonOptions),
                Encoding.UTF8);
        }
        catch
        {
        }
    }

    private sealed class AppearanceSettings
    {
        public string BackgroundPresetId { get; set; } = ShellBackgroundPresetCatalog.DefaultPresetId;

        public bool UiSoundsEnabled { get; set; } = true;
    }
}
