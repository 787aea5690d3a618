/*
 * Binds keyboard shortcuts to product features for the shell window. A hotkey button shows its
 * feature's shortcut; clicking it records the next key pressed in the window (Esc cancels,
 * Backspace or Delete clears it). Shortcuts are registered system-wide on the window handle, so
 * they also work while the game has focus, and are saved per product in
 * user-data/<productId>/hotkeys.json. Pressing a shortcut toggles a feature that has a toggle
 * button, with that toggle's current inputs, and applies any other feature. The service also
 * remembers each feature's toggle state, so a rebuilt toggle shows it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Runtime;

namespace ZalleBex.Shell.Desktop;

internal sealed class DesktopHotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private const string UnboundText = "绑定快捷键";
    private const string CapturingText = "请按下快捷键…";

    private readonly DesktopFeatureRuntimeService featureRuntimeService;
    private readonly DesktopNotificationService notificationService;
    private readonly string settingsPath;
    private readonly Dictionary<string, HotkeyBinding> bindingsByFeatureId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Button, string> hotkeyButtons = new();
    private readonly Dictionary<string, ToggleBinding> toggleBindingsByFeatureId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> toggleStatesByFeatureId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, string> registeredFeatureIdsByHotkeyId = new();
    private Window? window;
    private HwndSource? hwndSource;
    private string capturingFeatureId = string.Empty;

    public DesktopHotkeyService(
        ProductDefinition product,
        DesktopFeatureRuntimeService featureRuntimeService,
        DesktopNotificationService notificationService)
    {
        this.featureRuntimeService = featureRuntimeService ?? throw new ArgumentNullException(nameof(featureRuntimeService));
        this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        settingsPath = ResolveSettingsPath(product?.Manifest?.ProductId);
        LoadBindings();
    }

    public void AttachWindow(Window window)
    {
        if (window is null || ReferenceEquals(this.window, window))
        {
            return;
        }

        this.window = window;
        window.PreviewKeyDown += HandleWindowPreviewKeyDown;
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            AttachWindowSource();
        }
        else
        {
            window.SourceInitialized += (_, _) => AttachWindowSource();
        }
    }

    public void BindHotkeyButton(string featureId, Button button)
    {
        if (button is null || string.IsNullOrWhiteSpace(featureId))
        {
            return;
        }

        hotkeyButtons[button] = featureId;
        button.Click -= HandleHotkeyButtonClick;
        button.Click += HandleHotkeyButtonClick;
        button.Content = FormatBinding(featureId);
    }

    public void UnbindHotkeyButton(string featureId, Button button)
    {
        if (button is null || !hotkeyButtons.Remove(button))
        {
            return;
        }

        button.Click -= HandleHotkeyButtonClick;
        if (string.Equals(capturingFeatureId, featureId, StringComparison.OrdinalIgnoreCase))
        {
            capturingFeatureId = string.Empty;
        }
    }

    public void BindToggleButton(string featureId, ToggleButton toggleButton, Func<HostArgumentMap> inputProvider)
    {
        if (toggleButton is null || string.IsNullOrWhiteSpace(featureId))
        {
            return;
        }

        toggleBindingsByFeatureId[featureId] = new ToggleBinding(toggleButton, inputProvider);
    }

    public void UnbindToggleButton(string featureId, ToggleButton toggleButton)
    {
        if (!string.IsNullOrWhiteSpace(featureId)
            && toggleBindingsByFeatureId.TryGetValue(featureId, out var binding)
            && ReferenceEquals(binding.Button, toggleButton))
        {
            toggleBindingsByFeatureId.Remove(featureId);
        }
    }

    public bool TryGetFeatureToggleState(string featureId, out bool enabled)
    {
        enabled = false;
        return !string.IsNullOrWhiteSpace(featureId) && toggleStatesByFeatureId.TryGetValue(featureId, out enabled);
    }

    /// <summary>
    /// Records the state the user asked for; applied tells whether the host reports it in effect
    /// already or keeps it pending.
    /// </summary>
    public void SetFeatureToggleState(string featureId, bool enabled, bool applied)
    {
        if (string.IsNullOrWhiteSpace(featureId))
        {
            return;
        }

        toggleStatesByFeatureId[featureId] = enabled;
        if (!applied)
        {
            DesktopTraceWriter.Write(nameof(DesktopHotkeyService), $"toggle state pending featureId={featureId} enabled={enabled}");
        }
    }

    public void Dispose()
    {
        UnregisterAll();
        hwndSource?.RemoveHook(WndProc);
        hwndSource = null;
        if (window is not null)
        {
            window.PreviewKeyDown -= HandleWindowPreviewKeyDown;
            window = null;
        }

        foreach (var button in hotkeyButtons.Keys.ToList())
        {
            button.Click -= HandleHotkeyButtonClick;
        }

        hotkeyButtons.Clear();
        toggleBindingsByFeatureId.Clear();
    }

    private void AttachWindowSource()
    {
        if (window is null || hwndSource is not null)
        {
            return;
        }

        hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        hwndSource?.AddHook(WndProc);
        RegisterAll();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && registeredFeatureIdsByHotkeyId.TryGetValue(wParam.ToInt32(), out var featureId))
        {
            handled = true;
            _ = TriggerFeatureAsync(featureId);
        }

        return IntPtr.Zero;
    }

    private async Task TriggerFeatureAsync(string featureId)
    {
        if (!toggleBindingsByFeatureId.TryGetValue(featureId, out var toggle))
        {
            await featureRuntimeService.ExecuteApplyAsync(featureId, new HostArgumentMap()).ConfigureAwait(true);
            return;
        }

        var enabled = !(TryGetFeatureToggleState(featureId, out var current) ? current : toggle.Button.IsChecked == true);
        var response = await featureRuntimeService.ExecuteToggleAsync(
                featureId,
                enabled,
                toggle.InputProvider?.Invoke() ?? new HostArgumentMap())
            .ConfigureAwait(true);
        if (!DesktopFeatureRuntimeService.IsExecutionSuccessful(response)
            && !DesktopFeatureRuntimeService.IsToggleIntentRetained(response, enabled))
        {
            return;
        }

        SetFeatureToggleState(featureId, enabled, DesktopFeatureRuntimeService.IsToggleCurrentlyApplied(response));
        toggle.Button.IsChecked = enabled;
    }

    private void HandleHotkeyButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !hotkeyButtons.TryGetValue(button, out var featureId))
        {
            return;
        }

        capturingFeatureId = featureId;
        button.Content = CapturingText;
        button.Focus();
    }

    private void HandleWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(capturingFeatureId))
        {
            return;
        }

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        e.Handled = true;
        var featureId = capturingFeatureId;
        capturingFeatureId = string.Empty;
        if (key is Key.Back or Key.Delete)
        {
            bindingsByFeatureId.Remove(featureId);
        }
        else if (key != Key.Escape)
        {
            var binding = new HotkeyBinding(Keyboard.Modifiers, key);
            // One shortcut drives one feature: taking it moves it from any other feature.
            foreach (var otherFeatureId in bindingsByFeatureId.Where(pair => pair.Value == binding).Select(pair => pair.Key).ToList())
            {
                bindingsByFeatureId.Remove(otherFeatureId);
            }

            bindingsByFeatureId[featureId] = binding;
        }

        SaveBindings();
        UnregisterAll();
        RegisterAll();
        foreach (var pair in hotkeyButtons)
        {
            pair.Key.Content = FormatBinding(pair.Value);
        }
    }

    private void RegisterAll()
    {
        if (hwndSource is null)
        {
            return;
        }

        var hotkeyId = 1;
        foreach (var pair in bindingsByFeatureId)
        {
            var modifiers = (uint)pair.Value.Modifiers | ModNoRepeat;
            var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(pair.Value.Key);
            if (RegisterHotKey(hwndSource.Handle, hotkeyId, modifiers, virtualKey))
            {
                registeredFeatureIdsByHotkeyId[hotkeyId] = pair.Key;
            }
            else
            {
                notificationService.ShowWarning($"快捷键 {FormatBinding(pair.Key)} 已被其他程序占用。");
            }

            hotkeyId++;
        }
    }

    private void UnregisterAll()
    {
        if (hwndSource is not null)
        {
            foreach (var hotkeyId in registeredFeatureIdsByHotkeyId.Keys)
            {
                UnregisterHotKey(hwndSource.Handle, hotkeyId);
            }
        }

        registeredFeatureIdsByHotkeyId.Clear();
    }

    private string FormatBinding(string featureId)
    {
        if (!bindingsByFeatureId.TryGetValue(featureId, out var binding))
        {
            return UnboundText;
        }

        var parts = new List<string>();
        if (binding.Modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (binding.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (binding.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (binding.Modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        parts.Add(binding.Key is >= Key.D0 and <= Key.D9 ? ((int)(binding.Key - Key.D0)).ToString() : binding.Key.ToString());
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// A missing or unreadable file leaves no shortcuts; entries that do not parse are skipped.
    /// </summary>
    private void LoadBindings()
    {
        try
        {
            if (!File.Exists(settingsPath))
            {
                return;
            }

            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settingsPath));
            foreach (var pair in saved ?? new Dictionary<string, string>())
            {
                var parts = (pair.Value ?? string.Empty).Split(':');
                if (parts.Length == 2
                    && Enum.TryParse(parts[0], out ModifierKeys modifiers)
                    && Enum.TryParse(parts[1], out Key key)
                    && !string.IsNullOrWhiteSpace(pair.Key))
                {
                    bindingsByFeatureId[pair.Key] = new HotkeyBinding(modifiers, key);
                }
            }
        }
        catch
        {
        }
    }

    private void SaveBindings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            File.WriteAllText(
                settingsPath,
                JsonSerializer.Serialize(bindingsByFeatureId.ToDictionary(pair => pair.Key, pair => pair.Value.Modifiers + ":" + pair.Value.Key)));
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(nameof(DesktopHotkeyService), "Saving hotkeys failed: " + exception.Message);
        }
    }

    private static string ResolveSettingsPath(string? productId)
    {
        var installRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleBex");
        }

        var safeProductId = string.IsNullOrWhiteSpace(productId) ? "unknown-product" : productId.Trim();
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            safeProductId = safeProductId.Replace(invalidCharacter, '_');
        }

        return Path.Combine(installRoot, "user-data", safeProductId, "hotkeys.json");
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly record struct HotkeyBinding(ModifierKeys Modifiers, Key Key);

    private sealed record ToggleBinding(ToggleButton Button, Func<HostArgumentMap> InputProvider);
}
