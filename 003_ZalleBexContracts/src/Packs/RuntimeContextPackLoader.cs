/*
 * Finds runtime-context.pack from a file or folder path and reads it through
 * RuntimeContextPackCodec. Every outcome is returned as a PackLoadResult instead of an exception.
 * CanLoad uses the same lookup, so it is true exactly when Load would find a file, although
 * reading may still fail.
 */
using System;
using System.IO;

namespace ZalleBex.Contracts.Packs
{
    public sealed class RuntimeContextPackLoader
    {
        private const string RuntimeContextPackFileName = "runtime-context.pack";

        /// <summary>
        /// No warnings are ever added here, and the list is passed on empty. Any exception from
        /// reading, decryption or validation becomes a single error carrying the resolved path.
        /// </summary>
        public PackLoadResult<RuntimeContextPackDocument> Load(string sourcePath)
        {
            var errors = new System.Collections.Generic.List<string>();
            var warnings = new System.Collections.Generic.List<string>();
            string filePath = ResolveRuntimeContextPackPath(sourcePath);
            if (String.IsNullOrWhiteSpace(filePath))
            {
                errors.Add("未找到 runtime-context.pack: " + (sourcePath ?? String.Empty));
                return PackLoadResult<RuntimeContextPackDocument>.CreateFailure(sourcePath ?? String.Empty, errors, warnings);
            }

            try
            {
                RuntimeContextPackDocument document = new RuntimeContextPackCodec().Read(filePath);
                return PackLoadResult<RuntimeContextPackDocument>.CreateSuccess(filePath, document, warnings);
            }
            catch (Exception exception)
            {
                errors.Add("读取 runtime-context.pack 失败: " + exception.Message);
                return PackLoadResult<RuntimeContextPackDocument>.CreateFailure(filePath, errors, warnings);
            }
        }

        public static bool CanLoad(string sourcePath)
        {
            return !String.IsNullOrWhiteSpace(ResolveRuntimeContextPackPath(sourcePath));
        }

        /// <summary>
        /// A file path is accepted only if the file is named runtime-context.pack, in any case. For
        /// a folder, the lookup tries the folder itself, then app/product below it, and returns an
        /// empty string when neither exists. Relative paths resolve against the current directory
        /// through Path.GetFullPath.
        /// </summary>
        private static string ResolveRuntimeContextPackPath(string sourcePath)
        {
            if (String.IsNullOrWhiteSpace(sourcePath))
            {
                return String.Empty;
            }

            string fullPath = Path.GetFullPath(sourcePath);
            if (File.Exists(fullPath)
                && String.Equals(Path.GetFileName(fullPath), RuntimeContextPackFileName, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }
            if (!Directory.Exists(fullPath))
            {
                return String.Empty;
            }

            string direct = Path.Combine(fullPath, RuntimeContextPackFileName);
            if (File.Exists(direct))
            {
                return direct;
            }
            string appProduct = Path.Combine(fullPath, "app", "product", RuntimeContextPackFileName);
            return File.Exists(appProduct) ? appProduct : String.Empty;
        }
    }
}
