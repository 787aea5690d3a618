/*
 * The versions the Shell compares with update manifests: the display version the manifest names,
 * and the build version, which is empty when the manifest names none (callers then fall back to
 * the display version).
 */
namespace ZalleBex.Contracts.Products;

public static class ProductVersionResolver
{
    public static string ResolveDisplayVersion(ProductManifest? manifest)
    {
        return manifest?.Version?.Trim() ?? string.Empty;
    }

    public static string ResolveBuildVersion(ProductManifest? manifest)
    {
        return manifest?.BuildVersion?.Trim() ?? string.Empty;
    }
}
