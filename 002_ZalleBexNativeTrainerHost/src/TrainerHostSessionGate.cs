/*
 * Lets only one holder at a time own a named mutex derived from a session identity. The overload
 * that takes runtime services builds that identity from pack fields, or from the pack path when a
 * field is blank. The string overload hashes the identity into a mutex name and polls once without
 * waiting. The returned gate records whether ownership was taken and carries a text message.
 * Dispose gives ownership back, which the mutex allows only on the thread that acquired it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalleBex.Native.TrainerHost
{
    internal sealed class TrainerHostSessionGate : IDisposable
    {
        private readonly Mutex mutex;
        private bool disposed;

        /// <summary>
        /// Only a gate that owns a live mutex is given a non-null mutex; failed attempts pass null.
        /// </summary>
        private TrainerHostSessionGate(Mutex mutex, string mutexName, bool acquired, string message)
        {
            this.mutex = mutex;
            MutexName = mutexName ?? string.Empty;
            Acquired = acquired;
            Message = message ?? string.Empty;
        }

        public bool Acquired { get; }
        public string MutexName { get; }
        public string Message { get; }

        public static TrainerHostSessionGate TryAcquire(TrainerHostRuntimeServices runtimeServices)
        {
            if (runtimeServices == null)
            {
                return TryAcquire(string.Empty);
            }

            // Each part becomes empty when ExecPack or the field itself is null.
            var productId = runtimeServices.ExecPack == null ? string.Empty : runtimeServices.ExecPack.ProductId ?? string.Empty;
            var runtimeFamily = runtimeServices.ExecPack == null ? string.Empty : runtimeServices.ExecPack.RuntimeFamily ?? string.Empty;
            var targetProcess = runtimeServices.ExecPack == null ? string.Empty : runtimeServices.ExecPack.TargetProcess ?? string.Empty;
            if (string.IsNullOrWhiteSpace(targetProcess))
            {
                targetProcess = runtimeServices.RuntimeContextDescriptor == null ? string.Empty : runtimeServices.RuntimeContextDescriptor.TargetProcess ?? string.Empty;
            }

            // For example, parts p, f and t give "zallebex-host-session|p|f|t".
            var identity = string.Join(
                "|",
                "zallebex-host-session",
                productId,
                runtimeFamily,
                targetProcess);

            // With any part blank, the full pack path replaces the identity, so sessions from the
            // same pack still collide. With no pack path, the partly blank joined string is kept.
            if (string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(runtimeFamily) || string.IsNullOrWhiteSpace(targetProcess))
            {
                identity = string.IsNullOrWhiteSpace(runtimeServices.LoadResult == null ? string.Empty : runtimeServices.LoadResult.PackPath)
                    ? identity
                    : System.IO.Path.GetFullPath(runtimeServices.LoadResult.PackPath);
            }

            return TryAcquire(identity);
        }

        public static TrainerHostSessionGate TryAcquire(string identity)
        {
            var name = BuildMutexName(identity);
            Mutex candidate = null;

            try
            {
                // Passing false means creating or opening the mutex never takes ownership; only
                // the wait below does.
                candidate = new Mutex(false, name);
                bool acquired;
                try
                {
                    // A zero timeout polls once and returns at once instead of blocking behind
                    // another holder.
                    acquired = candidate.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    return new TrainerHostSessionGate(candidate, name, true, "TrainerHost session gate recovered from abandoned owner.");
                }

                if (acquired)
                {
                    return new TrainerHostSessionGate(candidate, name, true, "TrainerHost session gate acquired.");
                }

                // Another holder owns the mutex, so the handle is closed and Dispose will find
                // nothing to release.
                candidate.Dispose();
                return new TrainerHostSessionGate(null, name, false, "已有一个 TrainerHost session 正在控制当前产品，请关闭旧软件或等待后台退出后重试。");
            }
            catch (Exception ex)
            {
                // Errors during cleanup are ignored so the original exception's message is the one
                // reported.
                try
                {
                    if (candidate != null)
                    {
                        candidate.Dispose();
                    }
                }
                catch
                {
                }

                return new TrainerHostSessionGate(null, name, false, "TrainerHost session gate 创建失败: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing, so releasing twice cannot happen.
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (mutex == null)
            {
                return;
            }

            try
            {
                // Only an owning gate releases, because releasing an unowned mutex throws.
                if (Acquired)
                {
                    mutex.ReleaseMutex();
                }
            }
            catch
            {
            }

            try
            {
                mutex.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A blank identity falls back to the application base directory. Lowercasing makes
        /// identities that differ only in case share one mutex.
        /// </summary>
        private static string BuildMutexName(string identity)
        {
            var raw = string.IsNullOrWhiteSpace(identity) ? AppContext.BaseDirectory : identity;
            using (var sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, written as 64 hex characters, so the name has a fixed
                // length and no path separators.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToLowerInvariant()));
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                }

                return "Local\\ZalleBex.Host.Session." + sb;
            }
        }
    }
}
