/*
 * Re-checks the signed-in account's product entitlement by asking the platform data coordinator to
 * issue a product ticket against the desktop license manager. It does this after an account
 * change, on user request, or after a local change, and applies a prepared platform update by
 * launching the updater and shutting down. The account-change refresh snapshots the license
 * manager, the coordinator and a generation counter before each await. It retries while any of
 * them moves. The refresh-in-progress and refresh-pending flags collapse overlapping requests into
 * one more run. The update-apply flag stays set only when the updater process was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using HandyControl.Controls;
using HandyControl.Data;
using ZalleBex.Contracts;
using ZalleBex.HostClient;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop
{
    /// <summary>
    /// Signals that the account has no usable entitlement for a product; a blank or whitespace
    /// message is replaced by a default saying the account holds no valid entitlement for the game.
    /// </summary>
    internal sealed class PlatformProductAuthorizationException : Exception
    {
        public PlatformProductAuthorizationException(string message)
            : base(string.IsNullOrWhiteSpace(message) ? "当前账号没有该游戏的有效权益。" : message)
        {
        }
    }

    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Runs until a ticket is issued against a state that did not change meanwhile. Each pass
        /// records the generation and the current manager and coordinator, awaits the ticket and
        /// then compares. If anything moved, it loops instead of keeping a result that belongs to
        /// an older account.
        /// </summary>
        private async Task RefreshActivePlatformAuthorizationAfterAccountChangeAsync()
        {
            platformAccountAuthorizationRefreshInProgress = true;
            try
            {
                while (true)
                {
                    // Cleared before the snapshot, so only a request raised during this pass's
                    // awaits forces another pass.
                    platformAccountAuthorizationRefreshPending = false;
                    int generationAtStart = platformAccountAuthorizationGeneration;
                    DesktopLicenseManager managerAtStart = licenseManager;
                    PlatformDataCoordinator coordinatorAtStart = platformDataCoordinator;
                    // With no manager, or when the coordinator reports no signed-in account, it
                    // warns that sign-in has lapsed and stops without issuing a ticket.
                    if (managerAtStart == null || coordinatorAtStart?.Current?.IsSignedIn != true)
                    {
                        notificationService?.ShowWarning("登录状态已失效，请重新登录平台账号。免费功能仍可继续使用。");
                        return;
                    }

                    PlatformOperationResult refreshed =
                        await coordinatorAtStart.IssueAccountProductTicketAsync(
                            managerAtStart).ConfigureAwait(true);
                    // The result is stale if the generation advanced, a new request was flagged,
                    // or the license manager was replaced while the ticket was being issued.
                    if (generationAtStart != platformAccountAuthorizationGeneration ||
                        platformAccountAuthorizationRefreshPending ||
                        !ReferenceEquals(managerAtStart, licenseManager))
                    {
                        // A replaced manager is retried at once; the old manager is not
                        // invalidated, since it is no longer the active one.
                        if (!ReferenceEquals(managerAtStart, licenseManager))
                        {
                            continue;
                        }
                        // Same manager but a newer request: the authorization just issued is
                        // dropped before retrying, so it cannot outlive the account change.
                        managerAtStart.InvalidatePlatformAccountAuthorization();
                        continue;
                    }
                    if (refreshed.Success)
                    {
                        AppRuntime.DesktopHostInteractionService hostService = hostInteractionService;
                        if (hostService != null)
                        {
                            // Prewarming is another await, so the staleness check is repeated
                            // after it.
                            await hostService.PrewarmLicenseContextAsync().ConfigureAwait(true);
                        }
                        if (generationAtStart != platformAccountAuthorizationGeneration ||
                            platformAccountAuthorizationRefreshPending)
                        {
                            managerAtStart.InvalidatePlatformAccountAuthorization();
                            continue;
                        }
                    }
                    else
                    {
                        // Any failed ticket, not only a missing entitlement, shows the warning
                        // that paid features were stopped.
                        notificationService?.ShowWarning("账号权益已更新，当前付费功能已停用。免费功能仍可继续使用。");
                    }
                    return;
                }
            }
            finally
            {
                // Runs on every exit, including an exception from an await. If a request was
                // flagged after the last check, a new run is started without being awaited.
                platformAccountAuthorizationRefreshInProgress = false;
                if (platformAccountAuthorizationRefreshPending)
                {
                    platformAccountAuthorizationRefreshPending = false;
                    _ = RefreshActivePlatformAuthorizationAfterAccountChangeAsync();
                }
            }
        }

        /// <summary>
        /// User-initiated check. It first refreshes the coordinator's account data, then issues a
        /// ticket and prewarms the host license context on success. Every result with a manager
        /// carries that manager's current snapshot, so the caller sees the state after the attempt.
        /// </summary>
        private async Task<DesktopLicenseOperationResult> RefreshPlatformEntitlementsAndAuthorizeAsync()
        {
            DesktopLicenseManager manager = licenseManager;
            if (manager == null)
            {
                return new DesktopLicenseOperationResult(
                    false,
                    "当前产品激活服务尚未准备完成。",
                    DesktopLicenseSnapshot.NotActivated);
            }
            PlatformDataCoordinator coordinator = platformDataCoordinator;
            if (coordinator?.Current?.IsSignedIn != true)
            {
                return new DesktopLicenseOperationResult(
                    false,
                    "请先登录平台账号，再检查权益。",
                    manager.Current);
            }
            await coordinator.RefreshAsync().ConfigureAwait(true);
            // The refresh can find the session expired, so sign-in is checked again before asking
            // for a ticket.
            if (coordinator.Current?.IsSignedIn != true)
            {
                return new DesktopLicenseOperationResult(
                    false,
                    "登录状态已失效，请重新登录平台账号。",
                    manager.Current);
            }
            PlatformOperationResult authorized =
                await coordinator.IssueAccountProductTicketAsync(manager).ConfigureAwait(true);
            if (authorized.Success && hostInteractionService != null)
            {
                await hostInteractionService.PrewarmLicenseContextAsync().ConfigureAwait(true);
            }
            return new DesktopLicenseOperationResult(
                authorized.Success,
                authorized.Success ? "账号权益已更新。" : authorized.Message,
                manager.Current);
        }

        /// <summary>
        /// Same as the user-initiated check, but it skips refreshing account data and prewarming
        /// the host license context. Only the ticket is re-issued for the state already held.
        /// </summary>
        private async Task<DesktopLicenseOperationResult> RefreshActivePlatformAuthorizationForLocalChangeAsync()
        {
            DesktopLicenseManager manager = licenseManager;
            if (manager == null)
            {
                return new DesktopLicenseOperationResult(
                    false,
                    "当前产品激活服务尚未准备完成。",
                    DesktopLicenseSnapshot.NotActivated);
            }
            PlatformDataCoordinator coordinator = platformDataCoordinator;
            if (coordinator?.Current?.IsSignedIn != true)
            {
                return new DesktopLicenseOperationResult(
                    false,
                    "登录状态已失效，请重新登录平台账号。",
                    manager.Current);
            }
            PlatformOperationResult authorized =
                await coordinator.IssueAccountProductTicketAsync(manager).ConfigureAwait(true);
            return new DesktopLicenseOperationResult(
                authorized.Success,
                authorized.Success ? "账号权益已更新。" : authorized.Message,
                manager.Current);
        }

        /// <summary>
        /// The caller is expected to have set the apply-in-progress flag; it is cleared on every
        /// path except a successful updater launch, where the application shuts down still marked
        /// as applying.
        /// </summary>
        private async Task ApplyPreparedPlatformUpdateAsync()
        {
            // A null result means there is no prepared update to apply, so the flag is released
            // and nothing else happens.
            PlatformPreparedUpdate preparedUpdate = platformUpdateCoordinator?.BeginApplying();
            if (preparedUpdate == null)
            {
                platformUpdateApplyInProgress = false;
                return;
            }
            try
            {
                ShowPlatformLoading("平台更新", "正在重启并安装更新", 1, true);
                // The loading overlay is awaited until visible, then held for the restart hold
                // duration, so it is on screen before the application closes.
                await WaitForPlatformLoadingVisibleAsync().ConfigureAwait(true);
                await Task.Delay(PlatformUpdateRestartHoldDuration).ConfigureAwait(true);
                string updaterPath = Path.Combine(
                    platformRuntimeContext.InstallRoot,
                    "PlatformUpdater.exe");
                // A missing updater becomes an exception handled below, which marks the apply as
                // failed.
                if (!File.Exists(updaterPath))
                {
                    throw new FileNotFoundException("平台更新程序不存在。", updaterPath);
                }
                // Each path is quoted, and this process's id follows --wait-pid, e.g.
                // "--install-root <quoted root> ... --wait-pid 4120".
                string arguments = "--install-root " +
                    QuotePlatformArgument(platformRuntimeContext.InstallRoot) +
                    " --prepared-manifest " +
                    QuotePlatformArgument(preparedUpdate.ManifestPath) +
                    " --artifacts-root " +
                    QuotePlatformArgument(preparedUpdate.ArtifactsRoot) +
                    " --prepared-root " +
                    QuotePlatformArgument(preparedUpdate.PreparedRoot) +
                    " --wait-pid " +
                    Process.GetCurrentProcess().Id.ToString();
                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = arguments,
                    WorkingDirectory = platformRuntimeContext.InstallRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                PlatformDiagnosticLog.WriteInfo(
                    "update.apply_process_started",
                    "The platform updater process was started for a prepared update.");
                // Set before Shutdown so the finally block leaves the apply-in-progress flag set.
                platformUpdateRestartStarted = true;
                Application.Current.Shutdown();
            }
            catch (Exception exception)
            {
                PlatformDiagnosticLog.WriteException(
                    "update.apply_process_failed",
                    exception,
                    "The platform updater process could not be started.");
                // Reset because the exception can come after the flag was set, such as from
                // Shutdown, and the finally block must then release the apply flag.
                platformUpdateRestartStarted = false;
                platformUpdateCoordinator?.MarkApplyFailed();
            }
            finally
            {
                if (!platformUpdateRestartStarted)
                {
                    platformUpdateApplyInProgress = false;
                }
            }
        }
    }
}
