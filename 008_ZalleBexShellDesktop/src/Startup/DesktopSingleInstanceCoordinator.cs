/*
 * Allows one running shell per product identity and lets a second launch bring the first window
 * forward. TryAcquire builds an identity from the install manifest's product and variant IDs, or
 * from the normalized full path when no manifest ID is found. It hashes that identity with SHA-256
 * and uses the hex text to name a session-local mutex and an auto-reset event. The winning process
 * calls StartActivationListener, which waits on the event in a background task, while a losing
 * launch signals the event and returns false. Dispose stops the listener before it releases and
 * closes the mutex.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Shell.Desktop.Startup;

// 同一正式产品可能以不同入口启动。
// 用产品身份（而不是 exe 路径）分片，让不同产品能够同时运行。
internal sealed class DesktopSingleInstanceCoordinator : IDisposable
{
    private readonly Mutex mutex;
    private readonly EventWaitHandle activationEvent;
    private readonly CancellationTokenSource cancellation = new();
    private Task? activationListener;
    private bool disposed;

    private DesktopSingleInstanceCoordinator(Mutex mutex, EventWaitHandle activationEvent)
    {
        this.mutex = mutex;
        this.activationEvent = activationEvent;
    }

    public static bool TryAcquire(string? productSource, out DesktopSingleInstanceCoordinator? coordinator)
    {
        coordinator = null;
        // Hashing turns any manifest ID or path into a fixed 64-character lowercase hex string, so
        // path separators and long paths never appear in the kernel object names.
        var identityHash = ComputeIdentityHash(ResolveIdentity(productSource));
        var mutexName = $@"Local\ZalleBex.Shell.Product.{identityHash}";
        var activationEventName = $@"Local\ZalleBex.Shell.Activate.{identityHash}";

        Mutex? acquiredMutex = null;
        EventWaitHandle? acquiredActivationEvent = null;
        try
        {
            acquiredMutex = new Mutex(initiallyOwned: false, name: mutexName);
            acquiredActivationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activationEventName);
            bool owned;
            try
            {
                // A zero timeout tests ownership without blocking. An AbandonedMutexException
                // still grants ownership, so it is treated as owned.
                owned = acquiredMutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // 上一次进程已异常退出；当前进程安全接管并继续运行。
                owned = true;
            }

            if (!owned)
            {
                // The event is set before the handles are closed so the running instance wakes;
                // being auto-reset, each Set releases one wait of the listener.
                acquiredActivationEvent.Set();
                acquiredActivationEvent.Dispose();
                acquiredMutex.Dispose();
                return false;
            }

            coordinator = new DesktopSingleInstanceCoordinator(acquiredMutex, acquiredActivationEvent);
            return true;
        }
        catch
        {
            // On any failure both handles are closed and the exception is rethrown, so coordinator
            // stays null and no half-built instance escapes.
            acquiredActivationEvent?.Dispose();
            acquiredMutex?.Dispose();
            throw;
        }
    }

    public void StartActivationListener(Action activateExistingWindow)
    {
        // A null callback or a second call is ignored, which keeps at most one listener task per
        // coordinator.
        if (activateExistingWindow is null || activationListener is not null)
        {
            return;
        }

        activationListener = Task.Run(() =>
        {
            var handles = new[] { activationEvent, cancellation.Token.WaitHandle };
            while (!cancellation.IsCancellationRequested)
            {
                // WaitAny returns the index of the signalled handle: 0 is an activation request,
                // and 1 is the cancellation token's handle, which ends the task.
                if (WaitHandle.WaitAny(handles) != 0)
                {
                    return;
                }

                try
                {
                    activateExistingWindow();
                }
                catch
                {
                    // 激活原窗口失败不应中断当前运行。
                }
            }
        });
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        cancellation.Cancel();
        // Cancelling signals the token's handle and setting the event also wakes WaitAny; after
        // that the loop condition ends the listener, and the wait is capped at one second so
        // shutdown cannot hang.
        _ = activationEvent.Set();
        try
        {
            activationListener?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
            // 关闭阶段的激活监听失败不影响进程释放单实例锁。
        }

        activationEvent.Dispose();
        cancellation.Dispose();
        try
        {
            // ReleaseMutex throws if the calling thread does not own the mutex, for example when
            // Dispose runs on a different thread from TryAcquire; that exception is swallowed and
            // the handle is closed anyway.
            mutex.ReleaseMutex();
        }
        catch
        {
            // 关闭阶段释放失败时允许安全跳过。
        }

        mutex.Dispose();
    }

    private static string ResolveIdentity(string? productSource)
    {
        try
        {
            var manifestPath = ResolveManifestPath(productSource);
            if (!string.IsNullOrWhiteSpace(manifestPath))
            {
                var json = File.ReadAllText(manifestPath);
                var manifest = JsonSerializer.Deserialize<ProductInstallManifestDocument>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                var productId = manifest?.Product?.ProductId ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(productId))
                {
                    // For example, product " Foo " with a null variant gives "product|foo|", so
                    // the same product started from different folders or entry points shares one
                    // lock.
                    return $"product|{productId.Trim().ToLowerInvariant()}|{(manifest!.Product.VariantId ?? string.Empty).Trim().ToLowerInvariant()}";
                }
            }
        }
        catch
        {
            // 身份解析必须保守启动；异常时退回完整路径分片。
        }

        // An empty source falls back to the application base directory. Trailing separators are
        // trimmed and the text is lowercased, so "C:\Apps\X\" and "c:\apps\x" both give
        // "path|c:\apps\x".
        var normalizedPath = string.IsNullOrWhiteSpace(productSource)
            ? AppContext.BaseDirectory
            : Path.GetFullPath(productSource);
        return $"path|{normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant()}";
    }

    private static string ResolveManifestPath(string? productSource)
    {
        if (string.IsNullOrWhiteSpace(productSource))
        {
            return string.Empty;
        }

        // A file path is reduced to its folder. The manifest is looked for at that folder's root
        // first and then under app\product, and an empty result means none was found.
        var path = Path.GetFullPath(productSource);
        if (File.Exists(path))
        {
            path = Path.GetDirectoryName(path) ?? string.Empty;
        }

        var manifest = Path.Combine(path, "product-install.manifest");
        if (File.Exists(manifest))
        {
            return manifest;
        }

        var bundledManifest = Path.Combine(path, "app", "product", "product-install.manifest");
        return File.Exists(bundledManifest) ? bundledManifest : string.Empty;
    }

    private static string ComputeIdentityHash(string identity)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(identity ?? string.Empty));
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var value in bytes)
        {
            _ = sb.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
}
