/*
 * Finds the bundled runtime DLL, preferring the copy under runtime-common\ce-x64 beside the
 * running application over one in an optional legacy bundle directory.
 */
using System;
using System.IO;

namespace ZalleBex.Native.RuntimeCore
{
    public static class ProductCeRuntimeLocator
    {
        public const string CommonDirectoryName = "runtime-common";
        public const string ArchitectureDirectoryName = "ce-x64";

        public static string CommonRelativePath => Path.Combine(
            CommonDirectoryName,
            ArchitectureDirectoryName,
            "TrainerCeCore.dll");

        /// <summary>
        /// Returns the first path that exists, or an empty string when neither does, so callers
        /// must check before loading; with base C:\App\ it first tries
        /// C:\App\runtime-common\ce-x64\TrainerCeCore.dll.
        /// </summary>
        public static string Resolve(string legacyRuntimeBundleDirectory = null)
        {
            var outputRuntime = Path.Combine(AppContext.BaseDirectory, CommonRelativePath);
            if (File.Exists(outputRuntime))
            {
                return outputRuntime;
            }

            if (!string.IsNullOrWhiteSpace(legacyRuntimeBundleDirectory))
            {
                var legacyRuntime = Path.Combine(legacyRuntimeBundleDirectory, "TrainerCeCore.dll");
                if (File.Exists(legacyRuntime))
                {
                    return legacyRuntime;
                }
            }

            return string.Empty;
        }
    }
}
