/*
 * Decides whether a product needs the user to sign in. A signed-out user must always sign in
 * before entry, and a signed-in user of a free product needs nothing more. A paid product becomes
 * optional only when its license lists at least one non-blank free feature id.
 */
using System.Linq;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Platform;

internal static class PlatformProductAccountAuthorizationPolicy
{
    public static PlatformProductAccountAuthorizationMode Resolve(
        ProductDefinition product,
        bool isFreeProduct,
        bool isSignedIn)
    {
        if (!isSignedIn)
        {
            return PlatformProductAccountAuthorizationMode.RequiredBeforeEntry;
        }
        if (isFreeProduct)
        {
            return PlatformProductAccountAuthorizationMode.None;
        }
        return HasExplicitFreeFeatures(product)
            ? PlatformProductAccountAuthorizationMode.Optional
            : PlatformProductAccountAuthorizationMode.RequiredBeforeEntry;
    }

    private static bool HasExplicitFreeFeatures(ProductDefinition product)
    {
        // A missing product, manifest, license or id list counts as having no free features.
        return (product?.Manifest?.License?.FreeFeatureIds ?? new System.Collections.Generic.List<string>())
            .Any(featureId => !string.IsNullOrWhiteSpace(featureId));
    }
}
