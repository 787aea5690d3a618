/*
 * Decides which public documents (announcements, activation guides, update and donation
 * manifests) belong to the product variant in use. A product sold outside the cn-mainland market
 * keeps its public configuration and user data per variant; a cn-mainland product (or one with no
 * market) shares them across variants.
 */
using System;
using System.Text.Json;

namespace ZalleBex.Contracts.Products;

public static class ProductVariantScope
{
    private const string DefaultMarketId = "cn-mainland";

    public static bool RequiresVariantScopedPublicConfig(ProductDefinition? product)
    {
        return !string.Equals(ResolveMarketId(product), DefaultMarketId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The variant id that scopes the product's user data; empty when the product shares its data
    /// across variants.
    /// </summary>
    public static string ResolveUserDataVariantId(ProductDefinition? product)
    {
        return RequiresVariantScopedPublicConfig(product)
            ? product?.Manifest?.VariantId?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// A JSON object passes when its productId and variantId are missing or match the product, its
    /// marketProfile (else marketId) is missing or names the product's market or its profile (global
    /// for variant-scoped products, else cn-mainland), and its channel is
    /// missing, the current channel is blank, or both are equal; all compared ignoring case. A
    /// document without a variantId is neutral: it passes when allowNeutral is set or the product
    /// is not variant-scoped.
    /// </summary>
    public static bool IsManifestForCurrentVariant(JsonElement element, ProductDefinition? product, string? channel, bool allowNeutral)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var manifest = product?.Manifest;
        var productId = ReadString(element, "productId");
        if (productId.Length > 0 && !string.Equals(productId, manifest?.ProductId?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var variantId = ReadString(element, "variantId");
        if (variantId.Length == 0)
        {
            if (!allowNeutral && RequiresVariantScopedPublicConfig(product))
            {
                return false;
            }
        }
        else if (!string.Equals(variantId, manifest?.VariantId?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var marketId = ReadString(element, "marketProfile");
        if (marketId.Length == 0)
        {
            marketId = ReadString(element, "marketId");
        }

        if (marketId.Length > 0
            && !string.Equals(marketId, ResolveMarketId(product), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(marketId, RequiresVariantScopedPublicConfig(product) ? "global" : DefaultMarketId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var documentChannel = ReadString(element, "channel");
        return documentChannel.Length == 0
            || string.IsNullOrWhiteSpace(channel)
            || string.Equals(documentChannel, channel!.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveMarketId(ProductDefinition? product)
    {
        var marketId = product?.Manifest?.MarketId?.Trim() ?? string.Empty;
        return marketId.Length == 0 ? DefaultMarketId : marketId;
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }
}
