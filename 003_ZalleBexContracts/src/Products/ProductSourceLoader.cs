/*
 * Loads a product from its content folder (or its ui.pack file): ui.pack is found in the folder
 * itself or in app/product below it, checked by the installation guard and decoded as a sealed
 * ui-pack (or plain JSON outside an installed layout). Its execution half becomes the product's
 * ExecSourceDocument. An exec.pack and a runtime-context.pack beside it are loaded too when
 * present. Every failure comes back as a failed ProductLoadResult instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Contracts.Products;

public sealed class ProductSourceLoader
{
    private const string UiPackFileName = "ui.pack";
    private const string UiPackKind = "ui-pack";
    private const string UiPackPayloadVersion = "zallebex.ui-pack.v1";

    public ProductLoadResult Load(string sourcePath)
    {
        var packPath = ResolveUiPackPath(sourcePath);
        if (packPath.Length == 0)
        {
            return ProductLoadResult.Failed("未找到 ui.pack: " + (sourcePath ?? string.Empty));
        }

        var rootDirectory = Directory.Exists(sourcePath)
            ? Path.GetFullPath(sourcePath)
            : Path.GetDirectoryName(packPath) ?? string.Empty;
        UiPackDocument uiPack;
        try
        {
            var text = File.ReadAllText(packPath);
            ProductPackInstallationGuard.RequireSealedPackIfInstalled(packPath, text, UiPackFileName);
            uiPack = new SealedProductPackCodec().DecodeOrReadLegacy<UiPackDocument>(text, UiPackKind, UiPackPayloadVersion);
        }
        catch (Exception exception)
        {
            return ProductLoadResult.Failed("读取 ui.pack 失败: " + exception.Message);
        }

        if (uiPack == null)
        {
            return ProductLoadResult.Failed("读取 ui.pack 失败，结果为空。");
        }

        ExecPackDocument? execPack = null;
        var execPackPath = string.Empty;
        if (ExecPackLoader.CanLoad(rootDirectory))
        {
            var execLoad = new ExecPackLoader().Load(rootDirectory);
            if (!execLoad.Success)
            {
                return ProductLoadResult.Failed(execLoad.Errors.ToArray());
            }

            execPack = execLoad.Document;
            execPackPath = execLoad.PackPath;
        }

        RuntimeContextPackDocument? runtimeContext = null;
        if (RuntimeContextPackLoader.CanLoad(rootDirectory))
        {
            var contextLoad = new RuntimeContextPackLoader().Load(rootDirectory);
            if (!contextLoad.Success)
            {
                return ProductLoadResult.Failed(contextLoad.Errors.ToArray());
            }

            runtimeContext = contextLoad.Document;
        }

        var locales = new Dictionary<string, ProductLocaleDocument>(StringComparer.OrdinalIgnoreCase);
        foreach (var locale in uiPack.Locales ?? new List<ProductLocaleDocument>())
        {
            if (!string.IsNullOrWhiteSpace(locale?.Locale) && !locales.ContainsKey(locale!.Locale))
            {
                locales[locale.Locale] = locale;
            }
        }

        var execSource = new ExecSourceDocument
        {
            FeatureActions = uiPack.FeatureActions ?? new List<FeatureActionDefinition>(),
            DynamicCatalogs = uiPack.DynamicCatalogs ?? new List<DynamicCatalogDefinition>(),
            ItemCatalogFile = uiPack.ItemCatalogFile ?? string.Empty,
            SourceRuntimeMetadata = new ExecSourceRuntimeMetadata
            {
                AdditionalData = uiPack.RuntimeMetadata ?? new Dictionary<string, System.Text.Json.JsonElement>()
            }
        };
        return ProductLoadResult.Loaded(new ProductDefinition(
            rootDirectory,
            uiPack.Manifest,
            uiPack.Surface,
            uiPack.Layout,
            uiPack.UiLayout,
            execSource,
            locales,
            UiPackKind,
            packPath,
            execPack,
            execPackPath,
            runtimeContext));
    }

    /// <summary>
    /// A file named ui.pack, else ui.pack in the folder, else in its app/product; empty otherwise.
    /// </summary>
    private static string ResolveUiPackPath(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return string.Empty;
        }

        var fullPath = Path.GetFullPath(sourcePath);
        if (File.Exists(fullPath) && string.Equals(Path.GetFileName(fullPath), UiPackFileName, StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }

        if (!Directory.Exists(fullPath))
        {
            return string.Empty;
        }

        return new[]
            {
                Path.Combine(fullPath, UiPackFileName),
                Path.Combine(fullPath, "app", "product", UiPackFileName)
            }
            .FirstOrDefault(File.Exists) ?? string.Empty;
    }
}

public sealed class ProductLoadResult
{
    private ProductLoadResult(ProductDefinition? product, IReadOnlyList<string> errors)
    {
        Product = product;
        Errors = errors;
    }

    public ProductDefinition? Product { get; }

    public IReadOnlyList<string> Errors { get; }

    public bool Success => Product != null && Errors.Count == 0;

    public static ProductLoadResult Loaded(ProductDefinition product)
    {
        return new ProductLoadResult(product, Array.Empty<string>());
    }

    public static ProductLoadResult Failed(params string[] errors)
    {
        return new ProductLoadResult(null, errors ?? Array.Empty<string>());
    }
}
