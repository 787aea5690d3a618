/*
 * Runs a three-step WPF install wizard: the user accepts the license, picks a folder and shortcut
 * options, then installs and sees the outcome. Two fields drive the whole view. currentStep (0–2)
 * picks the visible page and the step header, and installViewState picks the panel and button
 * label on the last page; each handler changes them and then calls UpdateStepPresentation to
 * redraw. The install itself is delegated to the installAsync callback, which receives a
 * PlatformInstallerRequest built from the validated folder and the checkboxes. The caller reads
 * InstallRoot, InstallSucceeded, InstallFailed, InstallResult and LaunchAfterInstall afterwards.
 * Closing is refused while installing, and otherwise must pass a confirmation dialog unless
 * closeAllowed is set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace ZalleBex.PlatformInstaller
{
    internal sealed partial class InstallLocationDialog : HandyControl.Controls.Window
    {
        /// <summary>
        /// Performs the actual installation. The constructor rejects null, so the await in
        /// InstallPlatformAsync needs no check.
        /// </summary>
        private readonly Func<PlatformInstallerRequest, Task<ZalleBex.PlatformCore.PlatformInstallResult>> installAsync;
        /// <summary>
        /// When false, the shortcut checkboxes are disabled and unchecked, and the request ANDs
        /// them with this flag as well.
        /// </summary>
        private readonly bool allowShellIntegration;
        private readonly bool allowLaunch;
        /// <summary>
        /// Static, so every dialog instance shares the same brush objects.
        /// </summary>
        private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(22, 137, 239));
        private static readonly Brush InactiveBorderBrush = new SolidColorBrush(Color.FromRgb(188, 201, 215));
        private static readonly Brush InactiveTextBrush = new SolidColorBrush(Color.FromRgb(122, 134, 153));
        private static readonly Brush ActiveTextBrush = new SolidColorBrush(Color.FromRgb(37, 48, 68));
        private static readonly Brush CompletedConnectorBrush = new SolidColorBrush(Color.FromRgb(116, 187, 240));
        /// <summary>
        /// 0 is the license page, 1 the folder and shortcut page, 2 the install page. It moves
        /// forward only in PrimaryButton_Click and back only in BackButton_Click.
        /// </summary>
        private int currentStep;
        /// <summary>
        /// Starts as Ready, the first enum member. It only affects what is shown once currentStep
        /// is 2.
        /// </summary>
        private InstallViewState installViewState;
        /// <summary>
        /// Set just before a programmatic Close so that Window_Closing lets the close through
        /// instead of asking again.
        /// </summary>
        private bool closeAllowed;
        /// <summary>
        /// Guards against stacking confirmation dialogs when the close button and Window_Closing
        /// both ask for one.
        /// </summary>
        private bool closeConfirmationVisible;

        internal InstallLocationDialog(
            string defaultInstallRoot,
            bool allowShellIntegration,
            bool allowLaunch,
            Func<PlatformInstallerRequest, Task<ZalleBex.PlatformCore.PlatformInstallResult>> installAsync)
        {
            this.installAsync = installAsync ?? throw new ArgumentNullException(nameof(installAsync));
            this.allowShellIntegration = allowShellIntegration;
            this.allowLaunch = allowLaunch;
            // Must run before any named control is touched below, because those fields are
            // assigned by the XAML loader.
            InitializeComponent();
            LoadBrandIcon();
            // A null default gives an empty box. The text is only validated when the user
            // continues from step 1.
            InstallPathTextBox.Text = defaultInstallRoot ?? string.Empty;
            LicenseTextBlock.Text = LoadLicenseAgreement();
            DesktopShortcutCheckBox.IsEnabled = allowShellIntegration;
            StartMenuShortcutCheckBox.IsEnabled = allowShellIntegration;
            if (!allowShellIntegration)
            {
                DesktopShortcutCheckBox.IsChecked = false;
                StartMenuShortcutCheckBox.IsChecked = false;
            }

            LaunchAfterInstallCheckBox.IsEnabled = allowLaunch;
            // The launch option is pre-checked exactly when launching is allowed.
            LaunchAfterInstallCheckBox.IsChecked = allowLaunch;
            // First render shows step 0, with the primary button disabled until the license box is
            // checked.
            UpdateStepPresentation();
        }

        public string InstallRoot { get; private set; } = string.Empty;
        public bool InstallSucceeded { get; private set; }
        public bool InstallFailed { get; private set; }
        /// <summary>
        /// Checks allowLaunch again, so a checked but disabled box can never request a launch.
        /// </summary>
        public bool LaunchAfterInstall => allowLaunch && LaunchAfterInstallCheckBox.IsChecked == true;
        public ZalleBex.PlatformCore.PlatformInstallResult? InstallResult { get; private set; }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove requires the left button to be down, hence the state check above.
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
            => SystemCommands.MinimizeWindow(this);

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // While the install is running, the close button does nothing.
            if (installViewState == InstallViewState.Installing)
            {
                return;
            }

            ShowCloseConfirmation();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (closeAllowed)
            {
                return;
            }

            if (installViewState == InstallViewState.Installing)
            {
                // Closing during installation is cancelled silently, with no prompt.
                e.Cancel = true;
                return;
            }

            // User-initiated close attempts become confirmations.
            e.Cancel = true;
            // The prompt is posted to the dispatcher, so the modal dialog opens after this Closing
            // handler has returned.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new Action(ShowCloseConfirmation));
        }

        private void ShowCloseConfirmation()
        {
            if (closeConfirmationVisible)
            {
                return;
            }

            closeConfirmationVisible = true;
            try
            {
                // On confirmation, Close is posted rather than called inline, so it runs after
                // this method has reset the guard. The IsVisible check skips it if the window is
                // already gone, and closeAllowed makes Window_Closing pass it through.
                var dialog = new ExitConfirmDialog { Owner = this }; if (dialog.ShowDialog() == true) Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                if (!IsVisible)
                {
                    return;
                }

                closeAllowed = true;
                Close();
                }));
            }
            finally
            {
                // Runs in finally so a throwing ShowDialog cannot leave the guard stuck.
                closeConfirmationVisible = false;
            }
        }

        private void LicenseAcceptedCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // On later steps the primary button's enabled state belongs to UpdateStepPresentation,
            // so the checkbox only controls it on step 0.
            if (currentStep == 0)
            {
                PrimaryButton.IsEnabled = LicenseAcceptedCheckBox.IsChecked == true;
            }
        }

        /// <summary>
        /// Any edit hides a stale validation message from a previous attempt.
        /// </summary>
        private void InstallPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
            => ClearPathError();

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "选择鸣叶月游戏平台的安装位置",
                ShowNewFolderButton = true,
                SelectedPath = ResolveExistingSelection(InstallPathTextBox.Text)
            };
            // Wraps the WPF window handle so the Windows Forms dialog is modal to this window.
            var owner = new Win32Window(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            if (dialog.ShowDialog(owner) == WinForms.DialogResult.OK)
            {
                InstallPathTextBox.Text = dialog.SelectedPath;
                InstallPathTextBox.CaretIndex = InstallPathTextBox.Text.Length;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Step 1 goes back to 0. Step 2 goes back only from Ready or Failed and resets to
            // Ready, so moving forward again shows the summary panel rather than the old failure.
            if (currentStep == 1)
            {
                currentStep = 0;
            }
            else if (currentStep == 2 &&
                     installViewState != InstallViewState.Installing &&
                     installViewState != InstallViewState.Completed)
            {
                currentStep = 1;
                installViewState = InstallViewState.Ready;
            }

            UpdateStepPresentation();
        }

        /// <summary>
        /// async void because it is an event handler. Exceptions from the install are caught inside
        /// InstallPlatformAsync.
        /// </summary>
        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentStep == 0)
            {
                if (LicenseAcceptedCheckBox.IsChecked != true)
                {
                    return;
                }

                currentStep = 1;
                UpdateStepPresentation();
                InstallPathTextBox.Focus();
                InstallPathTextBox.CaretIndex = InstallPathTextBox.Text.Length;
                return;
            }

            if (currentStep == 1)
            {
                // On invalid input the wizard stays on step 1, and TryResolveInstallRoot has
                // already shown the error.
                if (!TryResolveInstallRoot(out var installRoot))
                {
                    return;
                }

                // Only a normalized, validated path is stored, and it is what the request and the
                // summary use.
                InstallRoot = installRoot;
                // The summary is built now from the current checkboxes. They cannot change later
                // because step 2 does not show them.
                PopulateReadySummary();
                currentStep = 2;
                installViewState = InstallViewState.Ready;
                UpdateStepPresentation();
                return;
            }

            if (installViewState == InstallViewState.Completed)
            {
                // Finish sets closeAllowed so the close bypasses the confirmation prompt.
                closeAllowed = true;
                DialogResult = true;
                Close();
                return;
            }

            // Reached from Ready or Failed, so the same button both starts the install and retries
            // it.
            await InstallPlatformAsync();
        }

        private async Task InstallPlatformAsync()
        {
            // Renders the Installing state before the await, which disables the primary button and
            // hides Back so the install cannot be started twice.
            installViewState = InstallViewState.Installing;
            UpdateStepPresentation();

            var request = new PlatformInstallerRequest
            {
                InstallRoot = InstallRoot,
                CreateDesktopShortcut = allowShellIntegration &&
                    DesktopShortcutCheckBox.IsChecked == true,
                CreateStartMenuShortcut = allowShellIntegration &&
                    StartMenuShortcutCheckBox.IsChecked == true
            };

            try
            {
                // A null result fails the Ok test, so it counts as a failure.
                InstallResult = await installAsync(request);
                InstallSucceeded = InstallResult?.Ok == true;
                if (!InstallSucceeded)
                {
                    // A non-success result is turned into an exception, so every failure goes
                    // through one catch path and one message builder.
                    throw new InvalidOperationException("平台安装事务未返回成功状态。");
                }

                InstallFailed = false;
                CompletedDescriptionText.Text = "鸣叶月游戏平台已安装到所选位置，可以立即开始使用。";
                installViewState = InstallViewState.Completed;
            }
            catch (Exception exception)
            {
                InstallSucceeded = false;
                InstallFailed = true;
                // The support reference from PlatformDiagnosticLog is appended on its own line
                // only when it is not blank.
                FailureMessageText.Text =
                    BuildFailureMessage(exception) +
                    (string.IsNullOrWhiteSpace(ZalleBex.PlatformCore.PlatformDiagnosticLog.SupportReference)
                        ? string.Empty
                        : Environment.NewLine + "诊断编号：" + ZalleBex.PlatformCore.PlatformDiagnosticLog.SupportReference);
                installViewState = InstallViewState.Failed;
            }

            // One redraw after either branch shows the completed or the failed panel.
            UpdateStepPresentation();
        }

        private static string BuildFailureMessage(Exception exception)
        {
            // GetBaseException reaches the innermost exception. A null exception gives an empty
            // message, matches no fragment, and falls to the discard arm of the switch below.
            var message = exception?.GetBaseException()?.Message ?? string.Empty;
            // Known message fragments are checked first, by case-insensitive substring, so a
            // specific explanation wins over the generic type-based text.
            if (message.IndexOf("相同 releaseSequence 对应了不同 manifest", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "本机已安装同一发布序号的另一份平台包。请使用更新序号更高的新安装器，或选择新的空文件夹。";
            }

            if (message.IndexOf("平台安装目录必须与单产品", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "平台不能安装到单产品目录，请选择其他专用文件夹。";
            }

            if (message.IndexOf("平台只能安装到新的或空的专用文件夹", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "所选文件夹中已有文件，请返回上一步选择一个空文件夹。";
            }

            // Matched by runtime type, so subclasses such as FileNotFoundException get the
            // IOException text. Anything unlisted gets the generic retry message.
            return exception switch
            {
                UnauthorizedAccessException => "当前安装位置没有写入权限，请改用可写的专用文件夹后重试。",
                IOException => "安装位置中的文件正在被其他程序占用，请关闭相关程序后重试。",
                System.Security.Cryptography.CryptographicException => "安装包校验失败，文件可能已损坏，请重新下载或重新生成安装器。",
                InvalidDataException => "安装包内容不完整或与当前平台版本不兼容，请使用最新安装器。",
                _ => "安装组件时遇到未预期的问题，请重试；如果仍然失败，请导出诊断包。"
            };
        }

        private void UpdateStepPresentation()
        {
            LicensePage.Visibility = currentStep == 0 ? Visibility.Visible : Visibility.Collapsed;
            SettingsPage.Visibility = currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            InstallPage.Visibility = currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;

            // Step n is highlighted once currentStep ≥ n−1 and shows a check mark once passed. For
            // example, currentStep 1 gives step 1 ✓, step 2 showing "2" highlighted, and step 3
            // grey. Step 3 shows its check only after a successful install.
            SetStepState(1, currentStep >= 0, currentStep > 0);
            SetStepState(2, currentStep >= 1, currentStep > 1);
            SetStepState(3, currentStep >= 2, InstallSucceeded);

            StepOneConnector.Background = currentStep > 0
                ? CompletedConnectorBrush
                : InactiveBorderBrush;
            StepTwoConnector.Background = currentStep > 1
                ? CompletedConnectorBrush
                : InactiveBorderBrush;

            // Exactly one panel is visible for each state. On steps 0 and 1 the state is Ready,
            // but InstallPage itself is collapsed, so nothing from it shows.
            ReadyPanel.Visibility = installViewState == InstallViewState.Ready
                ? Visibility.Visible
                : Visibility.Collapsed;
            InstallingPanel.Visibility = installViewState == InstallViewState.Installing
                ? Visibility.Visible
                : Visibility.Collapsed;
            CompletedPanel.Visibility = installViewState == InstallViewState.Completed
                ? Visibility.Visible
                : Visibility.Collapsed;
            FailedPanel.Visibility = installViewState == InstallViewState.Failed
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Back is hidden on the license page, during installation and after success.
            BackButton.Visibility = currentStep > 0 &&
                                    installViewState != InstallViewState.Installing &&
                                    installViewState != InstallViewState.Completed
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The final else covers Failed, where the primary button offers a retry.
            if (currentStep == 0)
            {
                PrimaryButton.Content = "同意并继续";
                PrimaryButton.IsEnabled = LicenseAcceptedCheckBox.IsChecked == true;
            }
            else if (currentStep == 1)
            {
                PrimaryButton.Content = "继续";
                PrimaryButton.IsEnabled = true;
            }
            else if (installViewState == InstallViewState.Ready)
            {
                PrimaryButton.Content = "开始安装";
                PrimaryButton.IsEnabled = true;
            }
            else if (installViewState == InstallViewState.Installing)
            {
                PrimaryButton.Content = "正在安装";
                PrimaryButton.IsEnabled = false;
            }
            else if (installViewState == InstallViewState.Completed)
            {
                PrimaryButton.Content = "完成";
                PrimaryButton.IsEnabled = true;
            }
            else
            {
                PrimaryButton.Content = "重试安装";
                PrimaryButton.IsEnabled = true;
            }
        }

        private void SetStepState(int step, bool active, bool completed)
        {
            // Any step number other than 1 or 2 selects the third set of controls.
            var circle = step == 1 ? StepOneCircle : step == 2 ? StepTwoCircle : StepThreeCircle;
            var number = step == 1 ? StepOneNumber : step == 2 ? StepTwoNumber : StepThreeNumber;
            var title = step == 1 ? StepOneTitle : step == 2 ? StepTwoTitle : StepThreeTitle;

            circle.Background = active ? ActiveBrush : Brushes.White;
            circle.BorderBrush = active ? ActiveBrush : InactiveBorderBrush;
            circle.BorderThickness = new Thickness(1);
            number.Foreground = active ? Brushes.White : InactiveTextBrush;
            number.Text = completed ? "✓" : step.ToString();
            title.Foreground = active ? ActiveTextBrush : InactiveTextBrush;
        }

        private bool TryResolveInstallRoot(out string installRoot)
        {
            // Assigned before the try so the out parameter is set on the catch path too.
            installRoot = string.Empty;
            try
            {
                // Normalization and the dedicated-folder check may both throw. Their messages
                // become the inline error text.
                installRoot = ZalleBex.PlatformCore.PlatformInstallLayout
                    .NormalizeInstallRoot(InstallPathTextBox.Text);
                EnsureDedicatedPlatformRoot(installRoot);
                ClearPathError();
                return true;
            }
            catch (Exception exception)
            {
                // Trim removes the trailing spaces carried by the messages thrown in
                // EnsureDedicatedPlatformRoot.
                PathErrorText.Text = exception.Message.Trim();
                PathErrorText.Visibility = Visibility.Visible;
                InstallPathTextBox.Focus();
                return false;
            }
        }

        private void PopulateReadySummary()
        {
            SummaryPathText.Text = InstallRoot;
            // An existing managed platform root is summarized as an update that keeps user data;
            // any other folder as a fresh install.
            SummaryModeText.Text = ZalleBex.PlatformCore.PlatformInstallLayout.IsManagedInstallRoot(InstallRoot)
                ? "更新现有平台（保留用户数据）"
                : "全新安装";
            // Unchecked options become empty strings and are filtered out. Two names join with
            // "、", and none gives the "no shortcuts" text.
            var shortcuts = new[]
            {
                DesktopShortcutCheckBox.IsChecked == true ? "桌面快捷方式" : string.Empty,
                StartMenuShortcutCheckBox.IsChecked == true ? "开始菜单" : string.Empty
            }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            SummaryShortcutText.Text = shortcuts.Length == 0 ? "不创建快捷方式" : string.Join("、", shortcuts);
        }

        private void ClearPathError()
        {
            // PathErrorText can still be null if TextChanged fires while the XAML is loading,
            // before this field is connected.
            if (PathErrorText is null)
            {
                return;
            }

            PathErrorText.Text = string.Empty;
            PathErrorText.Visibility = Visibility.Collapsed;
        }

        private static void EnsureDedicatedPlatformRoot(string installRoot)
        {
            // The folder used by single-product installs, and everything below it, is refused. The
            // separator is appended so that a sibling folder is not caught by the prefix test. For
            // example, with root ...\Local\ZalleBex, "...\Local\ZalleBex2" passes
            // and "...\Local\ZalleBex\A" is rejected.
            var localProductsRoot = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalleBex"));
            var rootWithSeparator = localProductsRoot.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (installRoot.Equals(localProductsRoot, StringComparison.OrdinalIgnoreCase) ||
                installRoot.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("该位置由单产品 EXE 使用。请为游戏平台选择其他文件夹。 ");
            }

            // A folder that does not exist yet is accepted, and so is an existing managed platform
            // root, which is treated as an update.
            if (!Directory.Exists(installRoot) ||
                ZalleBex.PlatformCore.PlatformInstallLayout.IsManagedInstallRoot(installRoot))
            {
                return;
            }

            // Any other existing folder must be completely empty. A single file or subfolder
            // rejects it.
            if (Directory.EnumerateFileSystemEntries(installRoot).Any())
            {
                throw new InvalidOperationException("该文件夹中已有文件，请选择一个空文件夹。 ");
            }
        }

        private static string ResolveExistingSelection(string value)
        {
            try
            {
                // Environment variables are expanded first, so input like %LOCALAPPDATA%\X
                // resolves to a real path before the existence checks.
                var candidate = Path.GetFullPath(Environment.ExpandEnvironmentVariables(value ?? string.Empty));
                // Walks up parents until one exists. C:\Games\New\Sub with only C:\Games present
                // yields C:\Games. Past a drive root, GetDirectoryName gives null, which becomes
                // empty and ends the loop.
                while (!string.IsNullOrWhiteSpace(candidate) && !Directory.Exists(candidate))
                {
                    candidate = Path.GetDirectoryName(candidate) ?? string.Empty;
                }

                return candidate ?? string.Empty;
            }
            catch
            {
                // Malformed input, such as invalid path characters, just leaves the browser
                // without a preselected folder.
                return string.Empty;
            }
        }

        private static string LoadLicenseAgreement()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Matched by name suffix, because embedded resource names carry a namespace prefix. A
            // missing resource shows a built-in placeholder instead of failing.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(
                name => name.EndsWith("PlatformEula.zh-CN.txt", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return "鸣叶月游戏平台最终用户许可协议\n\n许可协议资源暂不可用，请重新下载安装程序。";
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            // Reads as UTF-8, with byte-order-mark detection enabled.
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            return reader.ReadToEnd();
        }

        private void LoadBrandIcon()
        {
            try
            {
                var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app_icon.ico"));
                if (resource is not null)
                {
                    using (resource.Stream)
                    {
                        // OnLoad makes the decoder read all frames before the using block disposes
                        // the stream.
                        var decoder = new IconBitmapDecoder(resource.Stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        // Chooses the frame with the largest pixel area, for the sharpest
                        // rendering when scaled down.
                        BrandIconImage.Source = decoder.Frames?.OrderByDescending(frame => frame.PixelWidth * frame.PixelHeight).FirstOrDefault();
                    }
                }
            }
            catch
            {
                // Any failure to load or decode simply leaves the brand image empty.
                BrandIconImage.Source = null;
            }
        }

        /// <summary>
        /// Minimal adapter exposing a window handle through the Windows Forms owner interface.
        /// </summary>
        private sealed class Win32Window : WinForms.IWin32Window
        {
            public Win32Window(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }

        private enum InstallViewState
        {
            Ready,
            Installing,
            Completed,
            Failed
        }
    }

    /// <summary>Input collected by the platform installation dialog.</summary>
    internal sealed class PlatformInstallerRequest
    {
        /// <summary>
        /// Holds the normalized path that passed validation on step 1.
        /// </summary>
        public string InstallRoot { get; set; } = string.Empty;
        /// <summary>
        /// Both shortcut flags are already ANDed with the dialog's shell-integration permission.
        /// </summary>
        public bool CreateDesktopShortcut { get; set; }
        public bool CreateStartMenuShortcut { get; set; }
    }
}
