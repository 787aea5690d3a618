/*
 * Stand-in for the attached-property classes InfoElement, TitleElement, VisualElement and
 * ToggleButtonAttach from the HandyControl package. The templates in Themes/Generic.xaml and
 * Themes/Theme.xaml show them: placeholder, clear button, title and switch label.
 */
using System.Windows;
using System.Windows.Media;
using HandyControl.Data;

namespace HandyControl.Controls;

public static class InfoElement
{
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(null));

    public static readonly DependencyProperty ShowClearButtonProperty = DependencyProperty.RegisterAttached(
        "ShowClearButton", typeof(bool), typeof(InfoElement), new PropertyMetadata(false));

    public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);

    public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);

    public static void SetShowClearButton(DependencyObject element, bool value) => element.SetValue(ShowClearButtonProperty, value);

    public static bool GetShowClearButton(DependencyObject element) => (bool)element.GetValue(ShowClearButtonProperty);
}

public static class TitleElement
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached(
        "Title", typeof(string), typeof(TitleElement), new PropertyMetadata(null));

    public static readonly DependencyProperty TitlePlacementProperty = DependencyProperty.RegisterAttached(
        "TitlePlacement", typeof(TitlePlacementType), typeof(TitleElement), new PropertyMetadata(TitlePlacementType.Top));

    public static void SetTitle(DependencyObject element, string value) => element.SetValue(TitleProperty, value);

    public static string GetTitle(DependencyObject element) => (string)element.GetValue(TitleProperty);

    public static void SetTitlePlacement(DependencyObject element, TitlePlacementType value) => element.SetValue(TitlePlacementProperty, value);

    public static TitlePlacementType GetTitlePlacement(DependencyObject element) => (TitlePlacementType)element.GetValue(TitlePlacementProperty);
}

/// <summary>
/// Highlight brushes a container hands down to its items; they inherit, so an item's template can
/// bind to them.
/// </summary>
public static class VisualElement
{
    public static readonly DependencyProperty HighlightBackgroundProperty = DependencyProperty.RegisterAttached(
        "HighlightBackground", typeof(Brush), typeof(VisualElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.RegisterAttached(
        "HighlightBorderBrush", typeof(Brush), typeof(VisualElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty HighlightForegroundProperty = DependencyProperty.RegisterAttached(
        "HighlightForeground", typeof(Brush), typeof(VisualElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetHighlightBackground(DependencyObject element, Brush value) => element.SetValue(HighlightBackgroundProperty, value);

    public static Brush GetHighlightBackground(DependencyObject element) => (Brush)element.GetValue(HighlightBackgroundProperty);

    public static void SetHighlightBorderBrush(DependencyObject element, Brush value) => element.SetValue(HighlightBorderBrushProperty, value);

    public static Brush GetHighlightBorderBrush(DependencyObject element) => (Brush)element.GetValue(HighlightBorderBrushProperty);

    public static void SetHighlightForeground(DependencyObject element, Brush value) => element.SetValue(HighlightForegroundProperty, value);

    public static Brush GetHighlightForeground(DependencyObject element) => (Brush)element.GetValue(HighlightForegroundProperty);
}

public static class ToggleButtonAttach
{
    public static readonly DependencyProperty ShowLabelProperty = DependencyProperty.RegisterAttached(
        "ShowLabel", typeof(bool), typeof(ToggleButtonAttach), new PropertyMetadata(false));

    public static void SetShowLabel(DependencyObject element, bool value) => element.SetValue(ShowLabelProperty, value);

    public static bool GetShowLabel(DependencyObject element) => (bool)element.GetValue(ShowLabelProperty);
}
