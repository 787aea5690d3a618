/*
 * Stand-in for HandyControl.Controls.SearchBar from the HandyControl package: a text box that raises
 * SearchStarted on Enter, and on every change when IsRealTime is set. Template (placeholder, clear
 * button, title) in Themes/Generic.xaml.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using HandyControl.Data;

namespace HandyControl.Controls;

[TemplatePart(Name = "PART_ClearButton", Type = typeof(ButtonBase))]
public class SearchBar : TextBox
{
    static SearchBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchBar), new FrameworkPropertyMetadata(typeof(SearchBar)));
    }

    public bool IsRealTime { get; set; }

    public event EventHandler<FunctionEventArgs<string>>? SearchStarted;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_ClearButton") is ButtonBase clearButton)
        {
            clearButton.Click += (_, _) => Clear();
        }
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (IsRealTime)
        {
            SearchStarted?.Invoke(this, new FunctionEventArgs<string>(Text));
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter)
        {
            SearchStarted?.Invoke(this, new FunctionEventArgs<string>(Text));
        }
    }
}
