/*
 * Keeps a product's product-install.manifest open while the product runs, shared for reading
 * only, so an update or uninstall cannot replace or delete it meanwhile. The manifest is looked
 * for in the product folder, then under app/product; when neither has one there is no lease.
 */
using System;
using System.IO;

namespace ZalleBex.PlatformCore;

/// <summary>
/// Holds a product's product-install.manifest open for reading while the product runs, so an
/// update or uninstall cannot replace or delete it underneath the running product.
/// </summary>
public sealed class ProductRuntimeLease : IDisposable
{
    private FileStream? stream;

    private ProductRuntimeLease(FileStream stream)
    {
        this.stream = stream;
    }

    /// <summary>
    /// Null when the folder holds no installed product (no product-install.manifest directly or
    /// under app/product).
    /// </summary>
    public static ProductRuntimeLease? AcquireIfInstalled(string productDirectory)
    {
        if (string.IsNullOrWhiteSpace(productDirectory))
        {
            return null;
        }

        var root = Path.GetFullPath(productDirectory);
        foreach (var manifestPath in new[]
                 {
                     Path.Combine(root, "product-install.manifest"),
                     Path.Combine(root, "app", "product", "product-install.manifest")
                 })
        {
            if (File.Exists(manifestPath))
            {
                return new ProductRuntimeLease(new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
        }

        return null;
    }

    public void Dispose()
    {
        stream?.Dispose();
        stream = null;
    }
}
