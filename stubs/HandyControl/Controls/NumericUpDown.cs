/*
 * Stand-in for HandyControl.Controls.NumericUpDown from the HandyControl package: a number box with
 * up and down buttons that keeps Value between Minimum and Maximum. Template in Themes/Generic.xaml.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace HandyControl.Controls;

[TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
[TemplatePart(Name = "PART_UpButton", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_DownButton", Type = typeof(ButtonBase))]
public class NumericUpDown : Control
{
    private const double Step = 1d;

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(NumericUpDown),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((NumericUpDown)d).UpdateText(), CoerceValue));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue, OnRangeChanged));

    private TextBox? textBox;

    static NumericUpDown()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        textBox = GetTemplateChild("PART_TextBox") as TextBox;
        if (textBox is not null)
        {
            textBox.LostKeyboardFocus += (_, _) => CommitText();
            textBox.PreviewKeyDown += OnTextBoxKeyDown;
        }

        if (GetTemplateChild("PART_UpButton") is ButtonBase upButton)
        {
            upButton.Click += (_, _) => Value += Step;
        }

        if (GetTemplateChild("PART_DownButton") is ButtonBase downButton)
        {
            downButton.Click += (_, _) => Value -= Step;
        }

        UpdateText();
    }

    private static object CoerceValue(DependencyObject d, object baseValue)
    {
        NumericUpDown control = (NumericUpDown)d;
        double value = (double)baseValue;
        if (value < control.Minimum)
        {
            return control.Minimum;
        }

        return value > control.Maximum ? control.Maximum : value;
    }

    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.CoerceValue(ValueProperty);
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                CommitText();
                break;
            case Key.Up:
                Value += Step;
                e.Handled = true;
                break;
            case Key.Down:
                Value -= Step;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Text that is not a number puts the current value back in the box.
    /// </summary>
    private void CommitText()
    {
        if (textBox is not null && double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed))
        {
            Value = parsed;
        }

        UpdateText();
    }

    private void UpdateText()
    {
        if (textBox is not null)
        {
            textBox.Text = Value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
