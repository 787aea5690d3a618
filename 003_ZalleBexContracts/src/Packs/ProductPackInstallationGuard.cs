/*
 * An installed product keeps its packs only in the sealed container form. A pack counts as
 * installed when the product-install.manifest that the installer lays down sits beside it; there a
 * plain JSON pack is refused before any decoding. Packs in a working folder without that manifest
 * may still be plain.
 */
using System.IO;

namespace ZalleBex.Contracts.Packs
{
    public static class ProductPackInstallationGuard
    {
        private const string InstallManifestFileName = "product-install.manifest";

        public static void RequireSealedPackIfInstalled(string packPath, string packText, string packFileName)
        {
            if (string.IsNullOrWhiteSpace(packPath) || SealedProductPackCodec.IsSealedPackJson(packText))
            {
                return;
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(packPath));
            if (!string.IsNullOrWhiteSpace(directory) && File.Exists(Path.Combine(directory, InstallManifestFileName)))
            {
                throw new InvalidDataException((packFileName ?? string.Empty) + " 在安装目录中必须为加密封装格式。");
            }
        }
    }
}
