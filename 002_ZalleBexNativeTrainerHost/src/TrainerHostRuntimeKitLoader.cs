/*
 * Finds the product's runtime kit in the runtime-kit folder beside exec.pack, reads its manifest,
 * loads the adapter assembly the manifest names and creates a session through its session factory
 * (the Mono core's factory when no adapter is named). A missing kit or an adapter that does not
 * load is reported with NativeRuntimeLoadDiagnostics' text. The kit's capability report lists the
 * runtime capabilities that command guards may ask for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ZalleBex.Contracts.Packs;
using ZalleBex.Native.Runtime.Mono.Core;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal static class TrainerHostRuntimeKitLoader
    {
        private const string KitDirectoryName = "runtime-kit";
        private const string ManifestFileName = "runtime-kit.manifest.json";

        public static IReadOnlyList<string> ReadCapabilities(TrainerHostRuntimeServices services)
        {
            string root = ResolveRoot(services);
            string manifestPath = Path.Combine(root, ManifestFileName);
            string reportPath = File.Exists(manifestPath) ? Path.Combine(root, new RuntimeKitManifestLoader().Load(manifestPath).CapabilityReport) : string.Empty;
            return File.Exists(reportPath) ? new RuntimeKitCapabilityReportLoader().Load(reportPath).Capabilities : new List<string>();
        }

        public static IProductRuntimeSession CreateSession(TrainerHostRuntimeServices services)
        {
            string root = ResolveRoot(services);
            string manifestPath = Path.Combine(root, ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                throw new InvalidOperationException("未找到产品运行库: " + NativeRuntimeLoadDiagnostics.BuildLoadLibraryFailureMessage(ManifestFileName, manifestPath, 2));
            }

            RuntimeKitManifestDocument manifest = new RuntimeKitManifestLoader().Load(manifestPath);
            ProductInstalledRuntimeKitBinding binding = new ProductInstalledRuntimeKitBinding(root, manifest.ContentHash, manifestPath, ProductInstalledRuntimeKitContentHashKind.Manifest);
            IProductRuntimeSessionFactory factory = string.IsNullOrWhiteSpace(manifest.Adapter?.AssemblyName)
                ? new ProductMonoRuntimeSessionFactory()
                : LoadFactory(binding.RootDirectory, manifest.Adapter);
            return factory.Create(
                services.RuntimeContextDescriptor,
                new ProductRuntimeBundleDescriptor(binding.RootDirectory, ProductCeRuntimeLocator.Resolve(binding.RootDirectory)),
                new ProductRuntimeTraceContext("RuntimeKit." + manifest.RuntimeKitId));
        }

        private static string ResolveRoot(TrainerHostRuntimeServices services)
        {
            return Path.Combine(Path.GetDirectoryName(services.LoadResult.PackPath) ?? string.Empty, KitDirectoryName);
        }

        private static IProductRuntimeSessionFactory LoadFactory(string root, RuntimeKitAdapterDescriptor adapter)
        {
            string assemblyPath = Path.Combine(root, adapter.AssemblyName);
            try
            {
                Type factoryType = Assembly.LoadFrom(assemblyPath).GetType(adapter.SessionFactoryType, true);
                return (IProductRuntimeSessionFactory)Activator.CreateInstance(factoryType);
            }
            catch (Exception ex) when (ex is IOException || ex is BadImageFormatException || ex is TypeLoadException || ex is InvalidCastException || ex is MissingMethodException)
            {
                int nativeErrorCode = ex is FileNotFoundException ? 2 : ex is BadImageFormatException ? 193 : 1114;
                throw new InvalidOperationException(NativeRuntimeLoadDiagnostics.BuildLoadLibraryFailureMessage(adapter.AssemblyName, assemblyPath, nativeErrorCode), ex);
            }
        }
    }
}
