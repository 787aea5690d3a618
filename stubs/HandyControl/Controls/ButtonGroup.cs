/*
 * Stand-in for HandyControl.Controls.ButtonGroup from the HandyControl package: an items control
 * that lines its buttons up by Orientation, in equal shares (Uniform) or by size (Stack).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HandyControl.Data;

namespace HandyControl.Controls;

public class ButtonGroup : ItemsControl
{
    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation), typeof(Orientation), typeof(ButtonGroup), new PropertyMetadata(Orientation.Horizontal, OnLayoutChanged));

    public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
        nameof(Layout), typeof(LinearLayout), typeof(ButtonGroup), new PropertyMetadata(LinearLayout.Uniform, OnLayoutChanged));

    public ButtonGroup()
    {
        UpdateItemsPanel();
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public LinearLayout Layout
    {
        get => (LinearLayout)GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ButtonGroup)d).UpdateItemsPanel();
    }

    private void UpdateItemsPanel()
    {
        FrameworkElementFactory panel;
        if (Layout == LinearLayout.Stack)
        {
            panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation);
        }
        else
        {
            panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(Orientation == Orientation.Horizontal ? UniformGrid.RowsProperty : UniformGrid.ColumnsProperty, 1);
        }

        ItemsPanel = new ItemsPanelTemplate(panel);
    }
}
