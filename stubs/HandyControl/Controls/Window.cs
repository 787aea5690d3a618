/*
 * Stand-in for HandyControl.Controls.Window from the HandyControl package: a plain WPF window, base
 * of the installer's dialogs and the Shell's MainWindow, with the ShowNonClientArea switch.
 */
using System.Windows;

namespace HandyControl.Controls;

public class Window : System.Windows.Window
{
    public static readonly DependencyProperty ShowNonClientAreaProperty = DependencyProperty.Register(
        nameof(ShowNonClientArea), typeof(bool), typeof(Window), new PropertyMetadata(true, OnShowNonClientAreaChanged));

    /// <summary>
    /// False drops the system title bar, for windows that draw their own header.
    /// </summary>
    public bool ShowNonClientArea
    {
        get => (bool)GetValue(ShowNonClientAreaProperty);
        set => SetValue(ShowNonClientAreaProperty, value);
    }

    private static void OnShowNonClientAreaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((Window)d).WindowStyle = (bool)e.NewValue ? WindowStyle.SingleBorderWindow : WindowStyle.None;
    }
}
