/*
 * A small modal question with a title, a message, an optional detail line and two buttons. A
 * danger intent styles the confirm button as destructive. Closing the window any other way than
 * the confirm button counts as cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal enum DesktopConfirmationIntent
    {
        Normal,
        Danger
    }

    internal sealed class DesktopConfirmationDialogOptions
    {
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public string ConfirmText { get; set; } = "确定";
        public string CancelText { get; set; } = "取消";
        public DesktopConfirmationIntent Intent { get; set; }
    }

    internal static class DesktopConfirmationDialog
    {
        /// <summary>
        /// True only when the user pressed the confirm button.
        /// </summary>
        public static bool Show(Window owner, DesktopConfirmationDialogOptions options)
        {
            options ??= new DesktopConfirmationDialogOptions();
            var window = new Window
            {
                Title = options.Title ?? string.Empty,
                Width = 380,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                Owner = owner
            };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = options.Message ?? string.Empty, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(options.Detail))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = options.Detail,
                    Margin = new Thickness(0, 8, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(96, 113, 132))
                });
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
            var cancelButton = new Button { Content = options.CancelText ?? "取消", MinWidth = 80, IsCancel = true };
            var confirmButton = new Button { Content = options.ConfirmText ?? "确定", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = options.Intent != DesktopConfirmationIntent.Danger };
            confirmButton.SetResourceReference(FrameworkElement.StyleProperty, options.Intent == DesktopConfirmationIntent.Danger ? "ButtonDanger" : "ButtonPrimary");
            confirmButton.Click += (sender, e) => window.DialogResult = true;
            buttons.Children.Add(cancelButton);
            buttons.Children.Add(confirmButton);
            panel.Children.Add(buttons);
            window.Content = panel;
            return window.ShowDialog() == true;
        }
    }
}
