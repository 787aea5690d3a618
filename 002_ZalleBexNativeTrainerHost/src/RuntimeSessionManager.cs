/*
 * Owns the attach state of the one target process this host serves. Detection and attach look the
 * target up by process name (a trailing ".exe" is ignored); attach then opens a runtime session on
 * it through the product's runtime kit, and a failure there (kit missing, adapter not loaded) is
 * kept as the validation message. A snapshot re-checks that the attached process (same id and start
 * time) is still running and drops the attach when it is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal sealed class RuntimeSessionManager
    {
        private readonly object syncRoot = new object();
        private readonly string targetProcessName;
        private readonly Func<IProductRuntimeSession> sessionFactory;
        private RuntimeResolvedProcess attachedProcess;
        private DateTime? attachedAtUtc;
        private string validationMessage = string.Empty;

        public RuntimeSessionManager(string targetProcessName, Func<IProductRuntimeSession> sessionFactory)
        {
            this.targetProcessName = targetProcessName ?? string.Empty;
            this.sessionFactory = sessionFactory;
        }

        /// <summary>
        /// The runtime session on the attached process; null while not attached.
        /// </summary>
        public IProductRuntimeSession Session { get; private set; }

        public bool TryDetectTargetProcess(out RuntimeResolvedProcess process)
        {
            process = FindProcess(targetProcessName);
            return process != null;
        }

        public RuntimeSessionSnapshot Attach(string processName)
        {
            string name = string.IsNullOrWhiteSpace(processName) ? targetProcessName : processName;
            RuntimeResolvedProcess process = FindProcess(name);
            lock (syncRoot)
            {
                Detach(process == null ? "未找到目标进程: " + name : "已附加到目标进程。");
                if (process != null)
                {
                    try
                    {
                        Session = sessionFactory();
                        Session.Attach(process.ProcessId);
                        attachedProcess = process;
                        attachedAtUtc = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        Detach("附加目标进程失败: " + ex.Message);
                    }
                }
            }

            return GetSnapshot();
        }

        public RuntimeSessionSnapshot GetSnapshot()
        {
            lock (syncRoot)
            {
                if (attachedProcess != null && !IsRunning(attachedProcess))
                {
                    Detach("目标进程已退出。");
                }

                return new RuntimeSessionSnapshot
                {
                    IsAttached = attachedProcess != null,
                    Status = attachedProcess != null ? "attached" : "disconnected",
                    TargetProcessName = targetProcessName,
                    AttachedProcessId = attachedProcess?.ProcessId,
                    AttachedProcessName = attachedProcess?.ProcessName ?? string.Empty,
                    AttachedProcessPath = attachedProcess?.ExecutablePath ?? string.Empty,
                    AttachedProcessStartedAtUtc = attachedProcess?.StartedAtUtc,
                    AttachedAtUtc = attachedAtUtc,
                    ValidatedAtUtc = DateTime.UtcNow,
                    ValidationMessage = validationMessage
                };
            }
        }

        private void Detach(string message)
        {
            Session?.Dispose();
            Session = null;
            attachedProcess = null;
            attachedAtUtc = null;
            validationMessage = message;
        }

        private static RuntimeResolvedProcess FindProcess(string processName)
        {
            string name = (processName ?? string.Empty).Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }

            if (name.Length == 0)
            {
                return null;
            }

            Process[] processes = Process.GetProcessesByName(name);
            try
            {
                Process process = processes.Where(candidate => !candidate.HasExited).OrderBy(candidate => candidate.Id).FirstOrDefault();
                return process == null
                    ? null
                    : new RuntimeResolvedProcess(process.Id, process.ProcessName, TryRead(() => process.MainModule.FileName), TryRead<DateTime?>(() => process.StartTime.ToUniversalTime()));
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }

        private static bool IsRunning(RuntimeResolvedProcess expected)
        {
            try
            {
                using (Process process = Process.GetProcessById(expected.ProcessId))
                {
                    return !process.HasExited
                        && (!expected.StartedAtUtc.HasValue || TryRead<DateTime?>(() => process.StartTime.ToUniversalTime()) == expected.StartedAtUtc);
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static T TryRead<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is NotSupportedException || ex is IOException)
            {
                return default(T);
            }
        }
    }
}
