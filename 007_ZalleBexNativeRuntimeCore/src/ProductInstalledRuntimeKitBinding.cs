/*
 * Immutable record of where an installed runtime kit lives, the content hash expected for it, its
 * manifest path and which kind of hash applies, plus an optional platform dependency; null strings
 * are stored as empty strings.
 */
using ZalleBex.Contracts.Platform;

namespace ZalleBex.Native.RuntimeCore
{
    public sealed class ProductInstalledRuntimeKitBinding
    {
        public ProductInstalledRuntimeKitBinding(
            string rootDirectory,
            string expectedContentHash,
            string manifestPath,
            ProductInstalledRuntimeKitContentHashKind contentHashKind,
            PlatformComponentDependencyDescriptor platformDependency = null)
        {
            RootDirectory = rootDirectory ?? string.Empty;
            ExpectedContentHash = expectedContentHash ?? string.Empty;
            ManifestPath = manifestPath ?? string.Empty;
            ContentHashKind = contentHashKind;
            // Unlike the string fields, PlatformDependency is stored as given and may be null.
            PlatformDependency = platformDependency;
        }

        public string RootDirectory { get; }

        public string ExpectedContentHash { get; }

        public string ManifestPath { get; }

        public ProductInstalledRuntimeKitContentHashKind ContentHashKind { get; }

        public PlatformComponentDependencyDescriptor PlatformDependency { get; }
    }
}
