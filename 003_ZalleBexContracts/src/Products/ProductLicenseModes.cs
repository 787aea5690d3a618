/*
 * The licence modes a product manifest can name (free, auto, activation-code...) and the gate that
 * a product's ungated feature routes fall under. A free product has no default gate; any other mode
 * uses the manifest's DefaultGate, so "auto" without one is free as well.
 */
using System;

namespace ZalleBex.Contracts.Products
{
    public static class ProductLicenseModes
    {
        public static string ResolveDefaultGate(ProductDefinition product)
        {
            var license = product?.Manifest?.License;
            if (license == null || string.Equals(license.Mode, "free", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return license.DefaultGate?.Trim() ?? string.Empty;
        }
    }
}
