/*
 * Builds a fixed list of named gradient backgrounds, each paired with a palette, and turns a
 * palette into the window's shared brushes. Callers pick a preset through Resolve or
 * NormalizePresetId, and both fall back to the default preset for blank or unknown ids. A
 * palette's Apply takes a background brush and writes it, together with about forty derived
 * brushes, into a ResourceDictionary under fixed keys. Each palette keeps two colours: an accent
 * for borders, selection and brand brushes, and a tint mixed lightly into white or grey surfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ZalleBex.Shell.Desktop.Appearance;

/// <summary>
/// One colour stop of a preset gradient. Offset is the position along the gradient line, 0 to 1 in
/// every preset here, and it is not checked.
/// </summary>
internal sealed class ShellBackgroundGradientStop
{
    public ShellBackgroundGradientStop(double offset, Color color)
    {
        Offset = offset;
        Color = color;
    }

    public double Offset { get; }

    public Color Color { get; }
}

internal static class ShellBackgroundPresetCatalog
{
    /// <summary>
    /// Id of the built-in default preset. Lookups ignore case, so "Default" also matches it.
    /// </summary>
    public const string DefaultPresetId = "default";

    /// <summary>
    /// Points are given as fractions of the painted area. The default runs top-left to
    /// bottom-right, ToTop runs bottom to top, and ToRight runs left to right.
    /// </summary>
    private static readonly Point DefaultStart = new(0.0, 0.0);
    private static readonly Point DefaultEnd = new(1.0, 1.0);
    private static readonly Point ToTopStart = new(0.5, 1.0);
    private static readonly Point ToTopEnd = new(0.5, 0.0);
    private static readonly Point ToRightStart = new(0.0, 0.5);
    private static readonly Point ToRightEnd = new(1.0, 0.5);
    /// <summary>
    /// The Angle120 pair slopes downward from left to right and the Angle60 pair slopes upward, and
    /// both span the full width.
    /// </summary>
    private static readonly Point Angle120Start = new(0.0, 0.2113);
    private static readonly Point Angle120End = new(1.0, 0.7887);
    private static readonly Point Angle60Start = new(0.0, 0.7887);
    private static readonly Point Angle60End = new(1.0, 0.2113);

    /// <summary>
    /// Presets are kept in list order, and the default is second, so index 0 is not the default.
    /// Lookups take the first id match, so an earlier entry would hide a later one with the same id
    /// ignoring case.
    /// </summary>
    private static readonly IReadOnlyList<ShellBackgroundPreset> PresetList = new List<ShellBackgroundPreset>
    {
        CreateWebGradient(
            "webgradients-043-new-york",
            "晨雾天光",
            ToTopStart,
            ToTopEnd,
            "#FFF1EB",
            "#ACE0F9",
            "#3F82A4"),
        CreateDefault(),
        CreateWebGradient(
            "webgradients-088-over-sun",
            "晴日薄荷",
            Angle60Start,
            Angle60End,
            "#ABECD6",
            "#FBED96",
            "#4B8D72"),
        CreateWebGradient(
            "webgradients-003-spring-warmth",
            "春日暖粉",
            ToTopStart,
            ToTopEnd,
            "#FAD0C4",
            "#FFD1FF",
            "#9C5F85"),
        CreateWebGradient(
            "webgradients-004-juicy-peach",
            "蜜桃暖阳",
            ToRightStart,
            ToRightEnd,
            "#FFECD2",
            "#FCB69F",
            "#AE684E"),
        CreateWebGradient(
            "webgradients-010-winter-neva",
            "冬日浅蓝",
            Angle120Start,
            Angle120End,
            "#A1C4FD",
            "#C2E9FB",
            "#527CB5"),
        CreateWebGradient(
            "webgradients-011-dusty-grass",
            "浅草微光",
            Angle120Start,
            Angle120End,
            "#D4FC79",
            "#96E6A1",
            "#5D8848"),
        CreateWebGradient(
            "webgradients-012-tempting-azure",
            "碧水晴空",
            Angle120Start,
            Angle120End,
            "#84FAB0",
            "#8FD3F4",
            "#3F8D8D"),
        CreateWebGradient(
            "webgradients-016-deep-blue",
            "蓝紫微光",
            Angle120Start,
            Angle120End,
            "#E0C3FC",
            "#8EC5FC",
            "#705DA4"),
    };

    public static IReadOnlyList<ShellBackgroundPreset> Presets => PresetList;

    /// <summary>
    /// Searched by id on every read. The fallback to the first entry is used only if no entry
    /// carries DefaultPresetId, and CreateDefault in the list supplies one.
    /// </summary>
    public static ShellBackgroundPreset DefaultPreset =>
        PresetList.FirstOrDefault(candidate => string.Equals(
            candidate.Id,
            DefaultPresetId,
            StringComparison.OrdinalIgnoreCase)) ?? PresetList[0];

    /// <summary>
    /// Maps a stored id to a preset and never returns null. Null, empty or whitespace ids, and ids
    /// that match no entry, yield DefaultPreset. Matching ignores case, so "DEFAULT" returns the
    /// default entry.
    /// </summary>
    public static ShellBackgroundPreset Resolve(string? presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return DefaultPreset;
        }

        return PresetList.FirstOrDefault(candidate => string.Equals(
            candidate.Id,
            presetId,
            StringComparison.OrdinalIgnoreCase)) ?? DefaultPreset;
    }

    /// <summary>
    /// Returns the matched preset's own spelling of its id, so "DEFAULT" and any unknown id both
    /// become "default".
    /// </summary>
    public static string NormalizePresetId(string? presetId) => Resolve(presetId).Id;

    /// <summary>
    /// The only preset with five stops. Its accent and tint are given directly instead of being
    /// derived from the stops.
    /// </summary>
    private static ShellBackgroundPreset CreateDefault()
    {
        return new ShellBackgroundPreset(
            DefaultPresetId,
            "云白浅光",
            DefaultStart,
            DefaultEnd,
            new[]
            {
                Stop(0.0, "#F8FCFF"),
                Stop(0.24, "#EAF6FA"),
                Stop(0.48, "#EEF3FA"),
                Stop(0.72, "#F4F1FA"),
                Stop(1.0, "#FAF9FF"),
            },
            new ShellThemePalette(
                (Color)ColorConverter.ConvertFromString("#5366B1"),
                (Color)ColorConverter.ConvertFromString("#D8E6F5")));
    }

    /// <summary>
    /// Overload that gives the preset the same accent as the default palette.
    /// </summary>
    private static ShellBackgroundPreset CreateWebGradient(
        string id,
        string displayName,
        Point startPoint,
        Point endPoint,
        string startColor,
        string endColor)
    {
        return CreateWebGradient(id, displayName, startPoint, endPoint, startColor, endColor, "#5366B1");
    }

    /// <summary>
    /// ColorConverter parses the colour strings, so a malformed one throws while the static list is
    /// built on first use of the class. The tint is the channel-wise average of start and end,
    /// using integer division. For #FFF1EB and #ACE0F9, red is (255 + 172) / 2 = 213, green is (241
    /// + 224) / 2 = 232 and blue is (235 + 249) / 2 = 242.
    /// </summary>
    private static ShellBackgroundPreset CreateWebGradient(
        string id,
        string displayName,
        Point startPoint,
        Point endPoint,
        string startColor,
        string endColor,
        string accentColor)
    {
        var start = (Color)ColorConverter.ConvertFromString(startColor);
        var end = (Color)ColorConverter.ConvertFromString(endColor);
        return new ShellBackgroundPreset(
            id,
            displayName,
            startPoint,
            endPoint,
            new[]
            {
                new ShellBackgroundGradientStop(0.0, start),
                new ShellBackgroundGradientStop(1.0, end),
            },
            new ShellThemePalette(
                (Color)ColorConverter.ConvertFromString(accentColor),
                Color.FromRgb(
                    (byte)((start.R + end.R) / 2),
                    (byte)((start.G + end.G) / 2),
                    (byte)((start.B + end.B) / 2))));
    }

    private static ShellBackgroundGradientStop Stop(double offset, string color)
    {
        return new ShellBackgroundGradientStop(
            offset,
            (Color)ColorConverter.ConvertFromString(color));
    }
}

/// <summary>
/// Holds an accent plus a private tint. Only Apply reads the tint and mixes it into surfaces, while
/// the accent colours borders, selection, hover and brand brushes.
/// </summary>
internal sealed class ShellThemePalette
{
    private readonly Color tint;

    public ShellThemePalette(Color accent, Color tint)
    {
        Accent = accent;
        this.tint = tint;
    }

    public Color Accent { get; }

    /// <summary>
    /// Overwrites fixed keys in resources on each call, so applying a second palette replaces the
    /// first one's brushes, and elements that reference these keys as DynamicResource pick up the
    /// new values. Null resources throw ArgumentNullException. The background is stored as given,
    /// even when it is null. Text colours are constants and do not follow the palette.
    /// </summary>
    public void Apply(ResourceDictionary resources, Brush background)
    {
        if (resources is null)
        {
            throw new ArgumentNullException(nameof(resources));
        }

        // Blend amounts are small, so surfaces stay close to white or grey. With a tint red of
        // 213, content glass red is 255 + (213 - 255) × 0.055 = 252.69, which rounds to 253.
        var contentGlass = Blend(Colors.White, tint, 0.055);
        var surface = Blend(Colors.White, tint, 0.095);
        var surfaceMuted = Blend(Color.FromRgb(241, 243, 247), tint, 0.12);
        var cardSurface = Blend(Color.FromRgb(235, 238, 243), tint, 0.16);
        var border = Blend(Color.FromRgb(217, 222, 230), Accent, 0.14);
        var borderStrong = Blend(Color.FromRgb(198, 206, 218), Accent, 0.24);
        var accentSoft = Blend(Colors.White, Accent, 0.14);
        var accentBorder = Blend(Color.FromRgb(184, 194, 211), Accent, 0.42);
        // Hover and selected-text colours darken the accent toward black by 8, 22 or 34 percent.
        var accentHover = Blend(Accent, Colors.Black, 0.08);
        var controlHover = Blend(Color.FromRgb(239, 242, 246), tint, 0.18);
        var toggleTrack = Blend(Color.FromRgb(195, 202, 213), tint, 0.16);
        var railBackground = Blend(Colors.White, tint, 0.13);

        resources["ShellBackgroundBrush"] = background;
        resources["ShellDividerBrush"] = Solid(border);
        // Alpha 42 of 255 leaves this layer mostly see-through. The page overlay below uses the
        // same colour at alpha 224.
        resources["ShellContentGlassBrush"] = Solid(
            Color.FromArgb(42, contentGlass.R, contentGlass.G, contentGlass.B));
        resources["ThemeSurfaceBrush"] = Solid(WithAlpha(contentGlass, 218));
        resources["ThemeSurfaceStrongBrush"] = Solid(WithAlpha(surface, 232));
        resources["ThemeSurfaceMutedBrush"] = Solid(WithAlpha(surfaceMuted, 205));
        resources["ThemeCardSurfaceBrush"] = Solid(WithAlpha(cardSurface, 212));
        resources["ThemeBorderBrush"] = Solid(border);
        resources["ThemeBorderStrongBrush"] = Solid(borderStrong);
        resources["ThemeTextPrimaryBrush"] = Solid(Color.FromRgb(45, 52, 64));
        resources["ThemeTextSecondaryBrush"] = Solid(Color.FromRgb(112, 123, 138));
        resources["ThemeAccentBrush"] = Solid(Accent);
        resources["ThemeAccentHoverBrush"] = Solid(accentHover);
        resources["ThemeAccentSoftBrush"] = Solid(accentSoft);
        resources["ThemeAccentBorderBrush"] = Solid(accentBorder);
        resources["ThemeControlHoverBrush"] = Solid(WithAlpha(controlHover, 224));
        resources["ThemeToggleTrackBrush"] = Solid(toggleTrack);
        resources["ThemePageOverlayBrush"] = Solid(
            Color.FromArgb(224, contentGlass.R, contentGlass.G, contentGlass.B));
        resources["PlatformRailBackgroundBrush"] = Solid(WithAlpha(railBackground, 232));
        resources["PlatformRailBorderBrush"] = Solid(border);
        resources["PlatformRailTextBrush"] = Solid(Color.FromRgb(96, 108, 123));
        resources["PlatformRailSelectedBrush"] = Solid(WithAlpha(accentSoft, 204));
        resources["PlatformRailSelectedBorderBrush"] = Solid(accentBorder);
        resources["PlatformRailSelectedTextBrush"] = Solid(Blend(Accent, Colors.Black, 0.22));
        resources["PlatformBrandBrush"] = Solid(Accent);
        // The rail gradient runs from the tinted rail colour to that colour moved 10 percent
        // toward the accent, both at alpha 232.
        resources["ThemeNavigationRailBackgroundBrush"] = new LinearGradientBrush(
            WithAlpha(railBackground, 232),
            WithAlpha(Blend(railBackground, Accent, 0.10), 232),
            new Point(0, 0),
            new Point(0.8, 1));
        resources["ThemeNavigationRailBorderBrush"] = Solid(borderStrong);
        resources["ThemeNavigationFooterBrush"] = Solid(WithAlpha(Blend(Colors.White, tint, 0.18), 236));
        resources["ThemeNavigationFooterBorderBrush"] = Solid(border);
        resources["ThemeNavigationTextBrush"] = Solid(Color.FromRgb(91, 105, 121));
        resources["ThemeNavigationMutedBrush"] = Solid(Color.FromRgb(112, 124, 139));
        resources["ThemeNavigationHoverBrush"] = Solid(WithAlpha(Blend(Colors.White, Accent, 0.08), 196));
        // These three keep the accent's RGB and change only alpha (32, 54, 70), so the colour gets
        // stronger from hover to selection to selection hover.
        resources["ThemeNavigationItemHoverBrush"] = Solid(Color.FromArgb(32, Accent.R, Accent.G, Accent.B));
        resources["ThemeNavigationSelectionBrush"] = Solid(Color.FromArgb(54, Accent.R, Accent.G, Accent.B));
        resources["ThemeNavigationSelectionHoverBrush"] = Solid(Color.FromArgb(70, Accent.R, Accent.G, Accent.B));
        resources["ThemeNavigationSelectedTextBrush"] = Solid(Blend(Accent, Colors.Black, 0.34));
    }

    private static SolidColorBrush Solid(Color color) => new(color);

    private static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Interpolates linearly per channel, alpha included, and rounds each channel to a byte. The
    /// amount is clamped to 0..1, so 0 returns from and 1 returns to. For example, a channel going
    /// from 0 to 200 at 0.14 gives 28.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount)
    {
        var normalized = Math.Max(0d, Math.Min(1d, amount));
        return Color.FromArgb(
            (byte)Math.Round(from.A + ((to.A - from.A) * normalized)),
            (byte)Math.Round(from.R + ((to.R - from.R) * normalized)),
            (byte)Math.Round(from.G + ((to.G - from.G) * normalized)),
            (byte)Math.Round(from.B + ((to.B - from.B) * normalized)));
    }
}
