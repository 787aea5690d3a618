/*
 * Stand-in for HandyControl.Controls.Divider from the HandyControl package: a horizontal rule with
 * optional Content in its middle. Template in Themes/Generic.xaml.
 */
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls;

public class Divider : Control
{
    public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
        nameof(Content), typeof(object), typeof(Divider), new PropertyMetadata(null));

    static Divider()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Divider), new FrameworkPropertyMetadata(typeof(Divider)));
    }

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }
}
