/*
 * Runs an uninstall callback supplied by the caller and steps through four view states: Ready,
 * Working, Completed and Failed. The primary button starts the callback with the delete-user-data
 * checkbox value. UpdatePresentation then shows the panel and button text for the current state.
 * While Working, closing is blocked at both the close button and Window_Closing, and
 * UninstallSucceeded and UninstallFailed report the last attempt to the caller after ShowDialog
 * returns.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using HandyControl.Controls;

namespace ZalleBex.PlatformInstaller
{
    internal sealed partial class UninstallDialog : HandyControl.Controls.Window
    {
        /// <summary>
        /// Receives true when user data should be deleted; an exception from the returned task
        /// marks the attempt as failed.
        /// </summary>
        private readonly Func<bool, Task> uninstallAsync;
        private UninstallViewState viewState = UninstallViewState.Ready;

        internal UninstallDialog(string installRoot, Func<bool, Task> uninstallAsync)
        {
            this.uninstallAsync = uninstallAsync ??
                throw new ArgumentNullException(nameof(uninstallAsync));
            InitializeComponent();
            InstallRootText.Text = installRoot ?? string.Empty;
            LoadBrandIcon();
            UpdatePresentation();
        }

        public bool UninstallSucceeded { get; private set; }

        public bool UninstallFailed { get; private set; }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (viewState != UninstallViewState.Working)
            {
                Close();
            }
        }

        /// <summary>
        /// Also blocks Alt+F4 and other close requests during the uninstall, not just the header
        /// close button.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (viewState == UninstallViewState.Working)
            {
                e.Cancel = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// In the Failed state the same button runs the uninstall again; in the Completed state it
        /// closes the dialog.
        /// </summary>
        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (viewState == UninstallViewState.Completed)
            {
                Close();
                return;
            }
            await UninstallAsync();
        }

        private async Task UninstallAsync()
        {
            viewState = UninstallViewState.Working;
            UpdatePresentation();

            // Read on the UI thread before the await, so the choice is fixed for this attempt.
            bool deleteUserData = DeleteUserDataCheckBox.IsChecked == true;
            try
            {
                await uninstallAsync(deleteUserData);
                UninstallSucceeded = true;
                UninstallFailed = false;
                CompletedDescriptionText.Text = deleteUserData
                    ? "平台程序和本地用户数据已全部删除。"
                    : "平台程序已移除，本地账号、设置和用户数据已保留。";
                viewState = UninstallViewState.Completed;
            }
            catch
            {
                UninstallSucceeded = false;
                UninstallFailed = true;
                viewState = UninstallViewState.Failed;
            }
            UpdatePresentation();
        }

        private void UpdatePresentation()
        {
            ReadyPanel.Visibility = viewState == UninstallViewState.Ready
                ? Visibility.Visible
                : Visibility.Collapsed;
            WorkingPanel.Visibility = viewState == UninstallViewState.Working
                ? Visibility.Visible
                : Visibility.Collapsed;
            CompletedPanel.Visibility = viewState == UninstallViewState.Completed
                ? Visibility.Visible
                : Visibility.Collapsed;
            FailedPanel.Visibility = viewState == UninstallViewState.Failed
                ? Visibility.Visible
                : Visibility.Collapsed;
            CancelButton.Visibility = viewState == UninstallViewState.Ready
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Disabled while Working, so a second click cannot start another uninstall during the
            // first.
            PrimaryButton.IsEnabled = viewState != UninstallViewState.Working;
            PrimaryButton.Content = viewState == UninstallViewState.Completed
                ? "关闭"
                : viewState == UninstallViewState.Failed ? "重试" : "卸载";
        }

        private enum UninstallViewState
        {
            Ready,
            Working,
            Completed,
            Failed
        }

        /// <summary>
        /// Picks the frame with the largest pixel area, so a 256x256 frame wins over a 48x48 one.
        /// OnLoad reads the pixels before the stream is disposed. Any load error leaves the image
        /// empty.
        /// </summary>
        private void LoadBrandIcon()
        {
            try
            {
                System.Windows.Resources.StreamResourceInfo resource =
                    System.Windows.Application.GetResourceStream(new Uri(
                        "pack://application:,,,/Assets/app_icon.ico"));
                if (resource == null)
                {
                    return;
                }

                using (resource.Stream)
                {
                    IconBitmapDecoder decoder = new IconBitmapDecoder(
                        resource.Stream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    BrandIconImage.Source = decoder.Frames
                        .OrderByDescending(frame => frame.PixelWidth * frame.PixelHeight)
                        .FirstOrDefault();
                }
            }
            catch
            {
                BrandIconImage.Source = null;
            }
        }

    }
}
