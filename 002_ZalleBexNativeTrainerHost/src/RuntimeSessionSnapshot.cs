/*
 * Plain data for the trainer host's runtime session: a process found by name, the session's state
 * at one moment as TrainerHostConnectionStateMapper reports it, and one target identity read by
 * RuntimeTargetIdentityMonitor. The two immutable types store null strings as empty ones; the
 * snapshot is mutable and starts out "disconnected".
 */
using System;

namespace ZalleBex.Native.TrainerHost
{
    /// <summary>
    /// A process found by name: id, name, executable path and start time (null when unreadable).
    /// </summary>
    internal sealed class RuntimeResolvedProcess
    {
        public RuntimeResolvedProcess(int processId, string processName, string executablePath, DateTime? startedAtUtc)
        {
            ProcessId = processId;
            ProcessName = processName ?? string.Empty;
            ExecutablePath = executablePath ?? string.Empty;
            StartedAtUtc = startedAtUtc;
        }

        public int ProcessId { get; }
        public string ProcessName { get; }
        public string ExecutablePath { get; }
        public DateTime? StartedAtUtc { get; }
    }

    /// <summary>
    /// The runtime session's state at one moment, as TrainerHostConnectionStateMapper reports it.
    /// </summary>
    internal sealed class RuntimeSessionSnapshot
    {
        public bool IsAttached { get; set; }
        public string Status { get; set; } = "disconnected";
        public string TargetProcessName { get; set; } = string.Empty;
        public int? AttachedProcessId { get; set; }
        public string AttachedProcessName { get; set; } = string.Empty;
        public string AttachedProcessPath { get; set; } = string.Empty;
        public DateTime? AttachedProcessStartedAtUtc { get; set; }
        public DateTime? AttachedAtUtc { get; set; }
        public DateTime? ValidatedAtUtc { get; set; }
        public string ValidationMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// One read of a target identity by RuntimeTargetIdentityMonitor.
    /// </summary>
    internal sealed class RuntimeTargetIdentityObservation
    {
        public RuntimeTargetIdentityObservation(
            string monitorKey,
            string monitorId,
            bool success,
            string identity,
            string previousIdentity,
            bool changed,
            string error,
            bool fromCache)
        {
            MonitorKey = monitorKey ?? string.Empty;
            MonitorId = monitorId ?? string.Empty;
            Success = success;
            Identity = identity ?? string.Empty;
            PreviousIdentity = previousIdentity ?? string.Empty;
            Changed = changed;
            Error = error ?? string.Empty;
            FromCache = fromCache;
        }

        public string MonitorKey { get; }
        public string MonitorId { get; }
        public bool Success { get; }
        public string Identity { get; }
        public string PreviousIdentity { get; }
        public bool Changed { get; }
        public string Error { get; }
        public bool FromCache { get; }
    }
}
