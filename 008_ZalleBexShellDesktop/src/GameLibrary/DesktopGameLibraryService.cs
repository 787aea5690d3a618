/*
 * Loads the public game catalog and projects it into library entries. The catalog is fetched
 * through the remote text cache; when the network fails, the last copy kept on disk is used and
 * the result is marked FromCache. Without an explicit URL, the catalog URL comes from
 * ZALLEBEX_PUBLIC_CATALOG_URL, or from the licence service base (environment, then the product
 * manifest) followed by /public/catalog.latest.json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop.GameLibrary;

internal sealed class DesktopGameLibraryService
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly string productId;
    private readonly string catalogUrl;
    private readonly DesktopRemoteTextCache textCache;

    public DesktopGameLibraryService(ProductDefinition product, string? catalogUrl)
    {
        productId = product?.Manifest?.ProductId?.Trim() ?? string.Empty;
        this.catalogUrl = string.IsNullOrWhiteSpace(catalogUrl) ? ResolveCatalogUrl(product) : catalogUrl.Trim();
        textCache = new DesktopRemoteTextCache(product, "catalog");
    }

    public async Task<GameLibraryLoadResult> LoadAsync()
    {
        try
        {
            var result = await textCache.GetStringAsync(catalogUrl, false, true).ConfigureAwait(false);
            var fromCache = !result.Success;
            var text = result.Success ? result.Text : textCache.TryReadCachedText(catalogUrl);
            if (string.IsNullOrWhiteSpace(text))
            {
                return GameLibraryLoadResult.Failed("游戏库暂时无法连接，请稍后重试。");
            }

            var document = JsonSerializer.Deserialize<PublicCatalogDocument>(text, JsonOptions);
            var records = (document?.Products ?? new List<PublicCatalogProduct>())
                .Where(item => !string.IsNullOrWhiteSpace(item?.ProductId))
                .GroupBy(item => item.ProductId.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            var products = records.Select(GameLibraryProduct.FromCatalog).ToArray();
            // Purchase links are those of the product this service was created for, if the catalog
            // lists it.
            var ownProduct = products.FirstOrDefault(item => string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            return GameLibraryLoadResult.Loaded(
                products,
                ownProduct is null ? PlatformPurchaseLinks.Empty : new PlatformPurchaseLinks(ownProduct.PurchaseLinks),
                fromCache);
        }
        catch (Exception exception) when (exception is JsonException || exception is NotSupportedException)
        {
            return GameLibraryLoadResult.Failed("游戏库数据无法读取，请稍后重试。");
        }
    }

    /// <summary>
    /// Empty links when the catalog cannot be loaded or does not list this product.
    /// </summary>
    public async Task<PlatformPurchaseLinks> LoadPurchaseLinksAsync()
    {
        var result = await LoadAsync().ConfigureAwait(false);
        return result.Success ? result.PurchaseLinks : PlatformPurchaseLinks.Empty;
    }

    private static string ResolveCatalogUrl(ProductDefinition product)
    {
        var configured = Environment.GetEnvironmentVariable("ZALLEBEX_PUBLIC_CATALOG_URL");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        var serviceUrl = new[]
            {
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_SERVICE_URL"),
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_URL"),
                product?.Manifest?.LicenseServiceUrl,
                PlatformRuntimeContext.DefaultLicenseServiceUrl
            }
            .First(value => !string.IsNullOrWhiteSpace(value));
        return serviceUrl.Trim().TrimEnd('/') + "/public/catalog.latest.json";
    }
}

internal sealed class GameLibraryLoadResult
{
    private GameLibraryLoadResult(bool success, IReadOnlyList<GameLibraryProduct> products, PlatformPurchaseLinks purchaseLinks, bool fromCache, string message)
    {
        Success = success;
        Products = products ?? Array.Empty<GameLibraryProduct>();
        PurchaseLinks = purchaseLinks ?? PlatformPurchaseLinks.Empty;
        FromCache = fromCache;
        Message = message ?? string.Empty;
    }

    public bool Success { get; }
    public IReadOnlyList<GameLibraryProduct> Products { get; }
    public PlatformPurchaseLinks PurchaseLinks { get; }
    /// <summary>
    /// The network failed and the catalog came from the copy kept on disk.
    /// </summary>
    public bool FromCache { get; }
    public string Message { get; }

    public static GameLibraryLoadResult Loaded(IReadOnlyList<GameLibraryProduct> products, PlatformPurchaseLinks purchaseLinks, bool fromCache)
    {
        return new GameLibraryLoadResult(true, products, purchaseLinks, fromCache, string.Empty);
    }

    public static GameLibraryLoadResult Failed(string message)
    {
        return new GameLibraryLoadResult(false, null, null, false, message);
    }
}
