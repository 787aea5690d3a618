/*
 * Drives the platform settings page. The constructor takes four required services, subscribes to
 * the update coordinator's StateChanged, paints its current snapshot, builds the background preset
 * list and sound toggle, and starts an unawaited cache-size read. Update state flows one way: the
 * coordinator's snapshot goes through ApplyUpdateState into text, progress and button state, and
 * events raised off the UI thread are marshalled onto it. The applyingAppearanceState flag mutes
 * the click and toggle handlers while controls are filled in by code. Cache clearing and
 * diagnostic export run on the thread pool, resume on the UI thread, and keep their buttons
 * disabled until done; Dispose drops the coordinator subscription.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Appearance;

namespace ZalleBex.Shell.Desktop.Platform {
    public partial class PlatformSettingsView : UserControl, IDisposable {
        private readonly PlatformRuntimeContext runtimeContext;
        private readonly PlatformUpdateCoordinator updateCoordinator;
        private readonly DesktopAppearanceService appearanceService;
        private readonly DesktopNotificationService notificationService;
        /// <summary>
        /// True only while InitializeAppearanceControls assigns control values, so the Click,
        /// Checked and Unchecked handlers don't write those same values back to the appearance
        /// service.
        /// </summary>
        private bool applyingAppearanceState;

        /// <summary>
        /// InitializeComponent runs first so the named controls exist before ApplyUpdateState and
        /// InitializeAppearanceControls touch them. The null checks throw before the event
        /// subscription, so a failed construction leaves no handler attached to the coordinator.
        /// </summary>
        internal PlatformSettingsView(
            PlatformRuntimeContext runtimeContext,
            PlatformUpdateCoordinator updateCoordinator,
            DesktopAppearanceService appearanceService,
            DesktopNotificationService notificationService) {
            InitializeComponent();
            this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
            this.updateCoordinator = updateCoordinator ?? throw new ArgumentNullException(nameof(updateCoordinator));
            this.appearanceService = appearanceService ?? throw new ArgumentNullException(nameof(appearanceService));
            this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            PlatformVersionTextBlock.Text = "v" + runtimeContext.PlatformVersion;
            // Subscribing before reading Current means a state change between the two steps is
            // still painted, at worst twice, never missed.
            this.updateCoordinator.StateChanged += UpdateCoordinator_OnStateChanged;
            ApplyUpdateState(this.updateCoordinator.Current);
            InitializeAppearanceControls();
            // The task is discarded. This is safe because RefreshCacheSizeAsync catches every
            // exception itself and writes a fallback text instead.
            _ = RefreshCacheSizeAsync();
        }

        /// <summary>
        /// The coordinator's event holds a delegate to this view, so without this it keeps the view
        /// reachable and keeps calling ApplyUpdateState on it.
        /// </summary>
        public void Dispose() {
            this.updateCoordinator.StateChanged -= UpdateCoordinator_OnStateChanged;
        }

        /// <summary>
        /// These are instance properties because the XAML binds each button icon's Path data to
        /// them through a RelativeSource lookup of the UserControl.
        /// </summary>
        public Geometry TrashIconGeometry {
            get;
        } = ShellNavigationIconRegistry.ResolveIcon("Trash2");

        public Geometry RefreshIconGeometry {
            get;
        } = ShellNavigationIconRegistry.ResolveIcon("RefreshCw");

        public Geometry FolderOpenIconGeometry {
            get;
        } = ShellNavigationIconRegistry.ResolveIcon("FolderOpen");

        public Geometry ArchiveIconGeometry {
            get;
        } = ShellNavigationIconRegistry.ResolveIcon("Archive");

        /// <summary>
        /// The awaited result is not used here. Progress and outcome reach the UI only through
        /// StateChanged and ApplyUpdateState.
        /// </summary>
        private async void CheckPlatformUpdateButton_OnClick(object sender, RoutedEventArgs e) {
            await this.updateCoordinator.CheckAndPrepareAsync(true).ConfigureAwait(true);
        }

        private void UpdateCoordinator_OnStateChanged(object sender, EventArgs e) {
            // StateChanged may be raised off the UI thread. BeginInvoke queues the repaint and
            // reads Current when it runs, so the snapshot shown is the latest one, not the one at
            // raise time.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => ApplyUpdateState(this.updateCoordinator.Current)));
                return;
            }
            ApplyUpdateState(this.updateCoordinator.Current);
        }

        /// <summary>
        /// A null snapshot leaves the previous display unchanged. Example: CurrentVersion "1.2.0"
        /// with LatestVersion "1.3.0" shows both versions. If LatestVersion is blank or equal
        /// ignoring case, for example "1.2.0", only the current version is shown.
        /// </summary>
        private void ApplyUpdateState(PlatformUpdateSnapshot update) {
            if (update == null) {
                return;
            }
            var versionText = "当前版本 v" + update.CurrentVersion;
            if (!string.IsNullOrWhiteSpace(update.LatestVersion) && !string.Equals(update.LatestVersion, update.CurrentVersion, StringComparison.OrdinalIgnoreCase)) {
                versionText = versionText + "  ·  最新版本 v" + update.LatestVersion;
            }
            this.PlatformUpdateVersionTextBlock.Text = versionText;
            this.PlatformUpdateStatusTextBlock.Text = update.Message;
            // The bar is visible only while Downloading, but its value is always assigned. The
            // XAML fixes its range at 0 to 100.
            this.PlatformUpdateProgressBar.Visibility = update.Stage == PlatformUpdateStage.Downloading ? Visibility.Visible : Visibility.Collapsed;
            this.PlatformUpdateProgressBar.Value = update.ProgressPercentage;
            // The check time is held in UTC and shown in local time. With no check recorded, the
            // line is both hidden and emptied.
            this.PlatformUpdateLastCheckedTextBlock.Visibility = update.LastCheckedAtUtc.HasValue ? Visibility.Visible : Visibility.Collapsed;
            this.PlatformUpdateLastCheckedTextBlock.Text = update.LastCheckedAtUtc.HasValue
                ? "最后检查 " + update.LastCheckedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : string.Empty;
            // Whether the button is enabled depends only on the snapshot's CanCheck, not on the
            // stage that picks its caption.
            this.CheckPlatformUpdateButton.IsEnabled = update.CanCheck;
            this.CheckPlatformUpdateButtonTextBlock.Text = ResolveUpdateButtonText(update.Stage);
        }

        /// <summary>
        /// ReadyToRestart and Applying share one caption, and Failed turns the button into a retry.
        /// Any other stage, including ones not listed, falls back to the plain check caption.
        /// </summary>
        private static string ResolveUpdateButtonText(PlatformUpdateStage stage) {
            switch (stage) {
                case PlatformUpdateStage.Checking:
                    return "正在检查";
                case PlatformUpdateStage.Downloading:
                    return "正在更新";
                case PlatformUpdateStage.ReadyToRestart:
                case PlatformUpdateStage.Applying:
                    return "即将重启";
                case PlatformUpdateStage.WaitingForProductExit:
                    return "等待退出修改器";
                case PlatformUpdateStage.Failed:
                    return "重新尝试";
                default:
                    return "检查更新";
            }
        }

        /// <summary>
        /// Builds one option per preset, marking it selected when its Id matches SelectedPreset.Id
        /// ignoring case. SelectedPreset is dereferenced for every preset, so it must not be null.
        /// </summary>
        private void InitializeAppearanceControls() {
            var presets = this.appearanceService.Presets
                .Select(preset => new BackgroundPresetOption(
                    preset.Id,
                    preset.DisplayName,
                    this.appearanceService.CreatePreviewBrush(preset),
                    string.Equals(preset.Id, this.appearanceService.SelectedPreset.Id, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Setting IsChecked raises Checked or Unchecked synchronously. Without the flag, that
            // would call SetUiSoundsEnabled with the value just read from the service.
            this.applyingAppearanceState = true;
            this.BackgroundPresetItemsControl.ItemsSource = presets;
            this.UiSoundsToggleButton.IsChecked = this.appearanceService.UiSoundsEnabled;
            this.applyingAppearanceState = false;
        }

        /// <summary>
        /// The option comes from the clicked RadioButton's DataContext. The radio binding is
        /// OneWay, so after saving, every option's selection is recomputed here. SetSelected
        /// notifies only on a real change, so only the rows whose state flipped repaint.
        /// </summary>
        private void BackgroundPresetRadioButton_OnClick(object sender, RoutedEventArgs e) {
            if (this.applyingAppearanceState || !(sender is FrameworkElement element) || !(element.DataContext is BackgroundPresetOption option)) {
                return;
            }

            this.appearanceService.SetSelectedPreset(option.Id);
            foreach (var presetOption in this.BackgroundPresetItemsControl.Items.OfType<BackgroundPresetOption>()) {
                presetOption.SetSelected(string.Equals(presetOption.Id, option.Id, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Checked and Unchecked each write one fixed value, and together they mirror the toggle
        /// state into the service.
        /// </summary>
        private void UiSoundsToggleButton_OnChecked(object sender, RoutedEventArgs e) {
            if (!this.applyingAppearanceState) {
                this.appearanceService.SetUiSoundsEnabled(true);
            }
        }

        private void UiSoundsToggleButton_OnUnchecked(object sender, RoutedEventArgs e) {
            if (!this.applyingAppearanceState) {
                this.appearanceService.SetUiSoundsEnabled(false);
            }
        }

        /// <summary>
        /// Nothing is touched unless the confirmation dialog returns true.
        /// </summary>
        private async void ClearCacheButton_OnClick(object sender, RoutedEventArgs e) {
            var confirmed = DesktopConfirmationDialog.Show(
                System.Windows.Window.GetWindow(this),
                new DesktopConfirmationDialogOptions {
                    Title = "清理缓存",
                    Message = "确认清理缓存？",
                    Detail = "只会删除图片和临时数据，不会影响账号、收藏或已安装游戏。",
                    ConfirmText = "清理",
                    CancelText = "取消",
                    Intent = DesktopConfirmationIntent.Danger
                });
            if (!confirmed) {
                return;
            }
            // The button stays disabled for the whole operation, and finally re-enables it
            // whatever the outcome.
            ClearCacheButton.IsEnabled = false;
            CacheSizeTextBlock.Text = "清理中";
            try {
                // Deletion runs on the thread pool. ConfigureAwait(true) resumes on the UI thread
                // so the controls can be updated afterwards.
                await System.Threading.Tasks.Task.Run(() => {
                    PlatformCacheMaintenance.Clear(runtimeContext.UserDataRoot, runtimeContext.CacheRoot);
                }).ConfigureAwait(true);
                // After a successful clear, the size is set directly instead of being measured
                // again.
                CacheSizeTextBlock.Text = "0 B";
                notificationService.ShowSuccess("缓存已清理。");
            } catch (InvalidOperationException) {
                CacheSizeTextBlock.Text = "目录不可用";
                notificationService.ShowError("缓存目录不可用，清理未完成。");
            } catch (UnauthorizedAccessException) {
                CacheSizeTextBlock.Text = "权限不足";
                notificationService.ShowError("没有权限清理缓存，请检查目录权限。");
                await RefreshCacheSizeAsync().ConfigureAwait(true);
            } catch (System.IO.IOException) {
                CacheSizeTextBlock.Text = "正在使用";
                notificationService.ShowWarning("缓存正在被使用，请关闭相关程序后重试。");
                await RefreshCacheSizeAsync().ConfigureAwait(true);
            } catch {
                CacheSizeTextBlock.Text = "清理失败";
                notificationService.ShowError("缓存清理失败，请稍后重试。");
                await RefreshCacheSizeAsync().ConfigureAwait(true);
            } finally {
                ClearCacheButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses the log's own DiagnosticDirectory and falls back to a diagnostics folder under
        /// UserDataRoot when that is blank. CreateDirectory gives the shell an existing folder to
        /// open and does nothing if it already exists. Errors are logged and shown instead of
        /// thrown.
        /// </summary>
        private void OpenDiagnosticsFolderButton_OnClick(object sender, RoutedEventArgs e) {
            try {
                var directory = PlatformCore.PlatformDiagnosticLog.DiagnosticDirectory;
                if (string.IsNullOrWhiteSpace(directory)) {
                    directory = System.IO.Path.Combine(runtimeContext.UserDataRoot, "diagnostics");
                }
                System.IO.Directory.CreateDirectory(directory);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = directory,
                    UseShellExecute = true
                });
                DiagnosticsStatusTextBlock.Text = "日志目录已打开";
            } catch (Exception ex) {
                PlatformCore.PlatformDiagnosticLog.WriteException("diagnostics.open_directory_failed", ex, "The diagnostics directory could not be opened.");
                DiagnosticsStatusTextBlock.Text = "日志目录暂时无法打开";
                notificationService.ShowError("日志目录暂时无法打开，请稍后重试。");
            }
        }

        /// <summary>
        /// The default file name carries a local yyyyMMdd-HHmmss stamp, so repeated exports get
        /// distinct names, and OverwritePrompt asks before replacing a file. ShowDialog returns
        /// bool?, so both cancel and null stop here.
        /// </summary>
        private async void ExportDiagnosticsButton_OnClick(object sender, RoutedEventArgs e) {
            var dialog = new Microsoft.Win32.SaveFileDialog {
                Title = "导出诊断包",
                Filter = "ZIP 压缩包 (*.zip)|*.zip",
                AddExtension = true,
                DefaultExt = ".zip",
                OverwritePrompt = true,
                FileName = "鸣叶月游戏助手-诊断-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip"
            };
            if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) {
                return;
            }

            // Both diagnostic buttons are disabled so the folder can't be opened while an export
            // runs. finally restores both.
            ExportDiagnosticsButton.IsEnabled = false;
            OpenDiagnosticsFolderButton.IsEnabled = false;
            DiagnosticsStatusTextBlock.Text = "正在导出诊断包";
            try {
                // Export reads from InstallRoot and writes to the chosen path on the thread pool.
                // The support reference is appended to the status only when one is returned.
                var result = await System.Threading.Tasks.Task.Run(() =>
                    PlatformCore.PlatformDiagnosticBundleExporter.Export(runtimeContext.InstallRoot, dialog.FileName)).ConfigureAwait(true);
                DiagnosticsStatusTextBlock.Text = string.IsNullOrWhiteSpace(result.SupportReference)
                    ? "诊断包已导出"
                    : "诊断包已导出 · 编号 " + result.SupportReference;
                notificationService.ShowSuccess("诊断包已导出。需要排查时可将该文件提供给技术支持。");
            } catch (UnauthorizedAccessException) {
                DiagnosticsStatusTextBlock.Text = "导出位置没有写入权限";
                notificationService.ShowError("导出位置没有写入权限，请选择其他目录。");
            } catch (System.IO.IOException) {
                DiagnosticsStatusTextBlock.Text = "诊断包导出失败";
                notificationService.ShowError("诊断包正在被占用或磁盘空间不足，请稍后重试。");
            } catch {
                DiagnosticsStatusTextBlock.Text = "诊断包导出失败";
                notificationService.ShowError("诊断包导出失败，请稍后重试。");
            } finally {
                ExportDiagnosticsButton.IsEnabled = true;
                OpenDiagnosticsFolderButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Measurement runs on the thread pool. Any failure becomes a fallback text instead of an
        /// exception, which is what lets the constructor start this without awaiting it.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshCacheSizeAsync() {
            try {
                var size = await System.Threading.Tasks.Task.Run(() => PlatformCacheMaintenance.GetSize(runtimeContext.UserDataRoot, runtimeContext.CacheRoot)).ConfigureAwait(true);
                CacheSizeTextBlock.Text = FormatBytes(size);
            } catch {
                CacheSizeTextBlock.Text = "不可用";
            }
        }

        /// <summary>
        /// Uses 1024-based thresholds, with up to two decimals for GB and one for MB and KB.
        /// Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5242880 gives "5 MB".
        /// </summary>
        private static string FormatBytes(long bytes) {
            if (bytes >= 1024L * 1024L * 1024L) {
                return (bytes / 1024d / 1024d / 1024d).ToString("0.##") + " GB";
            }
            if (bytes >= 1024L * 1024L) {
                return (bytes / 1024d / 1024d).ToString("0.#") + " MB";
            }
            if (bytes >= 1024L) {
                return (bytes / 1024d).ToString("0.#") + " KB";
            }
            return bytes.ToString() + " B";
        }

        /// <summary>
        /// Row model for one preset tile. IsSelected is read-only to the binding and changes only
        /// through SetSelected, which raises PropertyChanged. Null id or name becomes empty, so the
        /// Id comparisons and the label never see null.
        /// </summary>
        private sealed class BackgroundPresetOption : INotifyPropertyChanged {
            private bool isSelected;

            public BackgroundPresetOption(string id, string displayName, Brush previewBrush, bool isSelected) {
                Id = id ?? string.Empty;
                DisplayName = displayName ?? string.Empty;
                PreviewBrush = previewBrush;
                this.isSelected = isSelected;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Id {
                get;
            }

            public string DisplayName {
                get;
            }

            public Brush PreviewBrush {
                get;
            }

            public bool IsSelected => this.isSelected;

            public void SetSelected(bool selected) {
                if (this.isSelected == selected) {
                    return;
                }
                this.isSelected = selected;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
