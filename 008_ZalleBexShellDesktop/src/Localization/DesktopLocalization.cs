/*
 * Text helpers for shell controls whose hint text changes while a page is in use.
 */
using System.Windows.Controls;

namespace ZalleBex.Shell.Desktop.Localization;

internal static class DesktopLocalization
{
    /// <summary>Sets the grey hint a text box (or HandyControl search bar) shows while it is empty.</summary>
    public static void SetTextBoxWatermark(TextBox textBox, string watermark)
    {
        if (textBox is null)
        {
            return;
        }

        HandyControl.Controls.InfoElement.SetPlaceholder(textBox, watermark ?? string.Empty);
    }
}
