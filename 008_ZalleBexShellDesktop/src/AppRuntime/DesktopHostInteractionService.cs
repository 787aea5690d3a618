/*
 * Keeps the desktop shell's status store in step with a local host service that attaches to a
 * target game process, and drives a background warm-up once attached. Public entry points (manual
 * attach, on-demand attach for feature routes, a periodic automatic cycle, status refreshes) all
 * take one async gate. Each queries or changes host connection state, folds it into shared flags
 * through SyncInitializationStateLocked, and publishes a snapshot through ApplySnapshot. Automatic
 * attach is throttled and stops after repeated failures by latching a failure message. The warm-up
 * task runs outside the gate and uses a generation counter to drop stale results.
 */
namespace ZalleBex.Shell.Desktop.AppRuntime;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.PlatformCore;

/// <summary>
/// Every mutable field below is read and written while holding gate. The only exceptions are the
/// unlocked fast path in EnsureAttachedAsync, InitializeAsync, and the final clearing in
/// DisposeAsync.
/// </summary>
internal sealed class DesktopHostInteractionService : IDisposable
{
    /// <summary>
    /// The first four ordinary automatic attach failures are only traced. The fifth one latches the
    /// failure state, and automatic attempts then stop.
    /// </summary>
    private const int AutomaticAttachFailureThreshold = 5;
    /// <summary>
    /// This lower limit applies when the failure text reads as a permission problem, so the third
    /// such failure latches.
    /// </summary>
    private const int AutomaticPermissionFailureThreshold = 3;
    private const string WarmupInProgressStatusMessage = "已连接到游戏，正在后台预热。";
    private const string WarmupRetryStatusMessage = "已连接到游戏，后台预热未完成，正在重试。";
    private const string AdministratorPermissionRequiredMessage = "权限不足，请右键软件，选择【以管理员身份运行】";
    private const string InitializationFailedUserMessage = "初始化失败，请重启游戏或软件后再试。";

    private static readonly TimeSpan AutomaticAttachRetryInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan BackgroundWarmupRetryInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The minimum time an initializing status stays on screen before a failed warm-up result may
    /// replace it. For example, a warm-up that fails 500 ms after the status first appeared waits
    /// another 700 ms before publishing.
    /// </summary>
    private static readonly TimeSpan MinimumInitializationStatusDuration = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// A SemaphoreSlim with count 1, used as an async mutex. It is not reentrant, so a method that
    /// already holds it must call the *Core or *Locked helpers and never the public wrappers.
    /// </summary>
    private readonly SemaphoreSlim gate;
    private readonly ProductRuntimeContext runtimeContext;
    private readonly DesktopShellStatusStore statusStore;
    private readonly DesktopRuntimeDiagnosticsMode diagnosticsMode;
    /// <summary>
    /// Canceled by Dispose. Every later gate wait or host call that passes its token then throws
    /// OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation;

    /// <summary>
    /// The in-flight warm-up, if any. It is kept while running so that
    /// StartBackgroundWarmupIfNeededLocked never starts a second one in parallel.
    /// </summary>
    private Task<bool>? backgroundWarmupTask;
    private bool hasAttached;
    private bool initializationInProgress;
    private bool initializationReady;
    private HostInitializationWarmupSummaryDto? warmupSummary;
    private bool detectedProcessInitializationShown;
    private DateTime lastAutomaticAttachAttemptAtUtc;
    private DateTime lastBackgroundWarmupAttemptAtUtc;
    /// <summary>
    /// The earliest time at which a failed warm-up may replace the initializing status.
    /// EnsureInitializationStatusVisibleLocked only ever moves it later.
    /// </summary>
    private DateTime initializationStatusVisibleUntilUtc;
    /// <summary>
    /// Incremented on every reset and on every fresh attach. A warm-up captures the value at start
    /// and discards its result if the value has changed by the time it finishes.
    /// </summary>
    private int initializationGeneration;
    private int automaticAttachFailureCount;
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange can make Dispose run its body at most
    /// once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// While true, automatic attach attempts and warm-up progress are suspended, and
    /// automaticAttachFailureStatusMessage is shown. Only ResetAutomaticAttachFailureLocked clears
    /// it, when the process disappears or a fresh attach is observed.
    /// </summary>
    private bool automaticAttachFailureLatched;
    private string automaticAttachFailureStatusMessage = string.Empty;

    public DesktopHostInteractionService(
        ProductRuntimeContext runtimeContext,
        DesktopShellStatusStore statusStore,
        DesktopRuntimeDiagnosticsMode? diagnosticsMode = null)
    {
        this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
        this.statusStore = statusStore ?? throw new ArgumentNullException(nameof(statusStore));
        // When no mode is passed, it is resolved once here and drives whether raw exception text
        // reaches users in warm-up failures.
        this.diagnosticsMode = diagnosticsMode ?? DesktopRuntimeDiagnosticsMode.Resolve(this.runtimeContext.Product);
        this.gate = new SemaphoreSlim(1, 1);
        this.lifetimeCancellation = new CancellationTokenSource();
        this.hasAttached = false;
        this.initializationInProgress = false;
        this.initializationReady = false;
        this.warmupSummary = null;
        this.detectedProcessInitializationShown = false;
        this.lastAutomaticAttachAttemptAtUtc = DateTime.MinValue;
        this.lastBackgroundWarmupAttemptAtUtc = DateTime.MinValue;
        this.initializationStatusVisibleUntilUtc = DateTime.MinValue;
        this.initializationGeneration = 0;
        this.automaticAttachFailureCount = 0;
        this.automaticAttachFailureLatched = false;
        this.automaticAttachFailureStatusMessage = string.Empty;
    }

