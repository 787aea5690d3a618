/*
 * Stand-in for HandyControl.Controls.LoadingCircle from the HandyControl package: a ring of dots in
 * the Foreground brush that turns while IsRunning is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace HandyControl.Controls;

public class LoadingCircle : Control
{
    private const int DotCount = 8;

    public static readonly DependencyProperty DotDiameterProperty = DependencyProperty.Register(
        nameof(DotDiameter), typeof(double), typeof(LoadingCircle), new FrameworkPropertyMetadata(3d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
        nameof(IsRunning), typeof(bool), typeof(LoadingCircle), new PropertyMetadata(true, (d, _) => ((LoadingCircle)d).UpdateAnimation()));

    private readonly RotateTransform rotation = new RotateTransform();
    private AnimationClock? clock;

    public LoadingCircle()
    {
        RenderTransform = rotation;
        RenderTransformOrigin = new Point(0.5, 0.5);
        UpdateAnimation();
    }

    public double DotDiameter
    {
        get => (double)GetValue(DotDiameterProperty);
        set => SetValue(DotDiameterProperty, value);
    }

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    /// <summary>
    /// True keeps the turning animation when it stops and resumes it from the same angle when it
    /// runs again, instead of building a new one.
    /// </summary>
    public bool ReuseStoryboardOnRender { get; set; }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty)
        {
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        double dotRadius = DotDiameter / 2;
        double radius = Math.Min(ActualWidth, ActualHeight) / 2 - dotRadius;
        if (radius <= 0)
        {
            return;
        }

        for (int i = 0; i < DotCount; i++)
        {
            double angle = 2 * Math.PI * i / DotCount;
            Point center = new Point(ActualWidth / 2 + radius * Math.Cos(angle), ActualHeight / 2 + radius * Math.Sin(angle));
            drawingContext.PushOpacity((i + 1) / (double)DotCount);
            drawingContext.DrawEllipse(Foreground, null, center, dotRadius, dotRadius);
            drawingContext.Pop();
        }
    }

    private void UpdateAnimation()
    {
        if (IsRunning)
        {
            if (ReuseStoryboardOnRender && clock is not null)
            {
                clock.Controller.Resume();
                return;
            }

            clock = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever }.CreateClock();
            rotation.ApplyAnimationClock(RotateTransform.AngleProperty, clock);
        }
        else if (clock is not null)
        {
            if (ReuseStoryboardOnRender)
            {
                clock.Controller.Pause();
                return;
            }

            rotation.ApplyAnimationClock(RotateTransform.AngleProperty, null);
            clock = null;
        }
    }
}
