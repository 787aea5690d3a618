/*
 * Drives the status badge declared in the markup by turning a status string into text, colours, an
 * icon and a set of WPF animations. Callers push states through SetStatus, which skips repeats,
 * clears every running animation, applies one shared brush and then shows either the spinner, a
 * static icon or the connected dot with its looping glow and pulse ring. SetSuppressed hides the
 * badge but keeps recording the latest status in appliedStatus, so showing it again replays that
 * status. Animations run only when SystemParameters.ClientAreaAnimation is on; unloading stops
 * them along with the spinner, and loading again replays the status.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZalleBex.Shell.Desktop.Controls;

public partial class ConnectionStatusIndicator : UserControl
{
    /// <summary>
    /// These three strings are matched by ordinal comparison in SetStatus, so callers must pass
    /// exactly these values (surrounding whitespace is trimmed) to get the spinner or connected
    /// visuals.
    /// </summary>
    private const string WaitingStatus = "等待游戏";
    private const string ConnectingStatus = "正在连接";
    private const string ConnectedStatus = "已连接";
    /// <summary>
    /// True while the badge is hidden; SetStatus then records the status but changes no visuals.
    /// </summary>
    private bool isSuppressed;
    /// <summary>
    /// Last status passed to SetStatus after normalising. It starts empty, so the very first call
    /// is never skipped as a repeat, even for the waiting status the markup already shows.
    /// </summary>
    private string appliedStatus = string.Empty;

    public ConnectionStatusIndicator()
    {
        InitializeComponent();
        // Every presence animation repeats forever, so the clocks and the spinner are stopped when
        // the control leaves the tree.
        Unloaded += ConnectionStatusIndicator_OnUnloaded;
        // Loading again replays the stored status so the spinner and animations come back.
        Loaded += ConnectionStatusIndicator_OnLoaded;
    }

    private void ConnectionStatusIndicator_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (isSuppressed || appliedStatus.Length == 0)
        {
            return;
        }

        var restoredStatus = appliedStatus;
        appliedStatus = string.Empty;
        SetStatus(restoredStatus);
    }

    public void SetStatus(string status)
    {
        // Null, empty or blank input becomes the waiting status, and any other input is trimmed,
        // so " 已连接 " counts as ConnectedStatus.
        var normalizedStatus = string.IsNullOrWhiteSpace(status) ? WaitingStatus : status.Trim();
        if (string.Equals(appliedStatus, normalizedStatus, StringComparison.Ordinal))
        {
            return;
        }

        appliedStatus = normalizedStatus;
        // Removing the animation clocks first lets the plain values set below take effect, since a
        // held or running animation value would otherwise override them.
        StopAnimations();
        if (isSuppressed)
        {
            // The status is still stored above, so SetSuppressed(false) can apply it later.
            LoadingCircle.IsRunning = false;
            return;
        }

        StatusTextBlock.Text = normalizedStatus;
        var (foregroundColor, textForegroundColor) = ResolveColors(normalizedStatus);
        // One brush is shared by the spinner, icon stroke, glow, core dot and ring, so every
        // state-coloured part changes together.
        var foregroundBrush = new SolidColorBrush(foregroundColor);
        StatusTextBlock.Foreground = new SolidColorBrush(textForegroundColor);
        LoadingCircle.Foreground = foregroundBrush;
        StatusIconPath.Stroke = foregroundBrush;
        ConnectedGlow.Fill = foregroundBrush;
        ConnectedCoreDot.Fill = foregroundBrush;
        ConnectedPulseRing.Stroke = foregroundBrush;
        var isConnecting = string.Equals(normalizedStatus, ConnectingStatus, StringComparison.Ordinal);
        var isConnected = string.Equals(normalizedStatus, ConnectedStatus, StringComparison.Ordinal);
        LoadingCircle.IsRunning = isConnecting;
        LoadingCircle.Visibility = isConnecting ? Visibility.Visible : Visibility.Collapsed;
        StatusIconPath.Visibility = isConnecting ? Visibility.Collapsed : Visibility.Visible;
        ConnectedCoreDot.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        // The glow and ring are shown only when animations are allowed, because without their
        // loops they would sit at opacity 0.
        var showConnectedPresence = isConnected && SystemParameters.ClientAreaAnimation;
        ConnectedGlow.Visibility = showConnectedPresence ? Visibility.Visible : Visibility.Collapsed;
        ConnectedPulseRing.Visibility = showConnectedPresence ? Visibility.Visible : Visibility.Collapsed;
        if (isConnecting)
        {
            // The icon path is already collapsed, and zero opacity keeps it from flashing when a
            // later state makes it visible again.
            StatusIconPath.Opacity = 0;
            AnimateTextChange();
            return;
        }

        StatusIconPath.Data = ResolveIconGeometry(normalizedStatus);
        StatusIconPath.Opacity = 1;
        if (isConnected)
        {
            if (SystemParameters.ClientAreaAnimation)
            {
                // The entry sequence shows the check icon and hands over to the core dot by about
                // 410 ms, and the presence loops start from 380 ms, after that handoff.
                StartConnectedEntryAnimation();
                StartConnectedPresenceAnimations();
            }
            else
            {
                // Hidden rather than Collapsed keeps the icon's layout space while the core dot
                // stands in for the check mark.
                StatusIconPath.Visibility = Visibility.Hidden;
                ConnectedCoreDot.Opacity = 1;
            }
        }
        else
        {
            ConnectedCoreDot.Opacity = 0;
            // Only the waiting status changes without animation. Every other state, including
            // unrecognised strings, fades the icon and text in.
            if (!string.Equals(normalizedStatus, WaitingStatus, StringComparison.Ordinal))
            {
                AnimateIconChange();
                AnimateTextChange();
            }
        }
    }

    public void SetSuppressed(bool suppressed)
    {
        // This runs on every call, even when the suppressed state does not change.
        LoadingCircle.ReuseStoryboardOnRender = true;
        if (isSuppressed == suppressed)
        {
            return;
        }

        isSuppressed = suppressed;
        if (suppressed)
        {
            Visibility = Visibility.Hidden;
            LoadingCircle.IsRunning = false;
            StopAnimations();
            return;
        }

        Visibility = Visibility.Visible;
        var restoredStatus = string.IsNullOrWhiteSpace(appliedStatus) ? WaitingStatus : appliedStatus;
        // Clearing the stored status makes the SetStatus call below get past its repeat check and
        // rebuild all visuals.
        appliedStatus = string.Empty;
        SetStatus(restoredStatus);
    }

    /// <summary>
    /// Traced timeline: the check scales from 0.65 to 1 in 180 ms and fades in by 80 ms. It holds
    /// until 220 ms and fades out by 400 ms. It stays at 0 once the 430 ms animation ends. The core
    /// dot fades in between 240 and 410 ms while scaling from 0.6 to 1 from 230 ms.
    /// </summary>
    private void StartConnectedEntryAnimation()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        StatusIconScale.ScaleX = 0.65;
        StatusIconScale.ScaleY = 0.65;
        StatusIconScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        StatusIconScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        var iconReveal = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(430)
        };
        iconReveal.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        iconReveal.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
        iconReveal.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220))));
        iconReveal.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));
        StatusIconPath.BeginAnimation(OpacityProperty, iconReveal);
        ConnectedCoreScale.ScaleX = 0.6;
        ConnectedCoreScale.ScaleY = 0.6;
        ConnectedCoreDot.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)) { BeginTime = TimeSpan.FromMilliseconds(240), EasingFunction = ease });
        ConnectedCoreScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { BeginTime = TimeSpan.FromMilliseconds(230), EasingFunction = ease });
        ConnectedCoreScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { BeginTime = TimeSpan.FromMilliseconds(230), EasingFunction = ease });
        AnimateTextChange();
    }

    /// <summary>
    /// The glow breathes between 0.08 and 0.22 opacity and 0.82 to 1.18 scale, 900 ms each way.
    /// AutoReverse makes each cycle 1.8 s. The core dot breathes between 0.92 and 1.06 on its
    /// second transform, so it stacks with the entry scale.
    /// </summary>
    private void StartConnectedPresenceAnimations()
    {
        var breathing = new SineEase { EasingMode = EasingMode.EaseInOut };
        var glowOpacity = new DoubleAnimation(0.08, 0.22, TimeSpan.FromMilliseconds(900))
        {
            BeginTime = TimeSpan.FromMilliseconds(380),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = breathing
        };
        var outerScale = new DoubleAnimation(0.82, 1.18, TimeSpan.FromMilliseconds(900))
        {
            BeginTime = TimeSpan.FromMilliseconds(380),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = breathing
        };
        var coreScale = new DoubleAnimation(0.92, 1.06, TimeSpan.FromMilliseconds(900))
        {
            BeginTime = TimeSpan.FromMilliseconds(410),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = breathing
        };
        ConnectedGlow.BeginAnimation(OpacityProperty, glowOpacity);
        ConnectedGlowScale.BeginAnimation(ScaleTransform.ScaleXProperty, outerScale);
        // Each axis receives its own copy of the animation.
        ConnectedGlowScale.BeginAnimation(ScaleTransform.ScaleYProperty, outerScale.Clone());
        ConnectedCoreBreathScale.BeginAnimation(ScaleTransform.ScaleXProperty, coreScale);
        ConnectedCoreBreathScale.BeginAnimation(ScaleTransform.ScaleYProperty, coreScale.Clone());
        var cycle = new Duration(TimeSpan.FromSeconds(2.2));
        // Each 2.2 s pulse cycle flashes the ring to 0.42 opacity within 80 ms and fades it to 0
        // by 950 ms. It stays invisible for the remaining 1.25 s.
        var pulseOpacity = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(430),
            Duration = cycle,
            RepeatBehavior = RepeatBehavior.Forever
        };
        pulseOpacity.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        pulseOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(0.42, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
        pulseOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(950))));
        pulseOpacity.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.2))));
        var pulseScale = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(430),
            Duration = cycle,
            RepeatBehavior = RepeatBehavior.Forever
        };
        // The ring grows from 0.68 to 1.75 during the visible part of the cycle and holds at 1.75
        // while invisible. The discrete frame at zero snaps it back to 0.68 on each repeat.
        pulseScale.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.68, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        pulseScale.KeyFrames.Add(new EasingDoubleKeyFrame(1.75, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(950)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
        pulseScale.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.75, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.2))));
        ConnectedPulseRing.BeginAnimation(OpacityProperty, pulseOpacity);
        ConnectedPulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulseScale);
        ConnectedPulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulseScale.Clone());
    }

    /// <summary>
    /// The icon fades from 0 to 1 in 180 ms while growing from 0.72 to 1 in 190 ms. With animations
    /// off it does nothing and the icon shows at full opacity and scale.
    /// </summary>
    private void AnimateIconChange()
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        StatusIconPath.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        StatusIconScale.ScaleX = 0.72;
        StatusIconScale.ScaleY = 0.72;
        StatusIconScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
        StatusIconScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
    }

    private void AnimateTextChange()
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The text dims to 0.55 and recovers in 160 ms, which marks the change without hiding the
        // new text.
        StatusTextBlock.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
    }

    /// <summary>
    /// Passing null to BeginAnimation removes each animation clock. The base values are then reset
    /// to the markup's starting values, for example glow 0.82 and ring 0.68, which are the starting
    /// points of the presence animations.
    /// </summary>
    private void StopAnimations()
    {
        StatusTextBlock.BeginAnimation(OpacityProperty, null);
        StatusIconPath.BeginAnimation(OpacityProperty, null);
        ConnectedGlow.BeginAnimation(OpacityProperty, null);
        ConnectedCoreDot.BeginAnimation(OpacityProperty, null);
        ConnectedPulseRing.BeginAnimation(OpacityProperty, null);
        StatusIconScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        StatusIconScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ConnectedCoreScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ConnectedCoreScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ConnectedCoreBreathScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ConnectedCoreBreathScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ConnectedGlowScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ConnectedGlowScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ConnectedPulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ConnectedPulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        StatusIconScale.ScaleX = 1;
        StatusIconScale.ScaleY = 1;
        ConnectedCoreScale.ScaleX = 1;
        ConnectedCoreScale.ScaleY = 1;
        ConnectedCoreBreathScale.ScaleX = 1;
        ConnectedCoreBreathScale.ScaleY = 1;
        ConnectedGlowScale.ScaleX = 0.82;
        ConnectedGlowScale.ScaleY = 0.82;
        ConnectedPulseScale.ScaleX = 0.68;
        ConnectedPulseScale.ScaleY = 0.68;
        ConnectedGlow.Opacity = 0;
        ConnectedPulseRing.Opacity = 0;
        ConnectedCoreDot.Opacity = 0;
    }

    private void ConnectionStatusIndicator_OnUnloaded(object sender, RoutedEventArgs e)
    {
        LoadingCircle.IsRunning = false;
        StopAnimations();
    }

    /// <summary>
    /// The connected status gets a check, the three problem statuses get their own icons, and
    /// waiting or unrecognised strings get a circle. If the registry returns Geometry.Empty for a
    /// name, the circle is used instead.
    /// </summary>
    private static Geometry ResolveIconGeometry(string status)
    {
        var iconName = status switch
        {
            ConnectedStatus => "Check",
            "部分可用" => "TriangleAlert",
            "需要权限" => "ShieldAlert",
            "连接失败" => "CircleX",
            _ => "Circle"
        };
        var geometry = ShellNavigationIconRegistry.ResolveIcon(iconName);
        if (!ReferenceEquals(geometry, Geometry.Empty))
        {
            return geometry;
        }

        return ShellNavigationIconRegistry.ResolveIcon("Circle");
    }

    /// <summary>
    /// Returns the shape colour and a separate text colour for each state. Waiting and any
    /// unrecognised status fall through to the grey pair.
    /// </summary>
    private static (Color ForegroundColor, Color TextForegroundColor) ResolveColors(string status)
    {
        return status switch
        {
            ConnectingStatus => (
                Color.FromRgb(75, 131, 184),
                Color.FromRgb(75, 112, 148)),
            ConnectedStatus => (
                Color.FromRgb(36, 164, 122),
                Color.FromRgb(52, 112, 94)),
            "部分可用" => (
                Color.FromRgb(169, 116, 31),
                Color.FromRgb(145, 105, 42)),
            "需要权限" => (
                Color.FromRgb(160, 107, 29),
                Color.FromRgb(143, 100, 39)),
            "连接失败" => (
                Color.FromRgb(178, 87, 87),
                Color.FromRgb(151, 78, 78)),
            _ => (
                Color.FromRgb(110, 125, 142),
                Color.FromRgb(96, 113, 132))
        };
    }
}
