/*
 * A loaded product: the folder it came from, its manifest, surface, page layout, UI layout,
 * execution source and locale tables, how and from where it was loaded, and, when the product
 * ships them, the decoded exec.pack and runtime-context.pack. Null parts become empty documents,
 * so every part can be read without a null check except the two packs.
 */
using System;
using System.Collections.Generic;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Contracts.Products;

public sealed class ProductDefinition
{
    public ProductDefinition(
        string rootDirectory,
        ProductManifest manifest,
        ProductSurface surface,
        ProductLayout layout,
        UiLayoutDocument uiLayout,
        ExecSourceDocument execSource,
        IDictionary<string, ProductLocaleDocument> locales,
        string sourceKind,
        string sourcePath,
        ExecPackDocument? execPack = null,
        string execPackPath = "",
        RuntimeContextPackDocument? runtimeContext = null)
    {
        RootDirectory = rootDirectory ?? string.Empty;
        Manifest = manifest ?? new ProductManifest();
        Surface = surface ?? new ProductSurface();
        Layout = layout ?? new ProductLayout();
        UiLayout = uiLayout ?? new UiLayoutDocument();
        ExecSource = execSource ?? new ExecSourceDocument();
        Locales = new Dictionary<string, ProductLocaleDocument>(
            locales ?? new Dictionary<string, ProductLocaleDocument>(),
            StringComparer.OrdinalIgnoreCase);
        SourceKind = sourceKind ?? string.Empty;
        SourcePath = sourcePath ?? string.Empty;
        ExecPack = execPack;
        ExecPackPath = execPackPath ?? string.Empty;
        RuntimeContext = runtimeContext;
    }

    public string RootDirectory { get; }

    public ProductManifest Manifest { get; }

    public ProductSurface Surface { get; }

    public ProductLayout Layout { get; }

    public UiLayoutDocument UiLayout { get; }

    public ExecSourceDocument ExecSource { get; }

    /// <summary>
    /// Keyed by locale name, ignoring case.
    /// </summary>
    public IReadOnlyDictionary<string, ProductLocaleDocument> Locales { get; }

    /// <summary>
    /// How the product was loaded, e.g. ui-pack, authoring-directory, platform-shell.
    /// </summary>
    public string SourceKind { get; }

    public string SourcePath { get; }

    public ExecPackDocument? ExecPack { get; }

    public string ExecPackPath { get; }

    public RuntimeContextPackDocument? RuntimeContext { get; }
}
