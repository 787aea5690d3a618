/*
 * Finds catalog.pack from a file or folder path (the folder itself, then app/product below it) and
 * reads it as a sealed pack of kind catalog-pack, or as plain JSON outside an installed layout.
 * Every outcome comes back as a PackLoadResult instead of an exception.
 */
using System;
using System.IO;

namespace ZalleBex.Contracts.Packs
{
    public sealed class CatalogPackLoader
    {
        private const string CatalogPackFileName = "catalog.pack";
        private const string CatalogPackKind = "catalog-pack";
        private const string CatalogPackPayloadVersion = "zallebex.catalog-pack.v1";

        public PackLoadResult<CatalogPackDocument> Load(string sourcePath)
        {
            string packPath = ResolvePackPath(sourcePath);
            if (string.IsNullOrWhiteSpace(packPath))
            {
                return PackLoadResult<CatalogPackDocument>.CreateFailure(
                    sourcePath ?? string.Empty,
                    new[] { "未找到 catalog.pack: " + (sourcePath ?? string.Empty) },
                    Array.Empty<string>());
            }

            try
            {
                string text = File.ReadAllText(packPath);
                ProductPackInstallationGuard.RequireSealedPackIfInstalled(packPath, text, CatalogPackFileName);
                CatalogPackDocument document = new SealedProductPackCodec().DecodeOrReadLegacy<CatalogPackDocument>(
                    text,
                    CatalogPackKind,
                    CatalogPackPayloadVersion);
                return document == null
                    ? PackLoadResult<CatalogPackDocument>.CreateFailure(packPath, new[] { "读取 catalog.pack 失败，结果为空。" }, Array.Empty<string>())
                    : PackLoadResult<CatalogPackDocument>.CreateSuccess(packPath, document, Array.Empty<string>());
            }
            catch (Exception exception)
            {
                return PackLoadResult<CatalogPackDocument>.CreateFailure(
                    packPath,
                    new[] { "读取 catalog.pack 失败: " + exception.Message },
                    Array.Empty<string>());
            }
        }

        private static string ResolvePackPath(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return string.Empty;
            }

            string fullPath = Path.GetFullPath(sourcePath);
            if (File.Exists(fullPath)
                && string.Equals(Path.GetFileName(fullPath), CatalogPackFileName, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }

            if (!Directory.Exists(fullPath))
            {
                return string.Empty;
            }

            foreach (string candidate in new[]
            {
                Path.Combine(fullPath, CatalogPackFileName),
                Path.Combine(fullPath, "app", "product", CatalogPackFileName)
            })
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return string.Empty;
        }
    }
}
