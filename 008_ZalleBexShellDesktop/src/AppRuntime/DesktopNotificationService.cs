/*
 * Shows short notifications in the top-right corner of the shell's active window: a coloured card
 * with the message that closes by itself after a few seconds, newer cards stacking below older
 * ones. Execution results also play the feedback sound. Every message is written to the trace, and
 * off Windows nothing is drawn. ShowInternalErrors tells callers whether developer details may be
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalleBex.Shell.Desktop.AppRuntime;

internal sealed class DesktopNotificationService
{
    private static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(4);
    private static readonly List<object> OpenPopups = new();

    private readonly DesktopRuntimeDiagnosticsMode diagnosticsMode;
    private readonly DesktopFeedbackSoundService? feedbackSoundService;

    public DesktopNotificationService(
        DesktopRuntimeDiagnosticsMode diagnosticsMode,
        DesktopFeedbackSoundService? feedbackSoundService = null)
    {
        this.diagnosticsMode = diagnosticsMode;
        this.feedbackSoundService = feedbackSoundService;
    }

    public bool ShowInternalErrors => diagnosticsMode?.ShowInternalErrors == true;

    public void ShowSuccess(string message) => Show(message, "success");

    public void ShowWarning(string message) => Show(message, "warning");

    public void ShowError(string message) => Show(message, "error");

    public void ShowExecutionSuccess(string message)
    {
        feedbackSoundService?.PlaySuccess();
        ShowSuccess(message);
    }

    public void ShowExecutionWarning(string message)
    {
        feedbackSoundService?.PlayFailure();
        ShowWarning(message);
    }

    public void ShowExecutionError(string message)
    {
        feedbackSoundService?.PlayFailure();
        ShowError(message);
    }

    private static void Show(string message, string kind)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        DesktopTraceWriter.Write(nameof(DesktopNotificationService), kind + ": " + message.Trim());
        if (OperatingSystem.IsWindows())
        {
            Present(message.Trim(), kind);
        }
    }

    /// <summary>
    /// Kept out of line so that callers never load WPF types unless a card is really drawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Present(string message, string kind)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => Present(message, kind));
            return;
        }

        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? Application.Current.MainWindow;
        if (owner is null || !owner.IsVisible)
        {
            return;
        }

        var accent = kind switch
        {
            "success" => Color.FromRgb(36, 164, 122),
            "warning" => Color.FromRgb(169, 116, 31),
            _ => Color.FromRgb(178, 87, 87)
        };
        var card = new Border
        {
            Width = 320,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(4, 1, 1, 1),
            Child = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(36, 49, 63))
            }
        };
        var popup = new Popup
        {
            Child = card,
            PlacementTarget = owner,
            Placement = PlacementMode.Relative,
            HorizontalOffset = Math.Max(0, owner.ActualWidth - 340),
            VerticalOffset = 48 + (OpenPopups.Count * 64),
            AllowsTransparency = true,
            StaysOpen = true
        };
        card.MouseLeftButtonUp += (_, _) => popup.IsOpen = false;
        popup.Closed += (_, _) => OpenPopups.Remove(popup);
        OpenPopups.Add(popup);
        popup.IsOpen = true;

        var timer = new DispatcherTimer { Interval = DisplayDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            popup.IsOpen = false;
        };
        timer.Start();
    }
}
