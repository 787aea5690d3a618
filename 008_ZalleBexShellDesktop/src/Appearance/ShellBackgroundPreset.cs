/*
 * One named window background: a linear gradient between two points with its colour stops, and
 * the theme palette that goes with it. CreateBrush builds a new frozen brush on every call, so the
 * window background and the settings page's preview tiles never share an instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ZalleBex.Shell.Desktop.Appearance;

internal sealed class ShellBackgroundPreset
{
    public ShellBackgroundPreset(
        string id,
        string displayName,
        Point startPoint,
        Point endPoint,
        IReadOnlyList<ShellBackgroundGradientStop> stops,
        ShellThemePalette palette)
    {
        Id = id ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        StartPoint = startPoint;
        EndPoint = endPoint;
        Stops = stops ?? new List<ShellBackgroundGradientStop>();
        Palette = palette;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public Point StartPoint { get; }

    public Point EndPoint { get; }

    public IReadOnlyList<ShellBackgroundGradientStop> Stops { get; }

    public ShellThemePalette Palette { get; }

    public Brush CreateBrush()
    {
        var brush = new LinearGradientBrush(
            new GradientStopCollection(Stops.Select(stop => new GradientStop(stop.Color, stop.Offset))),
            StartPoint,
            EndPoint);
        brush.Freeze();
        return brush;
    }
}
