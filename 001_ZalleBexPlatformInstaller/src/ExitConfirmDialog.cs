/*
 * The confirmation that InstallLocationDialog shows before it closes. ShowDialog returns true when
 * the user chooses to leave the installer and false when the user goes back to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalleBex.PlatformInstaller
{
    internal sealed class ExitConfirmDialog : HandyControl.Controls.Window
    {
        internal ExitConfirmDialog()
        {
            Title = "退出安装";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            Button exitButton = new Button { Content = "退出安装", MinWidth = 88, Margin = new Thickness(0, 0, 10, 0) };
            exitButton.Click += (sender, e) => DialogResult = true;
            // IsCancel closes the dialog with a false result, for the button and for Esc alike.
            Button continueButton = new Button { Content = "继续安装", MinWidth = 88, IsDefault = true, IsCancel = true };
            continueButton.SetResourceReference(StyleProperty, "ButtonPrimary");

            Content = new StackPanel
            {
                Margin = new Thickness(24, 20, 24, 20),
                Children =
                {
                    new TextBlock { Text = "确定要退出安装吗？", FontSize = 16, FontWeight = FontWeights.SemiBold },
                    new TextBlock
                    {
                        Text = "平台尚未安装完成，退出后可以随时重新运行安装程序。",
                        Margin = new Thickness(0, 12, 0, 0),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 20, 0, 0),
                        Children = { exitButton, continueButton }
                    }
                }
            };
        }
    }
}
