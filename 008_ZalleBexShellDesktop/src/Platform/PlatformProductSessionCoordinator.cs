/*
 * Lets only one product session run per logon session, across processes, and records it on disk.
 * Start tries to take a named one-slot semaphore without waiting. It then may take a runtime lease
 * on the installed content, and writes a JSON marker describing the session. The semaphore, lease
 * and session state are bundled into one PlatformProductSession. EndActiveSession and Dispose
 * delete the marker and release that bundle. RecoverStaleSession reads a leftover marker and
 * deletes it unless the shell process it names is still running. One lock guards all mutable
 * state. Markers are written to a temporary file first and then moved or replaced into place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;
using ZalleBex.PlatformCore;

namespace ZalleBex.Shell.Desktop.Platform;

internal sealed class PlatformProductSessionCoordinator : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the semaphore to the current logon session, so only processes in
    /// that session compete for its single count.
    /// </summary>
    private const string SessionSemaphoreName = @"Local\ZalleBex.Platform.ActiveProduct";
    private const string MarkerFileName = "active-product-session.json";
    private readonly string markerPath;
    private readonly object syncRoot = new();
    private PlatformProductSession activeSession;
    private bool disposed;

    public PlatformProductSessionCoordinator(string userDataRoot)
    {
        if (string.IsNullOrWhiteSpace(userDataRoot))
        {
            throw new ArgumentException("userDataRoot 不能为空。", nameof(userDataRoot));
        }

        // Resolved once to an absolute path: a relative userDataRoot is resolved against the
        // current directory at construction, and the marker lives in its platform subfolder.
        markerPath = Path.Combine(Path.GetFullPath(userDataRoot), "platform", MarkerFileName);
    }

    public bool HasActiveSession
    {
        get
        {
            lock (syncRoot)
            {
                return activeSession != null;
            }
        }
    }

    internal string MarkerPath => markerPath;

    /// <summary>
    /// Expected refusals come back as failure results, not exceptions: a missing manifest or
    /// content root, a session already held here, or the semaphore held by another process.
    /// Unexpected errors are rolled back and also become a generic failure.
    /// </summary>
    public PlatformProductSessionStartResult Start(
        ProductDefinition product,
        string contentRoot,
        bool requireInstalledContentLease)
    {
        if (product?.Manifest == null || string.IsNullOrWhiteSpace(contentRoot))
        {
            return PlatformProductSessionStartResult.Failed("游戏内容尚未准备完成。");
        }

        lock (syncRoot)
        {
            // This check sits outside the try, so a disposed coordinator throws
            // ObjectDisposedException to the caller instead of returning a failure result.
            ThrowIfDisposed();
            if (activeSession != null)
            {
                return PlatformProductSessionStartResult.Failed("请先退出当前修改器。");
            }

            Semaphore semaphore = null;
            ProductRuntimeLease runtimeLease = null;
            try
            {
                // Opens the named semaphore with one slot, or creates it. WaitOne(0) polls without
                // blocking, so a second shell that finds the count at zero refuses at once.
                semaphore = new Semaphore(1, 1, SessionSemaphoreName);
                if (!semaphore.WaitOne(0))
                {
                    // The handle is only disposed, never released, because this process did not
                    // take the slot.
                    semaphore.Dispose();
                    return PlatformProductSessionStartResult.Failed("该修改器已在运行。");
                }

                // A null lease is accepted unless requireInstalledContentLease is set. In that
                // case the throw below sends control to the rollback in the catch.
                runtimeLease = ProductRuntimeLease.AcquireIfInstalled(contentRoot);
                if (requireInstalledContentLease && runtimeLease == null)
                {
                    throw new InvalidDataException("平台产品目录无法建立运行租约。");
                }

                // Null manifest fields become empty strings, so the marker always carries strings.
                // The current shell's process id is what RecoverStaleSession later checks for
                // liveness.
                PlatformProductSessionState state = new()
                {
                    ProductId = product.Manifest.ProductId ?? string.Empty,
                    VariantId = product.Manifest.VariantId ?? string.Empty,
                    DisplayName = product.Manifest.DisplayName ?? string.Empty,
                    TargetProcess = product.Manifest.TargetProcess ?? string.Empty,
                    ShellProcessId = Process.GetCurrentProcess().Id,
                    OpenedAtUtc = DateTime.UtcNow
                };
                // The marker is written before activeSession is set. If the write fails, the catch
                // releases the lease and semaphore and activeSession stays null.
                WriteMarker(state);
                activeSession = new PlatformProductSession(state, runtimeLease, semaphore);
                PlatformDiagnosticLog.WriteInfo(
                    "product.session_started",
                    "A platform product session started.",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["productId"] = state.ProductId,
                        ["variantId"] = state.VariantId
                    });
                return PlatformProductSessionStartResult.Started(state);
            }
            catch (Exception exception)
            {
                // product.Manifest is known to be non-null here, because of the check at the top
                // of Start.
                PlatformDiagnosticLog.WriteException(
                    "product.session_start_failed",
                    exception,
                    "A platform product session could not be started.",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["productId"] = product.Manifest.ProductId ?? string.Empty,
                        ["variantId"] = product.Manifest.VariantId ?? string.Empty
                    });
                // Undoes whichever steps completed. Each helper tolerates a null lease, a null
                // semaphore or a missing marker.
                runtimeLease?.Dispose();
                ReleaseSemaphore(semaphore);
                DeleteMarker();
                return PlatformProductSessionStartResult.Failed("无法启动修改器，请稍后重试。");
            }
        }
    }

    /// <summary>
    /// Rewrites the marker only when the id actually changes, and a null id clears it. With no
    /// active session it does nothing. A failed write leaves the in-memory id ahead of the file.
    /// </summary>
    public void UpdateAttachedProcessId(int? processId)
    {
        lock (syncRoot)
        {
            if (activeSession == null || activeSession.State.TargetProcessId == processId)
            {
                return;
            }

            activeSession.State.TargetProcessId = processId;
            try
            {
                WriteMarker(activeSession.State);
            }
            catch
            {
                // Status refresh must remain non-fatal.
            }
        }
    }

    /// <summary>
    /// The session is taken and cleared under the lock but disposed outside it, so releasing the
    /// lease and semaphore does not hold syncRoot. There is no disposed check, which lets Dispose
    /// call this after setting its flag.
    /// </summary>
    public void EndActiveSession()
    {
        PlatformProductSession session;
        lock (syncRoot)
        {
            session = activeSession;
            activeSession = null;
            // The marker is deleted only when this instance held a session.
            if (session != null)
            {
                DeleteMarker();
            }
        }

        session?.Dispose();
        if (session != null)
        {
            PlatformDiagnosticLog.WriteInfo(
                "product.session_ended",
                "The active platform product session ended.",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["productId"] = session.State?.ProductId ?? string.Empty,
                    ["variantId"] = session.State?.VariantId ?? string.Empty
                });
        }
    }

    /// <summary>
    /// Returns None when this instance holds a session, when no marker exists, or when the marker
    /// names a running shell process. Otherwise it deletes the marker and reports Recovered, even
    /// if the marker could not be parsed. For example, a marker with ShellProcessId 4120 left by a
    /// crash is deleted if no process 4120 exists. It is kept if that id now belongs to any running
    /// process.
    /// </summary>
    public PlatformStaleSessionRecoveryResult RecoverStaleSession()
    {
        lock (syncRoot)
        {
            ThrowIfDisposed();
            if (activeSession != null || !File.Exists(markerPath))
            {
                return PlatformStaleSessionRecoveryResult.None();
            }

            PlatformProductSessionState state = null;
            try
            {
                state = JsonSerializer.Deserialize<PlatformProductSessionState>(
                    File.ReadAllBytes(markerPath),
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
            }
            catch
            {
                // A corrupt marker still represents stale ownership state.
            }

            // This condition is false for a null state or a process id of 0, so unreadable or
            // incomplete markers fall through to deletion.
            if (state?.ShellProcessId > 0 && IsProcessAlive(state.ShellProcessId))
            {
                return PlatformStaleSessionRecoveryResult.None();
            }

            DeleteMarker();
            PlatformDiagnosticLog.WriteWarning(
                "product.stale_session_recovered",
                "A stale platform product session marker was recovered.",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["productId"] = state?.ProductId ?? string.Empty,
                    ["variantId"] = state?.VariantId ?? string.Empty
                });
            return PlatformStaleSessionRecoveryResult.FromState(state);
        }
    }

    /// <summary>
    /// The flag is set under the lock, so only the first call goes on to end the session.
    /// Afterwards Start and RecoverStaleSession throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
        }

        EndActiveSession();
    }

    /// <summary>
    /// Creates the platform folder and writes indented JSON to a temporary file with a unique name.
    /// That file then replaces the existing marker, or is moved into place if none exists. The
    /// finally removes the temporary file if the swap did not consume it. Write errors still
    /// propagate to the caller.
    /// </summary>
    private void WriteMarker(PlatformProductSessionState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        string temporaryPath = markerPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
                state,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllBytes(temporaryPath, payload);
            if (File.Exists(markerPath))
            {
                File.Replace(temporaryPath, markerPath, null);
            }
            else
            {
                File.Move(temporaryPath, markerPath);
            }
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    private void DeleteMarker()
    {
        TryDelete(markerPath);
    }

    /// <summary>
    /// GetProcessById throws when no process has that id. Any failure counts as not alive, which
    /// lets recovery delete the marker.
    /// </summary>
    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Runtime cleanup must not convert a stopped product into a Shell crash.
        }
    }

    /// <summary>
    /// Dispose runs even when Release throws, so the handle is always closed.
    /// </summary>
    private static void ReleaseSemaphore(Semaphore semaphore)
    {
        if (semaphore == null)
        {
            return;
        }
        try
        {
            semaphore.Release();
        }
        catch
        {
            // Releasing a semaphore we do not own is a platform state error.
        }

        semaphore.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(PlatformProductSessionCoordinator));
        }
    }

    /// <summary>
    /// Owns the lease and the semaphore slot for one started session. Dispose nulls both fields, so
    /// a second Dispose releases nothing.
    /// </summary>
    private sealed class PlatformProductSession : IDisposable
    {
        private ProductRuntimeLease runtimeLease;
        private Semaphore semaphore;

        public PlatformProductSession(
            PlatformProductSessionState state,
            ProductRuntimeLease runtimeLease,
            Semaphore semaphore)
        {
            State = state;
            this.runtimeLease = runtimeLease;
            this.semaphore = semaphore;
        }

        public PlatformProductSessionState State { get; }

        public void Dispose()
        {
            runtimeLease?.Dispose();
            runtimeLease = null;
            ReleaseSemaphore(semaphore);
            semaphore = null;
        }
    }
}

/// <summary>
/// The marker file's contents, read back case-insensitively. TargetProcessId stays null until
/// UpdateAttachedProcessId sets it.
/// </summary>
internal sealed class PlatformProductSessionState
{
    public string ProductId { get; set; } = string.Empty;

    public string VariantId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string TargetProcess { get; set; } = string.Empty;

    public int? TargetProcessId { get; set; }

    public int ShellProcessId { get; set; }

    public DateTime OpenedAtUtc { get; set; }
}

/// <summary>
/// Failed leaves Success false and State null. Started leaves Message empty.
/// </summary>
internal sealed class PlatformProductSessionStartResult
{
    public bool Success { get; private set; }

    public string Message { get; private set; } = string.Empty;

    public PlatformProductSessionState State { get; private set; }

    public static PlatformProductSessionStartResult Started(PlatformProductSessionState state)
    {
        return new PlatformProductSessionStartResult
        {
            Success = true,
            State = state
        };
    }

    public static PlatformProductSessionStartResult Failed(string message)
    {
        return new PlatformProductSessionStartResult
        {
            Message = message ?? string.Empty
        };
    }
}

/// <summary>
/// None leaves Recovered false. FromState may carry a null State when the marker could not be
/// parsed.
/// </summary>
internal sealed class PlatformStaleSessionRecoveryResult
{
    public bool Recovered { get; private set; }

    public PlatformProductSessionState State { get; private set; }

    public static PlatformStaleSessionRecoveryResult None()
    {
        return new PlatformStaleSessionRecoveryResult();
    }

    public static PlatformStaleSessionRecoveryResult FromState(PlatformProductSessionState state)
    {
        return new PlatformStaleSessionRecoveryResult
        {
            Recovered = true,
            State = state
        };
    }
}
