/*
 * Stand-in for HandyControl.Controls.Tag from the HandyControl package: a small rounded label
 * around its Content. Template in Themes/Generic.xaml.
 */
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls;

public class Tag : ContentControl
{
    static Tag()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Tag), new FrameworkPropertyMetadata(typeof(Tag)));
    }
}
