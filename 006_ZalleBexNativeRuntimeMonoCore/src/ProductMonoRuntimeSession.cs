/*
 * A runtime session over the kit's native TrainerRuntime.dll, loaded from the kit folder (after the
 * CE core it depends on, when one was found) when the session is created. A failed load reports
 * NativeRuntimeLoadDiagnostics' text. The native entry
 * points the session would call are not described anywhere in this code, so the session members
 * that need them report that the native runtime is unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.Runtime.Mono.Core
{
    public sealed class ProductMonoRuntimeSession : IProductRuntimeSession
    {
        private const string RuntimeLibraryName = "TrainerRuntime.dll";
        private readonly ProductRuntimeContextDescriptor runtimeContext;
        private IntPtr ceRuntimeLibrary;
        private IntPtr runtimeLibrary;

        public ProductMonoRuntimeSession(ProductRuntimeContextDescriptor runtimeContext, ProductRuntimeBundleDescriptor runtimeBundle)
        {
            this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
            if (!string.IsNullOrWhiteSpace(runtimeBundle?.CeRuntimePath))
            {
                ceRuntimeLibrary = Load("TrainerCeCore.dll", runtimeBundle.CeRuntimePath);
            }

            runtimeLibrary = Load(RuntimeLibraryName, Path.Combine(runtimeBundle?.RootDirectory ?? string.Empty, RuntimeLibraryName));
        }

        /// <summary>
        /// True when the bundle folder holds TrainerRuntime.dll.
        /// </summary>
        public static bool CanCreate(ProductRuntimeBundleDescriptor runtimeBundle)
        {
            return !string.IsNullOrWhiteSpace(runtimeBundle?.RootDirectory)
                && File.Exists(Path.Combine(runtimeBundle.RootDirectory, RuntimeLibraryName));
        }

        public void Attach(int processId) => throw NativeEntryPointUnavailable();

        public object ReadValue(string query, string valueType) => throw NativeEntryPointUnavailable();

        public void WriteValue(string query, string valueType, object value) => throw NativeEntryPointUnavailable();

        public void SetFreeze(string query, string valueType, object value, bool enabled) => throw NativeEntryPointUnavailable();

        public object Invoke(string query, IReadOnlyList<object> arguments) => throw NativeEntryPointUnavailable();

        public IReadOnlyList<IReadOnlyDictionary<string, object>> ReadRecords(string query) => throw NativeEntryPointUnavailable();

        public void Dispose()
        {
            foreach (IntPtr library in new[] { runtimeLibrary, ceRuntimeLibrary })
            {
                if (library != IntPtr.Zero)
                {
                    FreeLibrary(library);
                }
            }

            runtimeLibrary = IntPtr.Zero;
            ceRuntimeLibrary = IntPtr.Zero;
        }

        private static IntPtr Load(string libraryName, string libraryPath)
        {
            IntPtr library = LoadLibrary(libraryPath);
            return library != IntPtr.Zero
                ? library
                : throw NativeRuntimeLoadDiagnostics.CreateLoadLibraryException(libraryName, libraryPath, Marshal.GetLastWin32Error());
        }

        private NotSupportedException NativeEntryPointUnavailable()
        {
            return new NotSupportedException("TrainerRuntime.dll 的原生入口未在本代码中给出，无法操作目标进程: " + runtimeContext.TargetProcess);
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);
    }
}
