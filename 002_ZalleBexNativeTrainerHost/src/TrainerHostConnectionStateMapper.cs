/*
 * Builds the host connection-status record from the current session snapshot. When the session is
 * not attached, it also asks the session manager whether the target process can be detected. The
 * status is attached, detected or disconnected. Detected-process fields come from detection, or
 * from the attached process itself. Null services or a null snapshot produce a disconnected record
 * with empty strings.
 */
using ZalleBex.Contracts.Host;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal static class TrainerHostConnectionStateMapper
    {
        public static HostConnectionStateDto ToDto(
            TrainerHostRuntimeServices runtimeServices,
            RuntimeSessionSnapshot snapshot)
        {
            RuntimeResolvedProcess detectedProcess = ResolveDetectedProcess(runtimeServices, snapshot);
            // ResolveDetectedProcess always returns null while attached. In that case the attached
            // process details are reused, so an attached session with a known process id also
            // reports the target as detected.
            if (detectedProcess == null
                && snapshot?.IsAttached == true
                && snapshot.AttachedProcessId.HasValue)
            {
                detectedProcess = new RuntimeResolvedProcess(
                    snapshot.AttachedProcessId.Value,
                    snapshot.AttachedProcessName,
                    snapshot.AttachedProcessPath,
                    snapshot.AttachedProcessStartedAtUtc);
            }

            bool isAttached = snapshot?.IsAttached == true;
            bool detected = detectedProcess != null;
            // Attached uses the snapshot's status, defaulting to "attached". Not attached but
            // detected always reports "detected", overriding the snapshot. Otherwise the
            // snapshot's status is used, defaulting to "disconnected". The validation message
            // follows the same order, with a fixed waiting-to-attach message in the detected case.
            return new HostConnectionStateDto
            {
                Status = isAttached
                    ? snapshot?.Status ?? "attached"
                    : detected
                        ? "detected"
                        : snapshot?.Status ?? "disconnected",
                ProcessName = snapshot?.AttachedProcessName ?? string.Empty,
                IsAttached = isAttached,
                TargetProcessName = snapshot?.TargetProcessName ?? string.Empty,
                TargetProcessDetected = detected,
                DetectedProcessName = detectedProcess?.ProcessName ?? string.Empty,
                DetectedProcessId = detectedProcess?.ProcessId,
                DetectedExecutablePath = detectedProcess?.ExecutablePath ?? string.Empty,
                DetectedStartedAtUtc = detectedProcess?.StartedAtUtc,
                ProcessId = snapshot?.AttachedProcessId,
                ExecutablePath = snapshot?.AttachedProcessPath ?? string.Empty,
                AttachedAtUtc = snapshot?.AttachedAtUtc,
                ValidatedAtUtc = snapshot?.ValidatedAtUtc,
                ValidationMessage = isAttached
                    ? snapshot?.ValidationMessage ?? string.Empty
                    : detected
                        ? "已检测到目标进程，等待附加。"
                        : snapshot?.ValidationMessage ?? string.Empty
            };
        }

        private static RuntimeResolvedProcess ResolveDetectedProcess(
            TrainerHostRuntimeServices runtimeServices,
            RuntimeSessionSnapshot snapshot)
        {
            // Detection is skipped when no session manager is available or a process is already
            // attached.
            if (runtimeServices?.SessionManager == null || snapshot?.IsAttached == true)
            {
                return null;
            }

            return runtimeServices.SessionManager.TryDetectTargetProcess(out RuntimeResolvedProcess process)
                ? process
                : null;
        }
    }
}
