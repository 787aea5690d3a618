/*
 * Holds the shell's current host and game connection status as an immutable snapshot. The host
 * interaction service publishes a new snapshot after every query or change, and the window listens
 * to StatusChanged. Snapshots are built from the host's connection state plus the service's
 * initialization flags and warm-up summary; a snapshot without a reachable host reports the
 * connection status "unavailable".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Shell.Desktop;

internal sealed class DesktopShellStatusStore
{
    private readonly object syncRoot = new();
    private DesktopShellStatusSnapshot current;

    public DesktopShellStatusStore(DesktopShellStatusSnapshot initialSnapshot)
    {
        current = initialSnapshot ?? throw new ArgumentNullException(nameof(initialSnapshot));
    }

    /// <summary>
    /// Raised on the thread that published the snapshot, which may be a thread-pool thread.
    /// </summary>
    public event EventHandler<DesktopShellStatusSnapshot>? StatusChanged;

    public DesktopShellStatusSnapshot Current
    {
        get
        {
            lock (syncRoot)
            {
                return current;
            }
        }
    }

    /// <summary>
    /// A null snapshot is ignored.
    /// </summary>
    public void Update(DesktopShellStatusSnapshot snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        lock (syncRoot)
        {
            current = snapshot;
        }

        StatusChanged?.Invoke(this, snapshot);
    }
}

internal sealed class DesktopShellStatusSnapshot
{
    private DesktopShellStatusSnapshot()
    {
    }

    public bool HostAvailable { get; private set; }

    /// <summary>
    /// The host's connection status (attached, detected or disconnected), or "unavailable" when the
    /// host could not be reached.
    /// </summary>
    public string ConnectionStatus { get; private set; } = string.Empty;

    public bool IsAttached { get; private set; }

    public bool TargetProcessDetected { get; private set; }

    public int? AttachedProcessId { get; private set; }

    public string StatusMessage { get; private set; } = string.Empty;

    public bool AutomaticInitializationEnabled { get; private set; }

    public bool InitializationInProgress { get; private set; }

    public bool InitializationReady { get; private set; }

    /// <summary>
    /// True when initialization stopped on a "failed" warm-up summary and is not retrying.
    /// </summary>
    public bool InitializationFailed { get; private set; }

    public HostInitializationWarmupSummaryDto? InitializationSummary { get; private set; }

    /// <summary>
    /// Changes whenever the summary's state, message or any feature verdict changes, so a window can
    /// redraw feature badges only when needed.
    /// </summary>
    public string InitializationSummarySignature { get; private set; } = string.Empty;

    public static DesktopShellStatusSnapshot CreateInitial(ProductRuntimeContext runtimeContext)
    {
        var automaticInitializationEnabled = IsAutomaticInitializationEnabled(runtimeContext);
        return new DesktopShellStatusSnapshot
        {
            HostAvailable = true,
            ConnectionStatus = "disconnected",
            AutomaticInitializationEnabled = automaticInitializationEnabled,
            StatusMessage = automaticInitializationEnabled ? "正在等待游戏启动。" : "已准备就绪。"
        };
    }

    public static DesktopShellStatusSnapshot Create(
        ProductRuntimeContext runtimeContext,
        DesktopShellStatusSnapshot? previous,
        HostConnectionStateDto? connectionState,
        string statusMessage,
        bool hostAvailable,
        bool initializationInProgress,
        bool initializationReady,
        HostInitializationWarmupSummaryDto? initializationSummary)
    {
        return new DesktopShellStatusSnapshot
        {
            HostAvailable = hostAvailable,
            ConnectionStatus = hostAvailable
                ? string.IsNullOrWhiteSpace(connectionState?.Status) ? "disconnected" : connectionState.Status
                : "unavailable",
            IsAttached = connectionState?.IsAttached == true,
            TargetProcessDetected = connectionState?.TargetProcessDetected == true,
            AttachedProcessId = connectionState?.IsAttached == true ? connectionState.ProcessId : null,
            StatusMessage = statusMessage ?? string.Empty,
            AutomaticInitializationEnabled = IsAutomaticInitializationEnabled(runtimeContext),
            InitializationInProgress = initializationInProgress,
            InitializationReady = initializationReady,
            InitializationFailed = !initializationReady
                && !initializationInProgress
                && string.Equals(initializationSummary?.State, "failed", StringComparison.OrdinalIgnoreCase),
            InitializationSummary = initializationSummary,
            InitializationSummarySignature = BuildSummarySignature(initializationSummary)
        };
    }

    public static DesktopShellStatusSnapshot CreateUnavailable(
        ProductRuntimeContext runtimeContext,
        DesktopShellStatusSnapshot? previous,
        string statusMessage)
    {
        return Create(runtimeContext, previous, null, statusMessage, false, false, false, null);
    }

    private static bool IsAutomaticInitializationEnabled(ProductRuntimeContext runtimeContext)
    {
        return string.Equals(runtimeContext?.Options?.TransportKind, "trainerhost-preview", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(runtimeContext?.Options?.TargetProcess);
    }

    private static string BuildSummarySignature(HostInitializationWarmupSummaryDto? summary)
    {
        if (summary is null)
        {
            return string.Empty;
        }

        var featureVerdicts = (summary.FeatureResults ?? new List<HostFeatureWarmupResultDto>())
            .Where(result => result is not null)
            .Select(result => result.FeatureId + "=" + result.Status);
        return string.Join(
            "|",
            summary.State ?? string.Empty,
            summary.Message ?? string.Empty,
            summary.RetryRecommended?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            string.Join(",", featureVerdicts));
    }
}
