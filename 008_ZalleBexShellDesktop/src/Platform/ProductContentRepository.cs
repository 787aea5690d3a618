/*
 * Finds and loads a product's UI content and wraps the outcome in a result. The result carries
 * either the loaded product and its source path, or only a user-facing message. LoadInstalled
 * verifies one given content root with a trust key ring, then loads the root that the verifier
 * reports. Load runs only when an environment switch is set; it scans well-known folders and
 * returns the first candidate whose manifest matches the requested id. Both paths use
 * NormalizeProductId to check input and LoadCandidate to read and match identity, and every
 * exception becomes a failed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalleBex.Contracts.Products;
using ZalleBex.PlatformCore;

namespace ZalleBex.Shell.Desktop.Platform;

/// <summary>
/// Loads product/UI content only.
/// </summary>
internal sealed class PlatformProductContentProvider
{
    private readonly ProductSourceLoader sourceLoader = new();

    public PlatformProductContentResult LoadInstalled(
        string contentRoot,
        string productId,
        string variantId,
        PlatformTrustKeyRing trustKeyRing = null)
    {
        var normalizedProductId = NormalizeProductId(productId);
        // A blank or path-like id, a blank variant or a blank root fails before any disk access.
        if (string.IsNullOrWhiteSpace(normalizedProductId)
            || string.IsNullOrWhiteSpace(variantId)
            || string.IsNullOrWhiteSpace(contentRoot))
        {
            return PlatformProductContentResult.Failed("游戏内容身份无效，无法启动修改器。");
        }
        try
        {
            // When the caller supplies no key ring, the embedded platform keys are used.
            var verifier = new PlatformProductRuntimeIntegrityVerifier(trustKeyRing ?? PlatformEmbeddedTrust.CreateKeyRing());
            var verification = verifier.Verify(contentRoot, normalizedProductId, variantId, "");
            // Content is loaded from the root the verifier returns, not from the root passed in,
            // and both product and variant must match.
            return LoadCandidate(verification.ContentRoot, normalizedProductId, variantId);
        }
        catch
        {
            return PlatformProductContentResult.Failed("游戏内容校验失败，请重新下载后再试。");
        }
    }

    public PlatformProductContentResult Load(string productId)
    {
        // Without the legacy switch, Load always fails and never touches the disk.
        if (!IsLegacyCompatibilityEnabled())
        {
            return PlatformProductContentResult.Failed(
                "该游戏没有可验证的平台内容，请先完成平台内容安装。 ");
        }
        var normalizedProductId = NormalizeProductId(productId);
        if (string.IsNullOrWhiteSpace(normalizedProductId))
        {
            return PlatformProductContentResult.Failed("游戏标识无效，无法加载产品内容。");
        }

        // Candidates are tried in BuildCandidates order and the first matching manifest wins.
        // Missing paths are skipped, and mismatched or unreadable candidates fall through to the
        // next one.
        foreach (var candidate in BuildCandidates(normalizedProductId))
        {
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                continue;
            }

            // An empty variant turns off the variant check, so any variant of the product is
            // accepted.
            var load = LoadCandidate(candidate, normalizedProductId, string.Empty);
            if (load.Success)
            {
                return load;
            }
        }

        return PlatformProductContentResult.Failed("该游戏的平台内容尚未缓存，请完成内容下载后再试。");
    }

    private static bool IsLegacyCompatibilityEnabled()
    {
        // Only "1" or "true", in any letter case, turns the switch on; an unset variable or any
        // other value leaves it off.
        var value = Environment.GetEnvironmentVariable("ZALLEBEX_ALLOW_LEGACY_PLATFORM_CONTENT");
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private PlatformProductContentResult LoadCandidate(
        string candidate,
        string productId,
        string variantId)
    {
        ProductLoadResult load;
        try
        {
            load = sourceLoader.Load(candidate);
        }
        catch
        {
            return PlatformProductContentResult.Failed("游戏内容无法读取。");
        }

        var manifest = load.Product?.Manifest;
        // The product id is compared case-insensitively, and the variant is checked only when one
        // was requested.
        if (!load.Success
            || manifest is null
            || !string.Equals(manifest.ProductId, productId, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(variantId)
                && !string.Equals(manifest.VariantId, variantId, StringComparison.OrdinalIgnoreCase)))
        {
            return PlatformProductContentResult.Failed("游戏内容身份与当前选择不一致。");
        }

        return PlatformProductContentResult.Loaded(load.Product, candidate);
    }

    private static IEnumerable<string> BuildCandidates(string productId)
    {
        // List order sets priority: the app's own platform-content folder, then the content-root
        // variable, the install-root products folder, installed ui.pack folders newest first, and
        // finally local app data platform products.
        var candidates = new List<string>();
        AddContentRootCandidates(
            candidates,
            Path.Combine(AppContext.BaseDirectory, "platform-content", "products"),
            productId);
        AddContentRootCandidates(
            candidates,
            Environment.GetEnvironmentVariable("ZALLEBEX_PLATFORM_CONTENT_ROOT"),
            productId);

        var installRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
        if (!string.IsNullOrWhiteSpace(installRoot))
        {
            AddContentRootCandidates(
                candidates,
                Path.Combine(Path.GetFullPath(installRoot), "products"),
                productId);
        }

        var localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        AddInstalledProductCandidates(candidates, localApplicationData, productId);
        AddContentRootCandidates(
            candidates,
            Path.Combine(localApplicationData, "ZalleBex", "platform", "products"),
            productId);
        // Paths are made absolute and case-insensitive duplicates are dropped, keeping the first
        // occurrence, so a folder reached twice keeps its earlier priority.
        return candidates
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static void AddInstalledProductCandidates(
        ICollection<string> candidates,
        string localApplicationData,
        string productId)
    {
        if (string.IsNullOrWhiteSpace(localApplicationData))
        {
            return;
        }
        var productsRoot = Path.Combine(
            localApplicationData,
            "ZalleBex",
            "products",
            productId);
        if (!Directory.Exists(productsRoot))
        {
            return;
        }

        // All subfolders are searched for ui.pack, and each containing folder is added newest
        // write first, so the latest install is tried before older ones.
        foreach (var packageFile in Directory
            .EnumerateFiles(productsRoot, "ui.pack", SearchOption.AllDirectories)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc))
        {
            candidates.Add(packageFile.DirectoryName ?? packageFile.FullName);
        }
    }

    private static void AddContentRootCandidates(
        ICollection<string> candidates,
        string contentRoot,
        string productId)
    {
        if (string.IsNullOrWhiteSpace(contentRoot))
        {
            return;
        }

        // The id-named folder is added even if it is absent, since Load skips it later. Every
        // child folder is added too, because a match is decided by manifest id, not folder name.
        candidates.Add(Path.Combine(contentRoot, productId));
        if (!Directory.Exists(contentRoot))
        {
            return;
        }

        foreach (var childDirectory in Directory.EnumerateDirectories(contentRoot, "*", SearchOption.TopDirectoryOnly))
        {
            candidates.Add(childDirectory);
        }
    }

    private static string NormalizeProductId(string productId)
    {
        var normalized = (productId ?? string.Empty).Trim();
        // Only a single file-name segment is accepted. "a/b" gives GetFileName "b", which differs,
        // so the result is empty; "  abc " trims to "abc".
        return string.IsNullOrWhiteSpace(normalized)
            || !string.Equals(Path.GetFileName(normalized), normalized, StringComparison.Ordinal)
            || normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? string.Empty
            : normalized;
    }
}

internal sealed class PlatformProductContentResult
{
    private PlatformProductContentResult(ProductDefinition product, string sourcePath, string message)
    {
        Product = product;
        SourcePath = sourcePath ?? string.Empty;
        Message = message ?? string.Empty;
    }

    /// <summary>
    /// Success depends only on Product being present; Failed always leaves it null, and SourcePath
    /// and Message are never null.
    /// </summary>
    public bool Success => Product is not null;

    public ProductDefinition Product { get; }

    public string SourcePath { get; }

    public string Message { get; }

    public static PlatformProductContentResult Loaded(ProductDefinition product, string sourcePath)
    {
        return new PlatformProductContentResult(product, sourcePath, string.Empty);
    }

    public static PlatformProductContentResult Failed(string message)
    {
        return new PlatformProductContentResult(null, string.Empty, message);
    }
}