    /// <summary>
    /// Automatic initialization needs both the "trainerhost-preview" transport (compared
    /// case-insensitively) and a non-blank target process name. If either is missing, the automatic
    /// cycle does nothing.
    /// </summary>
    public bool SupportsAutomaticInitialization =>
        string.Equals(runtimeContext.Options.TransportKind, "trainerhost-preview", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(runtimeContext.Options.TargetProcess);

    public DesktopShellStatusSnapshot CurrentStatus => statusStore.Current;

    /// <summary>
    /// Background warm-up is required exactly when automatic initialization is supported.
    /// Otherwise, an attach counts as ready immediately.
    /// </summary>
    private bool RequiresBackgroundWarmup =>
        SupportsAutomaticInitialization;

    public void Dispose()
    {
        // The first caller swaps 0 to 1 and cancels; any later call sees 1 and returns.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        lifetimeCancellation.Cancel();
    }

    public async Task DisposeAsync()
    {
        // Cancelling first makes a running warm-up fail at its next gate wait or host call, so the
        // await below does not hang on it.
        Dispose();

        // The warm-up task reference is read under the gate, but the gate is released before
        // awaiting. The warm-up itself needs the gate to finish.
        await gate.WaitAsync().ConfigureAwait(false);
        var activeWarmupTask = backgroundWarmupTask;
        gate.Release();

        if (activeWarmupTask is not null && !activeWarmupTask.IsCompleted)
        {
            // Exceptions from the warm-up, including the cancellation triggered above, are
            // swallowed because disposal only needs the task to have stopped.
            try
            {
                await activeWarmupTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        backgroundWarmupTask = null;
        warmupSummary = null;
    }

    /// <summary>
    /// Clears the readiness flags without taking the gate, then publishes an initial status. With
    /// automatic initialization, the blank message lets ResolveCurrentStatusMessage choose a
    /// waiting or detected text. Otherwise, a fixed ready message is passed.
    /// </summary>
    public async Task InitializeAsync()
    {
        initializationInProgress = false;
        initializationReady = false;
        warmupSummary = null;

        await RefreshStatusAsync(
                SupportsAutomaticInitialization
                    ? string.Empty
                    : "已准备就绪。")
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Asks the host to prewarm only when attached and warm-up applies. The check runs under the
    /// gate, but the request is sent after releasing it, so a slow host call does not block status
    /// updates. The response is ignored and failures are only traced.
    /// </summary>
    public async Task PrewarmLicenseContextAsync()
    {
        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(false);
        try
        {
            if (!hasAttached || !RequiresBackgroundWarmup)
            {
                return;
            }
        }
        finally
        {
            gate.Release();
        }

        try
        {
            await runtimeContext.Client.SendAsync(
                    new HostRequestDto
                    {
                        RequestId = "host.prewarm",
                        Method = "host.prewarm",
                        Arguments = new Dictionary<string, object?>()
                    },
                    lifetimeCancellation.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(
                nameof(DesktopHostInteractionService),
                $"License context action prewarm failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Mirrors PrewarmLicenseContextAsync with the invalidate method: the check happens under the
    /// gate, the send happens outside it, and failures are traced and otherwise ignored.
    /// </summary>
    public async Task InvalidateLicenseContextAsync()
    {
        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(false);
        try
        {
            if (!hasAttached || !RequiresBackgroundWarmup)
            {
                return;
            }
        }
        finally
        {
            gate.Release();
        }

        try
        {
            await runtimeContext.Client.SendAsync(
                    new HostRequestDto
                    {
                        RequestId = "host.invalidateLicense",
                        Method = "host.invalidateLicense",
                        Arguments = new Dictionary<string, object?>()
                    },
                    lifetimeCancellation.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(
                nameof(DesktopHostInteractionService),
                $"License context invalidation failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Manual, user-triggered attach. Unlike the automatic cycle, a single failure latches the
    /// failure state at once, with no threshold or throttle. The returned string is the status
    /// message that ended up in the store.
    /// </summary>
    public async Task<string> AttachToTargetProcessAsync()
    {
        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(true);

        try
        {
            // Without a target process there is nothing to attach to. Initialization state is
            // reset and an unsupported message is published.
            if (string.IsNullOrWhiteSpace(runtimeContext.Options.TargetProcess))
            {
                ResetInitializationStateLocked();
                return await RefreshStatusCoreAsync("当前产品暂不支持连接游戏。")
                    .ConfigureAwait(true);
            }

            // Marks initialization as in progress before the host call, so a snapshot published
            // meanwhile shows initializing rather than ready.
            initializationInProgress = true;
            initializationReady = false;
            var attachResponse = await runtimeContext.Client.AttachAsync(
                    runtimeContext.Options.TargetProcess,
                    lifetimeCancellation.Token)
                .ConfigureAwait(true);

            // A response can report Success and still not be attached. Both conditions are
            // required before treating the attach as done.
            if (!attachResponse.Success || !IsAttachResponseAttached(attachResponse))
            {
                var failureDetail = GetAttachFailureDetail(attachResponse);
                var failureMessage = CreateAttachFailureMessage(
                    runtimeContext.Options.TargetProcess,
                    failureDetail,
                    errorCode: attachResponse?.Error?.Code);
                WriteUserErrorLog("attach", failureMessage, failureDetail);
                hasAttached = false;
                // Latching makes the later RefreshStatusCoreAsync keep initializationInProgress
                // false and show failureMessage instead of an initializing text.
                SetAttachFailureStateLocked(failureMessage);
                return await RefreshStatusCoreAsync(failureMessage).ConfigureAwait(true);
            }

            // Resetting the throttle timestamp lets a later automatic attach run immediately if
            // the connection drops.
            lastAutomaticAttachAttemptAtUtc = DateTime.MinValue;

            return await RefreshStatusCoreAsync(ResolveConnectedStatusMessage(string.Empty))
                .ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(
                nameof(DesktopHostInteractionService),
                $"AttachToTargetProcessAsync failed: {exception.Message}");
            WriteUserErrorLog("attach", $"连接游戏失败：{exception.Message}", exception.ToString());
            hasAttached = false;
            ResetInitializationStateLocked();
            return await ApplyUnavailableStatusCoreAsync("本地执行服务暂不可用。")
                .ConfigureAwait(true);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Called before running a feature. It returns true when the route needs no attach or when the
    /// process is attached afterwards. Unlike the automatic cycle, it attaches without any throttle
    /// or failure counting, and a failure latches immediately.
    /// </summary>
    public async Task<bool> EnsureAttachedAsync(ExecPackFeatureRoute? featureRoute)
    {
        // Both a null route and a route whose RequiresAttach is false or null take this path.
        if (featureRoute?.RequiresAttach != true)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(runtimeContext.Options.TargetProcess))
        {
            ResetInitializationStateForUnavailableTarget();
            await RefreshStatusAsync("当前产品暂不支持连接游戏。").ConfigureAwait(true);
            return false;
        }

        // Fast path read without the gate. It trusts the last published snapshot only when it is
        // attached, the host is available, and nothing is latched.
        if (CanTrustAttachedSnapshot())
        {
            return true;
        }

        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(true);

        try
        {
            var connectionState = await runtimeContext.Client.GetConnectionStateAsync(lifetimeCancellation.Token)
                .ConfigureAwait(true);
            // Syncing first lets an attach made elsewhere (for example by the automatic cycle) be
            // picked up without another attach call.
            SyncInitializationStateLocked(
                connectionState?.IsAttached == true,
                connectionState?.TargetProcessDetected == true);

            if (hasAttached)
            {
                ApplySnapshot(
                    connectionState,
                    ResolveConnectedStatusMessage(string.Empty),
                    hostAvailable: true);
                return true;
            }

            // A target that is not running cannot be attached, so the caller gets false and the
            // waiting message is shown.
            if (connectionState?.TargetProcessDetected != true)
            {
                initializationInProgress = false;
                ApplySnapshot(
                    connectionState,
                    "正在等待游戏启动。",
                    hostAvailable: true);
                return false;
            }

            initializationInProgress = true;

            var attachResponse = await runtimeContext.Client.AttachAsync(
                    runtimeContext.Options.TargetProcess,
                    lifetimeCancellation.Token)
                .ConfigureAwait(true);
            if (!attachResponse.Success || !IsAttachResponseAttached(attachResponse))
            {
                var failureDetail = GetAttachFailureDetail(attachResponse);
                var failureMessage = CreateAttachFailureMessage(
                    runtimeContext.Options.TargetProcess,
                    failureDetail,
                    connectionState?.TargetProcessDetected == true,
                    attachResponse?.Error?.Code);
                WriteUserErrorLog("attach", failureMessage, failureDetail, connectionState);
                SetAttachFailureStateLocked(failureMessage);
                ApplySnapshot(
                    connectionState,
                    failureMessage,
                    hostAvailable: true);
                return false;
            }

            lastAutomaticAttachAttemptAtUtc = DateTime.MinValue;
            var refreshedConnectionState = await runtimeContext.Client.GetConnectionStateAsync(
                    lifetimeCancellation.Token)
                .ConfigureAwait(true);
            // After a successful attach, a missing state is treated as attached and detected, so a
            // null refresh does not undo the attach.
            SyncInitializationStateLocked(
                refreshedConnectionState?.IsAttached ?? true,
                refreshedConnectionState?.TargetProcessDetected ?? true);
            ApplySnapshot(
                refreshedConnectionState,
                ResolveConnectedStatusMessage(string.Empty),
                hostAvailable: true);
            return true;
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(
                nameof(DesktopHostInteractionService),
                $"EnsureAttachedAsync failed: {exception.Message}");
            WriteUserErrorLog("attach", $"连接游戏失败：{exception.Message}", exception.ToString());
            hasAttached = false;
            ResetInitializationStateLocked();
            await ApplyUnavailableStatusCoreAsync("本地执行服务暂不可用。").ConfigureAwait(true);
            return false;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Prefers the connection state embedded in a host response under "connectionState". It falls
    /// back to a fresh host query only when the response carries none.
    /// </summary>
    public Task<string> ApplyResponseStatusAsync(HostResponseDto response, string statusMessage)
    {
        var connectionState = GetConnectionStateResult(response);
        if (connectionState is null)
        {
            return RefreshStatusAsync(statusMessage);
        }

        return ApplyKnownConnectionStateStatusAsync(connectionState, statusMessage);
    }

    /// <summary>
    /// Same as RefreshStatusAsync. It is a separate entry point for callers that report an
    /// execution failure message.
    /// </summary>
    public async Task<string> RefreshStatusAfterExecutionFailureAsync(string statusMessage)
    {
        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(true);

        try
        {
            return await RefreshStatusCoreAsync(statusMessage).ConfigureAwait(true);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Runs one step of the automatic attach state machine per call, so the caller is expected to
    /// invoke it repeatedly. The order is: query state; report connected or waiting; check
    /// elevation; show detection once; apply the throttle; attempt attach; count failures.
    /// </summary>
    public async Task RunAutomaticInitializationCycleAsync()
    {
        if (!SupportsAutomaticInitialization)
        {
            return;
        }

        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(true);

        try
        {
            var connectionState = await runtimeContext.Client.GetConnectionStateAsync(lifetimeCancellation.Token)
                .ConfigureAwait(true);
            SyncInitializationStateLocked(
                connectionState?.IsAttached == true,
                connectionState?.TargetProcessDetected == true);

            // Already attached, either earlier or by the host itself. The throttle is cleared and
            // the connected or warm-up message is published.
            if (hasAttached)
            {
                lastAutomaticAttachAttemptAtUtc = DateTime.MinValue;
                ApplySnapshot(
                    connectionState,
                    ResolveConnectedStatusMessage(string.Empty),
                    hostAvailable: true);
                return;
            }

            if (connectionState?.TargetProcessDetected != true)
            {
                initializationInProgress = false;
                ApplySnapshot(
                    connectionState,
                    "正在等待游戏启动。",
                    hostAvailable: true);
                return;
            }

            // When the privilege probe reports a likely elevation mismatch, the failure is latched
            // at once with the administrator message, without spending an attach attempt. The
            // check is skipped once latched, so it does not rerun every cycle.
            if (!automaticAttachFailureLatched
                && DesktopProcessPrivilegeProbe.HasLikelyElevationMismatch(runtimeContext.Options.TargetProcess))
            {
                WriteUserErrorLog(
                    "attach",
                    AdministratorPermissionRequiredMessage,
                    AdministratorPermissionRequiredMessage,
                    connectionState);
                SetAttachFailureStateLocked(AdministratorPermissionRequiredMessage);
                ApplySnapshot(
                    connectionState,
                    AdministratorPermissionRequiredMessage,
                    hostAvailable: true);
                return;
            }

            // A latched failure keeps the initializing indicator off, even though the process is
            // detected.
            initializationInProgress = !automaticAttachFailureLatched;
            // The first cycle that sees the process only announces detection and returns. The
            // actual attach starts on the next cycle, so the detection message is visible before
            // any attach delay.
            if (!automaticAttachFailureLatched && !detectedProcessInitializationShown)
            {
                detectedProcessInitializationShown = true;
                ApplySnapshot(
                    connectionState,
                    "已检测到游戏，正在初始化。",
                    hostAvailable: true);
                return;
            }

            // Blocked either by the latch or by the 3 second interval. For example, with the last
            // attempt at 10.0 s, calls at 11.0 s and 12.9 s only republish the pending message,
            // and 13.0 s tries again.
            if (!CanAttemptAutomaticAttach())
            {
                ApplySnapshot(
                    connectionState,
                    ResolveAutomaticAttachPendingStatusMessage(),
                    hostAvailable: true);
                return;
            }

            // The timestamp is set before the call, so a slow or failing attach still counts
            // toward the 3 second spacing.
            lastAutomaticAttachAttemptAtUtc = DateTime.UtcNow;
            DesktopTraceWriter.Write(
                nameof(DesktopHostInteractionService),
                $"Automatic attach attempt started for {runtimeContext.Options.TargetProcess}.");

            var attachResponse = await runtimeContext.Client.AttachAsync(
                    runtimeContext.Options.TargetProcess,
                    lifetimeCancellation.Token)
                .ConfigureAwait(true);
            if (!attachResponse.Success || !IsAttachResponseAttached(attachResponse))
            {
                var failureDetail = GetAttachFailureDetail(attachResponse);
                var failureMessage = CreateAttachFailureMessage(
                    runtimeContext.Options.TargetProcess,
                    failureDetail,
                    connectionState?.TargetProcessDetected == true,
                    attachResponse?.Error?.Code);
                // The failure is counted here and latches only at the threshold, unless the host
                // demands a runtime restart, which latches at once.
                RegisterAutomaticAttachFailureLocked(failureMessage, failureDetail, attachResponse?.Error?.Code);
                // Only the failure that latches is written to the user error log. Earlier
                // transient failures appear in the trace alone.
                if (automaticAttachFailureLatched)
                {
                    WriteUserErrorLog("attach", failureMessage, failureDetail, connectionState);
                }
                // Before the latch this shows the continuing-initialization text. After it, it
                // shows the latched failure message.
                ApplySnapshot(
                    connectionState,
                    ResolveAutomaticAttachPendingStatusMessage(),
                    hostAvailable: true);
                return;
            }

            var refreshedConnectionState = await runtimeContext.Client.GetConnectionStateAsync(lifetimeCancellation.Token)
                .ConfigureAwait(true);
            // Syncing with the attached state starts the background warm-up if needed.
            SyncInitializationStateLocked(
                refreshedConnectionState?.IsAttached ?? true,
                refreshedConnectionState?.TargetProcessDetected ?? true);
            lastAutomaticAttachAttemptAtUtc = DateTime.MinValue;
            ApplySnapshot(
                refreshedConnectionState,
                ResolveConnectedStatusMessage(string.Empty),
                hostAvailable: true);
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(
                nameof(DesktopHostInteractionService),
                $"RunAutomaticInitializationCycleAsync failed: {exception.Message}");
            WriteUserErrorLog("initialization", $"初始化失败：{exception.Message}", exception.ToString());
            hasAttached = false;
            ResetInitializationStateLocked();
            await ApplyUnavailableStatusCoreAsync("本地执行服务暂不可用。").ConfigureAwait(true);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Locked wrapper around RefreshStatusCoreAsync for callers outside the gate.
    /// </summary>
    public async Task<string> RefreshStatusAsync(string statusMessage)
    {
        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(true);

        try
        {
            return await RefreshStatusCoreAsync(statusMessage).ConfigureAwait(true);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Publishes a connection state the caller already has, without querying the host. The host is
    /// always marked available here, because the state came from a host response.
    /// </summary>
    internal async Task<string> ApplyKnownConnectionStateStatusAsync(
        HostConnectionStateDto? connectionState,
        string statusMessage)
    {
        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(true);

        try
        {
            SyncInitializationStateLocked(
                connectionState?.IsAttached == true,
                connectionState?.TargetProcessDetected == true);
            ApplySnapshot(
                connectionState,
                ResolveCurrentStatusMessage(statusMessage, connectionState),
                hostAvailable: true);
            return statusStore.Current?.StatusMessage ?? string.Empty;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Must be called while holding gate. It queries the host, syncs the flags, and publishes the
    /// resolved message. If the query fails, it resets attach state and publishes the requested
    /// message as an unavailable snapshot instead.
    /// </summary>
    private async Task<string> RefreshStatusCoreAsync(string statusMessage)
    {
        try
        {
            var connectionState = await runtimeContext.Client.GetConnectionStateAsync(lifetimeCancellation.Token)
                .ConfigureAwait(true);
            SyncInitializationStateLocked(
                connectionState?.IsAttached == true,
                connectionState?.TargetProcessDetected == true);
            ApplySnapshot(connectionState, ResolveCurrentStatusMessage(statusMessage, connectionState));
            return statusStore.Current?.StatusMessage ?? string.Empty;
        }
        catch (Exception exception)
        {
            WriteUserErrorLog("status", $"读取初始化状态失败：{exception.Message}", exception.ToString());
            hasAttached = false;
            ResetInitializationStateLocked();
            return await ApplyUnavailableStatusCoreAsync(statusMessage).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Must be called while holding gate. It completes synchronously and returns a finished task
    /// with the message now in the store. A blank message falls back to the default unavailable
    /// text.
    /// </summary>
    private Task<string> ApplyUnavailableStatusCoreAsync(string statusMessage)
    {
        ResetInitializationStateLocked();
        statusStore.Update(
            DesktopShellStatusSnapshot.CreateUnavailable(
                runtimeContext,
                statusStore.Current,
                statusMessage: string.IsNullOrWhiteSpace(statusMessage)
                    ? "本地执行服务暂不可用。"
                    : statusMessage));
        return Task.FromResult(statusStore.Current?.StatusMessage ?? string.Empty);
    }

    /// <summary>
    /// Every snapshot carries the current initializationInProgress, initializationReady and
    /// warmupSummary fields. For this reason, callers set those fields before calling it.
    /// </summary>
    private void ApplySnapshot(
        HostConnectionStateDto? connectionState,
        string statusMessage,
        bool hostAvailable = true)
    {
        statusStore.Update(
            DesktopShellStatusSnapshot.Create(
                runtimeContext,
                statusStore.Current,
                connectionState,
                statusMessage,
                hostAvailable,
                initializationInProgress,
                initializationReady,
                warmupSummary));
    }

    /// <summary>
    /// All four conditions must hold. A latched failure forces the slow path, so
    /// EnsureAttachedAsync requeries the host instead of trusting a stale attached flag.
    /// </summary>
    private bool CanTrustAttachedSnapshot()
    {
        var currentSnapshot = statusStore.Current;
        return hasAttached
            && currentSnapshot?.HostAvailable == true
            && currentSnapshot.IsAttached
            && !automaticAttachFailureLatched;
    }

    /// <summary>
    /// Must be called while holding gate. It folds one observation of host state into the flags and
    /// handles three cases: not attached, newly attached, and still attached. When not attached and
    /// the process is gone, it does a full reset, which also clears any latch.
    /// </summary>
    private void SyncInitializationStateLocked(bool attached, bool targetProcessDetected)
    {
        if (!attached)
        {
            hasAttached = false;
            initializationReady = false;
            // While latched, the failure summary created by SetAttachFailureStateLocked is kept,
            // so snapshots keep showing it.
            if (!automaticAttachFailureLatched)
            {
                warmupSummary = null;
            }
            ClearCompletedBackgroundWarmupTaskLocked();
            lastBackgroundWarmupAttemptAtUtc = DateTime.MinValue;

            if (targetProcessDetected)
            {
                initializationInProgress = !automaticAttachFailureLatched;
                if (!automaticAttachFailureLatched)
                {
                    EnsureInitializationStatusVisibleLocked();
                }
            }
            else
            {
                ResetInitializationStateLocked();
            }

            return;
        }

        // This is the transition from not attached to attached. The failure latch is cleared, and
        // the generation is bumped so that any older warm-up result is ignored. The per-attach
        // flags then restart from scratch.
        if (!hasAttached)
        {
            ResetAutomaticAttachFailureLocked();
            initializationGeneration++;
            initializationReady = false;
            warmupSummary = null;
            ClearCompletedBackgroundWarmupTaskLocked();
            lastBackgroundWarmupAttemptAtUtc = DateTime.MinValue;
            detectedProcessInitializationShown = false;
            EnsureInitializationStatusVisibleLocked();
        }

        hasAttached = true;
        if (!RequiresBackgroundWarmup)
        {
            initializationReady = true;
            initializationInProgress = false;
            return;
        }

        if (initializationReady)
        {
            initializationInProgress = false;
            return;
        }

        // Attached but not yet warmed up. It keeps the initializing status, extends its minimum
        // visibility, and tries to start a warm-up. The warm-up may decline because of the 2
        // second retry spacing or because one is already running.
        initializationInProgress = true;
        EnsureInitializationStatusVisibleLocked();
        StartBackgroundWarmupIfNeededLocked();
    }

    /// <summary>
    /// Must be called while holding gate. The warm-up task starts while the gate is still held. It
    /// runs up to its first await (the host send), and its later gate waits block until the caller
    /// releases.
    /// </summary>
    private void StartBackgroundWarmupIfNeededLocked()
    {
        if (Volatile.Read(ref disposed) != 0
            || !hasAttached
            || initializationReady
            || !RequiresBackgroundWarmup)
        {
            return;
        }

        if (backgroundWarmupTask is not null && !backgroundWarmupTask.IsCompleted)
        {
            return;
        }

        // Spacing retries: with the last start at 5.0 s, nothing new starts before 7.0 s. The
        // value MinValue, set on every reset, lets the first attempt start immediately.
        if (DateTime.UtcNow - lastBackgroundWarmupAttemptAtUtc < BackgroundWarmupRetryInterval)
        {
            return;
        }

        lastBackgroundWarmupAttemptAtUtc = DateTime.UtcNow;
        var generation = initializationGeneration;
        backgroundWarmupTask = RunBackgroundWarmupAsync(generation);
    }

    /// <summary>
    /// Sends "host.prewarm", then publishes the outcome. The result is dropped if the generation
    /// changed or the attach was lost meanwhile. It returns whether the warm-up was ready enough,
    /// regardless of whether the result was applied.
    /// </summary>
    private async Task<bool> RunBackgroundWarmupAsync(int generation)
    {
        var prewarmSucceeded = false;
        var statusMessage = WarmupRetryStatusMessage;
        var rawStatusMessage = string.Empty;
        var readyEnough = false;
        var retryRecommended = true;
        HostInitializationWarmupSummaryDto? responseSummary;

        try
        {
            var response = await runtimeContext.Client.SendAsync(
                    new HostRequestDto
                    {
                        RequestId = "host.prewarm",
                        Method = "host.prewarm",
                        Arguments = new Dictionary<string, object?>()
                    },
                    lifetimeCancellation.Token)
                .ConfigureAwait(false);
            responseSummary = GetWarmupSummaryResult(response);
            prewarmSucceeded = response?.Success == true &&
                GetBoolResult(response, "completed");
            // A summary state of "completed" or "partial" counts as ready even if the completed
            // flag is false. Any other state, or no summary at all, falls back to Success combined
            // with the "completed" result flag.
            readyEnough = responseSummary?.State switch
            {
                "completed" => true,
                "partial" => true,
                _ => prewarmSucceeded
            };
            // Without an explicit recommendation, a retry is recommended exactly when the warm-up
            // is not ready enough.
            retryRecommended = responseSummary?.RetryRecommended ?? !readyEnough;
            statusMessage = readyEnough
                ? GetStringResult(
                    response,
                    "message",
                    responseSummary?.Message ?? "已完成后台预热。")
                : responseSummary?.Message ?? WarmupRetryStatusMessage;
            rawStatusMessage = responseSummary?.Message ?? string.Empty;
        }
        catch (Exception exception)
        {
            prewarmSucceeded = false;
            statusMessage = diagnosticsMode.ShowInternalErrors
                ? $"后台初始化失败：{exception.Message}"
                : InitializationFailedUserMessage;
            rawStatusMessage = exception.ToString();
            readyEnough = false;
            retryRecommended = false;
            responseSummary = CreateInitializationFailureSummary(statusMessage, retryRecommended: false);
        }

        var remainingVisibleDurationValue = TimeSpan.Zero;
        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(false);
        try
        {
            // The first check under the gate skips the visibility wait entirely when the result is
            // already stale.
            if (generation != initializationGeneration || !hasAttached)
            {
                return readyEnough;
            }

            // Only a not-ready result waits out the remaining minimum visibility, so a success is
            // shown immediately.
            remainingVisibleDurationValue = !readyEnough &&
                initializationStatusVisibleUntilUtc > DateTime.UtcNow
                    ? initializationStatusVisibleUntilUtc - DateTime.UtcNow
                    : TimeSpan.Zero;
        }
        finally
        {
            gate.Release();
        }

        if (remainingVisibleDurationValue > TimeSpan.Zero)
        {
            try
            {
                await Task.Delay(remainingVisibleDurationValue, lifetimeCancellation.Token)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }

        HostConnectionStateDto? refreshedConnectionState = null;
        try
        {
            refreshedConnectionState = await runtimeContext.Client.GetConnectionStateAsync(
                    lifetimeCancellation.Token)
                .ConfigureAwait(false);
        }
        catch
        {
            refreshedConnectionState = null;
        }

        await gate.WaitAsync(lifetimeCancellation.Token).ConfigureAwait(false);
        try
        {
            // The state is checked again after the delay and query, because another caller may
            // have reset or reattached while the gate was free.
            if (generation != initializationGeneration || !hasAttached)
            {
                return readyEnough;
            }

            // This call does not start a second warm-up. backgroundWarmupTask still refers to this
            // running task.
            SyncInitializationStateLocked(
                refreshedConnectionState?.IsAttached == true,
                refreshedConnectionState?.TargetProcessDetected == true);
            // The host reported that the attach was lost. The resolved waiting or detected message
            // is published, and the host is marked unavailable only if the query itself failed.
            if (!hasAttached)
            {
                ApplySnapshot(
                    refreshedConnectionState,
                    ResolveCurrentStatusMessage(string.Empty, refreshedConnectionState),
                    hostAvailable: refreshedConnectionState is not null);
                return false;
            }
            warmupSummary = responseSummary;
            initializationReady = readyEnough || !RequiresBackgroundWarmup;
            // The indicator stays on only while not ready and the host recommends a retry. A later
            // cycle then restarts the warm-up after the 2 second spacing.
            initializationInProgress = hasAttached &&
                !initializationReady &&
                retryRecommended;
            // Failures with a specific message are logged. The generic retry message is skipped,
            // so routine retries do not fill the error log.
            if (!initializationReady &&
                !string.IsNullOrWhiteSpace(statusMessage) &&
                !string.Equals(statusMessage, WarmupRetryStatusMessage, StringComparison.Ordinal))
            {
                WriteUserErrorLog(
                    "prewarm",
                    statusMessage,
                    rawStatusMessage,
                    refreshedConnectionState,
                    hostRequest: "host.prewarm");
            }

            // Ready shows the warm-up message. Not ready with a retry shows the fixed retry text.
            // Not ready without a retry shows the failure message.
            ApplySnapshot(
                refreshedConnectionState,
                initializationReady
                    ? statusMessage
                    : retryRecommended
                        ? WarmupRetryStatusMessage
                        : statusMessage,
                hostAvailable: true);
        }
        finally
        {
            gate.Release();
        }

        return readyEnough;
    }

    /// <summary>
    /// Must be called while holding gate. It bumps the generation, so a running warm-up discards
    /// its result. It clears all initialization flags and the failure latch, but leaves hasAttached
    /// to the caller.
    /// </summary>
    private void ResetInitializationStateLocked()
    {
        initializationGeneration++;
        initializationReady = false;
        initializationInProgress = false;
        warmupSummary = null;
        detectedProcessInitializationShown = false;
        ClearCompletedBackgroundWarmupTaskLocked();
        lastBackgroundWarmupAttemptAtUtc = DateTime.MinValue;
        initializationStatusVisibleUntilUtc = DateTime.MinValue;
        ResetAutomaticAttachFailureLocked();
    }

    private void ResetInitializationStateForUnavailableTarget()
    {
        hasAttached = false;
        ResetInitializationStateLocked();
    }

    /// <summary>
    /// Chooses the message to publish from the current flags. When attached, the connected rules
    /// apply. When the process is detected, a non-blank request wins, then the latched failure or a
    /// continuing text. Otherwise, the request wins, then the waiting text.
    /// </summary>
    private string ResolveCurrentStatusMessage(
        string requestedStatusMessage,
        HostConnectionStateDto? connectionState)
    {
        if (hasAttached)
        {
            return ResolveConnectedStatusMessage(requestedStatusMessage);
        }

        if (connectionState?.TargetProcessDetected == true)
        {
            if (automaticAttachFailureLatched)
            {
                if (!string.IsNullOrWhiteSpace(requestedStatusMessage))
                {
                    return requestedStatusMessage;
                }

                // With a blank request while latched, the stored failure message keeps showing
                // instead of an initializing text.
                return automaticAttachFailureStatusMessage;
            }

            if (!string.IsNullOrWhiteSpace(requestedStatusMessage))
            {
                return requestedStatusMessage;
            }

            return "已检测到游戏，正在继续初始化。";
        }

        if (!string.IsNullOrWhiteSpace(requestedStatusMessage))
        {
            return requestedStatusMessage;
        }

        return "正在等待游戏启动。";
    }

    /// <summary>
    /// A partial warm-up summary message overrides only a blank request. While the warm-up is
    /// pending, the in-progress text overrides even a non-blank request. Otherwise the request
    /// wins, then a plain connected text.
    /// </summary>
    private string ResolveConnectedStatusMessage(string requestedStatusMessage)
    {
        if (warmupSummary is not null &&
            string.IsNullOrWhiteSpace(requestedStatusMessage) &&
            !string.IsNullOrWhiteSpace(warmupSummary.Message) &&
            string.Equals(warmupSummary.State, "partial", StringComparison.OrdinalIgnoreCase))
        {
            return warmupSummary.Message;
        }

        if (!initializationReady && RequiresBackgroundWarmup)
        {
            return WarmupInProgressStatusMessage;
        }

        if (!string.IsNullOrWhiteSpace(requestedStatusMessage))
        {
            return requestedStatusMessage;
        }

        return "已连接到游戏。";
    }

    /// <summary>
    /// Pushes the visibility deadline to now plus 1200 ms, but never pulls it earlier. Repeated
    /// calls therefore only extend it.
    /// </summary>
    private void EnsureInitializationStatusVisibleLocked()
    {
        var visibleUntilUtc = DateTime.UtcNow + MinimumInitializationStatusDuration;
        if (initializationStatusVisibleUntilUtc < visibleUntilUtc)
        {
            initializationStatusVisibleUntilUtc = visibleUntilUtc;
        }
    }

    private bool CanAttemptAutomaticAttach()
    {
        return !automaticAttachFailureLatched &&
            DateTime.UtcNow - lastAutomaticAttachAttemptAtUtc >= AutomaticAttachRetryInterval;
    }

    /// <summary>
    /// Once latched, the stored failure text is shown, or a generic restart hint if that text is
    /// blank.
    /// </summary>
    private string ResolveAutomaticAttachPendingStatusMessage()
    {
        if (automaticAttachFailureLatched)
        {
            return string.IsNullOrWhiteSpace(automaticAttachFailureStatusMessage)
                ? "连接游戏失败，请重启游戏或软件后再试。"
                : automaticAttachFailureStatusMessage;
        }

        return "已检测到游戏，正在继续初始化。";
    }

    /// <summary>
    /// The attached decision comes from the "attached" key first, as a bool, a JSON true/false, or
    /// a string such as "True" that parses as a bool. If that key is missing or does not parse, the
    /// embedded "connectionState" decides. In every other case the result is false.
    /// </summary>
    private static bool IsAttachResponseAttached(HostResponseDto? response)
    {
        if (response?.Success != true)
        {
            return false;
        }

        if (response.Result is null)
        {
            return false;
        }

        if (response.Result.TryGetValue("attached", out var attachedValue))
        {
            if (attachedValue is bool attachedBool)
            {
                return attachedBool;
            }

            if (attachedValue is JsonElement attachedElement &&
                attachedElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return attachedElement.GetBoolean();
            }

            if (bool.TryParse(attachedValue?.ToString(), out var parsedBool))
            {
                return parsedBool;
            }
        }

        if (response.Result.TryGetValue("connectionState", out var connectionStateValue) &&
            connectionStateValue is not null)
        {
            if (connectionStateValue is HostConnectionStateDto connectionState)
            {
                return connectionState.IsAttached;
            }

            if (connectionStateValue is JsonElement connectionStateElement)
            {
                try
                {
                    // A malformed connection state is treated as not attached instead of throwing.
                    var parsed = JsonSerializer.Deserialize<HostConnectionStateDto>(connectionStateElement.GetRawText());
                    return parsed?.IsAttached == true;
                }
                catch
                {
                    return false;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts the connection state as a typed object or a JsonElement. Any other object is
    /// round-tripped through JSON serialization to convert it.
    /// </summary>
    private static HostConnectionStateDto? GetConnectionStateResult(HostResponseDto? response)
    {
        if (response?.Result is null
            || !response.Result.TryGetValue("connectionState", out var value)
            || value is null)
        {
            return null;
        }

        if (value is HostConnectionStateDto connectionState)
        {
            return connectionState;
        }

        if (value is JsonElement element)
        {
            return JsonSerializer.Deserialize<HostConnectionStateDto>(element.GetRawText());
        }

        return JsonSerializer.Deserialize<HostConnectionStateDto>(JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// Chooses the most specific failure text: the error message first, then the connection state's
    /// validation message. If neither is present, a fixed attached=false text is used. This text
    /// feeds the keyword checks in CreateAttachFailureMessage.
    /// </summary>
    private static string GetAttachFailureDetail(HostResponseDto? response)
    {
        if (response?.Error is not null && !string.IsNullOrWhiteSpace(response.Error.Message))
        {
            return response.Error.Message;
        }

        if (response?.Result is not null
            && response.Result.TryGetValue("connectionState", out var value)
            && value is not null)
        {
            if (value is HostConnectionStateDto connectionState &&
                !string.IsNullOrWhiteSpace(connectionState.ValidationMessage))
            {
                return connectionState.ValidationMessage;
            }

            try
            {
                if (value is not JsonElement element)
                {
                    return "attach response reported attached=false.";
                }

                var parsed = JsonSerializer.Deserialize<HostConnectionStateDto>(element.GetRawText());
                if (!string.IsNullOrWhiteSpace(parsed?.ValidationMessage))
                {
                    return parsed.ValidationMessage;
                }
            }
            catch
            {
            }
        }

        return "attach response reported attached=false.";
    }

    /// <summary>
    /// Always writes the user error log. When platform diagnostics are enabled, it also emits a
    /// structured event named from the stage. For example, "attach" gives "host.attach_failed", and
    /// a blank stage gives "host.operation_failed".
    /// </summary>
    private void WriteUserErrorLog(
        string stage,
        string message,
        string? rawMessage = null,
        HostConnectionStateDto? connectionState = null,
        string? hostRequest = null)
    {
        DesktopUserErrorLogWriter.Write(
            runtimeContext,
            stage,
            message,
            rawMessage,
            connectionState,
            hostRequest);
        if (PlatformDiagnosticLog.IsEnabled)
        {
            PlatformDiagnosticLog.WriteError(
                "host." + (string.IsNullOrWhiteSpace(stage) ? "operation" : stage.Trim()) + "_failed",
                "A platform Host connection or initialization operation failed.",
                new Dictionary<string, object?>
                {
                    ["productId"] = runtimeContext?.Options?.ProductId ?? string.Empty,
                    ["stage"] = stage ?? string.Empty,
                    ["userMessage"] = message ?? string.Empty,
                    ["developerMessage"] = rawMessage ?? string.Empty,
                    ["hostRequest"] = hostRequest ?? string.Empty,
                    ["connectionStatus"] = connectionState?.Status ?? string.Empty,
                    ["isAttached"] = connectionState?.IsAttached == true,
                    ["targetProcessDetected"] = connectionState?.TargetProcessDetected == true
                });
        }
    }


    /// <summary>
    /// Must be called while holding gate. A restart-required code or text latches at once without
    /// counting. Otherwise, the failure count is compared against the permission limit (3) or the
    /// general limit (5). The count is incremented before the comparison, so the limit-th failure
    /// latches.
    /// </summary>
    private void RegisterAutomaticAttachFailureLocked(
        string statusMessage,
        string detailMessage,
        string? errorCode = null)
    {
        if (string.Equals(errorCode, "runtime_restart_required", StringComparison.OrdinalIgnoreCase)
            || ContainsAny(detailMessage, "runtime_restart_required"))
        {
            SetAttachFailureStateLocked(statusMessage);
            return;
        }

        var threshold = IsAdministratorPermissionMessage(statusMessage)
            || IsPermissionFailure(detailMessage)
                ? AutomaticPermissionFailureThreshold
                : AutomaticAttachFailureThreshold;
        automaticAttachFailureCount++;
        DesktopTraceWriter.Write(
            nameof(DesktopHostInteractionService),
            $"Automatic attach failed count={automaticAttachFailureCount.ToString(CultureInfo.InvariantCulture)} "
            + $"threshold={threshold.ToString(CultureInfo.InvariantCulture)} "
            + $"detail={detailMessage ?? string.Empty}");
        if (automaticAttachFailureCount >= threshold)
        {
            SetAttachFailureStateLocked(statusMessage);
        }
    }

    /// <summary>
    /// Must be called while holding gate. It stops initialization and replaces the warm-up summary
    /// with a "failed" summary carrying the message. Clearing the warm-up timestamp allows a prompt
    /// warm-up once the latch is lifted.
    /// </summary>
    private void SetAttachFailureStateLocked(string statusMessage)
    {
        automaticAttachFailureLatched = true;
        automaticAttachFailureStatusMessage = string.IsNullOrWhiteSpace(statusMessage)
            ? "连接游戏失败，请重启游戏或软件后再试。"
            : statusMessage;
        initializationReady = false;
        initializationInProgress = false;
        warmupSummary = CreateInitializationFailureSummary(
            automaticAttachFailureStatusMessage,
            retryRecommended: true);
        ClearCompletedBackgroundWarmupTaskLocked();
        lastBackgroundWarmupAttemptAtUtc = DateTime.MinValue;
        DesktopTraceWriter.Write(
            nameof(DesktopHostInteractionService),
            $"Initialization attach failure latched: {automaticAttachFailureStatusMessage}");
    }

    private void ResetAutomaticAttachFailureLocked()
    {
        automaticAttachFailureCount = 0;
        automaticAttachFailureLatched = false;
        automaticAttachFailureStatusMessage = string.Empty;
    }

    /// <summary>
    /// "IsCompleted != false" is true for both a null task and a finished one, so only a
    /// still-running task reference survives.
    /// </summary>
    private void ClearCompletedBackgroundWarmupTaskLocked()
    {
        if (backgroundWarmupTask?.IsCompleted != false)
        {
            backgroundWarmupTask = null;
        }
    }

    private static HostInitializationWarmupSummaryDto CreateInitializationFailureSummary(
        string message,
        bool retryRecommended = true)
    {
        return new HostInitializationWarmupSummaryDto
        {
            State = "failed",
            Message = string.IsNullOrWhiteSpace(message)
                ? "连接游戏失败，请重启游戏或软件后再试。"
                : message,
            RetryRecommended = retryRecommended
        };
    }

    /// <summary>
    /// The checks are ordered by priority: restart required, then permission (by keyword, or a
    /// probe when the process is detected), then detected, then process-related keywords, then
    /// generic. For example, detail "Access is denied" matches "denied" and yields the
    /// administrator message.
    /// </summary>
    private static string CreateAttachFailureMessage(
        string processName,
        string errorMessage,
        bool targetProcessDetected = false,
        string? errorCode = "")
    {
        if (string.Equals(errorCode, "runtime_restart_required", StringComparison.OrdinalIgnoreCase)
            || ContainsAny(errorMessage, "runtime_restart_required"))
        {
            return "检测到游戏已加载旧版 UE 兼容组件，组件已完成更新。请关闭游戏后重新打开，重启后即可使用。";
        }

        if (IsPermissionFailure(errorMessage)
            || (targetProcessDetected
                && DesktopProcessPrivilegeProbe.HasLikelyElevationMismatch(processName)))
        {
            return AdministratorPermissionRequiredMessage;
        }

        if (targetProcessDetected)
        {
            return "连接游戏失败，请重启游戏或软件后再试。";
        }

        if (ContainsAny(errorMessage, "exitCode", "stderr", "connection-state", processName))
        {
            return "未检测到正在运行的游戏。";
        }

        return "连接游戏失败。";
    }

    /// <summary>
    /// This is a case-insensitive substring match on any of the listed English and Chinese
    /// permission keywords or error-code spellings.
    /// </summary>
    private static bool IsPermissionFailure(string? errorMessage)
    {
        return ContainsAny(
            errorMessage,
            "access denied",
            "denied",
            "ERROR_ACCESS_DENIED",
            "0x5",
            "error 5",
            "拒绝访问",
            "权限不足",
            "管理员");
    }

    private static bool IsAdministratorPermissionMessage(string? statusMessage)
    {
        return ContainsAny(statusMessage, "以管理员身份运行");
    }

    /// <summary>
    /// Accepts a bool, a JSON true/false, or any value whose text equals "true" ignoring case.
    /// Missing keys, null values and everything else give false.
    /// </summary>
    private static bool GetBoolResult(HostResponseDto? response, string key)
    {
        if (response?.Result is null
            || !response.Result.TryGetValue(key, out var value)
            || value is null)
        {
            return false;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        if (value is JsonElement element &&
            element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return element.GetBoolean();
        }

        return string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing keys, null values and blank strings all return the fallback, and a null fallback
    /// becomes an empty string. Non-string values use their ToString text.
    /// </summary>
    private static string GetStringResult(HostResponseDto? response, string key, string fallback)
    {
        if (response?.Result is null
            || !response.Result.TryGetValue(key, out var value)
            || value is null)
        {
            return fallback ?? string.Empty;
        }

        if (value is JsonElement element && element.ValueKind == JsonValueKind.String)
        {
            return string.IsNullOrWhiteSpace(element.GetString())
                ? fallback ?? string.Empty
                : element.GetString() ?? string.Empty;
        }

        var text = value.ToString() ?? string.Empty;
        return string.IsNullOrWhiteSpace(text)
            ? fallback ?? string.Empty
            : text;
    }

    /// <summary>
    /// Uses the same conversion rules as GetConnectionStateResult: a typed object, a JsonElement,
    /// or a JSON round-trip for any other object.
    /// </summary>
    private static HostInitializationWarmupSummaryDto? GetWarmupSummaryResult(HostResponseDto? response)
    {
        if (response?.Result is null
            || !response.Result.TryGetValue("warmupSummary", out var value)
            || value is null)
        {
            return null;
        }

        if (value is HostInitializationWarmupSummaryDto summary)
        {
            return summary;
        }

        if (value is JsonElement element)
        {
            return JsonSerializer.Deserialize<HostInitializationWarmupSummaryDto>(element.GetRawText());
        }

        return JsonSerializer.Deserialize<HostInitializationWarmupSummaryDto>(
            JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// Case-insensitive substring search. A null or blank value never matches, blank patterns are
    /// skipped, and the first matching pattern returns true.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] patterns)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var pattern in patterns ?? [])
        {
            if (!string.IsNullOrWhiteSpace(pattern)
                && value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
