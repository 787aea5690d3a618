/*
 * Line icons for the shell's navigation, buttons and status badge, kept as path data on a 24×24
 * grid in the Lucide icon set's outline style (drawn with a stroke, 2 units wide). Each icon is
 * parsed once, frozen and shared. An unknown name gives Geometry.Empty, which callers test for.
 * Resolve picks a sidebar icon for a product tab from the kind of page it opens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop;

internal static class ShellNavigationIconRegistry
{
    private static readonly IReadOnlyDictionary<string, string> IconPathData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["LibraryBig"] = "M 4 3 H 10 A 1 1 0 0 1 11 4 V 20 A 1 1 0 0 1 10 21 H 4 A 1 1 0 0 1 3 20 V 4 A 1 1 0 0 1 4 3 Z M 7 3 v 18 M 20.4 18.9 c 0.2 0.5 -0.1 1.1 -0.6 1.3 l -1.9 0.7 c -0.5 0.2 -1.1 -0.1 -1.3 -0.6 L 11.1 5.1 c -0.2 -0.5 0.1 -1.1 0.6 -1.3 l 1.9 -0.7 c 0.5 -0.2 1.1 0.1 1.3 0.6 Z",
        ["Settings"] = "M 9.671 4.136 a 2.34 2.34 0 0 1 4.659 0 2.34 2.34 0 0 0 3.319 1.915 2.34 2.34 0 0 1 2.33 4.033 2.34 2.34 0 0 0 0 3.831 2.34 2.34 0 0 1 -2.33 4.033 2.34 2.34 0 0 0 -3.319 1.915 2.34 2.34 0 0 1 -4.659 0 2.34 2.34 0 0 0 -3.32 -1.915 2.34 2.34 0 0 1 -2.33 -4.033 2.34 2.34 0 0 0 0 -3.831 A 2.34 2.34 0 0 1 6.35 6.051 a 2.34 2.34 0 0 0 3.319 -1.915 M 9 12 A 3 3 0 1 1 15 12 A 3 3 0 1 1 9 12 Z",
        ["Search"] = "m 21 21 -4.34 -4.34 M 3 11 A 8 8 0 1 1 19 11 A 8 8 0 1 1 3 11 Z",
        ["RefreshCw"] = "M 3 12 a 9 9 0 0 1 9 -9 9.75 9.75 0 0 1 6.74 2.74 L 21 8 M 21 3 v 5 h -5 M 21 12 a 9 9 0 0 1 -9 9 9.75 9.75 0 0 1 -6.74 -2.74 L 3 16 M 8 16 H 3 v 5",
        ["Star"] = "M 11.525 2.295 a 0.53 0.53 0 0 1 0.95 0 l 2.31 4.679 a 2.123 2.123 0 0 0 1.595 1.16 l 5.166 0.756 a 0.53 0.53 0 0 1 0.294 0.904 l -3.736 3.638 a 2.123 2.123 0 0 0 -0.611 1.878 l 0.882 5.14 a 0.53 0.53 0 0 1 -0.771 0.56 l -4.618 -2.428 a 2.122 2.122 0 0 0 -1.973 0 L 6.396 21.01 a 0.53 0.53 0 0 1 -0.77 -0.56 l 0.881 -5.139 a 2.122 2.122 0 0 0 -0.611 -1.879 L 2.16 9.795 a 0.53 0.53 0 0 1 0.294 -0.906 l 5.165 -0.755 a 2.122 2.122 0 0 0 1.597 -1.16 z",
        ["Trash2"] = "M 10 11 v 6 M 14 11 v 6 M 19 6 v 14 a 2 2 0 0 1 -2 2 H 7 a 2 2 0 0 1 -2 -2 V 6 M 3 6 h 18 M 8 6 V 4 a 2 2 0 0 1 2 -2 h 4 a 2 2 0 0 1 2 2 v 2",
        ["FolderOpen"] = "m 6 14 1.5 -2.9 A 2 2 0 0 1 9.24 10 H 20 a 2 2 0 0 1 1.94 2.5 l -1.54 6 a 2 2 0 0 1 -1.95 1.5 H 4 a 2 2 0 0 1 -2 -2 V 5 a 2 2 0 0 1 2 -2 h 3.9 a 2 2 0 0 1 1.69 0.9 l 0.81 1.2 a 2 2 0 0 0 1.67 0.9 H 18 a 2 2 0 0 1 2 2 v 2",
        ["Archive"] = "M 3 3 H 21 A 1 1 0 0 1 22 4 V 7 A 1 1 0 0 1 21 8 H 3 A 1 1 0 0 1 2 7 V 4 A 1 1 0 0 1 3 3 Z M 4 8 v 11 a 2 2 0 0 0 2 2 h 12 a 2 2 0 0 0 2 -2 V 8 M 10 12 h 4",
        ["Bell"] = "M 10.268 21 a 2 2 0 0 0 3.464 0 M 3.262 15.326 A 1 1 0 0 0 4 17 h 16 a 1 1 0 0 0 0.74 -1.673 C 19.41 13.956 18 12.499 18 8 A 6 6 0 0 0 6 8 c 0 4.499 -1.411 5.956 -2.738 7.326",
        ["HardDrive"] = "M 10 16 h 0.01 M 2.212 11.577 a 2 2 0 0 0 -0.212 0.896 V 18 a 2 2 0 0 0 2 2 h 16 a 2 2 0 0 0 2 -2 v -5.527 a 2 2 0 0 0 -0.212 -0.896 L 18.55 5.11 A 2 2 0 0 0 16.76 4 H 7.24 a 2 2 0 0 0 -1.79 1.11 z M 21.946 12.013 H 2.054 M 6 16 h 0.01",
        ["Download"] = "M 12 15 V 3 M 21 15 v 4 a 2 2 0 0 1 -2 2 H 5 a 2 2 0 0 1 -2 -2 v -4 m 7 10 5 5 5 -5",
        ["Check"] = "M 20 6 9 17 l -5 -5",
        ["TriangleAlert"] = "m 21.73 18 -8 -14 a 2 2 0 0 0 -3.48 0 l -8 14 A 2 2 0 0 0 4 21 h 16 a 2 2 0 0 0 1.73 -3 M 12 9 v 4 M 12 17 h 0.01",
        ["ShieldAlert"] = "M 20 13 c 0 5 -3.5 7.5 -7.66 8.95 a 1 1 0 0 1 -0.67 -0.01 C 7.5 20.5 4 18 4 13 V 6 a 1 1 0 0 1 1 -1 c 2 0 4.5 -1.2 6.24 -2.72 a 1.17 1.17 0 0 1 1.52 0 C 14.51 3.81 17 5 19 5 a 1 1 0 0 1 1 1 z M 12 8 v 4 M 12 16 h 0.01",
        ["CircleX"] = "M 2 12 A 10 10 0 1 1 22 12 A 10 10 0 1 1 2 12 Z m 15 9 -6 6 m 9 9 6 6",
        ["Circle"] = "M 2 12 A 10 10 0 1 1 22 12 A 10 10 0 1 1 2 12 Z",
        ["SquarePen"] = "M 12 3 H 5 a 2 2 0 0 0 -2 2 v 14 a 2 2 0 0 0 2 2 h 14 a 2 2 0 0 0 2 -2 v -7 M 18.375 2.625 a 1 1 0 0 1 3 3 l -9.013 9.014 a 2 2 0 0 1 -0.853 0.505 l -2.873 0.84 a 0.5 0.5 0 0 1 -0.62 -0.62 l 0.84 -2.873 a 2 2 0 0 1 0.506 -0.852 z",
        ["Package"] = "M 11 21.73 a 2 2 0 0 0 2 0 l 7 -4 A 2 2 0 0 0 21 16 V 8 a 2 2 0 0 0 -1 -1.73 l -7 -4 a 2 2 0 0 0 -2 0 l -7 4 A 2 2 0 0 0 3 8 v 8 a 2 2 0 0 0 1 1.73 z M 12 22 V 12 M 3.29 7 L 12 12 L 20.71 7 m 7.5 4.27 9 5.15",
        ["LayoutGrid"] = "M 4 3 H 9 A 1 1 0 0 1 10 4 V 9 A 1 1 0 0 1 9 10 H 4 A 1 1 0 0 1 3 9 V 4 A 1 1 0 0 1 4 3 Z M 15 3 H 20 A 1 1 0 0 1 21 4 V 9 A 1 1 0 0 1 20 10 H 15 A 1 1 0 0 1 14 9 V 4 A 1 1 0 0 1 15 3 Z M 15 14 H 20 A 1 1 0 0 1 21 15 V 20 A 1 1 0 0 1 20 21 H 15 A 1 1 0 0 1 14 20 V 15 A 1 1 0 0 1 15 14 Z M 4 14 H 9 A 1 1 0 0 1 10 15 V 20 A 1 1 0 0 1 9 21 H 4 A 1 1 0 0 1 3 20 V 15 A 1 1 0 0 1 4 14 Z",
    };

    private static readonly ConcurrentDictionary<string, Geometry> ParsedIcons = new(StringComparer.OrdinalIgnoreCase);

    public static Geometry ResolveIcon(string iconName)
    {
        if (string.IsNullOrWhiteSpace(iconName) || !IconPathData.TryGetValue(iconName.Trim(), out string? pathData))
        {
            return Geometry.Empty;
        }

        return ParsedIcons.GetOrAdd(iconName.Trim(), _ =>
        {
            Geometry geometry = Geometry.Parse(pathData);
            geometry.Freeze();
            return geometry;
        });
    }

    /// <summary>
    /// Editor and workspace pages get a pen, catalog pages a package and every other page a grid.
    /// </summary>
    public static Geometry Resolve(ProductLayout layout, ProductTabDefinition tab)
    {
        ProductPageDefinition? page = layout?.Pages?.FirstOrDefault(candidate =>
            string.Equals(candidate?.PageId, tab?.PageId, StringComparison.OrdinalIgnoreCase));
        string kind = page?.Kind ?? string.Empty;
        if (kind.IndexOf("editor", StringComparison.OrdinalIgnoreCase) >= 0 ||
            kind.IndexOf("workspace", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return ResolveIcon("SquarePen");
        }

        return ResolveIcon(string.IsNullOrWhiteSpace(page?.DynamicCatalogId) && string.IsNullOrWhiteSpace(page?.CatalogId)
            ? "LayoutGrid"
            : "Package");
    }
}
